// Stands in for the Windows user profile folders of an unpackaged app: everything lives under one
// data folder, named by the VELRILIA_DATA environment variable.
namespace VelriLia.WindowsHost;

public sealed class HostFolders
{
    public const string PackageName = "app.velrilia.client";

    public HostFolders(string data)
    {
        Data = Path.GetFullPath(data);
        // %LOCALAPPDATA%\<publisher>\<app id>, as Windows lays it out for the app.
        Root = Path.Combine(Data, "User Name", PackageName);
    }

    public string Data { get; }
    public string Root { get; }
    public string AppData => Path.Combine(Root, "Data");
    public string Cache => Path.Combine(Root, "Cache");
    public string Settings => Path.Combine(Root, "Settings");
    /// <summary>Mono's registry in the home the host gives the Mono programs it starts (see Programs).</summary>
    public string Registry => Path.Combine(Data, ".mono", "registry");

    public static string Resolve(string? option) =>
        option ?? Environment.GetEnvironmentVariable("VELRILIA_DATA") ?? "velrilia-data";

    /// <summary>Makes the folders and points the process's local application data at the data folder.</summary>
    public void Apply()
    {
        foreach (var folder in new[] { AppData, Cache, Settings, Registry }) Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
        Environment.SetEnvironmentVariable("VELRILIA_DATA", Data);
    }
}
