// Stands in for the Windows app host's entry point. The command line belongs to the app, as on
// Windows (e.g. a document to open); the host's own settings come from the environment:
// VELRILIA_DATA names the data folder (default ./velrilia-data) and VELRILIA_SCRIPT a file of
// commands, else commands are read from standard input; each command's output is printed.
using VelriLia.WindowsHost;

var script = Environment.GetEnvironmentVariable("VELRILIA_SCRIPT");
using var host = new Host();
host.Start(HostFolders.Resolve(null));
using var input = string.IsNullOrEmpty(script) ? Console.In : new StreamReader(script);
while (!host.Quit && input.ReadLine() is { } line)
{
    if (!string.IsNullOrEmpty(script) && line.Trim().Length > 0) Console.WriteLine("> " + line.Trim());
    var output = host.Run(line);
    if (output.Length > 0) Console.WriteLine(output);
}
