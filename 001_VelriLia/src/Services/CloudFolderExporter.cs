/*
 * Copies a remote cloud folder tree into a local export directory in two phases. ScanAsync walks
 * the remote tree breadth first and produces a plan of files and folders with sanitized local
 * names. ExportAsync then creates the local folders and downloads each file through a ".part"
 * file, resuming and retrying where allowed. A JSON manifest in the export root records which
 * files finished, so a later run with the same account and root skips files that are unchanged.
 * plan.Files and manifest.Files share indices, and all workers write to the manifest under one
 * gate.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using VelriLia.Models;

namespace VelriLia.Services;

/// <summary>Recursively copies an authenticated cloud folder to a local export folder.</summary>
public static class CloudFolderExporter
{
    /// <summary>
    /// Total tries per file, counting the first one, so a failing file is retried at most twice.
    /// </summary>
    private const int MaximumDownloadAttempts = 3;

    /// <summary>
    /// Persisted as indented JSON in the export root and rewritten after each finished or failed
    /// file, so an interrupted run can tell which files are already on disk.
    /// </summary>
    private sealed class Manifest
    {
        public int Version { get; set; } = 1;
        public string Provider { get; set; } = "";
        public string AccountKey { get; set; } = "";
        public string RootPath { get; set; } = "";
        public DateTime UpdatedUtc { get; set; }
        public List<ManifestFile> Files { get; set; } = [];
    }

    private sealed class ManifestFile
    {
        /// <summary>
        /// Lower-case SHA-256 hex of the remote path; the manifest stores this hash in place of the
        /// raw path.
        /// </summary>
        public string RemoteKey { get; set; } = "";
        public string LocalPath { get; set; } = "";
        public long Size { get; set; }
        public string Revision { get; set; } = "";
        /// <summary>
        /// Set to true only after the ".part" file has been renamed to its final name.
        /// </summary>
        public bool Complete { get; set; }
    }

    /// <summary>
    /// Cap on seen folders, queued folders, listed children and planned files combined during a
    /// scan.
    /// </summary>
    private const int MaximumItems = 50000;
    private const int MaximumDepth = 128;
    private const string ManifestName = ".velrilia-download.json";

    /// <summary>
    /// Scans the whole account from the provider's root; a null folder name makes the export name
    /// depend only on the account id.
    /// </summary>
    public static Task<CloudExportPlan> ScanAsync(DocumentCloudAccount account,
        IProgress<CloudExportProgress>? progress, CancellationToken token,
        CloudTransferPause? pause = null) => ScanAsync(account,
        DocumentCloudClient.Root(account.Provider), null, progress, token, pause);

    /// <summary>
    /// Breadth-first walk. Each queue entry pairs a remote folder path with the chain of local
    /// folder names that leads to it. Listings are paged by offset, and children are sorted so that
    /// names and order come out the same on each scan. The local folder name of any child folder is
    /// appended to that chain and used later as its directory key.
    /// </summary>
    public static async Task<CloudExportPlan> ScanAsync(DocumentCloudAccount account,
        string rootPath, string? folderName,
        IProgress<CloudExportProgress>? progress, CancellationToken token,
        CloudTransferPause? pause = null)
    {
        string firstPath = rootPath;
        Queue<(string Path, string[] Folders)> pending = new();
        pending.Enqueue((firstPath, []));
        HashSet<string> seen = new(StringComparer.Ordinal);
        List<CloudExportFile> files = [];
        List<string[]> directories = [];
        while (pending.Count > 0)
        {
            token.ThrowIfCancellationRequested();
            if (pause is not null) await pause.WaitAsync(token);
            (string folderPath, string[] folders) = pending.Dequeue();
            // A depth above 128 or a folder path reached twice means the tree is cyclic or
            // malformed, so the scan stops.
            if (folders.Length > MaximumDepth || !seen.Add(folderPath)) throw new DocumentPreviewException("CLOUD-EXPORT-TREE",
                L.Get("CloudExportInvalidTree"));
            // During a scan, only the file count and bytes found so far are known, so all totals
            // are reported as zero.
            progress?.Report(new CloudExportProgress("scan", folders.LastOrDefault() ?? folderName ?? account.Label, files.Count,
                0, files.Sum(x => x.Size), 0, 0, 0, 0, 0, 0));
            List<DocumentCloudItem> children = [];
            int offset = 0, pages = 0;
            while (true)
            {
                if (pause is not null) await pause.WaitAsync(token);
                DocumentCloudPage page = await DocumentCloudAccounts.Client.ListAsync(
                    account, folderPath, offset, token);
                children.AddRange(page.Items);
                // Stops once the combined count passes 50000 or a single folder needs more than
                // 10000 pages.
                if (seen.Count + pending.Count + children.Count + files.Count > MaximumItems ||
                    ++pages > 10000) throw new DocumentPreviewException("CLOUD-EXPORT-LIMIT",
                    L.Get("CloudExportTooMany"));
                if (page.NextOffset is not { } next) break;
                // The next offset must move forward; an offset that is repeated or goes backwards
                // would loop forever.
                if (next <= offset) throw new DocumentPreviewException("CLOUD-EXPORT-TREE",
                    L.Get("CloudExportInvalidTree"));
                offset = next;
            }
            (DocumentCloudItem Item, string Name)[] items = children.Select(
                item => (item, SafeName(item.Name, item.Path))).ToArray();
            // Sanitized names are compared case-insensitively, so "A.pdf" and "a.PDF" in one
            // folder both get a hash suffix taken from their own remote paths.
            HashSet<string> duplicates = items.GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .Where(x => x.Count() > 1).Select(x => x.Key)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Folders sort first, then by name ignoring case, then by ordinal path, which keeps
            // the file order stable between scans.
            foreach ((DocumentCloudItem item, string name) in items.OrderByDescending(x => x.Item.IsFolder)
                     .ThenBy(x => x.Item.Name, StringComparer.OrdinalIgnoreCase)
                     .ThenBy(x => x.Item.Path, StringComparer.Ordinal))
            {
                // A name that was already changed by SafeName carries a hash suffix; a duplicate
                // name gets a suffix here.
                string localName = duplicates.Contains(name) ? AddHash(name, item.Path) : name;
                if (item.IsFolder)
                {
                    string[] subfolders = [.. folders, localName];
                    directories.Add(subfolders);
                    pending.Enqueue((item.Path, subfolders));
                }
                else files.Add(new(item.Path, folders, localName, Math.Max(0, item.Size),
                    item.Revision));
            }
        }
        // Builds the readable provider label for the export folder name from the provider key;
        // other remote providers use their key in upper case.
        string provider = account.Provider == "yandex" ? "Yandex" : account.Provider == "mail" ? "Mail.ru"
            : DocumentCloudClient.IsRemote(account.Provider) ? account.Provider.ToUpperInvariant() : "ElraTraCloud";
        // Folder exports hash the account id and root path together, so two folders from one
        // account get separate 8-character suffixes and separate export directories.
        string exportName = folderName is null
            ? $"VelriLia - {provider} - {Hash(account.Id)[..8]}"
            : $"VelriLia - {SafeName(folderName, rootPath)} - {Hash(account.Id + "\n" + rootPath)[..8]}";
        return new() { Account = account, RootPath = firstPath, ExportName = exportName, Files = files, Directories = directories };
    }

    /// <summary>
    /// Returns counts for the run. Downloaded includes files that were found complete during the
    /// parallel pass. Skipped counts files that were already complete before downloads began.
    /// </summary>
    public static async Task<(int Downloaded, int Skipped, int Failed)> ExportAsync(CloudExportPlan plan,
        ILocalExportDirectory selected, IProgress<CloudExportProgress>? progress,
        CancellationToken token, string? diagnosticSession = null,
        CloudTransferPause? pause = null)
    {
        // The root handle is disposed by the await using; the subfolder handles are disposed in
        // the finally block.
        await using ILocalExportDirectory root = await selected.GetOrCreateDirectoryAsync(plan.ExportName, token);
        Manifest? old = null;
        try
        {
            // A missing manifest becomes an empty string, and System.Text.Json throws
            // JsonException on it, so a missing or corrupt manifest both mean starting fresh.
            string json = await root.ReadTextAsync(ManifestName, token) ?? "";
            old = JsonSerializer.Deserialize<Manifest>(json);
        }
        catch (JsonException) { }
        string accountKey = Hash(plan.Account.Provider + "\n" + plan.Account.Id);
        // Earlier completion flags are reused only for a version 1 manifest with the same
        // provider, account key and root path.
        bool compatible = old is { Version: 1 } && old.Provider == plan.Account.Provider && old.AccountKey == accountKey
            && old.RootPath == plan.RootPath;
        // If a remote key appears more than once, its last entry wins.
        Dictionary<string, ManifestFile> previous = compatible
            ? old!.Files.GroupBy(x => x.RemoteKey, StringComparer.Ordinal).ToDictionary(x => x.Key, x => x.Last(), StringComparer.Ordinal)
            : new(StringComparer.Ordinal);
        // A file keeps Complete only when its local path, size and revision all match its earlier
        // entry and that entry was complete. Any change forces it to be downloaded again.
        Manifest manifest = new() { Provider = plan.Account.Provider, AccountKey = accountKey, RootPath = plan.RootPath,
            Files = [.. plan.Files.Select(x => new ManifestFile { RemoteKey = Hash(x.RemotePath), LocalPath = x.RelativePath,
                Size = x.Size, Revision = x.Revision, Complete = previous.TryGetValue(Hash(x.RemotePath), out ManifestFile? known) && known.LocalPath == x.RelativePath && known.Size == x.Size && SameRevision(known.Revision, x.Revision) && known.Complete })] };
        // Saved before any transfer, so entries that were reset to incomplete are on disk even if
        // the run stops early.
        await SaveManifestAsync(root, manifest, token);
        // Maps slash-joined local folder chains to open directory handles; the empty key is the
        // export root.
        Dictionary<string, ILocalExportDirectory> directories = new(StringComparer.Ordinal) { [""] = root };
        IEnumerable<string> ids = plan.Directories.Select(x => string.Join('/', x))
            .Concat(plan.Files.Select(x => string.Join('/', x.LocalFolders))).Distinct(StringComparer.Ordinal);
        // Sorting by slash count opens each parent before its children. Each path segment is
        // opened once and then taken from the dictionary.
        foreach (string id in ids.OrderBy(x => x.Count(c => c == '/')))
        {
            if (pause is not null) await pause.WaitAsync(token);
            if (id.Length == 0) continue;
            ILocalExportDirectory parent = root; string current = "";
            foreach (string name in id.Split('/'))
            {
                string next = current.Length == 0 ? name : current + "/" + name;
                if (!directories.TryGetValue(next, out ILocalExportDirectory? item))
                {
                    item = await parent.GetOrCreateDirectoryAsync(name, token);
                    directories[next] = item;
                }
                parent = item; current = next;
            }
        }
        long completedBytes = 0;
        int skipped = 0;
        // Checks the disk against the manifest. A file counts only if it exists and, when its
        // planned size is above zero, has exactly that length; size 0 accepts any length.
        for (int i = 0; i < plan.Files.Count; i++)
        {
            CloudExportFile file = plan.Files[i];
            ManifestFile item = manifest.Files[i];
            long? length = await directories[string.Join('/', file.LocalFolders)].GetLengthAsync(file.LocalName, token);
            if (item.Complete && length is not null && (file.Size == 0 || length == file.Size))
            {
                completedBytes += file.Size;
                skipped++;
            }
            else item.Complete = false;
        }
        int completedFiles = skipped;
        int downloaded = 0, failed = 0;
        // Serializes the flag updates and manifest writes done by the parallel workers.
        SemaphoreSlim manifestGate = new(1, 1);
        progress?.Report(new("download", "", completedFiles,
            plan.Files.Count, completedBytes, plan.TotalBytes, 0, 0, 0, 0, 0));
        try
        {
            // The provider key "yandex" gets one worker; all other providers get two.
            int concurrency = plan.Account.Provider == "yandex" ? 1 : 2;
            await Parallel.ForEachAsync(Enumerable.Range(0, plan.Files.Count),
                new ParallelOptions { MaxDegreeOfParallelism = concurrency, CancellationToken = token }, async (index, ct) =>
            {
                CloudExportFile file = plan.Files[index];
                ManifestFile item = manifest.Files[index];
                ILocalExportDirectory directory = directories[string.Join('/', file.LocalFolders)];
                // Checks again at transfer time; a file still marked complete whose length matches
                // is counted as downloaded and left alone.
                if (item.Complete && await directory.GetLengthAsync(file.LocalName, ct) == file.Size)
                {
                    Interlocked.Increment(ref downloaded);
                    return;
                }
                item.Complete = false;
                // Data is written to "<name>.part" and renamed only after the full size has
                // arrived, so the final name never holds a partial file.
                string part = file.LocalName + ".part";
                long partLength = 0;
                Exception? last = null;
                bool rateLimited = false;
                bool success = false;
                for (int attempt = 1; attempt <= MaximumDownloadAttempts; attempt++)
                {
                    // Each attempt resumes from the current length of the part file, so bytes
                    // written before a retry are kept.
                    partLength = (await directory.GetLengthAsync(part, ct)) ?? 0;
                    try
                    {
                        if (pause is not null) await pause.WaitAsync(ct);
                        long requested = partLength;
                        ct.ThrowIfCancellationRequested();
                        if (diagnosticSession is not null)
                            await CloudDownloadDiagnostics.EventAsync(diagnosticSession, "file.start",
                                new { index, file = file.LocalName, path = file.RemotePath, size = file.Size,
                                    requested, attempt, part }, ct);
                        Func<Stream, long, Task<bool>> receive = async (input, resumedAt) =>
                        {
                            if (diagnosticSession is not null)
                                await CloudDownloadDiagnostics.EventAsync(diagnosticSession, "file.response",
                                    new { index, requested, resumedAt }, ct);
                            // If the server resumes at an offset other than the one requested, the
                            // stale part file is dropped and the progress bytes are adjusted.
                            if (resumedAt != requested)
                            {
                                Interlocked.Add(ref completedBytes, -requested);
                                await directory.DeleteAsync(part, ct);
                                requested = resumedAt;
                            }
                            // Appends when resuming from a nonzero offset; otherwise it writes
                            // from the start.
                            await using Stream output = await directory.OpenWriteAsync(part, resumedAt > 0, ct);
                            byte[] buffer = new byte[128 * 1024];
                            long written = resumedAt;
                            long lastTick = Environment.TickCount64;
                            while (true)
                            {
                                if (pause is not null) await pause.WaitAsync(ct);
                                // Each read gets its own 30-second idle limit, so a stalled stream
                                // raises TimeoutException, which is retried.
                                int read = await ReadWithIdleTimeoutAsync(input, buffer, ct);
                                if (read <= 0) break;
                                written += read;
                                // Written is the absolute position in the file. Going past a known
                                // size means the remote file changed, and the attempt is stopped.
                                if (file.Size > 0 && written > file.Size) throw new DocumentPreviewException("CLOUD-EXPORT-CHANGED",
                                    L.Get("CloudExportSizeChanged"));
                                await output.WriteAsync(buffer.AsMemory(0, read), ct);
                                Interlocked.Add(ref completedBytes, read);
                                // Progress is reported at most once every 200 ms for each file.
                                if (Environment.TickCount64 - lastTick >= 200)
                                {
                                    progress?.Report(new("download", file.LocalName, Volatile.Read(ref completedFiles),
                                        plan.Files.Count, Interlocked.Read(ref completedBytes), plan.TotalBytes, written,
                                        file.Size, 0, 0, 0));
                                    lastTick = Environment.TickCount64;
                                }
                            }
                            await output.FlushAsync(ct);
                            partLength = written;
                            return true;
                        };
                        using Stream source = await DocumentCloudAccounts.Client.OpenDownloadAsync(
                            plan.Account, file.RemotePath, requested, ct);
                        await receive(source, partLength);
                        // With a known size, a short transfer fails here and falls through to the
                        // retry filter.
                        if (file.Size > 0 && partLength != file.Size) throw new DocumentPreviewException("CLOUD-EXPORT-INCOMPLETE",
                            L.Get("CloudExportIncomplete"));
                        // Any existing file is deleted first because the rename is called with
                        // overwrite set to false.
                        await directory.DeleteAsync(file.LocalName, ct);
                        await directory.RenameAsync(part, file.LocalName, false, ct);
                        // Complete is set only after the rename, and the shared manifest is saved
                        // under the gate.
                        await manifestGate.WaitAsync(ct);
                        try
                        {
                            item.Complete = true;
                            await SaveManifestAsync(root, manifest, ct);
                        }
                        finally { manifestGate.Release(); }
                        Interlocked.Increment(ref downloaded);
                        Interlocked.Increment(ref completedFiles);
                        if (diagnosticSession is not null)
                            await CloudDownloadDiagnostics.EventAsync(diagnosticSession, "file.complete",
                                new { index, file = file.LocalName, size = partLength }, ct);
                        success = true;
                        break;
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
                    catch (Exception ex) when (attempt < MaximumDownloadAttempts &&
                        (ex is IOException or HttpIOException or HttpRequestException or TimeoutException ||
                         ex is DocumentPreviewException { Code: "YADISK-BUSY" or "YADISK-CONTENT" } ||
                         ex is DocumentPreviewException preview && preview.ProviderStatus is
                             (>= 500 and <= 599) or 409 or 429))
                    {
                        // Retries happen only while attempts remain and only for transient faults:
                        // I/O, HTTP and timeout errors, two provider busy or content codes, and
                        // status 5xx, 409 or 429. A 429 chooses the longer back-off schedule. Any
                        // other error is kept and ends the loop.
                        rateLimited = ex is DocumentPreviewException { ProviderStatus: 429 };
                        await RetryAsync(ex, rateLimited, attempt, directory, part, diagnosticSession, index, file, progress,
                            Volatile.Read(ref completedFiles), plan.Files.Count, Interlocked.Read(ref completedBytes),
                            plan.TotalBytes, ct);
                        last = null;
                    }
                    catch (Exception ex) { last = ex; break; }
                }
                // Saves the manifest so this file's reset Complete flag is on disk.
                if (!success)
                {
                    await manifestGate.WaitAsync(ct);
                    try { await SaveManifestAsync(root, manifest, ct); }
                    finally { manifestGate.Release(); }
                }
                if (!success) Interlocked.Increment(ref failed);
                if (last is not null && diagnosticSession is not null) await CloudDownloadDiagnostics.FailureAsync(diagnosticSession, "file", last);
            });
            return (downloaded, skipped, failed);
        }
        finally
        {
            // Runs on success, failure or cancellation. It saves with CancellationToken.None so
            // the last state is written even when the run was cancelled, and it ignores save and
            // dispose errors.
            manifest.UpdatedUtc = DateTime.UtcNow;
            try { await SaveManifestAsync(root, manifest, CancellationToken.None); } catch { }
            // The root is left out here because its handle is owned by the await using above.
            foreach (ILocalExportDirectory directory in directories.Values.Distinct().Where(x => !ReferenceEquals(x, root)))
            {
                try { await directory.DisposeAsync(); } catch { }
            }
        }
    }

    private static Task SaveManifestAsync(ILocalExportDirectory root, Manifest manifest, CancellationToken token)
    {
        manifest.UpdatedUtc = DateTime.UtcNow;
        return root.WriteTextAsync(ManifestName, JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }), token);
    }
    /// <summary>
    /// Waits before the next attempt. With rate limiting, attempt 1 waits 2 s and attempt 2 waits 5
    /// s; otherwise the wait is 2^(attempt-1) seconds, capped at 8, giving 1 s and then 2 s. It
    /// also reports attempt+1 as the upcoming attempt.
    /// </summary>
    private static async Task<long> RetryAsync(Exception error, bool rateLimited, int attempt, ILocalExportDirectory directory, string part, string? session, int index, CloudExportFile file, IProgress<CloudExportProgress>? progress,
        int completedFiles, int totalFiles, long completedBytes, long totalBytes, CancellationToken token)
    {
        long length = (await directory.GetLengthAsync(part, token)) ?? 0;
        int seconds = rateLimited ? new[] { 2, 5, 15, 30, 60 }[Math.Min(attempt - 1, 4)] : Math.Min(8, 1 << (attempt - 1));
        if (session is not null) await CloudDownloadDiagnostics.EventAsync(session, "file.retry",
            new { index, attempt, resumeAt = length, seconds, error = error.GetType().FullName, code = (error as DocumentPreviewException)?.Code }, token);
        progress?.Report(new("retry", file.LocalName, Volatile.Read(ref completedFiles), totalFiles, Interlocked.Read(ref completedBytes), totalBytes, length, file.Size, attempt + 1, MaximumDownloadAttempts, seconds));
        await Task.Delay(TimeSpan.FromSeconds(seconds), token);
        return length;
    }

    private static async Task<int> ReadWithIdleTimeoutAsync(Stream input, Memory<byte> buffer, CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The linked source cancels on either the caller's token or 30 seconds without a finished
        // read.
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        try { return await input.ReadAsync(buffer, timeout.Token); }
        catch (OperationCanceledException ex) when (!token.IsCancellationRequested)
        {
            throw new TimeoutException("Cloud file transfer stopped responding.", ex);
        }
    }

    /// <summary>
    /// Makes a file-system-safe name. Control characters and &lt;&gt;:"/\|?* become "_", trailing
    /// spaces and dots are trimmed, the length is capped at 180, and reserved device stems become
    /// "document". For example, "a?b.txt" becomes "a_b~xxxxxxxx.txt" and "CON.txt" becomes
    /// "document~xxxxxxxx", where xxxxxxxx are the first 8 hex characters of the identity hash.
    /// </summary>
    private static string SafeName(string name, string identity)
    {
        string safe = new(name.Trim().Select(c => char.IsControl(c) || "<>:\"/\\|?*".Contains(c) ? '_' : c).ToArray());
        safe = safe.TrimEnd(' ', '.');
        if (safe.Length > 180) safe = safe[..180];
        // The stem is the part before the first dot, so "nul.tar.gz" is also caught.
        string stem = safe.Split('.')[0];
        if (safe.Length == 0 || safe is "." or ".." || stem.Equals("CON", StringComparison.OrdinalIgnoreCase)
            || stem.Equals("PRN", StringComparison.OrdinalIgnoreCase) || stem.Equals("AUX", StringComparison.OrdinalIgnoreCase) || stem.Equals("NUL", StringComparison.OrdinalIgnoreCase)
            || Regex.IsMatch(stem, "^(COM|LPT)[0-9]$", RegexOptions.IgnoreCase)) safe = "document";
        // A name that is unchanged needs no suffix; any change adds one so that two names cleaned
        // to the same text stay apart.
        return safe == name ? safe : AddHash(safe, identity);
    }

    private static string AddHash(string name, string identity)
    {
        string suffix = Hash(identity)[..8];
        string extension = Path.GetExtension(name);
        // The suffix goes before the extension, so "x.pdf" becomes "x~xxxxxxxx.pdf".
        return Path.GetFileNameWithoutExtension(name) + "~" + suffix + extension;
    }

    /// <summary>
    /// Lower-case hex of the SHA-256 hash of the UTF-8 bytes, 64 characters long; callers take the
    /// first 8.
    /// </summary>
    private static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    /// <summary>
    /// Treats null and empty revisions as equal, so a provider without revisions still matches.
    /// </summary>
    private static bool SameRevision(string before, string current) => (string.IsNullOrEmpty(before) && string.IsNullOrEmpty(current)) || before == current;
}
