/*
 * Shows one storage account as a modal page with a back button that pops it. For the "sovacloud"
 * provider, OnAppearing shows the signed-in email and fetched usage limits, or a sign-in prompt.
 * For any other provider it shows connection details, a label editor that saves and closes, and a
 * remove button that deletes the account and its index after confirmation. The body is rebuilt
 * each time the page appears, so it reflects the current sign-in state and stored data.
 */
namespace VelriLia.Views;

using VelriLia.Models;
using VelriLia.Services;

public sealed class CloudStorageSettingsPage : ContentPage
{
    private readonly DocumentCloudAccount _account;
    private readonly VerticalStackLayout _body = new() { Padding = 18, Spacing = 14 };

    public CloudStorageSettingsPage(DocumentCloudAccount account)
    {
        _account = account;
        DocumentUi.Surface(this);
        Shell.SetNavBarIsVisible(this, false);
        var header = new Grid { Padding = DocumentUi.PageHeaderPadding, ColumnDefinitions = { new ColumnDefinition(40), new ColumnDefinition(GridLength.Star) } };
        header.Add(DocumentUi.IconButton(ThinIcon.Back, L.Get("S0664"), async () => await Navigation.PopModalAsync()));
        header.Add(DocumentUi.PageTitle(DocumentCloudClient.ProviderName(account.Provider)), 1, 0);
        var layout = new Grid { RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) } };
        layout.Add(header);
        layout.Add(new ScrollView { Content = _body }, 0, 1);
        Content = layout;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Clearing first keeps repeat appearances from stacking duplicate content.
        _body.Clear();
        if (_account.Provider == "sovacloud")
        {
            // When signed out, the page offers only sign-in and stops; no usage or label controls
            // appear.
            if (!CloudAccountService.Current.IsSignedIn)
            {
                _body.Add(DocumentUi.Text(L.Get("S0082"), 14, false, false));
                _body.Add(DocumentUi.Button(L.Get("S0248"),
                    async () => await Navigation.PushModalAsync(new CloudAccountPage()), true));
                return;
            }
            _body.Add(DocumentUi.Text(CloudAccountService.Current.Email, 14, true, false));
            // The status starts with a loading text and is then overwritten by either the
            // availability text or the error.
            var status = DocumentUi.Text(L.Get("S1307"), 13, false, true);
            _body.Add(status);
            try
            {
                var usage = await ElratraCloudClient.GetUsageAsync();
                status.Text = usage.Available ? L.Get("S1664") : L.Get("S1663");
                // Byte counts are scaled for display: Used 12,345,678 / 1,000,000.0 gives "12.3",
                // and Quota 5,000,000,000 / 1,000,000,000.0 gives "5". MaxFile uses integer
                // division, so 2,500,000 becomes "2". MaxFiles 10000 formats as "10,000" in an
                // English culture.
                _body.Add(DocumentUi.Card(
                    DocumentUi.Text(L.F("S0477",
                        (usage.Used / 1_000_000.0).ToString("0.#", L.Culture),
                        (usage.Quota / 1_000_000_000.0).ToString("0.#", L.Culture),
                        (usage.MaxFile / 1_000_000).ToString("0", L.Culture),
                        usage.MaxFiles.ToString("N0", L.Culture)), 13, false, false), 14));
                _body.Add(DocumentUi.Text(L.Get("S1650"), 12, false, true));
            }
            catch (Exception ex)
            {
                // A DocumentPreviewException's own message is shown; any other failure gets a
                // generic text. The usage card and its note are skipped, but the closing note is
                // still added.
                status.Text = ex is DocumentPreviewException ? ex.Message : L.Get("S0784");
            }
            _body.Add(DocumentUi.Text(L.Get("S0626"), 12, false, true));
            return;
        }
        _body.Add(DocumentUi.Text(_account.Login, 14, true, false));
        // Host, storage root path and pinned host key, so accounts on the same host are distinguishable.
        var connection = _account.Connection;
        if (connection is not null)
        {
            // With no bucket the port is shown instead: host "h" with port 22 reads "h:22", and
            // with bucket "docs" it reads "h/docs".
            _body.Add(DocumentUi.Text(connection.Host +
                (connection.Bucket.Length > 0 ? "/" + connection.Bucket : ":" + connection.Port), 12, false, true));
            _body.Add(DocumentUi.Text(connection.RootPath, 12, false, true));
            if (connection.HostKey.Length > 0)
                _body.Add(DocumentUi.Text(connection.HostKey, 11, false, true));
        }
        var label = new Entry { Text = _account.Label, Placeholder = L.Get("S0676"), MaxLength = 80 };
        _body.Add(DocumentUi.Card(label, 12));
        _body.Add(DocumentUi.Button(L.Get("S1500"), async () =>
        {
            // Blank or whitespace-only labels are ignored without feedback.
            if (string.IsNullOrWhiteSpace(label.Text)) return;
            try
            {
                // The with-expression saves a copy of the account carrying the trimmed label; the
                // page closes only after the save succeeds.
                await DocumentCloudAccounts.SaveAsync(_account with { Label = label.Text.Trim() });
                await Navigation.PopModalAsync();
            }
            catch
            {
                await AppDialogs.AlertAsync(this, L.Get("S0898"), L.Get("S0816"), L.Get("S1226"));
            }
        }, true));
        _body.Add(DocumentUi.Button(L.Get("S0969"), async () =>
        {
            if (!await AppDialogs.AlertAsync(this, L.Get("S0970"), L.Get("S1648"), L.Get("S0964"), L.Get("S0994"))) return;
            try
            {
                // The account is removed before its index is cleared. If clearing fails, the
                // account is already gone and the page stays open with an error.
                await DocumentCloudAccounts.RemoveAsync(_account.Id);
                await DocumentCloudIndex.ClearAsync(_account.Id);
                await Navigation.PopModalAsync();
            }
            catch
            {
                await AppDialogs.AlertAsync(this, L.Get("S0898"), L.Get("S0753"), L.Get("S1226"));
            }
        }));
    }
}
