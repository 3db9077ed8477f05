/*
 * Tracks a multi-message selection on the inbox page and runs move, delete, export and antivirus
 * actions on it. The selection is a dictionary keyed by BulkKey, and ReconcileBulk rebuilds row
 * flags and the action bar from it after every change. RunBulkAsync works on a snapshot of the
 * selection. It groups messages by account and folder, drives BulkMailService per group, and
 * updates progress and the list from a per-message callback; its finally block always resets the
 * busy state and starts the result countdown. Antivirus scans run fire-and-forget, throttled by
 * the _antivirusWorkers semaphore, with in-progress keys held in _antivirusInFlight. A countdown
 * timer clears the result, guarded by an interaction version counter.
 */
using System.Diagnostics;
using System.IO.Compression;
using Microsoft.Maui.Dispatching;
using Microsoft.UI.Input;
using VelriLia.Models;
using VelriLia.Services;
using VelriLia.ViewModels;
using VelriLia.Views;
using Windows.Storage.Pickers;
using WinRT.Interop;
using VirtualKey = Windows.System.VirtualKey;

namespace VelriLia;

public partial class MainPage
{
    /// <summary>
    /// Call after any change to the selection, the busy flag, the status line or the unscanned
    /// filter. Keys no longer in the list are dropped and unflagged. Surviving keys are rebound to
    /// the instance the list now holds, so later flag changes reach the objects actually shown.
    /// </summary>
    private void ReconcileBulk()
    {
        var filterMode = (BindingContext as InboxViewModel)?.OnlyUnscanned == true;
        // Requires BindingContext to be an InboxViewModel and every listed message to have a
        // distinct BulkKey, since ToDictionary throws on a duplicate key.
        var visible = ((InboxViewModel)BindingContext).Messages.ToDictionary(BulkKey);
        // The keys are copied first because the loop removes and replaces entries of the
        // dictionary it iterates.
        foreach (var key in _bulkSelection.Keys.ToArray())
            if (!visible.TryGetValue(key, out var visibleItem)) { _bulkSelection[key].IsBulkSelected = false; _bulkSelection.Remove(key); }
            else _bulkSelection[key] = visibleItem;
        foreach (var item in visible.Values)
        {
            item.IsBulkSelected = _bulkSelection.ContainsKey(BulkKey(item));
            // While the unscanned filter is on, rows stay in bulk mode even with nothing selected.
            item.BulkMode = _bulkSelection.Count > 0 || filterMode;
        }
        _bulkCount.Text = L.F("S0308", _bulkSelection.Count);
        _bulkCount.IsVisible = _bulkSelection.Count > 0 || _bulkBusy || filterMode;
        _bulkButtons.IsVisible = _bulkSelection.Count > 0 || _bulkBusy || filterMode;
        // Three cases: a run in progress, a finished run's result on screen, or a plain selection.
        _bulkCancel.Text = _bulkBusy ? L.Get("S1524") : _bulkStatus.IsVisible ? L.Get("S0463") : L.Get("S0994");
        // Undo is offered only after a run has finished, while its result is shown and at least
        // one undoable move was recorded.
        _bulkUndo.IsVisible = !_bulkBusy && _bulkStatus.IsVisible && _bulkUndoMoves.Count > 0;
        BulkActionsHost.IsVisible = _bulkSelection.Count > 0 || _bulkBusy || _bulkStatus.IsVisible || filterMode;
        if (BulkActionsHost.IsVisible)
            MarkAllReadBanner.IsVisible = false;
        // With only the filter active, the buttons are visible but disabled until something is
        // selected.
        _bulkButtons.IsEnabled = !_bulkBusy && _bulkSelection.Count > 0;
        RefreshAntivirusAvailability();
    }

    /// <summary>
    /// Dismissing the result first stops any running countdown, so it cannot fire after the
    /// selection is gone. The unscanned filter is switched off as part of leaving bulk mode.
    /// </summary>
    private void ClearBulk()
    {
        DismissBulkResult();
        _bulkAnchorKey = null;
        foreach (var item in _bulkSelection.Values) item.IsBulkSelected = false;
        _bulkSelection.Clear();
        _bulkStatus.IsVisible = false;
        if (BindingContext is InboxViewModel inbox)
            inbox.OnlyUnscanned = false;
        ReconcileBulk();
        _ = RefreshMarkAllReadBannerAsync();
    }

