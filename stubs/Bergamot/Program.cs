// Stands in for the bergamot command-line translator: `bergamot --model-config-paths config.yml` reads text on
// standard input and writes its translation to standard output. The model config.yml names under `models:` is
// the stand-in's model: a table of "from<TAB>to" rules, applied longest match first (case of the first letter kept).
using System.Text;

var at = Array.IndexOf(args, "--model-config-paths");
if (at < 0 || at + 1 >= args.Length || !File.Exists(args[at + 1])) return Fail("usage: bergamot --model-config-paths CONFIG");
var config = File.ReadAllLines(args[at + 1]);
var models = config.SkipWhile(l => l.Trim() != "models:").Skip(1).TakeWhile(l => l.TrimStart().StartsWith('-')).Select(l => l.Trim()[1..].Trim()).ToList();
var model = models.Count == 0 ? null : Path.Combine(Path.GetDirectoryName(Path.GetFullPath(args[at + 1]))!, models[0]);
if (model is null || !File.Exists(model)) return Fail("model not found");
var rules = File.ReadAllLines(model).Select(l => l.Split('\t')).Where(p => p.Length == 2 && p[0].Length > 0).Select(p => (From: p[0], To: p[1])).ToList();

var text = Console.In.ReadToEnd();
var sb = new StringBuilder();
for (var i = 0; i < text.Length;)
{
    var rule = rules.Where(r => string.Compare(text, i, r.From, 0, r.From.Length, StringComparison.OrdinalIgnoreCase) == 0).OrderByDescending(r => r.From.Length).FirstOrDefault();
    if (rule.From is null) { sb.Append(text[i++]); continue; }
    sb.Append(char.IsUpper(text[i]) && rule.To.Length > 0 ? char.ToUpperInvariant(rule.To[0]) + rule.To[1..] : rule.To);
    i += rule.From.Length;
}
Console.OutputEncoding = new UTF8Encoding(false);
Console.Out.Write(sb.ToString());
return 0;

static int Fail(string message)
{
    Console.Error.WriteLine("bergamot: " + message);
    return 1;
}
