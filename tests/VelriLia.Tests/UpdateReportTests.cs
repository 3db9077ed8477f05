using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Velopack;
using VelriLia.Services;

namespace VelriLia.Tests;

/// <summary>The update feed serves every running app, so tests that publish into it run alone.</summary>
[CollectionDefinition("update feed", DisableParallelization = true)]
public class UpdateFeedCollection;

/// <summary>U1–U3: updates from the signed feed, error reports in each mode, mail diagnostics and the error log.</summary>
[Collection("update feed")]
public class UpdateReportTests
{
    const string Releases = "/var/lib/velrilia-servers/cloud/releases";
    const string Reports = "/var/lib/velrilia-servers/cloud/reports/error-report.jsonl";
    static string[] Shows(string output) => output.Split("window: ").Skip(1).ToArray();
    static int ReportCount() => File.Exists(Reports) ? File.ReadAllLines(Reports).Length : 0;
    /// <summary>
    /// CallerFilePath fills in this source file's path at compile time, and two levels up from
    /// tests/VelriLia.Tests is the repository root used to find the key files.
    /// </summary>
    static string Repo([System.Runtime.CompilerServices.CallerFilePath] string file = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, "..", ".."));

    /// <summary>Publishes a release package on the feed for the time of the action.</summary>
    static T Published<T>(string id, string version, Func<string, T> action)
    {
        // For example, id "VelriLia" and version "1.0.7" give VelriLia-1.0.7-full.nupkg.
        var path = Path.Combine(Releases, $"{id}-{version}-full.nupkg");
        // The archive holds only a nuspec with id, version and the release notes that U1 later
        // expects on screen. Both usings end before the action runs, so the app reads a finished
        // archive.
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry(id + ".nuspec").Open()))
            writer.Write($"<package><metadata><id>{id}</id><version>{version}</version><releaseNotes>Faster sync</releaseNotes></metadata></package>");
        // finally deletes the package even when the action's assertions throw, so later runs see
        // the feed without it.
        try { return action(path); }
        finally { File.Delete(path); }
    }

    [Fact]
    public void U1_NewerReleaseIsFoundDownloadedAndInstalled()
    {
        var data = AppHost.NewDataFolder();
        // The script goes from the startup prompt to the update check, download and install. After
        // "wait 4" it reopens the update settings to see the installed version.
        var output = Published("VelriLia", "1.0.7", _ => AppHost.Run(data, "wait 2", "show", "click StartupUpdateOpenButton", "wait 2", "show",
            "click S1409", "wait 2", "show", "click S1625", "show", "click S1624", "wait 4",
            "click S0696", "click S0893", "click AppUpdatesButton", "wait 2", "show"));
        var shows = Shows(output);
        Assert.Contains("#StartupUpdateTitle \"S0880\"", shows[0]);
        Assert.Contains("#_status \"UpdateAvailable\"", shows[1]);
        Assert.Contains("#_notes \"Faster sync\"", shows[1]);
        Assert.Contains("#_install \"S1625\"", shows[2]);
        Assert.Contains("Label \"S1626\"", shows[3]);
        // The install step is checked through the Update.exe apply command line written to the
        // run's output.
        Assert.Contains("Update.exe apply --package", output);
        Assert.Contains("\"VelriLia 1.0.7 · Windows\"", shows[4]);
        Assert.Contains("#_status \"UpdateNone\"", shows[4]);
    }

    [Fact]
    public void U1U2U3_ForeignPackageIsRefusedReportedOnAskAndTheLogCleared()
    {
        var data = AppHost.NewDataFolder();
        var before = ReportCount();
        // The package id "Other" is the one to be refused. A single run covers the report banner,
        // the settings check, sending logs from Help, and clearing the error log.
        var output = Published("Other", "1.0.8", _ => AppHost.Run(data, "wait 2", "show", "click _send", "wait 2", "show",
            "click S0696", "click S0893", "click AppUpdatesButton", "wait 2", "show", "click S0664", "click _settingsBack",
            "click S0878", "toggle S1214S1224", "click S0664", "click S1224", "click _logs", "click S1010", "wait 2", "show",
            "click S0696", "click S1027", "click MailDiagnosticsDisclosureIcon", "click ErrorLogDisclosureIcon", "wait 1", "show",
            "click S1572", "click S1030", "wait 1", "show"));
        var shows = Shows(output);
        Assert.Contains("#ErrorBanner", shows[0]);
        Assert.Contains("#_title \"S1043\"", shows[0]);
        Assert.DoesNotContain("#ErrorBanner", shows[1]);
        // Sending from the banner adds exactly one report, and its last line carries the update
        // stage.
        Assert.Equal(before + 1, ReportCount());
        Assert.Contains("\"stage\":\"update\"", File.ReadAllLines(Reports)[^1]);
        Assert.Contains("#_status \"S0086\"", shows[2]);
        Assert.DoesNotContain("S1409", shows[2]);
        Assert.Contains("#_status \"HelpLogsSent\"", shows[3]);
        // The logs sent from Help reach support with the report's id.
        var id = JsonDocument.Parse(File.ReadAllLines(Reports)[^1]).RootElement.GetProperty("id").GetString();
        Assert.Contains("support-log to=support id=" + id, File.ReadAllText("/var/log/velrilia-servers/cloud-outbox.log"));
        Assert.Contains("#ErrorLogPathLabel \"S0100\"", shows[4]);
        Assert.Contains("#MailDiagnosticsLabel \"S0630\\nS1029\"", shows[4]);
        // After S1572 and S1030 the path label shows another key and the log file is empty.
        Assert.Contains("#ErrorLogPathLabel \"S0098\"", shows[5]);
        Assert.Equal("", AppHost.ErrorLog(data));
    }

    /// <summary>
    /// The first row expects no new report, the second row expects one.
    /// </summary>
    [Theory]
    [InlineData("S0833", 0)]
    [InlineData("S1024", 1)]
    public void U2_OffSendsNothingAutomaticSendsWithoutAsking(string mode, int sent)
    {
        var data = AppHost.NewDataFolder();
        // A first run only stores the chosen mode in the data folder, and the second run with the
        // same folder starts in that mode.
        AppHost.Run(data, "click S0696", "click S1027", "click ErrorReportingValueAnchor", "click " + mode);
        var before = ReportCount();
        var show = Published("Other", "1.0.8", _ => AppHost.Run(data, "wait 3", "show"));
        Assert.DoesNotContain("#ErrorBanner", show);
        Assert.Equal(before + sent, ReportCount());
    }

    [Fact]
    public void U2_TheCrashReportOfTheLastLaunchIsOfferedAndSent()
    {
        var data = AppHost.NewDataFolder();
        // A diagnostic-fatal.json in the app's data folder stands for a crash of the previous
        // launch. Its fields follow ErrorReport's constructor order.
        var folder = Directory.CreateDirectory(Path.Combine(data, "User Name", "app.velrilia.client", "Data")).FullName;
        var id = Guid.NewGuid().ToString("N");
        File.WriteAllText(Path.Combine(folder, "diagnostic-fatal.json"), JsonSerializer.Serialize(
            new ErrorReport(id, DateTime.UtcNow.ToString("O"), "APP-900", "app.unhandled", "1.0.0", "WinUI", "System.InvalidOperationException", "", null, null)));
        var before = ReportCount();
        var show = AppHost.Run(data, "wait 3", "show", "click _send", "wait 2");
        Assert.Contains("#ErrorBanner", show);
        Assert.Equal(before + 1, ReportCount());
        // The sent report keeps the id written into the crash file.
        Assert.Contains("\"id\":\"" + id + "\"", File.ReadAllLines(Reports)[^1]);
    }

    [Fact]
    public void FeedSignatureExpiryFileNamesAndPackageHashAreChecked()
    {
        var publicKey = File.ReadAllText(Path.Combine(Repo(), "001_VelriLia", "src", "Resources", "Raw", "windows-update-key.pem"));
        using var key = ECDsa.Create();
        key.ImportFromPem(File.ReadAllText(Path.Combine(Repo(), "stubs", "servers", "CloudStandIn", "update-signing-key.pem")));
        var now = DateTimeOffset.UtcNow;
        // The payload is signed with ECDSA over SHA-256 in DER form. With tamper set, "[]" becomes
        // "[ ]" after signing, so the JSON stays valid but no longer matches the signature.
        string Envelope(long issued, long expires, bool tamper = false)
        {
            var payload = JsonSerializer.SerializeToUtf8Bytes(new { feed = "{\"Assets\":[]}", issued, expires });
            var signature = key.SignData(payload, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
            if (tamper) payload = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(payload).Replace("[]", "[ ]"));
            return JsonSerializer.Serialize(new { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signature) });
        }
        var n = now.ToUnixTimeSeconds();
        // Issued now and expiring in 60 seconds, the envelope verifies and returns the inner feed
        // string.
        Assert.Equal("{\"Assets\":[]}", UpdateCatalogVerifier.Verify(Envelope(n, n + 60), publicKey, now).Feed);
        // The tampered payload fails with message S0086, the same key the screen shows for a
        // refused package.
        Assert.Equal("S0086", Assert.Throws<InvalidDataException>(() => UpdateCatalogVerifier.Verify(Envelope(n, n + 60, true), publicKey, now)).Message);
        // Issued 120 seconds ago and expired 60 seconds ago, the envelope is refused.
        Assert.Throws<InvalidDataException>(() => UpdateCatalogVerifier.Verify(Envelope(n - 120, n - 60), publicKey, now));
        // A name containing "../" is refused even with a well-formed 64-character hash.
        Assert.Throws<InvalidDataException>(() => UpdateCatalogVerifier.ValidateFile("../VelriLia.nupkg", new string('a', 64)));
        Published("VelriLia", "1.0.9", path =>
        {
            var bytes = File.ReadAllBytes(path);
            VelopackAsset Asset(string sha, long size) => new() { PackageId = "VelriLia", Version = SemanticVersion.Parse("1.0.9"), FileName = Path.GetFileName(path), Size = size, SHA256 = sha };
            // The hash is the hex SHA-256 of the real bytes, and the size is their exact length,
            // so the download passes and copies the package unchanged.
            var asset = Asset(Convert.ToHexString(SHA256.HashData(bytes)), bytes.Length);
            var local = Path.Combine(AppHost.NewDataFolder(), "package.nupkg");
            var source = new SignedUpdateSource();
            source.DownloadReleaseEntry(null!, asset, local, _ => { }).GetAwaiter().GetResult();
            Assert.Equal(bytes, File.ReadAllBytes(local));
            // A hash that does not match the bytes fails with CryptographicException S0090.
            Assert.Equal("S0090", Assert.Throws<CryptographicException>(() => source.DownloadReleaseEntry(null!, Asset(new string('0', 64), bytes.Length), local, _ => { }).GetAwaiter().GetResult()).Message);
            // The right hash with a size one byte short still fails, with S0092, so the size check
            // stands apart from the hash check.
            Assert.Equal("S0092", Assert.Throws<InvalidDataException>(() => source.DownloadReleaseEntry(null!, Asset(asset.SHA256, bytes.Length - 1), local, _ => { }).GetAwaiter().GetResult()).Message);
            // The value is returned only to fill Published's generic result.
            return 0;
        });
    }
}

