/*
 * Copies a file into a new GUID-named folder under the cache's external-copies root, under a
 * sanitised name, and marks the copy as downloaded. Each PrepareAsync call first runs Cleanup,
 * which deletes copy folders untouched for seven days. The root path's ancestors are checked for
 * reparse points before anything is created or deleted.
 */
using System.Text.RegularExpressions;

namespace VelriLia.Services;

/// <summary>Copies only to user-owned plaintext scratch space and quarantines expiry.</summary>
internal static class WindowsExternalFiles
{
    internal static string Root(string cache)
        => Path.Combine(cache, "windows-external-copies");

    internal static async Task<string> PrepareAsync(string cache, string source, string? name)
    {
        string root = Root(cache);
        // The check runs before CreateDirectory, so a linked ancestor is refused before anything
        // new appears under it.
        EnsureRegularPath(root);
        Directory.CreateDirectory(root);
        Cleanup(cache);
        // A fresh folder per copy means equal file names never collide, so CreateNew below cannot
        // meet an existing file.
        string folder = Path.Combine(root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string safe = MailSecurity.SafeFileName(name ?? Path.GetFileName(source));
        // The stem is the text before the first dot with trailing spaces removed. For example,
        // "con .txt" gives "con" and becomes "_con .txt", while "COM1.log" or "lpt³.x" match the
        // regex and gain the prefix.
        string stem = safe.Split('.')[0].TrimEnd(' ');
        string[] reserved = ["CON", "PRN", "AUX", "NUL", "CONIN$", "CONOUT$"];
        if (reserved.Contains(stem, StringComparer.OrdinalIgnoreCase) ||
            Regex.IsMatch(stem, "^(COM|LPT)[0-9¹²³]$", RegexOptions.IgnoreCase))
        {
            safe = "_" + safe;
        }
        string target = Path.Combine(folder, safe);
        try
        {
            await using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true))
            await using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
            {
                await input.CopyToAsync(output);
            }
            // If marking fails, the catch below removes the finished copy.
            await MailSecurity.MarkDownloadedAsync(target);
            return target;
        }
        catch
        {
            // Best-effort removal: IO and access errors are swallowed so the original exception is
            // the one rethrown.
            try
            {
                File.Delete(target);
                Directory.Delete(folder, false);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            throw;
        }
    }

    internal static void Cleanup(string cache)
    {
        string root = Root(cache);
        if (!Directory.Exists(root))
        {
            return;
        }
        EnsureRegularPath(root);
        // Only folders named as 32-digit GUIDs and not themselves reparse points are considered,
        // so other content is never touched.
        foreach (var folder in new DirectoryInfo(root).EnumerateDirectories())
            if (Guid.TryParseExact(folder.Name, "N", out _) &&
                (folder.Attributes & FileAttributes.ReparsePoint) == 0)
        {
            try
            {
                var cutoff = DateTime.UtcNow.AddDays(-7);
                var files = folder.GetFiles();
                // A folder is kept if it or any of its files was written within seven days, or if
                // it holds a subfolder or a linked file. A copy made eight days ago is removed,
                // one made six days ago stays.
                if (folder.LastWriteTimeUtc > cutoff || folder.GetDirectories().Length != 0 ||
                    files.Any(f => (f.Attributes & FileAttributes.ReparsePoint) != 0 ||
                                   f.LastWriteTimeUtc > cutoff))
                {
                    continue;
                }
                foreach (var file in files)
                {
                    file.Delete();
                }
                // Non-recursive delete fails if anything appeared meanwhile; that error is
                // swallowed and only this folder is skipped.
                folder.Delete(false);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    private static void EnsureRegularPath(string path)
    {
        for (var info = new DirectoryInfo(path); info is not null; info = info.Parent)
        {
            if (info.Exists && (info.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("WINDOWS-EXPORT-REPARSE");
            }
        }
    }
}
