/*
 * Each test runs a cloud-account job against the cloud server. Some tests use a CloudHost, which
 * types commands one at a time so the test can read e-mailed codes, device codes or browser links
 * before it goes on. Others use one AppHost.Run script and check the "window: " dumps it printed.
 * Every account gets a new address from CloudHost.NewEmail, so runs never meet accounts left on
 * the server by earlier runs. Register signs up with the password "secret123", and later sign-ins
 * in the same test type that password.
 */
using System.Text.RegularExpressions;
using VelriLia.Services;

namespace VelriLia.Tests;

/// <summary>Cloud account jobs K1..K10 against the cloud stand-in, each with its own fresh e-mail address.</summary>
public class CloudAccountTests
{
    /// <summary>
    /// Tests append the address and a closing quote to this, so it matches only the identity label
    /// holding exactly that account.
    /// </summary>
    const string SignedIn = "#_identity \"";

    [Fact]
    public void K1_RegisterWithEmailCodeShowsTheSignedInAccount()
    {
        var email = CloudHost.NewEmail("k1");
        // Disposing the host quits the app even when an assertion fails before the explicit Quit.
        using var app = new CloudHost(AppHost.NewDataFolder());
        var page = app.Register(email).Show();
        Assert.Contains(SignedIn + email + "\"", page);
        Assert.Contains("#_syncStatus", page);
        app.Quit();
        // The error log is read only after Quit, once the process has ended.
        Assert.Equal("", AppHost.ErrorLog(app.Data));
    }

    [Fact]
    public void K1_K6_RegisteringASecondAccountWithTheCodeRestartsOnItsProfile()
    {
        string first = CloudHost.NewEmail("k1a"), second = CloudHost.NewEmail("k1b");
        using var app = new CloudHost(AppHost.NewDataFolder());
        // Code waits for the newest register code sent to the second address that no earlier call
        // has used, and types it into "_code".
        app.Register(first).Do("click S0322", "click S0321", "type _email " + second, "type _password secret123", "type _confirm secret123", "click _submit")
            .Code(second, "register", "_code").Do("click S1188");
        Assert.Contains("Label \"S0350\"", app.Await("S0350"));
        app.Do("click S1310");
        app.Quit();
        // A new scripted run on the same data folder shows which account the app loads after the
        // restart.
        Assert.Contains(SignedIn + second + "\"", AppHost.Run(app.Data, "click S0696", "click S0124", "show"));
        Assert.Equal("", AppHost.ErrorLog(app.Data));
    }

    [Fact]
    public void SignInAndRecoveryErrorsShowTheirMessages()
    {
        var data = AppHost.NewDataFolder();
        // This script holds three "show" commands, giving shows[0] for a failed sign-in, shows[1]
        // for a mismatched confirmation, and shows[2] for recovery with a three-letter password.
        var output = AppHost.Run(data, "click S0696", "click S0124", "type _email " + CloudHost.NewEmail("k1x"), "type _password wrongpass",
            "click _submit", "wait 1", "show _status",
            "click _mode", "type _password secret123", "type _confirm secret124", "click _submit", "toggle _consent", "click _submit", "show _status",
            "click _loginTab", "click S0433", "type S0892 abc", "type S1131 abc", "click S1310", "show");
        var shows = output.Split("window: ").Skip(1).ToArray();
        Assert.Contains("#_status \"S0032\"", shows[0]);          // unknown address or wrong password: the server's 401
        // This check searches the whole output, not one dump.
        Assert.Contains("disabled", output);                       // register without consent cannot be submitted
        Assert.Contains("#_status \"S1066\"", shows[1]);          // passwords differ
        Assert.Contains("Label \"S1292\"", shows[2]);              // recovery with a short password asks for no code
        Assert.DoesNotContain("EmailCodePage", shows[2]);
    }

