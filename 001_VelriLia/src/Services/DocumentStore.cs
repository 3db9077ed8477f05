/*
 * Keeps a JSON history of recently opened documents and a cache folder where each document is
 * stored under the hex SHA-256 of its bytes plus its extension, with an optional generated PDF
 * preview beside it. Every public method takes the one-permit gate before touching history or
 * cache files; the private helpers assume the caller already holds it. Imports and previews are
 * streamed into ".part" files, checked, then moved into place, and the cache is then pruned
 * oldest-first to the megabyte limit. The last imported hash is kept in ProtectedHash so
 * limit-driven pruning skips it.
 */
using System.Security.Cryptography;
using System.Text.Json;
using VelriLia.Models;

namespace VelriLia.Services;

/// <summary>Persistent, dedicated 200-document history plus MRU cache.</summary>
public sealed class DocumentStore(string cacheRoot, string historyPath)
{
    private string _historyPath = historyPath;
    /// <summary>
    /// One permit, so history rewrites, moves and deletions never interleave between callers.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public string CacheRoot { get; } = Path.GetFullPath(cacheRoot);
    /// <summary>
    /// Not range-checked here; PrunePlan clamps it to 150–2048 when it is used.
    /// </summary>
    public int MaximumMegabytes { get; set; } = 200;
    public string? ProtectedHash { get; set; }

    public sealed record PruneEstimate(int Files, long Bytes);

    private string CacheFile(string hash, string extension)
    {
        // Only a 64-character hex key, the length of a SHA-256 hex string, may name a cache file.
        // Upper or lower case both pass.
        if (hash.Length != 64 || hash.Any(c => !Uri.IsHexDigit(c))) throw new InvalidDataException("Invalid cache key");
        if (extension != ".preview.pdf" && !DocumentPreviewPolicy.Extensions.Contains(extension)) throw new InvalidDataException("Invalid cache type");
        return Path.Combine(CacheRoot, hash + extension);
    }
    public string OriginalPath(RecentDocument document) => CacheFile(document.Hash, Path.GetExtension(document.Name).ToLowerInvariant());
    /// <summary>
    /// A PDF serves as its own preview, so for PDFs both paths point at the same cache file.
    /// </summary>
    public string PreviewPath(RecentDocument document) => DocumentPreviewPolicy.IsPdf(document.Name) ? OriginalPath(document) : CacheFile(document.Hash, ".preview.pdf");

    public async Task<List<RecentDocument>> ListAsync()
    {
        await _gate.WaitAsync();
        try { return await ReadHistoryAsync(); }
        finally { _gate.Release(); }
    }

    private async Task<List<RecentDocument>> ReadHistoryAsync()
    {
        // A missing history, or one that is not valid JSON, reads as empty. Other I/O errors still
        // propagate.
        if (!File.Exists(_historyPath)) return [];
        try
        {
            await using FileStream file = File.OpenRead(_historyPath);
            var rows = await JsonSerializer.DeserializeAsync<List<RecentDocument>>(file) ?? [];
            // Rows with an unsupported name or a malformed hash are dropped on read, and only the
            // 200 most recently opened are kept.
            return rows.Where(r => DocumentPreviewPolicy.Supports(r.Name) && r.Hash.Length == 64 && r.Hash.All(Uri.IsHexDigit))
                .OrderByDescending(r => r.OpenedUtc).Take(200).ToList();
        }
        catch (JsonException) { return []; }
    }

