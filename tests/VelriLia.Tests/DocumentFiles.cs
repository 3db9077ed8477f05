/*
 * Builds small, well-formed documents in memory, writes them to a folder and returns the path. The
 * PDF gets its object offsets and cross-reference table computed as it is assembled. The Office
 * file is a minimal Open XML package, zipped from a dictionary that maps part names to XML.
 */
using System.IO.Compression;
using System.Text;

namespace VelriLia.Tests;

/// <summary>Files a test gives the app to open: PDFs, office documents, any bytes.</summary>
internal static class DocumentFiles
{
    /// <summary>A PDF of the given number of empty US Letter pages.</summary>
    public static string Pdf(string folder, string name, int pages)
    {
        // Object 1 is the catalog, 2 is the page tree, and pages start at 3; for pages = 2 the
        // Kids list is "3 0 R 4 0 R". The 612 by 792 point MediaBox sits on the tree, and the
        // pages inherit it.
        var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>",
            $"<< /Type /Pages /Kids [{string.Join(" ", Enumerable.Range(3, pages).Select(i => i + " 0 R"))}] /Count {pages} /MediaBox [0 0 612 792] >>" };
        objects.AddRange(Enumerable.Repeat("<< /Type /Page /Parent 2 0 R >>", pages));
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        // The text is ASCII, so the builder's length before each object equals that object's byte
        // offset, which the xref table needs.
        for (var i = 0; i < objects.Count; i++) { offsets.Add(pdf.Length); pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n"); }
        var xref = pdf.Length;
        // The count is the number of objects plus the free entry 0, whose generation is 65535.
        pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        // Each entry holds a 10-digit offset, a generation and "n", ending in a space and newline
        // so every line is 20 bytes.
        foreach (var offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
        // startxref gives the byte offset at which the xref table begins.
        pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Write(folder, name, Encoding.ASCII.GetBytes(pdf.ToString()));
    }

    /// <summary>A one-paragraph Word document, or a one-cell workbook for a name ending in .xlsx.</summary>
    public static string Office(string folder, string name, string text)
    {
        const string package = "http://schemas.openxmlformats.org/package/2006/", office = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        const string sheet = "http://schemas.openxmlformats.org/spreadsheetml/2006/main", type = "application/vnd.openxmlformats-officedocument.";
        var excel = name.EndsWith(".xlsx");
        var main = excel ? "xl/workbook.xml" : "word/document.xml";
        // Every package needs the content types part and a root relationship pointing at its main
        // part.
        var parts = new Dictionary<string, string>
        {
            ["[Content_Types].xml"] = $"<Types xmlns=\"{package}content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                + (excel ? $"<Override PartName=\"/xl/workbook.xml\" ContentType=\"{type}spreadsheetml.sheet.main+xml\"/><Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"{type}spreadsheetml.worksheet+xml\"/>"
                    : $"<Override PartName=\"/word/document.xml\" ContentType=\"{type}wordprocessingml.document.main+xml\"/>") + "</Types>",
            ["_rels/.rels"] = $"<Relationships xmlns=\"{package}relationships\"><Relationship Id=\"r1\" Type=\"{office}/officeDocument\" Target=\"{main}\"/></Relationships>",
        };
        if (excel)
        {
            parts["xl/workbook.xml"] = $"<workbook xmlns=\"{sheet}\" xmlns:r=\"{office}\"><sheets><sheet name=\"S\" sheetId=\"1\" r:id=\"r1\"/></sheets></workbook>";
            // Relationship r1 links the workbook's single sheet to its worksheet part.
            parts["xl/_rels/workbook.xml.rels"] = $"<Relationships xmlns=\"{package}relationships\"><Relationship Id=\"r1\" Type=\"{office}/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>";
            parts["xl/worksheets/sheet1.xml"] = $"<worksheet xmlns=\"{sheet}\"><sheetData><row r=\"1\"><c r=\"A1\" t=\"inlineStr\"><is><t>{text}</t></is></c></row></sheetData></worksheet>";
        }
        else parts[main] = $"<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body><w:p><w:r><w:t>{text}</w:t></w:r></w:p></w:body></w:document>";
        using var bytes = new MemoryStream();
        // The archive is disposed before ToArray, which writes the zip's central directory;
        // reading the stream any earlier would give an incomplete zip.
        using (var zip = new ZipArchive(bytes, ZipArchiveMode.Create))
            foreach (var (part, xml) in parts)
                using (var writer = new StreamWriter(zip.CreateEntry(part).Open())) writer.Write(xml);
        return Write(folder, name, bytes.ToArray());
    }

    public static string Write(string folder, string name, byte[] bytes)
    {
        // File.WriteAllBytes replaces any existing file of that name.
        var path = Path.Combine(folder, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }
}
