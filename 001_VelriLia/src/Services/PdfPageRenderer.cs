/*
 * Rasterises one page of a PDF file on the thread pool and returns the PNG bytes together with the
 * page count and the page's own size. The page index and output width are clamped, so callers can
 * pass loose values. Any failure surfaces either as cancellation or as a preview error.
 */
using Windows.Data.Pdf;
using Windows.Storage.Streams;

namespace VelriLia.Services;

/// <summary>A rasterised single PDF page as PNG.</summary>
public sealed record PdfPageImage(
    byte[] Png, int PageCount, double Width, double Height);

/// <summary>
/// Renders one PDF page to PNG via Windows' built-in
/// Windows.Data.Pdf engine.
/// </summary>
public static class PdfPageRenderer
{
    /// <summary>
    /// The token is checked before loading and again after rendering. It is also passed to
    /// Task.Run, so a token that is already cancelled stops the work from starting.
    /// </summary>
    public static Task<PdfPageImage> RenderAsync(
        string path, int pageIndex, int targetWidth,
        CancellationToken token)
        => Task.Run(async () =>
        {
            token.ThrowIfCancellationRequested();
            // For example, a requested width of 100 becomes 320 and 5000 becomes 2000.
            targetWidth = Math.Clamp(targetWidth, 320, 2000);
            // Cancellation and existing preview errors pass through unchanged; every other
            // exception is replaced with the generic PREVIEW-PDF preview error.
            try {
                using FileStream file = new(path, FileMode.Open,
                    FileAccess.Read, FileShare.Read | FileShare.Delete);
                using var stream = file.AsRandomAccessStream();
                PdfDocument document = await PdfDocument.LoadFromStreamAsync(stream);
                if (document.PageCount == 0)
                    throw DocumentPreviewPolicy.Error("PREVIEW-PDF");
                using var page = document.GetPage(
                    (uint)Math.Clamp(pageIndex, 0, (int)document.PageCount - 1));
                var size = page.Size;
                // This caps the rendered height near 2400. A 612x792 page allows about 1854, which
                // beats a target of 2000, while a 792x612 page allows about 3105, so the target
                // wins. The cast truncates, and Math.Max below keeps the width at least 1.
                var destination = (uint)Math.Min(targetWidth, 2400 * size.Width / size.Height);
                using var output = new InMemoryRandomAccessStream();
                await page.RenderToStreamAsync(output, new PdfPageRenderOptions {
                    DestinationWidth = Math.Max(1, destination),
                    BackgroundColor = Windows.UI.Color.FromArgb(255, 255, 255, 255)
                });
                token.ThrowIfCancellationRequested();
                // Rewinding and reading output.Size bytes copies the whole PNG into a managed
                // array before the streams are disposed.
                output.Seek(0);
                using var reader = new DataReader(output.GetInputStreamAt(0));
                await reader.LoadAsync((uint)output.Size);
                var png = new byte[output.Size];
                reader.ReadBytes(png);
                return new PdfPageImage(png, (int)document.PageCount,
                    size.Width, size.Height);
            }
            catch (OperationCanceledException) { throw; }
            catch (DocumentPreviewException) { throw; }
            catch { throw DocumentPreviewPolicy.Error("PREVIEW-PDF"); }
        }, token);
}
