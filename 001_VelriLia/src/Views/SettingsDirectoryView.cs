/*
 * Builds a searchable directory of settings sections: a search card above a scrolling list of
 * grouped, tappable rows, plus a small factory for selectable option rows. Every change to the
 * search text rebuilds the whole list through Render, which takes matches from
 * SettingsCatalog.Search, groups them by Group and highlights the row whose Id equals the selected
 * section. Select only stores that section and re-renders, while a row tap raises SectionRequested
 * with the item's Id, so subscribers decide what to show. SettingsSelectOption.Create stands apart
 * and returns a rounded row that runs a given action on tap.
 */
using VelriLia.Behaviors;
using VelriLia.Models;
using VelriLia.Services;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Layouts;

namespace VelriLia.Views;

public sealed class SettingsDirectoryView : ContentView
{
    private readonly Entry _search;
    private readonly VerticalStackLayout _groups;
    private readonly ScrollView _scroll;
    /// <summary>
    /// Null until Select is first called, so no row is highlighted at first; Render compares it
    /// with each item's Id.
    /// </summary>
    private string? _selectedSection;
    /// <summary>
    /// Carries the tapped row's section Id; the view does not change its own selection when it
    /// fires.
    /// </summary>
    public event Action<string>? SectionRequested;

    public SettingsDirectoryView()
    {
        _search = new Entry { Placeholder = L.Get("S0686"), FontSize = 14, BackgroundColor = Colors.Transparent, ClearButtonVisibility = ClearButtonVisibility.WhileEditing, ReturnType = ReturnType.Search };
        _groups = new VerticalStackLayout { Spacing = 16 };
        var root = new Grid { Padding = new Thickness(0, 16, 0, 0), RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) }, RowSpacing = 16 };
        var search = new Grid { ColumnDefinitions = { new ColumnDefinition(22), new ColumnDefinition(GridLength.Star) }, ColumnSpacing = 8, MinimumHeightRequest = 44 };
        search.Add(Icon(ThinIcon.Search));
        search.Add(_search, 1);
        _search.SetAppThemeColor(Entry.TextColorProperty, Colors.Black, Colors.White);
        _search.SetAppThemeColor(Entry.PlaceholderColorProperty, Color.FromArgb("#405F87"), Color.FromArgb("#B8CEE0"));
        SemanticProperties.SetDescription(_search, L.Get("S1202"));
        var searchCard = DocumentUi.Card(search, new Thickness(12, 0));
        searchCard.Margin = new Thickness(16, 0);
        root.Add(searchCard);
        _scroll = new ScrollView { Content = _groups, VerticalScrollBarVisibility = ScrollBarVisibility.Default };
        root.Add(_scroll, 0, 1);
        Content = root;
        _groups.Padding = new Thickness(16, 0, 24, 16);
        // The list is rebuilt from scratch on every keystroke rather than filtered in place.
        _search.TextChanged += (_, _) => Render();
        Render();
    }

    /// <summary>
    /// InputTransparent lets taps on the icon reach the row's gesture recognizer.
    /// </summary>
    private static ThinIconView Icon(ThinIcon icon)
    {
        var v = new ThinIconView { Icon = icon, WidthRequest = 22, HeightRequest = 22, VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.Center, InputTransparent = true };
        v.SetAppThemeColor(ThinIconView.IconColorProperty, Color.FromArgb("#405F87"), Color.FromArgb("#B8CEE0"));
        return v;
    }

    /// <summary>
    /// Any Id not listed here falls back to the Monitor icon.
    /// </summary>
    private static ThinIcon SectionIcon(string id) => id switch
    {
        "account" => ThinIcon.User,
        "subscription" => ThinIcon.Subscription,
        "privacy" => ThinIcon.Lock,
        "security" => ThinIcon.ShieldCheck,
        "general" => ThinIcon.Settings,
        "appearance" => ThinIcon.Palette,
        "navigation" => ThinIcon.BottomPanel,
        "widgets" => ThinIcon.Home,
        "notifications" => ThinIcon.Bell,
        "mail" => ThinIcon.Mail,
        "calendar" => ThinIcon.Calendar,
        "documents" => ThinIcon.Document,
        "clouds" => ThinIcon.Globe,
        "assistant" => ThinIcon.Assistant,
        "help" => ThinIcon.Help,
        "diagnostics" => ThinIcon.Performance,
        _ => ThinIcon.Monitor
    };

    public void Select(string section)
    {
        // Selecting the current section again skips the rebuild, since Render discards and
        // recreates every row.
        if (_selectedSection == section)
            return;
        _selectedSection = section;
        Render();
    }

    private void Render()
    {
        _groups.Clear();
        // GroupBy keeps groups in the order their first item appears in the search results, and
        // items keep their result order within a group.
        foreach (var group in SettingsCatalog.Search(_search.Text).GroupBy(s => s.Group))
        {
            var block = new VerticalStackLayout { Spacing = 8 };
            block.Add(DocumentUi.Text(group.Key, 13, false, true));
            var card = new VerticalStackLayout { Spacing = 0 };
            // Dividers go only between rows, so three items give row, divider, row, divider, row.
            var first = true;
            foreach (var item in group)
            {
                if (!first)
                {
                    var divider = new BoxView { HeightRequest = 1, Margin = new Thickness(14, 0) };
                    divider.SetAppThemeColor(BoxView.ColorProperty, Color.FromArgb("#D2DFE8"), Color.FromArgb("#354B59"));
                    card.Add(divider);
                }
                first = false;
                var selected = item.Id == _selectedSection;
                var row = new Grid
                {
                    Padding = new Thickness(14, 0),
                    MinimumHeightRequest = 46,
                    ColumnDefinitions = { new ColumnDefinition(22), new ColumnDefinition(GridLength.Star), new ColumnDefinition(44) },
                    ColumnSpacing = 12,
                    BackgroundColor = selected ? ThemeService.SelectionBackground : Colors.Transparent
                };
                var icon = Icon(SectionIcon(item.Id));
                if (selected)
                    icon.IconColor = ThemeService.Accent;
                row.Add(icon);
                var title = DocumentUi.Text(item.Title, 14);
                title.MaxLines = 1;
                title.LineBreakMode = LineBreakMode.TailTruncation;
                // A selected title gets the fixed accent color, while other titles follow the
                // light or dark theme.
                if (selected)
                    title.TextColor = ThemeService.Accent;
                else
                    title.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
                row.Add(title, 1);
                var chevron = Icon(ThinIcon.ChevronRight);
                // The chevron grows to fill the full 44-wide third column, which widens its tap
                // target.
                chevron.WidthRequest = chevron.HeightRequest = 44;
                row.Add(chevron, 2);
                var tap = new TapGestureRecognizer();
                // Each closure captures its own loop item, so every row raises the Id of the item
                // it shows.
                tap.Tapped += (_, _) =>
                {
                    // Unfocusing the search box first dismisses the keyboard before the request is
                    // handed off.
                    _search.Unfocus();
                    SectionRequested?.Invoke(item.Id);
                };
                row.GestureRecognizers.Add(tap);
                ClickableHover.SetIsEnabled(row, true);
                SemanticProperties.SetDescription(row, item.Title);
                card.Add(row);
            }
            block.Add(DocumentUi.Card(card));
            _groups.Add(block);
        }
        // When nothing matches, a single message label replaces the empty list.
        if (_groups.Count == 0)
            _groups.Add(DocumentUi.Text(L.Get("S0879"), 14, false, true));
    }
}

