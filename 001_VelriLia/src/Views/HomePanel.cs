/*
 * Renders the home dashboard as cards that callers rebuild: BeginRender clears the stack, then
 * Mail, Calendar, Empty or Failure each add to it in call order. Cards and rows only raise events
 * carrying an account, a section or an entry, and subscribers do the navigation and the
 * completion. Mail and Calendar share Card for a tappable header with a total, and Row for each
 * line under it.
 */
using Microsoft.Maui.Controls.Shapes;
using VelriLia.Behaviors;
using VelriLia.Models;
using VelriLia.Services;

namespace VelriLia.Views;

/// <summary>The home dashboard: one card per configured widget, filled by MainPage's refresh.</summary>
public sealed class HomePanel : ContentView
{
    /// <summary>
    /// The width cap keeps the cards from stretching past 1000 on wide windows.
    /// </summary>
    private readonly VerticalStackLayout _widgets = new() { Spacing = 12, Padding = new Thickness(16, 4, 16, 20), MaximumWidthRequest = 1000 };
    public event Action? SettingsRequested;
    public event Action<string>? NavigateRequested;
    /// <summary>Carries the account to open; an empty account means all accounts.</summary>
    public event Action<string>? MailRequested;
    public event Action<CalendarEntryOccurrence>? EntryRequested;
    public event Action<CalendarEntryOccurrence>? CompleteRequested;

    public HomePanel()
    {
        DocumentUi.Surface(this);
        var header = new Grid { Padding = DocumentUi.PageHeaderPadding, ColumnSpacing = 6, ColumnDefinitions = { new(GridLength.Star), new(40) } };
        header.Add(DocumentUi.PageTitle(L.Get("S0333")));
        header.Add(DocumentUi.IconButton(ThinIcon.Sliders, L.Get("S0219"), () => SettingsRequested?.Invoke()), 1, 0);
        var root = new Grid { RowDefinitions = { new(GridLength.Auto), new(GridLength.Star), new(GridLength.Auto) } };
        root.Add(header);
        root.Add(new ScrollView { Content = _widgets }, 0, 1);
        root.Add(AssistantPanel.BuildNavigation("home", section => NavigateRequested?.Invoke(section)), 0, 2);
        Content = root;
    }

    /// <summary>A small rounded badge in the provider's colour with its letter.</summary>
    public static View ProviderIcon(MailProviderSettings provider) => new Border
    {
        WidthRequest = 22, HeightRequest = 22, StrokeThickness = 0,
        StrokeShape = new RoundRectangle { CornerRadius = 6 },
        BackgroundColor = Color.FromArgb(provider.ProviderColor),
        VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.Center,
        Content = new Label { Text = provider.Letter, FontSize = 12, FontAttributes = FontAttributes.Bold, TextColor = Colors.White,
            HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center }
    };

    /// <summary>
    /// Must run before a new set of cards is added, since Mail, Calendar and Empty only append.
    /// </summary>
    public void BeginRender() => _widgets.Clear();

    public void Mail(HomeWidget widget, IReadOnlyList<MailCacheService.UnreadNotificationGroup> rows, IReadOnlyDictionary<string, MailProviderSettings> providers)
    {
        var body = new VerticalStackLayout { Spacing = 0 };
        // Without an account the subtitle shows the localized all-accounts label. The count sums
        // every row, including rows beyond widget.Limit.
        _widgets.Add(Card(ThinIcon.Mail, L.Get("S1233"), widget.Account.Length == 0 ? L.Get("S0260") : widget.Account,
            rows.Sum(r => r.MessageCount), () => MailRequested?.Invoke(widget.Account), body));
        if (widget.ByAccount)
        {
            // Groups by account ignoring case, orders groups by their total and keeps widget.Limit
            // of them. Example: rows a@x 3, A@x 2 and b@y 4 give a@x 5, then b@y 4.
            foreach (var account in rows.GroupBy(r => r.AccountEmail, StringComparer.OrdinalIgnoreCase)
                         .OrderByDescending(g => g.Sum(r => r.MessageCount)).Take(widget.Limit))
                body.Add(Row(providers.TryGetValue(account.Key, out var provider) ? ProviderIcon(provider) : null,
                    account.Key, null, account.Sum(r => r.MessageCount), () => MailRequested?.Invoke(account.Key)));
        }
        else
        {
            // Each row here is a sender, ordered by message count. Tapping opens the sender's
            // account, not the sender.
            foreach (var sender in rows.OrderByDescending(r => r.MessageCount).Take(widget.Limit))
                body.Add(Row(providers.TryGetValue(sender.AccountEmail, out var provider) ? ProviderIcon(provider) : null,
                    sender.SenderAddress,
                    widget.Expanded ? sender.AccountEmail : null, sender.MessageCount, () => MailRequested?.Invoke(sender.AccountEmail)));
        }
    }