    /// <summary>
    /// The action strings handled are "move", "delete", "export" and "antivirus". Re-entry while
    /// busy and empty selections are ignored. The snapshot keeps the run's message set fixed even
    /// as the callback removes entries from the live selection.
    /// </summary>
    private async Task RunBulkAsync(string action)
    {
        if (_bulkBusy || _bulkSelection.Count == 0) return;
        var snapshot = _bulkSelection.Values.ToArray();
        if (action == "antivirus" && !CloudAccountService.Current.IsSignedIn)
        {
            await AppDialogs.AlertAsync(this, L.Get("AntivirusTitle"), L.Get("AntivirusSignIn"), L.Get("S0463"));
            return;
        }
        if (action == "antivirus" && PrivacyPreferences.Maximum)
        {
            await AppDialogs.AlertAsync(this, L.Get("AntivirusTitle"), L.Get("AntivirusPrivacyBlocked"), L.Get("S0463"));
            return;
        }
        if (action == "antivirus")
        {
            // Already checked or in-progress messages are skipped; for example 5 selected with 2
            // checked and 1 scanning leaves 2 to scan.
            snapshot = snapshot.Where(message => !message.IsAntivirusChecked && !message.IsAntivirusScanning).ToArray();
            // With nothing left, the result is shown without entering the busy state, and the
            // countdown removes it later.
            if (snapshot.Length == 0)
            {
                _bulkStatus.Text = L.Get("AntivirusAlreadyScanned");
                _bulkStatus.IsVisible = true;
                ReconcileBulk();
                StartBulkCountdown();
                return;
            }
            // Antivirus bypasses the busy state entirely; the background starter clears the
            // selection itself.
            StartAntivirusInBackground(snapshot);
            return;
        }
        if (action == "move" && snapshot.Select(m => m.AccountEmail.ToLowerInvariant()).Distinct().Count() != 1)
        {
            await AppDialogs.AlertAsync(this, L.Get("S1088"), L.Get("S0296"), L.Get("S1226"));
            return;
        }
        // The previous result is dismissed before the busy state starts, so the undo list and
        // created-filter list hold only this run's entries. Disabling the list stops new toggles
        // while the run works on the snapshot.
        DismissBulkResult();
        _bulkBusy = true;
        _bulkCancel.Text = L.Get("S1524");
        _bulkCancellation = new CancellationTokenSource();
        var token = _bulkCancellation.Token;
        _bulkButtons.IsEnabled = false;
        InboxCollection.IsEnabled = false;
        _bulkProgress.IsVisible = true;
        _bulkProgress.Progress = 0;
        _bulkStatus.Text = L.Get("S1144");
        _bulkStatus.IsVisible = true;
        MarkAllReadBanner.IsVisible = false;
        // done counts messages reported by the callback across all groups. failed counts messages
        // of groups that threw and were not reported.
        var done = 0;
        var failed = 0;
        var exported = new List<string>();
        string? directory = null;
        var saved = false;
        try
        {
            var createMailFilter = false;
            if (action == "delete")
            {
                // Declining returns from inside the try, so the finally block still resets the
                // busy state. The status is hidden first, so the countdown does not start.
                var confirmation = await AppDialogs.ConfirmWithOptionAsync(this,
                    L.Get("S1598"),
                    L.F("S1083", snapshot.Length) + "\n\n" + L.Get("MailFilterDeleteHint"),
                    L.Get("MailFilterOption"), L.Get("S0168"), L.Get("S0994"));
                if (!confirmation.Accepted)
                {
                    _bulkStatus.IsVisible = false;
                    return;
                }
                createMailFilter = confirmation.Optional;
                // Checked before anything is deleted; the exception reaches the outer handler and
                // is logged as a prepare failure.
                if (createMailFilter && snapshot.Any(m => !MailAutomationRuleService.IsAddress(m.SenderAddress))) throw new InvalidOperationException(L.Get("MailFilterInvalid"));
            }
            string? destination = null;
            if (action == "move")
            {
                // The folder is offered for the first message's account, which the earlier check
                // made the only account in the snapshot.
                var selected = await ChooseMoveFolderAsync(snapshot[0]);
                if (selected is null) { _bulkStatus.IsVisible = false; return; }
                if (selected.Value.Folder.LocalId is { } localId)
                {
                    // For a local folder the move and optional filter are handled by
                    // MoveWithLocalFilterAsync, and the selection is cleared only when it reports
                    // that every message moved.
                    var movedAll = await MoveWithLocalFilterAsync(snapshot,
                        new LocalMailFolder { Id = localId, Name = selected.Value.Folder.Name },
                        selected.Value.ApplyFilter);
                    if (movedAll) ClearBulk();
                    _bulkStatus.IsVisible = false;
                    return;
                }
                return;
            }
            if (action == "export")
            {
                // Each export run gets its own directory under the cache, named with a GUID in "N"
                // form (32 hex digits, no hyphens), so concurrent or leftover exports cannot
                // collide.
                directory = Path.Combine(ProfileStorage.CacheDirectory, "mail-export-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(directory);
            }
            if (createMailFilter)
            {
                // One filter per distinct account and sender pair, ignoring case: three messages
                // from one sender in one account create a single filter.
                foreach (var message in snapshot.DistinctBy(m => (m.AccountEmail.ToLowerInvariant(), m.SenderAddress.ToLowerInvariant())))
                {
                    await SaveActionFilterAsync(message, "delete");
                    // The created rule is found again by listing all rules and matching account
                    // and sender without regard to case.
                    var created = (await _mailAutomation.ListAsync()).FirstOrDefault(r => r.AccountEmail.Equals(message.AccountEmail, StringComparison.OrdinalIgnoreCase) && r.SenderAddress.Equals(message.SenderAddress, StringComparison.OrdinalIgnoreCase));
                    if (created is not null) _bulkCreatedFilters.Add(created);
                }
            }
            // Each group needs its own provider, password and folder sync state. The grouping key
            // compares the account string exactly, unlike the lower-cased check for moves.
            foreach (var group in snapshot.GroupBy(m => (m.AccountEmail, m.FolderId)))
            {
                token.ThrowIfCancellationRequested();
                // Because done is saved per group, a failure counts only that group's unreported
                // messages: a group of 10 that throws after 4 callbacks adds 6 to failed.
                var before = done;
                // Cancellation passes through to the outer handler; any other exception is logged,
                // counted as failed and the loop moves on to the next group.
                try
                {
                    var first = group.First();
                    var provider = MailProviders.GetByProviderName(first.ProviderName) with { AccountEmail = first.AccountEmail };
                    // A missing password fails only this group.
                    var password = await _credentialService.GetPasswordAsync(provider) ?? throw new InvalidOperationException(L.Get("S1169"));
                    var state = await _mailCacheService.GetSyncStateAsync(first.AccountEmail, first.FolderId);
                    // Without a stored sync state the UID validity passed is 0.
                    await new BulkMailService().RunAsync(provider, password, first.FolderId, state?.UidValidity ?? 0, group.ToArray(), action, destination, directory ?? "",
                        async (message, path, undo) =>
                        {
                            // Undo entries collected here decide whether the undo button appears
                            // and whether the status gets its extra note.
                            if (undo is not null) _bulkUndoMoves.Add(undo);
                            done++;
                            // Progress is measured against the whole snapshot, not the group: 3
                            // done of 12 gives 0.25.
                            _bulkProgress.Progress = (double)done / snapshot.Length;
                            _bulkStatus.Text = L.F("S0920", done, snapshot.Length);
                            // A non-empty path means the message was exported to a file. Otherwise
                            // it has left this folder, so it is removed from the selection, the
                            // cache and the list, and its detail view is closed if it is open.
                            if (path != "") exported.Add(path);
                            else
                            {
                                _bulkSelection.Remove(BulkKey(message));
                                message.IsBulkSelected = false;
                                await _mailCacheService.DeleteMessageAsync(message.AccountEmail, message.FolderId, message.RemoteUid);
                                ((InboxViewModel)BindingContext).RemoveMessage(message);
                                // Keys are compared rather than references, because the detail
                                // view may hold a different instance of the same message.
                                if (_selectedMessage is not null && BulkKey(_selectedMessage) == BulkKey(message)) CloseMessageDetail();
                            }
                        }, token);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception exception) { failed += group.Count() - (done - before); await ErrorLogService.LogAsync(exception, "mail.bulk." + action, null, true); }
            }
            // The archive is built only when at least one file was exported. Zipping runs off the
            // UI thread and checks the token before each entry.
            if (action == "export" && exported.Count > 0)
            {
                var zip = Path.Combine(directory!, L.Get("S1103"));
                await Task.Run(() =>
                {
                    using var archive = ZipFile.Open(zip, ZipArchiveMode.Create);
                    var index = 0;
                    // Entries are named from a running index formatted to four digits, so 1
                    // becomes "0001" and 12 becomes "0012", keeping them in order.
                    foreach (var file in exported) { token.ThrowIfCancellationRequested(); archive.CreateEntryFromFile(file, L.F("S1112", string.Format(L.Culture, "{0:0000}", ++index))); }
                }, token);
                // saved is false off WinUI or when the save dialog is dismissed.
                saved = await SaveBulkExportAsync(zip);
            }
            _bulkStatus.Text = action == "export" ? (saved ? L.F("S1683", done, snapshot.Length) : L.Get("S1680")) : L.F("S0921", done, snapshot.Length);
            if (failed > 0) _bulkStatus.Text += L.Get("S0010");
            // The note is appended when some processed messages left no undo entry, for example 5
            // done with 3 undo entries.
            if (action != "export" && done > _bulkUndoMoves.Count)
                _bulkStatus.Text += L.Get("S0006");
        }
        catch (OperationCanceledException) { _bulkStatus.Text = L.F("S0952", done, snapshot.Length); }
        catch (Exception exception)
        {
            // Reached by failures outside the per-group handling, such as the filter address
            // check, creating the export directory, zipping or saving.
            await ErrorLogService.LogAsync(exception, "mail.bulk.prepare", null, true);
            _bulkStatus.Text = L.Get("S0732");
        }
        finally
        {
            // The temporary export files are deleted one by one, then the directory. Any failure
            // is swallowed, so cleanup never hides the run's result.
            if (directory is not null)
            {
                foreach (var file in Directory.EnumerateFiles(directory))
                {
                    if (DeviceInfo.Platform != DevicePlatform.WinUI && saved && file.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) continue;
                    try { File.Delete(file); } catch { }
                }
                try { Directory.Delete(directory); } catch { }
            }
            // This runs on every exit from the try, including the early returns after a declined
            // delete or a move.
            _bulkBusy = false;
            _bulkCancellation.Dispose();
            _bulkCancellation = null;
            InboxCollection.IsEnabled = true;
            _bulkProgress.IsVisible = false;
            ReconcileBulk();
            await RefreshNotificationBadgeAsync();
            await UpdateFolderCountsAsync();
            // The countdown starts only if the status line is visible, so runs that hid it leave
            // no timer behind.
            StartBulkCountdown();
        }
    }


    /// <summary>
    /// Eligible messages have a server uid, are not demo messages, and are neither checked,
    /// scanning nor already in flight. They are marked in flight and scanning before the selection
    /// is cleared, so pressing again right away skips them.
    /// </summary>
    private void StartAntivirusInBackground(IReadOnlyList<MailMessageSummary> messages)
    {
        var changed = messages.Where(message => message.RemoteUid > 0 && !message.IsDemo && !message.IsAntivirusChecked && !message.IsAntivirusScanning && !_antivirusInFlight.Contains(BulkKey(message))).ToArray();
        if (changed.Length == 0) return;
        foreach (var message in changed) { _antivirusInFlight.Add(BulkKey(message)); message.AntivirusStatus = MailAntivirusStatus.Scanning; }
        ClearBulk();
        _ = RunAntivirusInBackgroundAsync(changed);
    }

    /// <summary>
    /// The automatic path applies the sign-in, privacy and mode gates itself and filters further by
    /// the settings. It leaves the selection untouched.
    /// </summary>
    private void StartAutomaticAntivirusInBackground(IReadOnlyList<MailMessageSummary> messages)
    {
        if (!CloudAccountService.Current.IsSignedIn || PrivacyPreferences.Maximum || MailAntivirusSettings.Mode == MailAntivirusMode.Off) return;
        var changed = messages.Where(MailAntivirusSettings.ShouldScan).Where(message => message.RemoteUid > 0 && !message.IsDemo && !message.IsAntivirusChecked && !message.IsAntivirusScanning && !_antivirusInFlight.Contains(BulkKey(message))).ToArray();
        if (changed.Length == 0) return;
        foreach (var message in changed) { _antivirusInFlight.Add(BulkKey(message)); message.AntivirusStatus = MailAntivirusStatus.Scanning; }
        _ = RunAntivirusInBackgroundAsync(changed);
    }

    /// <summary>
    /// Groups are scanned one after another within a call. The semaphore limits how many groups are
    /// scanned at once across overlapping calls.
    /// </summary>
    private async Task RunAntivirusInBackgroundAsync(IReadOnlyList<MailMessageSummary> messages)
    {
        foreach (var group in messages.GroupBy(message => (message.AccountEmail, message.FolderId)))
        {
            // A wait cancelled by the page lifetime token throws without taking a slot, so release
            // happens only after a successful wait.
            var acquired = false;
            try
            {
                await _antivirusWorkers.WaitAsync(_mailLifetimeCancellation.Token);
                acquired = true;
                var first = group.First();
                var provider = MailProviders.GetByProviderName(first.ProviderName) with { AccountEmail = first.AccountEmail };
                var password = await _credentialService.GetPasswordAsync(provider) ?? throw new InvalidOperationException(L.Get("S1169"));
                var state = await _mailCacheService.GetSyncStateAsync(first.AccountEmail, first.FolderId);
                await new MailAntivirusService().ScanAsync(provider, password, first.FolderId, state?.UidValidity ?? 0, group.ToArray(), async (message, status) =>
                {
                    // If the cache does not store the status, the message falls back to
                    // NotScanned, so the row never shows a result the cache lacks.
                    if (!await _mailCacheService.SetAntivirusStatusAsync(message.AccountEmail, message.FolderId, message.RemoteUid, status, state?.UidValidity ?? 0))
                        status = MailAntivirusStatus.NotScanned;
                    message.AntivirusStatus = status;
                    var key = BulkKey(message);
                    _antivirusInFlight.Remove(key);
                    SetAntivirusVisual(key, status);
                }, _mailLifetimeCancellation.Token);
            }
            catch (Exception exception)
            {
                // Messages still marked scanning when a group fails are taken out of flight and
                // reset to NotScanned so they can be scanned again.
                foreach (var message in group.Where(message => message.IsAntivirusScanning)) { var key = BulkKey(message); _antivirusInFlight.Remove(key); SetAntivirusVisual(key, MailAntivirusStatus.NotScanned); }
                await ErrorLogService.LogAsync(exception, "mail.background.antivirus", null, false);
            }
            finally
            {
                if (acquired) _antivirusWorkers.Release();
            }
        }
        // The antivirus filter is refreshed once all groups have finished.
        if (BindingContext is InboxViewModel inbox) inbox.RefreshAntivirusFilter();
    }

    /// <summary>
    /// Every listed instance with the key and the open detail message get the status, since the
    /// list may hold different objects than the scan was given.
    /// </summary>
    private void SetAntivirusVisual(string key, MailAntivirusStatus status)
    {
        if (BindingContext is InboxViewModel inbox)
            foreach (var message in inbox.Messages.Where(message => BulkKey(message) == key)) message.AntivirusStatus = status;
        if (_selectedMessage is not null && BulkKey(_selectedMessage) == key) _selectedMessage.AntivirusStatus = status;
    }

    /// <summary>
    /// Reads the Shift state through WinUI input APIs; callers check the platform first.
    /// </summary>
    private static bool IsBulkShiftDown() => (InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift) & Windows.UI.Core.CoreVirtualKeyStates.Down) != 0;

