/*
 * Builds a card of mail search filters: sender and subject entries, a global-search checkbox,
 * three tap selectors (account, folder, period) and a pair of date pickers that are shown only for
 * the custom period. The selectors do not show their own option lists. They raise SelectRequested
 * with an anchor view, option labels, icons, the current index and a callback that stores the
 * chosen index. Every filter change raises Edited, after which ActiveCount or Snapshot reflect the
 * new state. The selection state lives in three fields, and RefreshLabels copies it into the
 * visible labels after each change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using VelriLia.Behaviors;
using VelriLia.Models;
using VelriLia.Services;

namespace VelriLia.Views;

public sealed class MailSearchFiltersView : ContentView
{
    /// <summary>
    /// The order is significant because _selectedPeriod indexes this array and Snapshot maps 0 to
    /// any time, 1 to today, 2 to week, 3 to month and 4 to custom dates; RefreshLabels shows the
    /// date pickers only at index 4.
    /// </summary>
    private static readonly string[] PeriodKeys =
    [
        "MailSearchAnyTime", "MailSearchToday", "MailSearchWeek",
        "MailSearchMonth", "MailSearchCustomDates"
    ];

    private readonly Entry _sender;
    private readonly Entry _subject;
    private readonly Label _account;
    private readonly Label _folder;
    private readonly Label _period;
    private readonly Label _help;
    private readonly CheckBox _global;
    private readonly DatePicker _from;
    private readonly DatePicker _to;
    private readonly Grid _dates;
    /// <summary>
    /// Holds the distinct, case-insensitively sorted names from SetAccounts; the selector lists
    /// them after an "all accounts" entry.
    /// </summary>
    private string[] _accounts = [];
    /// <summary>
    /// A null value means "all accounts" and leaves AccountEmail null in Snapshot.
    /// </summary>
    private string? _selectedAccount;
    /// <summary>
    /// A null value means "all folders"; otherwise it holds one of the folder ids offered by the
    /// folder selector.
    /// </summary>
    private string? _selectedFolder;
    /// <summary>
    /// An index into PeriodKeys, where 0 means no date limit.
    /// </summary>
    private int _selectedPeriod;

    /// <summary>
    /// The arguments are the tapped selector as anchor, the option labels, one icon per label, the
    /// currently selected index and a callback that takes the chosen index.
    /// </summary>
    public event Action<View, string[], ThinIcon[], int, Action<int>>? SelectRequested;
    public event Action? Edited;
    public event Action? ResetRequested;

    public MailSearchFiltersView()
    {
        _sender = Input("MailSearchSenderHint");
        _subject = Input("MailSearchSubjectHint");
        _account = DocumentUi.Text("", 13);
        _folder = DocumentUi.Text("", 13);
        _period = DocumentUi.Text("", 13);
        _help = DocumentUi.Text(L.Get("MailSearchLocalHelp"), 12);
        _global = new CheckBox { IsChecked = false };
        // The default custom range covers seven days including today, the same span as the week
        // period.
        _from = new DatePicker
        {
            Date = DateTime.Today.AddDays(-6),
            Format = "dd.MM.yyyy",
            FontSize = 13,
            MinimumWidthRequest = 0
        };
        _to = new DatePicker
        {
            Date = DateTime.Today,
            Format = "dd.MM.yyyy",
            FontSize = 13,
            MinimumWidthRequest = 0
        };

        var content = new VerticalStackLayout { Spacing = 8, Padding = 12 };
        var head = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new(GridLength.Star), new(GridLength.Auto)
            }
        };
        var title = DocumentUi.Text(L.Get("MailSearchFilters"), 14);
        title.FontAttributes = FontAttributes.Bold;
        title.VerticalOptions = LayoutOptions.Center;
        head.Add(title);
        var reset = new Button
        {
            Text = L.Get("MailSearchReset"),
            FontSize = 12,
            HeightRequest = 44,
            Padding = new Thickness(8, 0),
            BackgroundColor = Colors.Transparent
        };
        reset.SetAppThemeColor(Button.TextColorProperty,
            Color.FromArgb("#0075A8"), Color.FromArgb("#00D9F5"));
        reset.Clicked += (_, _) => ResetRequested?.Invoke();
        head.Add(reset, 1, 0);
        content.Add(head);

        var globalRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new(new GridLength(44)), new(GridLength.Star)
            },
            MinimumHeightRequest = 44
        };
        _global.SetAppThemeColor(CheckBox.ColorProperty,
            Color.FromArgb("#0075A8"), Color.FromArgb("#00D9F5"));
        SemanticProperties.SetDescription(_global, L.Get("MailSearchGlobal"));
        globalRow.Add(_global);
        var globalText = DocumentUi.Text(L.Get("MailSearchGlobal"), 13);
        globalText.VerticalOptions = LayoutOptions.Center;
        var globalTap = new TapGestureRecognizer();
        // Toggling the checkbox from the label tap raises CheckedChanged, so it updates the help
        // text and raises Edited exactly like tapping the box itself.
        globalTap.Tapped += (_, _) => _global.IsChecked = !_global.IsChecked;
        globalText.GestureRecognizers.Add(globalTap);
        globalRow.Add(globalText, 1, 0);
        content.Add(globalRow);
        _global.CheckedChanged += (_, e) =>
        {
            // Swaps the help text between the local and global explanations to match the checkbox.
            _help.Text = L.Get(e.Value ? "MailSearchGlobalHelp" : "MailSearchLocalHelp");
            Edited?.Invoke();
        };
        content.Add(Field("MailSearchSender", _sender));
        content.Add(Field("MailSearchSubject", _subject));
        content.Add(Selector("MailSearchAccount", _account, ThinIcon.Mail, anchor =>
        {
            // Index 0 is the "all accounts" entry, so account k sits at k+1. With no selection,
            // IndexOf gives -1 and the current index becomes 0. For example, with _accounts
            // ["a","b"] and "b" selected, the current index is 2.
            var names = new[] { L.Get("MailSearchAllAccounts") }.Concat(_accounts).ToArray();
            SelectRequested?.Invoke(anchor, names, names.Select(_ => ThinIcon.Mail).ToArray(),
                Array.IndexOf(_accounts, _selectedAccount) + 1, i =>
                {
                    _selectedAccount = i == 0 ? null : _accounts[i - 1];
                    RefreshLabels();
                    Edited?.Invoke();
                });
        }));
        content.Add(Selector("MailSearchFolders", _folder, ThinIcon.RuleFolder, anchor =>
        {
            // The null id comes first so that index 0 means all folders, and IndexOf(ids, null)
            // finds it when nothing is selected.
            string?[] ids = [null, "inbox", "sent", "spam"];
            var names = ids.Select(id => id is null ? L.Get("MailSearchAllFolders") : MailFolderIds.GetDisplayName(id)).ToArray();
            SelectRequested?.Invoke(anchor, names, names.Select(_ => ThinIcon.RuleFolder).ToArray(),
                Array.IndexOf(ids, _selectedFolder), i =>
                {
                    _selectedFolder = ids[i];
                    RefreshLabels();
                    Edited?.Invoke();
                });
        }));
        content.Add(Selector("MailSearchPeriod", _period, ThinIcon.Calendar, anchor =>
        {
            // Period choices map one to one onto PeriodKeys, so the chosen index is stored
            // directly.
            SelectRequested?.Invoke(anchor, PeriodKeys.Select(L.Get).ToArray(),
                PeriodKeys.Select(_ => ThinIcon.Calendar).ToArray(), _selectedPeriod, i =>
                {
                    _selectedPeriod = i;
                    RefreshLabels();
                    Edited?.Invoke();
                });
        }));
        _dates = new Grid
        {
            ColumnSpacing = 10,
            ColumnDefinitions = new ColumnDefinitionCollection { new(GridLength.Star), new(GridLength.Star) },
            IsVisible = false
        };
        _dates.Add(DateField("MailSearchFrom", _from));
        _dates.Add(DateField("MailSearchTo", _to), 1, 0);
        content.Add(_dates);

        _sender.TextChanged += (_, _) => Edited?.Invoke();
        _subject.TextChanged += (_, _) => Edited?.Invoke();
        _from.DateSelected += (_, _) => Edited?.Invoke();
        _to.DateSelected += (_, _) => Edited?.Invoke();
        _help.SetAppThemeColor(Label.TextColorProperty,
            Color.FromArgb("#405F70"), Color.FromArgb("#B8CCD7"));

        content.Add(_help);
        // Caps the filter panel at 260 units tall and scrolls the rest.
        var scroll = new ScrollView { Content = content, MaximumHeightRequest = 260 };
        Content = DocumentUi.Card(scroll, default);
        RefreshLabels();
    }

    public void SetAccounts(IEnumerable<string> accounts)
    {
        // Duplicates that differ only in case collapse to the first occurrence, so
        // ["B@x","a@x","b@x"] becomes ["a@x","B@x"].
        _accounts = accounts.Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase).ToArray();
        // A selected account that is no longer listed falls back to "all accounts". This method
        // does not raise Edited itself.
        if (_selectedAccount is not null &&
            !_accounts.Contains(_selectedAccount, StringComparer.OrdinalIgnoreCase))
            _selectedAccount = null;
        RefreshLabels();
    }

    public bool IsGlobal => _global.IsChecked;

    /// <summary>
    /// Field setters here can trigger CheckedChanged or TextChanged handlers that raise Edited
    /// while the state is only partly reset. The final Edited fires once everything is back at its
    /// default.
    /// </summary>
    public void Reset()
    {
        _global.IsChecked = false;
        _sender.Text = _subject.Text = "";
        _selectedAccount = _selectedFolder = null;
        _selectedPeriod = 0;
        _from.Date = DateTime.Today.AddDays(-6);
        _to.Date = DateTime.Today;
        RefreshLabels();
        Edited?.Invoke();
    }

    /// <summary>
    /// Each non-default filter adds one. Custom dates count only through the period, so global on,
    /// sender "bob" and the week period give 3.
    /// </summary>
    public int ActiveCount =>
        (IsGlobal ? 1 : 0) +
        (string.IsNullOrWhiteSpace(_sender.Text) ? 0 : 1) +
        (string.IsNullOrWhiteSpace(_subject.Text) ? 0 : 1) +
        (_selectedAccount is null ? 0 : 1) +
        (_selectedFolder is null ? 0 : 1) +
        (_selectedPeriod == 0 ? 0 : 1);

    /// <summary>
    /// The caller supplies the free-text query, and it is trimmed along with sender and subject.
    /// From is the local midnight that starts the first day and Until is the local midnight after
    /// the last day. For example, the week period on the 10th gives From on the 4th at 00:00 and
    /// Until on the 11th at 00:00.
    /// </summary>
    public MailSearchQuery Snapshot(string? text)
    {
        var today = DateTime.Today;
        // Periods 1 to 3 count back from today inclusively: 0, 6 and 29 days back give 1, 7 and 30
        // days.
        var from = _selectedPeriod switch
        {
            1 => today,
            2 => today.AddDays(-6),
            3 => today.AddDays(-29),
            4 => _from.Date,
            _ => (DateTime?)null
        };
        var until = _selectedPeriod switch
        {
            1 or 2 or 3 => today,
            4 => _to.Date,
            _ => (DateTime?)null
        };
        return new MailSearchQuery
        {
            Text = text?.Trim() ?? "",
            Sender = _sender.Text?.Trim() ?? "",
            Subject = _subject.Text?.Trim() ?? "",
            AccountEmail = _selectedAccount,
            FolderId = _selectedFolder,
            From = from is null
                ? null
                : new DateTimeOffset(DateTime.SpecifyKind(from.Value.Date, DateTimeKind.Local)),
            Until = until is null
                ? null
                : new DateTimeOffset(DateTime.SpecifyKind(until.Value.Date.AddDays(1), DateTimeKind.Local))
        };
    }

    private void RefreshLabels()
    {
        // The account label shows the raw account name, while folders go through MailFolderIds for
        // a display name.
        _account.Text = _selectedAccount ?? L.Get("MailSearchAllAccounts");
        _folder.Text = _selectedFolder is null
            ? L.Get("MailSearchAllFolders")
            : MailFolderIds.GetDisplayName(_selectedFolder);
        _period.Text = L.Get(PeriodKeys[_selectedPeriod]);
        if (_dates is not null)
            _dates.IsVisible = _selectedPeriod == 4;
    }

    /// <summary>
    /// Limits input to 200 characters and shows the clear button only while the entry has focus.
    /// </summary>
    private static Entry Input(string placeholder)
    {
        var entry = new Entry
        {
            Placeholder = L.Get(placeholder),
            MaxLength = 200,
            FontSize = 13,
            BackgroundColor = Colors.Transparent,
            MinimumWidthRequest = 0,
            HeightRequest = 44,
            ClearButtonVisibility = ClearButtonVisibility.WhileEditing
        };
        return entry;
    }

    /// <summary>
    /// Lays out a 56-wide caption column beside the entry, wrapped in a rounded, theme-colored
    /// border. The caption is also set as the entry's screen-reader description.
    /// </summary>
    private static Grid Field(string title, Entry entry)
    {
        entry.SetAppThemeColor(Entry.TextColorProperty, Colors.Black, Colors.White);
        entry.SetAppThemeColor(Entry.PlaceholderColorProperty,
            Color.FromArgb("#526E87"), Color.FromArgb("#9AB1C1"));
        SemanticProperties.SetDescription(entry, L.Get(title));
        var row = new Grid
        {
            ColumnSpacing = 10,
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new(new GridLength(56)), new(GridLength.Star)
            }
        };
        row.Add(DocumentUi.Text(L.Get(title), 12));
        var shell = new Border
        {
            Content = entry,
            Padding = new Thickness(8, 0),
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 8 }
        };
        shell.SetAppThemeColor(VisualElement.BackgroundColorProperty,
            Color.FromArgb("#F2F8FC"), Color.FromArgb("#192C37"));
        row.Add(shell, 1, 0);
        return row;
    }

    /// <summary>
    /// Stacks the caption above the picker with no spacing between them.
    /// </summary>
    private static View DateField(string title, DatePicker picker)
    {
        picker.SetAppThemeColor(DatePicker.TextColorProperty, Colors.Black, Colors.White);
        SemanticProperties.SetDescription(picker, L.Get(title));
        var stack = new VerticalStackLayout { Spacing = 0 };
        stack.Children.Add(DocumentUi.Text(L.Get(title), 12));
        stack.Children.Add(picker);
        return stack;
    }

    /// <summary>
    /// Builds a four-column row of icon, caption, truncated current value and chevron inside a
    /// Border. The whole Border is tappable and passes itself to the clicked callback as the anchor
    /// view.
    /// </summary>
    private static View Selector(string title, Label value, ThinIcon icon,
        Action<View> clicked)
    {
        // Tail truncation keeps long account names from widening the row past its star column.
        value.LineBreakMode = LineBreakMode.TailTruncation;
        var row = new Grid
        {
            ColumnSpacing = 10,
            MinimumHeightRequest = 44,
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new(new GridLength(22)), new(new GridLength(56)),
                new(GridLength.Star), new(new GridLength(16))
            }
        };
        row.Add(new ThinIconView
        {
            Icon = icon,
            WidthRequest = 20,
            HeightRequest = 20,
            VerticalOptions = LayoutOptions.Center
        });
        row.Add(DocumentUi.Text(L.Get(title), 12), 1, 0);
        row.Add(value, 2, 0);
        row.Add(new ThinIconView
        {
            Icon = ThinIcon.ChevronDown,
            WidthRequest = 16,
            HeightRequest = 16,
            VerticalOptions = LayoutOptions.Center
        }, 3, 0);
        var button = new Border
        {
            Content = row,
            BackgroundColor = Colors.Transparent,
            StrokeThickness = 0,
            Padding = new Thickness(4, 0)
        };
        var tap = new TapGestureRecognizer();
        // The Border itself, not the inner row, is the anchor passed on to SelectRequested.
        tap.Tapped += (_, _) => clicked(button);
        button.GestureRecognizers.Add(tap);
        ClickableHover.SetIsEnabled(button, true);
        SemanticProperties.SetDescription(button, L.Get(title));
        return button;
    }
}
