/*
 * Lets the signed-in owner list, add, edit and remove assistant connections, using a list view and
 * an edit form that take turns being visible on one page. ShowList rebuilds the rows from
 * AssistantConnections, Edit fills the form for a new or existing entry, and SaveAsync and
 * RemoveAsync write changes back, then return to the list. The _busy flag blocks navigation and
 * re-entry while a save or remove is awaiting. The Current check is repeated after awaits, so that
 * a change of account stops the action. The key field is cleared on every exit path so the secret
 * does not stay in the UI.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls;
using VelriLia.Services;

namespace VelriLia.Views;

public sealed class AssistantConnectionsPage : EmbeddedSettingsPage
{
    /// <summary>
    /// Ordered to match the picker's items, so a picker index maps straight to a scope value and
    /// back.
    /// </summary>
    private static readonly string[] Scopes =
    [
        "GIGACHAT_API_PERS", "GIGACHAT_API_B2B", "GIGACHAT_API_CORP"
    ];

    private readonly string _owner;
    private readonly VerticalStackLayout _list = new() { Spacing = 8 };
    private readonly VerticalStackLayout _form = new() { Spacing = 10, IsVisible = false };
    private readonly Label _status = DocumentUi.Text(string.Empty, 13, false, true);
    private readonly Entry _name = Field(L.Get("S0676"), 60);
    private readonly Entry _key = Field(L.Get("S0029"), 8192, true);
    private readonly Entry _folder = Field(L.Get("S0038"), 100);
    private readonly Entry _model = Field(L.Get("S0646"), 120);
    private readonly Picker _scope = new()
    {
        Title = L.Get("S1544"),
        ItemsSource = new[] { L.Get("S1651"), L.Get("S0501"), L.Get("S0502") },
        SelectedIndex = 0
    };
    private AssistantConnection? _editing;
    /// <summary>
    /// Chooses which form fields are shown and which values are saved; Edit sets it before the form
    /// opens.
    /// </summary>
    private string _provider = "yandex";
    private bool _busy;

    /// <summary>
    /// True only while an account is signed in and its email equals the owner this page was built
    /// for.
    /// </summary>
    private bool Current => CloudAccountService.Current.IsSignedIn
        && CloudAccountService.Current.Email == _owner;

    public AssistantConnectionsPage(string owner)
    {
        _owner = owner;
        DocumentUi.Surface(this, false);
        NavigationPage.SetHasNavigationBar(this, false);
        var root = new Grid
        {
            RowDefinitions = new() { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) },
            MaximumWidthRequest = 420,
            HorizontalOptions = LayoutOptions.Start
        };
        var header = new Grid { Padding = DocumentUi.PageHeaderPadding, ColumnDefinitions = new() { new ColumnDefinition(new GridLength(40)), new ColumnDefinition(GridLength.Star) }, ColumnSpacing = 6 };
        RegisterHeader(header);
        header.Add(DocumentUi.IconButton(ThinIcon.Back, L.Get("S0664"), async () => await BackAsync()));
        header.Add(DocumentUi.PageTitle(L.Get("S0847")), 1, 0);
        root.Add(header);
        var stack = new VerticalStackLayout { Padding = new Thickness(16, 0, 16, 20), Spacing = 10 };
        stack.Add(_list);
        _form.Add(DocumentUi.Text(L.Get("S0666"), 13, true));
        _form.Add(DocumentUi.Card(_name, 10));
        _form.Add(DocumentUi.Text(L.Get("S0586"), 12, false, true));
        _form.Add(DocumentUi.Card(_key, 10));
        _form.Add(_scope);
        _form.Add(_folder);
        _form.Add(_model);
        _form.Add(DocumentUi.Button(L.Get("S0555"), async () =>
        {
            try
            {
                await Launcher.Default.OpenAsync(_provider == "yandex" ? "https://aistudio.yandex.ru/ru/docs/ai-studio/operations/generation/completions-function" : "https://developers.sber.ru/docs/ru/gigachat/quickstart/ind-using-api");
            }
            catch
            {
                _status.Text = L.Get("S0755");
            }
        }, false));
        _form.Add(DocumentUi.Button(L.Get("S1503"), async () => await SaveAsync(), true));
        _form.Add(DocumentUi.Button(L.Get("S0994"), ShowList, false));
        stack.Add(_form);
        stack.Add(_status);
        root.Add(new ScrollView { Content = stack }, 0, 1);
        Content = root;
        // Embedded pages drop the fixed width (-1); otherwise the width is capped, e.g. Width 600
        // gives 420 and Width 360 gives 360.
        SizeChanged += (_, _) => root.WidthRequest = IsEmbedded ? -1 : Math.Min(420, Math.Max(0, Width));
    }

    /// <summary>
    /// Builds an entry with a length limit and theme-dependent text and placeholder colours; secret
    /// entries mask their input.
    /// </summary>
    private static Entry Field(string placeholder, int length, bool secret = false)
    {
        Entry value = new() { Placeholder = placeholder, MaxLength = length, IsPassword = secret, FontSize = 14, HeightRequest = 44 };
        value.SetAppThemeColor(Entry.TextColorProperty, Colors.Black, Colors.White);
        value.SetAppThemeColor(Entry.PlaceholderColorProperty, Color.FromArgb("#526E87"), Color.FromArgb("#9AB1C1"));
        return value;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await ActivateAsync();
    }

    internal override Task ActivateEmbeddedAsync() => ActivateAsync();

    /// <summary>
    /// Runs the owner's migration first, so the list built afterwards reflects migrated data; any
    /// failure only sets the status text.
    /// </summary>
    private async Task ActivateAsync()
    {
        try
        {
            await AssistantConnections.MigrateAsync(_owner);
            if (Current) ShowList();
        }
        catch
        {
            _status.Text = L.Get("S0799");
        }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Keeps the typed key while the page is still on the modal stack, and clears it once the
        // page has actually left.
        if (!Navigation.ModalStack.Contains(this)) _key.Text = "";
    }

    internal override void DeactivateEmbedded() => _key.Text = "";

    protected override bool OnBackButtonPressed()
    {
        // Returning true consumes the back press, so a save or remove in progress cannot be left
        // mid-way.
        if (_busy) return true;
        if (_form.IsVisible) { ShowList(); return true; }
        _key.Text = "";
        return base.OnBackButtonPressed();
    }

    private async Task BackAsync()
    {
        if (!_busy)
        {
            if (_form.IsVisible) ShowList();
            else
            {
                _key.Text = "";
                await CloseSettingsAsync();
            }
        }
    }

    private void ShowList()
    {
        // Callers that need a refresh after finishing work must reset _busy first, or this returns
        // without redrawing.
        if (_busy) return;
        _key.Text = "";
        _status.Text = "";
        _list.IsVisible = true;
        _form.IsVisible = false;
        _list.Clear();
        foreach (AssistantConnection connection in AssistantConnections.List(_owner))
        {
            Grid row = new() { ColumnDefinitions = new() { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto) }, ColumnSpacing = 6 };
            row.Add(new VerticalStackLayout { Spacing = 4, Children =
            {
                DocumentUi.Text(connection.Name, 14, true),
                DocumentUi.Text(connection.Provider switch { "builtin" => L.Get("S0582"), "sber" => L.Get("S0053"), _ => L.Get("S1700")}, 12, false, true)
            }});
            // The built-in connection gets no edit or delete buttons.
            if (connection.Id != "builtin")
            {
                row.Add(DocumentUi.IconButton(ThinIcon.Edit, L.Get("S0511"), () => Edit(connection.Provider, connection)), 1, 0);
                row.Add(DocumentUi.IconButton(ThinIcon.Delete, L.Get("S1600"), async () => await RemoveAsync(connection)), 2, 0);
            }
            _list.Add(DocumentUi.Card(row, 12));
        }
        _list.Add(DocumentUi.Button(L.Get("S1172"), async () =>
        {
            string? c = await AppDialogs.ActionSheetAsync(DialogOwner, L.Get("S1172"), L.Get("S0994"), null, L.Get("S1702"), L.Get("S0053"));
            // The chosen label is compared with the same localized strings passed in, so
            // cancelling or dismissing (null) opens nothing.
            if (Current && (c == L.Get("S1702") || c == L.Get("S0053"))) Edit(c == L.Get("S1702") ? "yandex" : "sber", null);
        }, true));
        _list.Add(DocumentUi.Text(L.Get("S0648"), 12, false, true));
    }

    private void Edit(string provider, AssistantConnection? connection)
    {
        // A changed or signed-out account cannot open the form.
        if (_busy || !Current) return;
        _provider = provider;
        _editing = connection;
        _key.Text = "";
        _name.Text = connection?.Name ?? (provider == "yandex" ? L.Get("S0655") : L.Get("S0654"));
        // For an existing connection the key is left empty and the placeholder changes, since a
        // blank key on save keeps the current secret.
        _key.Placeholder = connection is null ? provider == "sber" ? "Authorization key" : L.Get("S0029") : L.Get("S0584");
        // An unknown or missing scope makes IndexOf return -1, which is clamped to the first
        // scope.
        _scope.SelectedIndex = Math.Max(0, Array.IndexOf(Scopes, connection?.Scope ?? Scopes[0]));
        _folder.Text = connection?.Folder ?? "";
        _model.Text = connection?.Model ?? "yandexgpt/rc";
        _scope.IsVisible = provider == "sber";
        _folder.IsVisible = _model.IsVisible = provider == "yandex";
        _list.IsVisible = false;
        _form.IsVisible = true;
        _status.Text = "";
    }

    private async Task SaveAsync()
    {
        if (_busy || !Current) return;
        _busy = true;
        _form.IsEnabled = false;
        try
        {
            // Editing keeps the existing Id; a new entry gets a GUID in "N" form, 32 hex digits
            // with no hyphens.
            AssistantConnection connection = new(_editing?.Id ?? Guid.NewGuid().ToString("N"), _name.Text?.Trim() ?? "",
                _provider, Scopes[Math.Max(0, _scope.SelectedIndex)], _folder.Text?.Trim() ?? "", _model.Text?.Trim() ?? "");
            string? secret = _key.Text;
            // When editing with the key field left blank, the secret already held for this
            // connection is fetched and saved again.
            if (string.IsNullOrWhiteSpace(secret) && _editing is not null)
                secret = await AssistantConnections.SecretAsync(_owner, _editing);
            // The account may have changed during the await; returning here still runs the finally
            // block.
            if (!Current) return;
            await AssistantConnections.SaveAsync(_owner, connection, secret ?? "");
            _key.Text = "";
            // Cleared before ShowList because ShowList refuses to run while busy; the status is
            // set after it, since ShowList blanks the status.
            _busy = false;
            ShowList();
            _status.Text = L.Get("S1155");
        }
        catch (Exception exception)
        {
            // InvalidOperationException messages are shown as they are; any other failure gets a
            // generic message.
            _status.Text = exception is InvalidOperationException ? exception.Message : L.Get("S0821");
        }
        finally
        {
            _busy = false;
            _form.IsEnabled = true;
        }
    }

    private async Task RemoveAsync(AssistantConnection connection)
    {
        // Current is checked both before and after the confirmation dialog, because the account
        // can change while the dialog is open.
        if (_busy || !Current || !await AppDialogs.AlertAsync(DialogOwner, L.Get("S1601"), L.Get("S0580"), L.Get("S1572"), L.Get("S0994"))
            || !Current) return;
        _busy = true;
        // _busy is reset inside the try so ShowList can redraw the list; finally resets it again
        // if the remove throws.
        try { await AssistantConnections.RemoveAsync(_owner, connection.Id); _busy = false; ShowList(); }
        catch { _status.Text = L.Get("S0830"); }
        finally { _busy = false; }
    }
}