    private void StopBulkCountdown()
    {
        _bulkResultTimer?.Stop();
        _bulkCountdownBar.IsVisible = false;
    }

    /// <summary>
    /// Incrementing the version tells a running countdown that the user acted after the result
    /// appeared.
    /// </summary>
    private void DismissBulkResult()
    {
        _bulkInteractionVersion++;
        StopBulkCountdown();
        _bulkStatus.IsVisible = false;
        _bulkUndoMoves.Clear();
        _bulkUndo.IsVisible = false;
        _bulkCreatedFilters.Clear();
    }

    /// <summary>
    /// Ticks every 33 ms, about 30 per second. Time is advanced by stopwatch deltas, so late or
    /// uneven ticks do not distort the countdown.
    /// </summary>
    private void StartBulkCountdown()
    {
        StopBulkCountdown();
        if (!_bulkStatus.IsVisible) return;
        _bulkCountdownBar.Progress = 0;
        _bulkCountdownBar.IsVisible = true;
        var countdown = new BulkResultCountdown();
        var clock = Stopwatch.StartNew();
        var previous = TimeSpan.Zero;
        var interactionVersion = _bulkInteractionVersion;
        var timer = Dispatcher.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(33);
        _bulkResultTimer = timer;
        timer.Tick += (_, _) =>
        {
            // Ticks from a timer that was stopped or replaced by a newer countdown are ignored.
            if (!ReferenceEquals(timer, _bulkResultTimer) || !timer.IsRunning)
                return;

            var current = clock.Elapsed;
            var finished = countdown.Advance(current - previous, paused: false);
            previous = current;
            // The countdown keeps advancing while the list is hidden; only the bar update is
            // skipped.
            if (IsMailListVisible)
                _bulkCountdownBar.Progress = countdown.Progress;
            if (!finished)
                return;

            timer.Stop();
            // With no interaction since the start, the whole bulk state is cleared. Otherwise only
            // the result is dismissed, keeping any selection made meanwhile.
            if (interactionVersion == _bulkInteractionVersion)
                ClearBulk();
            else
            {
                DismissBulkResult();
                ReconcileBulk();
            }
        };
        timer.Start();
    }

