/*
 * Holds the rules for which files may be previewed: the allowed extensions, the size limits, the
 * media types sent for uploads, and the coded exception whose message is looked up from its code.
 * DocumentPreviewClient calls ValidateSize before uploading, ContentType for the request header,
 * and Error for every failure it reports.
 */
namespace VelriLia.Services;

public sealed class DocumentPreviewException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
    /// <summary>HTTP status of a provider answer, read from codes such as "CLOUD-429"; null for other codes.</summary>
    public int? ProviderStatus => Code.StartsWith("CLOUD-", StringComparison.Ordinal) && int.TryParse(Code.AsSpan(6), out var status) ? status : null;
}

public static class DocumentPreviewPolicy
{
    /// <summary>
    /// In bytes these are 12,582,912 for Office-style input, 104,857,600 for PDFs and 33,554,432
    /// for a returned preview.
    /// </summary>
    public const long OfficeLimit = 12L * 1024 * 1024, PdfLimit = 100L * 1024 * 1024, ResultLimit = 32L * 1024 * 1024;
    /// <summary>
    /// Each entry keeps its leading dot so it matches Path.GetExtension output directly.
    /// </summary>
    public static IReadOnlyList<string> Extensions { get; } = Array.AsReadOnly(AllowedExtensions.Split(' '));
    private const string AllowedExtensions = ".123 .602 .abw .bib .bmp .cdr .cgm .cmx .csv .cwk .dbf .dif .doc .docx .dot .dotx .dxf .emf .eps .epub .fodg .fodp .fods .fodt .fopd .gif .htm .html .hwp .jpeg .jpg .key .ltx .lwp .mcw .met .mml .mw .numbers .odd .odg .odm .odp .ods .odt .otg .oth .otp .ots .ott .pages .pbm .pcd .pct .pcx .pdb .pdf .pgm .png .pot .potx .ppm .pps .ppsx .ppt .pptx .psd .psw .pub .pwp .pxl .ras .rtf .sda .sdc .sdd .sdp .sdw .sgl .slk .smf .stc .std .sti .stw .svg .svm .sxc .sxd .sxg .sxi .sxm .sxw .tga .tif .tiff .txt .uof .uop .uos .uot .vdx .vor .vsd .vsdx .wb2 .wk1 .wks .wmf .wpd .wpg .wps .xbm .xhtml .xls .xlsb .xlsx .xlt .xltx .xlw .xml .xpm .zabw";
    /// <summary>
    /// Static initialisers run in declaration order, so Supported must stay below Extensions or it
    /// would be built from null.
    /// </summary>
    private static readonly HashSet<string> Supported = new(Extensions, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Only the last extension counts: "a.tar.pdf" gives ".pdf", and a name without one gives "",
    /// which is not in the set; matching ignores case.
    /// </summary>
    public static bool Supports(string name) => Supported.Contains(Path.GetExtension(name));
    public static bool IsPdf(string name) => Path.GetExtension(name).Equals(".pdf", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Unlisted but supported extensions fall back to application/octet-stream, and unsupported
    /// ones throw PREVIEW-FORMAT.
    /// </summary>
    public static string ContentType(string name) => Path.GetExtension(name).ToLowerInvariant() switch { ".pdf" => "application/pdf", ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document", ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", ".doc" or ".dot" => "application/msword", ".xls" or ".xlt" or ".xlw" => "application/vnd.ms-excel", ".ppt" or ".pps" or ".pot" => "application/vnd.ms-powerpoint", ".pptx" => "application/vnd.openxmlformats-officedocument.presentationml.presentation", ".odt" => "application/vnd.oasis.opendocument.text", ".ods" => "application/vnd.oasis.opendocument.spreadsheet", ".odp" => "application/vnd.oasis.opendocument.presentation", ".odg" => "application/vnd.oasis.opendocument.graphics", ".txt" => "text/plain", ".csv" => "text/csv", ".rtf" => "application/rtf", ".htm" or ".html" => "text/html", ".xhtml" => "application/xhtml+xml", ".xml" => "application/xml", ".epub" => "application/epub+zip", ".svg" => "image/svg+xml", ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg", ".gif" => "image/gif", ".bmp" => "image/bmp", ".tif" or ".tiff" => "image/tiff", _ when Supports(name) => "application/octet-stream", _ => throw Error("PREVIEW-FORMAT") };
    /// <summary>
    /// Checks run in order: format, then empty, then size. A 13 MiB .docx (13,631,488 bytes)
    /// exceeds OfficeLimit and throws PREVIEW-SIZE, while the same size as .pdf passes.
    /// </summary>
    public static void ValidateSize(string name, long size) { if (!Supports(name)) throw Error("PREVIEW-FORMAT"); if (size <= 0) throw new DocumentPreviewException("PREVIEW-EMPTY", L.Get("S1643")); if (size > (IsPdf(name) ? PdfLimit : OfficeLimit)) throw new DocumentPreviewException("PREVIEW-SIZE", IsPdf(name) ? L.Get("S0366") : L.Get("S1641")); }
    /// <summary>
    /// Codes without an entry, such as PREVIEW-UNAVAILABLE, get the default message but keep their
    /// own Code, and PREVIEW-SIZE always gets the non-PDF message.
    /// </summary>
    public static DocumentPreviewException Error(string code) => new(code, code switch { "AUTH-EXPIRED" => L.Get("S0236"), "PREVIEW-RATE" => L.Get("S1432"), "PREVIEW-BUSY" => L.Get("S1386"), "PREVIEW-SIZE" => L.Get("S1641"), "PREVIEW-FORMAT" => L.Get("S1660"), "PREVIEW-CONVERSION" => L.Get("S0789"), "PREVIEW-OUTPUT" => L.Get("S1347"), "PREVIEW-MISSING" => L.Get("S1635"), "PREVIEW-PDF" => L.Get("S0796"), _ => L.Get("S0808") });
    /// <summary>
    /// Spans shorter than five bytes return false instead of failing on the slice.
    /// </summary>
    public static bool HasPdfHeader(ReadOnlySpan<byte> bytes) => bytes.Length >= 5 && bytes[..5].SequenceEqual("%PDF-"u8);
}
