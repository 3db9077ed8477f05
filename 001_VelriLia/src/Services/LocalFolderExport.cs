/*
 * Lets the user pick a Windows folder for exports, or reopens one saved earlier as a
 * "path:"-prefixed location. It returns a wrapper that reads and writes files only inside that
 * folder or folders created under it. Every name passed to the wrapper must pass
 * CloudExportNames.IsSafeSegment before it is joined to the folder path.
 */
using Windows.Storage;
using Windows.Storage.Pickers;

namespace VelriLia.Services;

public static class LocalFolderExport
{
    public static Task<ILocalExportDirectory?> PickAsync(CancellationToken token = default) =>
        PickPlatformAsync(token);

    public static Task<ILocalExportDirectory?> OpenAsync(
        string location, string displayName, CancellationToken token = default) =>
        OpenPlatformAsync(location, displayName, token);

    private static async Task<ILocalExportDirectory?> PickPlatformAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        FolderPicker picker = new();
        picker.FileTypeFilter.Add("*");
        // The picker needs the handle of the app's native window; without a window, picking
        // returns null.
        if (Application.Current?.Windows.FirstOrDefault()?.Handler?.PlatformView
            is not Microsoft.UI.Xaml.Window window) return null;
        WinRT.Interop.InitializeWithWindow.Initialize(
            picker, WinRT.Interop.WindowNative.GetWindowHandle(window));
        // The token is not given to the picker, so cancellation is only noticed before it opens
        // and after it returns.
        StorageFolder? folder = await picker.PickSingleFolderAsync();
        token.ThrowIfCancellationRequested();
        return folder is null || string.IsNullOrWhiteSpace(folder.Path)
            ? null
            : new FileSystemDirectory(folder.Path, folder.Name, persistentLocation: "path:" + folder.Path);
    }

    private static Task<ILocalExportDirectory?> OpenPlatformAsync(
        string location, string displayName, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (!location.StartsWith("path:", StringComparison.Ordinal))
            return Task.FromResult<ILocalExportDirectory?>(null);
        // Drops the five-character "path:" prefix.
        string path = location[5..];
        // A relative path or a folder that no longer exists gives null instead of an error.
        if (!Path.IsPathFullyQualified(path) || !Directory.Exists(path))
            return Task.FromResult<ILocalExportDirectory?>(null);
        return Task.FromResult<ILocalExportDirectory?>(new FileSystemDirectory(path, displayName, null, location));
    }

    private sealed class FileSystemDirectory(
        string path, string displayName, object? scopedUrl = null,
        string persistentLocation = "") : ILocalExportDirectory
    {
        public string DisplayName { get; } = displayName;
        public string PersistentLocation { get; } = persistentLocation;
        public ValueTask DisposeAsync()
        {
            // The scoped value is only discarded; there is nothing to release.
            _ = scopedUrl;
            return ValueTask.CompletedTask;
        }
        private string Child(string name)
        {
            // Each name is one checked segment, so the result stays a direct child of this folder.
            if (!CloudExportNames.IsSafeSegment(name)) throw new ArgumentException(nameof(name));
            return Path.Combine(path, name);
        }
        public Task<ILocalExportDirectory> GetOrCreateDirectoryAsync(
            string name, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            string child = Child(name);
            Directory.CreateDirectory(child);
            return Task.FromResult<ILocalExportDirectory>(
                new FileSystemDirectory(child, name));
        }
        public Task<long?> GetLengthAsync(string name, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            string target = Child(name);
            // Null means the file does not exist, as opposed to a zero-length file.
            return Task.FromResult(File.Exists(target)
                ? (long?)new FileInfo(target).Length : null);
        }
        public Task<Stream> OpenWriteAsync(
            string name, bool append, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // Append continues an existing file; otherwise the file is created or truncated. Other
            // readers may open it while it is being written.
            return Task.FromResult<Stream>(new FileStream(
                Child(name), append ? FileMode.Append : FileMode.Create,
                FileAccess.Write, FileShare.Read, 128 * 1024,
                FileOptions.Asynchronous | FileOptions.SequentialScan));
        }
        public async Task<string?> ReadTextAsync(string name, CancellationToken token)
        {
            string target = Child(name);
            return File.Exists(target) ? await File.ReadAllTextAsync(target, token) : null;
        }
        public async Task WriteTextAsync(
            string name, string value, CancellationToken token)
        {
            // The ".new" name also passes through Child, and the move replaces the target only
            // after the whole text is written.
            string temporary = name + ".new";
            await File.WriteAllTextAsync(Child(temporary), value, token);
            File.Move(Child(temporary), Child(name), true);
        }
        public Task DeleteAsync(string name, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            string target = Child(name);
            if (File.Exists(target)) File.Delete(target);
            return Task.CompletedTask;
        }
        public async Task RenameAsync(
            string source, string destination, bool replace, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // With replace false, an existing destination makes the move throw.
            File.Move(Child(source), Child(destination), replace);
            // Runs only after the move succeeds, on the file's new path.
            await MailSecurity.MarkDownloadedAsync(Child(destination));
        }
    }
}
