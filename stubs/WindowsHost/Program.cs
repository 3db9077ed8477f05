// Stands in for the Windows app host's entry point. The command line belongs to the app, as on
// Windows (e.g. a document to open); the host's own settings come from the environment:
// VELRILIA_DATA names the data folder (default ./velrilia-data) and VELRILIA_SCRIPT a file of
// commands, else commands are read from standard input; each command's output is printed.
// When the app restarts itself (a new process, then exit), the new process inherits the
// environment and goes on after the script line that caused the restart, and this one waits
// for it, so a script runs to its end across restarts.
using System.Diagnostics;
using VelriLia.WindowsHost;

var script = Environment.GetEnvironmentVariable("VELRILIA_SCRIPT");
int.TryParse(Environment.GetEnvironmentVariable("VELRILIA_SCRIPT_LINE"), out var done);
var exiting = false;
AppDomain.CurrentDomain.ProcessExit += (_, _) =>
{
    exiting = true;
    foreach (var stat in Directory.EnumerateFiles("/proc", "stat", new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 1, IgnoreInaccessible = true }))
    {
        try
        {
            var fields = File.ReadAllText(stat);
            if (fields[(fields.LastIndexOf(')') + 2)..].Split(' ')[1] == Environment.ProcessId.ToString())
                Process.GetProcessById(int.Parse(fields[..fields.IndexOf(' ')])).WaitForExit();
        }
        catch (Exception) { }
    }
};
using var host = new Host();
host.Start(HostFolders.Resolve(null));
using var input = string.IsNullOrEmpty(script) ? Console.In : new StreamReader(script);
for (var number = 1; !host.Quit && !exiting && input.ReadLine() is { } line; number++)
{
    if (!string.IsNullOrEmpty(script) && number <= done) continue;
    Environment.SetEnvironmentVariable("VELRILIA_SCRIPT_LINE", number.ToString());
    if (!string.IsNullOrEmpty(script) && line.Trim().Length > 0) Console.WriteLine("> " + line.Trim());
    var output = host.Run(line);
    if (output.Length > 0 && !exiting) Console.WriteLine(output);
}
