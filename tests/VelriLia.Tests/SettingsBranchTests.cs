using System.Net.Http.Json;
using System.Text.Json;

namespace VelriLia.Tests;

/// <summary>Branches and error paths of S1–S7 that the job tests do not pass through.</summary>
public class SettingsBranchTests
{
    static string[] Shows(string output) => output.Split("window: ").Skip(1).ToArray();

    [Fact]
    public void DamagedMemoryLimitLanguageRestartRulesBackSameFormatAndShortPin()
    {
        var data = AppHost.NewDataFolder();
        // A damaged value in Mono's registry under the data folder, the store the app shares with the uninstaller.
        var registry = Path.Combine(Directory.CreateDirectory(Path.Combine(data, ".mono/registry/CurrentUser/software/velrilia/client")).FullName, "values.xml");
        File.WriteAllText(registry, "<values><value name=\"MemoryLimitMb\" type=\"int\">5l2</value></values>");
        string[] general = ["click S0696", "click SettingsDirectory/S0925"];
        var shows = Shows(AppHost.Run(data, ["wait 2", .. general, "show", "click MemoryLimitSummary", "type MemoryLimitEntry 0", "click S0392", "show",
            "click LanguageValueAnchor", "click SettingsSelectOptions/LanguageRussian", "show",
            "click LanguageValueAnchor", "click SettingsSelectOptions/LanguageEnglish", "show", "click LanguageRestart", "wait 3",
            .. general, "click LanguageValueAnchor", "click SettingsSelectOptions/LanguageEnglish", "show",
            "click _settingsBack", "click SettingsDirectory/S1233", "click S1061", "click _settingsBack", "show",
            "click _settingsBack", "click SettingsDirectory/S0229", "click DisplayFormatValueAnchor", "click SettingsSelectOptions/DisplayFormatMobile", "show",
            "click _settingsBack", "click SettingsDirectory/S0149", "toggle S0494", "type S0890 12345", "click Entry:2", "show"]));
        Assert.Contains("#GeneralSettingsStatus \"S0790\"", shows[0]);
        Assert.Contains("#MemoryLimitSummary \"S1791\"", shows[0]);
        // Zero removes the limit without the confirmation.
        Assert.Contains("#GeneralSettingsStatus \"S1810\"", shows[1]);
        Assert.DoesNotContain("S1800", shows[1]);
        Assert.DoesNotContain("LanguageTitle", shows[2]);
        Assert.Contains("Label \"LanguageRestartHint\"", shows[3]);
        // Restarted in English: choosing English again asks nothing.
        Assert.Contains("#LanguageValueLabel \"LanguageEnglish\"", shows[4]);
        Assert.DoesNotContain("LanguageTitle", shows[4]);
        Assert.DoesNotContain("5l2", File.ReadAllText(registry));
        // Back from the rules panel returns to the mail settings.
        Assert.Contains("#_settingsTitle \"S1233\"", shows[5]);
        Assert.Contains("Button \"S1061\"", shows[5]);
        // The format already in use restarts nothing.
        Assert.Contains("#_settingsTitle \"S0229\"", shows[6]);
        // Leaving the new PIN field with five digits shows the live check.
        Assert.Matches("Entry #_input\\s+Label \"S0191\"", shows[7]);
    }

    [Fact]
    public void AutostartFailsWhenTheProgramLeftTheInstallFolder()
    {
        var data = AppHost.NewDataFolder();
        using var app = new CloudHost(data);
        Assert.Contains("#AutoStartSwitch [off]", app.Do("wait 2", "click S0696", "click SettingsDirectory/S0925").Show());
        File.Delete(Path.Combine(data, "Install", "VelriLia", "VelriLia.exe"));
        app.Do("toggle AutoStartSwitch");
        var page = app.Await("S1796");
        app.Quit();
        Assert.Contains("#AutoStartSwitch [disabled, off]", page);
    }

    [Fact]
    public void PrivacyChangesOnASessionTheServerEndedFail()
    {
        using var app = new CloudHost(AppHost.NewDataFolder());
        var email = CloudHost.NewEmail("s2");
        string? ended = null;
        // Ends the app's session at the server while the app still holds it (a new sign-in's token once it is stored).
        void EndSession()
        {
            string? token = ended;
            for (var i = 0; i < 100 && token == ended; i++, Thread.Sleep(300))
            {
                var store = JsonDocument.Parse(File.ReadAllText(Path.Combine(app.Data, "User Name", "app.velrilia.client", "Settings", "securestorage.json")));
                token = JsonDocument.Parse(store.RootElement.GetProperty("elratra.cloud.session.v1").GetString()!).RootElement.GetProperty("Token").GetString();
            }
            ended = token;
            using var logout = new HttpRequestMessage(HttpMethod.Post, "https://cloud-service.example/api/auth/logout") { Content = JsonContent.Create(new { }) };
            logout.Headers.Authorization = new("Bearer", token);
            new HttpClient().Send(logout).EnsureSuccessStatusCode();
        }
        app.Register(email).Do("wait 3", "back");
        EndSession();
        var first = app.Do("click SettingsDirectory/S0605").Await("PrivacyServerUnavailable");
        void SignInAgain() => app.Do("back", "click SettingsDirectory/S0124", "type _password secret123", "click _submit").Idle().Do("wait 3", "back", "click SettingsDirectory/S0605").Await("PrivacyScope");
        SignInAgain();
        EndSession();
        // The access history refuses the session too: turning it on flips back.
        var access = app.Do("click AccessTitle", "wait 20 AccessUnavailable", "toggle _enabled").Await("#_enabled [off]");
        // Coming back reads the privacy state again, which the server now refuses: the state read before is dropped.
        var reopened = app.Do("back").Await("PrivacyServerUnavailable");
        // With a state read on a session the server then ends, the cleanup and the save are refused.
        SignInAgain();
        EndSession();
        app.Do("click PrivacyClearServer", "click PrivacyConfirmCleanup");
        var cleared = app.Await("S0825");
        app.Do("toggle PrivacyCalendar", "click PrivacyEnableConfirm");
        var saved = app.Await("PrivacyPartialFailure");
        app.Quit();
        Assert.Matches(@"PrivacyCalendar""\s+Switch \[disabled, off\]", first);
        Assert.Contains("#_clearServer \"PrivacyClearServer\" [disabled]", first);
        Assert.Contains("#_enabled [off]", access);
        Assert.Matches(@"PrivacyCalendar""\s+Switch \[disabled, off\]", reopened);
        Assert.Contains("#_status \"S0825\"", cleared);
        Assert.Matches(@"PrivacyCalendar""\s+Switch \[off\]", saved);
    }
}
