/*
 * Switches the inbox list between the plain message collection and sender-grouped rows, where each
 * group header can be expanded in place. While grouping is on, it subscribes to each listed
 * message so group headers stay current. Group taps either expand a group or toggle bulk selection
 * of all its messages. It also fetches extra server folders per account, caches them, and shares a
 * single in-flight fetch among callers for the same email. The folder menu first draws each
 * account's stored list, then replaces it with a fresh server result that has a 20-second limit.
 */
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Networking;
using VelriLia.Models;
using VelriLia.Services;
using VelriLia.ViewModels;
using VelriLia.Views;

namespace VelriLia;

public partial class MainPage
{
    /// <summary>
    /// When grouping is on, an expanded group contributes its header followed by its messages, and
    /// a collapsed group contributes only its header; for example, A expanded with two messages
    /// plus B collapsed gives rows A, a1, a2, B.
    /// </summary>
    private void RebuildSenderRowsCore()
    {
        if (!IsMailListVisible) return;
        using var trace = PerformanceTrace.Measure(PerformanceOperation.SenderGroups);
        DiagnosticTrail.Record(DiagnosticAction.SenderRowsRebuild);
        // The cast throws if the page's BindingContext is anything other than an InboxViewModel.
        var messages = ((InboxViewModel)BindingContext).Messages;
        var currentMessages = _senderGrouping
            ? messages.ToHashSet()
            : [];
        // With grouping off, currentMessages is empty, so every observed message is unsubscribed;
        // ToArray snapshots the difference so removing from the observed set does not disturb the
        // sequence being enumerated.
        foreach (var message in _observedSenderMessages.Except(currentMessages).ToArray())
        {
            message.PropertyChanged -= SenderMessageChanged;
            _observedSenderMessages.Remove(message);
        }

        if (!_senderGrouping)
        {
            _senderGroups = [];
            // The reference check avoids reassigning an unchanged source, and RemoveBinding clears
            // any binding on ItemsSource before the value is set directly.
            if (!ReferenceEquals(InboxCollection.ItemsSource, messages))
            {
                InboxCollection.RemoveBinding(ItemsView.ItemsSourceProperty);
                InboxCollection.ItemsSource = messages;
            }
            return;
        }

        // Add returns false for a message already being observed, so each message gets the handler
        // exactly once across rebuilds.
        foreach (var message in messages)
            if (_observedSenderMessages.Add(message))
                message.PropertyChanged += SenderMessageChanged;
        // _expandedSenders holds the keys of groups the user opened; ToggleSenderGroup maintains
        // it, so expansion survives rebuilds.
        _senderGroups = MailSenderGroup.Create(messages, _expandedSenders, _senderGroups);
        _senderRows.Reconcile(_senderGroups.SelectMany(
            static group => group.Expanded
                ? group.Messages.Cast<object>().Prepend(group)
                : [group]));
        if (!ReferenceEquals(InboxCollection.ItemsSource, _senderRows))
        {
            InboxCollection.RemoveBinding(ItemsView.ItemsSourceProperty);
            InboxCollection.ItemsSource = _senderRows;
        }
    }

