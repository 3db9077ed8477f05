/*
 * Runs the Windows external-file preparation on a background thread, using the app's cache
 * directory.
 */
namespace VelriLia.Services;

public static class ExternalFileAccess
{
    public static async Task<string> PrepareAsync(string source, string? name = null) =>
        await Task.Run(() => WindowsExternalFiles.PrepareAsync(FileSystem.CacheDirectory, source, name));
}
