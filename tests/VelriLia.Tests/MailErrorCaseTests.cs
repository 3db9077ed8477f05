/*
 * Checks send cancellation, the attachment size cap, search date validation and routing-rule
 * edits. Some checks go through the app's UI, and others call VelriLia's services directly in the
 * test process. The static Data member sets up a host data folder and installs Essentials once.
 * Each test that calls services touches it first.
 */
using VelriLia.Models;
using VelriLia.Services;
using VelriLia.WindowsHost;
using static VelriLia.Tests.MailServer;

namespace VelriLia.Tests;

/// <summary>Error cases and rule edits of the mail jobs M7, M13 and M17.</summary>
public class MailErrorCaseTests
{
    /// <summary>A data folder with the host's Essentials, for calling VelriLia's services in this process.</summary>
    private static readonly Lazy<string> Data = new(() =>
    {
        // Lazy builds this once and shares it across the class's tests. Apply runs before
        // Essentials are installed with these folders.
        var folders = new HostFolders(AppHost.NewDataFolder());
        folders.Apply();
        Essentials.Install(new UiLoop(), folders, _ => { }, () => null);
        return folders.Data;
    });

    /// <summary>
    /// Cancels on the first progress report, so the cancellation arrives only after the upload has
    /// started.
    /// </summary>
    private sealed class CancelOnProgress(CancellationTokenSource cancel) : IProgress<double>
    {
        public void Report(double value) => cancel.Cancel();
    }

    [Fact]
    public async Task M7_CancelDuringTheUploadStopsTheSend()
    {
        var file = Path.Combine(Data.Value, "big.bin");
        // 4 << 20 is 4,194,304 bytes (4 MiB) of zeros. The Size given below matches it.
        File.WriteAllBytes(file, new byte[4 << 20]);
        var subject = Unique("M7c");
        using var cancel = new CancellationTokenSource();
        // The with-expression copies the provider record and sets the account to bob.
        var provider = MailProviders.GetByProviderName("Google") with { AccountEmail = Bob };
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new MailOperationService().SendNewAsync(provider, Bob, "bob-app-pass", Bob, "", "", subject, "x",
            [new OutgoingAttachment { FileName = "big.bin", LocalPath = file, Size = 4 << 20 }], new CancelOnProgress(cancel), cancel.Token));
        // An empty result means no folder of bob's mailbox holds the message, so nothing was sent.
        Assert.Empty(Find(subject));
    }

    [Fact]
    public void M7_AttachmentsOver25MiBAreRefusedBeforeSending()
    {
        var data = AppHost.NewDataFolder();
        var file = Path.Combine(data, "huge.bin");
        // SetLength makes a file of 26,214,401 bytes, one byte over 25 MiB, without writing any
        // content.
        using (var stream = File.Create(file)) stream.SetLength(25 * 1024 * 1024 + 1);
        var output = AppHost.Run(data, [.. AddBob, "click ThinIconView:6", "wait 2", "type ToEntry " + Bob, "file " + file, "click S1268", "wait 2", "click S1010", "wait 1", "show"]);
        Assert.Contains("Label \"S0926\"", MailServer.LastShow(output));
    }

    [Fact]
    public void M13_AFromDateAfterTheUntilDateIsRefused()
    {
        var output = AppHost.Run(AppHost.NewDataFolder(), "wait 2", "click S1233", "wait 2", "click SearchIconLabel", "type SearchEntry invoice", "click SearchFiltersButton",
            "click MailSearchPeriod", "click MailSearchCustomDates", "type MailSearchFrom 2030-01-05", "type MailSearchTo 2030-01-01", "click SearchButton", "wait 1", "show");
        Assert.Contains("#SearchStatusLabel \"MailSearchInvalidDates\"", MailServer.LastShow(output));
    }

    [Fact]
    public async Task M17_AnEditedRuleRoutesTheNewSenderAndDeletingTheFolderTakesItsRules()
    {
        // Forces the Lazy to run so Essentials are installed before the rule service is created.
        _ = Data.Value;
        var rules = new MailRuleService();
        var folder = await rules.CreateFolderAsync(Unique("Bank"));
        // A null id creates a new rule. The next call passes rule.Id, so it replaces that rule's
        // conditions.
        var rule = await rules.SaveConditionsAsync(null, folder.Name, new MailRoutingRule { SenderAddress = "noreply@bank.example" }, folder.Id);
        await rules.SaveConditionsAsync(rule.Id, folder.Name, new MailRoutingRule { SenderAddress = "alerts@bank.example" }, folder.Id);
        // Single proves the edit changed the existing rule instead of adding a second one.
        var edited = Assert.Single(await rules.GetRulesForFolderAsync(folder.Id));
        Assert.True(edited.Matches("alerts@bank.example", "", "", false));
        Assert.False(edited.Matches("noreply@bank.example", "", "", false));
        await rules.DeleteRuleAsync(rule.Id);
        Assert.Empty(await rules.GetRulesForFolderAsync(folder.Id));
        await rules.SaveConditionsAsync(null, folder.Name, new MailRoutingRule { SenderDomain = "bank.example" }, folder.Id);
        // Adds a rule first, so deleting the folder is checked to remove its rules as well.
        await rules.DeleteFolderAsync(folder.Id);
        Assert.DoesNotContain(await rules.GetFoldersAsync(), f => f.Id == folder.Id);
        Assert.DoesNotContain(await rules.GetRulesAsync(), r => r.FolderId == folder.Id);
        // Once the folder is gone, saving a rule for its id throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => rules.SaveConditionsAsync(null, folder.Name, new MailRoutingRule { SenderAddress = "x@bank.example" }, folder.Id));
    }
}