    /// <summary>
    /// Only WinUI shows a save dialog; on other platforms false is returned. The previous picking
    /// flag is restored rather than cleared, so nested use keeps the outer value.
    /// </summary>
    private async Task<bool> SaveBulkExportAsync(string path)
    {
        if (DeviceInfo.Platform != DevicePlatform.WinUI) return false;
        var restore = _isPickingFile;
        _isPickingFile = true;
        try
        {
            var picker = new FileSavePicker();
            picker.FileTypeChoices.Add(L.Get("S1128"), [Path.GetExtension(path)]);
            picker.SuggestedFileName = Path.GetFileNameWithoutExtension(path);
            picker.SuggestedStartLocation = PickerLocationId.Desktop;
            // A WinRT picker in a desktop app must be bound to a window handle before it can be
            // shown.
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(Application.Current?.Windows[0].Handler?.PlatformView as Microsoft.UI.Xaml.Window));
            var file = await picker.PickSaveFileAsync();
            if (file is null) return false;
            using var output = await file.OpenStreamForWriteAsync();
            // Truncating first ensures a longer file being overwritten leaves no trailing bytes.
            output.SetLength(0);
            using var input = File.OpenRead(path);
            await input.CopyToAsync(output);
            return true;
        }
        finally { _isPickingFile = restore; }
    }

    /// <summary>A long press on a message row toggles its bulk selection.</summary>
    private void OnMessageRowLoaded(object? sender, EventArgs e)
    {
        if (sender is Grid row) global::VelriLia.Behaviors.MailLongPress.Attach(row, () => ToggleBulkFromRow(row));
    }

    /// <summary>Identifies a message across accounts and folders for the bulk selection; one without a server uid (a demo message) by its id.</summary>
    private static string BulkKey(MailMessageSummary message)
        => $"{message.AccountEmail.Trim().ToLowerInvariant()}:{message.FolderId}:{(message.RemoteUid == 0 ? message.Id.ToString("N") : message.RemoteUid)}";

    /// <summary>Builds the bulk action bar: count, actions, cancel/undo, status and progress.</summary>
    private void InitializeBulkActions()
    {
        // Clearing first keeps a repeated build from duplicating the action buttons.
        _bulkButtons.Children.Clear();
        _bulkButtons.Add(DocumentUi.IconButton(ThinIcon.RuleFolder, L.Get("S1088"), () => RunBulkAsync("move")));
        _bulkButtons.Add(DocumentUi.IconButton(ThinIcon.Delete, L.Get("S1598"), () => RunBulkAsync("delete")));
        _bulkButtons.Add(DocumentUi.IconButton(ThinIcon.Download, L.Get("S1502"), () => RunBulkAsync("export")));
        _bulkAntivirus = DocumentUi.Button(L.Get("AntivirusTitle"), () => RunBulkAsync("antivirus"));
        _bulkButtons.Add(_bulkAntivirus);
        _bulkCancel.Clicked += (_, _) =>
        {
            // While a run is busy the button cancels it; otherwise it dismisses the selection.
            if (_bulkBusy) _bulkCancellation?.Cancel();
            else ClearBulk();
        };
        _bulkUndo.Text = L.Get("S0230");
        _bulkUndo.Clicked += async (_, _) => await UndoBulkAsync();
        // Columns: count, the stretching action row, undo, cancel.
        var header = new Grid { ColumnDefinitions = { new(GridLength.Auto), new(GridLength.Star), new(GridLength.Auto), new(GridLength.Auto) }, ColumnSpacing = 8, Padding = new Thickness(12, 6) };
        header.Add(_bulkCount, 0, 0);
        header.Add(_bulkButtons, 1, 0);
        header.Add(_bulkUndo, 2, 0);
        header.Add(_bulkCancel, 3, 0);
        BulkActionsHost.Content = new VerticalStackLayout { Spacing = 4, Children = { header, _bulkStatus, _bulkProgress, _bulkCountdownBar } };
        // The status line shows only the result of a finished run.
        _bulkStatus.IsVisible = false;
        ReconcileBulk();
    }

    /// <summary>
    /// Adds a message to the bulk selection or removes it; with Shift held on desktop the range
    /// from the last toggled message is selected.
    /// </summary>
    private void ToggleBulk(MailMessageSummary message)
    {
        // Ignored while a run is busy, and for messages without a server uid.
        if (_bulkBusy || message.RemoteUid == 0) return;
        DismissBulkResult();
        var key = BulkKey(message);
        var messages = ((InboxViewModel)BindingContext).Messages;
        if (_bulkAnchorKey is not null && DeviceInfo.Platform == DevicePlatform.WinUI && IsBulkShiftDown())
        {
            // The anchor is found by key, because the list may have changed since it was set. If
            // it is gone, nothing is range-selected, but the anchor still moves to this message.
            var anchor = messages.Select((m, index) => (m, index)).FirstOrDefault(x => BulkKey(x.m) == _bulkAnchorKey);
            var target = messages.IndexOf(message);
            // A range only adds: anchor index 7 and target 3 select indexes 3 through 7 and skip
            // messages without a uid.
            if (anchor.m is not null && target >= 0)
                foreach (var item in messages.Skip(Math.Min(anchor.index, target)).Take(Math.Abs(anchor.index - target) + 1).Where(m => m.RemoteUid != 0))
                    _bulkSelection[BulkKey(item)] = item;
        }
        else if (!_bulkSelection.Remove(key)) _bulkSelection[key] = message;
        // The anchor follows every toggle, including a deselection.
        _bulkAnchorKey = key;
        ReconcileBulk();
    }

    /// <summary>The row's avatar toggles its message in the bulk selection.</summary>
    private void OnBulkAvatarTapped(object? sender, EventArgs e)
    {
        if (sender is BindableObject { BindingContext: MailMessageSummary message }) ToggleBulk(message);
    }

    /// <summary>The antivirus action needs a signed-in account; under maximum privacy pressing it is refused.</summary>
    private void RefreshAntivirusAvailability()
    {
        // The button is null until InitializeBulkActions has run.
        if (_bulkAntivirus is null) return;
        // Maximum privacy does not hide the button, since RunBulkAsync refuses the action there,
        // but it does hide the row indicators.
        _bulkAntivirus.IsVisible = CloudAccountService.Current.IsSignedIn && MailAntivirusSettings.Mode != MailAntivirusMode.Off;
        // The rows' shield slot shows while the antivirus may scan.
        if (BindingContext is InboxViewModel inbox)
            foreach (var message in inbox.Messages) message.ShowAntivirusIndicator = _bulkAntivirus.IsVisible && !PrivacyPreferences.Maximum;
    }
}
