/*
 * Checks message translation in the running app and through MailTranslationService. Each UI test
 * sends fresh mail to bob and adds his account. It then runs a translation script and checks dumps
 * counted from the end, so the account setup's own dumps do not shift the indexes. The
 * ServerToRussian command list is shared between both classes. The last test calls the service
 * directly with a hand-built message after installing Essentials itself.
 */
using VelriLia.Models;
using VelriLia.Services;
using VelriLia.WindowsHost;
using static VelriLia.Tests.MailServer;

namespace VelriLia.Tests;

/// <summary>M6 on the device: Bergamot fetches its model on first use, translates, and the translation comes back on reopening.</summary>
public class MailTranslationTests
{
    [Fact]
    public void M6_BergamotFetchesItsModelTranslatesIntoRussianAndIsRestoredOnReopening()
    {
        // A second message gives something to switch to, so returning to the first message really
        // reopens it.
        string subject = Unique("plan"), other = Unique("other");
        Send(subject);
        Send(other);
        // Start is pressed twice. The first press is followed by a wait and a dump, and the second
        // press produces the translation.
        var output = AppHost.Run(AppHost.NewDataFolder(), [.. AddBob, "click " + subject, "wait 4", "click MessageTranslationButton", "wait 1", "click TranslationTargetAnchor",
            "click TranslationSelectOptions/TranslationRussian", "click TranslationStartButton", "wait 8", "show", "click TranslationStartButton", "wait 8", "show",
            "click " + other, "wait 3", "click " + subject, "wait 4", "show", "click TranslatedLanguageButton", "show"]);
        var shows = AppHost.Shows(output);
        // After the first start, the button still reads the start key, so no translation has been
        // shown yet.
        Assert.Contains("#TranslationStartButton \"TranslationStart\"", shows[^4]);
        Assert.Contains("#PlainBodyLabel \"Бодй оф план-", shows[^3]);
        Assert.Contains("#TranslatedLanguageButton \"TranslationRussian\"", shows[^2]);
        // On reopening, the original body is shown with a button naming Russian. Clicking that
        // button brings back the stored translation checked in the last dump.
        Assert.Contains("#PlainBodyLabel \"Body of " + subject, shows[^2]);
        Assert.Contains("#PlainBodyLabel \"Бодй оф план-", shows[^1]);
    }

    [Fact]
    public void M6_ServerTranslationShowsTheRemainingQuota()
    {
        var subject = Unique("plan");
        Send(subject);
        // Runs with the data folder from CloudHost.SignedIn, so the server engine can be chosen.
        var output = AppHost.Run(CloudHost.SignedIn(), [.. AddBob, "click " + subject, "wait 4", .. MailTranslationErrorTests.ServerToRussian, "wait 20 TranslationRemaining", "show"]);
        Assert.Contains("Label \"TranslationRemaining\"", AppHost.Shows(output)[^1]);
    }
}

/// <summary>M6's refusals: the same language, a text over the engine's limit, maximum privacy for the server engine.</summary>
public class MailTranslationErrorTests
{
    /// <summary>
    /// Ends with "show", so each use adds exactly one dump. The tests rely on this when they index
    /// from the end.
    /// </summary>
    internal static readonly string[] ServerToRussian = ["click MessageTranslationButton", "wait 1", "click TranslationTargetAnchor", "click TranslationSelectOptions/TranslationRussian",
        "click TranslationEngineAnchor", "click TranslationServer", "click TranslationStartButton", "wait 3", "show"];

    [Fact]
    public void SameLanguageIsNotOfferedAndTooLongAndPrivacyBlockedShowTheirKeys()
    {
        string longer = Unique("long"), plain = Unique("short");
        // A 7,000-word HTML body gives a text long enough to hit the engine's length limit.
        Send(longer, "<p>" + string.Join(" ", Enumerable.Repeat("word", 7000)) + "</p>");
        Send(plain);
        var output = AppHost.Run(AppHost.NewDataFolder(), [.. AddBob, "click " + longer, "wait 4", "click MessageTranslationButton", "wait 1", "click TranslationTargetAnchor",
            "click TranslationSelectOptions/TranslationEnglish", "show", "click TranslationOverlay/S0994", .. ServerToRussian, "click S0946",
            "click S0696", "click SettingsDirectory/S0605", "wait 1", "toggle PrivacyMaximum", "wait 3", "back", "wait 1", "click S1233", "wait 2", "click " + plain, "wait 4", .. ServerToRussian]);
        var shows = AppHost.Shows(output);
        // The third dump from the end is taken after choosing English as the target for an English
        // message. The pair is refused and Start is disabled.
        Assert.Contains("#TranslationHintLabel \"TranslationPairUnavailable\"", shows[^3]);
        Assert.Contains("#TranslationStartButton \"TranslationStart\" [disabled]", shows[^3]);
        Assert.Contains("Label \"TranslationTooLong\"", shows[^2]);
        // The last dump comes after maximum privacy is turned on, so the server engine is blocked
        // even for the short message.
        Assert.Contains("Label \"TranslationPrivacyBlocked\"", shows[^1]);
    }

    [Fact]
    public async Task SourceDetectedAsTheTargetLanguageIsRefused()
    {
        // Installs Essentials with a fresh data folder, without calling Apply, so the service can
        // run in this process.
        Essentials.Install(new UiLoop(), new HostFolders(AppHost.NewDataFolder()), _ => { }, () => null);
        var message = new MailMessageSummary { Id = Guid.NewGuid(), SenderName = "", SenderAddress = "", Subject = "", Preview = "", Body = "Hello, the plan is ready.",
            ReceivedAt = DateTimeOffset.Now, AvatarColor = "", ProviderName = "", ProviderColor = "" };
        // With "auto" as the source, the English body is detected as "en", which matches the
        // target. The service throws with the key "TranslationSameLanguage".
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new MailTranslationService().TranslateAsync(message, "auto", "en", MailTranslationEngine.Bergamot, default));
        Assert.Equal("TranslationSameLanguage", error.Message);
    }
}
