/*
 * Handles two jobs: undoing a bulk mail move, and running the calendar entry form's time, colour,
 * recurrence and group controls plus the calendar view/groups tabs. UndoBulkAsync replays stored
 * move receipts one at a time under each account's sync lock. It puts back unfinished receipts on
 * failure or cancel, and its finally block resyncs accounts and restores the UI. Both the flyout
 * and the clear button write the entry time through SetCalendarTime. The chosen group lives in
 * _calendarGroupId, and _calendarGroupBusy keeps create and delete from overlapping.
 */
using Microsoft.Maui.Layouts;
using VelriLia.Models;
using VelriLia.Services;
using VelriLia.Views;

namespace VelriLia;

public partial class MainPage
{
    private async System.Threading.Tasks.Task UndoBulkAsync()
    {
        // Ignores the request while another bulk operation is running or when there is nothing to
        // undo.
        if (_bulkBusy || _bulkUndoMoves.Count == 0)
        {
            return;
        }

        StopBulkCountdown();
        // Takes a snapshot and empties the shared list so this run owns the receipts; the catch
        // block re-adds any it did not finish.
        var receipts = _bulkUndoMoves.ToArray();
        _bulkUndoMoves.Clear();
        _bulkUndo.IsVisible = false;
        _bulkBusy = true;
        _bulkCancel.Text = L.Get("S1524");
        // A fresh token source lets the cancel button stop the loop, and it is disposed in the
        // finally block.
        _bulkCancellation = new CancellationTokenSource();
        var token = _bulkCancellation.Token;
        _bulkButtons.IsEnabled = InboxCollection.IsEnabled = false;
        _bulkProgress.IsVisible = true;
        _bulkProgress.Progress = 0;
        _bulkStatus.Text = L.Get("S0230");
        var restored = 0;
        try
        {
            foreach (var receipt in receipts)
            {
                // Cancellation is checked only before each receipt, so a receipt already in
                // progress completes.
                token.ThrowIfCancellationRequested();
                // A missing password throws, which reaches the catch block and re-queues this
                // receipt and every later one.
                var password = await _credentialService.GetPasswordAsync(receipt.Provider)
                    ?? throw new InvalidOperationException(L.Get("S1169"));
                var syncLock = GetMailSyncLock(receipt.Provider.AccountEmail);
                await syncLock.WaitAsync(token);
                try
                {
                    // Filters recorded for the same account and sender, compared
                    // case-insensitively, are deleted before the move itself is undone.
                    foreach (var filter in _bulkCreatedFilters.Where(r =>
                                 r.AccountEmail.Equals(receipt.Provider.AccountEmail, StringComparison.OrdinalIgnoreCase)
                                 && r.SenderAddress.Equals(receipt.Sender, StringComparison.OrdinalIgnoreCase)))
                    {
                        await _mailAutomation.DeleteVersionAsync(filter.Id, filter.CreatedAtUtcTicks);
                    }
                    await new BulkMailService().UndoAsync(receipt, password, token);
                }
                finally
                {
                    // Released in finally so a failed undo does not leave the account's mail sync
                    // blocked.
                    syncLock.Release();
                }
                restored++;
                // Fraction of receipts finished, e.g. 2 of 5 restored gives 0.4.
                _bulkProgress.Progress = (double)restored / receipts.Length;
                _bulkStatus.Text = L.F("S0231", restored, receipts.Length);
            }
            _bulkStatus.Text = L.F("S0232", restored, receipts.Length);
        }
        catch (Exception ex)
        {
            // restored counts only completed receipts, so a failure on the third of five re-queues
            // receipts three to five.
            _bulkUndoMoves.AddRange(receipts.Skip(restored));
            // Cancellation is expected and only updates the status text, while other errors are
            // logged.
            if (ex is not OperationCanceledException)
            {
                await ErrorLogService.LogAsync(ex, "mail.bulk.undo", offerReport: true);
            }
            _bulkStatus.Text = L.F("S0233", restored, receipts.Length);
        }
        finally
        {
            // Runs after success, failure or cancel, once per distinct AccountEmail value. A
            // failed refresh is logged without stopping the remaining accounts or the UI reset.
            foreach (var provider in receipts.Select(r => r.Provider).DistinctBy(p => p.AccountEmail))
            {
                try
                {
                    var pw = await _credentialService.GetPasswordAsync(provider);
                    if (pw is not null)
                    {
                        await SyncAllFoldersAsync(provider, provider.AccountEmail, pw);
                    }
                }
                catch (Exception ex)
                {
                    await ErrorLogService.LogAsync(ex, "mail.bulk.undo.refresh", offerReport: true);
                }
            }
            _bulkBusy = false;
            _bulkCancellation.Dispose();
            _bulkCancellation = null;
            InboxCollection.IsEnabled = true;
            _bulkProgress.IsVisible = false;
            await RefreshCurrentMessageListAfterSyncAsync();
            ReconcileBulk();
            await UpdateFolderCountsAsync();
            // The countdown restarts only after the list is reloaded and reconciled.
            StartBulkCountdown();
        }
    }

