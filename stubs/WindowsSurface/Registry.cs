// Stands in for the Microsoft.Win32 registry, which .NET on Linux refuses: keys and values live in
// registry.json under WindowsSurface.RegistryStore.DataFolder (the host sets it). Both registry
// views read the same keys, as they do for HKEY_CURRENT_USER.
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace WindowsSurface
{
    public static class RegistryStore
    {
        private static readonly object _gate = new();
        private static readonly JsonSerializerOptions _json = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

        public static string DataFolder { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelriLia", "registry");

        internal sealed record Value(RegistryValueKind Kind, string Data);

        /// <summary>Reads the store, lets <paramref name="work"/> read or change it, and saves a change.</summary>
        internal static T Use<T>(Func<Dictionary<string, Dictionary<string, Value>>, (T Result, bool Changed)> work)
        {
            lock (_gate)
            {
                var file = Path.Combine(DataFolder, "registry.json");
                var keys = new Dictionary<string, Dictionary<string, Value>>(StringComparer.OrdinalIgnoreCase);
                if (File.Exists(file))
                    foreach (var (key, values) in JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, Value>>>(File.ReadAllText(file), _json)!)
                        keys[key] = new(values, StringComparer.OrdinalIgnoreCase);
                var (result, changed) = work(keys);
                if (changed)
                {
                    Directory.CreateDirectory(DataFolder);
                    File.WriteAllText(file + ".new", JsonSerializer.Serialize(keys, _json));
                    File.Move(file + ".new", file, true);
                }
                return result;
            }
        }
    }
}

namespace Microsoft.Win32
{
    using WindowsSurface;

    public enum RegistryHive { CurrentUser }

    public enum RegistryView { Registry64, Registry32 }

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
