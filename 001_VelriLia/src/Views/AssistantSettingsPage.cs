/*
 * Builds a modal settings page where the account named by the owner string picks one of two
 * assistant providers and, for the second, a scope and an API key, which it can check, save or
 * remove through AssistantProviderSettings and GigaChatClient. The constructor builds a grid with
 * a header, a scrolling form and an overlay holding one popup that both option pickers reuse.
 * Select shows or hides the key form, and Busy disables the content while an async action runs.
 * Each action rechecks Current, so work stops if the signed-in account changes or the page's
 * lifetime token is cancelled. Leaving the page through the header back button, the hardware back
 * button or dropping off the modal stack cancels that token and clears the typed key.
 */
using Microsoft.Maui.Layouts;
using VelriLia.Behaviors;
using VelriLia.Services;

namespace VelriLia.Views;

public sealed class AssistantSettingsPage : ContentPage
{
    /// <summary>
    /// Email the page was opened for; Current compares it with the signed-in account, and every
    /// settings call is keyed on it.
    /// </summary>
    readonly string _owner;
    /// <summary>
    /// Masked key entry with input capped at 8192 characters; its Text is cleared on each exit path
    /// and after a save or removal.
    /// </summary>
    readonly Entry _key = new() { IsPassword = true, Placeholder = L.Get("S0271"), MaxLength = 8192, HeightRequest = 48 };
    /// <summary>
    /// Indexes both Scopes and ScopeNames, two parallel arrays of three entries.
    /// </summary>
    int _scopeIndex;
    readonly Label _status = DocumentUi.Text("", 13);
    readonly VerticalStackLayout _form = new() { Spacing = 8 };
    readonly VerticalStackLayout _content = new() { Padding = new Thickness(16, 4, 16, 20), Spacing = 8 };
    readonly Label _providerValue = DocumentUi.Text("", 12);
    readonly ContentView _providerIcon = new();
    readonly Label _scopeValue = DocumentUi.Text("", 12);
    /// <summary>
    /// Row 0 holds the header and row 1 the scroll view; the overlay spans both rows so the popup
    /// can sit anywhere over the pane.
    /// </summary>
    readonly Grid _pane = new() { HorizontalOptions = LayoutOptions.Start, RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) } };
    /// <summary>
    /// Hidden by default and drawn above the pane; it closes on an outside tap, on scroll, on
    /// resize and when Busy runs.
    /// </summary>
    readonly AbsoluteLayout _overlay = new() { IsVisible = false, ZIndex = 20 };
    readonly Border _popup = new() { StrokeThickness = 1, StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 }, Padding = 6 };
    readonly Border _statusCard;
    /// <summary>
    /// Its token goes to the key check, and its cancellation flag is part of Current.
    /// </summary>
    readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// True when the second provider is chosen; _busy blocks re-entry into actions, and _loaded
    /// makes the key lookup in OnAppearing run once.
    /// </summary>
    bool _selectedSber;
    bool _busy;
    bool _loaded;

    public AssistantSettingsPage(string owner)
    {
        _owner = owner;
        // Reads the stored provider; the Select call at the end of the constructor applies it to
        // the visible controls.
        _selectedSber = AssistantProviderSettings.IsSber(owner);
        DocumentUi.Surface(this);
        Shell.SetNavBarIsVisible(this, false);
        NavigationPage.SetHasNavigationBar(this, false);
        Grid header = new() { ColumnDefinitions = { new ColumnDefinition(new GridLength(40)), new ColumnDefinition(GridLength.Star) }, ColumnSpacing = 6, Padding = DocumentUi.PageHeaderPadding };
        header.Add(DocumentUi.IconButton(ThinIcon.Back, L.Get("S0664"), async () =>
        {
            // Back is ignored while an action is running.
            if (_busy) return;
            _lifetime.Cancel(); _key.Text = "";
            await Navigation.PopModalAsync();
        }));
        header.Add(DocumentUi.PageTitle(L.Get("S0697")), 1, 0); _pane.Add(header);
        _content.Add(Section(L.Get("S1150")));
        // Declared as null! first so the tap lambda can capture the row as the popup anchor; the
        // lambda only runs on a tap, after the assignment.
        Border providerRow = null!;
        // Index 0 is the first provider and index 1 the second, so the checked index comes from
        // _selectedSber; providers: true swaps the generic icons for ProviderIcon images.
        providerRow = Row(ThinIcon.Assistant, L.Get("S0848"), _providerValue, () => ShowOptions(providerRow, [L.Get("S1714"), L.Get("S1360")], [ThinIcon.Assistant, ThinIcon.User], _selectedSber ? 1 : 0, i => Select(i == 1), true), selector: true, customIcon: _providerIcon);
        _content.Add(providerRow);
        _form.Add(Section("GigaChat 2 Lite"));
        _form.Add(DocumentUi.Text(L.Get("S0692"), 12));
        // Array.IndexOf returns -1 for a stored scope that is not one of the three, and Math.Max
        // turns that into 0, the first scope.
        _scopeIndex = Math.Max(0, Array.IndexOf(Scopes, AssistantProviderSettings.Scope(owner)));
        _scopeValue.Text = ScopeNames[_scopeIndex];
        Border scopeRow = null!;
        // Picking a scope only changes the in-memory index and label; nothing is stored until
        // SaveAsync.
        scopeRow = Row(ThinIcon.User, L.Get("S1543"), _scopeValue, () => ShowOptions(scopeRow, ScopeNames, [ThinIcon.User, ThinIcon.Document, ThinIcon.Performance], _scopeIndex, i => { _scopeIndex = i; _scopeValue.Text = ScopeNames[i]; }), selector: true);
        _form.Add(scopeRow); _form.Add(Section(L.Get("S0579")));
        _key.SetAppThemeColor(Entry.TextColorProperty, Colors.Black, Colors.White);
        _key.SetAppThemeColor(Entry.PlaceholderColorProperty, Color.FromArgb("#526E87"), Color.FromArgb("#9AB1C1"));
        _key.FontSize = 13;
        Border keyCard = DocumentUi.Card(_key, new Thickness(12, 2)); keyCard.StrokeThickness = 1; keyCard.SetAppThemeColor(Border.StrokeProperty, Color.FromArgb("#B8D0DF"), Color.FromArgb("#49616F")); _form.Add(keyCard);
        _form.Add(DocumentUi.Text(L.Get("S0036"), 12));
        // If the launcher throws, a status message is shown and the exception goes no further.
        Label guide = DocumentUi.Text(L.Get("S0555"), 13, false, false); guide.TextDecorations = TextDecorations.Underline; guide.HorizontalOptions = LayoutOptions.Start; guide.Padding = new Thickness(0, 4); TapGestureRecognizer guideTap = new(); guideTap.Tapped += async (_, _) => { try { await Launcher.Default.OpenAsync("https://assistant-guide.example/"); } catch { _status.Text = L.Get("S0770"); } }; guide.GestureRecognizers.Add(guideTap); ClickableHover.SetIsEnabled(guide, true); _form.Add(guide);
        _form.Add(Section(L.Get("S1621"))); _form.Add(Row(ThinIcon.Refresh, L.Get("S1278"), null, async () => await CheckAsync()));
        _form.Add(Row(ThinIcon.Delete, L.Get("S1593"), null, async () => await RemoveAsync(), danger: true));
        _content.Add(_form);
        _statusCard = DocumentUi.Card(_status, new Thickness(12));
        _statusCard.Margin = new Thickness(0, 6, 0, 2);
        _statusCard.IsVisible = false;
        // Every assignment to _status.Text raises this handler, so the card is visible exactly
        // when the text is not blank.
        _status.PropertyChanged += (_, e) => { if (e.PropertyName == "Text") _statusCard.IsVisible = !string.IsNullOrWhiteSpace(_status.Text); };
        _content.Add(_statusCard);
        Button save = DocumentUi.Button(L.Get("S1491"), async () => await SaveAsync());
        save.Margin = new Thickness(0, 8, 0, 0); _content.Add(save);
        ScrollView scroll = new() { Content = _content };
        // The popup position is computed from the scroll offset when it opens, so scrolling hides
        // it rather than leaving it misplaced.
        scroll.Scrolled += (_, _) => _overlay.IsVisible = false;
        _pane.Add(scroll, 0, 1);
        // Transparent full-overlay box behind the popup; bounds (0,0,1,1) with
        // AbsoluteLayoutFlags.All stretch it over the whole overlay, so any tap outside the popup
        // closes it.
        BoxView close = new() { Color = Colors.Transparent, BackgroundColor = Colors.Transparent };
        TapGestureRecognizer closeTap = new(); closeTap.Tapped += (_, _) => _overlay.IsVisible = false; close.GestureRecognizers.Add(closeTap);
        AbsoluteLayout.SetLayoutBounds(close, new Rect(0, 0, 1, 1)); AbsoluteLayout.SetLayoutFlags(close, AbsoluteLayoutFlags.All);
        _overlay.Add(close); DocumentUi.Surface(_popup);
        _popup.SetAppThemeColor(Border.StrokeProperty, Color.FromArgb("#B8D0DF"), Color.FromArgb("#344A58"));
        _popup.Shadow = new Shadow { Brush = Colors.Black, Opacity = 0.22f, Radius = 12, Offset = new Point(0, 4) };
        _overlay.Add(_popup); _pane.Add(_overlay); Grid.SetRowSpan(_overlay, 2);
        Grid shell = new(); shell.Children.Add(_pane); Content = shell;
        // The pane width is Width clamped to the range 0 to 402, e.g. 800 gives 402 and 300 gives
        // 300; the overlay hides because its bounds were computed for the old size.
        SizeChanged += (_, _) => { _pane.WidthRequest = Math.Min(402, Math.Max(0, Width)); _overlay.IsVisible = false; };
        Select(_selectedSber);
    }

    static Label Section(string text) { var l = DocumentUi.Text(text, 14, true); l.Margin = new Thickness(0, 12, 0, 4); return l; }
    /// <summary>
    /// Fits a 20-pixel image into a 24-pixel white circle, clipped by an ellipse of radius 12
    /// centred at (12,12).
    /// </summary>
    static View ProviderIcon(bool sber)
    {
        Image image = new() { Source = sber ? "assistant_gigachat.png" : "assistant_yandex.png", Aspect = Aspect.AspectFit, WidthRequest = 20, HeightRequest = 20, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center };
        SemanticProperties.SetDescription(image, sber ? "GigaChat" : L.Get("S1699"));
        Border icon = new() { Content = image, WidthRequest = 24, HeightRequest = 24, Padding = 2, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center, StrokeThickness = 0, BackgroundColor = Colors.White, StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 }, Clip = new Microsoft.Maui.Controls.Shapes.EllipseGeometry { Center = new Point(12, 12), RadiusX = 12, RadiusY = 12 } };
        return icon;
    }

    /// <summary>
    /// Makes a tappable card with three columns: a 24-wide icon, the text and a 44-wide trailing
    /// glyph. customIcon replaces the themed icon. danger colours the icon and title red and drops
    /// the trailing glyph; otherwise the glyph is a chevron for selectors and an external-link mark
    /// for the rest.
    /// </summary>
    static Border Row(ThinIcon icon, string title, Label? subtitle, Action action, bool selector = false, bool danger = false, View? customIcon = null)
    {
        Grid g = new() { Padding = new Thickness(14, 12), ColumnSpacing = 12, ColumnDefinitions = { new ColumnDefinition(new GridLength(24)), new ColumnDefinition(GridLength.Star), new ColumnDefinition(new GridLength(44)) } };
        ThinIconView image = new() { Icon = icon, WidthRequest = 22, HeightRequest = 22, VerticalOptions = LayoutOptions.Center };
        image.SetAppThemeColor(ThinIconView.IconColorProperty, Color.FromArgb(danger ? "#B42332" : "#0B2854"), Color.FromArgb(danger ? "#FF9696" : "#F4F8FC"));
        g.Add(customIcon ?? image);
        Label t = DocumentUi.Text(title, 14, false, false);
        if (danger) t.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#B42332"), Color.FromArgb("#FF9696"));
        VerticalStackLayout texts = new() { Spacing = 4, VerticalOptions = LayoutOptions.Center }; texts.Add(t); if (subtitle is not null) texts.Add(subtitle); g.Add(texts, 1, 0);
        if (!danger) g.Add(new ThinIconView { Icon = selector ? ThinIcon.ChevronDown : ThinIcon.ExternalLink, HasPlate = true, WidthRequest = 44, HeightRequest = 44, VerticalOptions = LayoutOptions.Center, IconColor = ThemeService.Muted }, 2, 0);
        Border row = DocumentUi.Card(g); TapGestureRecognizer tap = new(); tap.Tapped += (_, _) => action(); row.GestureRecognizers.Add(tap); SemanticProperties.SetDescription(row, title); ClickableHover.SetIsEnabled(row, true); return row;
    }

    /// <summary>
    /// Every action checks this before starting, and some check it again after an await, because
    /// the account or lifetime can change meanwhile.
    /// </summary>
    bool Current() => CloudAccountService.Current.IsSignedIn && CloudAccountService.Current.Email == _owner && !_lifetime.IsCancellationRequested;

    /// <summary>
    /// Fills the shared popup with one row per label and shows it next to the anchor. icons is read
    /// at each label index, so it needs at least as many entries as labels. A tap hides the overlay
    /// and then passes the row's index to apply.
    /// </summary>
    void ShowOptions(View anchor, string[] labels, ThinIcon[] icons, int selected, Action<int> apply, bool providers = false)
    {
        if (_busy) return;
        VerticalStackLayout list = new() { Spacing = 2 };
        for (int i = 0; i < labels.Length; i++)
        {
            // Local copy so each tap closure keeps its own index, not the loop variable.
            int index = i;
            Grid row = new() { Padding = new Thickness(10, 0), HeightRequest = 44, ColumnSpacing = 10, ColumnDefinitions = { new ColumnDefinition(new GridLength(24)), new ColumnDefinition(GridLength.Star), new ColumnDefinition(new GridLength(18)) } };
            ThinIconView rowIcon = new() { Icon = icons[i], WidthRequest = 22, HeightRequest = 22, VerticalOptions = LayoutOptions.Center };
            rowIcon.SetAppThemeColor(ThinIconView.IconColorProperty, Color.FromArgb("#0B2854"), Colors.White);
            // In provider mode, index 1 gets the second provider's image and any other index gets
            // the first.
            row.Add(providers ? ProviderIcon(i == 1) : rowIcon);
            row.Add(DocumentUi.Text(labels[i], 13, false, false), 1, 0);
            row.Add(new ThinIconView { Icon = ThinIcon.Check, IsVisible = i == selected, WidthRequest = 18, HeightRequest = 18, VerticalOptions = LayoutOptions.Center, IconColor = ThemeService.Accent }, 2, 0);
            Border item = DocumentUi.Card(row);
            item.BackgroundColor = i == selected ? ThemeService.SelectionBackground : Colors.Transparent;
            TapGestureRecognizer tap = new(); tap.Tapped += (_, _) => { _overlay.IsVisible = false; apply(index); };
            item.GestureRecognizers.Add(tap);
            ClickableHover.SetIsEnabled(item, true);
            list.Add(item);
        }
        _popup.Content = list;
        // Walks up from the anchor to _pane, adding each element's Y and subtracting the ScrollY
        // of any ScrollView it passes, which gives the anchor's top in pane coordinates.
        double anchorY = 0; Element? cursor = anchor;
        while (cursor is not null && cursor != _pane)
        {
            if (cursor is VisualElement visual) anchorY += visual.Y;
            cursor = cursor.Parent;
            if (cursor is ScrollView scroll) anchorY -= scroll.ScrollY;
        }
        // Width is the pane width minus 32, capped at 332 and at least 1; height is 46 per option
        // plus 10, so three options give 148.
        double width = Math.Max(1, Math.Min(332, _pane.Width - 32)), height = labels.Length * 46 + 10;
        double y = anchorY + anchor.Height + 4;
        // If the popup would run past 8 pixels above the pane's bottom, it flips above the anchor.
        if (y + height > _pane.Height - 8) y = anchorY - height - 4;
        // Right-aligned 16 pixels from the pane edge but never left of 16, e.g. pane 402 gives x =
        // 54. y is clamped between 8 and pane height minus popup height minus 8, and the inner
        // Math.Max keeps that upper bound at least 8 when the pane is shorter than the popup.
        AbsoluteLayout.SetLayoutBounds(_popup, new Rect(Math.Max(16, _pane.Width - width - 16), Math.Clamp(y, 8, Math.Max(8, _pane.Height - height - 8)), width, height));
        _overlay.IsVisible = true;
    }

    protected override bool OnBackButtonPressed() { _lifetime.Cancel(); _key.Text = ""; return base.OnBackButtonPressed(); }

    protected override async void OnAppearing()
    {
        base.OnAppearing(); if (_loaded) return; _loaded = true;
        // The placeholder only shows whether a key is stored; the stored value never enters the
        // entry.
        try { _key.Placeholder = string.IsNullOrEmpty(await AssistantProviderSettings.GetKeyAsync(_owner)) ? L.Get("S0271") : L.Get("S0583"); }
        catch { _status.Text = L.Get("S0797"); }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Also fires when another page is pushed on top, so cancellation happens only once this
        // page is off the modal stack.
        if (!Navigation.ModalStack.Contains(this)) { _lifetime.Cancel(); _key.Text = ""; }
    }

    /// <summary>
    /// The form is visible only for the second provider, and each call replaces the status text,
    /// overwriting earlier messages.
    /// </summary>
    void Select(bool sber) { _selectedSber = sber; _form.IsVisible = sber; _providerValue.Text = sber ? L.Get("S1360") : L.Get("S1714"); _providerIcon.Content = ProviderIcon(sber); _status.Text = sber ? L.Get("S0368") : L.Get("S0096"); }
    void Busy(bool value) { _busy = value; _content.IsEnabled = !value; _overlay.IsVisible = false; }
    static readonly string[] ScopeNames = [L.Get("S1651"), L.Get("S0501"), L.Get("S0502")];
    /// <summary>
    /// Scope strings passed to the check and saved with the settings, in the same order as
    /// ScopeNames.
    /// </summary>
    static readonly string[] Scopes = ["GIGACHAT_API_PERS", "GIGACHAT_API_B2B", "GIGACHAT_API_CORP"];

    /// <summary>
    /// Cancellation gets its own status, an InvalidOperationException shows its own message, other
    /// errors show a generic one, and finally always clears the busy state.
    /// </summary>
    async Task CheckAsync()
    {
        if (_busy || !Current()) return;
        Busy(true); _status.Text = L.Get("S1301");
        try
        {
            // A typed key takes precedence; a blank entry falls back to the stored key.
            string? key = string.IsNullOrWhiteSpace(_key.Text) ? await AssistantProviderSettings.GetKeyAsync(_owner) : _key.Text;
            if (string.IsNullOrWhiteSpace(key)) throw new InvalidOperationException(L.Get("S0185"));
            await new GigaChatClient().CheckAsync(key, Scopes[_scopeIndex], _lifetime.Token);
            // If the page is no longer current, the checking message stays in place.
            if (Current()) _status.Text = L.Get("S1154");
        }
        catch (OperationCanceledException) { _status.Text = L.Get("S1281"); }
        catch (Exception ex) { _status.Text = ex is InvalidOperationException ? ex.Message : L.Get("S0793"); }
        finally { Busy(false); }
    }

    async Task SaveAsync()
    {
        if (_busy || !Current()) return;
        Busy(true);
        // A key is sent only for the second provider and null otherwise; the entry is cleared
        // after the save, and the page closes only if it is still current.
        try { await AssistantProviderSettings.SaveAsync(_owner, _selectedSber, Scopes[_scopeIndex], _selectedSber ? _key.Text : null); _key.Text = ""; if (Current()) await Navigation.PopModalAsync(); }
        catch (Exception ex) { _status.Text = ex is InvalidOperationException ? ex.Message : L.Get("S0818"); }
        finally { Busy(false); }
    }

    async Task RemoveAsync()
    {
        // Current is checked again after the confirmation dialog because the account can change
        // while it is open.
        if (_busy || !Current() || !await AppDialogs.AlertAsync(this, L.Get("S1594"), L.Get("S0581"), L.Get("S1572"), L.Get("S0994")) || !Current()) return;
        // Resets the placeholder and switches to the first provider, which hides the key form and
        // replaces the status text.
        try { AssistantProviderSettings.RemoveKey(_owner); _key.Text = ""; _key.Placeholder = L.Get("S0271"); Select(false); }
        catch { _status.Text = L.Get("S0829"); }
    }
}
