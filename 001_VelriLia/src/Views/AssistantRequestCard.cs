/*
 * Renders one assistant request as a card: the message text with a delete button, a table of plan
 * parameters, a status line with a success check, and an area for actions. A plan arrives through
 * SetPlan, which builds rows from AssistantCardPresentation; taps on editable rows raise
 * EditRequested with the row key. Confirm shows two buttons, and the create button raises
 * BeforeCreateRequested and then the given callback, locking the card while it runs. Success swaps
 * in the open-results link, and failure restores editing. IsLocked, IsProcessing and IsCreating
 * together decide which controls are enabled, and ContentUpdated and HistoryChanged tell the host
 * that the status or plan changed.
 */
using VelriLia.Behaviors;
using VelriLia.Models;
using VelriLia.Services;

namespace VelriLia.Views;

public sealed class AssistantRequestCard : ContentView
{
    readonly VerticalStackLayout _parameters = new() { Spacing = 0 };
    readonly Border _parameterTable;
    readonly Label _parameterHeading = DocumentUi.Text("", 13, false, true);
    readonly ThinIconView _kindIcon = new() { WidthRequest = 19, HeightRequest = 19, IconColor = ThemeService.Muted };
    readonly Grid _kind = new()
    {
        ColumnDefinitions = new() { new(20), new(GridLength.Star) },
        ColumnSpacing = 8
    };
    /// <summary>
    /// Starts with the same text that SetBusy(true) puts back, so a new card and a busy card read
    /// alike.
    /// </summary>
    readonly Label _status = DocumentUi.Text(L.Get("S0919"), 12, false, true);
    readonly VerticalStackLayout _actions = new() { Spacing = 8, IsVisible = false };
    /// <summary>
    /// Both are built by Link in the constructor: _add asks for an edit with an empty key, and
    /// _open raises OpenResultsRequested.
    /// </summary>
    readonly View _add, _open;
    /// <summary>
    /// Visibility is recomputed by UpdateStatusIcon whenever status, busy state or the open link
    /// changes.
    /// </summary>
    readonly ThinIconView _success = new()
    {
        Icon = ThinIcon.Check,
        WidthRequest = 18,
        HeightRequest = 18,
        IconColor = ThemeService.Accent,
        IsVisible = false,
        VerticalOptions = LayoutOptions.Center
    };

    /// <summary>
    /// Set once creation has started or completed, through Confirm or RestoreCreationState, and
    /// cleared again only when creation fails in Confirm.
    /// </summary>
    public bool IsLocked { get; private set; }
    public bool CreationStarted { get; private set; }
    public bool CreationCompleted { get; private set; }
    public bool IsCreating { get; private set; }
    public bool IsProcessing { get; private set; }
    public string RequestText { get; }
    public string StatusText => _status.Text;
    public AssistantPlan? Plan { get; private set; }
    public event Func<string, Task>? EditRequested;
    public event Action? ContentUpdated;
    public event Func<Task>? OpenResultsRequested;
    public event Func<Task>? DeleteRequested;
    public event Func<Task>? BeforeCreateRequested;
    public event Action? HistoryChanged;

