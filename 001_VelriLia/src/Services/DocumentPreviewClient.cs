/*
 * Sends a stored non-PDF document to a conversion service and saves the PDF it returns as the
 * document's preview. ConvertAsync first checks the stored file, returns early for PDFs, and
 * applies the size and format rules from DocumentPreviewPolicy. It then streams the file into a
 * request built by the injected factory. An error response becomes a coded
 * DocumentPreviewException, and a PDF response is handed to DocumentStore.SavePreviewAsync. A
 * 90-second timeout and transport failures surface as PREVIEW-UNAVAILABLE, while cancellation by
 * the caller's own token propagates unchanged.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using VelriLia.Models;

namespace VelriLia.Services;

/// <summary>
/// ConvertAsync disposes the request it gets from requestFactory and sets its content, so the
/// factory must return a new message on each call.
/// </summary>
public sealed class DocumentPreviewClient(HttpClient http, Func<CancellationToken, Task<HttpRequestMessage>> requestFactory, Func<HttpRequestMessage, Task>? unauthorized = null)
{
    public async Task ConvertAsync(DocumentStore store, RecentDocument document, CancellationToken token)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The linked token fires either when the caller cancels or after 90 seconds, and it covers
        // building the request, sending it, reading the reply and saving the preview.
        linked.CancelAfter(TimeSpan.FromSeconds(90));
        var out_ = store.OriginalPath(document);
        if (!File.Exists(out_)) throw DocumentPreviewPolicy.Error("PREVIEW-MISSING");
        if (DocumentPreviewPolicy.IsPdf(document.Name)) return;
        // A name without an extension fails here with PREVIEW-FORMAT, so the extension used below
        // is always non-empty and starts with a dot.
        DocumentPreviewPolicy.ValidateSize(document.Name, new FileInfo(out_).Length);
        HttpRequestMessage request;
        try
        {
            request = await requestFactory(linked.Token);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            throw DocumentPreviewPolicy.Error("PREVIEW-UNAVAILABLE");
        }
        HttpResponseMessage? response = null;
        string? code = null; byte[]? body = null;
        try
        {
            linked.Token.ThrowIfCancellationRequested();
            await using var data = new FileStream(out_, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            request.Content = new StreamContent(data);
            var extension = Path.GetExtension(document.Name).ToLowerInvariant();
            // The header carries the extension without its dot, for example "Report.DOCX" gives
            // "docx".
            request.Headers.Add("X-Document-Extension", extension[1..]);
            // Only .docx and .xlsx get their specific media type; every other supported extension
            // is sent as application/octet-stream.
            request.Content.Headers.ContentType = new MediaTypeHeaderValue(extension is ".docx" or ".xlsx" ? DocumentPreviewPolicy.ContentType(document.Name) : "application/octet-stream");
            request.Content.Headers.ContentLength = data.Length;
            try
            {
                response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token);
                // The callback runs before the status check, and a 401 still ends below as an
                // AUTH-EXPIRED error.
                if (response.StatusCode == HttpStatusCode.Unauthorized && unauthorized is not null) await unauthorized(request);
                if (!response.IsSuccessStatusCode)
                {
                    code = response.StatusCode switch { HttpStatusCode.Unauthorized => "AUTH-EXPIRED", HttpStatusCode.TooManyRequests => "PREVIEW-RATE", HttpStatusCode.ServiceUnavailable => "PREVIEW-BUSY", HttpStatusCode.RequestEntityTooLarge => "PREVIEW-SIZE", HttpStatusCode.UnsupportedMediaType => "PREVIEW-FORMAT", _ => "PREVIEW-UNAVAILABLE" };
                    // At most 1024 bytes of the error body are read; ReadAsync may return fewer
                    // bytes than asked, hence the loop until the buffer is full or the stream
                    // ends.
                    body = new byte[1024];
                    await using (var errorStream = await response.Content.ReadAsStreamAsync(linked.Token))
                    {
                        var read = 0;
                        while (read < body.Length)
                        {
                            var count = await errorStream.ReadAsync(body.AsMemory(read), linked.Token); if (count == 0) break; read += count;
                        }
                        // A truncated or non-JSON body makes parsing fail, and the code derived
                        // from the status is kept.
                        try
                        {
                            using var parsed = JsonDocument.Parse(body.AsMemory(0, read));
                            if (parsed.RootElement.ValueKind == JsonValueKind.Object && parsed.RootElement.TryGetProperty("code", out var value) && value.ValueKind == JsonValueKind.String)
                            {
                                var mapped = value.GetString();
                                // Only these known codes replace the status-derived one;
                                // PREVIEW-OUTPUT and PREVIEW-CONVERSION can arise only this way.
                                if (mapped is "AUTH-EXPIRED" or "PREVIEW-RATE" or "PREVIEW-BUSY" or "PREVIEW-SIZE" or "PREVIEW-FORMAT" or "PREVIEW-OUTPUT" or "PREVIEW-CONVERSION" or "PREVIEW-UNAVAILABLE") code = mapped;
                            }
                        }
                        catch (JsonException) { }
                    }
                    throw DocumentPreviewPolicy.Error(code);
                }
                // A response without a declared length passes this check; one declaring more than
                // ResultLimit (32 MiB) is rejected before any body is read.
                if (response.Content.Headers.ContentType?.MediaType != "application/pdf" || response.Content.Headers.ContentLength > DocumentPreviewPolicy.ResultLimit) throw DocumentPreviewPolicy.Error("PREVIEW-OUTPUT");
                await using var pdf = await response.Content.ReadAsStreamAsync(linked.Token);
                await store.SavePreviewAsync(document, pdf, linked.Token);
            }
            catch (HttpRequestException) { throw DocumentPreviewPolicy.Error("PREVIEW-UNAVAILABLE"); }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { throw DocumentPreviewPolicy.Error("PREVIEW-UNAVAILABLE"); }
        }
        finally { response?.Dispose(); request.Dispose(); }
    }
}
