using Microsoft.Win32;
using System;
using System.IO;

namespace VelriLia.Maintenance;

/// <summary>
/// Reads and writes per-user registry settings for the client and removes its local data folder,
/// refusing to touch any tree that contains reparse points.
/// </summary>
internal static class WindowsOptions
{
    internal const string SettingsKey = @"Software\VelriLia\Client";
    internal const string RunKey =
        @"Software\Microsoft\Windows\CurrentVersion\Run";

    internal static string? InstallationDirectory()
    {
        // Tries the 64-bit registry view first, then the 32-bit one. The first view whose
        // uninstall entry names a folder that contains Update.exe wins, so an entry pointing at a
        // folder without that file is skipped.
        foreach (var view in new[]
        {
            RegistryView.Registry64,
            RegistryView.Registry32
        })
        {
            using var baseKey = RegistryKey.OpenBaseKey(
                RegistryHive.CurrentUser,
                view);
            using var key = baseKey.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\" +
                @"Uninstall\VelriLia");
            var root = key?.GetValue("InstallLocation") as string;
            if (!string.IsNullOrWhiteSpace(root) &&
                File.Exists(Path.Combine(root, "Update.exe")))
            {
                // Yields an absolute path with no trailing backslash, e.g. "C:\Apps\VelriLia\"
                // becomes "C:\Apps\VelriLia".
                return Path.GetFullPath(root).TrimEnd('\\');
            }
        }

        // Null means neither registry view has a usable installation.
        return null;
    }

    internal static bool AutoStart
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            // Only the presence of the value counts; its contents are not compared with the
            // current executable's path.
            return key?.GetValue("VelriLia") is not null;
        }
    }

    internal static void SetAutoStart(bool enabled, string root)
    {
        // CreateSubKey opens the key writable and creates it if absent, so the DeleteValue and
        // SetValue calls below can succeed.
        using var key = Registry.CurrentUser.CreateSubKey(RunKey)!;
        if (!enabled)
        {
            // Passing false suppresses the exception when the value is already absent, so
            // disabling twice is harmless.
            key.DeleteValue("VelriLia", false);
            return;
        }

        var path = Path.Combine(root, "VelriLia.exe");
        // Refuses to register an executable that does not exist, throwing IOException instead.
        if (!File.Exists(path))
        {
            throw new IOException(
                "Автозапуск доступен после установки приложения.");
        }

        key.SetValue(
            "VelriLia",
            $"\"{path}\"",
            RegistryValueKind.String);
    }

    internal static int MemoryLimitMb
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(SettingsKey);
            // A missing key, a missing value or a value that is not a DWORD all yield 0.
            return key?.GetValue("MemoryLimitMb") is int value
                ? value
                : 0;
        }
        set
        {
            using var key = Registry.CurrentUser.CreateSubKey(SettingsKey)!;
            key.SetValue(
                "MemoryLimitMb",
                value,
                RegistryValueKind.DWord);
        }
    }

    internal static string DataRoot => Path.Combine(
        System.Environment.GetFolderPath(
            System.Environment.SpecialFolder.LocalApplicationData),
        "User Name",
        "app.velrilia.client");

    internal static void DeleteLocalData()
    {
        // Validation runs before anything is deleted, so a reparse point anywhere in the tree
        // aborts the operation with nothing removed. The settings key is removed only after the
        // folder deletion succeeds.
        ValidateDataTree(DataRoot);
        if (Directory.Exists(DataRoot))
        {
            DeleteTree(DataRoot);
        }

        // Passing false means a missing settings key is not an error.
        Registry.CurrentUser.DeleteSubKeyTree(SettingsKey, false);
    }

    private static void DeleteTree(string directory)
    {
        // Checked again during deletion because the tree can change between validation and
        // removal.
        if ((File.GetAttributes(directory) &
            FileAttributes.ReparsePoint) != 0)
        {
            throw new IOException(
                "Перенаправление в каталоге данных.");
        }

        foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
        {
            var attr = File.GetAttributes(entry);
            if ((attr & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException(
                    "Перенаправление в каталоге данных.");
            }

            if ((attr & FileAttributes.Directory) != 0)
            {
                DeleteTree(entry);
            }
            else
            {
                File.Delete(entry);
            }
        }

        // A non-recursive delete is enough, because every child was already removed above.
        Directory.Delete(directory, false);
    }

    internal static void ValidateDataTree(string root)
    {
        // Rejects any root other than DataRoot; the TrimEnd makes "…\app.velrilia.client\" compare
        // equal to the same path without the trailing slash.
        if (!string.Equals(
            Path.GetFullPath(root).TrimEnd('\\'),
            Path.GetFullPath(DataRoot),
            StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException(
                "Неверный каталог данных приложения.");
        }

        // Walks from the data folder up to the drive root, so a reparse point in any ancestor is
        // also rejected. Folders that do not exist yet are skipped.
        for (var current = new DirectoryInfo(root); current is not null;
            current = current.Parent!)
        {
            if (current.Exists &&
                (current.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException(
                    "Каталог данных содержит перенаправление.");
            }
        }

        if (Directory.Exists(root))
        {
            CheckChildren(root);
        }
    }

    /// <summary>
    /// Recursion reaches only real directories, because any reparse point throws before recursion.
    /// Plain files need no further check.
    /// </summary>
    private static void CheckChildren(string root)
    {
        foreach (var entry in Directory.EnumerateFileSystemEntries(root))
        {
            var attr = File.GetAttributes(entry);
            if ((attr & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException(
                    "Каталог данных содержит перенаправление.");
            }

            if ((attr & FileAttributes.Directory) != 0)
            {
                CheckChildren(entry);
            }
        }
    }
}
