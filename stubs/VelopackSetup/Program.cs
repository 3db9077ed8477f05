// Stand-in for Velopack's Setup.exe and Update.exe (the installer's embedded "VelopackSetup"
// resource): "--silent --installto DIR" lays out an install of VelriLia in DIR and registers it;
// "uninstall --silent", run as DIR\Update.exe, removes that folder and its registration.
using System;
using System.IO;
using Microsoft.Win32;

internal static class VelopackSetup {
    internal const string PackageId = "VelriLia";
    internal const string ReleaseVersion = "0.2.2";
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + PackageId;

    static int Main(string[] args) {
        try {
            if (args.Length == 3 && args[0] == "--silent" && args[1] == "--installto") return Install(args[2]);
            if (args.Length == 2 && args[0] == "uninstall" && args[1] == "--silent") return Uninstall(AppDomain.CurrentDomain.BaseDirectory);
            // Started without arguments (as the installed VelriLia.exe launcher): nothing to do.
            if (args.Length == 0) return 0;
            Console.Error.WriteLine("usage: --silent --installto DIR | uninstall --silent");
            return 2;
        } catch (Exception exception) {
            Console.Error.WriteLine(exception.Message);
            return 1;
        }
    }

    static int Install(string target) {
        string root = Path.GetFullPath(target).TrimEnd('\\', '/');
        string current = Path.Combine(root, "current");
        Directory.CreateDirectory(current);
        // Velopack's setup extracts the package's files into current and writes more uninstall
        // values, such as a display name and an uninstall command. This stub writes only this
        // version file and the two registry values below, and copies its own executable as both
        // Update.exe and the app.
        File.WriteAllText(Path.Combine(current, "sq.version"),
            "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<package><metadata><id>" + PackageId + "</id><version>" + ReleaseVersion + "</version></metadata></package>\n");
        string self = typeof(VelopackSetup).Assembly.Location;
        File.Copy(self, Path.Combine(root, "Update.exe"), true);
        File.Copy(self, Path.Combine(root, PackageId + ".exe"), true);
        using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey)) {
            key.SetValue("InstallLocation", root, RegistryValueKind.String);
            key.SetValue("DisplayVersion", ReleaseVersion, RegistryValueKind.String);
        }
        return 0;
    }

    static int Uninstall(string directory) {
        string root = Path.GetFullPath(directory).TrimEnd('\\', '/');
        using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey)) {
            string location = key == null ? null : key.GetValue("InstallLocation") as string;
            if (location == null || !string.Equals(Path.GetFullPath(location).TrimEnd('\\', '/'), root, StringComparison.OrdinalIgnoreCase)) {
                Console.Error.WriteLine("not a registered install: " + root);
                return 1;
            }
        }
        Directory.Delete(root, true);
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        return 0;
    }
}
