/*
 * Edits a working copy of one home widget in a modal page and writes it back into the stored
 * widget list. The constructor builds a header, a scrollable form and one shared overlay, then
 * calls Render, which rebuilds every form row from the current draft. Tapping a choice row opens
 * its options inside the overlay. Picking an option replaces the draft with a `with` copy and
 * re-renders, so the form always mirrors the draft. Save loads the list, replaces or appends the
 * entry by Id, stores the list and closes the page.
 */
using Microsoft.Maui.Controls.Shapes;
using VelriLia.Behaviors;
using VelriLia.Services;

namespace VelriLia.Views;

/// <summary>Bearbeitungsseite für ein sichtbares Widget: Typ, Quelle, Zeiträume, Limit und Anzeigeart in eigenem klaren Ablauf.</summary>
public sealed partial class HomeWidgetEditorPage : ContentPage
{
    /// <summary>
    /// Working copy of the widget. Every edit replaces it through a `with` expression, and nothing
    /// is persisted until Save runs.
    /// </summary>
    private HomeWidget _draft;
    private readonly IReadOnlyList<string> _accounts;
    private readonly VerticalStackLayout _form = new() { Spacing = 10, Padding = new Thickness(16, 4, 16, 20) };
    /// <summary>
    /// A single dimming layer, hidden at first, that every choice row reuses for its option dialog.
    /// Its ZIndex keeps it above the form.
    /// </summary>
    private readonly Grid _overlay = new() { IsVisible = false, BackgroundColor = Color.FromArgb("#66000000"), Padding = 16, ZIndex = 10 };
    /// <summary>
    /// Blocks a second Save from running while the first is still awaiting the modal pop.
    /// </summary>
    private bool _saving;

