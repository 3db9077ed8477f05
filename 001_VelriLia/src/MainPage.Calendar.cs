/*
 * Runs the main page's calendar view and a few mail navigation handlers. Month moves and date taps
 * set the selected date and the displayed month, then rebuild the month grid before loading the
 * selected day's entries. Both loaders return early while the calendar panel is closed. Each also
 * takes a render-version token, so a slow earlier fetch cannot overwrite a newer result. Editor
 * handlers read the pickers, validate them and call the calendar service to add, update, delete or
 * mark entries complete, then render the grid and day list again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using VelriLia.Behaviors;
using VelriLia.Models;
using VelriLia.Services;
using VelriLia.ViewModels;
using VelriLia.Views;

namespace VelriLia;

public partial class MainPage
{
    /// <summary>
    /// The displayed month is kept on its first day by the Today and save handlers, so AddMonths(1)
    /// lands on day 1 of the next month and that day becomes the selection.
    /// </summary>
    private async void OnNextMonthTapped(object sender, TappedEventArgs e)
    {
        _displayedCalendarMonth = _displayedCalendarMonth.AddMonths(1);
        _selectedCalendarDate = _displayedCalendarMonth;
        await BuildCalendarMonthAsync();
        await LoadSelectedCalendarDayAsync();
    }

    /// <summary>
    /// The displayed month is rebuilt with day 1 because the leading-day count in
    /// BuildCalendarMonthAsync assumes the month's first day.
    /// </summary>
    private async void OnCalendarTodayTapped(object sender, TappedEventArgs e)
    {
        _selectedCalendarDate = DateTime.Today;
        _displayedCalendarMonth = new DateTime(_selectedCalendarDate.Year, _selectedCalendarDate.Month, 1);
        await BuildCalendarMonthAsync();
        await LoadSelectedCalendarDayAsync();
    }

    private async Task BuildCalendarMonthAsync()
    {
        if (!_isCalendarOpen || !CalendarPanel.IsVisible)
        {
            return;
        }

        // Incrementing before the await gives this call its own token. If another build starts
        // while markers load, the counter moves on and this stale call drops its result at the
        // check below.
        var renderVersion = ++_calendarMonthRenderVersion;
        var culture = L.Culture;
        var monthTitle = _displayedCalendarMonth.ToString("MMMM yyyy", culture);
        // Only the first character of the culture-formatted title is upper-cased; the rest keeps
        // the culture's own formatting.
        CalendarMonthTitleLabel.Text = char.ToUpper(monthTitle[0], culture) + monthTitle.Substring(1);

        // Makes Monday the first column. DayOfWeek runs Sunday=0 to Saturday=6, so (d+6)%7 maps
        // Monday to 0 and Sunday to 6. For example, a month starting on Wednesday (3) gets 2
        // leading days, so the grid starts on the Monday before.
        var leadingDays = ((int)_displayedCalendarMonth.DayOfWeek + 6) % 7;
        var gridStart = _displayedCalendarMonth.AddDays(-leadingDays);
        var today = DateTime.Today;
        // The grid is dayCount consecutive dates from gridStart. It can include days of the months
        // on either side, which IsCurrentMonth marks as such.
        var dayCount = CalendarPresentation.VisibleDayCount(_displayedCalendarMonth);
        var cells = Enumerable.Range(0, dayCount)
            .Select(offset => gridStart.AddDays(offset))
            .Select(date => new CalendarDayCell
            {
                Date = date,
                DayText = date.Day.ToString(culture),
                IsCurrentMonth = date.Month == _displayedCalendarMonth.Month && date.Year == _displayedCalendarMonth.Year,
                IsToday = date.Date == today,
                IsSelected = date.Date == _selectedCalendarDate.Date
            })
            .ToList();

        // The marker range is inclusive, so the end date is the last visible cell, gridStart plus
        // dayCount minus 1.
        var markerColors = await _calendarService.GetDateMarkerColorsAsync(gridStart, gridStart.AddDays(dayCount - 1));
        // Checked again after the await: a newer build or a closed panel means these cells are
        // thrown away.
        if (renderVersion != _calendarMonthRenderVersion || !_isCalendarOpen || !CalendarPanel.IsVisible)
        {
            return;
        }

        foreach (var cell in cells)
        {
            // Dates without markers get an empty array rather than null. IsSelected is recomputed
            // because the selection may have changed while markers were loading.
            cell.MarkerColors = markerColors.TryGetValue(cell.Date.Date, out var colors) ? colors : Array.Empty<string>();
            cell.IsSelected = cell.Date.Date == _selectedCalendarDate.Date;
        }

        // The flag surrounds the ItemsSource swap so OnCalendarDateTapped ignores taps raised
        // while the collection is being replaced.
        _buildingCalendar = true;
        CalendarDaysCollection.ItemsSource = cells;
        _buildingCalendar = false;
    }

    private async void OnCalendarDateTapped(object sender, TappedEventArgs e)
    {
        if (_buildingCalendar || e.Parameter is not CalendarDayCell tappedCell)
        {
            return;
        }

        if (CalendarDaysCollection.ItemsSource is IEnumerable<CalendarDayCell> cells)
        {
            foreach (var cell in cells)
            {
                // Selection is updated in place on the existing cells by reference, so a tap needs
                // no grid rebuild.
                cell.IsSelected = ReferenceEquals(cell, tappedCell);
            }
        }

        _selectedCalendarDate = tappedCell.Date.Date;
        OpenCalendarDetail();
        await LoadSelectedCalendarDayAsync();
    }

    /// <summary>
    /// Inline layouts only show the day panel. The desktop layout widens the columns and resizes
    /// the window once; the early return stops repeated taps from resizing it again.
    /// </summary>
    private void OpenCalendarDetail()
    {
        _rememberCalendarDetail = true;
        if (UsesInlineCalendar)
        {
            _isCalendarDetailVisible = true;
            CalendarDayDetailPanel.IsVisible = true;
            return;
        }

        if (_isCalendarDetailVisible)
        {
            return;
        }

        _isCalendarDetailVisible = true;
        ListColumn.Width = new GridLength(DesktopListWidth());
        DetailColumn.Width = GridLength.Star;
        CalendarDayDetailPanel.IsVisible = true;
        RightDetailPanel.IsVisible = true;
        ResizeDesktopWindow(true);
    }

    private async Task LoadSelectedCalendarDayAsync()
    {
        if (!_isCalendarOpen || !CalendarPanel.IsVisible)
        {
            return;
        }

        // Groups mode shows the group view in place of the single-day list.
        if (_calendarGroupsMode)
        {
            await RefreshCalendarGroupViewAsync();
            return;
        }

        // Same token pattern as the month build. The captured date is also compared with the
        // current selection, because a tap during the fetch changes it.
        var renderVersion = ++_calendarDayRenderVersion;
        var date = _selectedCalendarDate;
        var culture = L.Culture;
        var occurrences = await _calendarService.GetForDateAsync(date);
        if (renderVersion != _calendarDayRenderVersion || date != _selectedCalendarDate || !_isCalendarOpen || !CalendarPanel.IsVisible)
        {
            return;
        }

        CalendarSelectedDateLabel.Text = date.ToString("d MMMM", culture);
        var weekday = date.ToString("dddd", culture);
        // The weekday is capitalised like the month title. Today gets a localized suffix; other
        // dates get ", year" appended.
        CalendarSelectedWeekdayLabel.Text = char.ToUpper(weekday[0], culture)
            + weekday.Substring(1)
            + (date.Date == DateTime.Today ? L.Get("S0002") : $", {date.Year}");
        CalendarEntryCountLabel.Text = CalendarPresentation.EntryCountText(occurrences.Count);
        SetCalendarEntries(occurrences);
    }

    private void OnCloseCalendarEntryEditor(object sender, TappedEventArgs e)
    {
        // Unfocusing the inputs before hiding the panel leaves no editor holding focus; the
        // settings selection overlay is closed as well.
        SettingsSelectOverlay.IsVisible = false;
        CalendarEntryTitleEntry.Unfocus();
        CalendarEntryTextEditor.Unfocus();
        CalendarEntryEditorPanel.IsVisible = false;
    }

    private void OnCalendarRecurrenceChanged(object sender, EventArgs e)
    {
        // Index 1 is the every-N-days choice in OnSaveCalendarEntry's mapping, the only recurrence
        // that uses the interval fields.
        CalendarIntervalPanel.IsVisible = CalendarRecurrencePicker.SelectedIndex == 1;
    }

    private void OnCalendarColorChanged(object sender, EventArgs e)
    {
        // Clamp turns an unselected index (-1) into 0 and caps large indexes at the last color.
        // Item2 of each tuple is the color string passed to Color.FromArgb.
        var colorIndex = Math.Clamp(CalendarColorPicker.SelectedIndex, 0, CalendarColors.Length - 1);
        CalendarColorPreview.BackgroundColor = Color.FromArgb(CalendarColors[colorIndex].Item2);
        RenderCalendarPalette();
    }

    private async void OnSaveCalendarEntry(object sender, EventArgs e)
    {
        // Null texts become empty strings, so a missing title fails the whitespace check below.
        var title = CalendarEntryTitleEntry.Text?.Trim() ?? string.Empty;
        var text = CalendarEntryTextEditor.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(title))
        {
            CalendarEntryEditorStatus.Text = L.Get("S0194");
            CalendarEntryEditorStatus.IsVisible = true;
            return;
        }

        // This index-to-recurrence mapping must stay the mirror of the one in
        // OnCalendarEntryTapped.
        var recurrence = CalendarRecurrencePicker.SelectedIndex switch
        {
            1 => CalendarRecurrence.EveryNDays,
            2 => CalendarRecurrence.Weekly,
            3 => CalendarRecurrence.Monthly,
            4 => CalendarRecurrence.Yearly,
            _ => CalendarRecurrence.Once
        };

        // Only every-N-days is strict here. Both fields must parse to 1 or more, so "0" or an
        // empty field shows the error and nothing is saved.
        if (recurrence == CalendarRecurrence.EveryNDays &&
            (!int.TryParse(CalendarRepeatCountEntry.Text, out var checkedRepeatCount) || checkedRepeatCount < 1 ||
             !int.TryParse(CalendarIntervalEntry.Text, out var checkedInterval) || checkedInterval < 1))
        {
            CalendarEntryEditorStatus.Text = L.Get("S0598");
            CalendarEntryEditorStatus.IsVisible = true;
            return;
        }

        // For other recurrences the fields are read leniently: unparsable text becomes 1 and
        // values below 1 are raised to 1.
        var intervalDays = int.TryParse(CalendarIntervalEntry.Text, out var parsedInterval) ? Math.Max(1, parsedInterval) : 1;
        var repeatCount = int.TryParse(CalendarRepeatCountEntry.Text, out var parsedRepeatCount) ? Math.Max(1, parsedRepeatCount) : 1;
        var colorIndex = Math.Clamp(CalendarColorPicker.SelectedIndex, 0, CalendarColors.Length - 1);
        var date = (CalendarEntryDatePicker.Date ?? _selectedCalendarDate).Date;
        // A chosen time is stored as minutes since midnight, for example 14:30 becomes 870. No
        // time gives null.
        int? timeMinutes = CalendarEntryTimePicker.Time is TimeSpan time ? (int)time.TotalMinutes : null;

        // Checked after validation so that validation messages still appear. The flag and the
        // disabled button stop a second save while one is in flight and are reset in finally.
        if (_calendarSaving)
        {
            return;
        }

        _calendarSaving = true;
        CalendarSaveButton.IsEnabled = false;
        try
        {
            // An editing id means the entry is updated; otherwise a new one is added. Both use the
            // current editor kind and group.
            if (_editingCalendarEntryId.HasValue)
            {
                await _calendarService.UpdateAsync(_editingCalendarEntryId.Value, _editingCalendarEntryKind, date, title, text, recurrence, intervalDays, repeatCount, CalendarColors[colorIndex].Item2, _calendarGroupId, timeMinutes);
            }
            else
            {
                await _calendarService.AddAsync(_editingCalendarEntryKind, date, title, text, recurrence, intervalDays, repeatCount, CalendarColors[colorIndex].Item2, _calendarGroupId, timeMinutes);
            }

            // The calendar jumps to the saved date, so the entry just saved is visible in both the
            // grid and the day list.
            _selectedCalendarDate = date;
            _displayedCalendarMonth = new DateTime(date.Year, date.Month, 1);
            CalendarEntryTitleEntry.Unfocus();
            CalendarEntryEditorPanel.IsVisible = false;
            await BuildCalendarMonthAsync();
            await LoadSelectedCalendarDayAsync();
            SyncCalendarForegroundAsync();
        }
        catch (Exception ex)
        {
            // InvalidOperationException messages are shown as they are; any other failure gets a
            // generic localized message.
            CalendarEntryEditorStatus.Text = ex is InvalidOperationException ? ex.Message : L.Get("S0812");
            CalendarEntryEditorStatus.IsVisible = true;
        }
        finally
        {
            _calendarSaving = false;
            CalendarSaveButton.IsEnabled = true;
        }
    }

    private async void OnDeleteCalendarEntryTapped(object sender, TappedEventArgs e)
    {
        // The flag stops a second confirmation dialog from opening while one is already shown.
        if (_calendarDeleteConfirmationOpen || e.Parameter is not CalendarEntryOccurrence occurrence)
        {
            return;
        }

        if (occurrence.Entry.IsExternal && !occurrence.Entry.ExternalDeletable)
        {
            await AppDialogs.AlertAsync(this, L.Get("S0564"), L.Get("S0875"), L.Get("S0463"));
            return;
        }

        _calendarDeleteConfirmationOpen = true;
        try
        {
            // Synchronized or external entries get an extra warning appended to the confirmation
            // text.
            var message = L.F("S1575", occurrence.Title)
                + (occurrence.Entry.IsSynchronized || occurrence.Entry.IsExternal ? L.Get("S0007") : "");
            if (!await AppDialogs.AlertAsync(this, L.Get("S1587"), message, L.Get("S1572"), L.Get("S0994")))
            {
                return;
            }

            await _calendarService.DeleteAsync(occurrence.Entry.Id);
            SyncCalendarForegroundAsync();
            if (_assistantCalendarItems != null)
            {
                // ToArray takes a snapshot, so items can be removed from the assistant collection
                // while matching entries are walked.
                foreach (var item in _assistantCalendarItems.Where(i => i.Entry.Id == occurrence.Entry.Id).ToArray())
                {
                    _assistantCalendarItems.Remove(item);
                }
            }

            await BuildCalendarMonthAsync();
            await LoadSelectedCalendarDayAsync();
        }
        catch (Exception ex)
        {
            await ErrorLogService.LogAsync(ex, "calendar.delete", null, true);
            await AppDialogs.AlertAsync(this, L.Get("S0564"), L.Get("S0827"), L.Get("S0463"));
        }
        finally
        {
            _calendarDeleteConfirmationOpen = false;
        }
    }

    private async void OnCalendarEntryTapped(object sender, TappedEventArgs e)
    {
        if (e.Parameter is not CalendarEntryOccurrence occurrence)
        {
            return;
        }

        // The assistant is closed first so the editor opens over the calendar.
        if (_isAssistantOpen)
        {
            await LeaveAssistantForCalendarAsync();
        }

        var entry = occurrence.Entry;
        // The external flag and the recurrence picker state are set before the editability check,
        // so they already apply when the alert returns early.
        _editingExternalCalendar = entry.IsExternal;
        CalendarRecurrencePicker.IsEnabled = !entry.IsExternal;
        if (entry.IsExternal && !entry.ExternalEditable)
        {
            await AppDialogs.AlertAsync(this, L.Get("S1461"), L.Get("S1141"), L.Get("S0463"));
            return;
        }

        _editingCalendarEntryId = entry.Id;
        _editingCalendarEntryKind = entry.Kind;
        CalendarEntryEditorTitle.Text = entry.Kind == default ? L.Get("S0507") : L.Get("S0509");
        CalendarSaveButton.Text = L.Get("S1497");
        // External entries take their date from ExternalStartDateTicks and their time from
        // ExternalTimeMinutes, not the local fields.
        CalendarEntryDatePicker.Date = entry.IsExternal ? new DateTime(entry.ExternalStartDateTicks) : entry.StartDate;
        SetCalendarTime(entry.IsExternal ? entry.ExternalTimeMinutes : entry.TimeMinutes);
        CalendarEntryTitleEntry.Text = entry.Title;
        CalendarEntryTextEditor.Text = entry.Text;
        // The reverse of the save mapping. Unknown recurrences fall back to index 0, which means
        // once.
        CalendarRecurrencePicker.SelectedIndex = entry.Recurrence switch
        {
            CalendarRecurrence.EveryNDays => 1,
            CalendarRecurrence.Weekly => 2,
            CalendarRecurrence.Monthly => 3,
            CalendarRecurrence.Yearly => 4,
            _ => 0
        };
        // Both fields are raised to at least 1, matching the lower bound the save handler
        // enforces.
        CalendarRepeatCountEntry.Text = Math.Max(1, entry.RepeatCount).ToString(CultureInfo.InvariantCulture);
        CalendarIntervalEntry.Text = Math.Max(1, entry.IntervalDays).ToString(CultureInfo.InvariantCulture);
        CalendarIntervalPanel.IsVisible = entry.Recurrence == CalendarRecurrence.EveryNDays;

        // The stored color is matched case-insensitively; a color not in the palette falls back to
        // the first entry.
        var colorIndex = Array.FindIndex(CalendarColors, color => color.Item2.Equals(entry.ColorHex, StringComparison.OrdinalIgnoreCase));
        if (colorIndex < 0)
        {
            colorIndex = 0;
        }

        CalendarColorPicker.SelectedIndex = colorIndex;
        CalendarColorPreview.BackgroundColor = Color.FromArgb(CalendarColors[colorIndex].Item2);
        CalendarEntryEditorStatus.IsVisible = false;
        CalendarEntryEditorPanel.IsVisible = true;
        RenderCalendarPalette();
        await SetCalendarGroupAsync(entry.GroupId);
    }

    private async void OnCalendarTaskTapped(object sender, TappedEventArgs e)
    {
        // Only task occurrences are handled. Completion is toggled for this occurrence's date, not
        // for the entry as a whole.
        if (_calendarTaskConfirmationOpen || e.Parameter is not CalendarEntryOccurrence { IsTask: true } occurrence)
        {
            return;
        }

        _calendarTaskConfirmationOpen = true;
        try
        {
            var completed = !occurrence.IsCompleted;
            if (!await AppDialogs.AlertAsync(
                    this,
                    completed ? L.Get("S0329") : L.Get("S0213"),
                    completed ? L.F("S0999", occurrence.Title) : L.F("S1452", occurrence.Title),
                    completed ? L.Get("S0327") : L.Get("S0212"),
                    L.Get("S0994")))
            {
                return;
            }

            await _calendarService.SetCompletedAsync(occurrence.Entry.Id, occurrence.Date, completed);
            // The occurrence is updated locally instead of reloading the day; only groups mode
            // refreshes its view.
            occurrence.IsCompleted = completed;
            if (_calendarGroupsMode)
            {
                await RefreshCalendarGroupViewAsync();
            }
        }
        catch (Exception ex)
        {
            await ErrorLogService.LogAsync(ex, "calendar.task-completion", null, true);
            await AppDialogs.AlertAsync(this, L.Get("S0458"), L.Get("S0810"), L.Get("S0463"));
        }
        finally
        {
            _calendarTaskConfirmationOpen = false;
        }
    }

    /// <summary>
    /// The right panel stays visible while a message detail is shown. The detail column is
    /// collapsed, and the window resized, only when no message is selected and the caller asks for
    /// it.
    /// </summary>
    private void CloseCalendarDetail(bool resizeWindow = true)
    {
        _isCalendarDetailVisible = false;
        CalendarDayDetailPanel.IsVisible = false;
        RightDetailPanel.IsVisible = DesktopMessageDetail.IsVisible;
        if (resizeWindow && _selectedMessage == null)
        {
            DetailColumn.Width = new GridLength(0);
            ResizeDesktopWindow(false);
        }
    }

    /// <summary>
    /// Walks the visual tree recursively. Buttons and views with a tap recognizer get hover
    /// feedback, and the walk goes into every view either way.
    /// </summary>
    private static void EnableClickableFeedback(IVisualTreeElement root)
    {
        foreach (var child in root.GetVisualChildren())
        {
            if (child is not View view)
            {
                continue;
            }

            if (view is Button || view.GestureRecognizers.Any(gesture => gesture is TapGestureRecognizer))
            {
                ClickableHover.SetIsEnabled(view, true);
            }

            EnableClickableFeedback(view);
        }
    }

    private void OnAccountsButtonTapped(object sender, TappedEventArgs e)
    {
        EnterMailSettings("mail-accounts");
        CloseMessageDetail(true);
        // Setting the items source to null first makes the list rebuild even when the same
        // accounts collection is assigned again.
        BindableLayout.SetItemsSource(AccountsList, null);
        BindableLayout.SetItemsSource(AccountsList, _connectedAccounts);
        AccountsPanel.IsVisible = true;
        ShowAccountsOverview();
    }

    private void OnAccountsBackTapped(object sender, TappedEventArgs e)
    {
        HandleSettingsBack();
    }

    private async void OnFolderMenuTapped(object sender, TappedEventArgs e)
    {
        DiagnosticTrail.Record(DiagnosticAction.FolderMenuOpened);
        CloseMessageDetail(true);
        // Leaving the home mail scope restores the selected folder's title before the scope is
        // cleared.
        if (_homeMailScope != null)
        {
            CurrentFolderTitleLabel.Text = MailFolderIds.GetDisplayName(_selectedFolderId);
        }

        _homeMailScope = null;
        ApplyMailAccountVisibility();
        RenderFolderAccounts();
        FolderMenuPanel.IsVisible = true;
        await UpdateFolderCountsAsync();
        await RefreshServerFolderMenuAsync();
    }

    private void OnFolderMenuBackTapped(object sender, TappedEventArgs e)
    {
        FolderMenuPanel.IsVisible = false;
    }

    private async void OnFolderSelected(object sender, TappedEventArgs e)
    {
        if (e.Parameter is not string folderId)
        {
            return;
        }

        // An open search is closed first so its state does not carry into the new folder.
        if (SearchHeader.IsVisible)
        {
            OnSearchBackTapped(null, new TappedEventArgs(null));
        }

        CloseMessageDetail(true);
        // Choosing a server folder clears any local folder selection, keeping the two mutually
        // exclusive.
        _selectedLocalFolderId = null;
        _selectedFolderId = folderId;
        CurrentFolderTitleLabel.Text = MailFolderIds.GetDisplayName(folderId);
        SearchEntry.Text = string.Empty;
        if (BindingContext is InboxViewModel viewModel)
        {
            viewModel.SetFolder(folderId);
        }

        UpdateFolderSelection();
        FolderMenuPanel.IsVisible = false;
        if (MorePanel.IsVisible)
        {
            await OpenMailTabAsync(false);
        }

        // Cached messages are shown first; the folder is then synchronized with the server without
        // waiting for it here.
        await ReloadSelectedFolderFromCacheAsync();
        SynchronizeSelectedFolderAsync(folderId);
    }

    private void UpdateFolderSelection()
    {
        // The banner is hidden at once and its state refreshed afterwards. Only the three fixed
        // rows compare against the literal folder ids.
        MarkAllReadBanner.IsVisible = false;
        RefreshMarkAllReadBannerAsync();
        SetFolderColors(InboxFolderRow, _selectedFolderId == "inbox");
        SetFolderColors(SentFolderRow, _selectedFolderId == "sent");
        SetFolderColors(SpamFolderRow, _selectedFolderId == "spam");
        RefreshLocalFolderColors();
    }

    private async void OnLocalFolderSelected(object sender, TappedEventArgs e)
    {
        if (e.Parameter is not LocalMailFolder folder)
        {
            return;
        }

        if (SearchHeader.IsVisible)
        {
            OnSearchBackTapped(null, new TappedEventArgs(null));
        }

        CloseMessageDetail(true);
        _selectedLocalFolderId = folder.Id;
        // Local folders go into the shared selected-folder id with a "local:" prefix, which keeps
        // them apart from server folder ids.
        _selectedFolderId = $"local:{folder.Id}";
        CurrentFolderTitleLabel.Text = folder.Name;
        SearchEntry.Text = string.Empty;
        UpdateFolderSelection();
        FolderMenuPanel.IsVisible = false;
        if (MorePanel.IsVisible)
        {
            await OpenMailTabAsync(false);
        }

        await RefreshSelectedLocalFolderAsync();
    }

    /// <summary>
    /// Reloads the local folder through the shared mail window loader, passing false.
    /// </summary>
    private Task RefreshSelectedLocalFolderAsync()
    {
        return LoadMailWindowAsync(false);
    }
}
