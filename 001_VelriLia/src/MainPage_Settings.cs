/*
 * Drives the settings pages of the main page and the responsive layout of its main panels.
 * OpenSettingsSectionAsync sets the section, title and directory selection, resets scrolling,
 * refreshes data for sections that need it, and then shows the detail. Each selector handler goes
 * through ShowSettingsSelect, which rebuilds one shared popup of options, places it next to the
 * tapped anchor and calls back with the chosen index. PrepareStartupSection and then
 * OpenStartupSection show the first visible bottom-navigation section. ApplyTabletLayout runs
 * again whenever a main panel's visibility changes or the page loads, and switches between
 * one-column and two-column arrangements by width.
 */
using Microsoft.Maui.Controls;
using VelriLia.Services;
using VelriLia.ViewModels;
using VelriLia.Views;

namespace VelriLia;

public partial class MainPage
{
	#region Executable settings and directory navigation
	// App settings.

	private async Task OpenSettingsSectionAsync(string id)
	{
		_settingsSection = id;
		SettingsDirectory.Select(id);
		SettingsDirectory.IsVisible = UsesTabletSettingsLayout;
		_settingsBack.IsVisible = !UsesTabletSettingsLayout;
		// Unknown ids fall back to the generic Settings title.
		string page = id switch { "general" => L.Get("S1062"), "mail" => L.Get("S1061"), "mail-accounts" => L.Get("S1177"), "documents" => L.Get("S0042"), "cloud-connections" => L.Get("S1176"), "signature" => L.Get("S1105"), _ => L.Get("Settings") };
		SetSettingsTitle(page);
		// Scroll is reset only when SettingsContent sits directly inside a ScrollView.
		var scroll = SettingsContent.Parent as ScrollView;
		if (scroll is not null) await ResetSettingsScrollAsync(scroll);
		if (id == "general")
		{
			// When _refreshingPerformanceSettings is set, the hardware refresh is bracketed by
			// Begin/EndPerformanceSettingsRefresh and waited on for at most two seconds, while the
			// task itself may keep running. Otherwise it is awaited to completion.
			bool initialLoad = _refreshingPerformanceSettings;
			if (initialLoad) BeginPerformanceSettingsRefresh();
			Task hardware = RefreshHardwareInfoAsync();
			if (initialLoad)
			{
				await Task.WhenAny(hardware, Task.Delay(TimeSpan.FromSeconds(2)));
				EndPerformanceSettingsRefresh();
			}
			else await hardware;
		}
		if (id == "cloud-connections") await _cloudConnections.RefreshAsync();
		// The detail is shown only after the refreshes above finish.
		ShowSettingsDetail();
	}

	/// <summary>
	/// The chosen index is cast straight to PerformanceMode, so label order must match the enum
	/// values. Because ShowSettingsSelect reads icons[i] for each label, Labels can have at most
	/// three entries.
	/// </summary>
	private void OnPerformanceModeTapped(object sender, TappedEventArgs e) =>
		ShowSettingsSelect(PerformanceValueAnchor, PerformanceSettings.Labels, [ThinIcon.Close, ThinIcon.Document, ThinIcon.Check], (int)PerformanceSettings.Mode, index =>
		{
			PerformanceSettings.Mode = (PerformanceMode)index;
			PerformanceValue.Text = PerformanceSettings.Label;
			// Reconfiguration is started without waiting for it.
			_ = PerformanceDiagnostics.ConfigureAsync();
		});


	private void OnErrorReportingTapped(object sender, TappedEventArgs e) =>
		ShowSettingsSelect(ErrorReportingValueAnchor, ErrorReportingSettings.Labels, [ThinIcon.Close, ThinIcon.Document, ThinIcon.Check], (int)ErrorReportingSettings.Mode,
			index => { ErrorReportingSettings.Mode = (ErrorReportingMode)index; ErrorReportingValue.Text = ErrorReportingSettings.Label; ErrorReportPrompt.SettingsChanged(); });

