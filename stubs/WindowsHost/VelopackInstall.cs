// Stands in for the installed Windows app that Velopack finds (its folder with current\sq.version, packages
// and Update.exe) and for Update.exe's apply step: the install lives under the data folder, laid out by Velopack's
// setup stand-in (VelopackSetup.exe, beside the host) on the data folder's first start; "apply" takes the
// staged package's manifest as the installed version and starts the app again, as Update.exe does after
// replacing the files.
using System.Diagnostics;
using System.IO.Compression;
using Velopack;
using Velopack.Locators;

namespace VelriLia.WindowsHost;

public sealed class VelopackInstall : VelopackLocator, IProcessImpl
{
    private readonly string _root;

    public VelopackInstall(string root, string version)
    {
        _root = root;
        // A fresh data folder gets its install as the installer lays one out: Velopack's setup (run by Mono with the
        // data folder as its home, so the Uninstall key is in the registry the app reads) and, from this build's
        // package, the app's version and the uninstaller the app copies beside Update.exe.
        if (!File.Exists(UpdateExePath))
        {
            var setup = new ProcessStartInfo("mono", [Path.Combine(AppContext.BaseDirectory, "VelopackSetup.exe"), "--silent", "--installto", root])
                { Environment = { ["HOME"] = Environment.GetEnvironmentVariable("VELRILIA_DATA") } };
            System.Diagnostics.Process.Start(setup)!.WaitForExit();
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Uninstall.exe"), Path.Combine(root, "Uninstall.exe"), true);
            File.WriteAllText(Manifest, $"<package><metadata><id>{AppId}</id><version>{version}</version></metadata></package>");
        }
        Directory.CreateDirectory(PackagesDir);
    }

    private string Manifest => Path.Combine(AppContentDir, "sq.version");
    public override string AppId => "VelriLia";
    public override string RootAppDir => _root;
    public override string PackagesDir => Path.Combine(_root, "packages");
    public override string AppContentDir => Path.Combine(_root, "current");
    public override string UpdateExePath => Path.Combine(_root, "Update.exe");
    public override string Channel => "win";
    public override IProcessImpl Process => this;
    public override SemanticVersion CurrentlyInstalledVersion => SemanticVersion.Parse(Version(File.ReadAllText(Manifest)));

    private static string Version(string nuspec) =>
        System.Xml.Linq.XDocument.Parse(nuspec).Descendants().First(e => e.Name.LocalName == "version").Value.Trim();

    public string GetCurrentProcessPath() => Environment.ProcessPath!;
    public uint GetCurrentProcessId() => (uint)Environment.ProcessId;
    public void Exit(int exitCode) => Environment.Exit(exitCode);

    public void StartProcess(string exePath, IEnumerable<string> args, string? workDir, bool showWindow)
    {
        var list = args.ToList();
        if (exePath != UpdateExePath) { System.Diagnostics.Process.Start(new ProcessStartInfo(exePath, list) { WorkingDirectory = workDir ?? "" }); return; }
        Console.WriteLine("Update.exe " + string.Join(' ', list));
        if (list.FirstOrDefault() != "apply") return;
        var named = list.IndexOf("--package");
        var package = named >= 0 ? list[named + 1] : Directory.EnumerateFiles(PackagesDir, "*.nupkg").Order().Last();
        using (var zip = ZipFile.OpenRead(package))
        using (var reader = new StreamReader(zip.Entries.First(e => e.FullName.EndsWith(".nuspec", StringComparison.OrdinalIgnoreCase)).Open()))
        {
            var nuspec = reader.ReadToEnd();
            Version(nuspec);
            File.WriteAllText(Manifest, nuspec);
        }
        // The app starts again from the replaced files: here the same host with the same command line.
        if (list.Contains("--restart") || !list.Contains("--norestart"))
        {
            var self = Environment.GetCommandLineArgs();
            System.Diagnostics.Process.Start(Environment.ProcessPath!, Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet" ? self : self[1..]);
        }
    }
}
