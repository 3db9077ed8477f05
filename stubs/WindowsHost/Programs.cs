// Stands in for Windows running a .NET Framework program (an .exe, such as the uninstaller) that the
// app starts: Mono runs it, on a virtual display when there is none, as start.sh does, with the data
// folder as the user's profile (Mono's registry under it, its Temp folder). The host prints what it started.
// A bare program name is looked for in the app's folder first, as Windows does.
using System.Diagnostics;
using HarmonyLib;

namespace VelriLia.WindowsHost;

internal static class Programs
{
    private static Action<string>? _output;

    public static void Install(Harmony harmony, Action<string> output)
    {
        _output = output;
        harmony.Patch(AccessTools.Method(typeof(Process), nameof(Process.Start), Type.EmptyTypes),
            prefix: new HarmonyMethod(typeof(Programs), nameof(StartPrefix)));
    }

    private static string? _display;
    private static Process? _server;

    /// <summary>Closes the virtual display when the host ends.</summary>
    public static void Stop()
    {
        try { _server?.Kill(); } catch (InvalidOperationException) { }
        _server?.WaitForExit();
    }

    /// <summary>The screen: the host's display, else one virtual display (Xvfb) kept while the host runs.</summary>
    private static string Display()
    {
        if (Environment.GetEnvironmentVariable("DISPLAY") is { Length: > 0 } display) return display;
        if (_display is not null) return _display;
        _server = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -nolisten tcp") { RedirectStandardOutput = true, RedirectStandardError = true })!;
        return _display = ":" + _server.StandardOutput.ReadLine();
    }

    private static void StartPrefix(Process __instance)
    {
        var start = __instance.StartInfo;
        // Windows looks for a bare program name in the app's folder first (the bergamot translator stand-in lies there).
        if (Path.GetFileName(start.FileName) == start.FileName && File.Exists(Path.Combine(AppContext.BaseDirectory, start.FileName)))
            start.FileName = Path.Combine(AppContext.BaseDirectory, start.FileName);
        if (!start.FileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || !File.Exists(start.FileName)) return;
        var program = Path.GetFullPath(start.FileName);
        if (start.ArgumentList.Count > 0) start.ArgumentList.Insert(0, program);
        else start.Arguments = "\"" + program + "\"" + (start.Arguments.Length > 0 ? " " + start.Arguments : "");
        start.FileName = "mono";
        start.Environment["DISPLAY"] = Display();
        var profile = Environment.GetEnvironmentVariable("VELRILIA_DATA")!;
        start.Environment["MONO_IOMAP"] = "all";
        start.Environment["HOME"] = profile;
        start.Environment["TMPDIR"] = Directory.CreateDirectory(Path.Combine(profile, "Temp")).FullName;
        _output?.Invoke("started: " + start.FileName + " " + (start.ArgumentList.Count > 0 ? string.Join(' ', start.ArgumentList) : start.Arguments));
    }
}