    public HomeWidgetEditorPage(HomeWidget item, IReadOnlyList<string> accounts)
    {
        _draft = item;
        _accounts = accounts;
        DocumentUi.Surface(this);
        Shell.SetNavBarIsVisible(this, false);
        NavigationPage.SetHasNavigationBar(this, false);
        var header = new Grid
        {
            Padding = DocumentUi.PageHeaderPadding,
            ColumnDefinitions = new() { new(40), new(GridLength.Star) },
            ColumnSpacing = 6
        };
        header.Add(DocumentUi.IconButton(ThinIcon.Back, L.Get("S0664"), async () => await Navigation.PopModalAsync()));
        // Any type other than "mail" gets the second title.
        header.Add(DocumentUi.PageTitle(item.Type == "mail" ? L.Get("S0217") : L.Get("S0216")), 1, 0);
        var layout = new Grid { MaximumWidthRequest = 480, HorizontalOptions = LayoutOptions.Start, RowDefinitions = new() { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) } };
        layout.Add(header);
        layout.Add(new ScrollView { Content = _form }, 0, 1);
        // Spanning both rows lets the dialog cover the header as well as the form.
        Grid.SetRowSpan(_overlay, 2);
        layout.Add(_overlay);
        Content = layout;
        Render();
    }

    /// <summary>Item kinds come fixed from the design — no free text, no persistent overlay.</summary>
    private View Choice(string title, string value, string[] labels, int selected, Action<int> apply)
    {
        var box = new Grid { ColumnDefinitions = new() { new(GridLength.Star), new(18) }, ColumnSpacing = 10, Padding = 12, MinimumHeightRequest = 58 };
        var texts = new VerticalStackLayout { Spacing = 4 };
        texts.Add(DocumentUi.Text(title, 12, muted: true));
        texts.Add(DocumentUi.Text(value, 14));
        box.Add(texts);
        box.Add(new ThinIconView { Icon = ThinIcon.ChevronDown, WidthRequest = 18, HeightRequest = 18, VerticalOptions = LayoutOptions.Center, IconColor = ThemeService.Muted }, 1, 0);
        var tap = new TapGestureRecognizer();
        tap.Tapped += (_, _) =>
        {
            var selection = new VerticalStackLayout { Spacing = 4 };
            selection.Add(DocumentUi.Text(title, 16, semibold: true));
            for (var i = 0; i < labels.Length; i++)
            {
                // The loop variable is copied because a for-loop closure shares it. Without the
                // copy, every button would see i == labels.Length and index past the array.
                var index = i;
                // The current option gets a check mark and the highlighted style. Choosing an
                // option closes the dialog, applies the choice to the draft, then rebuilds the
                // form so this row shows the new value.
                selection.Add(DocumentUi.Button((i == selected ? "✓  " : "") + labels[i], () => { _overlay.IsVisible = false; apply(index); Render(); }, i == selected));
            }
            selection.Add(DocumentUi.Button(L.Get("S0994"), () => _overlay.IsVisible = false, false));
            // The overlay is shared, so the previous row's dialog has to be removed first.
            _overlay.Clear();
            var dialog = DocumentUi.Card(new ScrollView { Content = selection }, 12);
            dialog.VerticalOptions = LayoutOptions.Center;
            // Height is capped relative to the page but never falls below 200. For example, a
            // 600-high page gives 520, while Height is -1 before layout, which gives 200.
            dialog.MaximumHeightRequest = Math.Max(200, Height - 80);
            _overlay.Add(dialog);
            _overlay.IsVisible = true;
        };
        box.GestureRecognizers.Add(tap);
        ClickableHover.SetIsEnabled(box, true);
        return DocumentUi.Card(box);
    }

    /// <summary>
    /// Rebuilds the form from the draft: a mail widget picks its account (index 0 is every
    /// account), what it shows and its grouping; a calendar widget its period, kind and display.
    /// Both end with the limit and Save.
    /// </summary>
    private void Render()
    {
        _form.Clear();
        void Add(string title, string[] labels, int selected, Action<int> apply) => _form.Add(Choice(title, labels[selected], labels, selected, apply));
        if (_draft.Type == "mail")
        {
            // A leading empty string stands for every account, so the account list shifts up by
            // one index.
            string[] accounts = ["", .. _accounts];
            // IndexOf returns -1 for an account that is no longer listed, and Max turns that into
            // 0, the every-account entry.
            var account = Math.Max(0, Array.IndexOf(accounts, _draft.Account));
            Add(L.Get("S1724"), accounts.Select(a => a.Length == 0 ? L.Get("S0260") : a).ToArray(), account, i => _draft = _draft with { Account = accounts[i] });
            Add(L.Get("S1728"), [L.Get("S1725"), L.Get("S1729")], _draft.NotificationsOnly ? 1 : 0, Show);
            Add(L.Get("S1730"), [L.Get("S1743"), L.Get("S1770")], _draft.ByAccount ? 1 : 0, Source);
        }
        else
        {
            string[] periods = ["day", "week", "month", "upcoming"], kinds = ["all", "task", "note"];
            // An unknown period falls back to index 0 ("day") the same way.
            Add(L.Get("S1741"), periods.Select(HomeWidgetSettings.PeriodName).ToArray(), Math.Max(0, Array.IndexOf(periods, _draft.Period)), i => _draft = _draft with { Period = periods[i] });
            // The labels match the kinds array by position, so index 1 stores "task".
            Add(L.Get("S1744"), [L.Get("S1725"), L.Get("S1732"), L.Get("S1734")], Math.Max(0, Array.IndexOf(kinds, _draft.Kind)), i => _draft = _draft with { Kind = kinds[i] });
            Add(L.Get("S1746"), [L.Get("S1743"), L.Get("S1777")], _draft.Expanded ? 1 : 0, Display);
        }
        var limit = new Grid { ColumnDefinitions = new() { new(GridLength.Star), new(44), new(48), new(44) }, ColumnSpacing = 6, Padding = 12 };
        limit.Add(DocumentUi.Text(L.Get("S1769"), 14));
        limit.Add(DocumentUi.Button("−", Less), 1, 0);
        var value = DocumentUi.Text(_draft.Limit.ToString(), 14, true);
        value.HorizontalOptions = LayoutOptions.Center;
        limit.Add(value, 2, 0);
        limit.Add(DocumentUi.Button("+", More), 3, 0);
        _form.Add(DocumentUi.Card(limit));
        _form.Add(DocumentUi.Button(L.Get("S1491"), Save, true));
    }

    protected override bool OnBackButtonPressed()
    {
        // While a dialog is open, the back button only closes that dialog instead of leaving the
        // page.
        if (_overlay.IsVisible) { _overlay.IsVisible = false; return true; }
        return base.OnBackButtonPressed();
    }

    private async Task Back() => await Navigation.PopModalAsync();

    private void Show(int i) => _draft = _draft with { NotificationsOnly = i == 1 };

    private void Source(int i) => _draft = _draft with { ByAccount = i == 1 };

    private void Display(int i) => _draft = _draft with { Expanded = i == 1 };

    private void Less()
    {
        // The limit never drops below 1. Render then redraws the number shown between the buttons.
        _draft = _draft with { Limit = Math.Max(1, _draft.Limit - 1) };
        Render();
    }

    private void More()
    {
        // The limit stops at 100, so pressing + at 100 leaves it at 100.
        _draft = _draft with { Limit = Math.Min(100, _draft.Limit + 1) };
        Render();
    }

    private async Task Save()
    {
        if (_saving) return;
        _saving = true;
        try
        {
            var widgets = HomeWidgetSettings.Load();
            // Widgets are matched by Id. If no stored widget has this Id, the draft is appended as
            // a new entry.
            var index = widgets.FindIndex(x => x.Id == _draft.Id);
            if (index < 0) widgets.Add(_draft); else widgets[index] = _draft;
            HomeWidgetSettings.Save(widgets);
            await Navigation.PopModalAsync();
        }
        finally
        {
            // The flag is reset even if loading, saving or popping throws, so Save can be tried
            // again.
            _saving = false;
        }
    }
}
