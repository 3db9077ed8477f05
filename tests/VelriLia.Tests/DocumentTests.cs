/*
 * Drives the document viewer and the cloud features through scripted UI commands, and checks the
 * labels, statuses and files the app produces. It covers PDF paging and zoom, office conversion
 * after sign-in and consent, refused files, saving copies, opening in another app, sharing and
 * deleting recent documents, connecting each kind of cloud, uploading, and documents whose
 * originals are gone. Most tests run a CloudHost session and read the text printed by show, and
 * the viewer checks look only at that text from its last DocumentViewer marker onward. The last
 * test calls the preview, remote storage and share rules directly.
 */
using System.Text.RegularExpressions;
using VelriLia.Models;
using VelriLia.Services;

namespace VelriLia.Tests;

/// <summary>Documents: the viewer (D1), saving and opening elsewhere (D2), recent documents (D3), document clouds (D4).</summary>
public class DocumentTests
{
    /// <summary>
    /// LastIndexOf finds the most recent viewer in the printed text; without a marker it returns -1
    /// and the slice throws.
    /// </summary>
    private static string Viewer(string printed) => printed[printed.LastIndexOf("DocumentViewer #", StringComparison.Ordinal)..];

    [Fact]
    public void D1_PdfPagesZoomAndOfficeFileConvertedAfterSignInAndConsent()
    {
        var data = AppHost.NewDataFolder();
        var pdf = DocumentFiles.Pdf(data, "report.pdf", 3);
        var docx = DocumentFiles.Office(data, "memo.docx", "Quarterly memo");
        using var app = new CloudHost(data);
        var shown = app.Run("click S0404", "click S1627", "file " + pdf, "click S0992", "wait 1", "show");
        Assert.Contains("#_pages \"1 / 3\"", shown);
        // One page forward and one zoom step give page 2 and 125 %; the pattern allows a space
        // before the percent sign.
        shown = app.Run("click S1426", "wait 1", "click +", "show");
        Assert.Contains("#_pages \"2 / 3\"", shown);
        Assert.Matches(@"#_scale ""125\s?%""", shown);
        // Ten more steps from 125 % would pass 300 % at any step of 25, so a scale of 300 % shows
        // that zoom stops there.
        shown = app.Run(Enumerable.Repeat("click +", 10).Append("show").ToArray());
        Assert.Matches(@"#_scale ""300\s?%""", shown);

        // Conversion needs the cloud account: first the sign-in offer, then consent, then pages.
        shown = app.Run("file " + docx, "click S0992", "wait 1", "show");
        Assert.Contains("\"AUTH-EXPIRED\"", Viewer(shown));
        Assert.Contains("\"S0236\"", Viewer(shown));
        app.Run("click S0247");
        app.SignIn();
        // After sign-in, the next click brings up the consent prompt, and the click after it plus
        // a 15-second wait yield the single converted page.
        shown = app.Run("click S1136", "wait 1", "show");
        Assert.Contains("\"S0984\"", Viewer(shown));
        shown = app.Run("click S0982", "wait 15", "show");
        Assert.Contains("#_pages \"1 / 1\"", Viewer(shown));
        Assert.Contains("Label \"memo.docx\"", shown);
    }

    [Fact]
    public void D1_RefusedFilesAndDeclinedConsent()
    {
        var data = AppHost.NewDataFolder();
        using var app = new CloudHost(data);
        app.Run("click S0404", "click S1627");
        (string Name, byte[] Bytes, string Message)[] cases =
        [
            ("tool.exe", [1], "S1660"),
            ("empty.docx", [], "S1643"),
            ("big.docx", new byte[12 * 1024 * 1024 + 1], "S1641"),
            ("big.pdf", [.. "%PDF-"u8, .. new byte[100 * 1024 * 1024]], "S0366"),
        ];
        foreach (var (name, bytes, message) in cases)
        {
            var path = DocumentFiles.Write(data, name, bytes);
            var shown = app.Run("file " + path, "click S0992", "wait 1", "show");
            File.Delete(path);
            Assert.Contains($"Label \"{message}\"", Viewer(shown));
        }
        // The text file follows the same sign-in and consent path as the office file; this time
        // the consent is answered with S0994.
        app.Run("file " + DocumentFiles.Write(data, "notes.txt", "hello"u8.ToArray()), "click S0992", "click S0247");
        app.SignIn();
        var declined = app.Run("click S1136", "wait 1", "click S0994", "show");
        Assert.Contains("Label \"S0980\"", Viewer(declined));
        Assert.Contains("Button \"S1135\"", Viewer(declined));
    }