    public void Calendar(HomeWidget widget, List<CalendarEntryOccurrence> entries)
    {
        CalendarEntryOccurrence.ConfigureAgenda(entries, DateTime.Now, false);
        var body = new VerticalStackLayout { Spacing = 0 };
        // The header counts every entry, while only the first widget.Limit entries become rows.
        _widgets.Add(Card(ThinIcon.Calendar, L.Get("S0564"), HomeWidgetSettings.PeriodName(widget.Period), entries.Count,
            () => NavigateRequested?.Invoke("calendar"), body));
        foreach (var entry in entries.Take(widget.Limit))
        {
            // Only tasks get a check button in the lead column; other entries leave it empty.
            View? check = null;
            if (entry.IsTask)
                check = DocumentUi.IconButton(ThinIcon.Check, L.Get("S0329"), () => CompleteRequested?.Invoke(entry));
            // The date is shown only when the widget spans more than one day.
            var detail = widget.Period == "day" ? entry.AgendaSubtitle
                : string.Format(L.Culture, "{0:d} · ", entry.Date) + entry.AgendaSubtitle;
            // The detail appears only on expanded widgets. The count is null, so Row shows the
            // agenda badge in the end column.
            body.Add(Row(check, entry.Title, widget.Expanded ? detail : null, null, () => EntryRequested?.Invoke(entry), entry.AgendaBadge));
        }
    }

    /// <summary>
    /// Appends without clearing, so a BeginRender call is needed first.
    /// </summary>
    public void Empty()
    {
        var box = new VerticalStackLayout { Spacing = 10, Padding = new Thickness(12) };
        var text = DocumentUi.Text(L.Get("S0218"), 14, muted: true);
        text.HorizontalTextAlignment = TextAlignment.Center;
        box.Add(text);
        box.Add(DocumentUi.Button(L.Get("S0219"), () => SettingsRequested?.Invoke(), true));
        _widgets.Add(DocumentUi.Card(box));
    }

    public void Failure()
    {
        // Clears by itself, so it replaces any cards already added in this render.
        _widgets.Clear();
        var text = DocumentUi.Text(L.Get("S1758"), 14, muted: true);
        text.HorizontalTextAlignment = TextAlignment.Center;
        _widgets.Add(DocumentUi.Card(text, new Thickness(12)));
    }

    private static Border Card(ThinIcon icon, string title, string subtitle, int count, Action open, View body)
    {
        var header = new Grid { ColumnSpacing = 8, Padding = new Thickness(12, 10), ColumnDefinitions = { new(24), new(GridLength.Star), new(GridLength.Auto) } };
        header.Add(new ThinIconView { Icon = icon, WidthRequest = 20, HeightRequest = 20, VerticalOptions = LayoutOptions.Center, IconColor = ThemeService.Muted });
        var texts = new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center };
        texts.Add(DocumentUi.Text(title, 15, true));
        var sub = DocumentUi.Text(subtitle, 11, muted: true);
        sub.LineBreakMode = LineBreakMode.MiddleTruncation;
        texts.Add(sub);
        header.Add(texts, 1, 0);
        // The total sits in the right Auto column, formatted with the app's culture.
        header.Add(DocumentUi.Text(count.ToString(L.Culture), 15, true), 2, 0);
        var tap = new TapGestureRecognizer();
        tap.Tapped += (_, _) => open();
        header.GestureRecognizers.Add(tap);
        ClickableHover.SetIsEnabled(header, true);
        var stack = new VerticalStackLayout { Spacing = 0 };
        stack.Add(header);
        stack.Add(body);
        // The 6 bottom margin separates the rows from the card's lower edge.
        return DocumentUi.Card(stack, new Thickness(0, 0, 0, 6));
    }

    private static Grid Row(View? lead, string title, string? detail, int? count, Action open, string badge = "")
    {
        // The lead column stays 40 wide even when empty, so titles line up across all rows.
        var row = new Grid { ColumnSpacing = 8, Padding = new Thickness(12, 4), MinimumHeightRequest = 44, ColumnDefinitions = { new(40), new(GridLength.Star), new(GridLength.Auto) } };
        if (lead is not null) row.Add(lead);
        var texts = new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center };
        var name = DocumentUi.Text(title, 14);
        name.MaxLines = 1;
        name.LineBreakMode = LineBreakMode.TailTruncation;
        texts.Add(name);
        if (!string.IsNullOrEmpty(detail))
        {
            var sub = DocumentUi.Text(detail, 11, muted: true);
            sub.MaxLines = 2;
            texts.Add(sub);
        }
        row.Add(texts, 1, 0);
        // A count takes precedence over the badge; a count of 0 still shows "0". With neither,
        // nothing is placed in the end column.
        var end = count is { } value ? value.ToString(L.Culture) : badge;
        if (end.Length > 0) row.Add(DocumentUi.Text(end, 12, true), 2, 0);
        // The tap sits on the texts so a task's check button keeps its own tap.
        var tap = new TapGestureRecognizer();
        tap.Tapped += (_, _) => open();
        texts.GestureRecognizers.Add(tap);
        ClickableHover.SetIsEnabled(texts, true);
        return row;
    }
}
