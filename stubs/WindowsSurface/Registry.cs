// Stands in for the Microsoft.Win32 registry, which .NET on Linux refuses: keys and values live where
// Mono's registry keeps them under WindowsSurface.RegistryStore.DataFolder (the host sets it to the
// .mono/registry folder of the home it gives the Mono programs it starts), so the app, Velopack's setup
// and the uninstaller share one store: a folder per key under CurrentUser, its name in lower case, and
// its values in values.xml. Both registry views read the same keys, as they do for HKEY_CURRENT_USER.
using System.Xml.Linq;
using Microsoft.Win32;

namespace WindowsSurface
{
    public static class RegistryStore
    {
        private const string Root = "HKEY_CURRENT_USER";
        private static readonly object _gate = new();

        public static string DataFolder { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".mono", "registry");

        internal sealed record Value(RegistryValueKind Kind, string Data);

        private static string Hive => Path.Combine(DataFolder, "CurrentUser");

        private static string Folder(string key) =>
            Path.Combine(Hive, key[Root.Length..].TrimStart('\\').ToLowerInvariant().Replace('\\', '/'));

        private static string Key(string folder) =>
            folder == Hive ? Root : Root + "\\" + Path.GetRelativePath(Hive, folder).Replace('/', '\\');

        /// <summary>Reads the store, lets <paramref name="work"/> read or change it, and saves a change.</summary>
        internal static T Use<T>(Func<Dictionary<string, Dictionary<string, Value>>, (T Result, bool Changed)> work)
        {
            lock (_gate)
            {
                var keys = new Dictionary<string, Dictionary<string, Value>>(StringComparer.OrdinalIgnoreCase);
                if (Directory.Exists(Hive))
                    foreach (var folder in Directory.EnumerateDirectories(Hive, "*", SearchOption.AllDirectories).Prepend(Hive))
                    {
                        var file = Path.Combine(folder, "values.xml");
                        keys[Key(folder)] = !File.Exists(file) ? new(StringComparer.OrdinalIgnoreCase) : XElement.Load(file).Elements("value").ToDictionary(
                            v => (string)v.Attribute("name")!,
                            v => new Value((string?)v.Attribute("type") == "int" ? RegistryValueKind.DWord : RegistryValueKind.String, v.Value),
                            StringComparer.OrdinalIgnoreCase);
                    }
                var before = keys.Keys.ToList();
                var (result, changed) = work(keys);
                if (changed)
                {
                    foreach (var gone in before.Where(k => !keys.ContainsKey(k)).Select(Folder).Where(Directory.Exists)) Directory.Delete(gone, true);
                    foreach (var (key, values) in keys)
                    {
                        var file = Path.Combine(Directory.CreateDirectory(Folder(key)).FullName, "values.xml");
                        var text = new XElement("values", values.Select(v => new XElement("value", new XAttribute("name", v.Key),
                            new XAttribute("type", v.Value.Kind == RegistryValueKind.DWord ? "int" : "string"), v.Value.Data))) + "\n";
                        // A key without values has no file, as Mono keeps it; an unchanged file is left as it is.
                        if (values.Count == 0) File.Delete(file);
                        else if (!File.Exists(file) || File.ReadAllText(file) != text)
                        {
                            File.WriteAllText(file + ".new", text);
                            File.Move(file + ".new", file, true);
                        }
                    }
                }
                return result;
            }
        }
    }
}

namespace Microsoft.Win32
{
    using WindowsSurface;

    /// <summary>
    /// Has only CurrentUser, unlike Microsoft.Win32, whose RegistryHive also names ClassesRoot,
    /// LocalMachine, Users and other hives.
    /// </summary>
    public enum RegistryHive { CurrentUser }

    /// <summary>
    /// Lacks the Default member that Microsoft.Win32's RegistryView has alongside Registry64 and
    /// Registry32.
    /// </summary>
    public enum RegistryView { Registry64, Registry32 }

    /// <summary>
    /// Only String and DWord exist here, unlike Microsoft.Win32, which also has Binary, QWord,
    /// MultiString, ExpandString, Unknown and None; the store reads any stored type other than int
    /// back as String.
    /// </summary>
    public enum RegistryValueKind { String, DWord }

