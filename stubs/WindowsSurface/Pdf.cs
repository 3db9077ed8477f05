// Stands in for Windows.Data.Pdf (with Windows.Foundation.Size and Windows.UI.Color). A PLAIN
// stand-in, not a PDF renderer: the page count is the number of "/Type /Page" objects in the file
// text, a page's size its /MediaBox (inherited from /Pages, else US Letter), and a rendered page
// is a blank PNG of the requested width filled with the background colour.
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public struct Size(double width, double height)
    {
        public double Width { get; set; } = width;
        public double Height { get; set; } = height;
    }

    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.UI
{
    public struct Color
    {
        public byte A, R, G, B;
        public static Color FromArgb(byte a, byte r, byte g, byte b) => new() { A = a, R = r, G = g, B = b };
    }
}

namespace Windows.Data.Pdf
{
    public sealed class PdfPageRenderOptions
    {
        public uint DestinationWidth { get; set; }
        public Windows.UI.Color BackgroundColor { get; set; } = Windows.UI.Color.FromArgb(255, 255, 255, 255);
    }

    public sealed partial class PdfDocument
    {
        private readonly Size[] _pages;
        private PdfDocument(Size[] pages) => _pages = pages;
        public uint PageCount => (uint)_pages.Length;

        [GeneratedRegex(@"\d+\s+\d+\s+obj\b(.*?)\bendobj", RegexOptions.Singleline)]
        private static partial Regex ObjectPattern();
        [GeneratedRegex(@"/Type\s*/Page(?![A-Za-z])")]
        private static partial Regex PagePattern();
        [GeneratedRegex(@"/Type\s*/Pages\b")]
        private static partial Regex PagesPattern();
        [GeneratedRegex(@"/MediaBox\s*\[\s*([-\d.]+)\s+([-\d.]+)\s+([-\d.]+)\s+([-\d.]+)\s*\]")]
        private static partial Regex MediaBoxPattern();

        /// <summary>
        /// Returns a Task where Windows.Data.Pdf returns an IAsyncOperation, and it reads the
        /// stream from its start whatever its position.
        /// </summary>
        public static async Task<PdfDocument> LoadFromStreamAsync(IRandomAccessStream inputStream)
        {
            var source = inputStream.Stream;
            source.Position = 0;
            using var copy = new MemoryStream();
            await source.CopyToAsync(copy);
            var text = Encoding.Latin1.GetString(copy.GetBuffer(), 0, (int)copy.Length);
            if (!text.StartsWith("%PDF-", StringComparison.Ordinal)) throw new InvalidDataException("Not a PDF file.");
            var objects = ObjectPattern().Matches(text).Select(m => m.Groups[1].Value).ToList();
            var inherited = objects.Where(o => PagesPattern().IsMatch(o)).Select(MediaBox).FirstOrDefault(s => s is not null)
                ?? new Size(612, 792);
            return new PdfDocument(objects.Where(o => PagePattern().IsMatch(o)).Select(o => MediaBox(o) ?? inherited).ToArray());
        }

        private static Size? MediaBox(string body)
        {
            var box = MediaBoxPattern().Match(body);
            if (!box.Success) return null;
            double Number(int i) => double.Parse(box.Groups[i].Value, global::System.Globalization.CultureInfo.InvariantCulture);
            var (width, height) = (Math.Abs(Number(3) - Number(1)), Math.Abs(Number(4) - Number(2)));
            return width > 0 && height > 0 ? new Size(width, height) : null;
        }

        public PdfPage GetPage(uint pageIndex) =>
            pageIndex < PageCount ? new PdfPage(_pages[pageIndex]) : throw new ArgumentOutOfRangeException(nameof(pageIndex));
    }

    public sealed class PdfPage : IDisposable
    {
        private bool _disposed;
        internal PdfPage(Size size) => Size = size;
        public Size Size { get; }

        public async Task RenderToStreamAsync(IRandomAccessStream outputStream, PdfPageRenderOptions options)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Only DestinationWidth is used here, unlike Windows, whose options also take a
            // DestinationHeight and a SourceRect. The height follows the page's ratio, so a 612 by
            // 792 page at width 1000 gives round(1294.1) = 1294 pixels. A width of 0 uses the page
            // width in points.
            var width = options.DestinationWidth > 0 ? (int)options.DestinationWidth : (int)Math.Round(Size.Width);
            var height = Math.Max(1, (int)Math.Round(width * Size.Height / Size.Width));
            var png = BlankPng(width, height, options.BackgroundColor);
            var target = outputStream.Stream;
            target.SetLength(0);
            await target.WriteAsync(png);
        }

        // An 8-bit RGB PNG whose every pixel is the colour.
        private static byte[] BlankPng(int width, int height, Windows.UI.Color color)
        {
            var row = new byte[1 + width * 3];
            for (var x = 0; x < width; x++) (row[1 + x * 3], row[2 + x * 3], row[3 + x * 3]) = (color.R, color.G, color.B);
            using var pixels = new MemoryStream();
            using (var zlib = new ZLibStream(pixels, CompressionLevel.Fastest, true))
                for (var y = 0; y < height; y++) zlib.Write(row);
            using var png = new MemoryStream();
            png.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10]);
            var header = new byte[13];
            global::System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, width);
            global::System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
            header[8] = 8; header[9] = 2;
            Chunk(png, "IHDR", header);
            Chunk(png, "IDAT", pixels.ToArray());
            Chunk(png, "IEND", []);
            return png.ToArray();
        }

        private static void Chunk(Stream png, string type, byte[] data)
        {
            Span<byte> number = stackalloc byte[4];
            global::System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
            png.Write(number);
            var body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            png.Write(body);
            var crc = 0xFFFFFFFFu;
            foreach (var b in body)
            {
                crc ^= b;
                for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
            }
            global::System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(number, ~crc);
            png.Write(number);
        }

        public void Dispose() => _disposed = true;
    }
}
