/*
 * Wraps a remote storage HTTP API for documents. Each call gets a signed request from
 * CloudAccountService under "api/storage/" and sends it through one shared HttpClient. Check turns
 * any non-success status into a DocumentPreviewException with a localized message. Uploads are
 * first copied into a temporary spool file so the size is known and capped before sending.
 * Downloads are streamed to a caller-supplied consumer and can resume from a byte offset with a
 * Range header.
 */
using VelriLia.Models;
using System.IO;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace VelriLia.Services;

public sealed class ElratraCloudClient : IElratraCloudTransport
{
    /// <summary>
    /// Built anew on every read from the current user id, so it always reflects whoever is signed
    /// in at that moment; the user id also serves as the login.
    /// </summary>
    public static DocumentCloudAccount Account { get => new("sovacloud:" + CloudAccountService.Current.CurrentUserId, "sovacloud", "ElraTraCloud", CloudAccountService.Current.CurrentUserId, "", null); }
    /// <summary>
    /// Redirects are not followed, so a 3xx reply reaches Check as a failure and gets the generic
    /// message; the 15-minute timeout applies to every request, including large transfers.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(15) };
    private static Task<HttpRequestMessage> Request(DocumentCloudAccount account, HttpMethod method, string operation) => CloudAccountService.Current.CreateElratraCloudRequestAsync(method, "api/storage/" + operation, account.Login);
    private static async Task Check(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode) return;
        // For example, a 413 maps to S1246 and is thrown with code "CLOUD-413"; any unlisted
        // status, such as 500 or a redirect, falls to S0734.
        var error = response.StatusCode switch { HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => L.Get("S0237"), HttpStatusCode.NotFound => L.Get("S1640"), HttpStatusCode.Conflict => L.Get("S0516"), HttpStatusCode.RequestEntityTooLarge => L.Get("S1246"), HttpStatusCode.TooManyRequests => L.Get("S1429"), HttpStatusCode.ServiceUnavailable => L.Get("S0081"), _ => L.Get("S0734") };
        await Task.CompletedTask;
        throw new DocumentPreviewException("CLOUD-" + ((int)response.StatusCode).ToString(), error);
    }
    public static async Task<Usage> GetUsageAsync(CancellationToken token = default)
    {
        using var request = await Request(Account, HttpMethod.Get, "usage");
        using var response = await Http.SendAsync(request, token);
        await Check(response);
        return await response.Content.ReadFromJsonAsync<Usage>(token) ?? throw new InvalidDataException();
    }
    public sealed record Usage(bool Available, long Used, long Quota, long MaxFile, int MaxFiles);

    public async Task<DocumentCloudPage> ListAsync(DocumentCloudAccount account, string path, int offset, CancellationToken token)
    {
        // Leading and trailing slashes are stripped before escaping, so "/a/b/" and "a/b" query
        // the same parent; offset pages through the listing.
        using var request = await Request(account, HttpMethod.Get, "items?parent=" + Uri.EscapeDataString(path.Trim('/')) + "&offset=" + offset);
        using var response = await Http.SendAsync(request, token);
        await Check(response);
        return await response.Content.ReadFromJsonAsync<DocumentCloudPage>(token) ?? throw new InvalidDataException();
    }

    public async Task WriteAsync(DocumentCloudAccount account, string action, object value, CancellationToken token)
    {
        // Only these three endpoints can be posted to; value is sent as a JSON body.
        if (action is not ("folder" or "rename" or "delete")) throw new ArgumentException("action");
        using var request = await Request(account, HttpMethod.Post, action);
        request.Content = JsonContent.Create(value);
        using var response = await Http.SendAsync(request, token);
        await Check(response);
    }

    public async Task UploadAsync(DocumentCloudAccount account, string parent, string name, Stream input, bool overwrite, IProgress<long>? progress, CancellationToken token)
    {
        // DeleteOnClose removes the spool file when it is disposed at method exit, including when
        // the size limit or the request throws.
        await using var spool = new FileStream(Path.Combine(Microsoft.Maui.Storage.FileSystem.CacheDirectory, Guid.NewGuid().ToString() + ".upload"), FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 65536, FileOptions.DeleteOnClose | FileOptions.Asynchronous);
        var buffer = new byte[65536];
        long total = 0;
        int r;
        while ((r = await input.ReadAsync(buffer, token)) > 0)
        {
            total += r;
            // The check runs after adding each chunk, so exactly 100,000,000 bytes is accepted and
            // anything beyond it fails before being written.
            if (total > 100000000) throw new DocumentPreviewException("CLOUD-SIZE", L.Get("S0638"));
            await spool.WriteAsync(buffer.AsMemory(0, r), token);
        }
        // Rewinds the spool so StreamContent sends it from the first byte.
        spool.Position = 0;
        using var request = await Request(account, HttpMethod.Post, "upload?parent=" + Uri.EscapeDataString(parent.Trim('/')) + "&name=" + Uri.EscapeDataString(name) + "&overwrite=" + (overwrite ? "1" : "0"));
        request.Content = new StreamContent(spool);
        // Sets the length from the counted bytes rather than querying the input stream.
        request.Content.Headers.ContentLength = total;
        using var response = await Http.SendAsync(request, token);
        await Check(response);
        // Reported once, only after the server accepted the upload.
        progress?.Report(total);
    }

    public async Task<T> DownloadAsync<T>(DocumentCloudAccount account, string path, Func<Stream, Task<T>> consume, CancellationToken token) =>
        await DownloadAsync(account, path, 0, (stream, _) => consume(stream), token);

    public async Task<T> DownloadAsync<T>(DocumentCloudAccount account, string path, long offset, Func<Stream, long, Task<T>> consume, CancellationToken token)
    {
        using var request = await Request(account, HttpMethod.Get, "download?id=" + Uri.EscapeDataString(path.Trim('/')));
        // A Range header is sent only for a positive offset.
        if (offset > 0) request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(offset, null);
        // ResponseHeadersRead streams the body, and the response is disposed once consume returns,
        // so consume must finish reading before it completes.
        using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        await Check(response);
        // The server honored the range but started somewhere else, so appending would corrupt the
        // result.
        if (response.StatusCode == HttpStatusCode.PartialContent &&
            response.Content.Headers.ContentRange?.From != offset) throw new DocumentPreviewException("CLOUD-EXPORT-RANGE", L.Get("CloudExportSizeChanged"));
        await using var stream = await response.Content.ReadAsStreamAsync(token);
        // A 200 reply means the range was ignored, so the consumer is told the stream starts at 0
        // and must restart from the beginning.
        return await consume(stream, response.StatusCode == HttpStatusCode.PartialContent ? offset : 0);
    }
}
