using System.Diagnostics;

namespace VelriLia.Tests;

/// <summary>Runs the Windows host stand-in as the README's start command does, with a script.</summary>
internal static class AppHost
{
    public static string NewDataFolder() => Directory.CreateTempSubdirectory("velrilia-test-").FullName;

    public static string Run(string data, params string[] commands)
    {
        var script = Path.Combine(data, "script-" + Guid.NewGuid().ToString("N") + ".txt");
        File.WriteAllLines(script, commands.Append("quit"));
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "WindowsHost.dll"));
        start.Environment["VELRILIA_DATA"] = data;
        start.Environment["VELRILIA_SCRIPT"] = script;
        using var process = Process.Start(start)!;
        var errors = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEndAsync();
        if (!process.WaitForExit(TimeSpan.FromMinutes(3))) { process.Kill(true); throw new TimeoutException(output.Result); }
        return output.Result + errors.Result;
    }

    /// <summary>The screens that `show` printed, in order.</summary>
    public static string[] Shows(string output) => output.Split("window: ").Skip(1).ToArray();

    /// <summary>The app's error log under the data folder, empty when nothing was logged.</summary>
    public static string ErrorLog(string data)
    {
        var path = Path.Combine(data, "User Name", "app.velrilia.client", "Data", "error_log.ini");
        return File.Exists(path) ? File.ReadAllText(path) : "";
    }
}
