// Stands in for the signed Velopack update feed (downloads.example/updates/windows/stable/): the feed lists the
// packages found in <data>/releases with their size and hashes, wrapped in {payload, signature} where the
// signature is ECDSA P-256 / SHA-256 (DER) over the payload bytes, made with update-signing-key.pem.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace CloudStandIn;

public static partial class Updates
{
    static string KeyPath => Environment.GetEnvironmentVariable("CLOUD_STANDIN_UPDATE_KEY")
        ?? Path.Combine(Api.Repo, "stubs", "servers", "CloudStandIn", "update-signing-key.pem");
    static string Releases => Store.Folder("releases");

    public static void Map(RouteGroupBuilder g)
    {
        g.MapGet("/updates.json", () =>
        {
            var feed = JsonSerializer.Serialize(new { Assets = Directory.EnumerateFiles(Releases, "*.nupkg").Order(StringComparer.Ordinal).Select(Asset).OfType<object>().ToList() });
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var payload = JsonSerializer.SerializeToUtf8Bytes(new { feed, issued = now, expires = now + 86400 });
            using var key = ECDsa.Create();
            key.ImportFromPem(File.ReadAllText(KeyPath));
            var signature = key.SignData(payload, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
            return Results.Json(new { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signature) });
        });
        g.MapGet("/{file}", (string file) =>
        {
            var path = Path.Combine(Releases, file);
            return PackageName().IsMatch(file) && File.Exists(path) ? Results.File(path, "application/octet-stream", enableRangeProcessing: true) : Results.NotFound();
        });
    }

    /// <summary>A feed entry for one package: id, version and notes from its .nuspec (else from the name), size and hashes from the bytes.</summary>
    static object? Asset(string path)
    {
        var name = Path.GetFileName(path);
        if (!PackageName().IsMatch(name)) return null;
        string? id = null, version = null, notes = null;
        try
        {
            using var zip = ZipFile.OpenRead(path);
            if (zip.Entries.FirstOrDefault(e => e.FullName.EndsWith(".nuspec", StringComparison.OrdinalIgnoreCase)) is { } entry)
            {
                using var stream = entry.Open();
                var meta = XDocument.Load(stream).Descendants().FirstOrDefault(e => e.Name.LocalName == "metadata");
                string? Get(string n) => meta?.Elements().FirstOrDefault(e => e.Name.LocalName == n)?.Value;
                (id, version, notes) = (Get("id"), Get("version"), Get("releaseNotes"));
            }
        }
        catch (InvalidDataException) { }
        var match = NameParts().Match(name);
        id ??= match.Success ? match.Groups[1].Value : "VelriLia";
        version ??= match.Success ? match.Groups[2].Value : "0.0.0";
        var bytes = File.ReadAllBytes(path);
        var notesFile = Path.ChangeExtension(path, ".md");
        notes ??= File.Exists(notesFile) ? File.ReadAllText(notesFile) : "";
        // NotesHTML here is the notes text HTML-encoded with a <br> for each newline, so any
        // Markdown shows as plain text, while Velopack renders the release notes Markdown into
        // HTML.
        return new
        {
            PackageId = id, Version = version,
            Type = name.Contains("-delta", StringComparison.OrdinalIgnoreCase) ? "Delta" : "Full",
            FileName = name,
            SHA1 = Convert.ToHexString(SHA1.HashData(bytes)), SHA256 = Convert.ToHexString(SHA256.HashData(bytes)),
            Size = bytes.LongLength, NotesMarkdown = notes, NotesHTML = System.Net.WebUtility.HtmlEncode(notes).Replace("\n", "<br>"),
        };
    }

    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9._+-]{0,199}\.nupkg$")]
    private static partial Regex PackageName();

    [GeneratedRegex(@"^(.+?)-(\d+\.\d+\.\d+(?:-[A-Za-z0-9.]+?)?)(?:-(?:full|delta))?\.nupkg$", RegexOptions.IgnoreCase)]
    private static partial Regex NameParts();
}
