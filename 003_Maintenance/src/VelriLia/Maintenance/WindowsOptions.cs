/*
 * Per-user registry and file helpers for the client: locating the registered install, the
 * auto-start Run entry, a stored memory limit, and deleting the local data folder. Deletion first
 * validates that the path is exactly DataRoot and that no reparse point sits at it, above it or
 * beneath it. It then deletes the tree, rechecking each entry, and finally removes the settings
 * key.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace VelriLia.Maintenance {
    internal static class WindowsOptions {
        internal const string SettingsKey = @"Software\VelriLia\Client";
        internal const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// Works like Program.InstalledDirectory, but a registered folder counts only if Update.exe
        /// exists in it.
        /// </summary>
        internal static string InstallationDirectory() {
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 }) {
                using (var hive = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view))
                using (var key = hive.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\VelriLia")) {
                    string location = key == null ? null : key.GetValue("InstallLocation") as string;
                    if (!string.IsNullOrWhiteSpace(location) && File.Exists(Path.Combine(location, "Update.exe"))) return Path.GetFullPath(location).TrimEnd('\\');
                }
            }
            return null;
        }

        /// <summary>
        /// True when the Run key has a VelriLia value of any content; the stored command line
        /// itself is not compared.
        /// </summary>
        internal static bool AutoStart {
            get {
                using (var key = Registry.CurrentUser.OpenSubKey(RunKey))
                    return key != null && key.GetValue("VelriLia") != null;
            }
        }

        /// <summary>
        /// Turning auto-start off deletes the value and tolerates its absence. Turning it on
        /// requires the executable to exist and stores its path in quotes, so spaces in root
        /// survive.
        /// </summary>
        internal static void SetAutoStart(bool enabled, string root) {
            using (var key = Registry.CurrentUser.CreateSubKey(RunKey)) {
                if (!enabled) {
                    key.DeleteValue("VelriLia", false);
                    return;
                }
                string executable = Path.Combine(root, "VelriLia.exe");
                if (!File.Exists(executable)) throw new IOException("Автозапуск доступен после установки приложения.");
                key.SetValue("VelriLia", "\"" + executable + "\"", RegistryValueKind.String);
            }
        }

        /// <summary>
        /// Returns 0 when the key or value is missing, or when the value was stored as anything
        /// other than a DWORD.
        /// </summary>
        internal static int MemoryLimitMb {
            get {
                using (var key = Registry.CurrentUser.OpenSubKey(SettingsKey)) {
                    object value = key == null ? null : key.GetValue("MemoryLimitMb");
                    return value is int ? (int)value : 0;
                }
            }
            set {
                using (var key = Registry.CurrentUser.CreateSubKey(SettingsKey))
                    key.SetValue("MemoryLimitMb", value, RegistryValueKind.DWord);
            }
        }

        internal static string DataRoot {
            get {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "User Name", "app.velrilia.client");
            }
        }

        /// <summary>
        /// Validation covers the whole tree before anything is deleted, so a reparse point anywhere
        /// aborts with nothing removed. The settings key is deleted even when the data folder does
        /// not exist.
        /// </summary>
        internal static void DeleteLocalData() {
            ValidateDataTree(DataRoot);
            if (Directory.Exists(DataRoot)) DeleteTree(DataRoot);
            Registry.CurrentUser.DeleteSubKeyTree(SettingsKey, false);
        }

        /// <summary>
        /// Deletes depth-first, removing files and then the emptied directory. Reparse points are
        /// checked again at each entry because the tree can change after ValidateDataTree.
        /// </summary>
        static void DeleteTree(string directory) {
            if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) throw new IOException("Перенаправление в каталоге данных.");
            foreach (string entry in Directory.EnumerateFileSystemEntries(directory)) {
                var attributes = File.GetAttributes(entry);
                if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Перенаправление в каталоге данных.");
                if ((attributes & FileAttributes.Directory) != 0) DeleteTree(entry);
                else File.Delete(entry);
            }
            Directory.Delete(directory, false);
        }

        /// <summary>
        /// Throws unless root resolves to DataRoot, ignoring case and a trailing backslash.
        /// </summary>
        internal static void ValidateDataTree(string root) {
            if (!string.Equals(Path.GetFullPath(root).TrimEnd('\\'), Path.GetFullPath(DataRoot), StringComparison.OrdinalIgnoreCase))
                throw new IOException("Неверный каталог данных приложения.");
            // Checks root and each ancestor up to the drive root; a root that does not exist yet
            // is allowed.
            for (var current = new DirectoryInfo(root); current != null; current = current.Parent)
                if (current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Каталог данных содержит перенаправление.");
            if (Directory.Exists(root)) CheckChildren(root);
        }

        static void CheckChildren(string root) {
            foreach (string entry in Directory.EnumerateFileSystemEntries(root)) {
                var attributes = File.GetAttributes(entry);
                if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Каталог данных содержит перенаправление.");
                if ((attributes & FileAttributes.Directory) != 0) CheckChildren(entry);
            }
        }
    }
}
