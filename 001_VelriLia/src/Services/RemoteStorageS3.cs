/*
 * Implements the document remote transport over an S3-compatible object store, where folders are
 * key prefixes ending in "/" and an empty folder is a zero-byte marker object. Every operation
 * builds its own client from the account's connection settings and disposes it in a finally block,
 * so no client state is shared between calls. Unless a factory is injected, requests go through
 * EndpointHandler, which rejects any request aimed at a scheme, host or port other than the
 * configured host. Listing walks continuation pages and slices them by offset into pages of at
 * most 100 entries.
 */
namespace VelriLia.Services;

internal sealed class RemoteStorageS3(Amazon.Runtime.HttpClientFactory? httpFactory = null) : VelriLia.Models.IDocumentRemoteTransport
{
    private Amazon.S3.AmazonS3Client Client(VelriLia.Models.DocumentCloudAccount a)
    {
        var c = a.Connection;
        // A non-empty session token selects temporary session credentials; otherwise the login and
        // secret are used as static keys.
        Amazon.Runtime.AWSCredentials creds = string.IsNullOrEmpty(c.SessionToken) ? new Amazon.Runtime.BasicAWSCredentials(a.Login, a.Secret) : new Amazon.Runtime.SessionAWSCredentials(a.Login, a.Secret, c.SessionToken);
        // Path-style addressing keeps the bucket in the URL path, so every request targets the
        // configured host. Checksums are only computed or validated when an operation requires
        // them.
        var cfg = new Amazon.S3.AmazonS3Config
        {
            ServiceURL = c.Host,
            AuthenticationRegion = c.Region,
            ForcePathStyle = true,
            DisableS3ExpressSessionAuth = true,
            MaxErrorRetry = 1,
            HttpClientFactory = httpFactory ?? new Factory(new(c.Host)),
            RequestChecksumCalculation = Amazon.Runtime.RequestChecksumCalculation.WHEN_REQUIRED,
            ResponseChecksumValidation = Amazon.Runtime.ResponseChecksumValidation.WHEN_REQUIRED
        };
        return new(creds, cfg);
    }
    public async System.Threading.Tasks.Task<VelriLia.Models.DocumentCloudPage> ListAsync(VelriLia.Models.DocumentCloudAccount a, string path, int offset, System.Threading.CancellationToken token)
    {
        if (offset is < 0 or > 100000) throw new ArgumentOutOfRangeException(nameof(offset));
        var client = Client(a);
        try
        {
            // Normalises the prefix to end in exactly one slash: "docs" and "docs/" both become
            // "docs/". An empty key stays empty and lists the bucket root.
            var prefix = RemoteStoragePolicy.Key(a, path).TrimEnd('/'); if (prefix.Length > 0) prefix += "/";
            var rows = new List<VelriLia.Models.DocumentCloudItem>(); string? continuation = null; int skipped = 0, pages = 0;
            do
            {
                // The "/" delimiter makes S3 group deeper keys into CommonPrefixes, so only direct
                // children of the prefix come back.
                var r = await client.ListObjectsV2Async(new() { BucketName = a.Connection.Bucket, Prefix = prefix, Delimiter = "/", MaxKeys = 100, ContinuationToken = continuation }, token);
                var page = new List<VelriLia.Models.DocumentCloudItem>();
                foreach (var p in r.CommonPrefixes ?? []) { if (!p.StartsWith(prefix, StringComparison.Ordinal)) throw new FormatException(); var display = p[prefix.Length..].TrimEnd('/'); page.Add(new(RemoteStoragePolicy.Child(path, display) + "/", display, true, 0, "")); }
                // The folder's own marker object has exactly the prefix as its key and is skipped,
                // so a folder does not list itself.
                foreach (var o in r.S3Objects ?? []) { if (o.Key == prefix) continue; if (!o.Key.StartsWith(prefix, StringComparison.Ordinal)) throw new FormatException(); var display = o.Key[prefix.Length..]; page.Add(new(RemoteStoragePolicy.Child(path, display), display, false, o.Size ?? 0, o.ETag ?? "")); }
                // Sorting happens within each S3 page. Example with offset 100: the first 100
                // entries are skipped. When the 101st row is collected, rows 100 to 199 are
                // returned with next offset 200, and that extra row proves more entries exist.
                foreach (var item in page.OrderBy(x => x.Path, StringComparer.Ordinal)) { if (skipped++ < offset) continue; rows.Add(item); if (rows.Count > 100) return new(rows.Take(100).ToList(), offset + 100); }
                var next = r.IsTruncated == true ? r.NextContinuationToken : null;
                // A repeated continuation token, or more than 1100 pages, aborts the listing
                // instead of looping forever.
                if (next is not null && (next == continuation || ++pages > 1100)) throw new FormatException();
                if (r.IsTruncated == true && string.IsNullOrEmpty(next)) throw new FormatException();
                continuation = next;
            } while (continuation is not null);
            // The listing was exhausted before a 101st row was found, so there is no next offset.
            return new(rows, null);
        }
        finally { client.Dispose(); }
    }
    /// <summary>
    /// Renaming always throws the policy error; no rename is attempted.
    /// </summary>
    public System.Threading.Tasks.Task<bool> RenameAsync(VelriLia.Models.DocumentCloudAccount a, VelriLia.Models.DocumentCloudItem item, string name, System.Threading.CancellationToken token) => throw RemoteStoragePolicy.Error("RemoteS3Rename");
    public async System.Threading.Tasks.Task<bool> DeleteAsync(VelriLia.Models.DocumentCloudAccount a, VelriLia.Models.DocumentCloudItem item, System.Threading.CancellationToken token)
    {
        RemoteStoragePolicy.NotRoot(item.Path);
        var client = Client(a);
        try
        {
            var key = RemoteStoragePolicy.Key(a, item.Path);
            if (item.IsFolder)
            {
                // Fetching two keys is enough to decide emptiness. Anything other than the marker,
                // or a truncated page, means the folder still has content, and deletion is refused
                // with false.
                key = key.TrimEnd('/') + "/";
                var page = await client.ListObjectsV2Async(new() { BucketName = a.Connection.Bucket, Prefix = key, MaxKeys = 2 }, token);
                if (page.IsTruncated == true || (page.S3Objects ?? []).Any(o => o.Key != key)) return false;
            }
            // For a folder this removes only the marker object; for a file, the object itself.
            await client.DeleteObjectAsync(new() { BucketName = a.Connection.Bucket, Key = key }, token);
            return true;
        }
        finally { client.Dispose(); }
    }
    public async System.Threading.Tasks.Task CreateFolderAsync(VelriLia.Models.DocumentCloudAccount a, string parent, string name, System.Threading.CancellationToken token)
    {
        var client = Client(a);
        // IfNoneMatch "*" makes the write fail if the marker already exists. The using block, not
        // the SDK, disposes the empty stream.
        try { using var empty = new MemoryStream(); await client.PutObjectAsync(new() { BucketName = a.Connection.Bucket, Key = RemoteStoragePolicy.Key(a, RemoteStoragePolicy.Child(parent, name)).TrimEnd('/') + "/", InputStream = empty, IfNoneMatch = "*", AutoCloseStream = false }, token); }
        finally { client.Dispose(); }
    }
    public async System.Threading.Tasks.Task UploadAsync(VelriLia.Models.DocumentCloudAccount a, string parent, string name, System.IO.Stream input, bool overwrite, IProgress<long>? progress, System.Threading.CancellationToken token)
    {
        var client = Client(a);
        try
        {
            // Without overwrite, the put is conditional on the key being absent. The caller keeps
            // ownership of the input stream.
            var request = new Amazon.S3.Model.PutObjectRequest { BucketName = a.Connection.Bucket, Key = RemoteStoragePolicy.Key(a, RemoteStoragePolicy.Child(parent, name)), InputStream = input, AutoCloseStream = false, IfNoneMatch = overwrite ? null : "*" };
            var updates = new RemoteStorageTransport.TransferProgress(progress);
            request.StreamTransferProgress += (_, e) => updates.Report(e.TransferredBytes);
            try { await client.PutObjectAsync(request, token); }
            catch (Amazon.S3.AmazonS3Exception ex) when (ex.StatusCode == System.Net.HttpStatusCode.Conflict || ex.StatusCode == System.Net.HttpStatusCode.PreconditionFailed) { throw RemoteStoragePolicy.Conflict(); }
        }
        finally { client.Dispose(); }
    }
    public async System.Threading.Tasks.Task<T> DownloadAsync<T>(VelriLia.Models.DocumentCloudAccount a, string path, long offset, Func<System.IO.Stream, long, System.Threading.Tasks.Task<T>> consume, System.Threading.CancellationToken token)
    {
        if (offset < 0) throw new ArgumentOutOfRangeException(nameof(offset));
        var client = Client(a);
        try
        {
            var req = new Amazon.S3.Model.GetObjectRequest { BucketName = a.Connection.Bucket, Key = RemoteStoragePolicy.Key(a, path) };
            // Requests bytes from offset to the end of the object.
            if (offset > 0) req.ByteRange = new(offset, long.MaxValue);
            using var response = await client.GetObjectAsync(req, token);
            long start = 0;
            // A server that ignores the range answers 200 with the whole object, and start stays
            // 0. On a 206, Content-Range must begin at the requested offset: with offset 500,
            // "bytes 500-999/1000" gives start 500.
            if (response.HttpStatusCode == System.Net.HttpStatusCode.PartialContent)
            {
                if (!System.Net.Http.Headers.ContentRangeHeaderValue.TryParse(response.ContentRange, out var range) || range.From != offset)
                    throw new System.IO.IOException("Invalid S3 range");
                start = offset;
            }
            // The consumer is awaited inside the using block, so it reads the stream before the
            // response is disposed.
            return await consume(response.ResponseStream, start);
        }
        finally { client.Dispose(); }
    }
    internal sealed class EndpointHandler(Uri endpoint, HttpMessageHandler inner) : DelegatingHandler(inner)
    {
        protected override async System.Threading.Tasks.Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            var u = request.RequestUri;
            // Checked on every request, so a request sent to a different endpoint fails before it
            // leaves the process.
            if (u is null || u.Scheme != endpoint.Scheme || u.Host != endpoint.Host || u.Port != endpoint.Port) throw new HttpRequestException("S3 endpoint changed");
            return await base.SendAsync(request, token);
        }
    }
    private sealed class Factory(Uri endpoint) : Amazon.Runtime.HttpClientFactory
    {
        public override HttpClient CreateHttpClient(Amazon.Runtime.IClientConfig config)
        {
            // Automatic redirects are off, so a redirect cannot move traffic to another host
            // without this check.
            var handler = new EndpointHandler(endpoint, new HttpClientHandler { AllowAutoRedirect = false });
            return new(handler) { Timeout = TimeSpan.FromMinutes(15) };
        }
        /// <summary>
        /// With SDK caching off and disposal after use, each client gets its own handler chain,
        /// which is released when that client is done.
        /// </summary>
        public override bool UseSDKHttpClientCaching(Amazon.Runtime.IClientConfig config) => false;
        public override bool DisposeHttpClientsAfterUse(Amazon.Runtime.IClientConfig config) => true;
    }
}
