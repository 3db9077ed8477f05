/*
 * Drives the app host through scripted runs to test settings, security and privacy: the PIN lock,
 * privacy switches and cleanup, access history, theme and display format, autostart, memory limit,
 * uninstall, closing to the tray, the digest bot, settings search and the legal pages. Each test
 * sends commands to the host, then cuts the printed output into one chunk per `show` with Shows
 * and checks each chunk by its position. Several tests reuse one data folder across runs, so state
 * saved by one run, such as a PIN, an account or a setting, is what the next run starts with.
 * SignUp creates a cloud account in a data folder before the steps that need one.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace VelriLia.Tests;

/// <summary>Settings, security and privacy (jobs S1..S9) through the host.</summary>
public class SettingsTests
{
    private static readonly string Outbox = "/var/log/velrilia-servers/cloud-outbox.log";
    /// <summary>The Run key's values in Mono's registry under the data folder, which the app and the uninstaller share.</summary>
    private const string RunValues = ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/run/values.xml";
    /// <summary>
    /// Shared prefix that opens the privacy section; the maximum-privacy test drops its first step
    /// with [1..] because that run has already waited.
    /// </summary>
    private static readonly string[] OpenPrivacy = ["wait 2", "click S0696", "click SettingsDirectory/S0605", "wait 1"];

    /// <summary>Registers a cloud account through the account page, typing the e-mail code the server sent.</summary>
    private static string SignUp(string data)
    {
        // "s" plus the first 11 hex digits of a new Guid gives a fresh address on each call, so
        // repeated runs never collide with an existing account.
        var email = $"s{Guid.NewGuid():N}"[..12] + "@example.org";
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "WindowsHost.dll"));
        start.Environment["VELRILIA_DATA"] = data;
        using var host = Process.Start(start)!;
        // Reading starts before any command is written, so the host can keep printing while it
        // runs and the whole output is collected once it exits.
        var output = host.StandardOutput.ReadToEndAsync();
        foreach (var line in new[] { "wait 2", "click S0696", "click SettingsDirectory/S0124", "click _mode", $"type _email {email}",
                     "type _password secret-pass1", "type _confirm secret-pass1", "toggle _consent", "click _submit" })
            host.StandardInput.WriteLine(line);
        string? code = null;
        // Polls the server's outbox at most 60 times, 500 ms apart (about 30 s), stopping as soon
        // as a code is found; the sleep runs after each pass, before the condition is checked
        // again.
        for (var i = 0; i < 60 && code is null; i++, Thread.Sleep(500))
            code = (File.Exists(Outbox) ? File.ReadLines(Outbox) : []).LastOrDefault(l => l.Contains($"to={email} ")) is { } sent ? Regex.Match(sent, @"code (\d{6})").Groups[1].Value : null;
        // The embedded line breaks send the code, the confirm click, a wait and quit as four
        // separate host commands in one write.
        host.StandardInput.WriteLine($"type _code {code}\nclick _confirm\nwait 3\nquit");
        Assert.True(host.WaitForExit(TimeSpan.FromMinutes(2)));
        // The address in quotes in the output shows that the account page reached the signed-in
        // state.
        Assert.Contains($"\"{email}\"", output.Result);
        return email;
    }

    /// <summary>What each `show` printed, up to the next command.</summary>
    private static string[] Shows(string output) => output.Split("window: ").Skip(1).Select(s => s.Split("\n> ")[0]).ToArray();

    [Fact]
    public void S1_PinIsSetThenLocksTheNextStartAndUnlocks()
    {
        var data = AppHost.NewDataFolder();
        // Four `show`s follow four attempts: a five-digit PIN, two PINs that differ, one more
        // attempt after two toggles, and a valid save that waits until S0711 appears.
        var set = Shows(AppHost.Run(data, "wait 2", "click S0696", "click SettingsDirectory/S0149", "toggle S0494",
            "type S0890 12345", "type S1126 12345", "click S1491", "show",
            "type S0890 123456", "type S1126 654321", "click S1491", "show",
            "toggle S0483", "toggle S0151", "type S1126 123456", "click S1491", "show",
            "toggle S0483", "click S1491", "wait 20 S0711", "show"));
        Assert.Contains("Label \"S0187\"", set[0]);
        Assert.Contains("Label \"S0058\"", set[1]);
        Assert.Contains("Label \"S0303\"", set[2]);
        Assert.Contains("Label \"S0711\"", set[3]);
        // The second run uses the same folder, so it must start on the unlock page; a wrong PIN
        // shows S0836, and the saved PIN reaches HomeDashboard.
        var unlock = Shows(AppHost.Run(data, "wait 2", "show", "type S0056 111111", "wait 20 S0836", "show", "type S0056 123456", "wait 20 HomeDashboard", "show"));
        Assert.StartsWith("PinUnlockPage", unlock[0]);
        Assert.Contains("Label \"S0275\"", unlock[0]);
        Assert.Contains("Label \"S0836\"", unlock[1]);
        Assert.Contains("#HomeDashboard", unlock[2]);
        // Five wrong PINs in a row in a fresh run trigger the lockout state S0837.
        var lockout = Shows(AppHost.Run(data, "wait 2", "type S0056 111111", "type S0056 111111", "type S0056 111111",
            "type S0056 111111", "type S0056 111111", "wait 20 S0837", "show", "type S0056 123456", "wait 20 S1134", "show"));
        Assert.Contains("Label \"S0837\"", lockout[0]);
        // Locked out for 30 s: even the right PIN is refused with the countdown.
        Assert.Contains("Label \"S1134", lockout[1]);
        // The app's error log must stay empty across all three runs.
        Assert.Equal("", AppHost.ErrorLog(data));
    }

    [Fact]
    public void S2_S3_S4_PrivacyExternalDataCleanupAndAccessHistory()
    {
        var data = AppHost.NewDataFolder();
        // With no account in the folder yet, the access history page shows its sign-in status.
        var signedOut = Shows(AppHost.Run(data, [.. OpenPrivacy, "click AccessTitle", "wait 2", "show", "toggle _enabled", "wait 1", "show"]));
        Assert.Contains("#_status \"AccessSignIn\"", signedOut[0]);
        // Signed out, turning the history on fails at once and the switch flips back (before: Toggled again without end).
        Assert.Contains("#_enabled [off]", signedOut[1]);
        var email = SignUp(data);
        // A second device session of the same account, to revoke.
        var other = AppHost.NewDataFolder();
        // Signing in from a second data folder gives the account another session, which the main
        // run later revokes.
        AppHost.Run(other, "wait 2", "click S0696", "click SettingsDirectory/S0124", $"type _email {email}", "type _password secret-pass1", "click _submit", "wait 3");
        // Ten `show`s: AI toggled twice, then confirmed; calendar enabled; server cleanup; log
        // clearing; history enabled; a session revoked; the event list; maximum privacy with its
        // cleanup; external data.
        var output = AppHost.Run(data, [.. OpenPrivacy, "toggle PrivacyAI", "toggle PrivacyAI", "show", "click PrivacyEnableConfirm", "show",
            "toggle PrivacyCalendar", "click PrivacyEnableConfirm", "wait 2", "show", "click PrivacyClearServer", "click PrivacyConfirmCleanup", "wait 2", "show",
            "click PrivacyClearLogs", "show",
            "click AccessTitle", "wait 2", "toggle _enabled", "wait 1", "show", "click AccessLastSeen", "click AccessRevoke", "wait 2", "show",
            "click AccessEvents", "show", "back", "wait 1",
            "toggle PrivacyMaximum", "click PrivacyConfirmCleanup", "wait 3", "show", "click ExternalDataTitle", "wait 2", "show"]);
        var shows = Shows(output);
        Assert.Contains("PrivacyEnableAI", shows[0]);
        Assert.Matches(@"PrivacyAI""\s+Switch \[on\]", shows[1]);
        Assert.Matches(@"PrivacyCalendar""\s+Switch \[on\]", shows[2]);
        Assert.Contains("#_status \"S1490\"", shows[3]);
        // The server cleanup also turns the calendar switch back off.
        Assert.Matches(@"PrivacyCalendar""\s+Switch \[off\]", shows[3]);
        Assert.Contains("#_status \"S1490\"", shows[4]);
        Assert.Contains("AccessLastSeen", shows[5]);
        // After the revoke, the other device's last-seen entry is gone.
        Assert.DoesNotContain("AccessLastSeen", shows[6]);
        Assert.Contains("AccessAction_auth_revoke", shows[7]);
        Assert.Matches(@"PrivacyMaximum""\s+Switch \[on\]", shows[8]);
        // Turning on maximum privacy switches AI off again.
        Assert.Matches(@"PrivacyAI""\s+Switch \[off\]", shows[8]);
        Assert.Contains("ExternalDataAccount", shows[9]);
        Assert.Equal("", AppHost.ErrorLog(data));
    }

    [Fact]
    public void S2_MaximumPrivacyRefusesServerTranslationAndTheAntivirusScan()
    {
        var subject = MailServer.Unique("S2");
        // The message is sent under a unique subject, so the later clicks find it by name among
        // older mail.
        MailServer.Send(subject);
        // Chooses an antivirus mode before turning on maximum privacy, then tries server
        // translation and a scan; each must show its privacy-blocked label.
        var shows = Shows(AppHost.Run(CloudHost.SignedIn(), [.. MailServer.AddBob, "click S0696", "click SettingsDirectory/S1233", "wait 1",
            "click MailAntivirusValueAnchor", "click AntivirusModeSuspicious", .. OpenPrivacy[1..], "toggle PrivacyMaximum", "click PrivacyConfirmCleanup", "wait 3", "back",
            "click S1233", "wait 3", "click " + subject, "wait 4", "click MessageTranslationButton", "wait 1", "click TranslationEngineAnchor", "click TranslationServer",
            "wait 1", "click TranslationStartButton", "wait 2", "show", "click S0946", "click " + subject + "/MailSelectionAvatar", "click AntivirusTitle", "wait 1", "show"]));
        Assert.Contains("Label \"TranslationPrivacyBlocked\"", shows[0]);
        Assert.Contains("Label \"AntivirusPrivacyBlocked\"", shows[1]);
    }

    [Fact]
    public void S5_DarkThemeAndTabletFormatRestartIntoTheSplitPane()
    {
        var data = AppHost.NewDataFolder();
        // Five `show`s: after picking theme S1553, the privacy page with the texture, the same
        // page after the texture switch is turned off, after the mobile format, and after
        // switching to tablet and waiting for the restart.
        var shows = Shows(AppHost.Run(data, "wait 2", "click S0696", "click SettingsDirectory/S0229", "click ThemeValueAnchor",
            "click SettingsSelectOptions/S1553", "show", "click S0696", "click SettingsDirectory/S0605", "wait 1", "show", "back",
            "click SettingsDirectory/S0229", "toggle TextureBackgroundSwitch", "click S0696", "click SettingsDirectory/S0605", "wait 1", "show", "back",
            "click SettingsDirectory/S0229", "click DisplayFormatValueAnchor", "click SettingsSelectOptions/DisplayFormatMobile", "show",
            "click DisplayFormatValueAnchor", "click SettingsSelectOptions/DisplayFormatTablet", "wait 2",
            "click S0696", "click SettingsDirectory/S0605", "wait 1", "show"));
        Assert.Contains("[theme Dark", shows[0]);
        Assert.Contains("#ThemeValueLabel \"S1553\"", shows[0]);
        // The dark surface of a section page takes the texture until the appearance switch turns it off.
        Assert.Contains("PrivacySettingsPage [texture]", shows[1]);
        Assert.DoesNotContain("[texture]", shows[2]);
        Assert.Contains("#DisplayFormatValueLabel \"DisplayFormatMobile\"", shows[3]);
        // After the restart the directory and the privacy section stand side by side.
        Assert.Contains("#SettingsDirectory", shows[4]);
        Assert.Contains("#_settingsTabletTitle \"S0605\"", shows[4]);
        Assert.Contains("[theme Dark", shows[4]);
    }

    [Fact]
    public void S6_AutostartAndMemoryLimit()
    {
        var data = AppHost.NewDataFolder();
        // The first memory limit of 20000 gives status S1792; 512 gives S1810 after saving.
        var output = AppHost.Run(data, "wait 2", "click S0696", "click SettingsDirectory/S0925", "toggle AutoStartSwitch",
            "click MemoryLimitSummary", "type MemoryLimitEntry 20000", "click S0392", "show",
            "type MemoryLimitEntry 512", "click S0392", "click S1491", "show");
        var shows = Shows(output);
        // Autostart is checked in the shared registry file: the Run values must name the
        // executable under this folder's install path.
        Assert.Contains($"\"{data}/Install/VelriLia/VelriLia.exe\"</value>", File.ReadAllText(Path.Combine(data, RunValues)));
        Assert.Contains("#GeneralSettingsStatus \"S1792\"", shows[0]);
        Assert.Contains("#GeneralSettingsStatus \"S1810\"", shows[1]);
        Assert.Contains("#MemoryLimitSummary \"S1789", shows[1]);
        // A new run on the same folder still shows the limit, so it was saved.
        Assert.Contains("#MemoryLimitSummary \"S1789", AppHost.Run(data, "wait 2", "click S0696", "click SettingsDirectory/S0925", "show"));
    }

    [Fact]
    public void S6_UninstallFromSettingsRemovesTheInstallItsKeyAndTheAutostart()
    {
        var data = AppHost.NewDataFolder();
        var install = Path.Combine(data, "Install", "VelriLia");
        // The uninstaller's window opens on the test's own screen, where the test clicks "Удалить" (280,222 in Uninstall.cs).
        using var screen = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -nolisten tcp") { RedirectStandardOutput = true })!;
        var display = ":" + screen.StandardOutput.ReadLine();
        using var app = new CloudHost(data, display);
        try
        {
            app.Do("wait 2", "click S0696", "click SettingsDirectory/S0925", "toggle AutoStartSwitch", "click S1813", "click S1310");
            // Waits for a window named VelriLia on that display, then clicks at 300,238 relative
            // to it.
            var click = new ProcessStartInfo("xdotool", ["search", "--sync", "--maxdepth", "1", "--name", "VelriLia", "mousemove", "--window", "%1", "300", "238", "click", "1"]) { Environment = { ["DISPLAY"] = display } };
            Process.Start(click)!.WaitForExit(60_000);
            // Waits up to about 30 s for the uninstaller to take the executable out of the Run
            // values.
            for (var i = 0; i < 60 && File.ReadAllText(Path.Combine(data, RunValues)).Contains("VelriLia.exe"); i++) Thread.Sleep(500);
        }
        // The uninstaller's closing message goes with its screen.
        finally { screen.Kill(); }
        var output = app.Quit();
        // The host logs each process it starts; this line shows the uninstaller was started with
        // mono from the install folder.
        Assert.Contains($"started: mono \"{install}/Uninstall.exe\"", output);
        // The uninstaller copied itself to the profile's temporary folder and restarted from there.
        Assert.Single(Directory.GetFiles(Path.Combine(data, "Temp"), "Uninstall.exe", SearchOption.AllDirectories));
        Assert.False(Directory.Exists(install));
        Assert.False(Directory.Exists(Path.Combine(data, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/velrilia")));
        Assert.DoesNotContain("VelriLia", File.ReadAllText(Path.Combine(data, RunValues)));
    }

    [Fact]
    public void S6_CloseToTrayKeepsTheAppRunningAndClosingQuitsWhenOff()
    {
        // The first close comes before the option is changed; the second comes after picking S0331
        // in the window close setting.
        var output = AppHost.Run(AppHost.NewDataFolder(), "wait 2", "close", "click S0696", "click SettingsDirectory/S0925",
            "click WindowCloseValueAnchor", "click SettingsSelectOptions/S0331", "close", "show");
        // The first close only hides the window, so the next command still runs.
        Assert.Contains("> close\nwindow hidden, the app keeps running\n> click S0696", output);
        Assert.Contains("> close\nclosed", output);
        // The second close ends the app, so "show" is never echoed.
        Assert.DoesNotContain("> show", output);
    }

    [Fact]
    public void S9_TelegramDigestSavedConnectedThroughTheBotLinkAndChecked()
    {
        var data = AppHost.NewDataFolder();
        string[] open = ["wait 2", "click S0696", "click SettingsDirectory/S1559", "wait 1", "click TelegramSettingsAnchor", "wait 2"];
        // The first `show` comes before the digest anchor is clicked and checks the section card
        // list; the second checks the signed-out digest status.
        var signedOut = Shows(AppHost.Run(data, [.. open[..4], "show", .. open[4..], "show"]));
        // Push is for Android devices only: the Windows app keeps its card hidden.
        Assert.DoesNotContain("AndroidPush", signedOut[0]);
        Assert.Contains("#_status \"S0730\"", signedOut[1]);
        SignUp(data);
        // Before an account exists the switch stays off (first `show`); signed in, the run sets
        // 07:30, picks options and zone S0656, saves, and starts the bot connection twice.
        var output = AppHost.Run(data, [.. open, "toggle _enabled", "click S1497", "click S0994", "show", "toggle _enabled",
            "click S0255", "pick CollectionView:1 07", "pick CollectionView:2 30", "click S0336", "click S1669", "click S0656",
            "click S1497", "click ForeignServiceEnable", "wait 3", "click S1171", "click ForeignServiceEnable", "wait 3"]);
        Assert.Contains("#_enabled [off]", Shows(output)[0]);
        // The user opens the bot link the app handed to the launcher, which connects the chat.
        using (var http = new HttpClient())
            Assert.Contains("connected", http.GetStringAsync(Regex.Match(output, @"open: (https://t\.me/\S+)").Groups[1].Value).Result);
        // A third run on the same folder checks the saved time and zone and the bot status, then
        // toggles the digest off and saves.
        var shows = Shows(AppHost.Run(data, [.. open, "click S1278", "wait 3", "show", "toggle _enabled", "click S1497", "show"]));
        Assert.Contains("#_botStatus \"S0154\"", shows[0]);
        Assert.Contains("#_checkResult \"S0155\"", shows[0]);
        Assert.Contains("#_timeValue \"07:30\"", shows[0]);
        Assert.Contains("#_zoneValue \"S0656 ", shows[0]);
        Assert.Contains("Label \"S0965\"", shows[1]);
        Assert.Equal("", AppHost.ErrorLog(data));
    }

    [Fact]
    public void S7_S8_FindASettingAndReadTheLegalDocuments()
    {
        var data = AppHost.NewDataFolder();
        // Search text "0564" keeps only matching directory rows; adding " nothing" leaves none;
        // typing "" clears the search before the next click.
        var output = AppHost.Run(data, "wait 2", "click S0696", "type _search 0564", "show", "type _search 0564 nothing", "show", "type _search 0564",
            "click SettingsDirectory/S0564", "show", "click _settingsBack", "type _search \"\"", "click SettingsDirectory/S0893", "click LegalPrivacyPolicy",
            "click _settingsBack", "click SettingsDirectory/S0124", "click _mode", "click S1756", "wait 1", "show");
        var shows = Shows(output);
        Assert.Contains("Grid \"S0564\"", shows[0]);
        Assert.DoesNotContain("Grid \"S0605\"", shows[0]);
        Assert.DoesNotContain("Grid \"S0564\"", shows[1]);
        Assert.Contains("#CalendarConnectionsSettingsButton", shows[2]);
        Assert.Contains("#CalendarSyncSettingsButton", shows[2]);
        // The privacy policy link is handed to the browser, and the host logs it on a "browser: "
        // line.
        Assert.Contains("browser: https://app.example/legal/privacy", output);
        Assert.Contains("LegalDocumentPage", shows[3]);
        Assert.Contains("Label \"S1346\"", shows[3]);
        // The consent document appears on the legal page as a title label followed by its link
        // label.
        Assert.Matches("Label \"consent\"\\s+Label \"https://app.example/legal/consent\"", shows[3]);
    }
}
