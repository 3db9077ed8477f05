/*
 * Picks a provider-specific transport from the account's provider name, after validating the
 * account, and runs every operation on a pool thread. A new provider object is built for each
 * call, so operations share no transport state. CopyAsync streams one stream into another with
 * throttled progress and is used by the SFTP upload.
 */
using VelriLia.Models;
using System.Threading;

namespace VelriLia.Services;

// One provider-neutral facade for Remote Storage. Synchronous or runtime-blocking
// SDK calls always execute on a pool thread instead of the caller's thread.
public sealed class RemoteStorageTransport : IDocumentRemoteTransport
{
    private static IDocumentRemoteTransport For(DocumentCloudAccount account)
    {
        // Because For is called inside each Task.Run lambda, validation failures and the
        // FormatException for an unknown provider surface through the returned task rather than
        // being thrown synchronously to the caller.
        RemoteStoragePolicy.Validate(account);
        return account.Provider switch {
            "sftp" => new RemoteStorageSftp(),
            "ftp" => new RemoteStorageFtp(),
            "s3" => new RemoteStorageS3(null),
            _ => throw new FormatException()
        };
    }
    public Task<DocumentCloudPage> ListAsync(DocumentCloudAccount a, string path, int offset, CancellationToken token) =>
        Task.Run(() => For(a).ListAsync(a, path, offset, token), token);
    public Task<bool> RenameAsync(DocumentCloudAccount a, DocumentCloudItem item, string name, CancellationToken token) =>
        Task.Run(() => For(a).RenameAsync(a, item, name, token), token);
    public Task<bool> DeleteAsync(DocumentCloudAccount a, DocumentCloudItem item, CancellationToken token) =>
        Task.Run(() => For(a).DeleteAsync(a, item, token), token);
    public Task CreateFolderAsync(DocumentCloudAccount a, string parent, string name, CancellationToken token) =>
        Task.Run(() => For(a).CreateFolderAsync(a, parent, name, token), token);
    public Task UploadAsync(DocumentCloudAccount a, string parent, string name,
        Stream input, bool overwrite, IProgress<long>? progress, CancellationToken token) =>
        Task.Run(() => For(a).UploadAsync(a, parent, name, input, overwrite, progress, token), token);
    public Task<T> DownloadAsync<T>(DocumentCloudAccount a, string path, long offset,
        Func<Stream, long, Task<T>> consume, CancellationToken token) =>
        Task.Run(() => For(a).DownloadAsync(a, path, offset, consume, token), token);
    // For providers that do not report their own byte progress (SFTP/FTP):
    // passes on the written length at most once every 150 ms.
    internal sealed class TransferProgress(IProgress<long>? progress) : IProgress<long>
    {
        private long _last;
        public void Report(long value) {
            var now = Environment.TickCount64;
            // The value is measured from the last report that was passed on. For example, after a
            // pass at 1000 ms, a call at 1100 ms is dropped and a call at 1160 ms is forwarded.
            if (now - Interlocked.Read(ref _last) < 150) return;
            Interlocked.Exchange(ref _last, now); progress?.Report(value);
        }
    }
    internal static async Task CopyAsync(Stream input, Stream output, IProgress<long>? progress,
        CancellationToken token)
    {
        var reporter = new TransferProgress(progress);
        var buffer = new byte[80 * 1024]; long total = 0;
        // The loop ends when ReadAsync returns 0. Each chunk is written in full before the running
        // total is reported.
        for (int count; (count = await input.ReadAsync(buffer, token)) > 0;) {
            await output.WriteAsync(buffer.AsMemory(0, count), token); total += count; reporter.Report(total); }
        // This final report is not throttled, so the last total always reaches the caller. That
        // holds even when the last chunks were dropped, and for empty input it reports 0.
        progress?.Report(total);
    }
}