    /// <summary>
    /// A ReceivedAt change queues a full rebuild and also refreshes headers; unread, selection and
    /// bulk-mode changes only refresh the headers of groups that contain the changed message.
    /// </summary>
    private void SenderMessageChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (!IsMailListVisible) return;
        if (e.PropertyName == nameof(MailMessageSummary.ReceivedAt)) QueueSenderRebuild();
        if (e.PropertyName is nameof(MailMessageSummary.ReceivedAt)
            or nameof(MailMessageSummary.IsUnread)
            or nameof(MailMessageSummary.IsBulkSelected)
            or nameof(MailMessageSummary.BulkMode))
            foreach (var group in _senderGroups.Where(g => sender is MailMessageSummary message
                && g.Messages.Contains(message)))
                group.Refresh();
    }

    // Selection taps are in the same dispatcher batch. The guard keeps a
    // header toggle behind the selection area from also expanding the group.
    private void ToggleSenderGroup(MailSenderGroup group)
    {
        // _bulkSuppressTapUntil is set 250 ms ahead by SelectSenderGroup, so a toggle arriving in
        // that window is ignored.
        if (_bulkBusy || DateTime.UtcNow < _bulkSuppressTapUntil) return;
        // The key is recorded only when ToggleRows reports a change, keeping _expandedSenders in
        // step with the visible rows.
        if (!group.ToggleRows(_senderRows)) return;
        if (group.Expanded) _expandedSenders.Add(group.Key);
        else _expandedSenders.Remove(group.Key);
    }

    /// <summary>
    /// Selection works as a whole-group toggle: if every message is selected, all are removed;
    /// otherwise all are added. For example, with two of three selected, AllSelected is false and
    /// all three end up selected. Messages whose RemoteUid is 0 are skipped.
    /// </summary>
    private void SelectSenderGroup(MailSenderGroup group)
    {
        if (_bulkBusy) return;
        _bulkSuppressTapUntil = DateTime.UtcNow.AddMilliseconds(250);
        DismissBulkResult();
        var selected = group.AllSelected;
        foreach (var message in group.Messages.Where(m => m.RemoteUid != 0))
        {
            if (selected) _bulkSelection.Remove(BulkKey(message));
            else _bulkSelection[BulkKey(message)] = message;
        }
        _bulkAnchorKey = null;
        ReconcileBulk();
    }

    /// <summary>
    /// The cached list is returned at once even when stale; in that case a background refresh is
    /// started and not awaited. Without a cache, the caller waits under the loading indicator, and
    /// the token only abandons that wait because WaitAsync does not cancel the fetch itself.
    /// </summary>
    private async Task<IReadOnlyList<string>> GetMoveFoldersAsync(
        MailProviderSettings provider, string email, string password, CancellationToken token)
    {
        var cached = MailFolderCatalog.Read(email, out var stale);
        if (cached is not null)
        {
            // The discarded task catches and logs its own errors.
            if (stale) _ = RefreshMoveFoldersInBackgroundAsync(provider, email, password);
            return cached;
        }

        // Stays empty if the loading wrapper finishes without running the assignment.
        IReadOnlyList<string> result = [];
        await UserActionLoading.RunAsync(this, async () =>
            result = await RefreshMoveFoldersAsync(provider, email, password).WaitAsync(token));
        return result;
    }

    private async Task RefreshMoveFoldersInBackgroundAsync(
        MailProviderSettings provider, string email, string password)
    {
        // Cancellation caused by the mail lifetime ending is swallowed silently; any other error
        // is logged without offering a report.
        try { await RefreshMoveFoldersAsync(provider, email, password); }
        catch (OperationCanceledException) when (_mailLifetimeCancellation.IsCancellationRequested)
        { }
        catch (Exception error)
        { await ErrorLogService.LogAsync(error, "mail.folders.background-refresh", offerReport: false); }
    }

    private async Task<IReadOnlyList<string>> RefreshMoveFoldersAsync(
        MailProviderSettings provider, string email, string password)
    {
        // Keyed by the email string exactly as passed; concurrent callers await the same task, and
        // the finally removes the entry so a later call fetches again.
        if (_moveFolderRefreshes.TryGetValue(email, out var active)) return await active;
        var refresh = RefreshCurrentMoveFoldersAsync();
        _moveFolderRefreshes[email] = refresh;
        try { return await refresh; }
        finally { _moveFolderRefreshes.Remove(email); }

        async Task<IReadOnlyList<string>> RefreshCurrentMoveFoldersAsync()
        {
            return await _mailOperationService.GetAdditionalFoldersAsync(
                provider, email, password, _mailLifetimeCancellation.Token);
        }
    }

    private async Task RefreshServerFolderMenuAsync()
    {
        // Because && binds tighter than ||, this returns when a load is already running, when
        // neither the mail list nor the More panel is visible, or when the folder menu is hidden.
        if (_loadingServerFolders || !IsMailListVisible && !MorePanel.IsVisible
            || !FolderMenuPanel.IsVisible) return;
        _loadingServerFolders = true;
        try
        {
            ServerFoldersList.Clear();
            foreach (var provider in await _credentialService.GetAccountsAsync())
            {
                var email = await _credentialService.GetEmailAsync(provider);
                var password = await _credentialService.GetPasswordAsync(provider);
                // Visibility is rechecked after the credential awaits; returning here ends the
                // whole loop, and the finally still clears _loadingServerFolders.
                if (!IsMailListVisible && !MorePanel.IsVisible || !FolderMenuPanel.IsVisible)
                    return;
                // Accounts lacking an email or a password are skipped without any menu entry.
                if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password)) continue;
                // Trimming and lowercasing make addresses that differ only in case or surrounding
                // spaces share one stored entry.
                var key = "mail.server-folders." + email.Trim().ToLowerInvariant();
                var summary = new Grid { Padding = new Thickness(18, 6), MinimumHeightRequest = 36,
                    ColumnSpacing = 8, ColumnDefinitions =
                    [
                        new ColumnDefinition(24),
                        new ColumnDefinition(GridLength.Star),
                        new ColumnDefinition(20)
                    ] };
                summary.Add(HomePanel.ProviderIcon(provider));
                var name = DocumentUi.Text(email, 14);
                name.LineBreakMode = LineBreakMode.MiddleTruncation;
                name.VerticalOptions = LayoutOptions.Center;
                summary.Add(name, 1);
                var arrow = new ThinIconView { Icon = ThinIcon.ChevronRight,
                    WidthRequest = 18, HeightRequest = 18,
                    IconColor = ThemeService.Muted, VerticalOptions = LayoutOptions.Center };
                summary.Add(arrow, 2);
                ServerFoldersList.Add(summary);
                // The body starts hidden; tapping the summary row flips its visibility and
                // switches the chevron between right and down.
                var content = new VerticalStackLayout { Spacing = 0, IsVisible = false };
                var tap = new TapGestureRecognizer();
                tap.Tapped += (_, _) =>
                {
                    content.IsVisible = !content.IsVisible;
                    arrow.Icon = content.IsVisible ? ThinIcon.ChevronDown : ThinIcon.ChevronRight;
                };
                summary.GestureRecognizers.Add(tap);
                ServerFoldersList.Add(content);
                var list = new VerticalStackLayout { Spacing = 0 };
                content.Add(list);
                IReadOnlyList<string> cachedFolders;
                try
                {
                    // Stored JSON of null yields null, which becomes an empty list, and malformed
                    // JSON is caught the same way, so the menu still renders.
                    cachedFolders = JsonSerializer.Deserialize<string[]>(
                        ProfileStorage.Get<string>(key, "[]")) ?? [];
                }
                catch (JsonException) { cachedFolders = []; }
                RenderServerFolders(list, cachedFolders);
                // After a successful fetch, this label stays visible only when no folders came
                // back; on failure it shows a different text.
                var status = DocumentUi.Text(L.Get("S0918"), 12, muted: true);
                status.Margin = new Thickness(18, 4, 18, 8);
                content.Add(status);
                try
                {
                    // The linked source cancels after 20 seconds or when the mail lifetime ends;
                    // the resulting exception lands in the catch below, and the loop continues
                    // with the next account.
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(
                        _mailLifetimeCancellation.Token);
                    timeout.CancelAfter(TimeSpan.FromSeconds(20));
                    var folders = await _mailOperationService.GetAdditionalFoldersAsync(
                        provider, email, password, timeout.Token);
                    // The fresh list is stored before the visibility check, so the cache updates
                    // even if the panel closed during the fetch.
                    ProfileStorage.Set(key, JsonSerializer.Serialize(folders));
                    if (!IsMailListVisible && !MorePanel.IsVisible
                        || !FolderMenuPanel.IsVisible)
                        return;
                    RenderServerFolders(list, folders);
                    status.Text = L.Get("S0410");
                    status.IsVisible = folders.Count == 0;
                }
                catch (Exception error)
                {
                    status.Text = L.Get("S0749");
                    await ErrorLogService.LogAsync(error, "mail.folders.discovery", offerReport: false);
                }
            }
        }
        finally { _loadingServerFolders = false; }
    }

    /// <summary>
    /// Each row is highlighted when its folder id equals _selectedFolderId, and its tap hands that
    /// id to OnFolderSelected as the CommandParameter.
    /// </summary>
    private void RenderServerFolders(VerticalStackLayout list,
        IReadOnlyList<string> folders)
    {
        list.Clear();
        foreach (var folder in folders)
        {
            var row = new Grid
            {
                Padding = new Thickness(18, 12),
                ColumnDefinitions = [new ColumnDefinition(32), new ColumnDefinition(GridLength.Star)],
                BackgroundColor = folder == _selectedFolderId
                    ? ThemeService.SelectionBackground
                    : Colors.Transparent
            };
            row.Add(new ThinIconView
            {
                Icon = ThinIcon.RuleFolder, WidthRequest = 20, HeightRequest = 20,
                IconColor = ThemeService.Muted, VerticalOptions = LayoutOptions.Center
            });
            var label = DocumentUi.Text(MailFolderIds.GetDisplayName(folder), 14);
            label.LineBreakMode = LineBreakMode.WordWrap;
            row.Add(label, 1);
            var tap = new TapGestureRecognizer
            {
                CommandParameter = folder
            };
            tap.Tapped += OnFolderSelected;
            row.GestureRecognizers.Add(tap);
            list.Add(row);
        }
    }

    /// <summary>
    /// MAUI reports a Width of -1 before layout, so this is false until the page has been measured
    /// at 720 or wider.
    /// </summary>
    private bool UsesTabletSettingsLayout => !UsesDesktopPresentation && Width >= 720;
}
