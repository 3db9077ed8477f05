/*
 * Maps a file name to a short uppercase extension label and a color by file type.
 */
using System.IO;

namespace VelriLia.Views;

internal static class DocumentFileBadge
{
    public static (string Label, string Color) Describe(string name)
    {
        // Upper-casing makes the match case-insensitive; a name without an extension gives an
        // empty string and the default color.
        var extension = Path.GetExtension(name).TrimStart('.').ToUpperInvariant();
        var color = extension switch
        {
            "PDF" => "#C94A58",
            "DOC" or "ODT" or "RTF" or "DOCX" => "#3478F6",
            "ODS" or "XLS" or "CSV" or "XLSX" => "#278A73",
            "PPT" or "ODP" or "PPTX" => "#C96935",
            "PNG" or "JPG" or "GIF" or "SVG" or "BMP"
                or "JPEG" or "WEBP" or "HEIC" or "TIFF" => "#9560BB",
            "RAR" or "ZIP" or "TAR" or "7Z" or "GZ" => "#977335",
            "OGG" or "MP3" or "M4A" or "WAV" or "FLAC" => "#AC5087",
            "MP4" or "MKV" or "MOV" or "AVI" or "WEBM" => "#655CC0",
            "XML" or "CSS" or "JSON" or "HTML" or "JS" or "CS" or "PY" => "#277D8C",
            _ => "#587485"
        };
        // Labels are capped at four characters: "a.docx" gives "DOCX", "a.backup" gives "BACK",
        // and "readme" gives "FILE".
        return (extension.Length == 0 ? "FILE" : extension.Length > 4 ? extension[..4] : extension, color);
    }
}
