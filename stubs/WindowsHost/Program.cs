// Stands in for the Windows app host's entry point: `WindowsHost [--data DIR] [--script FILE]`
// starts VelriLia on the data folder (default: $VELRILIA_DATA, else ./velrilia-data) and reads
// commands from the script file, else from standard input, printing each command's output.
using VelriLia.WindowsHost;

string? data = null, script = null;
for (var i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--data") data = args[i + 1];
    else if (args[i] == "--script") script = args[i + 1];
}
using var host = new Host();
host.Start(HostFolders.Resolve(data));
using var input = script is null ? Console.In : new StreamReader(script);
while (!host.Quit && input.ReadLine() is { } line)
{
    if (script is not null && line.Trim().Length > 0) Console.WriteLine("> " + line.Trim());
    var output = host.Run(line);
    if (output.Length > 0) Console.WriteLine(output);
}
