using Renci.SshNet;
using VelriLia.Models;

namespace VelriLia.Services;

// Each SSH/SFTP operation runs on a background thread with its own client.
// The client is disposed when the operation ends; on cancellation it is
// disposed from a pool thread so the pending call is torn down.
sealed class RemoteStorageSftp : IDocumentRemoteTransport
{
    private static async Task<T> Run<T>(DocumentCloudAccount a, CancellationToken token,
        Func<SftpClient, Task<T>> action)
    {
        // The synchronous constructor can hang on TCP, so it also runs on a
        // pool thread and the reference is retained for cancellation.
        return await Task.Run(async () => {
            var c = a.Connection; RemoteHostKeyException? failure = null;
            var client = new SftpClient(c.Host, c.Port, a.Login, a.Secret);
            using var _ = client;
            client.ConnectionInfo.Timeout = TimeSpan.FromSeconds(15);
            client.OperationTimeout = TimeSpan.FromSeconds(30);
            client.HostKeyReceived += (_, e) => {
                // The fingerprint is SHA-256 of the raw host key in unpadded Base64 with a
                // "SHA256:" prefix, so the stored value must use exactly that form to match.
                var actual = "SHA256:" + Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(e.HostKey)).TrimEnd('=');
                e.CanTrust = c.HostKey == actual;
                // The second argument records whether any fingerprint was stored; an empty stored
                // value is reported as a first contact rather than a changed key.
                if (!e.CanTrust) failure = new RemoteHostKeyException(actual, c.HostKey.Length != 0);
            };
            // Advisory, non-blocking: Task.Wait in the registered callback
            // could run on the waiting thread itself and orphan the operation.
            using var cancellation = token.Register(() => Task.Run(() => { try { client.Dispose(); } catch { /* already closed */ } }));
            // The filter only catches connect failures that follow a rejected host key; other
            // connection errors propagate unchanged.
            try { await client.ConnectAsync(token); } catch when (failure != null) {
                throw failure.Changed ? RemoteStoragePolicy.Error("RemoteKeyChanged") : failure;
            }
            // Cancellation may have disposed the client during connect without the connect call
            // throwing, so this check runs before any action uses it.
            token.ThrowIfCancellationRequested();
            return await action(client);
        }, token);
    }
    // Segments are resolved from the root with ListDirectory. A final
    // symlink is refused without a target stat; creation may tolerate a
    // missing leaf, while Exists and SSH commands would follow targets.
    private static string Checked(SftpClient client, DocumentCloudAccount a, string path, bool missingLeaf = false)
    {
        var physical = RemoteStoragePolicy.Physical(a, path);
        var parts = physical.Split('/', StringSplitOptions.RemoveEmptyEntries); var current = "";
        for (int i = 0; i < parts.Length; i++) {
            // The parent of a first-level segment is the empty string, which is listed as "/" on
            // the next line.
            current += "/" + parts[i]; var parent = current[..current.LastIndexOf('/')];
            // A whole directory is listed for each segment, so cost grows with both path depth and
            // folder size.
            var entry = client.ListDirectory(parent.Length == 0 ? "/" : parent).FirstOrDefault(x => x.Name == parts[i]);
            // Only the last segment may be absent, and only when the caller asked for it; a
            // missing intermediate folder still fails.
            if (entry == null && missingLeaf && i == parts.Length - 1) break;
            if (entry == null) throw new FileNotFoundException();
            if (entry.IsSymbolicLink) throw RemoteStoragePolicy.Error("RemoteSymlink");
        }
        return physical;
    }
    public Task<DocumentCloudPage> ListAsync(DocumentCloudAccount a, string path, int offset, CancellationToken token) =>
        Run(a, token, async client => {
            var rows = new List<DocumentCloudItem>();
            await foreach (var file in client.ListDirectoryAsync(Checked(client, a, path), token)) {
                if (file.Name is "." or "..") continue;
                // Host-controlled symbolic link or non-file entry: never listed.
                if (file.IsSymbolicLink) continue;
                if (file.IsDirectory || file.IsRegularFile) {
                    // The check runs before adding, so a listing may hold at most 10000 entries
                    // before the operation fails.
                    if (rows.Count >= 10000)
                        throw RemoteStoragePolicy.Error("RemoteTooMany");
                    rows.Add(new(RemoteStoragePolicy.Child(path, file.Name), file.Name, file.IsDirectory,
                        file.Length, $"{file.Length}:{file.LastWriteTimeUtc.Ticks}"));
                }
            }
            return RemoteStoragePolicy.Page(rows, offset);
        });
    public Task<bool> RenameAsync(DocumentCloudAccount a, DocumentCloudItem item, string name, CancellationToken token) =>
        Run(a, token, async client => {
            RemoteStoragePolicy.NotRoot(item.Path);
            var source = Checked(client, a, item.Path);
            var destination = Checked(client, a, RemoteStoragePolicy.Child(
                item.Path[..item.Path.LastIndexOf('/')], name), true);
            // An existing destination makes the rename return false instead of replacing it.
            if (client.Exists(destination)) return false;
            await client.RenameFileAsync(source, destination, token);
            return true;
        });
    public Task<bool> DeleteAsync(DocumentCloudAccount a, DocumentCloudItem item, CancellationToken token) =>
        Run(a, token, async client => {
            RemoteStoragePolicy.NotRoot(item.Path);
            var path = Checked(client, a, item.Path);
            // The listing resolved the remote directory flag; the panel forwards it.
            if (item.IsFolder) await client.DeleteDirectoryAsync(path, token);
            else await client.DeleteFileAsync(path, token);
            return true;
        });
    public async Task CreateFolderAsync(DocumentCloudAccount a, string parent, string name, CancellationToken token) =>
        await Run(a, token, async client => {
            await client.CreateDirectoryAsync(Checked(client, a, RemoteStoragePolicy.Child(parent, name), true), token);
            return true;
        });
    public async Task UploadAsync(DocumentCloudAccount a, string parent, string name, Stream input,
        bool overwrite, IProgress<long>? progress, CancellationToken token) =>
        await Run(a, token, async client => {
            var destination = Checked(client, a, RemoteStoragePolicy.Child(parent, name), true);
            // This pre-check and the CreateNew mode below both guard against overwriting, because
            // the file can appear between the two calls.
            if (!overwrite && client.Exists(destination)) throw RemoteStoragePolicy.Conflict();
            Renci.SshNet.Sftp.SftpFileStream output;
            try {
                output = await client.OpenAsync(destination, overwrite ? FileMode.Create : FileMode.CreateNew,
                    FileAccess.Write, token);
            } catch (Renci.SshNet.Common.SftpException) when (!overwrite && client.Exists(destination)) {
                throw RemoteStoragePolicy.Conflict();
            }
            using (output) await RemoteStorageTransport.CopyAsync(input, output, progress, token);
            return true;
        });
    public Task<T> DownloadAsync<T>(DocumentCloudAccount a, string path, long offset,
        Func<Stream, long, Task<T>> consume, CancellationToken token) =>
        Run(a, token, async client => {
            if (offset < 0) throw new ArgumentOutOfRangeException(nameof(offset));
            using var input = await client.OpenAsync(Checked(client, a, path), FileMode.Open, FileAccess.Read, token);
            // The offset is passed on to the consumer so it knows where the stream begins.
            if (offset > 0) input.Seek(offset, SeekOrigin.Begin);
            return await consume(input, offset);
        });
}