    [Fact]
    public void K2_YandexSignInAndLinkingYandexAndVkToAPasswordAccount()
    {
        var viaYandex = CloudHost.NewEmail("k2y");
        using (var app = new CloudHost(AppHost.NewDataFolder()))
        {
            app.Do("click S0696", "click S0124", "click S1695", "click S1468");
            // Browse returns the digits the provider page showed, and they are typed into the
            // app's entry.
            app.Do("type Entry " + Browse(app, "oauth.yandex.ru", viaYandex, 0), "click S1310");
            Assert.Contains(SignedIn + viaYandex + "\"", app.Await("#_yandexStatus \"S1174\""));
            app.Quit();
        }
        var email = CloudHost.NewEmail("k2");
        using var account = new CloudHost(AppHost.NewDataFolder());
        account.Register(email).Do("click _linkYandex", "click S0994");             // cancelling the password step aborts
        account.Await("#_yandexStatus \"S0723\"");
        // Recording the output length makes Browse look only at links printed after this point,
        // not at the link from the earlier flow.
        var from = account.Output.Length;
        account.Do("click _linkYandex", "type _password secret123", "click _submit", "click S1468");
        account.Do("type Entry " + Browse(account, "oauth.yandex.ru", CloudHost.NewEmail("k2y"), from), "click S1310");
        account.Await("#_yandexStatus \"S1174\"");
        account.Do("click _linkYandex", "type _unlinkPassword wrongpass", "click S1191", "click S0961");
        account.Await("#_status \"S1290\"");
        account.Do("type _unlinkPassword secret123", "click S1191", "click S0961");
        account.Await("#_yandexStatus \"S0723\"");
        from = account.Output.Length;
        account.Do("click _linkVk", "type _password secret123", "click _submit", "click \"Продолжить через VK ID\"");
        // The VK code is not typed. The test only waits for the VK link button to show "S0961".
        Browse(account, "id.vk.ru", CloudHost.NewEmail("k2v"), from);
        account.Await("#_linkVk \"S0961\"");
        account.Quit();
    }

    /// <summary>Opens the link the app gave the browser as the provider's user and answers the code the page shows.</summary>
    static string Browse(CloudHost app, string host, string user, int from)
    {
        // The capture runs to the first whitespace after the host. The address is escaped and
        // appended as login_hint, so the provider page signs in that user.
        var url = app.Until($@"browser: (https://{Regex.Escape(host)}/\S+)", from) + "&login_hint=" + Uri.EscapeDataString(user);
        using var browser = new HttpClient();
        // .Result blocks until the page arrives. When the page has no "id=result>" digits,
        // Groups[1].Value is an empty string.
        return Regex.Match(browser.GetStringAsync(url).Result, @"id=result>(\d+)<").Groups[1].Value;
    }

    [Fact]
    public void K3_NewDeviceSignsInWhenTheSignedInDeviceAllowsItsCode()
    {
        var email = CloudHost.NewEmail("k3");
        using var approver = new CloudHost(AppHost.NewDataFolder());
        // The approver opens its request list and waits until it is empty, so the device's request
        // is the only one it will find.
        approver.Register(email).Do("click DeviceApproveTitle", "wait 1");
        approver.Await("DeviceNoRequests");
        using var device = new CloudHost(AppHost.NewDataFolder());
        device.Do("click S0696", "click S0124", "type _email " + email, "click DeviceLoginTitle");
        // The pattern captures two groups of five characters from A–Z and 2–9, separated by a
        // space, and Until returns that text to type on the approver.
        var shown = device.Until("#_code \"([A-Z2-9]{5} [A-Z2-9]{5})\"");
        device.Await("#_qr");
        approver.Do("type Entry " + shown, "click DeviceFind", "wait 1", "click DeviceAllow", "wait 1");
        approver.Await("DeviceNoRequests");
        // The device only picks up the approval after some time passes, so it waits before the
        // page is checked.
        device.Do("wait 7");
        device.Await(SignedIn + email + "\"");
        device.Quit();
        approver.Quit();
    }

    [Fact]
    public void K4_ResetPasswordThenSignInWithTheNewOne()
    {
        var email = CloudHost.NewEmail("k4");
        using var app = new CloudHost(AppHost.NewDataFolder());
        // After registering, the test signs out and opens password recovery with a new password.
        // It types the reset code e-mailed to the address, which closes recovery.
        app.Register(email).Do("click S0322", "click S0321", "wait 1", "click _loginTab", "click S0433", "type S0892 newsecret1", "type S1131 newsecret1", "click S1310")
            .Code(email, "reset", "_code").Do("click S1188", "wait 1");
        app.Await("#_submit");                                          // the recovery page closed
        app.Do("type _password newsecret1", "click _submit", "wait 1");
        app.Await(SignedIn + email + "\"");
        app.Quit();
    }

