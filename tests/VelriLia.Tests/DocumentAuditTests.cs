/*
 * Drives the app through scripted UI commands and checks the status and label lines it prints,
 * plus one direct call into the folder exporter. Each test first prepares the disk: a history file
 * whose temporary path is blocked, oversized preview cache files, folders in the SFTP server's
 * file tree opened to every user, or a loopback listener that never replies. The two UI tests read
 * their results from the text after each show. The third test checks the counts the exporter
 * returns and its diagnostic log. All three share _root, and Dispose removes it together with its
 * "-away" twin.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using VelriLia.Models;
using VelriLia.Services;
using VelriLia.WindowsHost;

namespace VelriLia.Tests;

/// <summary>Document error paths that no job test takes: a silent S3 endpoint (D4), upload listings (D6), folder download (D7), refused cache changes (D8).</summary>
public class DocumentAuditTests : IDisposable
{
    /// <summary>
    /// The first eight hex digits of a fresh GUID keep each test's folder distinct inside the
    /// shared server file tree.
    /// </summary>
    private readonly string _root = Path.Combine("/var/lib/velrilia-servers/files", "audit-" + Guid.NewGuid().ToString("N")[..8]);

    /// <summary>
    /// The second test moves _root to the "-away" name and back, so a failure in between can leave
    /// either folder behind; Dispose deletes whichever exists.
    /// </summary>
    public void Dispose() { foreach (var folder in new[] { _root, _root + "-away" }) if (Directory.Exists(folder)) Directory.Delete(folder, true); }

    /// <summary>
    /// Splitting on the marker puts whatever was printed before the first window at index 0, so
    /// index n is the text of the n-th show; for "a window: X window: Y", index 1 is "X ".
    /// </summary>
    private static string Window(string output, int index) => output.Split("window: ")[index];

    [Fact]
    public void D4_D6_D8_SilentServerNoUploadTargetAndRefusedCacheChanges()
    {
        // An S3 endpoint that takes the connection and never answers.
        using var silent = new TcpListener(IPAddress.Loopback, 0);
        // Started but never accepting: the OS still completes incoming connections into the
        // backlog, so the client connects and then waits for a reply that never comes.
        silent.Start();
        var data = AppHost.NewDataFolder();
        var app = Path.Combine(data, "User Name", "app.velrilia.client");
        // A history that cannot be rewritten: clearing it fails.
        Directory.CreateDirectory(Path.Combine(app, "Data", "recent-documents.json.tmp"));
        // One entry gives the history something to clear; its Hash has 64 characters, the same
        // shape as the cache file names below.
        File.WriteAllText(Path.Combine(app, "Data", "recent-documents.json"), $$"""[{"Id":"1","Name":"local.pdf","Hash":"{{new string('1', 64)}}","Bytes":10,"OpenedUtc":"2026-01-01T10:00:00Z"}]""");
        var cache = Directory.CreateDirectory(Path.Combine(app, "Cache", "document-preview")).FullName;
        // Files 3, 4 and 5 are 100L << 20 = 104,857,600 bytes each, 300 MiB together; SetLength
        // gives them that size without writing any data.
        for (var i = 3; i <= 5; i++)
            using (var file = File.Create(Path.Combine(cache, new string((char)('0' + i), 64) + ".pdf"))) file.SetLength(100L << 20);

        // The six shows become windows 1 to 6 in the asserts below; the final wait 50 gives the
        // connect to the silent listener time to reach the app's timeout.
        var output = AppHost.Run(data, "click S0696", "click _groups/S0404", "wait 2", "type _limit 100\\n", "show", "type _limit 150\\n", "wait 2", "show", "click S0994", "wait 2", "show",
            "click S1034", "click S1030", "wait 2", "show", "click S0404", "click S1627", "click S1419", "wait 2", "show", "click S0463", "wait 1",
            "click S0896", "click S1176", "click S0391", "click S3", $"type _host https://s3.example:{((IPEndPoint)silent.LocalEndpoint).Port}", "type _bucket b",
            "type _remoteLogin k", "type _remoteSecret s", "click _connect", "wait 50", "show");
        Assert.Contains("#_status \"S1614\"", Window(output, 1));
        Assert.Contains("Label \"S1620\"", Window(output, 2));
        Assert.Contains("#_status \"S0623\"", Window(output, 3));
        Assert.DoesNotContain("#_limit \"150\"", Window(output, 3));
        // All three cache files remain, so the refused limit deleted nothing.
        Assert.Equal(3, Directory.GetFiles(cache).Length);
        Assert.Contains("#_status \"S0738\"", Window(output, 4));
        Assert.Contains("#_status \"S1166\"", Window(output, 5));
        Assert.Contains("#_status \"RemoteTimeout\"", Window(output, 6));
    }

    [Fact]
    public void D5_D6_D7_UploadListingFailsOrIsCancelledFolderDownloadPickerPauseTreeAndOversizedCloudFile()
    {
        foreach (var file in new[] { "Docs/a.txt", "Docs/Sub/b.txt" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(_root, file))!);
            File.WriteAllText(Path.Combine(_root, file), file);
        }
        // The spread builds Deep followed by 130 nested d folders; the download of that tree is
        // expected to end in CloudExportInvalidTree.
        Directory.CreateDirectory(Path.Combine([_root, "Deep", .. Enumerable.Repeat("d", 130)]));
        // One byte over OfficeLimit, sized with SetLength, so the preview refusal can be checked
        // without writing the data.
        using (var big = File.Create(Path.Combine(_root, "big.docx"))) big.SetLength(DocumentPreviewPolicy.OfficeLimit + 1);
        foreach (var folder in Directory.GetDirectories(_root, "*", SearchOption.AllDirectories).Append(_root))
            File.SetUnixFileMode(folder, (UnixFileMode)0b111_111_111);
        var data = AppHost.NewDataFolder();
        // Runs the commands plus a show, then polls with wait 2 and show up to 60 more times,
        // about two minutes. It returns the last output even when the text never appeared, so the
        // caller's assert reports the failure.
        string Until(CloudHost session, string text, params string[] commands)
        {
            var shown = session.Run([.. commands, "show"]);
            for (var i = 0; i < 60 && !shown.Contains(text); i++) shown = session.Run("wait 2", "show");
            return shown;
        }
        using var app = new CloudHost(data);
        app.Run("click S0404", "click S0896", "click S1176", "click S0391", "click SFTP", "type _host files.example", "type _port 2222",
            "type _remoteLogin velrilia", "type _remoteSecret velrilia-pass", "type _rootPath " + _root, "click _connect", "wait 4", "click RemoteTrust", "wait 4");

        // D6: the cloud's folder is gone when an upload lists it.
        Directory.Move(_root, _root + "-away");
        // Until polls here because the failed listing only arrives after a server round trip.
        Assert.Contains("#_status \"S0786\"", Until(app, "#_status \"S0786\"", "click S0404", "click S1627", "file " + DocumentFiles.Pdf(data, "up.pdf", 1),
            "click S0992", "wait 2", "click S0404", "click S1627", "click S1419", "wait 2", "click \"SFTP · files.example\""));
        // A listing that never comes back is cancelled.
        using var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        var secrets = Directory.GetFiles(data, "securestorage.json", SearchOption.AllDirectories).Single();
        var stored = JsonNode.Parse(File.ReadAllText(secrets))!;
        // The accounts entry holds a JSON string that itself contains the array, so it is parsed
        // twice and written back as a string.
        var accounts = JsonNode.Parse((string)stored["documents.cloud-accounts.v1"]!)!.AsArray();
        accounts.Add(JsonSerializer.SerializeToNode(new DocumentCloudAccount("silent", "s3", "silent", "k", "s",
            new DocumentRemoteConnection($"https://s3.example:{((IPEndPoint)silent.LocalEndpoint).Port}", Bucket: "b"))));
        stored["documents.cloud-accounts.v1"] = accounts.ToJsonString();
        File.WriteAllText(secrets, stored.ToJsonString());
        // Opening the silent S3 account starts a listing that never returns; the following click
        // must leave the S0453 status.
        Assert.Contains("#_status \"S0453\"", app.Run("click S1788", "wait 2", "click \"S3 · silent\"", "wait 1", "click S0994", "wait 1", "show"));
        app.Run("click S0463", "wait 1");
        Directory.Move(_root + "-away", _root);
        app.Run("click S0404", "click S0896", "wait 2", "click \"SFTP · files.example\"", "wait 3", "click \"▸ Docs\"", "wait 3");

        // D7: no folder chosen, so nothing starts and nothing is remembered.
        string Status(string shown) => System.Text.RegularExpressions.Regex.Match(shown, "#_status.*").Value;
        // No file command is queued, so the picker gets no answer and the status must stay as it
        // was.
        Assert.Equal(Status(app.Run("show")), Status(app.Run("click _download", "wait 1", "show")));
        Assert.Empty(Directory.GetFiles(data, "cloud_download_job.json", SearchOption.AllDirectories));

        // The button pauses the running download and resumes it.
        var export = Path.Combine(data, "Export");
        // The first click starts the download into the path handed to the picker, and the second
        // click comes before anything finishes.
        var paused = app.Run("file " + export, "click _download", "click _download", "wait 3", "show");
        Assert.DoesNotContain("#_status \"2 / 2\"", paused);
        Assert.Empty(Directory.GetFiles(export, "*.txt", SearchOption.AllDirectories));
        // A third click resumes, and Until polls until both files are reported done.
        Assert.Contains("#_status \"2 / 2\"", Until(app, "#_status \"2 / 2\"", "click _download"));

        Assert.Contains("#_status \"CloudExportInvalidTree\"", Until(app, "#_status \"CloudExportInvalidTree\"",
            "click S1788", "wait 3", "click \"▸ Deep\"", "wait 3", "file " + Path.Combine(data, "Deep"), "click _download"));

        // D5: a file over the preview limit is refused before any download.
        Assert.Contains("Label \"S1641\"", app.Run("click S1788", "wait 3", "click big.docx", "wait 1", "show"));
        Assert.Empty(Directory.GetFiles(data, "*.docx", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task D7_AFileLargerThanScannedFailsAndIsRecorded()
    {
        Essentials.Install(new UiLoop(), new HostFolders(AppHost.NewDataFolder()), _ => { }, () => null);
        Directory.CreateDirectory(_root);
        // "grew after the scan" is 19 bytes, but the plan below records this file at 4, so the
        // exporter meets a size that differs from the scan.
        File.WriteAllText(Path.Combine(_root, "a.txt"), "grew after the scan");
        // The second space-separated field of an OpenSSH public key line is its base64 key blob.
        var key = File.ReadAllText("/var/lib/velrilia-servers/ssh/host_ed25519.pub").Split(' ')[1];
        var account = new DocumentCloudAccount("audit", "sftp", "files", "velrilia", "velrilia-pass",
            new DocumentRemoteConnection("files.example", 2222, _root, HostKey: "SHA256:" + Convert.ToBase64String(SHA256.HashData(Convert.FromBase64String(key))).TrimEnd('=')));
        var plan = new CloudExportPlan { Account = account, RootPath = "/", ExportName = "changed", Files = [new("/a.txt", [], "a.txt", 4, "")], Directories = [] };
        var local = Directory.CreateDirectory(Path.Combine(AppHost.NewDataFolder(), "out")).FullName;
        var session = await CloudDownloadDiagnostics.StartAsync("sftp", "folder", default);
        // The single changed file produces the tuple (0, 0, 1), and no copy appears under the
        // export name.
        Assert.Equal((0, 0, 1), await CloudFolderExporter.ExportAsync(plan, (await LocalFolderExport.OpenAsync("path:" + local, "out"))!, null, default, session));
        Assert.False(File.Exists(Path.Combine(local, "changed", "a.txt")));
        Assert.Contains("\"code\":\"CLOUD-EXPORT-CHANGED\"", File.ReadAllText(CloudDownloadDiagnostics.LogPath));
    }
}
