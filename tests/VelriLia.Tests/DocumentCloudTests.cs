/*
 * Runs document cloud features against a local SFTP server and a mail server through scripted UI
 * commands: opening and uploading files, folder download with resume, preview cache and history
 * settings, and the way from a recent mail attachment back to its mail. A last test checks the
 * pause gate on its own. ServerFolder creates each test's folder in the server's file tree and
 * records it for Dispose. Connect, Browse and Until are command sequences and a polling helper
 * that the UI tests share. The D7 and D8 tests open two CloudHost sessions in a row on one data
 * folder, to see what a new start keeps.
 */
using VelriLia.Services;

namespace VelriLia.Tests;

/// <summary>Document clouds on the local SFTP server (D5-D7), storage settings (D8) and a mail document's way back to its mail (D2).</summary>
public class DocumentCloudTests : IDisposable
{
    /// <summary>
    /// The label contains spaces, so the command needs it in quotes.
    /// </summary>
    private const string Sftp = "\"SFTP · files.example\"";
    private readonly List<string> _folders = [];

    /// <summary>
    /// Deletes, with their contents, the folders ServerFolder created.
    /// </summary>
    public void Dispose() { foreach (var folder in _folders) Directory.Delete(folder, true); }

    /// <summary>A fresh folder in the SFTP user's files, holding the given files (path → text); folders are writable for uploads.</summary>
    private string ServerFolder(params string[] files)
    {
        var root = Path.Combine("/var/lib/velrilia-servers/files", "docs-" + Guid.NewGuid().ToString("N")[..8]);
        _folders.Add(root);
        foreach (var file in files)
        {
            var path = Path.Combine(root, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The GUID makes each file's text unique, so comparing a downloaded file's text with
            // its source proves the right file arrived.
            File.WriteAllText(path, "content of " + file + " " + Guid.NewGuid());
        }
        foreach (var folder in Directory.GetDirectories(root, "*", SearchOption.AllDirectories).Append(root))
            File.SetUnixFileMode(folder, (UnixFileMode)0b111_111_111);
        return root;
    }

    /// <summary>
    /// Adds the SFTP account for root and accepts the host key at the trust prompt.
    /// </summary>
    private static string[] Connect(string root) => ["click S0404", "click S0896", "click S1176", "click S0391", "click SFTP",
        "type _host files.example", "type _port 2222", "type _remoteLogin velrilia", "type _remoteSecret velrilia-pass",
        "type _rootPath " + root, "click _connect", "wait 4", "click RemoteTrust", "wait 4"];

    private static readonly string[] Browse = ["click S0404", "click S0896", "wait 2", "click " + Sftp, "wait 3"];

    /// <summary>Runs the commands, then shows the window every two seconds until it holds the text (server round trips under load).</summary>
    private static string Until(CloudHost app, string text, params string[] commands)
    {
        var shown = app.Run([.. commands, "show"]);
        // Up to 40 polls two seconds apart, about 80 s; the last output is returned even when the
        // text never appeared.
        for (var i = 0; i < 40 && !shown.Contains(text); i++) shown = app.Run("wait 2", "show");
        return shown;
    }

    [Fact]
    public void D5_D6_OpenACloudFileThenUploadADocumentIntoACloudFolder()
    {
        var root = ServerFolder("Docs/notes.txt");
        // Two pages, so the viewer's first count reads 1 / 2.
        DocumentFiles.Pdf(root, "report.pdf", 2);
        var data = AppHost.NewDataFolder();
        var upload = DocumentFiles.Pdf(data, "upload.pdf", 1);
        using var app = new CloudHost(data);
        app.Run(Connect(root));
        var listed = app.Run([.. Browse, "show"]);
        Assert.Contains("Button \"▸ Docs\"", listed);
        var viewer = Until(app, "#_pages \"1 / 2\"", "click report.pdf");
        Assert.Contains("#_subtitle \"SFTP · files.example\"", viewer);
        // The recent history stores the file's path relative to the cloud root.
        Assert.Contains("\"CloudPath\":\"/report.pdf\"", File.ReadAllText(Directory.GetFiles(data, "recent-documents.json", SearchOption.AllDirectories).Single()));

        // Opens a local PDF, then uploads it into the SFTP account's Docs folder.
        app.Run("click S1627", "file " + upload, "click S0992", "wait 2", "click S0404", "click S1627", "click S1419", "wait 2", "click " + Sftp, "wait 3", "click \"▸ Docs\"", "wait 3");
        var sent = Path.Combine(root, "Docs", "upload.pdf");
        var closed = Until(app, "DocumentsPanel", "click S0444");
        Assert.DoesNotContain("DocumentCloudUploadPage", closed);
        // The uploaded copy must match the local file byte for byte.
        Assert.Equal(File.ReadAllBytes(upload), File.ReadAllBytes(sent));
    }

    [Fact]
    public void D7_FolderDownloadKeepsTheTreeAndResumesSkippingFinishedFiles()
    {
        var root = ServerFolder("Docs/a.txt", "Docs/Sub/b.txt", "Docs/Sub/Deeper/c.txt");
        var locked = Path.Combine(root, "Docs", "Sub", "b.txt");
        // With no permissions the server cannot read b.txt, so the first run stops part way with
        // a.txt already done.
        File.SetUnixFileMode(locked, UnixFileMode.None);
        var data = AppHost.NewDataFolder();
        var export = Path.Combine(data, "Export");
        // The last command starts the download. The first run inserts a file answer for the picker
        // before it; the second run gives none.
        string[] download = [.. Browse, "click \"▸ Docs\"", "wait 3", "click S1502"];
        using (var app = new CloudHost(data))
        {
            app.Run(Connect(root));
            Assert.Contains("#_status \"S0902\"", Until(app, "#_status \"S0902\"", [.. download.SkipLast(1), "file " + export, download[^1]]));
        }
        var folder = Directory.GetDirectories(export).Single();
        Assert.StartsWith("VelriLia - Docs - ", Path.GetFileName(folder));
        // a.txt's write time is kept to show later whether the resume fetched it again.
        var first = File.GetLastWriteTimeUtc(Path.Combine(folder, "a.txt"));
        Assert.False(File.Exists(Path.Combine(folder, "Sub", "b.txt")));

        // A new start takes the same folder up again without asking where, and fetches only what is missing.
        File.SetUnixFileMode(locked, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead);
        using (var app = new CloudHost(data))
            Assert.Contains("#_status \"3 / 3\"", Until(app, "#_status \"3 / 3\"", download));
        // The write time is unchanged, so a.txt was skipped rather than rewritten.
        Assert.Equal(first, File.GetLastWriteTimeUtc(Path.Combine(folder, "a.txt")));
        foreach (var file in new[] { "a.txt", "Sub/b.txt", "Sub/Deeper/c.txt" })
            Assert.Equal(File.ReadAllText(Path.Combine(root, "Docs", file)), File.ReadAllText(Path.Combine(folder, file)));
        Assert.False(File.Exists(Path.Combine(folder, ".velrilia-download.json.new")));
    }

    [Fact]
    public void D8_CacheLimitPrunesClearHistoryEmptiesTheListAndCloudFoldersArePreIndexed()
    {
        var root = ServerFolder("Docs/Sub/kept.txt");
        var data = AppHost.NewDataFolder();
        var cache = Directory.CreateDirectory(Path.Combine(data, "User Name", "app.velrilia.client", "Cache", "document-preview")).FullName;
        for (var i = 1; i <= 3; i++)
        {
            using (var file = File.Create(Path.Combine(cache, new string((char)('0' + i), 64) + ".pdf"))) file.SetLength(100L << 20);
            // Write times rise from file 1 to file 3, so file 3 is the newest.
            File.SetLastWriteTimeUtc(Path.Combine(cache, new string((char)('0' + i), 64) + ".pdf"), new DateTime(2026, 1, i));
        }
        using (var app = new CloudHost(data))
        {
            app.Run(Connect(root));
            var prompt = app.Run("click S0696", "click _groups/S0404", "wait 2", "type _limit 150\\n", "wait 2", "show");
            Assert.Contains("Label \"S1620\"", prompt);
            Assert.Contains("#_status \"S0625\"", app.Run("click S1496", "wait 2", "show"));
            // With 300 MiB cached and a limit of 150, only the newest 100 MiB file is kept; two
            // files, 200 MiB, would exceed the limit.
            Assert.Equal([new string('3', 64) + ".pdf"], Directory.GetFiles(cache).Select(Path.GetFileName));

            // Opening a PDF gives the history an entry to clear.
            app.Run("click S0404", "click S1627", "file " + DocumentFiles.Pdf(data, "kept.pdf", 1), "click S0992", "wait 2");
            Assert.Contains("#_status \"S0537\"", app.Run("click S0696", "click _groups/S0404", "wait 1", "click S1034", "click S1030", "wait 2", "show"));
            var files = app.Run("click S0404", "click S1627", "wait 1", "show");
            Assert.DoesNotContain("DocumentRow", files);
            Assert.Contains("#_empty \"S0972\"", files);
            app.Run("click S0696", "click _groups/S0404", "wait 1", "click S0897", "wait 1", "toggle S1249", "toggle S1251");
        }
        // The next start indexes the cloud's folders, so a file removed from the server afterwards still lists.
        using (var app = new CloudHost(data))
        {
            // The wait lets start-up indexing finish before the file is deleted from the server.
            app.Run("wait 15");
            File.Delete(Path.Combine(root, "Docs", "Sub", "kept.txt"));
            var listed = app.Run([.. Browse, "click \"▸ Docs\"", "wait 3", "click \"▸ Sub\"", "wait 3", "show"]);
            Assert.Contains("Button \"kept.txt\"", listed);
        }
    }

    [Fact]
    public void D2_GoToMailFromARecentMailAttachment()
    {
        // A unique subject keeps this message apart from others on the shared mail server.
        var subject = MailServer.Unique("D2mail");
        var data = AppHost.NewDataFolder();
        MailServer.Send(subject, null, (subject + ".pdf", File.ReadAllBytes(DocumentFiles.Pdf(data, "a.pdf", 1))));
        // Opens the mail and its attachment, reopens the attachment from recent documents, then
        // follows the link back to its mail.
        var output = AppHost.Run(data, [.. MailServer.AddBob, "click " + subject, "wait 4", "click " + subject + ".pdf", "wait 4",
            "click S0404", "wait 2", "click " + subject + ".pdf", "wait 3", "click S0546", "wait 3", "show"]);
        var shown = MailServer.LastShow(output);
        Assert.DoesNotContain("DocumentsPanel", shown);
        // The subject label must appear after the message detail marker, not just in the message
        // list.
        Assert.Contains($"Label \"{subject}\"", shown[shown.IndexOf("MessageDetailView #DesktopMessageDetail", StringComparison.Ordinal)..]);
    }

    [Fact]
    public async Task CloudTransferPause_HoldsWaitersUntilResumedAndCancellingOneWaitKeepsThePause()
    {
        var pause = new CloudTransferPause();
        await pause.WaitAsync(CancellationToken.None);
        pause.Pause();
        // One Resume below undoes both pauses, so pausing sets a flag rather than counting.
        pause.Pause();
        var waiting = pause.WaitAsync(CancellationToken.None);
        using var cancel = new CancellationTokenSource();
        var cancelled = pause.WaitAsync(cancel.Token);
        await Task.Delay(100);
        Assert.False(waiting.IsCompleted);
        cancel.Cancel();
        // Only the cancelled wait throws; the pause and the other waiter both stay in place.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => cancelled);
        Assert.True(pause.IsPaused);
        pause.Resume();
        // Resume releases the remaining waiter; if it did not, the five-second bound would throw a
        // TimeoutException.
        await waiting.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.False(pause.IsPaused);
    }
}
