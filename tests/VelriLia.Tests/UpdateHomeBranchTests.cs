namespace VelriLia.Tests;

/// <summary>Branches of H1, U1 and U2 that the job tests do not pass through; they run with the update feed tests,
/// whose published packages would show their own error banners.</summary>
[Collection("update feed")]
public class UpdateHomeBranchTests
{
    /// <summary>
    /// Other tests append to this report file too, so tests compare line counts before and after a
    /// run rather than absolute numbers.
    /// </summary>
    const string Reports = "/var/lib/velrilia-servers/cloud/reports/error-report.jsonl";
    static string[] Shows(string output) => output.Split("window: ").Skip(1).ToArray();
    /// <summary>
    /// A missing report file counts as zero reports.
    /// </summary>
    static int ReportCount() => File.Exists(Reports) ? File.ReadAllLines(Reports).Length : 0;

    [Fact]
    public void DamagedMailCacheShowsTheHomeFailureAndItsBannerClosesUnsent()
    {
        var data = AppHost.NewDataFolder();
        var cache = Directory.CreateDirectory(Path.Combine(data, "User Name", "app.velrilia.client", "Data")).FullName;
        // 8192 copies of one filler byte replace the mail cache, so the home screen's widget area
        // has to show its failure state instead of data.
        File.WriteAllBytes(Path.Combine(cache, "velrilia.db3"), Enumerable.Repeat((byte)0x5a, 8192).ToArray());
        var before = ReportCount();
        var shows = Shows(AppHost.Run(data, "wait 2", "click S0333", "wait 2", "show", "click _expand", "show", "click S0469", "wait 1", "show"));
        Assert.Matches("#_widgets\\s+Label \"S1758\"", shows[0]);
        Assert.Contains("#_expand \"S1180\"", shows[0]);
        Assert.Contains("#_expand \"S1423\"", shows[1]);
        Assert.DoesNotContain("#ErrorBanner", shows[2]);
        // Closing the banner without sending must add no line to the report file.
        Assert.Equal(before, ReportCount());
        // The failure is still written to the local error log under the "home.widgets" stage.
        Assert.Contains("\"home.widgets\"", AppHost.ErrorLog(data));
    }

    [Fact]
    public void EmptyPackageOnTheFeedIsRefused()
    {
        var path = "/var/lib/velrilia-servers/cloud/releases/VelriLia-1.0.8-full.nupkg";
        // The zero-length package sits on the feed only for this test; finally removes it even if
        // an assertion fails.
        File.WriteAllBytes(path, []);
        try
        {
            var show = Shows(AppHost.Run(AppHost.NewDataFolder(), "wait 2", "click S0696", "click S0893", "click AppUpdatesButton", "wait 2", "show"))[0];
            Assert.Contains("#_status \"S0086\"", show);
            // The S1409 key, which U1 clicks once a newer release is found, must not appear for a
            // refused package.
            Assert.DoesNotContain("S1409", show);
        }
        finally { File.Delete(path); }
    }
}