	/// <summary>
	/// Row 0 means close to tray and row 1 anything else; the current setting picks which row is
	/// marked.
	/// </summary>
	private void OnWindowCloseSelectorTapped(object sender, TappedEventArgs e) =>
		ShowSettingsSelect(WindowCloseValueAnchor, [L.Get("S1368"), L.Get("S0331")], [ThinIcon.ChevronDown, ThinIcon.Close], WindowCloseSettings.CloseToTray ? 0 : 1, index =>
		{
			WindowCloseSettings.CloseToTray = index == 0;
			WindowCloseValueLabel.Text = WindowCloseSettings.Label;
		});

	private void OnNotificationSoundSelectorTapped(object sender, TappedEventArgs e)
	{
		// Taps are ignored until notification settings have loaded and while they are being
		// refreshed.
		if (!_notificationSettingsReady || _refreshingNotificationSettings) return;
		// Sounds appear in enum declaration order, and the current sound's int value marks the
		// selected row. Only three icons are supplied, so the enum must have at most three sounds.
		var sounds = Enum.GetValues<NotificationSound>();
		ShowSettingsSelect(NotificationSoundAnchor, sounds.Select(NotificationSounds.Name).ToArray(),
			[ThinIcon.Owl, ThinIcon.Bell, ThinIcon.Beep], (int)MailNotificationSettings.Load().Sound, index =>
			{
				// Settings are loaded again when the option is chosen, so only Sound is changed on
				// top of whatever is saved at that moment.
				MailNotificationSettings settings = MailNotificationSettings.Load();
				settings.Sound = sounds[index];
				settings.Save();
				NotificationSoundValue.Text = NotificationSounds.Name(settings.Sound);
			});
	}

	private void OnDismissSettingsSelect(object sender, TappedEventArgs e) => SettingsSelectOverlay.IsVisible = false;

	/// <summary>
	/// Scrolling closes the popup because its position was worked out from the scroll offsets at
	/// the time it opened.
	/// </summary>
	private void OnSettingsScrolled(object sender, ScrolledEventArgs e) => SettingsSelectOverlay.IsVisible = false;

	private void OnNotificationSelectorTapped(object sender, TappedEventArgs e)
	{
		if (!_notificationSettingsReady || _refreshingNotificationSettings) return;
		// The options come from the picker's items, and the current mode's int value marks the
		// selected row, so the item order must follow the mode values.
		ShowSettingsSelect(NotificationSelectorAnchor, NotificationModePicker.Items.ToArray(), [ThinIcon.Close, ThinIcon.Mail, ThinIcon.RuleFolder, ThinIcon.User],
			(int)MailNotificationSettings.Load().Mode, ApplyNotificationMode);
	}

	private async void OnMailAntivirusSelectorTapped(object sender, TappedEventArgs e)
	{
		// Initialization is awaited first, so IsSignedIn is current when an option is chosen.
		await CloudAccountService.Current.InitializeAsync();
		ShowSettingsSelect(MailAntivirusValueAnchor, MailAntivirusSettings.Labels,
			[ThinIcon.Close, ThinIcon.Shield, ThinIcon.ShieldBug], (int)MailAntivirusSettings.Mode, index =>
			{
				// Every mode except the first needs a signed-in account; otherwise an alert is
				// shown and the mode stays unchanged.
				if (index != 0 && !CloudAccountService.Current.IsSignedIn)
				{
					_ = AppDialogs.AlertAsync(this, L.Get("AntivirusTitle"), L.Get("AntivirusSignIn"), L.Get("S0463"));
					return;
				}
				MailAntivirusSettings.Mode = (MailAntivirusMode)index;
				MailAntivirusValue.Text = MailAntivirusSettings.Label;
			});
	}