/// <summary>U4: performance measurements over one 60-second window, sent and shared.</summary>
public class PerformanceTests
{
    [Fact]
    public void U4_MeasurementsAreRecordedSentAndShared()
    {
        var data = AppHost.NewDataFolder();
        // Measuring starts, the script moves through several sections, and "wait 62" outlasts the
        // 60-second window before the results are opened and shared.
        var output = AppHost.Run(data, "click S0696", "click S0925", "click PerformanceValueAnchor", "click S1456",
            "click S0333", "click S1233", "click S0564", "click S0333", "wait 62",
            "click S0696", "click S0925", "click PerformanceResultsButton", "wait 1", "show", "click S1492");
        Assert.Contains("#_summary \"S1230S1489\"", output);
        Assert.Contains("share file: ", output);
        // Only the first line of the local performance.jsonl is read. Each timing's operation is
        // stored as an int and cast back to PerformanceOperation.
        var report = JsonDocument.Parse(File.ReadLines(Path.Combine(data, "User Name", "app.velrilia.client", "Data", "performance.jsonl")).First()).RootElement;
        var operations = report.GetProperty("timings").EnumerateArray().Select(t => (PerformanceOperation)t.GetProperty("operation").GetInt32()).ToList();
        Assert.Contains(PerformanceOperation.HomeRefresh, operations);
        // The report's id showing up in the cloud's performance file shows it was sent.
        Assert.Contains(report.GetProperty("id").GetString()!, File.ReadAllText("/var/lib/velrilia-servers/cloud/reports/performance.jsonl"));
    }
}