    [Fact]
    public void K5_CalendarEntryOfOneDeviceReachesTheOtherOnSync()
    {
        var email = CloudHost.NewEmail("k5");
        // Day 15 exists in every month, so the entry falls inside the month the calendar opens on.
        // Device b then selects day 15.
        var day = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 15);
        // Both devices enable sync with the same steps. Device a also turns on calendar sync
        // before it adds the entry.
        string[] syncOn = ["click S0696", "click S0605", "wait 1", "toggle PrivacySync", "click PrivacyEnableConfirm", "wait 1"];
        using (var a = new CloudHost(AppHost.NewDataFolder()))
        {
            a.Register(email).Do("click S0664").Do(syncOn).Do("toggle PrivacyCalendar", "click PrivacyEnableConfirm", "wait 1", "back",
                "click S0564", "click +", "type CalendarEntryTitleEntry K5", "type CalendarEntryDatePicker " + day.ToString("yyyy-MM-dd"),
                "click CalendarSaveButton", "wait 1", "click S0696", "click S0124", "click S1402", "wait 2");
            a.Await("#_syncStatus \"S1400\"");
            a.Quit();
        }
        using var b = new CloudHost(AppHost.NewDataFolder());
        // Device b signs in with the password device a registered with. It syncs and then opens
        // the page whose sync label is awaited.
        b.Do("click S0696", "click S0124", "type _email " + email, "type _password secret123", "click _submit", "wait 1", "click S0664")
            .Do(syncOn).Do("back", "click S0696", "click S0124", "click S1402", "wait 2", "click S0664", "click S0696", "click S0893");
        b.Await("#CloudSyncStatusLabel \"S1400\"");
        b.Do("click S0564", "click 15");
        // The label starts with the count and a space. Only the prefix "1 " is checked, so exactly
        // one entry on day 15 is expected.
        b.Await("#CalendarEntryCountLabel \"1 ");
        b.Quit();
    }

    [Fact]
    public void K6_SwitchProfileRestartsOnItAndSignOutHidesTheButtons()
    {
        string first = CloudHost.NewEmail("k6a"), second = CloudHost.NewEmail("k6b");
        foreach (var email in new[] { first, second })
            using (var setup = new CloudHost(AppHost.NewDataFolder())) { setup.Register(email); setup.Quit(); }
        var data = AppHost.NewDataFolder();
        // The three dumps are the profile list after the second sign-in (shows[0]), the account
        // page after switching back and signing in (shows[1]), and the page after the last two
        // clicks (shows[2]).
        var output = AppHost.Run(data, "click S0696", "click S0124", "type _email " + first, "type _password secret123", "click _submit", "wait 1",
            "click S0322", "click S0321", "wait 1", "type _email " + second, "type _password secret123", "click _submit", "wait 1",
            "click S1310", "wait 3", "click S0696", "click S0124", "wait 1", "click S1079", "show", "click " + first, "click S1078", "wait 3",
            "click S0696", "click S0124", "click S0249", "wait 1", "type _password secret123", "click _submit", "wait 1", "click S0664",
            "back", "click S0696", "click S0893", "wait 1", "show", "click S0321", "click S0321", "wait 1", "show");
        var shows = output.Split("window: ").Skip(1).ToArray();
        Assert.Contains(second + "S0005", shows[0]);              // the second account got its own profile, the active one
        Assert.Contains("#CloudLogoutButton", shows[1]);          // after the switch the first profile's account signs in again
        Assert.DoesNotContain("#CloudLogoutButton", shows[2]);
        Assert.DoesNotContain("#CloudDeleteButton", shows[2]);
    }

    [Fact]
    public void K7_MergeShowsThePreviewAndCombinesTheAccounts()
    {
        string mine = CloudHost.NewEmail("k7a"), other = CloudHost.NewEmail("k7b");
        using (var setup = new CloudHost(AppHost.NewDataFolder())) { setup.Register(other); setup.Quit(); }
        using var app = new CloudHost(AppHost.NewDataFolder());
        app.Register(mine).Do("click S0664", "click S0696", "click S0605", "wait 1", "toggle PrivacySync", "click PrivacyEnableConfirm", "wait 1",
            "back", "click S0696", "click S0124", "wait 1", "click S0929", "type S1236 " + mine, "click S1014");
        app.Await("#_status \"S1616\"");       // the same address
        app.Do("type " + mine + " " + other, "click S1014", "wait 1", "click S1014");
        app.Await("#_status \"S1132\"");       // again within a minute
        // A merge code is e-mailed to each address, and each is typed into its own target.
        app.Code(mine, "merge", "S0591").Code(other, "merge", "S0590").Do("click S1231", "wait 2");
        app.Await("Label \"S1190\"");
        app.Do("click S0928", "wait 2");
        app.Await("#_status \"S0134S1400\"");
        app.Quit();
    }

    [Fact]
    public void K8_DeleteTheWholeAccountAfterTheChecks()
    {
        var email = CloudHost.NewEmail("k8");
        using var app = new CloudHost(AppHost.NewDataFolder());
        // Each later step corrects one field and retries, so every await checks the next status
        // message in turn.
        app.Register(email).Do("click S1577", "pick Picker S0077", "click S1313");
        app.Await("#status \"S0207\"");
        app.Do("type S1068 wrongpass", "type S0188 s1556", "click S1313");
        app.Await("#status \"S0377\"");
        app.Do("type s1556 S1556", "click S1313", "click S1192", "wait 1");
        app.Await("#status \"S0839\"");
        app.Do("type S1068 secret123", "click S1313", "click S1192", "wait 1");
        app.Await("Label \"S0486\"");
        app.Do("click S1226", "wait 1");
        app.Await("#_submit");
        app.Quit();
    }

    [Fact]
    public void K9_SubscriptionCountersClampAndNothingCanBePaid()
    {
        // Each counter is typed and then checked after a "show": 30 and 2 with the switch on
        // (shows[0]), then 305 and 0 (shows[1]). Finally 27 is typed.
        var output = AppHost.Run(AppHost.NewDataFolder(), "click S0696", "click SubscriptionTitle",
            "type SubscriptionPaidRequests 30\\n", "type SubscriptionExtraStorage 2\\n", "toggle SubscriptionAntivirus", "show",
            "type SubscriptionPaidRequests 305\\n", "type SubscriptionExtraStorage 0\\n", "show", "type SubscriptionPaidRequests 27\\n");
        var shows = output.Split("window: ").Skip(1).ToArray();
        Assert.Contains("Switch \"SubscriptionAntivirus\" [on]", shows[0]);
        Assert.Contains("Button \"SubscriptionUnavailable\" [disabled]", shows[0]);
        Assert.Single(Regex.Matches(shows[0], "Button \"−\" \\[disabled\\]"));   // minus is disabled at 0 only
        // 305 is held at 300, and at that limit the plus button is disabled.
        Assert.Contains("Entry \"300\"", shows[1]);
        Assert.Contains("Button \"+\" [disabled]", shows[1]);
        Assert.Equal(2, Regex.Matches(shows[1], "Button \"−\" \\[disabled\\]").Count);
        // The typed 27 is expected to end up as "20" in the entry.
        Assert.Contains("typed into Entry \"20\"", output);
    }

    [Fact]
    public void DeviceCodesAreReadFromTheQrTextOrAsTyped()
    {
        Assert.Equal("ABCDE23456", DeviceLogin.ParseCode("elratra-id:login:ABCDE23456"));
        Assert.Equal("ABCDE23456", DeviceLogin.ParseCode("abcde-23456 "));
        // A code the parser rejects throws InvalidOperationException with the message key
        // "DeviceBadCode".
        Assert.Equal("DeviceBadCode", Assert.Throws<InvalidOperationException>(() => DeviceLogin.ParseCode("ABCDE 23451")).Message);
    }

    [Fact]
    public void K10_DemoMailboxIsReadOnlyAndSavesItsAttachment()
    {
        const string demo = "test@mail.example";
        using var app = new CloudHost(AppHost.NewDataFolder());
        app.Do("click S0696", "click S0124", "type _email " + demo, "type _password demo-pass1", "click _submit", "wait 1");
        // The shared stand-in keeps its accounts: the demo account is registered on the first run only.
        if (app.Until("(#_identity \"test@mail.example\"|#_status \"S0032\")").Contains("S0032")) app.Register(demo, "demo-pass1");
        var saved = Path.Combine(app.Data, "saved-demo.txt");
        app.Do("click S0664", "click S1233", "wait 1");
        var inbox = app.Await("ДЕМО");
        Assert.Equal(3, Regex.Matches(inbox, "Label \"ДЕМО\"").Count);
        // The three flags must appear in this order down the inbox.
        Assert.Matches(new Regex("MailFlagView \"S1232\"[\\s\\S]*MailFlagView \"S1453\"[\\s\\S]*MailFlagView \"S1232\""), inbox);
        app.Do("click \"Демо-почта VelriLia.\"", "wait 1", "click VelriLia-demo.txt");
        app.Await("Label \"VelriLia demo.\"");
        // The "file" command gives the path to save to before the download icon is clicked. Adding
        // to the demo mailbox is then expected to be refused.
        app.Do("click S0463", "file " + saved, "click \"icon Download\"", "wait 1", "back", "click \"icon Add\"");
        app.Await("Label \"DemoReadOnly\"");
        app.Do("click S0463", "click S0696", "click S0893", "click S0321", "click S0321", "wait 1", "click S1233");
        Assert.DoesNotContain("ДЕМО", app.Show());
        app.Quit();
        // The saved attachment must match the demo text byte for byte, as read back from the data
        // folder.
        Assert.Equal(DemoAccountContent.AttachmentText, File.ReadAllText(saved));
        // Only the "APP-900" entry must be absent; other log entries do not fail the test.
        Assert.DoesNotContain("APP-900", AppHost.ErrorLog(app.Data));
    }
}