    [Fact]
    public void D2_SavePdfCopySaveOriginalAndOpenInAnotherApp()
    {
        var data = AppHost.NewDataFolder();
        var xlsx = DocumentFiles.Office(data, "sheet.xlsx", "Total");
        var (copy, original) = (Path.Combine(data, "out", "sheet.pdf"), Path.Combine(data, "out", "sheet.xlsx"));
        using var app = new CloudHost(data);
        app.Run("click S0404", "click S1627", "file " + xlsx, "click S0992", "wait 1", "click S0247");
        app.SignIn();
        app.Run("click S1136", "wait 1", "click S0982", "wait 15");
        var menu = app.Run("click S0359", "show");
        Assert.Contains("Button \"S1493\"", menu);
        // Each file command answers the next picker, so the first path goes to the PDF copy and
        // the second to the original.
        app.Run("file " + copy, "click S1493", "file " + original, "click S1502");
        Assert.StartsWith("%PDF-", File.ReadAllText(copy));
        // The original is saved byte for byte as it was opened.
        Assert.Equal(File.ReadAllBytes(xlsx), File.ReadAllBytes(original));
        var asked = app.Run("click S0359", "click S0986", "show");
        Assert.Contains("Label \"S0988\"", asked);
        Assert.Contains("Label \"S0977\"", asked);
        var opened = app.Run("click S0982");
        // Opening in another app hands over a copy under windows-external-copies, not the original
        // path.
        Assert.Matches(@"open file: .*windows-external-copies.*sheet\.xlsx", opened);
        // Each `file` answers one picker: the saves took theirs, the next open gets the file given for it.
        Assert.Contains("#_pages \"1 / 2\"", app.Run("file " + DocumentFiles.Pdf(data, "next.pdf", 2), "click S0992", "wait 1", "show"));
    }

    [Fact]
    public void D3_ShareAndDeleteSelectedRecentDocuments()
    {
        var data = AppHost.NewDataFolder();
        // Opens two PDFs, narrows the list to PDFs, and runs the list actions that share both
        // files and then delete them.
        var output = AppHost.Run(data, "click S0404", "click S1627",
            "file " + DocumentFiles.Pdf(data, "first.pdf", 1), "click S0992",
            "file " + DocumentFiles.Pdf(data, "second.pdf", 2), "click S0992", "click S0404", "click S1627",
            "click PDF", "click S0311", "show", "click S1146", "click S1581", "click S1572", "show");
        var shows = output.Split("window: ");
        Assert.Contains("#_count \"S0308\"", shows[1]);
        // second.pdf, the one opened later, comes first in the shared list.
        Assert.Matches(@"share files: .*second\.pdf, .*first\.pdf", output);
        Assert.DoesNotContain("DocumentRow", shows[2]);
        Assert.DoesNotContain("#_actions", shows[2]);
        Assert.Contains("#_empty \"S0972\"", shows[2]);
    }