    /// <summary>
    /// Positive minutes set the time. Zero is kept only for an external calendar, where midnight is
    /// a real time; null or zero for an internal entry clears it. For example, SetCalendarTime(0)
    /// on an internal entry leaves the picker at null.
    /// </summary>
    private void SetCalendarTime(int? minutes)
    {
        CalendarEntryTimePicker.Time = minutes is > 0 || (_editingExternalCalendar && minutes is 0)
            ? TimeSpan.FromMinutes(minutes.Value)
            : null;
        RefreshCalendarTime();
    }

    private void RefreshCalendarTime()
    {
        if (CalendarEntryTimeButton is null || CalendarEntryTimeClear is null)
        {
            return;
        }
        var time = CalendarEntryTimePicker.Time;
        // Uses the same rule as SetCalendarTime, so a 00:00 time on an internal entry shows the
        // placeholder and hides the clear button.
        var hasTime = time.HasValue && (_editingExternalCalendar || time.Value > TimeSpan.Zero);
        CalendarEntryTimeButton.Text = hasTime ? time!.Value.ToString(@"hh\:mm") : L.Get("S0721");
        CalendarEntryTimeClear.IsVisible = hasTime;
    }

    private void OnChooseCalendarTime(object sender, EventArgs e)
    {
        // Allows only one open flyout at a time and needs the button's native WinUI element to
        // anchor it.
        if (_calendarTimeFlyout is not null ||
            CalendarEntryTimeButton.Handler?.PlatformView is not Microsoft.UI.Xaml.FrameworkElement target)
        {
            return;
        }
        var flyout = new Microsoft.UI.Xaml.Controls.TimePickerFlyout
        {
            ClockIdentifier = "24HourClock",
            Time = CalendarEntryTimePicker.Time ?? TimeSpan.FromHours(9)
        };
        _calendarTimeFlyout = flyout;
        // Whole minutes since midnight, e.g. 14:30 becomes 870.
        flyout.TimePicked += (_, args) =>
            SetCalendarTime((int)args.NewTime.TotalMinutes);
        flyout.Closed += (_, _) =>
        {
            // Clears the field only if it still refers to this flyout, not a newer one.
            if (_calendarTimeFlyout == flyout)
            {
                _calendarTimeFlyout = null;
            }
        };
        try
        {
            flyout.ShowAt(target);
        }
        catch
        {
            // Resets the field so a failed ShowAt does not block later openings.
            _calendarTimeFlyout = null;
            throw;
        }
    }

    private void OnCalendarTimeSelected(object sender, TimeChangedEventArgs e) => RefreshCalendarTime();

    private void OnClearCalendarTime(object sender, EventArgs e) => SetCalendarTime(null);