internal static class SettingsSelectOption
{
    public static Border Create(string label, ThinIcon icon, bool active, Action apply)
    {
        // Colors come from the theme once, at creation, as fixed values rather than through
        // SetAppThemeColor.
        var dark = ThemeService.IsDark;
        var fg = dark ? Colors.White : Color.FromArgb("#0B2854");
        var row = new Grid
        {
            Padding = new Thickness(10, 0),
            HeightRequest = 42,
            ColumnDefinitions = { new ColumnDefinition(22), new ColumnDefinition(GridLength.Star), new ColumnDefinition(18) },
            ColumnSpacing = 10
        };
        row.Add(new ThinIconView { Icon = icon, WidthRequest = 22, HeightRequest = 22, VerticalOptions = LayoutOptions.Center, IconColor = fg });
        row.Add(new Label { Text = label, FontSize = 13, TextColor = fg, VerticalOptions = LayoutOptions.Center, LineBreakMode = LineBreakMode.WordWrap }, 1, 0);
        // The check icon is always added and only hidden, so active and inactive rows share the
        // same column layout.
        row.Add(new ThinIconView { Icon = ThinIcon.Check, IsVisible = active, WidthRequest = 18, HeightRequest = 18, VerticalOptions = LayoutOptions.Center, IconColor = ThemeService.Accent }, 2, 0);
        var border = new Border
        {
            Content = row,
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 7 },
            BackgroundColor = active ? ThemeService.SelectionBackground : Colors.Transparent
        };
        var tap = new TapGestureRecognizer();
        // The row does not update its own check or background after apply runs; both reflect only
        // the active value passed to Create.
        tap.Tapped += (_, _) => apply();
        border.GestureRecognizers.Add(tap);
        ClickableHover.SetIsEnabled(border, true);
        return border;
    }
}