    [Fact]
    public void D4_ConnectEachKindOfCloudRenameAndRemove()
    {
        var data = AppHost.NewDataFolder();
        using var app = new CloudHost(data);
        app.Run("click S0404", "click S0896", "click S1176");
        var trust = app.Run("click S0391", "click SFTP", "type _host files.example", "type _port 2222",
            "type _remoteLogin velrilia", "type _remoteSecret velrilia-pass", "click _connect", "wait 3", "show");
        Assert.Contains("Label \"RemoteKeyTitle\"", trust);
        // The printed window writes the line break as backslash-n, and the pattern's doubled
        // backslash matches it literally.
        Assert.Matches(@"files\.example:2222\\nSHA256:\S+", trust);
        app.Run("click RemoteTrust", "wait 3");
        app.Run("click S0391", "click \"FTP / FTPS\"", "type _host files.example", "type _port 2121",
            "type _remoteLogin velrilia", "type _remoteSecret velrilia-pass", "click _connect", "wait 3");
        app.Run("click S0391", "click S3", "type _host https://s3.example:9000", "type _bucket velrilia-docs",
            "type _remoteLogin any-key", "type _remoteSecret any-secret", "click _connect", "wait 3");
        app.Run("click S0391", "click S0899", "type _login eve@mail.ru", "type _password eve-app-pass", "click _connect", "wait 3");
        // CodeFrom takes the authorization code from the app's output, and that code is then typed
        // into the form.
        var code = CloudHost.CodeFrom(app.Run("click S0391", "click _authorize"));
        var rows = app.Run($"type _code {code}", "click _connect", "wait 3", "show");
        // Each kind of account adds its own row label.
        foreach (var row in new[] { "SFTP", "FTP", "S3", "M", "S1695" }) Assert.Contains($"Label \"{row}\"", rows);
        Assert.Contains("Label \"ann@yandex.ru\"", rows);
        Assert.Contains("Label \"https://s3.example:9000\"", rows);
        Assert.Contains("Label \"eve@mail.ru\"", rows);

        var renamed = app.Run("click files.example", "show");
        Assert.Contains("Entry \"files.example\"", renamed);
        // The entry is addressed by its current text, files.example, and the new name replaces it.
        renamed = app.Run("type files.example My files", "click S1500", "wait 1", "show");
        Assert.Contains("Label \"My files\"", renamed);
        var removed = app.Run("click \"My files\"", "click S0969", "click S0964", "wait 1", "show");
        // After the two clicks, neither the name nor the SFTP row remains.
        Assert.DoesNotContain("My files", removed);
        Assert.DoesNotContain("Label \"SFTP\"", removed);
    }

    [Fact]
    public void D6_TheSelectedDocumentsUploadToYandexDisk()
    {
        var data = AppHost.NewDataFolder();
        // GUIDs in the names keep these uploads apart in the shared disk folder that the test
        // server writes to.
        var names = new[] { "a", "b" }.Select(n => $"d6{n}-{Guid.NewGuid():N}.pdf").ToArray();
        using var app = new CloudHost(data);
        app.Do("click S0404", "click S0896", "click S1176", "click S0391", "click _authorize");
        app.Until(@"browser: (https://oauth\.yandex\.ru/\S+)");
        app.Do($"type _code {CloudHost.CodeFrom(app.Output)}", "click _connect", "wait 3", "click S0404", "click S1627");
        foreach (var name in names) app.Do("file " + DocumentFiles.Pdf(data, name, 1), "click S0992", "wait 1", "click S0404", "click S1627");
        app.Do("click PDF", "click S0311", "click S1420", "click \"S1703 · ann@yandex.ru\"", "wait 2", "click _upload");
        app.Await("DocumentsPanel");
        // Passing app.Output as the message shows the whole session when an expected file is
        // missing.
        foreach (var name in names) Assert.True(File.Exists(Path.Combine("/var/lib/velrilia-servers/cloud/disk/ann@yandex.ru", name)), app.Output);
        app.Quit();
    }