	/// <summary>
	/// Labels and icons are read in pairs, so icons needs at least as many entries as labels. An
	/// out-of-range selected index marks no row. Each option hides the overlay before calling apply
	/// with its own index.
	/// </summary>
	private void ShowSettingsSelect(View anchor, string[] labels, ThinIcon[] icons, int selected, Action<int> apply, Action<int>? delete = null, double? paneWidthOverride = null)
	{
		SettingsSelectOptions.Children.Clear();
		for (int i = 0; i < labels.Length; i++)
		{
			// The index is copied on each pass, so each closure keeps its own value.
			int choice = i;
			bool value = i == selected;
			Border item = SettingsSelectOption.Create(labels[i], icons[i], value, () => { SettingsSelectOverlay.IsVisible = false; apply(choice); });
			// With a delete callback, every row except the first gets a remove button, so the
			// first option can never be deleted.
			if (delete is not null && i > 0)
			{
				Grid row = new() { ColumnDefinitions = [new(GridLength.Star), new(new GridLength(36))] };
				row.Add(item);
				Border remove = new() { Padding = new Thickness(8), StrokeThickness = 0, BackgroundColor = Colors.Transparent, Content = new ThinIconView { Icon = ThinIcon.Delete, IconColor = Color.FromArgb("#FF9696") } };
				SemanticProperties.SetDescription(remove, L.Get("S1572"));
				remove.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => { SettingsSelectOverlay.IsVisible = false; delete(choice); }) });
				row.Add(remove, 1);
				SettingsSelectOptions.Children.Add(row);
			}
			else SettingsSelectOptions.Children.Add(item);
		}
		// This walks from the anchor up to PageRoot, adding each element's offset within its
		// parent and subtracting scroll offsets, which gives the anchor's position in PageRoot
		// coordinates.
		double x = 0, y = 0;
		for (Element? parent = anchor; parent is not null && parent != PageRoot;)
		{
			if (parent is VisualElement element) { x += element.X; y += element.Y; }
			parent = parent.Parent;
			if (parent is ScrollView scroll) { x -= scroll.ScrollX; y -= scroll.ScrollY; }
		}
		double paneWidth = paneWidthOverride ?? (CalendarEntryEditorPanel.IsVisible ? CalendarEntryEditorPanel.Width : MorePanel.Width);
		// For example, a 400-wide MorePanel gives min(284, 372) = 284; when the calendar editor is
		// open, the popup matches the anchor's width instead.
		double width = Math.Min(CalendarEntryEditorPanel.IsVisible ? anchor.Width : 284, Math.Max(1, paneWidth - 28));
		// Each option takes 44 units plus 10 in total, so three options need 142, capped at the
		// page height minus 16.
		double height = Math.Min(labels.Length * 44 + 10, Math.Max(1, PageRoot.Height - 16));
		// The popup's right edge lines up with the anchor's right edge, clamped to stay 8 units
		// inside the pane.
		double left = Math.Clamp(x + anchor.Width - width, 8, Math.Max(8, paneWidth - width - 8));
		double top = y + anchor.Height + 4;
		// If the popup would run past the bottom margin, it flips above the anchor and is then
		// clamped 8 units from the top and bottom.
		if (top + height > PageRoot.Height - 8) top = y - height - 4;
		top = Math.Clamp(top, 8, Math.Max(8, PageRoot.Height - height - 8));
		AbsoluteLayout.SetLayoutBounds(SettingsSelectPopup, new Rect(left, top, width, height));
		SettingsSelectOverlay.IsVisible = true;
	}


	private void PrepareStartupSection()
	{
		// Exactly one panel is visible before any tab handler runs.
		_startupSection = BottomNavigationSettings.FirstVisibleSection();
		MailPanel.IsVisible = _startupSection == "mail";
		HomeDashboard.IsVisible = _startupSection == "home";
		MorePanel.IsVisible = _startupSection == "settings";
		CalendarPanel.IsVisible = _startupSection == "calendar";
		DocumentLibrary.IsVisible = _startupSection == "documents";
		AssistantChat.IsVisible = _startupSection == "assistant";
		HelpContent.IsVisible = _startupSection == "help";
	}

	private void OpenStartupSection()
	{
		TappedEventArgs args = new(null);
		// "mail" has no case here because PrepareStartupSection already made MailPanel visible;
		// unknown values do nothing.
		switch (_startupSection)
		{
			case "home": ShowHome(); break;
			case "settings": OnMoreTabTapped(this, args); break;
			case "calendar": OnCalendarTabTapped(this, args); break;
			case "documents": OnDocumentsTabTapped(this, args); break;
			case "assistant": OnAssistantTabTapped(this, args); break;
			case "help": ShowHelp(); break;
		}
	}

	private void InitializeTabletLayout()
	{
		// A visibility change on any of these four panels triggers a fresh layout pass.
		foreach (View panel in new View[] { MailPanel, CalendarPanel, MorePanel, HomeDashboard })
			panel.PropertyChanged += (_, change) =>
			{
				if (change.PropertyName == VisualElement.IsVisibleProperty.PropertyName) ApplyTabletLayout();
			};
		Loaded += (_, _) => ApplyTabletLayout();
	}

	private void ApplyTabletLayout()
	{
		// Layout is skipped before the page has a width, while the calendar body layout is
		// missing, or while the assistant is open.
		if (Width <= 0 || CalendarBodyLayout is null || _isAssistantOpen) return;
		bool tablet = DisplayFormatSettings.IsTablet;
		if (!tablet)
		{
			ApplySettingsTabletLayout(false);
			LimitPanel(MorePanel, false, 760); LimitPanel(HomeDashboard, false, 1000);
			LimitPanel(MailPanel, false, TabletPaneWidth); LimitPanel(CalendarPanel, false, 760);
			return;
		}
		ApplySettingsTabletLayout(true);
		// Mail uses two columns only when a message is selected and its desktop detail is showing.
		bool desktopDetail = MailPanel.IsVisible && DesktopMessageDetail.IsVisible && _selectedMessage != null;
		if (desktopDetail)
		{
			// For example, at Width 1000, if that is at least WideLayoutBreakpoint, the list gets
			// clamp(340, 340, 420) = 340. Below the breakpoint the list collapses and the detail
			// fills the width.
			ListColumn.Width = Width >= WideLayoutBreakpoint
				? new GridLength(Math.Clamp(Width * 0.34, 340, 420))
				: new GridLength(0);
			DetailColumn.Width = GridLength.Star;
		}
		else if (_activeDocumentViewer == null)
		{
			ListColumn.Width = GridLength.Star; DetailColumn.Width = new GridLength(0);
		}
		LimitPanel(MorePanel, false, 760); LimitPanel(HomeDashboard, false, 1000);
		LimitPanel(MailPanel, tablet && !desktopDetail, TabletPaneWidth);
		foreach (View child in CalendarEntryEditorPanel.Children.OfType<View>()) LimitPanel(child, tablet, 640);
		foreach (View child in CalendarMonthPickerPanel.Children.OfType<View>()) LimitPanel(child, tablet, 640);
		// At 840 units or wider, the calendar gets a side detail pane; at Width 1000 the entry
		// pane is clamp(420, 400, 540) = 420.
		bool desktopCalendarDetail = Width >= 840;
		LimitPanel(CalendarPanel, tablet && !desktopCalendarDetail, 760);
		if (desktopCalendarDetail)
		{
			double entryPaneWidth = Math.Clamp(Width * 0.42, 400, 540);
			// The detail host moves into CalendarPanel itself so it can span both rows in the
			// right column.
			MoveCalendarDetailHost(CalendarPanel);
			CalendarPanel.ColumnDefinitions.Clear();
			CalendarPanel.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(entryPaneWidth)));
			CalendarPanel.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
			Grid.SetRow(CalendarHeader, 0); Grid.SetColumn(CalendarHeader, 0);
			Grid.SetRow(CalendarBodyScroll, 1); Grid.SetColumn(CalendarBodyScroll, 0);
			Grid.SetRow(CalendarInlineDetailHost, 0); Grid.SetColumn(CalendarInlineDetailHost, 1);
			Grid.SetRowSpan(CalendarInlineDetailHost, 2);
			Grid.SetColumnSpan(CalendarNavigationGrid, 2);
			CalendarHeader.HorizontalOptions = LayoutOptions.Fill; CalendarHeader.WidthRequest = -1;
			// The detail opens straight away so the right column is not left empty.
			if (CalendarPanel.IsVisible && !_isCalendarDetailVisible) OpenCalendarDetail();
		}
		else
		{
			// In the narrow layout the host goes back into CalendarBodyLayout row 1, and any
			// second body column is removed.
			MoveCalendarDetailHost(CalendarBodyLayout);
			CalendarPanel.ColumnDefinitions.Clear();
			CalendarPanel.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
			Grid.SetRow(CalendarHeader, 0); Grid.SetColumn(CalendarHeader, 0);
			Grid.SetRow(CalendarBodyScroll, 1); Grid.SetColumn(CalendarBodyScroll, 0);
			Grid.SetRow(CalendarInlineDetailHost, 1); Grid.SetColumn(CalendarInlineDetailHost, 0);
			Grid.SetRowSpan(CalendarInlineDetailHost, 1);
			Grid.SetColumnSpan(CalendarNavigationGrid, 1);
			Grid.SetRow(CalendarInlineDetailHost, 1); Grid.SetColumn(CalendarInlineDetailHost, 0);
			if (CalendarBodyLayout.ColumnDefinitions.Count > 1) CalendarBodyLayout.ColumnDefinitions.RemoveAt(1);
			CalendarBodyLayout.ColumnDefinitions[0].Width = GridLength.Star;
			CalendarBodyLayout.ColumnSpacing = 0;
			CalendarHeader.HorizontalOptions = LayoutOptions.Fill; CalendarHeader.WidthRequest = -1;
		}
	}

	private void MoveCalendarDetailHost(Grid target)
	{
		// Nothing happens when the host is already in target; otherwise it is detached first,
		// because a view can have only one parent.
		if (CalendarInlineDetailHost.Parent == target) return;
		if (CalendarInlineDetailHost.Parent is Layout current) current.Remove(CalendarInlineDetailHost);
		target.Add(CalendarInlineDetailHost);
	}

	private void LimitPanel(View panel, bool limit, double maximum)
	{
		// When limited, the panel is capped at maximum, centred, and sized to min(page width,
		// maximum). When not limited, it fills the space with no cap, and -1 clears the width
		// request.
		panel.MaximumWidthRequest = limit ? maximum : double.PositiveInfinity;
		panel.HorizontalOptions = limit ? LayoutOptions.Center : LayoutOptions.Fill;
		panel.WidthRequest = limit ? Math.Min(Width, maximum) : -1;
	}

	private async void OnUnreadFilterTapped(object? sender, TappedEventArgs e)
	{
		// _changingUnreadFilter drops taps while an earlier reload is still running, and the
		// finally block clears it even after an error.
		if (_changingUnreadFilter || BindingContext is not InboxViewModel viewModel) return;
		_changingUnreadFilter = true;
		DiagnosticTrail.Record(DiagnosticAction.FilterChanged);
		try
		{
			// Any parameter other than "flagged" or "attachments", including null, toggles the
			// unread filter.
			switch (e.Parameter as string)
			{
				case "flagged": viewModel.OnlyFlagged = !viewModel.OnlyFlagged; break;
				case "attachments": viewModel.OnlyAttachments = !viewModel.OnlyAttachments; break;
				default: viewModel.OnlyUnread = !viewModel.OnlyUnread; break;
			}
			// If the search header is visible, search results are filtered again; otherwise the
			// folder is reloaded from the cache.
			if (SearchHeader.IsVisible) await ApplySearchAsync(false);
			else await ReloadSelectedFolderFromCacheAsync();
		}
		catch (Exception ex) { await ErrorLogService.LogAsync(ex, "mail.unread-filter"); }
		finally { _changingUnreadFilter = false; }
	}

	/// <summary>
	/// RefreshUpdateState is queued on the main thread, so this handler can be raised from any
	/// thread.
	/// </summary>
	private void OnUpdateServiceChanged() => MainThread.BeginInvokeOnMainThread(RefreshUpdateState);
	#endregion
}