    private async Task WriteHistoryAsync(List<RecentDocument> rows)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_historyPath)!);
        string temporary = _historyPath + ".tmp";
        // The full JSON goes to a side file first, so the history file is replaced only once the
        // new content is completely written.
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(rows.OrderByDescending(r => r.OpenedUtc).Take(200)));
        File.Move(temporary, _historyPath, true);
    }

    public async Task<RecentDocument> ImportAsync(Stream source, RecentDocument metadata, CancellationToken token)
    {
        // The name is checked before the gate is taken, so an unsupported format fails without
        // waiting.
        if (!DocumentPreviewPolicy.Supports(metadata.Name)) throw DocumentPreviewPolicy.Error("PREVIEW-FORMAT");
        await _gate.WaitAsync(token);
        string temporary = Path.Combine(CacheRoot, Guid.NewGuid().ToString("N") + ".part");
        try
        {
            Directory.CreateDirectory(CacheRoot);
            long size = 0;
            using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (FileStream target = File.Create(temporary))
            {
                byte[] buffer = new byte[80 * 1024]; int read;
                // The size is checked after every 80 KiB chunk, so an oversized stream stops early
                // instead of being fully copied.
                while ((read = await source.ReadAsync(buffer, token)) > 0)
                {
                    size += read;
                    DocumentPreviewPolicy.ValidateSize(metadata.Name, size);
                    hash.AppendData(buffer, 0, read);
                    await target.WriteAsync(buffer.AsMemory(0, read), token);
                }
            }
            // Repeated after the loop because an empty stream never enters it, and zero bytes must
            // still pass the size rule.
            DocumentPreviewPolicy.ValidateSize(metadata.Name, size);
            // Only the bare file name is kept, and the hash is upper-case hex of the whole
            // content.
            var imported = metadata with { Name = Path.GetFileName(metadata.Name), Hash = Convert.ToHexString(hash.GetHashAndReset()), Bytes = size, OpenedUtc = DateTime.UtcNow };
            if (DocumentPreviewPolicy.IsPdf(imported.Name))
            {
                using FileStream pdf = File.OpenRead(temporary);
                var header = new byte[5];
                if (pdf.Read(header) != 5 || !DocumentPreviewPolicy.HasPdfHeader(header)) throw DocumentPreviewPolicy.Error("PREVIEW-PDF");
            }
            // Last cancellation point; once the move has happened, the import runs through to the
            // history update.
            token.ThrowIfCancellationRequested();
            // Identical content with the same extension maps to the same path, so overwriting
            // simply replaces an identical copy.
            File.Move(temporary, OriginalPath(imported), true);
            List<RecentDocument> rows = await ReadHistoryAsync();
            // Cloud entries match on account and path; mail entries on account, folder, message
            // and attachment index. Local entries match only other local rows with the same hash
            // and name.
            RecentDocument? duplicate = rows.FirstOrDefault(r => imported.FromCloud ? r.CloudAccountId == imported.CloudAccountId && r.CloudPath == imported.CloudPath : imported.FromMail ? r.AccountEmail == imported.AccountEmail && r.FolderId == imported.FolderId && r.MessageUid == imported.MessageUid && r.AttachmentIndex == imported.AttachmentIndex : !r.FromMail && !r.FromCloud && r.Hash == imported.Hash && r.Name == imported.Name);
            // Reusing the old Id makes the next two lines replace the earlier row and move it to
            // the top instead of adding a second row.
            if (duplicate is not null) imported = imported with { Id = duplicate.Id };
            rows.RemoveAll(r => r.Id == imported.Id);
            rows.Insert(0, imported);
            await WriteHistoryAsync(rows);
            ProtectedHash = imported.Hash;
            // Runs after ProtectedHash is set, so the document just imported cannot be chosen for
            // removal.
            PruneCore();
            return imported;
        }
        finally
        {
            // Removes the leftover ".part" file on any failure; the inner finally still frees the
            // gate if that deletion throws.
            try { if (File.Exists(temporary)) File.Delete(temporary); }
            finally { _gate.Release(); }
        }
    }

    public async Task TouchAsync(RecentDocument document)
    {
        await _gate.WaitAsync();
        try
        {
            List<RecentDocument> rows = await ReadHistoryAsync();
            rows.RemoveAll(r => r.Id == document.Id);
            rows.Insert(0, document with { OpenedUtc = DateTime.UtcNow });
            await WriteHistoryAsync(rows);
            // Refreshing the write times marks the files as recently used, because pruning removes
            // groups with the oldest write times first.
            foreach (string path in new[] { OriginalPath(document), PreviewPath(document) })
                if (File.Exists(path)) File.SetLastWriteTimeUtc(path, DateTime.UtcNow);
        }
        finally { _gate.Release(); }
    }

    public async Task ForgetAsync(string? id = null)
    {
        await _gate.WaitAsync();
        try
        {
            // A null id clears the whole history. In both cases the cached files stay on disk
            // until pruning removes them.
            List<RecentDocument> rows = id is null ? [] : (await ReadHistoryAsync()).Where(r => r.Id != id).ToList();
            await WriteHistoryAsync(rows);
        }
        finally { _gate.Release(); }
    }

    public async Task ForgetManyAsync(IEnumerable<string> ids)
    {
        HashSet<string> selected = [.. ids];
        // An empty selection returns without taking the gate or rewriting the history.
        if (selected.Count == 0) return;
        await _gate.WaitAsync();
        try
        {
            List<RecentDocument> rows = await ReadHistoryAsync();
            await WriteHistoryAsync([.. rows.Where(r => !selected.Contains(r.Id))]);
        }
        finally { _gate.Release(); }
    }

    public async Task SavePreviewAsync(RecentDocument document, Stream source, CancellationToken token)
    {
        await _gate.WaitAsync(token);
        string destination = PreviewPath(document), temporary = destination + ".part";
        try
        {
            Directory.CreateDirectory(CacheRoot);
            await using (FileStream target = File.Create(temporary))
            {
                byte[] buffer = new byte[80 * 1024]; long total = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, token)) > 0)
                {
                    total += read;
                    // Previews are capped at 32 MiB; for example, 33,554,432 bytes pass, but one
                    // more byte throws.
                    if (total > 32L * 1024 * 1024) throw DocumentPreviewPolicy.Error("PREVIEW-OUTPUT");
                    await target.WriteAsync(buffer.AsMemory(0, read), token);
                }
            }
            using FileStream pdf = File.OpenRead(temporary);
            var header = new byte[5];
            if (pdf.Read(header) != 5 || !DocumentPreviewPolicy.HasPdfHeader(header)) throw DocumentPreviewPolicy.Error("PREVIEW-OUTPUT");
            // Closed explicitly, because the using declaration would otherwise keep the file open
            // until the end of the try block, across the move below.
            pdf.Dispose();
            token.ThrowIfCancellationRequested();
            File.Move(temporary, destination, true);
            PruneCore();
        }
        finally
        {
            try { if (File.Exists(temporary)) File.Delete(temporary); }
            finally { _gate.Release(); }
        }
    }

    public async Task<(long Bytes, int Files)> CacheSizeAsync()
    {
        await _gate.WaitAsync();
        try
        {
            FileInfo[] files = CacheFiles();
            // Counts every non-".part" file in the cache folder, including files that pruning
            // would never pick.
            return (files.Sum(f => f.Length), files.Length);
        }
        finally { _gate.Release(); }
    }

    public async Task PruneAsync(bool clear = false)
    {
        await _gate.WaitAsync();
        try { PruneCore(clear); }
        finally { _gate.Release(); }
    }

    public async Task<bool> ChangeLimitAsync(int limit, Func<PruneEstimate, Task<bool>> confirm, Action<int> persist)
    {
        if (limit < 150 || limit > 2048) throw new ArgumentOutOfRangeException(nameof(limit));
        await _gate.WaitAsync();
        try
        {
            FileInfo[] plan = PrunePlan(limit);
            // The caller is asked only when something would be deleted; a refusal returns false
            // and leaves both the limit and the files unchanged.
            if (plan.Length > 0 && !await confirm(new PruneEstimate(plan.Length, plan.Sum(f => f.Length)))) return false;
            foreach (FileInfo file in plan) if (file.Name[..64] != ProtectedHash) file.Delete();
            // The new limit is handed to persist before the store itself switches to it.
            persist(limit);
            MaximumMegabytes = limit;
            return true;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Files still being written end in ".part" and are left out of sizes and pruning.
    /// </summary>
    private FileInfo[] CacheFiles() => !Directory.Exists(CacheRoot) ? [] : new DirectoryInfo(CacheRoot).GetFiles().Where(f => !f.Name.EndsWith(".part", StringComparison.Ordinal)).ToArray();

    private FileInfo[] PrunePlan(int maximumMegabytes, bool clear = false)
    {
        FileInfo[] files = CacheFiles().OrderBy(f => f.LastWriteTimeUtc).ToArray();
        // Total counts every cache file, but only files named with a 64-hex-digit prefix and at
        // least 4 more characters, and not reparse points, can be removed. A limit of 200 gives
        // 209,715,200 bytes.
        long total = files.Sum(f => f.Length), maximum = Math.Clamp(maximumMegabytes, 150, 2048) * 1024L * 1024L;
        var plan = new List<FileInfo>();
        foreach (var group in files
            .Where(file => (file.Attributes & FileAttributes.ReparsePoint) == 0 && file.Name.Length >= 68 && file.Name[..64].All(Uri.IsHexDigit))
            .GroupBy(file => file.Name[..64]).OrderBy(group => group.Max(file => file.LastWriteTimeUtc)))
        {
            // With 250 MiB cached and a 200 MiB limit, a 30 MiB oldest group and a 25 MiB next
            // group are planned, leaving 195 MiB, and the loop stops. Clear mode skips this check
            // and plans every candidate group.
            if (!clear && total <= maximum) break;
            // The protected document is skipped only when not clearing.
            if (!clear && group.Key == ProtectedHash) continue;
            foreach (FileInfo file in group)
            {
                plan.Add(file);
                total -= file.Length;
            }
        }
        return [.. plan];
    }

    private void PruneCore(bool clear = false)
    {
        foreach (FileInfo file in PrunePlan(MaximumMegabytes, clear)) file.Delete();
    }
}