    private void RenderCalendarPalette()
    {
        if (CalendarColorPalette is null)
        {
            return;
        }
        CalendarColorPalette.Children.Clear();
        for (var index = 0; index < CalendarColors.Length; index++)
        {
            // Copied so each tap handler captures its own index rather than the loop variable.
            var selectedIndex = index;
            var swatch = new Microsoft.Maui.Controls.Border
            {
                Padding = 5,
                StrokeThickness = 0,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 7 },
                BackgroundColor = Color.FromArgb(CalendarColors[index].Hex),
                Content = new ThinIconView
                {
                    Icon = ThinIcon.Check,
                    IconColor = Colors.White,
                    IsVisible = index == CalendarColorPicker.SelectedIndex
                }
            };
            SemanticProperties.SetDescription(swatch, CalendarColors[index].Name);
            var tap = new TapGestureRecognizer();
            // The check marks are set only while rendering, so they show the selection as of the
            // last RenderCalendarPalette call.
            tap.Tapped += (_, _) => CalendarColorPicker.SelectedIndex = selectedIndex;
            swatch.GestureRecognizers.Add(tap);
            // Lays swatches out eight per row, e.g. index 10 goes to column 2, row 1.
            CalendarColorPalette.Add(swatch, index % 8, index / 8);
        }
    }

    /// <summary>
    /// Icons are matched to the picker's items by position.
    /// </summary>
    private void OnCalendarRecurrenceTapped(object sender, TappedEventArgs e) =>
        ShowSettingsSelect(CalendarRecurrenceAnchor, CalendarRecurrencePicker.Items.ToArray(),
            [ThinIcon.Refresh, ThinIcon.Performance, ThinIcon.Calendar, ThinIcon.Calendar, ThinIcon.Calendar],
            CalendarRecurrencePicker.SelectedIndex, i => CalendarRecurrencePicker.SelectedIndex = i);

    private async Task SetCalendarGroupAsync(string id)
    {
        // The id is set before the await and compared after it, so a result made stale by a later
        // call is dropped.
        _calendarGroupId = id;
        var group = (await _calendarService.GetGroupsAsync()).FirstOrDefault(g => g.Id == id);
        if (_calendarGroupId != id)
        {
            return;
        }
        // An id not found among the groups becomes "" with the no-group label.
        _calendarGroupId = group?.Id ?? "";
        CalendarGroupLabel.Text = group?.Name ?? L.Get("S0143");
    }

    private async void OnCalendarGroupTapped(object sender, TappedEventArgs e)
    {
        try
        {
            var groups = await _calendarService.GetGroupsAsync();
            // A placeholder entry carrying only a name is put first to stand for no group;
            // choosing it copies its default Id into _calendarGroupId.
            var options = new[] { new CalendarGroup { Name = L.Get("S0143") } }.Concat(groups).ToArray();
            ShowSettingsSelect(CalendarGroupAnchor, options.Select(g => g.Name).ToArray(),
                options.Select(_ => ThinIcon.RuleFolder).ToArray(),
                Array.FindIndex(options, g => g.Id == _calendarGroupId),
                i =>
                {
                    _calendarGroupId = options[i].Id;
                    CalendarGroupLabel.Text = options[i].Name;
                },
                i => DeleteCalendarGroup(options[i]));
        }
        catch (Exception ex) { await CalendarGroupError(ex); }
    }

    private void OnCreateCalendarGroup(object sender, EventArgs e)
    {
        if (_calendarGroupBusy)
        {
            return;
        }
        SettingsSelectOverlay.IsVisible = false;
        CalendarGroupNameEntry.Text = "";
        CalendarGroupDialogError.IsVisible = false;
        CalendarGroupDialog.IsVisible = true;
        // Focus is dispatched so it runs after the dialog has become visible.
        Dispatcher.Dispatch(() => CalendarGroupNameEntry.Focus());
    }

    private void OnCancelCalendarGroup(object sender, EventArgs e)
    {
        if (_calendarGroupBusy)
        {
            return;
        }
        CalendarGroupNameEntry.Unfocus();
        CalendarGroupDialog.IsVisible = false;
    }

    private async void OnSaveCalendarGroup(object sender, EventArgs e)
    {
        if (_calendarGroupBusy)
        {
            return;
        }
        // The busy flag and disabled buttons block a second save or a delete while AddGroupAsync
        // is awaited.
        _calendarGroupBusy = true;
        CalendarGroupCreateButton.IsEnabled = CalendarGroupCancelButton.IsEnabled = false;
        CalendarGroupDialogError.IsVisible = false;
        try
        {
            var group = await _calendarService.AddGroupAsync(CalendarGroupNameEntry.Text ?? "");
            _calendarGroupId = group.Id;
            CalendarGroupLabel.Text = group.Name;
            CalendarGroupNameEntry.Unfocus();
            CalendarGroupDialog.IsVisible = false;
            if (_calendarGroupsMode)
            {
                await RefreshCalendarGroupViewAsync();
            }
        }
        catch (InvalidOperationException ex)
        {
            CalendarGroupDialogError.Text = ex.Message;
            CalendarGroupDialogError.IsVisible = true;
        }
        catch (Exception ex)
        {
            await CalendarGroupError(ex);
        }
        finally
        {
            _calendarGroupBusy = false;
            CalendarGroupCreateButton.IsEnabled = CalendarGroupCancelButton.IsEnabled = true;
        }
    }

    private async void DeleteCalendarGroup(CalendarGroup group)
    {
        if (_calendarGroupBusy)
        {
            return;
        }
        // Shares the busy flag with saving. Declining the confirmation returns through finally,
        // which still clears the flag.
        _calendarGroupBusy = true;
        try
        {
            if (!await AppDialogs.AlertAsync(this, L.Get("S1584"), L.F("S1576", group.Name),
                    L.Get("S1572"), L.Get("S0994")))
            {
                return;
            }
            await _calendarService.DeleteGroupAsync(group.Id);
            // Drops the form's selection if it pointed at the deleted group.
            if (_calendarGroupId == group.Id)
            {
                _calendarGroupId = "";
                CalendarGroupLabel.Text = L.Get("S0143");
            }
            await LoadSelectedCalendarDayAsync();
        }
        catch (Exception ex) { await CalendarGroupError(ex); }
        finally { _calendarGroupBusy = false; }
    }

    /// <summary>
    /// Logs the error, then shows an InvalidOperationException's own message, or a generic text for
    /// any other exception.
    /// </summary>
    private async Task CalendarGroupError(Exception ex)
    {
        await ErrorLogService.LogAsync(ex, "calendar.group", offerReport: true);
        await AppDialogs.AlertAsync(this, L.Get("S0339"),
            ex is InvalidOperationException ? ex.Message : L.Get("S0814"), L.Get("S0463"));
    }

    private void SetCalendarModeAppearance()
    {
        // Month view controls and group view controls are shown for opposite values of
        // _calendarGroupsMode.
        CalendarMonthNavigation.IsVisible = CalendarMonthBody.IsVisible =
            CalendarTodayControl.IsVisible = !_calendarGroupsMode;
        CalendarGroupsBody.IsVisible = CalendarGroupFilters.IsVisible = _calendarGroupsMode;
        CalendarDateMetadata.IsVisible = !_calendarGroupsMode;
        PaintCalendarChoice(CalendarViewTab, !_calendarGroupsMode);
        PaintCalendarChoice(CalendarGroupsTab, _calendarGroupsMode);
        // Filter buttons are highlighted by matching the "all", "tasks" and "marks" filter values.
        PaintCalendarChoice(CalendarFilterAll, _calendarGroupFilter is "all");
        PaintCalendarChoice(CalendarFilterTasks, _calendarGroupFilter is "tasks");
        PaintCalendarChoice(CalendarFilterMarks, _calendarGroupFilter is "marks");
    }

    private static void PaintCalendarChoice(Button button, bool selected)
    {
        button.BackgroundColor = selected ? ThemeService.Accent : Colors.Transparent;
        // Selected buttons use the accent background with contrasting text; unselected ones are
        // transparent with theme-dependent text.
        button.TextColor = selected
            ? (ThemeService.IsDark ? Color.FromArgb("#102B40") : Colors.White)
            : (ThemeService.IsDark ? Colors.White : Color.FromArgb("#0B2854"));
    }

    private async void OnCalendarShowCompleted(object sender, ToggledEventArgs e)
    {
        // The show-completed switch only affects the group view, so month view is left alone.
        if (_calendarGroupsMode)
        {
            await RefreshCalendarGroupViewAsync();
        }
    }
}
