/*
 * Runs desktop startup steps: copying the packaged uninstaller into the installation root, and
 * applying an optional GC heap hard limit from saved options. AfterInstall repeats the copy, and
 * OpenUninstaller launches the copied file.
 */
using System.Diagnostics;
using VelriLia.Maintenance;

namespace VelriLia.Services;

/// <summary>Native GC policy applied before desktop runtime services initialise.</summary>
internal static class WindowsGeneralSettings
{
    internal static string? StartupError { get; private set; }

    /// <summary>Velopack installs only files present in the release package.</summary>
    internal static void RegisterMaintenance()
    {
        string app = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        string? install = Directory.GetParent(app)?.FullName;
        // The copy only happens when the parent of the application directory holds Update.exe.
        if (install is null || !File.Exists(Path.Combine(install, "Update.exe")))
        {
            return;
        }
        string source = Path.Combine(app, "VelriLia.Uninstall.exe");
        if (File.Exists(source))
        {
            // Overwriting lets every install refresh the root copy.
            File.Copy(source, Path.Combine(install, "Uninstall.exe"), true);
        }
    }

    /// <summary>Velopack launches this hook after replacing application files.</summary>
    internal static void AfterInstall() => RegisterMaintenance();

    internal static void Initialize()
    {
        try { RegisterMaintenance(); }
        catch (Exception ex) { ErrorLogService.LogAsync(ex, "maintenance.register", null, true); }
        try
        {
            int mb = WindowsOptions.MemoryLimitMb;
            // Values outside 256–16384 MB, including 0, leave the runtime default. For example,
            // 512 becomes 536,870,912 bytes.
            if (mb is >= 256 and <= 16384)
            {
                AppContext.SetData("GCHeapHardLimit", (ulong)mb * 1024 * 1024);
                GC.RefreshMemoryLimit();
            }
        }
        catch (Exception ex)
        {
            StartupError = L.Get("S0790");
            // Storing 0 makes the next start skip the limit that just failed.
            try { WindowsOptions.MemoryLimitMb = 0; } catch { }
            ErrorLogService.LogAsync(ex, "settings.memory.startup", null, true);
        }
    }

    internal static void OpenUninstaller()
    {
        string uninstaller = Path.Combine(WindowsOptions.InstallationDirectory()
                                          ?? throw new InvalidOperationException(L.Get("S1567")),
            "Uninstall.exe");
        if (!File.Exists(uninstaller))
        {
            throw new FileNotFoundException(L.Get("S1644"));
        }
        // Without shell execution, the executable is started directly.
        Process.Start(new ProcessStartInfo(uninstaller) { UseShellExecute = false });
    }
}
