// Stands in for the Windows platform's MAUI Essentials: preferences, secure storage, files, device
// and app facts, launcher, browser, share, file picker, connectivity and the main thread, working
// on the local disk and the host's UI thread. Launcher, browser and share print what they were given.
using System.Globalization;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text.Json;
using HarmonyLib;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace VelriLia.WindowsHost;

public static class Essentials
{
    private static UiLoop? _loop;

    /// <summary>Plugs every implementation into Essentials through its internal SetDefault/SetCurrent.</summary>
    public static void Install(UiLoop loop, HostFolders folders, Action<string> output, Func<string?> nextPickedFile)
    {
        _loop = loop;
        Set(typeof(Preferences), new FilePreferences(Path.Combine(folders.Settings, "preferences.json")));
        Set(typeof(SecureStorage), new FileSecureStorage(Path.Combine(folders.Settings, "securestorage.json")));
        Set(typeof(FileSystem), new LocalFileSystem(folders));
        Set(typeof(DeviceInfo), new DesktopDeviceInfo());
        Set(typeof(AppInfo), new HostAppInfo(output));
        Set(typeof(Launcher), new PrintingLauncher(output));
        Set(typeof(Browser), new PrintingBrowser(output));
        Set(typeof(Share), new PrintingShare(output));
        Set(typeof(FilePicker), new AnsweringFilePicker(nextPickedFile));
        Set(typeof(Connectivity), new HostConnectivity());
        // MainThread has no pluggable implementation: its two platform members are patched.
        var harmony = new Harmony("VelriLia.WindowsHost");
        harmony.Patch(AccessTools.PropertyGetter(typeof(MainThread), "PlatformIsMainThread"),
            prefix: new HarmonyMethod(typeof(Essentials), nameof(IsMainThreadPrefix)));
        harmony.Patch(AccessTools.Method(typeof(MainThread), "PlatformBeginInvokeOnMainThread"),
            prefix: new HarmonyMethod(typeof(Essentials), nameof(BeginInvokePrefix)));
        // A picked file's stream: the portable FileBase has no platform reader.
        harmony.Patch(AccessTools.Method(typeof(FileBase), "PlatformOpenReadAsync"),
            prefix: new HarmonyMethod(typeof(Essentials), nameof(OpenReadPrefix)));
        Programs.Install(harmony, output);
    }

    private static void Set(Type essential, object implementation)
    {
        var method = essential.GetMethods(BindingFlags.Static | BindingFlags.NonPublic)
            .Single(m => m.Name is "SetDefault" or "SetCurrent" && m.GetParameters().Length == 1);
        method.Invoke(null, [implementation]);
    }

    private static bool IsMainThreadPrefix(ref bool __result) { __result = _loop!.IsCurrent; return false; }
    private static bool BeginInvokePrefix(Action action) { _loop!.Post(action); return false; }
    private static bool OpenReadPrefix(FileBase __instance, ref Task<Stream> __result) { __result = Task.FromResult<Stream>(File.OpenRead(__instance.FullPath)); return false; }

    private sealed class FilePreferences(string path) : IPreferences
    {
        private readonly object _gate = new();

        private Dictionary<string, Dictionary<string, string>> Load() => File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(path))!
            : new();

