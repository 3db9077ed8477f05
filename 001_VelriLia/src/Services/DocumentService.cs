/*
 * Shared static helpers for document previews and sharing. DocumentService sends preview
 * conversion through one HTTP client that does not follow redirects and times out after 90
 * seconds; the current cloud account creates and expires the preview sessions, and results go to a
 * disk store whose size limit comes from a profile setting. DocumentShareFiles copies restored
 * documents into a new per-call folder under a root, removes week-old folders first, caps the
 * combined size and rolls back on failure.
 */
using System.IO;
using System.Net.Http.Headers;
using VelriLia.Models;

namespace VelriLia.Services;

public static class DocumentService
{
    static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(90) };
    static readonly DocumentPreviewClient PreviewClient = new(Http,
        token => CloudAccountService.Current.CreatePreviewRequestAsync(token),
        request => CloudAccountService.Current.ExpirePreviewSessionAsync(request));
    public static DocumentStore Store { get; } = new(
        Path.Combine(ProfileStorage.CacheDirectory, "document-preview"),
        Path.Combine(ProfileStorage.DataDirectory, "recent-documents.json"));
    public static int CacheLimit
    {
        // A stored 100 reads as 150 and 5000 reads as 2048. The setter stores the value as given
        // and passes it to Store, so the clamp applies only on read.
        get => Math.Clamp(ProfileStorage.Get("documents.cache.mb", 200), 150, 2048);
        set { ProfileStorage.Set("documents.cache.mb", value); Store.MaximumMegabytes = value; }
    }
    public static Task ConvertAsync(RecentDocument document, CancellationToken token) => PreviewClient.ConvertAsync(Store, document, token);
    public static async Task SaveAsync(string path, string name)
    {
        if (!File.Exists(path)) throw DocumentPreviewPolicy.Error("PREVIEW-MISSING");
        var picker = new Windows.Storage.Pickers.FileSavePicker { SuggestedFileName = Path.GetFileNameWithoutExtension(name) };
        picker.FileTypeChoices.Add(L.Get("S1815"), [(string.IsNullOrEmpty(Path.GetExtension(name)) ? "*" : Path.GetExtension(name))]);
        // The picker must be initialized with a native window handle, so without a window the save
        // ends silently.
        if (Application.Current?.Windows.FirstOrDefault()?.Handler?.PlatformView is not Microsoft.UI.Xaml.Window window) return;
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(window));
        var file = await picker.PickSaveFileAsync();
        // A cancelled picker returns null. Choosing the cached preview itself would truncate the
        // source before copying, so that case also returns.
        if (file is null || Path.GetFullPath(file.Path).Equals(Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase)) return;
        await using var source = File.OpenRead(path);
        await using var target = await file.OpenStreamForWriteAsync();
        // SetLength(0) clears an existing larger file, so no old bytes remain after the copy.
        target.SetLength(0); await source.CopyToAsync(target); await target.FlushAsync(); await MailSecurity.MarkDownloadedAsync(file.Path);
    }
}

public static class DocumentShareFiles
{
    public static async Task<IReadOnlyList<string>> PrepareAsync(string root, IReadOnlyList<RecentDocument> documents, Func<RecentDocument, Task<string>> restore, long maximumBytes = 512L * 1024 * 1024)
    {
        if (documents.Count == 0) throw new ArgumentException("No documents selected", nameof(documents));
        Directory.CreateDirectory(root);
        // Only folders that look like this method's own output are pruned: 32 hex characters (a
        // Guid in "N" format), not a reparse point, and unchanged for at least 7 days. Locked or
        // denied folders are skipped.
        foreach (var directory in new DirectoryInfo(root).GetDirectories())
            if (directory.Name.Length == 32 && directory.Name.All(Uri.IsHexDigit) && (directory.Attributes & FileAttributes.ReparsePoint) == 0 && directory.LastWriteTimeUtc <= DateTime.UtcNow.AddDays(-7))
                try
                {
                    foreach (var file in directory.GetFiles()) if ((file.Attributes & FileAttributes.ReparsePoint) == 0) file.Delete();
                    // A non-recursive delete fails if subfolders or skipped reparse-point files
                    // remain. That error is then ignored.
                    directory.Delete(false);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
        var output = Path.Combine(Path.GetFullPath(root), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(output);
        var files = new List<string>();
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        try
        {
            foreach (var document in documents)
            {
                var source = await restore(document);
                // Turning backslashes into slashes lets GetFileName strip folders written in
                // either style, so "a\\b.pdf" becomes "b.pdf".
                var name = Path.GetFileName(document.Name.Replace('\\', '/'));
                name = new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
                if (string.IsNullOrWhiteSpace(name) || name is "." or "..") name = L.Get("S0401");
                var candidate = name;
                // Names are compared ignoring case, so a second "Report.pdf" becomes "Report
                // (1).pdf".
                for (var number = 1; !names.Add(candidate); number++) candidate = $"{Path.GetFileNameWithoutExtension(name)} ({number}){Path.GetExtension(name)}";
                var destination = Path.Combine(output, candidate);
                // The path is recorded before copying so the rollback can remove a partly written
                // file.
                files.Add(destination);
                await using var input = File.OpenRead(source);
                await using var target = File.Create(destination);
                var buffer = new byte[81920];
                int read;
                while ((read = await input.ReadAsync(buffer)) > 0)
                {
                    // The total spans all documents, so by default the whole set may not pass 512
                    // MiB.
                    total += read;
                    if (total > maximumBytes) throw new DocumentPreviewException("DOCUMENT-SHARE-SIZE", L.Get("S0432"));
                    await target.WriteAsync(buffer.AsMemory(0, read));
                }
            }
            // Files are marked as downloaded only after every copy has succeeded.
            foreach (var file in files) await MailSecurity.MarkDownloadedAsync(file);
            return files;
        }
        catch
        {
            // Any failure deletes the files written so far and the empty output folder, then
            // rethrows the original exception.
            foreach (var file in files) try { File.Delete(file); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            try { Directory.Delete(output, false); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            throw;
        }
    }
}
