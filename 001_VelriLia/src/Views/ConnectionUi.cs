/*
 * Builds the shared pieces of the connection lists: a divider, a padded add button, a card-wrapped
 * settings row and account rows. The Action-based AccountRow turns its callbacks into
 * task-returning ones through Wrap and hands them to the full overload. That overload lays the
 * badge, the tappable texts and the optional buttons into fixed columns of one grid.
 */
using Microsoft.Maui.Controls.Shapes;
using VelriLia.Behaviors;
using VelriLia.Services;

namespace VelriLia.Views;

/// <summary>Shared rows of the connection lists (mail, calendar and cloud accounts) and their settings entries.</summary>
internal static class ConnectionUi
{
    /// <summary>
    /// Delegates to the home widgets divider, so both screens draw the same separator.
    /// </summary>
    public static BoxView Divider() => HomeWidgetsPage.Divider();

    public static View AddButton(string text, Func<Task> clicked)
    {
        var button = DocumentUi.Button(text, clicked, true);
        // The margin is set after the shared factory returns, so it replaces whatever margin that
        // button came with.
        button.Margin = new Thickness(16, 10);
        return button;
    }

    /// <summary>A card row with the text and a chevron that opens the setting.</summary>
    public static View SettingsButton(string text, Action clicked)
    {
        // Column 0 takes the text and stretches, while column 1 stays a fixed 20 wide for the
        // 18-wide chevron.
        var row = new Grid { Padding = new Thickness(14, 10), MinimumHeightRequest = 48, ColumnSpacing = 8, ColumnDefinitions = { new(GridLength.Star), new(20) } };
        row.Add(DocumentUi.Text(text, 14));
        row.Add(new ThinIconView { Icon = ThinIcon.ChevronRight, WidthRequest = 18, HeightRequest = 18, VerticalOptions = LayoutOptions.Center, IconColor = ThemeService.Muted }, 1, 0);
        var tap = new TapGestureRecognizer();
        // The recognizer sits on the whole row, so a tap anywhere on it, not only on the chevron,
        // runs the callback.
        tap.Tapped += (_, _) => clicked();
        row.GestureRecognizers.Add(tap);
        ClickableHover.SetIsEnabled(row, true);
        // The row's accessible description is its visible text, because the chevron carries no
        // text of its own.
        SemanticProperties.SetDescription(row, text);
        return DocumentUi.Card(row);
    }

    public static View AccountRow(string title, string subtitle, string mark, string color, Action open, Action? secondary, Action? remove, View? accessory = null) =>
        AccountRow(title, subtitle, mark, color, Wrap(open)!, Wrap(secondary), Wrap(remove), accessory);

    /// <summary>
    /// One account: a badge in the provider colour, title and subtitle (tap opens), an optional
    /// accessory, a secondary chevron and a delete button. The hosted account shows a cloud badge.
    /// </summary>
    public static View AccountRow(string title, string subtitle, string mark, string color, Func<Task> open,
        Func<Task>? secondary = null, Func<Task>? remove = null, View? accessory = null, bool hosted = false)
    {
        // The badge column is 32 wide and the texts column stretches. Three Auto columns hold the
        // accessory, the chevron and delete, and an Auto column with nothing in it takes no width.
        var row = new Grid { Padding = new Thickness(12, 6), MinimumHeightRequest = 56, ColumnSpacing = 8,
            ColumnDefinitions = { new(32), new(GridLength.Star), new(GridLength.Auto), new(GridLength.Auto), new(GridLength.Auto) } };
        // A hosted row shows a cloud icon in the account colour on a transparent tile. Any other
        // row shows the white letter mark on a tile filled with that colour.
        View badge = hosted
            ? new ThinIconView { Icon = ThinIcon.Cloud, WidthRequest = 22, HeightRequest = 22, IconColor = Color.FromArgb(color) }
            : new Label { Text = mark, FontSize = 13, FontAttributes = FontAttributes.Bold, TextColor = Colors.White,
                HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center };
        row.Add(new Border { WidthRequest = 30, HeightRequest = 30, StrokeThickness = 0, StrokeShape = new RoundRectangle { CornerRadius = 8 },
            BackgroundColor = hosted ? Colors.Transparent : Color.FromArgb(color), VerticalOptions = LayoutOptions.Center, Content = badge });
        var texts = new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center };
        var name = DocumentUi.Text(title, 14, true);
        name.MaxLines = 1;
        name.LineBreakMode = LineBreakMode.MiddleTruncation;
        texts.Add(name);
        // An empty subtitle adds no second label, so the title sits alone in the centred stack.
        if (subtitle.Length > 0)
        {
            var sub = DocumentUi.Text(subtitle, 12, muted: true);
            sub.MaxLines = 1;
            sub.LineBreakMode = LineBreakMode.MiddleTruncation;
            texts.Add(sub);
        }
        var tap = new TapGestureRecognizer();
        // The tap is attached to the text stack only, so the icon buttons in later columns keep
        // their own taps.
        tap.Tapped += async (_, _) => await open();
        texts.GestureRecognizers.Add(tap);
        ClickableHover.SetIsEnabled(texts, true);
        row.Add(texts, 1, 0);
        if (accessory is not null) row.Add(accessory, 2, 0);
        if (secondary is not null) row.Add(DocumentUi.IconButton(ThinIcon.ChevronRight, title, secondary), 3, 0);
        if (remove is not null) row.Add(DocumentUi.IconButton(ThinIcon.Delete, title, remove), 4, 0);
        return row;
    }

    /// <summary>
    /// A null action stays null, so the matching button is skipped. Otherwise the action runs
    /// synchronously and an already completed task is returned.
    /// </summary>
    private static Func<Task>? Wrap(Action? action) => action is null ? null : () => { action(); return Task.CompletedTask; };
}