    public static class Registry
    {
        public static readonly RegistryKey CurrentUser = new("HKEY_CURRENT_USER");
    }

    public sealed class RegistryKey : IDisposable
    {
        private readonly string _path;
        private bool _disposed;
        internal RegistryKey(string path) => _path = path;

        public static RegistryKey OpenBaseKey(RegistryHive hKey, RegistryView view) => hKey switch
        {
            RegistryHive.CurrentUser => new RegistryKey("HKEY_CURRENT_USER"),
            _ => throw new ArgumentException("Unknown hive.", nameof(hKey))
        };

        private string Child(string name)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var parts = name.Split('\\', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) throw new ArgumentException("Empty key name.", nameof(name));
            return _path + "\\" + string.Join('\\', parts);
        }

        /// <summary>
        /// The key returned here can be written, unlike Microsoft.Win32, where OpenSubKey(name)
        /// opens the key read-only and SetValue or DeleteValue on it throw
        /// UnauthorizedAccessException.
        /// </summary>
        public RegistryKey? OpenSubKey(string name)
        {
            var path = Child(name);
            return RegistryStore.Use(keys => (keys.ContainsKey(path) ? new RegistryKey(path) : null, false));
        }

        public RegistryKey CreateSubKey(string subkey)
        {
            var path = Child(subkey);
            return RegistryStore.Use(keys =>
            {
                var changed = false;
                // Every missing key on the way down is created too.
                for (var end = path.IndexOf('\\'); ; end = path.IndexOf('\\', end + 1))
                {
                    var step = end < 0 ? path : path[..end];
                    if (!keys.ContainsKey(step)) { keys[step] = new(StringComparer.OrdinalIgnoreCase); changed = true; }
                    if (end < 0) break;
                }
                return (new RegistryKey(path), changed);
            });
        }

        public object? GetValue(string? name)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return RegistryStore.Use<object?>(keys =>
                (keys.TryGetValue(_path, out var values) && values.TryGetValue(name ?? "", out var value)
                    ? value.Kind == RegistryValueKind.DWord ? int.Parse(value.Data, System.Globalization.CultureInfo.InvariantCulture) : value.Data
                    : null, false));
        }

        public void SetValue(string? name, object value, RegistryValueKind valueKind)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            ArgumentNullException.ThrowIfNull(value);
            // A value that cannot be converted to an int escapes as FormatException,
            // OverflowException or InvalidCastException, where Microsoft.Win32 turns these into an
            // ArgumentException.
            var data = valueKind == RegistryValueKind.DWord
                ? Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture).ToString(System.Globalization.CultureInfo.InvariantCulture)
                : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "";
            RegistryStore.Use(keys =>
            {
                if (!keys.TryGetValue(_path, out var values)) throw new IOException("The key was deleted.");
                values[name ?? ""] = new RegistryStore.Value(valueKind, data);
                return (true, true);
            });
        }

        public void DeleteValue(string name, bool throwOnMissingValue)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            RegistryStore.Use(keys =>
            {
                var removed = keys.TryGetValue(_path, out var values) && values.Remove(name);
                if (!removed && throwOnMissingValue) throw new ArgumentException("No such value.", nameof(name));
                return (removed, removed);
            });
        }

        public void DeleteSubKeyTree(string subkey, bool throwOnMissingSubKey)
        {
            var path = Child(subkey);
            RegistryStore.Use(keys =>
            {
                var doomed = keys.Keys.Where(k => k.Equals(path, StringComparison.OrdinalIgnoreCase)
                    || k.StartsWith(path + "\\", StringComparison.OrdinalIgnoreCase)).ToList();
                if (doomed.Count == 0 && throwOnMissingSubKey) throw new ArgumentException("No such key.", nameof(subkey));
                foreach (var key in doomed) keys.Remove(key);
                return (doomed.Count, doomed.Count > 0);
            });
        }

        public void Dispose() => _disposed = true;
    }
}
