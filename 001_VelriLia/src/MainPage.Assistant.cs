/*
 * Runs assistant plans against the mail, calendar and group services, shows their results, and
 * keeps each request card in step with a saved history for the signed-in owner.
 * ExecuteAssistantPlanAsync dispatches on plan.Command. Resuming a saved creation and reopening
 * results both call it with a freshly incremented generation, so any output from an earlier run is
 * dropped once IsAssistantRequestCurrent stops matching. Results go into an in-page host on
 * desktop or tablet layouts, or onto a pushed page elsewhere. Loaded history cards get edit,
 * reopen, save, pre-create and delete handlers, and the _assistantCancellation and
 * _assistantEditing checks keep runs and edits from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using VelriLia.Models;
using VelriLia.Services;
using VelriLia.Views;

namespace VelriLia;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Every branch that awaits calls IsAssistantCurrent before it touches the UI. A cancelled
    /// token, a newer generation or a changed owner therefore discards the result without a status
    /// update. An unrecognised command throws InvalidOperationException, and the callers in this
    /// file show its message on the card.
    /// </summary>
    private async Task ExecuteAssistantPlanAsync(AssistantPlan plan, CancellationToken token, string owner, int generation, AssistantRequestCard card)
    {
        if (plan.Command == "clarify")
        {
            // When the plan carries no question, a localized default text is shown instead.
            card.SetStatus(plan.Get("question") ?? L.Get("S1628"));
            return;
        }

        if (plan.Command == "unsupported")
        {
            card.SetStatus(L.Get("S1696"));
            return;
        }

        if (plan.Command is "create_note" or "create_task")
        {
            string group = await ResolveAssistantGroupAsync(plan) ?? "";
            if (!IsAssistantCurrent()) return;
            // Nothing is created at this point. The card only offers a confirm action, and its
            // callback resolves the group again when it runs and adds the entry under this run's
            // generation and owner.
            card.Confirm(plan.Command == "create_task" ? L.Get("S1478") : L.Get("S1479"), () => ConfirmCreateAsync());
            return;
        }

        if (plan.Command == "search_mail")
        {
            // Only enabled connected accounts take part in the search.
            string[] accounts = _connectedAccounts.Where(p => p.IsEnabled).Select(p => p.AccountEmail).ToArray();
            string[]? senders = null;
            IReadOnlyList<MailRoutingRule>? rules = null;
            // When ruleFolder is set, the matching folder's view rules are passed into the search.
            // The name match ignores case under the current culture, so folders named "Work" and
            // "work" both match, and any result other than exactly one folder throws.
            string ruleFolder = plan.Get("ruleFolder");
            if (ruleFolder != null)
            {
                var folder = (await _mailRuleService.GetFoldersAsync()).Where(f => string.Equals(f.Name, ruleFolder, StringComparison.CurrentCultureIgnoreCase)).ToArray();
                if (folder.Length != 1) throw new InvalidOperationException(L.Get("S1054"));
                IReadOnlyList<MailRoutingRule> folderRules = await _mailRuleService.GetFolderViewRulesAsync(folder[0].Id);
                rules = folderRules;
            }
            // The search runs on the thread pool, with the token passed both to the search and to
            // Task.Run. Unread filtering is on only when readStatus is exactly "unread"; any other
            // value, or no value, leaves it off.
            var items = await Task.Run(() => _mailRuleService.SearchMessagesAsync(new MailSearchRequest(
                accounts, plan.Get("sender"), senders, plan.Text("query"), plan.Get("readStatus") == "unread", plan.Number("limit", 50, 100),
                plan.Words("allWords"), plan.Get("subject"), plan.Get("body"), plan.Get("folder"), rules, plan.Bool("includeDeleted", false), plan.Date("dateFrom"), plan.Date("dateTo"), plan.Words("excludeWords"), 50), token), token);
            if (!IsAssistantCurrent()) return;
            // The results are held in a field so the CollectionView, which reuses the inbox item
            // template, stays bound to a collection that outlives this method.
            _assistantMailItems = new ObservableCollection<MailMessageSummary>(items);
            var list = new CollectionView { ItemTemplate = InboxCollection.ItemTemplate, ItemsSource = _assistantMailItems, SelectionMode = SelectionMode.None };
            await ShowAssistantResultsAsync(list, L.F("S1097", items.Count), L.Get("S1117"));
            card.SetStatus(items.Count > 0 ? L.F("S0684", items.Count) : L.Get("S1121"));
            card.EnableOpenResults();
            return;
        }

        if (plan.Command == "list_groups")
        {
            // Deleted groups are left out unless includeDeleted is true. Because the filter runs
            // before Take, the limit counts only the groups that pass it.
            var groups = (await _calendarService.GetGroupsAsync()).Where(g => plan.Bool("includeDeleted", false) || !g.IsDeleted).Take(plan.Number("limit", 50, 100)).ToArray();
            if (!IsAssistantCurrent()) return;
            var result = new VerticalStackLayout { Spacing = 6, Padding = 16 };
            foreach (var item in groups)
                result.Add(DocumentUi.Card(DocumentUi.Text(item.Name, 15, true, false), new Thickness(14)));
            await ShowAssistantResultsAsync(new ScrollView { Content = result }, L.F("S0346", groups.Length), L.Get("S0347"));
            card.SetStatus(L.F("S0680", groups.Length));
            card.EnableOpenResults();
            return;
        }

        if (plan.Command is "search_calendar" or "list_tasks" or "list_notes")
        {
            string? group = await ResolveAssistantGroupAsync(plan);
            IReadOnlyList<CalendarEntryOccurrence> items = await Task.Run(() => _calendarService.SearchAssistantAsync(plan, group!, token), token);
            if (!IsAssistantCurrent()) return;
            // Each entry's section title is its date written as a two-digit day, the full month
            // name and a four-digit year, using the current culture.
            foreach (var entry in items) entry.SectionTitle = entry.Date.ToString("dd MMMM yyyy");
            _assistantCalendarItems = new ObservableCollection<CalendarEntryOccurrence>(items);
            var list = new CollectionView { ItemTemplate = CalendarDayEntriesCollection.ItemTemplate, ItemsSource = _assistantCalendarItems, SelectionMode = SelectionMode.None, Margin = 12, ItemsLayout = new LinearItemsLayout(ItemsLayoutOrientation.Vertical) { ItemSpacing = 4 } };
            // Subtitle choice: if the plan has date or dateTo, S0478 is used; if it has only
            // dateFrom, S1354; if it has none of the three, S0146.
            await ShowAssistantResultsAsync(list, L.F("S0566", items.Count), plan.Date("date") is not null || plan.Date("dateFrom") is not null || plan.Date("dateTo") is not null ? plan.Date("date") is not null || plan.Date("dateTo") is not null ? L.Get("S0478") : L.Get("S1354") : L.Get("S0146"));
            card.SetStatus(L.F("S0681", items.Count));
            card.EnableOpenResults();
            return;
        }

        throw new InvalidOperationException(L.Get("S1685"));

        // The local functions capture token, generation and owner, so the confirm callback is
        // still tied to the run that created it.
        bool IsAssistantCurrent() => !token.IsCancellationRequested && IsAssistantRequestCurrent(generation, owner);
        // The group is resolved at confirm time, and an empty string is used when none is found.
        async Task ConfirmCreateAsync() => await AddAssistantCalendarEntryAsync(generation, owner, plan, await ResolveAssistantGroupAsync(plan) ?? "");
    }

    /// <summary>
    /// Places a header row, holding a back button and the title and subtitle, above the content,
    /// and stores the whole container in _assistantResults.
    /// </summary>
    private async Task ShowAssistantResultsAsync(View content, string title, string subtitle)
    {
        var container = new Grid { RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) } };
        DocumentUi.Surface(container, false);
        var bar = new Grid { ColumnDefinitions = { new ColumnDefinition(new GridLength(40)), new ColumnDefinition(GridLength.Star) }, Padding = DocumentUi.PageHeaderPadding, ColumnSpacing = 6 };
        // The back button closes any open message detail and pops the navigation stack only when
        // the results page is on top, so it never pops an unrelated page. It then clears the
        // results.
        bar.Add(DocumentUi.IconButton(ThinIcon.Back, L.Get("S0468"), async () =>
        {
            CloseMessageDetail(true);
            if (_assistantResultsPage is not null && Navigation.NavigationStack.LastOrDefault() == _assistantResultsPage)
                await Navigation.PopAsync();
            ClearAssistantResults();
        }));
        bar.Add(new VerticalStackLayout { Spacing = 5, Children = { DocumentUi.PageTitle(title), DocumentUi.Text(subtitle, 12, false, true) } }, 1, 0);
        container.Add(bar);
        container.Add(content, 0, 1);
        _assistantResults = container;
        // Desktop and tablet layouts show the results beside the chat and resize the window. Other
        // layouts push a separate page with both navigation bars hidden.
        if (DeviceInfo.Current.Idiom == DeviceIdiom.Desktop || UsesAssistantTabletLayout())
        {
            AssistantResultsHost.Content = container;
            LayoutAssistant();
            ResizeDesktopWindow(true);
        }
        else
        {
            var page = new ContentPage { Content = container, Title = title };
            Shell.SetNavBarIsVisible(page, false);
            NavigationPage.SetHasNavigationBar(page, false);
            // Disappearing also fires when another page is pushed on top of this one. The result
            // fields are therefore cleared only once the page has actually left the navigation
            // stack.
            page.Disappearing += (_, _) =>
            {
                if (!Navigation.NavigationStack.Contains(page))
                {
                    _assistantResultsPage = null;
                    _assistantResults = null;
                }
            };
            _assistantResultsPage = page;
            await Navigation.PushAsync(page);
        }
    }

    /// <summary>
    /// Loads history at most once per owner: it returns early when nobody is signed in, when a load
    /// is already running, or when this email's history is already loaded. _assistantHistoryOwner
    /// is set only after every entry has loaded, so a load abandoned partway is retried the next
    /// time.
    /// </summary>
    private async Task LoadAssistantHistoryAsync()
    {
        string? owner = CloudAccountService.Current.Email;
        if (!CloudAccountService.Current.IsSignedIn || _assistantHistoryLoading || _assistantHistoryOwner == owner) return;
        _assistantHistoryLoading = true; AssistantChat.Busy(true);
        try
        {
            List<AssistantHistoryEntry> entries = await _assistantHistory.LoadAsync(owner!);
            // The assistant may have closed, or the account may have changed, while the load was
            // awaited; in either case the entries are discarded.
            if (!_isAssistantOpen || !CloudAccountService.Current.IsSignedIn || CloudAccountService.Current.Email != owner) return;
            _assistantHistoryCards.Clear(); AssistantChat.Clear(); _assistantOwner = owner;
            foreach (AssistantHistoryEntry entry in entries)
            {
                var card = AssistantChat.BeginRequest(entry.Message);
                try
                {
                    // An empty PlanJson means the card has no plan. Malformed JSON is ignored, so
                    // the card still appears without a plan, and a plan is applied only when its
                    // Parameters is a JSON object.
                    var plan = entry.PlanJson.Length == 0 ? null : System.Text.Json.JsonSerializer.Deserialize<AssistantPlan>(entry.PlanJson);
                    if (plan is { Parameters.ValueKind: System.Text.Json.JsonValueKind.Object }) card.SetPlan(plan);
                }
                catch (System.Text.Json.JsonException) { }
                card.RestoreCreationState(entry.CreationStarted, entry.CreationCompleted);
                // The status is chosen in this order: a completed creation shows task or note
                // text, a creation that started but did not finish shows an interrupted text, and
                // otherwise the saved status is shown.
                card.SetStatus(entry.CreationCompleted ? card.Plan?.Command == "create_task" ? L.Get("S0459") : L.Get("S0474")
                    : entry.CreationStarted ? L.Get("S1473") : entry.Status);
                if (card.Plan?.Command is "search_mail" or "search_calendar" or "list_groups" or "list_tasks" or "list_notes") card.EnableOpenResults();
                // Resuming is offered only for creation plans on cards that are not locked.
                if (card.Plan?.Command is "create_task" or "create_note" && !card.IsLocked)
                    card.EnableResumeCreation(() => PrepareSavedCreationAsync(card, owner!));
                AttachAssistantHistory(card, entry, owner!);
                // Yielding lets the UI render between cards. The check below then clears every
                // partially loaded card if the assistant was closed or the account changed during
                // that pause.
                await Task.Yield();
                if (!_isAssistantOpen || !CloudAccountService.Current.IsSignedIn || CloudAccountService.Current.Email != owner) { _assistantHistoryCards.Clear(); AssistantChat.Clear(); return; }
            }
            _assistantHistoryOwner = owner;
        }
        finally { _assistantHistoryLoading = false; if (_assistantCancellation == null) AssistantChat.Busy(false); }
    }

    /// <summary>
    /// Identity fields are copied from the stored entry, while the plan, status and creation flags
    /// come from the card. A status equal to S0919 is saved as S0922 instead.
    /// </summary>
    private AssistantHistoryEntry SnapshotAssistantCard(AssistantRequestCard card, AssistantHistoryEntry entry) => new()
    {
        Id = entry.Id, Owner = entry.Owner, CreatedTicks = entry.CreatedTicks, Message = entry.Message,
        PlanJson = card.Plan is null ? "" : System.Text.Json.JsonSerializer.Serialize(card.Plan),
        Status = card.StatusText == L.Get("S0919") ? L.Get("S0922") : card.StatusText,
        CreationStarted = card.CreationStarted, CreationCompleted = card.CreationCompleted
    };

    /// <summary>
    /// The map holds at most 100 cards. Adding a 101st removes the entry with the smallest
    /// CreatedTicks, which can be the card just added if it is the oldest. An evicted card stays in
    /// the chat, but later saves for it do nothing and its pre-create check throws.
    /// </summary>
    private void AttachAssistantHistory(AssistantRequestCard card, AssistantHistoryEntry entry, string owner)
    {
        _assistantHistoryCards[card] = entry;
        while (_assistantHistoryCards.Count > 100)
            _assistantHistoryCards.Remove(_assistantHistoryCards.OrderBy(x => x.Value.CreatedTicks).First().Key);
        card.EditRequested += key => EditAssistantParameterAsync(card, key, owner);
        card.OpenResultsRequested += () => ReopenAssistantResultsAsync(card, owner);
        card.HistoryChanged += () => SaveAssistantCardAsync(card);
        // The card's current state must be saved before a creation goes ahead. A card missing from
        // the map, or an update that returns false, throws so that the create request fails.
        card.BeforeCreateRequested += async () =>
        {
            if (!_assistantHistoryCards.TryGetValue(card, out var current) || !await _assistantHistory.UpdateAsync(SnapshotAssistantCard(card, current)))
                throw new InvalidOperationException(L.Get("S0824"));
        };
        card.DeleteRequested += async () =>
        {
            // Deletion is refused while the card is creating. That check, together with the owner
            // and sign-in checks, is repeated after the dialog because the state can change while
            // it is open.
            if (card.IsCreating || !_assistantHistoryCards.ContainsKey(card)) return;
            if (!await AppDialogs.AlertAsync(this, L.Get("S1589"), L.Get("S0574"), L.Get("S1572"), L.Get("S0994"))) return;
            if (card.IsCreating || CloudAccountService.Current.Email != owner || !CloudAccountService.Current.IsSignedIn) return;
            try
            {
                await _assistantHistory.DeleteAsync(owner, entry.Id);
                // If the card is still running, incrementing the generation makes that run's
                // currency check fail and cancelling stops its token. Both happen before the card
                // is removed.
                if (card.IsProcessing) { _assistantGeneration++; _assistantCancellation?.Cancel(); }
                _assistantHistoryCards.Remove(card); AssistantChat.RemoveCard(card);
            }
            catch { await AppDialogs.AlertAsync(this, L.Get("S0536"), L.Get("S0828"), L.Get("S0894")); }
        };
    }

    /// <summary>
    /// Cards that are not in the history map are not saved. A failed save shows a warning in the
    /// chat only the first time, because _assistantHistoryWarning is never reset here.
    /// </summary>
    private async Task SaveAssistantCardAsync(AssistantRequestCard card)
    {
        if (!_assistantHistoryCards.TryGetValue(card, out var entry)) return;
        AssistantHistoryEntry next = SnapshotAssistantCard(card, entry);
        try { await _assistantHistory.UpdateAsync(next); }
        catch
        {
            if (!_assistantHistoryWarning)
            {
                _assistantHistoryWarning = true;
                AssistantChat.Message(L.Get("S0815"), false);
            }
        }
    }

    /// <summary>
    /// Unlike single-card deletion, this passes null as the entry id. The same guards are checked
    /// again after the confirmation dialog, since a creation may start or the account may change
    /// while it is open.
    /// </summary>
    private async Task ClearAssistantHistoryAsync()
    {
        string? owner = CloudAccountService.Current.Email;
        if (!CloudAccountService.Current.IsSignedIn || _assistantHistoryLoading || _assistantHistoryCards.Keys.Any(c => c.IsCreating)) return;
        if (!await AppDialogs.AlertAsync(this, L.Get("S1036"), L.Get("S0268"), L.Get("S1030"), L.Get("S0994"))) return;
        if (!CloudAccountService.Current.IsSignedIn || CloudAccountService.Current.Email != owner || _assistantHistoryCards.Keys.Any(c => c.IsCreating)) return;
        try
        {
            await _assistantHistory.DeleteAsync(owner!, null);
            _assistantGeneration++; _assistantCancellation?.Cancel();
            _assistantHistoryCards.Clear(); AssistantChat.Clear(); CloseMessageDetail(true); ClearAssistantResults();
        }
        catch { await AppDialogs.AlertAsync(this, L.Get("S0536"), L.Get("S0776"), L.Get("S0894")); }
    }

    private async Task PrepareSavedCreationAsync(AssistantRequestCard card, string owner)
    {
        // Does nothing if the card is locked, has no plan, or another request, preparation or edit
        // is in progress.
        if (card.IsLocked || card.Plan is not { } plan || _assistantCancellation is not null || _assistantPreparing || _assistantEditing) return;
        if (!_isAssistantOpen || !CloudAccountService.Current.IsSignedIn || owner != CloudAccountService.Current.Email) return;
        int generation = ++_assistantGeneration;
        // CancellationToken.None means that only a newer generation or a change of owner can make
        // the run discard its output. InvalidOperationException messages are shown on the card as
        // they are, and any other failure shows a generic text.
        try { await ExecuteAssistantPlanAsync(plan, CancellationToken.None, owner, generation, card); }
        catch (Exception ex) { card.SetStatus(ex is InvalidOperationException ? ex.Message : L.Get("S0778")); }
    }

    /// <summary>New assistant connections take effect for the next request.</summary>
    private Task ApplyAssistantConnectionsAfterSave()
    {
        _assistantClient = new AssistantClient();
        // Busy is cleared only when no request is running.
        if (_isAssistantOpen && _assistantCancellation is null) AssistantChat.Busy(false);
        return Task.CompletedTask;
    }

    /// <summary>Edits one parameter of an assistant plan before it is confirmed.</summary>
    private async Task EditAssistantParameterAsync(AssistantRequestCard card, string key, string owner)
    {
        // Only one edit can run at a time, and none while a request is running.
        if (card.IsLocked || card.Plan is not { } plan || _assistantEditing || _assistantCancellation is not null) return;
        _assistantEditing = true;
        try
        {
            var choices = AssistantParameters.Choices(key, plan.Command);
            // Keys that have fixed choices use an action sheet. Other keys use a prompt prefilled
            // with the current string value, or with the raw text of a non-string value such as a
            // number or an array.
            var value = choices.Length > 0
                ? await AppDialogs.ActionSheetAsync(this, AssistantParameters.Label(key), L.Get("S0994"), null, choices)
                : await AppDialogs.PromptAsync(this, AssistantParameters.Label(key), AssistantParameters.Description(key, plan.Command),
                    initialValue: plan.Get(key) ?? (plan.Parameters.ValueKind == JsonValueKind.Object && plan.Parameters.TryGetProperty(key, out var old) ? old.ToString() : ""));
            // The edit is dropped on dismissal, on the cancel choice, or if the owner is no longer
            // current.
            if (value is null || value == L.Get("S0994") || !IsAssistantRequestCurrent(_assistantGeneration, owner)) return;
            var parameters = plan.Parameters.ValueKind == JsonValueKind.Object ? JsonNode.Parse(plan.Parameters.GetRawText())!.AsObject() : new JsonObject();
            // Values are converted by key type. A number key whose text does not parse falls
            // through the later checks, so "ten" for limit is stored as the string "ten". Word
            // keys split on spaces, so "a  b" becomes ["a","b"].
            parameters[key] = AssistantParameters.IsNumber(key) && int.TryParse(value, out var number) ? JsonValue.Create(number)
                : AssistantParameters.IsBoolean(key) && bool.TryParse(value, out var flag) ? JsonValue.Create(flag)
                : AssistantParameters.IsWords(key) ? new JsonArray(value.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(w => (JsonNode?)JsonValue.Create(w)).ToArray())
                : JsonValue.Create(value.Trim());
            // Clone gives an element that no longer depends on the JsonDocument it was parsed
            // from.
            plan.Parameters = JsonDocument.Parse(parameters.ToJsonString()).RootElement.Clone();
            card.SetPlan(plan);
        }
        finally { _assistantEditing = false; }
    }

    /// <summary>Runs a finished card's plan again to show its results, or opens the entry it created.</summary>
    private async Task ReopenAssistantResultsAsync(AssistantRequestCard card, string owner)
    {
        if (card.Plan is not { } plan || _assistantCancellation is not null || !_isAssistantOpen
            || !CloudAccountService.Current.IsSignedIn || owner != CloudAccountService.Current.Email) return;
        // A created task or note opens in the calendar; an entry deleted since fails the open.
        if (card.CreationCompleted)
        {
            // When the lookup finds nothing, it throws instead of opening an empty entry.
            OnCalendarEntryTapped(this, new TappedEventArgs(await _calendarService.FindAssistantCreatedAsync(plan.RequestId, CancellationToken.None) ?? throw new InvalidOperationException()));
            return;
        }
        var generation = ++_assistantGeneration;
        try { await ExecuteAssistantPlanAsync(plan, CancellationToken.None, owner, generation, card); }
        catch (Exception ex) { card.SetStatus(ex is InvalidOperationException ? ex.Message : L.Get("S0778")); }
    }
}