    [Fact]
    public void D4_RefusedConnections()
    {
        var data = AppHost.NewDataFolder();
        using var app = new CloudHost(data);
        // Takes the last status in the output; [^1] throws when there is none.
        string Status(string printed) => Regex.Matches(printed, @"#_status ""([^""]*)""")[^1].Groups[1].Value;
        string[] Sftp(string port, string password) => ["click SFTP", "type _host files.example", $"type _port {port}",
            "type _remoteLogin velrilia", $"type _remoteSecret {password}", "click _connect", "wait 3"];
        app.Run("click S0404", "click S0896", "click S1176", "click S0391");
        // Connecting the empty form fails at once, without reaching any server.
        Assert.Equal("S1444", Status(app.Run("click _connect", "show")));
        Assert.Equal("S0189", Status(app.Run("click S0899", "type _login eve", "type _password eve-app-pass", "click _connect", "show")));
        // Port 70000 is above 65535, so the form is rejected before any connect.
        Assert.Equal("RemoteInvalid", Status(app.Run([.. Sftp("70000", "velrilia-pass"), "show"])));
        // With the right port but a wrong password, the connect still fails after the host key is
        // trusted.
        Assert.Equal("RemoteConnectFailed", Status(app.Run("type _port 2222", "type _remoteSecret wrong-pass", "click _connect", "wait 3", "click RemoteTrust", "wait 3", "show")));
        var ftp = app.Run("click \"FTP / FTPS\"", "type _host files.example", "type _port 2121", "type _remoteLogin velrilia",
            "type _remoteSecret velrilia-pass", "toggle _tls", "click _connect", "show");
        Assert.Contains("Label \"RemoteFtpTitle\"", ftp);
        Assert.Equal("S1152", Status(app.Run("click S0994", "show")));

        // The pinned key of files.example:2222 no longer matches what the server shows.
        app.Run([.. Sftp("2222", "velrilia-pass"), "click RemoteTrust", "wait 3"]);
        var secrets = Directory.GetFiles(data, "securestorage.json", SearchOption.AllDirectories).Single();
        // Inserting an X after every "SHA256:" alters each pinned fingerprint without removing it.
        File.WriteAllText(secrets, File.ReadAllText(secrets).Replace("SHA256:", "SHA256:X"));
        Assert.Equal("RemoteKeyChanged", Status(app.Run([.. Sftp("2222", "velrilia-pass").Prepend("click S0391"), "show"])));
    }

    [Fact]
    public void D2_D3_MailDocumentsAndMissingOriginals()
    {
        var data = AppHost.NewDataFolder();
        var app = Path.Combine(data, "User Name", "app.velrilia.client");
        // Builds one mail-origin history entry; the hash digit fills the id suffix, the
        // 64-character hash, the day and the message uid.
        string Row(string name, char hash) => $$"""{"Id":"{{hash}}1","Name":"{{name}}","Hash":"{{new string(hash, 64)}}","Bytes":475,"OpenedUtc":"2026-01-0{{hash}}T10:00:00Z","AccountEmail":"ann@yandex.ru","ProviderName":"GOOGLE","FolderId":"INBOX","MessageUid":{{hash}}}""";
        Directory.CreateDirectory(Path.Combine(app, "Data"));
        File.WriteAllText(Path.Combine(app, "Data", "recent-documents.json"), $"[{Row("lost.pdf", '1')},{Row("kept.pdf", '2')}]");
        var cache = Directory.CreateDirectory(Path.Combine(app, "Cache", "document-preview")).FullName;
        // Only kept.pdf has a cached copy under its hash name; lost.pdf has none.
        File.Copy(DocumentFiles.Pdf(data, "kept.pdf", 1), Path.Combine(cache, new string('2', 64) + ".pdf"));
        using var session = new CloudHost(data);
        var lost = session.Run("click S0404", "click lost.pdf", "wait 1", "show");
        Assert.Contains("Label \"S1164\"", lost);
        var kept = session.Run("click kept.pdf", "wait 1", "show");
        Assert.Contains("#_mail \"S0546\"", Viewer(kept));
        var gone = session.Run("click S0546", "wait 1", "show");
        Assert.Contains("Label \"S1104\"", gone);
        Assert.Contains("Label \"S0542\"", gone);
        // With its cached copy removed, kept.pdf has no original left to save, and no file is
        // written.
        File.Delete(Path.Combine(cache, new string('2', 64) + ".pdf"));
        var missing = session.Run("click S0463", "file " + Path.Combine(data, "saved.pdf"), "click S1502", "show");
        Assert.Contains("Label \"S1635\"", missing);
        Assert.False(File.Exists(Path.Combine(data, "saved.pdf")));
    }

