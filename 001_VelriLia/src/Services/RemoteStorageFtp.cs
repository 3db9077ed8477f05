/*
 * Carries out remote document operations (list, rename, delete, create folder, upload, download)
 * over FTP or explicit FTPS using FluentFTP. Every call goes through Run, which configures and
 * connects a client from the account's connection settings, then hands it to an operation lambda.
 * Paths are always mapped through RemoteStoragePolicy.Physical, so they resolve under the
 * account's configured root. Errors come back as RemoteStoragePolicy errors, and listings are
 * sorted and paged by RemoteStoragePolicy.Page.
 */
using FluentFTP;
using VelriLia.Models;

namespace VelriLia.Services;
/// <summary>A deliberately tiny FTP/FTPS transport. Every operation opens its own
/// authenticated isolated session; no handle is retained after the provider returns.</summary>
internal sealed class RemoteStorageFtp : IDocumentRemoteTransport
{
    /// <summary>
    /// The using disposes the client only after the action's task completes. Any stream an action
    /// opens must therefore be fully consumed inside that action.
    /// </summary>
    static async Task<T> Run<T>(DocumentCloudAccount a, CancellationToken token, Func<AsyncFtpClient, Task<T>> action)
    {
        var c = a.Connection;
        using var client = new AsyncFtpClient(c.Host, a.Login, a.Secret, c.Port);
        // UseTls selects explicit TLS for both the control and the data connections; otherwise
        // both are plain.
        client.Config.EncryptionMode = c.UseTls ? FtpEncryptionMode.Explicit : FtpEncryptionMode.None;
        client.Config.DataConnectionEncryption = c.UseTls;
        // Data connections use extended passive mode (EPSV).
        client.Config.ValidateAnyCertificate = false; client.Config.DataConnectionType = FtpDataConnectionType.EPSV;
        // Timeouts are in milliseconds: 15 seconds to connect and 30 seconds for reads, on both
        // connections.
        client.Config.ConnectTimeout = client.Config.DataConnectionConnectTimeout = 15000;
        client.Config.ReadTimeout = client.Config.DataConnectionReadTimeout = 30000;
        await client.Connect(token);
        return await action(client);
    }
    public Task<DocumentCloudPage> ListAsync(DocumentCloudAccount a, string path, int offset, CancellationToken token)
        => Run(a, token, async client =>
        {
            var rows = new List<DocumentCloudItem>();
            // Every page request re-reads the full listing and then slices it in Page, because FTP
            // listings have no server-side paging.
            await foreach (var i in client.GetListingEnumerable(RemoteStoragePolicy.Physical(a, path), token))
            {
                // Only plain files and directories are kept; links and other entry types are
                // skipped along with "." and "..".
                if (i.Name is "." or ".." || i.Type is not (FtpObjectType.Directory or FtpObjectType.File)) continue;
                // The limit counts only kept entries, so the 10001st file or folder aborts the
                // whole listing.
                if (rows.Count >= 10000) throw RemoteStoragePolicy.Error("RemoteTooMany");
                // The last value joins size and modification ticks, so a change in either one
                // changes the string.
                rows.Add(new(RemoteStoragePolicy.Child(path, i.Name), i.Name, i.Type == FtpObjectType.Directory,
                    i.Size, $"{i.Size}:{i.Modified.Ticks}"));
            }
            return RemoteStoragePolicy.Page(rows, offset);
        });
    public Task<bool> RenameAsync(DocumentCloudAccount a, DocumentCloudItem item, string name, CancellationToken token)
        => Run(a, token, async client =>
        {
            // Renaming the account root itself is refused with FormatException.
            RemoteStoragePolicy.NotRoot(item.Path);
            var source = RemoteStoragePolicy.Physical(a, item.Path);
            // The new name goes into the item's current folder. For example, "/a/b.txt" renamed to
            // "c.txt" targets "/a/c.txt", and "/b.txt" gives parent "", which Path maps to "/".
            var destination = RemoteStoragePolicy.Physical(a, RemoteStoragePolicy.Child(
                item.Path[..item.Path.LastIndexOf('/')], name));
            // With Skip, an existing destination is never overwritten; FluentFTP's boolean result
            // is returned as-is.
            return item.IsFolder ? await client.MoveDirectory(source, destination, FtpRemoteExists.Skip, token)
                                 : await client.MoveFile(source, destination, FtpRemoteExists.Skip, token);
        });
    public Task<bool> DeleteAsync(DocumentCloudAccount a, DocumentCloudItem item, CancellationToken token)
        => Run(a, token, async client =>
        {
            RemoteStoragePolicy.NotRoot(item.Path);
            var p = RemoteStoragePolicy.Physical(a, item.Path);
            if (item.IsFolder)
            {
                // A raw RMD removes only the directory entry itself, unlike FluentFTP's
                // DeleteDirectory, which also deletes contents. A failed server reply returns
                // false instead of throwing.
                var r = await client.Execute("RMD " + p, token);
                if (!r.Success) return false;
            }
            else await client.DeleteFile(p, token);
            return true;
        });
    public async Task CreateFolderAsync(DocumentCloudAccount a, string parent, string name, CancellationToken token)
        => await Run(a, token, async client =>
        await client.CreateDirectory(RemoteStoragePolicy.Physical(a, RemoteStoragePolicy.Child(parent, name)),
                                     false, token));
    public async Task UploadAsync(DocumentCloudAccount a, string parent, string name, Stream input,
        bool overwrite, IProgress<long>? progress, CancellationToken token)
        => await Run(a, token, async client =>
        {
            // The false argument stops missing remote folders from being created. With overwrite
            // off, an existing file makes FluentFTP report Skipped.
            var status = await client.UploadStream(input, RemoteStoragePolicy.Physical(a,
                RemoteStoragePolicy.Child(parent, name)), overwrite ? FtpRemoteExists.Overwrite : FtpRemoteExists.Skip,
                false, progress == null ? null : new UploadProgress(progress), token);
            // A skipped upload is reported as a CLOUD-409 conflict, and any other non-success
            // status as a generic write failure.
            if (status == FtpStatus.Skipped) throw RemoteStoragePolicy.Conflict();
            if (status != FtpStatus.Success) throw RemoteStoragePolicy.Error("RemoteWriteFailed");
            // The value only satisfies Run's generic signature.
            return true;
        });
    public Task<T> DownloadAsync<T>(DocumentCloudAccount a, string path, long offset,
        Func<Stream, long, Task<T>> consume, CancellationToken token)
        => Run(a, token, async client =>
        {
            // This check runs after the connection has already been opened.
            if (offset < 0) throw new ArgumentOutOfRangeException(nameof(offset));
            // The read restarts at the given offset. The stream is disposed once consume returns,
            // so consume must finish reading before its task completes.
            using var input = await client.OpenRead(RemoteStoragePolicy.Physical(a, path), FtpDataType.Binary,
                offset, true, token);
            return await consume(input, offset);
        });
    /// <summary>
    /// Adapts FluentFTP progress reports to the shared byte-count progress, forwarding only
    /// TransferredBytes.
    /// </summary>
    sealed class UploadProgress : IProgress<FtpProgress>
    {
        readonly RemoteStorageTransport.TransferProgress _updates;
        public UploadProgress(IProgress<long> progress) =>
            _updates = new(progress);
        public void Report(FtpProgress value) =>
            _updates.Report(value.TransferredBytes);
    }
}
