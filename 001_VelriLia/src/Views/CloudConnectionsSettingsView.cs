/*
 * Lists the stored cloud storage accounts with the built-in account first. Tapping an account
 * opens a modal settings page, and the add button pushes a connect page. Both paths share _busy,
 * so a double tap opens only one page. Both rebuild the list through RefreshAsync when their page
 * disappears, so label edits, removals and new connections show up.
 */
namespace VelriLia.Views;

using VelriLia.Models;
using VelriLia.Services;

/// <summary>The "Cloud connections" settings section as a composable view (not a page).</summary>
public sealed class CloudConnectionsSettingsView : ContentView
{
    private bool _busy;
    private readonly VerticalStackLayout _rows;

    public CloudConnectionsSettingsView()
    {
        _rows = new VerticalStackLayout { Spacing = 0 };
        var content = new Grid { RowDefinitions = { new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) } };
        content.Add(new ScrollView { Content = _rows });
        content.Add(ConnectionUi.AddButton(L.Get("S0391"), () => AddAsync()), 0, 1);
        Content = content;
    }

    public async Task RefreshAsync()
    {
        // The list is rebuilt from scratch on every call; the divider stays even when loading
        // fails.
        _rows.Clear();
        _rows.Add(ConnectionUi.Divider());
        try
        {
            var accounts = await DocumentCloudAccounts.ListAsync();
            // Prepend ElraTra Cloud as a first-class entry.
            accounts.Insert(0, ElratraCloudClient.Account);
            // The "sovacloud" row shows the signed-in email, or a fixed localized text when signed
            // out, instead of a login.
            foreach (var account in accounts)
                _rows.Add(ConnectionUi.AccountRow(
                    account.Label,
                    account.Provider == "sovacloud"
                        ? (CloudAccountService.Current.IsSignedIn ? CloudAccountService.Current.Email : L.Get("S0419"))
                        : account.Login,
                    DocumentCloudClient.ProviderMark(account.Provider), DocumentCloudClient.ProviderColor(account.Provider),
                    async () =>
                    {
                        if (_busy) return;
                        _busy = true;
                        try
                        {
                            var page = new CloudStorageSettingsPage(account);
                            // Refreshing on disappear picks up a renamed or removed account after
                            // the modal closes.
                            page.Disappearing += (_, _) => _ = RefreshAsync();
                            await Navigation.PushModalAsync(page);
                        }
                        catch
                        {
                            var page = Window?.Page;
                            // The alert needs a hosting page; without a window the failure passes
                            // with no message.
                            if (page is not null)
                                await AppDialogs.AlertAsync(page, L.Get("S0896"), L.Get("S0764"), L.Get("S0463"));
                        }
                        finally
                        {
                            // _busy is cleared once the push completes, not when the page closes.
                            _busy = false;
                        }
                    },
                    null, null, null, account.Provider == "sovacloud"));
            if (_rows.Count == 0)
                _rows.Add(DocumentUi.Text(L.Get("S1203"), 14, false, true));
        }
        catch
        {
            // The error line follows the divider and any rows already added before the failure.
            _rows.Add(DocumentUi.Text(L.Get("S0800"), 14, false, true));
        }
    }

    private async Task AddAsync()
    {
        if (_busy) return;
        _busy = true;
        try
        {
            var page = new DocumentCloudConnectPage();
            // Refresh only when a connection really was made.
            page.Disappearing += (_, _) => { if (page.Connected) _ = RefreshAsync(); };
            // A plain push rather than a modal one, unlike account settings; Connected is read
            // only when the page goes away.
            await Navigation.PushAsync(page);
        }
        catch
        {
            var page = Window?.Page;
            if (page is not null)
                await AppDialogs.AlertAsync(page, L.Get("S0896"), L.Get("S0766"), L.Get("S0463"));
        }
        finally
        {
            _busy = false;
        }
    }
}
