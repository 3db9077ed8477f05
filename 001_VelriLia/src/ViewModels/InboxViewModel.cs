/*
 * Keeps the inbox list that a view binds to. Several sources feed it: a master list of cached
 * account messages, an optional set of demo messages, an optional virtual-folder list and optional
 * search results supplied from outside. Most mutators change those sources and then call
 * ReconcileVisibleMessages. That method filters the active source by enabled account, selected
 * folder, search text and the flag filters, then hands the result to ApplyVisibleMessages to
 * update Messages in place. Account syncs go through ReplaceAccountMessagesCore, which updates
 * known messages in place, inserts new ones at their sorted position and can drop missing ones.
 * Most lists are ordered newest ReceivedAt first, with ties broken by ordinal comparison of
 * GetMessageKey.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using VelriLia.Models;
using VelriLia.Services;

namespace VelriLia.ViewModels;

public sealed class InboxViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Master list of cached account messages, kept in CompareMessageOrder order:
    /// InitializeMessages and ReplaceAccountMessageBatches sort it, and ReplaceAccountMessagesCore
    /// inserts at the sorted position.
    /// </summary>
    private readonly List<MailMessageSummary> _allMessages = [];
    /// <summary>
    /// Current demo messages; a non-empty list means demo content is active, and AccountVisible
    /// shows a demo message only while it is in this list.
    /// </summary>
    private IReadOnlyList<MailMessageSummary> _demoMessages = [];
    private HashSet<string> _enabledAccounts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A non-zero length means a search is active; ShowSearchResults stores a fixed placeholder
    /// here so that the empty-state texts and SortCurrentFolderImmediately treat its results as a
    /// search.
    /// </summary>
    private string _searchText = string.Empty;
    private bool _onlyUnread;
    private bool _onlyFlagged;
    private bool _onlyAttachments;
    private bool _onlyUnscanned;
    /// <summary>
    /// When not null, ReconcileVisibleMessages uses this as the whole source and skips the folder
    /// and search-text checks.
    /// </summary>
    private List<MailMessageSummary>? _databaseSearchResults;
    private bool _isRefreshing;
    private string _selectedFolderId = "inbox";
    /// <summary>
    /// When not null, FolderSource uses this instead of the master list plus demo messages, and
    /// folder matching is skipped because the list already belongs to one folder.
    /// </summary>
    private List<MailMessageSummary>? _virtualFolderMessages;

    public InboxViewModel()
    {
        Messages = new ObservableRangeCollection<MailMessageSummary>();
        RefreshCommand = new Command(async () => await RefreshAsync());
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public ObservableRangeCollection<MailMessageSummary> Messages { get; }

    public ICommand RefreshCommand { get; }

    /// <summary>
    /// Awaited by RefreshAsync; if it is null, a refresh only toggles IsRefreshing on and off.
    /// </summary>
    public Func<Task>? RefreshRequestedAsync { get; set; }

    public IReadOnlyCollection<string> EnabledAccounts => _enabledAccounts;

    public bool IsRefreshing
    {
        get => _isRefreshing;
        private set => SetField(ref _isRefreshing, value);
    }

    public void SetEnabledAccounts(IEnumerable<string> addresses)
    {
        _enabledAccounts = new HashSet<string>(addresses, StringComparer.OrdinalIgnoreCase);
        ReconcileVisibleMessages();
    }

    public void InitializeMessages(IEnumerable<MailMessageSummary> messages)
    {
        _allMessages.Clear();
        // Example: messages received at 10:00 and 10:05 are stored as 10:05 then 10:00; equal
        // timestamps fall back to ordinal key order, so the result does not depend on input order.
        _allMessages.AddRange(messages.OrderByDescending(message => message.ReceivedAt)
            .ThenBy(GetMessageKey, StringComparer.Ordinal));
        ReconcileVisibleMessages();
    }

    public bool OnlyUnread
    {
        get => _onlyUnread;
        set
        {
            if (!SetField(ref _onlyUnread, value)) return;
            FiltersChanged();
        }
    }

    public bool OnlyFlagged
    {
        get => _onlyFlagged;
        set { if (SetField(ref _onlyFlagged, value)) FiltersChanged(); }
    }

    public bool OnlyAttachments
    {
        get => _onlyAttachments;
        set { if (SetField(ref _onlyAttachments, value)) FiltersChanged(); }
    }

    public bool OnlyUnscanned
    {
        get => _onlyUnscanned;
        set { if (SetField(ref _onlyUnscanned, value)) FiltersChanged(); }
    }

    public bool HasMailFilters => OnlyUnread || OnlyFlagged || OnlyAttachments || OnlyUnscanned;

    public void MarkCachedMessagesRead(IReadOnlySet<string> keys)
    {
        var allMessages = _allMessages
            .Concat(_virtualFolderMessages ?? [])
            .Concat(Messages);
        foreach (var message in allMessages)
        {
            if (keys.Contains($"{message.AccountEmail.Trim().ToLowerInvariant()}:{message.FolderId}:{message.RemoteUid}"))
                message.IsUnread = false;
        }

        // Re-runs the visible-list computation when any filter is on, so that under OnlyUnread the
        // messages just marked read drop out.
        RefreshUnreadFilter();
    }

    public void UpdateCachedPreview(string accountEmail, string folderId, uint remoteUid, string preview)
    {
        // Matches the account case-insensitively but the folder id and uid exactly; the visible
        // list is not recomputed here.
        foreach (var message in _allMessages.Concat(_virtualFolderMessages ?? []).Concat(Messages).Distinct())
        {
            if (message.AccountEmail.Equals(accountEmail, StringComparison.OrdinalIgnoreCase) &&
                message.FolderId == folderId && message.RemoteUid == remoteUid)
                message.Preview = preview;
        }
    }

    /// <summary>
    /// Each enabled filter must hold; with every filter off, every message passes.
    /// </summary>
    private bool MatchesFilters(MailMessageSummary message) =>
        (!OnlyUnread || message.IsUnread) &&
        (!OnlyFlagged || message.IsFlagged) &&
        (!OnlyAttachments || message.HasAttachments) &&
        (!OnlyUnscanned || !message.IsAntivirusChecked);

    /// <summary>
    /// The empty-state texts depend on the filter flags, so their change notifications are raised
    /// before the list is rebuilt.
    /// </summary>
    private void FiltersChanged()
    {
        OnPropertyChanged(nameof(HasMailFilters));
        OnPropertyChanged(nameof(EmptyTitle));
        OnPropertyChanged(nameof(EmptyDescription));
        ReconcileVisibleMessages();
    }

    /// <summary>
    /// Despite its name, this rebuilds the list whenever any of the four filters is on, not only
    /// OnlyUnread.
    /// </summary>
    public void RefreshUnreadFilter()
    {
        if (HasMailFilters)
            ReconcileVisibleMessages();
    }

    public void RefreshAntivirusFilter()
    {
        if (OnlyUnscanned)
            ReconcileVisibleMessages();
    }

    public void SetDemoAccount(bool signedIn, string email)
    {
        // Returns early when the account match agrees with whether demo messages are present, for
        // example when it matches and demo messages already exist. Otherwise CreateMessages
        // produces the new set and the list is rebuilt.
        if (DemoAccountContent.MatchesAccount(signedIn, email) == _demoMessages.Count > 0) return;

        _demoMessages = DemoAccountContent.CreateMessages(signedIn, email);
        ReconcileVisibleMessages();
    }

    /// <summary>
    /// A virtual folder list excludes demo messages.
    /// </summary>
    private IEnumerable<MailMessageSummary> FolderSource =>
        _virtualFolderMessages
            ?? _allMessages.Concat(_demoMessages);

    private bool AccountVisible(MailMessageSummary message) =>
        message.IsDemo ? _demoMessages.Contains(message) : _enabledAccounts.Contains(message.AccountEmail);

    /// <summary>
    /// Private setter that raises change notifications only for the two empty-state texts, because
    /// they depend on the search length.
    /// </summary>
    private string SearchText
    {
        get => _searchText;
        set
        {
            if (_searchText == value) return;
            _searchText = value;
            OnPropertyChanged(nameof(EmptyTitle));
            OnPropertyChanged(nameof(EmptyDescription));
        }
    }

    /// <summary>
    /// A search, OnlyFlagged or OnlyAttachments gives a "nothing found" title and OnlyUnread alone
    /// gives a "no unread" title. Otherwise, including OnlyUnscanned alone, the title says there is
    /// no mail yet.
    /// </summary>
    public string EmptyTitle =>
        _searchText.Length > 0 || OnlyFlagged || OnlyAttachments ? "Ничего не найдено" :
        OnlyUnread ? "Нет непрочитанных писем" : "Писем пока нет";

    /// <summary>
    /// The search hint wins over the filter hint; with no search and no filters, the text points to
    /// connecting an account.
    /// </summary>
    public string EmptyDescription =>
        _searchText.Length > 0
            ? "Попробуйте изменить поисковый запрос."
            : !HasMailFilters
                ? "Новые письма появятся после подключения аккаунта."
                : "В выбранной папке и аккаунтах нет писем с этими признаками. Отключите фильтры, чтобы показать все письма.";

    public void SetFolder(string folderId)
    {
        // Skips only when the same real folder is already shown; returning from a virtual folder
        // with the same id still resets state.
        if (_selectedFolderId == folderId && _virtualFolderMessages is null) return;
        _selectedFolderId = folderId;
        _virtualFolderMessages = null;
        _databaseSearchResults = null;
        SearchText = string.Empty;
        ReconcileVisibleMessages();
    }

    public void SetVirtualFolder(string folderId, IEnumerable<MailMessageSummary> messages,
        bool preserveScroll = false)
    {
        // Re-supplying the folder that is already shown while search results are active counts as
        // a refresh, and the search is kept.
        var refreshingSearch = _selectedFolderId == folderId && _databaseSearchResults is not null;
        // ToDictionary throws if the current virtual list holds two messages with the same key.
        var existing = _selectedFolderId == folderId && _virtualFolderMessages is not null
            ? _virtualFolderMessages.ToDictionary(GetMessageKey)
            : [];
        _selectedFolderId = folderId;
        // Incoming messages with a known key are replaced by the existing object, with only its
        // read, flag and date values updated. This keeps the same instances in the list, so
        // Messages.Reconcile can match them.
        _virtualFolderMessages = [.. messages.Select(incoming =>
        {
            if (!existing.TryGetValue(GetMessageKey(incoming), out var current)) return incoming;
            current.IsUnread = incoming.IsUnread;
            current.IsFlagged = incoming.IsFlagged;
            current.ReceivedAt = incoming.ReceivedAt;
            return current;
        })
            .OrderByDescending(message => message.ReceivedAt)
            .ThenBy(GetMessageKey, StringComparer.Ordinal)];
        // Switching to another folder, or refreshing with no search results active, clears both
        // kinds of search state.
        if (!refreshingSearch)
        {
            _databaseSearchResults = null;
            SearchText = string.Empty;
        }
        ReconcileVisibleMessages(preserveScroll);
    }

    public void ReplaceAccountMessages(string providerName, string accountEmail, string folderId,
        IEnumerable<MailMessageSummary> messages, IReadOnlySet<uint>? animatedUids = null,
        bool removeMissing = false, bool aggregateInbox = false) =>
        ReplaceAccountMessagesCore(providerName, accountEmail, folderId, messages, animatedUids,
            removeMissing, aggregateInbox);

    public void ReplaceAccountMessageBatches(
        IEnumerable<(string ProviderName, string AccountEmail, string FolderId, IReadOnlyList<MailMessageSummary> Messages)> batches,
        bool removeMissing = false, bool aggregateInbox = false, bool preserveScroll = false)
    {
        // Visible-list updates are deferred for every batch, then the master list is sorted and
        // Messages is rebuilt once at the end.
        foreach (var batch in batches)
            ReplaceAccountMessagesCore(batch.ProviderName, batch.AccountEmail, batch.FolderId, batch.Messages,
                removeMissing: removeMissing, aggregateInbox: aggregateInbox, deferVisibleUpdates: true);
        _allMessages.Sort(CompareMessageOrder);
        ReconcileVisibleMessages(preserveScroll);
    }

    public void RefreshVirtualFolder(string folderId, IEnumerable<MailMessageSummary> messages)
    {
        // Applies only while this virtual folder is shown and no search is active; otherwise the
        // incoming list is ignored.
        if (_selectedFolderId != folderId || _virtualFolderMessages is null || _searchText.Length > 0) return;
        var existing = _virtualFolderMessages.ToDictionary(GetMessageKey);
        _virtualFolderMessages = [.. messages.Select(incoming =>
        {
            if (!existing.TryGetValue(GetMessageKey(incoming), out var current)) return incoming;
            current.IsUnread = incoming.IsUnread;
            current.IsFlagged = incoming.IsFlagged;
            current.ReceivedAt = incoming.ReceivedAt;
            return current;
        })
            .OrderByDescending(message => message.ReceivedAt)
            .ThenBy(GetMessageKey, StringComparer.Ordinal)];
        ReconcileVisibleMessages();
    }

    private void ReplaceAccountMessagesCore(string providerName, string accountEmail, string folderId,
        IEnumerable<MailMessageSummary> messages,
        IReadOnlySet<uint>? animatedUids = null, bool removeMissing = false, bool aggregateInbox = false,
        bool deferVisibleUpdates = false)
    {
        // Trimmed and lower-cased; the filters below compare case-insensitively as well.
        var normalizedEmail = accountEmail.Trim().ToLowerInvariant();
        var incomingMessages = messages.ToList();
        // GroupBy followed by First tolerates duplicate keys already in the master list, where
        // ToDictionary alone would throw.
        var existingByKey = _allMessages
            .Where(message => message.ProviderName == providerName
                && message.AccountEmail.Equals(normalizedEmail, StringComparison.OrdinalIgnoreCase)
                && (aggregateInbox
                    ? MailFolderIds.MatchesView(message.FolderId, folderId)
                    : message.FolderId == folderId))
            .GroupBy(GetMessageKey)
            .ToDictionary(group => group.Key, group => group.First());
        // The set of incoming keys drives removal when removeMissing is set.
        var incomingKeys = incomingMessages.Select(GetMessageKey).ToHashSet();
        var added = new List<MailMessageSummary>();

        foreach (var incoming in incomingMessages)
        {
            // A known message keeps its identity and takes only the incoming read, flag and date
            // values; the incoming object is discarded.
            if (existingByKey.TryGetValue(GetMessageKey(incoming), out var current))
            {
                current.IsUnread = incoming.IsUnread;
                current.IsFlagged = incoming.IsFlagged;
                current.ReceivedAt = incoming.ReceivedAt;
                continue;
            }

            // Only new messages can animate, and a null animatedUids set means none do.
            incoming.AnimateOnInsert = animatedUids?.Contains(incoming.RemoteUid) == true;
            added.Add(incoming);
        }

        if (removeMissing)
        {
            // Covers the same account and folder scope as existingByKey, so messages from other
            // folders or accounts are never removed.
            var removed = _allMessages.Where(message =>
                    message.ProviderName == providerName
                    && message.AccountEmail.Equals(normalizedEmail, StringComparison.OrdinalIgnoreCase)
                    && (aggregateInbox
                        ? MailFolderIds.MatchesView(message.FolderId, folderId)
                        : message.FolderId == folderId)
                    && !incomingKeys.Contains(GetMessageKey(message)))
                .ToHashSet();
            _allMessages.RemoveAll(removed.Contains);
            if (!deferVisibleUpdates)
            {
                // When updates are deferred, the caller's final reconcile removes these from
                // Messages.
                foreach (var message in removed) Messages.Remove(message);
            }
        }

        foreach (var newMessage in added.OrderByDescending(message => message.ReceivedAt)
            .ThenBy(GetMessageKey, StringComparer.Ordinal))
        {
            // Finds the first item that should come after the new message, or -1 to append.
            // Example: with items at 10:05 and 10:00, a new 10:02 message gets index 1.
            var allInsert = _allMessages.FindIndex(item => CompareMessageOrder(item, newMessage) > 0);
            _allMessages.Insert(allInsert < 0 ? _allMessages.Count : allInsert, newMessage);
            // The message is inserted into Messages only if it passes every check that
            // ReconcileVisibleMessages would apply to an account message in the selected folder.
            if (deferVisibleUpdates || !MatchesFilters(newMessage) || !_enabledAccounts.Contains(newMessage.AccountEmail) ||
                !MailFolderIds.MatchesView(newMessage.FolderId, _selectedFolderId) ||
                !MatchesSearch(newMessage, _searchText)) continue;

            // Linear scan that places the message after every visible item that sorts before or
            // equal to it.
            var insert = 0;
            while (insert < Messages.Count && CompareMessageOrder(Messages[insert], newMessage) <= 0)
                insert++;
            Messages.Insert(insert, newMessage);
        }
        // Deferred callers reconcile themselves, so this filter pass runs only for single,
        // non-deferred updates.
        if (!deferVisibleUpdates)
            RefreshUnreadFilter();
    }

    public void RemoveAccountMessages(string providerName, string accountEmail)
    {
        // The address is trimmed but not lower-cased, because the comparison ignores case.
        _databaseSearchResults?.RemoveAll(message => message.ProviderName == providerName
            && message.AccountEmail.Equals(accountEmail.Trim(), StringComparison.OrdinalIgnoreCase));
        _virtualFolderMessages?.RemoveAll(message => message.ProviderName == providerName
            && message.AccountEmail.Equals(accountEmail.Trim(), StringComparison.OrdinalIgnoreCase));
        _allMessages.RemoveAll(message => message.ProviderName == providerName
            && message.AccountEmail.Equals(accountEmail.Trim(), StringComparison.OrdinalIgnoreCase));
        ReconcileVisibleMessages();
    }

    /// <summary>
    /// Removes the message from every source list and from Messages directly, without recomputing
    /// the filters.
    /// </summary>
    public void RemoveMessage(MailMessageSummary message)
    {
        _databaseSearchResults?.Remove(message);
        _allMessages.Remove(message);
        _virtualFolderMessages?.Remove(message);
        Messages.Remove(message);
    }

    public async Task SearchAsync(string text, CancellationToken cancellationToken)
    {
        // Searching replaces any externally supplied results with a local search over the current
        // folder source.
        _databaseSearchResults = null;
        SearchText = text?.Trim() ?? string.Empty;
        var searchText = _searchText;
        // Values are copied before Task.Run so the background filter does not read fields that the
        // UI thread may change.
        var enabledAccounts = _enabledAccounts.ToHashSet();
        var selectedFolderId = _selectedFolderId;
        var isVirtualFolder = _virtualFolderMessages is not null;
        var snapshot = FolderSource.ToArray();
        var filtered = await Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            return snapshot
                .Where(message => message.IsDemo || enabledAccounts.Contains(message.AccountEmail))
                .Where(message => isVirtualFolder || MailFolderIds.MatchesView(message.FolderId, selectedFolderId))
                .Where(message =>
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    return MatchesSearch(message, searchText);
                })
                .ToList();
        }, cancellationToken);
        // Checked again after the await, so a search cancelled during filtering never overwrites
        // the visible list.
        cancellationToken.ThrowIfCancellationRequested();
        ApplyVisibleMessages(filtered
            .Where(AccountVisible).Where(MatchesFilters).ToList());
    }

    public void ClearSearch()
    {
        // Does nothing when no search is active, which avoids a needless rebuild.
        if (_searchText.Length == 0) return;
        SearchText = string.Empty;
        _databaseSearchResults = null;
        var snapshot = FolderSource
            .Where(AccountVisible)
            .Where(message => _virtualFolderMessages is not null
                || MailFolderIds.MatchesView(message.FolderId, _selectedFolderId))
            .ToList();
        ApplyVisibleMessages(snapshot.Where(MatchesFilters).ToList());
    }

    public void ShowSearchResults(IEnumerable<MailMessageSummary> messages, string query = "",
        Func<MailMessageSummary, bool>? demoFilter = null, int limit = int.MaxValue)
    {
        // A fixed non-empty value marks search mode; ReconcileVisibleMessages ignores the text
        // itself while _databaseSearchResults is set.
        SearchText = "database-search";
        _databaseSearchResults = messages
            .Concat(_demoMessages.Where(m => demoFilter?.Invoke(m) ??
                (MailFolderIds.MatchesView(m.FolderId, _selectedFolderId) && MatchesSearch(m, query))))
            .OrderByDescending(m => m.ReceivedAt)
            .Take(limit)
            .ToList();
        ReconcileVisibleMessages();
    }

    /// <summary>
    /// Runs synchronously and returns a completed task; cancellation is checked only before
    /// sorting.
    /// </summary>
    public Task SmoothSortCurrentFolderAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        SortCurrentFolderImmediately();
        return Task.CompletedTask;
    }

    public void SortCurrentFolderImmediately()
    {
        // Search results are left in their current order.
        if (_searchText.Length > 0) return;

        // Messages is reordered with scroll preserved, then the master list is sorted to match.
        Messages.Reconcile(Messages
            .OrderByDescending(message => message.ReceivedAt)
            .ThenBy(GetMessageKey, StringComparer.Ordinal)
            .ToList(), preserveScroll: true);
        _allMessages.Sort(CompareMessageOrder);
    }

    private async Task RefreshAsync()
    {
        IsRefreshing = true;
        try
        {
            if (RefreshRequestedAsync is not null)
                await RefreshRequestedAsync();
        }
        finally
        {
            // Runs even if the callback throws, so IsRefreshing never stays true.
            IsRefreshing = false;
        }
    }

    private void ReconcileVisibleMessages(bool preserveScroll = false)
    {
        // The timing scope ends when the method returns.
        using var _ = PerformanceTrace.Measure(PerformanceOperation.ListReconcile);
        var source = _databaseSearchResults ?? FolderSource;
        var filtered = source
            .Where(AccountVisible)
            .Where(message => _databaseSearchResults is not null || _virtualFolderMessages is not null ||
                MailFolderIds.MatchesView(message.FolderId, _selectedFolderId))
            .Where(message => _databaseSearchResults is not null || MatchesSearch(message, _searchText))
            .Where(MatchesFilters)
            .ToList();
        // Account visibility and the flag filters apply even to search results.
        ApplyVisibleMessages(filtered, preserveScroll);
    }

    private void ApplyVisibleMessages(IReadOnlyList<MailMessageSummary> desiredMessages,
        bool preserveScroll = false)
    {
        // An empty list that is getting more than one item is filled in one replace; every other
        // case goes through Reconcile.
        if (Messages.Count == 0 && desiredMessages.Count > 1)
            Messages.ReplaceAll(desiredMessages);
        else
            Messages.Reconcile(desiredMessages, preserveScroll);
    }

    /// <summary>
    /// An empty search matches everything; the body is searched only once it is loaded.
    /// </summary>
    private static bool MatchesSearch(MailMessageSummary message, string searchText) =>
        searchText.Length == 0 ||
        Contains(message.Subject, searchText) ||
        Contains(message.SenderName, searchText) ||
        Contains(message.SenderAddress, searchText) ||
        Contains(message.Preview, searchText) ||
        (message.BodyIsLoaded && Contains(message.Body, searchText));

    /// <summary>
    /// Case is ignored using the current culture's rules.
    /// </summary>
    private static bool Contains(string source, string value) =>
        source.Contains(value, StringComparison.CurrentCultureIgnoreCase);

    private static string GetMessageKey(MailMessageSummary message) =>
        message.IsDemo
            ? $"demo:{message.Id:N}"
            : $"{message.ProviderName}:{message.AccountEmail.Trim().ToLowerInvariant()}:{message.FolderId}:{message.RemoteUid}";

    /// <summary>
    /// The right operand's date is compared first, so newer messages sort earlier; equal dates fall
    /// back to ordinal key order.
    /// </summary>
    private static int CompareMessageOrder(MailMessageSummary left, MailMessageSummary right)
    {
        var dateComparison = right.ReceivedAt.CompareTo(left.ReceivedAt);
        return dateComparison == 0
            ? StringComparer.Ordinal.Compare(GetMessageKey(left), GetMessageKey(right))
            : dateComparison;
    }

    private void OnPropertyChanged(string propertyName) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Returns false without raising a notification when the value is unchanged; callers use this
    /// to skip rebuilding filters.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }
}