    public AssistantRequestCard(string message)
    {
        RequestText = message;
        var content = new VerticalStackLayout { Spacing = 10 };
        var header = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(32) }, ColumnSpacing = 6 };
        header.Add(DocumentUi.Text(message, 15, true));
        var delete = DocumentUi.IconButton(ThinIcon.Delete, L.Get("S1588"),
            async () => { if (DeleteRequested is { } d) await d(); });
        delete.WidthRequest = delete.HeightRequest = 32;
        header.Add(delete, 1, 0);
        content.Add(header);
        _kind.Add(_kindIcon);
        _kind.Add(_parameterHeading, 1, 0);
        _kind.IsVisible = false;
        content.Add(_kind);
        _parameterTable = DocumentUi.Card(_parameters, default);
        _parameterTable.IsVisible = false;
        _parameterTable.SetAppThemeColor(VisualElement.BackgroundColorProperty, Color.FromArgb("#F4FBFF"), Color.FromArgb("#1A2933"));
        content.Add(_parameterTable);
        // Passes an empty key, while row taps pass their own item key.
        _add = Link(L.Get("S0420"), async () => await EditAsync(""), ThinIcon.ChevronRight);
        _add.IsVisible = false;
        content.Add(_add);
        content.Add(Divider());
        var bottom = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, ColumnSpacing = 10 };
        var status = new Grid { ColumnDefinitions = { new(GridLength.Auto), new(GridLength.Star) }, ColumnSpacing = 6 };
        status.Add(_success);
        status.Add(_status, 1, 0);
        bottom.Add(status);
        _open = Link(L.Get("S0993"), async () =>
        {
            // Taps are ignored while busy or creating, and a failing handler only turns into a
            // status message.
            if (IsProcessing || IsCreating) return;
            try { if (OpenResultsRequested is { } open) await open(); } catch { SetStatus(L.Get("S0769")); }
        });
        _open.IsVisible = false;
        bottom.Add(_open, 1, 0);
        content.Add(bottom);
        content.Add(_actions);
        Content = DocumentUi.Card(content, new Thickness(14));
    }

    static BoxView Divider()
    {
        var divider = new BoxView
        {
            HeightRequest = 1,
            Opacity = .35,
        };
        divider.SetAppThemeColor(BoxView.ColorProperty, Color.FromArgb("#9AB1C1"), Color.FromArgb("#577080"));
        return divider;
    }

    /// <summary>
    /// Builds a tappable row of an optional accent icon and bold link text, with hover feedback and
    /// the text as its screen-reader description.
    /// </summary>
    static View Link(string text, Func<Task> clicked, ThinIcon? icon = null)
    {
        var content = new HorizontalStackLayout { Spacing = 8, MinimumHeightRequest = 34, HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.Center };
        if (icon is { } linkIcon) content.Add(new ThinIconView { Icon = linkIcon, WidthRequest = 20, HeightRequest = 20, VerticalOptions = LayoutOptions.Center, IconColor = ThemeService.Accent });
        var linkText = DocumentUi.Text(text, 13, true);
        linkText.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#0075A8"), ThemeService.Accent);
        content.Add(linkText);
        var tap = new TapGestureRecognizer();
        tap.Tapped += async (_, _) => await clicked();
        content.GestureRecognizers.Add(tap);
        SemanticProperties.SetDescription(content, text);
        ClickableHover.SetIsEnabled(content, true);
        return content;
    }

    async Task EditAsync(string key)
    {
        // No edits while locked, busy, without a plan, or for a plan that
        // AssistantCardPresentation treats as creation.
        if (IsLocked || IsProcessing || Plan is null || Models.AssistantCardPresentation.IsCreation(Plan)) return;
        try { if (EditRequested is { } edit) await edit(key); } catch { SetStatus(L.Get("S0746")); }
    }

    void RenderParameters()
    {
        _parameters.Clear();
        if (Plan is not { } plan) return;
        var creating = Models.AssistantCardPresentation.IsCreation(plan);
        // The add link shows only for editable plans whose command has at least one known
        // parameter key.
        _add.IsVisible = !creating && !IsLocked && AssistantParameters.Keys(plan.Command).Length > 0;
        _parameterHeading.Text = plan.Command == "search_mail" ? L.Get("S1199") : plan.Command switch
        {
            "create_note" => L.Get("S0473"),
            "create_task" => L.Get("S0458"),
            "list_groups" => L.Get("S0348"),
            _ => L.Get("S1198")
        };
        _kindIcon.Icon = plan.Command == "search_mail" ? ThinIcon.Search : ThinIcon.Edit;
        // The kind header is hidden only for the clarify and unsupported commands.
        _kind.IsVisible = plan.Command is not ("clarify" or "unsupported");
        foreach (var item in Models.AssistantCardPresentation.Rows(plan))
        {
            // Adds a divider before every row except the first, so three rows give two dividers.
            if (_parameters.Count > 0) _parameters.Add(Divider());
            var editable = !creating && !IsLocked;
            // Label and value share the width 37 to 63; the third column is 18 wide for the edit
            // icon when editable and 0 otherwise.
            var row = new Grid { Padding = new(10, 9), MinimumHeightRequest = 42, ColumnSpacing = 8,
                ColumnDefinitions = { new ColumnDefinition(new GridLength(.37, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(.63, GridUnitType.Star)), new ColumnDefinition(editable ? 18 : 0) } };
            row.Add(DocumentUi.Text(item.Label, 12, false, true));
            var value = DocumentUi.Text(item.Value, 13, true);
            value.LineBreakMode = LineBreakMode.WordWrap;
            // Long values are cut to three lines, and the tooltip set next still shows the full
            // text.
            value.MaxLines = 3;
            ToolTipProperties.SetText(value, item.Value);
            row.Add(value, 1, 0);
            if (editable) {
                var icon = new ThinIconView { Icon = ThinIcon.Edit, WidthRequest = 16, HeightRequest = 16, VerticalOptions = LayoutOptions.Center };
                icon.SetAppThemeColor(ThinIconView.IconColorProperty, Color.FromArgb("#0075A8"), ThemeService.Accent);
                row.Add(icon, 2, 0);
                var tap = new TapGestureRecognizer();
                tap.Tapped += async (_, _) => await EditAsync(item.Key);
                row.GestureRecognizers.Add(tap);
                ClickableHover.SetIsEnabled(row, true);
                // The period key gets a fixed tooltip; other keys get the description for this
                // command.
                ToolTipProperties.SetText(row, item.Key == "period" ? L.Get("S0510") : AssistantParameters.Description(item.Key, plan.Command));
            }
            // Editable rows get an extra localized suffix in their accessibility description.
            SemanticProperties.SetDescription(row, $"{item.Label}: {item.Value}{(editable ? L.Get("S0015") : "")}");
            _parameters.Add(row);
        }
        // The table hides itself when the plan yields no rows.
        _parameterTable.IsVisible = _parameters.Count > 0;
    }

    /// <summary>
    /// Clears the action area, open link and success check before re-rendering; lock and creation
    /// flags are left as they are.
    /// </summary>
    public void SetPlan(AssistantPlan plan)
    {
        Plan = plan;
        _actions.Clear();
        _actions.IsVisible = false;
        _open.IsVisible = false;
        _success.IsVisible = false;
        RenderParameters();
        HistoryChanged?.Invoke();
    }

    /// <summary>
    /// The check shows when not processing and either creation finished or the open link is visible
    /// with a status starting with the S0679 text.
    /// </summary>
    void UpdateStatusIcon() => _success.IsVisible = !IsProcessing && (CreationCompleted || (_open.IsVisible && _status.Text.StartsWith(L.Get("S0679"))));
    public void SetStatus(string text)
    {
        _status.Text = text;
        UpdateStatusIcon();
        ContentUpdated?.Invoke();
        HistoryChanged?.Invoke();
    }
    /// <summary>
    /// Rebuilds the card from saved flags: a started or completed card is locked and its inputs
    /// disabled, and a completed one also shows the open link.
    /// </summary>
    public void RestoreCreationState(bool started, bool completed)
    {
        CreationStarted = started;
        CreationCompleted = completed;
        IsLocked = started || completed;
        RenderParameters();
        if (IsLocked)
        {
            _parameters.IsEnabled = _add.IsEnabled = false;
            _actions.Clear();
            _actions.IsVisible = false;
        }
        if (completed) EnableOpenResults();
    }

    public void EnableOpenResults()
    {
        _actions.Clear();
        _actions.IsVisible = false;
        _open.IsVisible = true;
        // The link stays visible but is disabled while a request is processing.
        _open.IsEnabled = !IsProcessing;
        UpdateStatusIcon();
        ContentUpdated?.Invoke();
    }

    /// <summary>
    /// Replaces any actions with a single link that runs the given callback.
    /// </summary>
    public void EnableResumeCreation(Func<Task> prepare)
    {
        _actions.Clear();
        _actions.IsVisible = true;
        _actions.Add(Link(L.Get("S1312"), prepare));
    }

    public void SetBusy(bool value)
    {
        IsProcessing = value;
        // Inputs stay disabled while busy and also while locked; the open link is disabled while
        // busy or creating.
        _parameters.IsEnabled = _add.IsEnabled = !value && !IsLocked;
        _actions.IsEnabled = !value && !IsLocked;
        _open.IsEnabled = !value && !IsCreating;
        if (value)
        {
            _actions.Clear();
            _actions.IsVisible = false;
            _open.IsVisible = false;
            _success.IsVisible = false;
            // Entering busy hides every result control and resets the status, which through
            // SetStatus also raises ContentUpdated and HistoryChanged.
            SetStatus(L.Get("S0919"));
        }
        UpdateStatusIcon();
    }

    /// <summary>
    /// Sets the prompt as status and shows a cancel and a create button; the create button carries
    /// the whole creation sequence.
    /// </summary>
    public void Confirm(string title, Func<Task> confirm)
    {
        _actions.Clear();
        _actions.IsVisible = true;
        SetStatus(title);
        var buttons = new Grid { ColumnDefinitions = { new(GridLength.Star), new(GridLength.Star) }, ColumnSpacing = 8 };
        buttons.Add(DocumentUi.Button(L.Get("S0994"), () =>
        {
            _actions.Clear();
            _actions.IsVisible = false;
            SetStatus(L.Get("S1474"));
        }, false));
        buttons.Add(DocumentUi.Button(L.Get("S1476"), async () =>
        {
            // A second tap after the first has locked the card returns at once.
            if (IsLocked) return;
            IsLocked = true;
            CreationStarted = true;
            IsCreating = true;
            // Parameters, add link and both buttons stay disabled until the callbacks finish; a
            // finally block clears IsCreating on both outcomes.
            _parameters.IsEnabled = _add.IsEnabled = buttons.IsEnabled = false;
            try
            {
                // BeforeCreateRequested runs first, and an exception from it or from confirm skips
                // the rest and lands in the catch.
                if (BeforeCreateRequested is { } beforeCreate) await beforeCreate();
                await confirm();
                CreationCompleted = true;
                _actions.Clear();
                _actions.IsVisible = false;
                // Re-rendering now drops the edit icons and add link, since IsLocked is true.
                RenderParameters();
                SetStatus(Plan?.Command == "create_task" ? L.Get("S0459") : L.Get("S0474"));
                EnableOpenResults();
            }
            catch (Exception ex)
            {
                // Failure unlocks the card for editing; an InvalidOperationException shows its own
                // message, any other error a generic one.
                CreationStarted = false;
                IsLocked = false;
                SetStatus(ex is InvalidOperationException ie ? ie.Message : L.Get("S0811"));
                _parameters.IsEnabled = _add.IsEnabled = buttons.IsEnabled = true;
            }
            finally { IsCreating = false; }
        }, true), 1, 0);
        _actions.Add(buttons);
    }
}