        private void Save(Dictionary<string, Dictionary<string, string>> all)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(all));
        }

        private T Use<T>(string? sharedName, Func<Dictionary<string, string>, (T, bool)> work)
        {
            lock (_gate)
            {
                var all = Load();
                var store = all.TryGetValue(sharedName ?? "", out var found) ? found : all[sharedName ?? ""] = new();
                var (result, changed) = work(store);
                if (changed) Save(all);
                return result;
            }
        }

        public bool ContainsKey(string key, string? sharedName = null) => Use(sharedName, s => (s.ContainsKey(key), false));
        public void Remove(string key, string? sharedName = null) => Use(sharedName, s => (0, s.Remove(key)));
        public void Clear(string? sharedName = null) => Use(sharedName, s => { var had = s.Count > 0; s.Clear(); return (0, had); });

        public void Set<T>(string key, T value, string? sharedName = null) => Use(sharedName, s =>
        {
            if (value is null) return (0, s.Remove(key));
            s[key] = value switch
            {
                DateTime date => date.ToBinary().ToString(CultureInfo.InvariantCulture),
                DateTimeOffset offset => offset.ToString("O", CultureInfo.InvariantCulture),
                _ => Convert.ToString(value, CultureInfo.InvariantCulture)!,
            };
            return (0, true);
        });

        public T Get<T>(string key, T defaultValue, string? sharedName = null) => Use(sharedName, s =>
        {
            if (!s.TryGetValue(key, out var text)) return (defaultValue, false);
            try
            {
                object value = typeof(T) == typeof(DateTime) ? DateTime.FromBinary(long.Parse(text, CultureInfo.InvariantCulture))
                    : typeof(T) == typeof(DateTimeOffset) ? DateTimeOffset.Parse(text, CultureInfo.InvariantCulture)
                    : Convert.ChangeType(text, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture);
                return ((T)value, false);
            }
            catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException) { return (defaultValue, false); }
        });
    }

    /// <summary>Keeps the values in a file only its owner may read.</summary>
    private sealed class FileSecureStorage(string path) : ISecureStorage
    {
        private readonly object _gate = new();

        private Dictionary<string, string> Load() => File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))!
            : new();

        private void Save(Dictionary<string, string> values)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The values are saved as plain JSON, unlike MAUI's Windows SecureStorage, which
            // encrypts them. The file is limited to its owner only on non-Windows systems.
            File.WriteAllText(path, JsonSerializer.Serialize(values));
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }

        public Task<string?> GetAsync(string key)
        {
            lock (_gate) return Task.FromResult(Load().TryGetValue(key, out var value) ? value : null);
        }

        public Task SetAsync(string key, string value)
        {
            ArgumentNullException.ThrowIfNull(value);
            lock (_gate) { var values = Load(); values[key] = value; Save(values); }
            return Task.CompletedTask;
        }

        public bool Remove(string key)
        {
            lock (_gate) { var values = Load(); if (!values.Remove(key)) return false; Save(values); return true; }
        }

        public void RemoveAll()
        {
            lock (_gate) Save(new());
        }
    }

    /// <summary>Package files are the files copied next to the app.</summary>
    private sealed class LocalFileSystem(HostFolders folders) : IFileSystem
    {
        public string CacheDirectory => Directory.CreateDirectory(folders.Cache).FullName;
        public string AppDataDirectory => Directory.CreateDirectory(folders.AppData).FullName;

        public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(PackagePath(filename)));
        public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(PackagePath(filename)));

        private static string PackagePath(string filename)
        {
            ArgumentNullException.ThrowIfNull(filename);
            return Path.Combine(AppContext.BaseDirectory, filename.Replace('\\', Path.DirectorySeparatorChar));
        }
    }

    private sealed class DesktopDeviceInfo : IDeviceInfo
    {
        /// <summary>
        /// Model and Manufacturer come from Linux DMI files and are empty where those files do not
        /// exist, as on Windows. MAUI on Windows reads them from the system's device information
        /// instead.
        /// </summary>
        public string Model => Dmi("product_name");
        public string Manufacturer => Dmi("sys_vendor");
        public string Name => Environment.MachineName;
        public string VersionString => Environment.OSVersion.Version.ToString();
        public Version Version => Environment.OSVersion.Version;
        public DevicePlatform Platform => DevicePlatform.WinUI;
        public DeviceIdiom Idiom => DeviceIdiom.Desktop;
        public DeviceType DeviceType => DeviceType.Physical;

        private static string Dmi(string name)
        {
            var file = Path.Combine("/sys/class/dmi/id", name);
            return File.Exists(file) ? File.ReadAllText(file).Trim() : "";
        }
    }

    private sealed class HostAppInfo(Action<string> output) : IAppInfo
    {
        private static readonly Assembly App = typeof(MauiProgram).Assembly;
        public string PackageName => HostFolders.PackageName;
        public string Name => App.GetName().Name!;
        public string VersionString => Version.ToString(3);
        public Version Version => App.GetName().Version!;
        public string BuildString => Version.Revision.ToString(CultureInfo.InvariantCulture);
        /// <summary>
        /// This prints a line instead of opening the system's settings page, as MAUI does.
        /// </summary>
        public void ShowSettingsUI() => output("settings: " + PackageName);
        /// <summary>
        /// The theme is Dark only when VELRILIA_THEME is exactly "dark", and Light otherwise,
        /// rather than following the system setting that MAUI reads.
        /// </summary>
        public AppTheme RequestedTheme => Environment.GetEnvironmentVariable("VELRILIA_THEME") == "dark" ? AppTheme.Dark : AppTheme.Light;
        public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;
        public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
    }

    private sealed class PrintingLauncher(Action<string> output) : ILauncher
    {
        /// <summary>
        /// Any absolute URI counts as openable, and OpenAsync always reports success. MAUI instead
        /// asks the system whether an app can handle the URI.
        /// </summary>
        public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(uri.IsAbsoluteUri);
        public Task<bool> OpenAsync(Uri uri) { output("open: " + uri); return Task.FromResult(true); }
        public Task<bool> TryOpenAsync(Uri uri) => uri.IsAbsoluteUri ? OpenAsync(uri) : Task.FromResult(false);

        public Task<bool> OpenAsync(OpenFileRequest request)
        {
            output("open file: " + request.File?.FullPath);
            return Task.FromResult(true);
        }
    }

    private sealed class PrintingBrowser(Action<string> output) : IBrowser
    {
        public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options) { output("browser: " + uri); return Task.FromResult(true); }
    }

    private sealed class PrintingShare(Action<string> output) : IShare
    {
        public Task RequestAsync(ShareTextRequest request) { output($"share text: {request.Text ?? request.Uri}"); return Task.CompletedTask; }
        public Task RequestAsync(ShareFileRequest request) { output("share file: " + request.File?.FullPath); return Task.CompletedTask; }

        public Task RequestAsync(ShareMultipleFilesRequest request)
        {
            output("share files: " + string.Join(", ", request.Files?.Select(f => f.FullPath) ?? []));
            return Task.CompletedTask;
        }
    }

    /// <summary>Answers with the paths the host's `file` command gave; none left means the user cancelled.</summary>
    private sealed class AnsweringFilePicker(Func<string?> next) : IFilePicker
    {
        /// <summary>
        /// The pick options, such as allowed file types, are ignored. Each call takes the next
        /// queued path whatever its type, unlike MAUI's picker, which filters by those options.
        /// </summary>
        public Task<FileResult?> PickAsync(PickOptions? options = null) =>
            Task.FromResult(next() is { } path ? new FileResult(path) : null);

        public Task<IEnumerable<FileResult?>> PickMultipleAsync(PickOptions? options = null)
        {
            var files = new List<FileResult?>();
            while (next() is { } path) files.Add(new FileResult(path));
            return Task.FromResult<IEnumerable<FileResult?>>(files);
        }
    }

    private sealed class HostConnectivity : IConnectivity
    {
        public HostConnectivity() => NetworkChange.NetworkAddressChanged += (_, _) => ConnectivityChanged?.Invoke(this, new(NetworkAccess, ConnectionProfiles));

        public IEnumerable<ConnectionProfile> ConnectionProfiles => Up().Select(n => n.NetworkInterfaceType switch
        {
            NetworkInterfaceType.Wireless80211 => ConnectionProfile.WiFi,
            NetworkInterfaceType.Ethernet or NetworkInterfaceType.GigabitEthernet => ConnectionProfile.Ethernet,
            _ => ConnectionProfile.Unknown,
        }).Distinct().ToArray();

        /// <summary>Servers here are local, so an interface that is up, loopback too, counts as internet.</summary>
        public NetworkAccess NetworkAccess => Up().Any() ? NetworkAccess.Internet : NetworkAccess.None;
        public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged;

        private static IEnumerable<NetworkInterface> Up() =>
            NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus is OperationalStatus.Up or OperationalStatus.Unknown);
    }
}