    [Fact]
    public async Task DocumentRules_PreviewLimitsRemoteFormsAndShareSize()
    {
        // Format, then emptiness, then size; office files stop at 12 MiB and PDFs at 100 MiB.
        DocumentPreviewPolicy.ValidateSize("a.docx", DocumentPreviewPolicy.OfficeLimit);
        DocumentPreviewPolicy.ValidateSize("a.PDF", DocumentPreviewPolicy.PdfLimit);
        foreach (var (name, size, code) in new[] { ("a.exe", 0L, "PREVIEW-FORMAT"), ("a.docx", 0, "PREVIEW-EMPTY"),
            ("a.docx", DocumentPreviewPolicy.OfficeLimit + 1, "PREVIEW-SIZE"), ("a.pdf", DocumentPreviewPolicy.PdfLimit + 1, "PREVIEW-SIZE") })
            Assert.Equal(code, Assert.Throws<DocumentPreviewException>(() => DocumentPreviewPolicy.ValidateSize(name, size)).Code);

        var sftp = new DocumentCloudAccount("1", "sftp", "files", "velrilia", "pass", new DocumentRemoteConnection("files.example", 2222, "/docs"));
        RemoteStoragePolicy.Validate(sftp);
        // Each variant breaks exactly one rule: a port above 65535, a host containing a space, a
        // root that climbs out with "..", an empty secret, or S3 over plain http.
        foreach (var bad in new[] { sftp with { Connection = sftp.Connection! with { Port = 70000 } }, sftp with { Connection = sftp.Connection! with { Host = "bad host" } },
            sftp with { Connection = sftp.Connection! with { RootPath = "/docs/../etc" } }, sftp with { Secret = "" },
            sftp with { Provider = "s3", Connection = new("http://s3.example:9000", Bucket: "velrilia-docs") } })
            Assert.Throws<FormatException>(() => RemoteStoragePolicy.Validate(bad));
        // These count as one account even though the Id differs and the root is written "docs/"
        // instead of "/docs".
        Assert.True(RemoteStoragePolicy.SameAccount(sftp, sftp with { Id = "2", Connection = sftp.Connection! with { RootPath = "docs/" } }));
        Assert.False(RemoteStoragePolicy.SameAccount(sftp, sftp with { Connection = sftp.Connection! with { Port = 22 } }));
        // Joining the root /docs with a/b/ gives /docs/a/b, without the trailing slash.
        Assert.Equal("/docs/a/b", RemoteStoragePolicy.Physical(sftp, "a/b/"));

        // Shared copies: clashing names get a number; over the limit nothing is left behind.
        var root = Path.Combine(AppHost.NewDataFolder(), "share");
        var source = DocumentFiles.Pdf(Path.GetDirectoryName(root)!, "x.pdf", 1);
        RecentDocument[] documents = [new() { Name = "a.pdf" }, new() { Name = "A.pdf" }];
        var files = await DocumentShareFiles.PrepareAsync(root, documents, _ => Task.FromResult(source));
        // The names a.pdf and A.pdf clash regardless of case, so the second becomes "A (1).pdf".
        Assert.Equal(["a.pdf", "A (1).pdf"], files.Select(Path.GetFileName));
        // Two copies of source need twice its size, so a limit one byte above a single copy is
        // exceeded.
        var error = await Assert.ThrowsAsync<DocumentPreviewException>(() => DocumentShareFiles.PrepareAsync(root, documents, _ => Task.FromResult(source), new FileInfo(source).Length + 1));
        Assert.Equal("DOCUMENT-SHARE-SIZE", error.Code);
        // Only the first call's folder remains; the failed call left nothing behind.
        Assert.Single(Directory.GetDirectories(root));
    }
}
