/*
 * Builds the assistant's tab and its place in the page layout. `InitializeAssistant` adds an
 * assistant item to each of the three navigation grids and subscribes the chat view's events. It
 * also resets assistant state when the cloud account changes. Opening the tab hides the other
 * panels, loads the account, connections and history, then calls `LayoutAssistant`, which sizes
 * the list, detail and mail columns for desktop full-screen, tablet, or plain desktop/phone.
 * `LeaveAssistant` and the account-change handler both increment `_assistantGeneration` and cancel
 * the current token, so a running send drops its result.
 */
using Microsoft.Maui.Graphics;
using System.Linq;
using VelriLia.Behaviors;
using VelriLia.Services;
using VelriLia.Views;

namespace VelriLia;

public partial class MainPage
{
	void InitializeAssistant()
	{
		// Each grid gets an extra star column. Its accent `BoxView`s are widened to span 5
		// columns, and the new item goes in column 4, row 1.
		foreach (var navigation in new[] { MailNavigationGrid, CalendarNavigationGrid, SettingsNavigationGrid })
		{
			navigation.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
			foreach (var accent in navigation.Children.OfType<BoxView>())
				Grid.SetColumnSpan(accent, 5);
			var icon = new ThinIconView { Icon = ThinIcon.Assistant, WidthRequest = 20, HeightRequest = 20, HorizontalOptions = LayoutOptions.Center };
			icon.SetAppThemeColor(ThinIconView.IconColorProperty, Color.FromArgb("#0B2854"), Colors.White);
			var label = DocumentUi.Text(L.Get("S0135"), 10);
			label.HorizontalOptions = LayoutOptions.Center;
			var item = new VerticalStackLayout { Spacing = 1 };
			item.Add(icon);
			item.Add(label);
			var tap = new TapGestureRecognizer();
			tap.Tapped += OnAssistantTabTapped;
			item.GestureRecognizers.Add(tap);
			ClickableHover.SetIsEnabled(item, true);
			navigation.Add(item, 4, 1);
			DocumentUi.NormalizeNavigation(navigation, navigation == MailNavigationGrid ? "mail" : navigation == CalendarNavigationGrid ? "calendar" : "settings");
		}
		// The event does not await the returned task; re-entry is blocked inside
		// `SendAssistantAsync`.
		AssistantChat.SendRequested += message => SendAssistantAsync(message);
		AssistantChat.ClearHistoryRequested += ClearAssistantHistoryAsync;
		AssistantChat.SettingsRequested += async () =>
		{
			// The connection picker is ignored while a send is preparing or running, or while a
			// modal page is open, so the selection cannot change under an active request.
			if (_assistantPreparing || _assistantCancellation is not null || Navigation.ModalStack.Any())
				return;
			if (!CloudAccountService.Current.IsSignedIn)
			{
				AssistantChat.LoginPrompt();
				return;
			}
			var owner = CloudAccountService.Current.Email;
			try
			{
				await AssistantConnections.MigrateAsync(owner);
				var items = AssistantConnections.List(owner);
				// Labels are numbered, e.g. "1. Work", "2. Work", so duplicate names stay distinct
				// for `IndexOf`. Dismissing the sheet gives -1 and changes nothing.
				var labels = items.Select((c, i) => $"{i + 1}. {c.Name}").ToArray();
				var selected = await this.ActionSheetAsync(L.Get("S0848"), L.Get("S0994"), null, labels);
				var index = System.Array.IndexOf(labels, selected);
				// The account is re-checked because it could change while the action sheet was
				// open.
				if (index >= 0 && CloudAccountService.Current.IsSignedIn && CloudAccountService.Current.Email == owner)
				{
					AssistantConnections.Select(owner, items[index].Id);
					AssistantChat.RefreshProvider(owner);
				}
			}
			catch { await this.AlertAsync(L.Get("S0847"), L.Get("S0800"), L.Get("S0463")); }
		};
		// Cancelling makes `SendAssistantCoreAsync` catch `OperationCanceledException` and show a
		// cancelled status.
		AssistantChat.CancelRequested += () => _assistantCancellation?.Cancel();
		AssistantChat.SignInRequested += () => OnCloudAccountClicked(this, EventArgs.Empty);
		AssistantChat.NavigateRequested += section =>
		{
			if (section == "mail") OnMailTabTapped(this, new TappedEventArgs(null));
			else if (section == "calendar") OnCalendarTabTapped(this, new TappedEventArgs(null));
			else if (section == "documents") OnDocumentsTabTapped(this, new TappedEventArgs(null));
			else if (section == "settings") OnMoreTabTapped(this, new TappedEventArgs(null));
		};
		// Handling is posted to the main thread because it updates views.
		CloudAccountService.Current.Changed += () => MainThread.BeginInvokeOnMainThread(() =>
		{
			AssistantChat.RefreshProvider(CloudAccountService.Current.Email);
			// A reset happens only when a conversation owner exists and the user signed out or
			// switched account. The generation increment plus cancel makes an in-flight request
			// discard its plan.
			if (_assistantOwner.Length > 0 && (!CloudAccountService.Current.IsSignedIn || CloudAccountService.Current.Email != _assistantOwner))
			{
				_assistantGeneration++;
				_assistantCancellation?.Cancel();
				AssistantChat.Clear();
				_assistantOwner = "";
				_assistantHistoryOwner = "";
				_assistantHistoryCards.Clear();
				if (_isAssistantOpen)
				{
					CloseMessageDetail(true);
					ClearAssistantResults();
					if (!CloudAccountService.Current.IsSignedIn) AssistantChat.LoginPrompt();
				}
			}
		});
	}

	/// <summary>
	/// `async void` handler: the panel is switched synchronously first. Initialization errors
	/// become a chat message, and layout and window resizing still run afterwards.
	/// </summary>
	async void OnAssistantTabTapped(object sender, TappedEventArgs e)
	{
		VelriLia.Services.DiagnosticTrail.Record(VelriLia.Services.DiagnosticAction.OpenAssistant);
		HomeDashboard.IsVisible = false;
		LeaveDocuments();
		CloseMessageDetail(true);
		CloseCalendarDetail(true);
		_isAssistantOpen = true;
		_isCalendarOpen = _isMoreOpen = false;
		MailPanel.IsVisible = CalendarPanel.IsVisible = MorePanel.IsVisible = false;
		CalendarEntryEditorPanel.IsVisible = CalendarMonthPickerPanel.IsVisible = SettingsSelectOverlay.IsVisible = false;
		AssistantChat.IsVisible = true;
		try
		{
			await CloudAccountService.Current.InitializeAsync();
			await AssistantConnections.MigrateAsync(CloudAccountService.Current.Email);
			AssistantChat.RefreshProvider(CloudAccountService.Current.Email);
			if (!CloudAccountService.Current.IsSignedIn) AssistantChat.LoginPrompt();
			else await LoadAssistantHistoryAsync();
		}
		catch { AssistantChat.Message(L.Get("S0802"), false); }
		LayoutAssistant();
		// The window size depends on whether results are currently shown.
		ResizeDesktopWindow(_assistantResults is not null);
	}

	void LayoutAssistant()
	{
		if (!_isAssistantOpen) return;
		var desktop = DeviceInfo.Current.Idiom == DeviceIdiom.Desktop;
		var tablet = UsesAssistantTabletLayout();
		// Desktop full-screen document: chat and results are hidden and `AssistantMailColumn`
		// takes the whole width.
		if (desktop && _documentFullScreen)
		{
			AssistantChat.IsVisible = AssistantResultsHost.IsVisible = false;
			DetailColumn.Width = ListColumn.Width = new GridLength(0);
			AssistantMailColumn.Width = GridLength.Star;
			Grid.SetColumn(RightDetailPanel, 2);
			return;
		}
		AssistantChat.IsVisible = true;
		// Tablet: the chat spans two columns beneath the results host (ZIndex 9 vs 10). With
		// results, the list column is fixed, the detail column takes the rest, and the host leaves
		// 54 units at the bottom uncovered.
		if (tablet)
		{
			var hasResults = _assistantResults is not null;
			var listWidth = DesktopListWidth();
			Grid.SetColumnSpan(AssistantChat, 2);
			AssistantChat.ZIndex = 9;
			AssistantResultsHost.ZIndex = 10;
			AssistantResultsHost.Margin = hasResults ? new Thickness(0, 0, 0, 54) : new Thickness(0);
			AssistantChat.ConfigureTabletLayout(true, listWidth, hasResults);
			ListColumn.Width = hasResults ? new GridLength(listWidth) : GridLength.Star;
			DetailColumn.Width = hasResults ? GridLength.Star : new GridLength(0);
			AssistantMailColumn.Width = new GridLength(0);
			AssistantResultsHost.IsVisible = hasResults;
			Grid.SetColumn(RightDetailPanel, 2);
			return;
		}
		Grid.SetColumnSpan(AssistantChat, 1);
		AssistantResultsHost.Margin = new Thickness(0);
		AssistantChat.ConfigureTabletLayout(false, 0, false);
		ListColumn.Width = desktop ? new GridLength(DesktopListWidth()) : GridLength.Star;
		AssistantResultsHost.IsVisible = desktop && _assistantResults is not null;
		var hasDetail = desktop && (DesktopMessageDetail.IsVisible || DocumentViewerHost.IsVisible);
		// With desktop results and an open detail, for example Width 1400 and list width 400,
		// (1400-400)*.45 = 450. That is capped by `MobilePaneWidth` and floored at 240. With
		// results but no detail the column is star; otherwise it is 0.
		DetailColumn.Width = !desktop || _assistantResults is null ? new GridLength(0) :
			hasDetail ? new GridLength(Math.Max(240, Math.Min(MobilePaneWidth, (Width - DesktopListWidth()) * .45))) : GridLength.Star;
		AssistantMailColumn.Width = hasDetail ? GridLength.Star : new GridLength(0);
		Grid.SetColumn(RightDetailPanel, 2);
	}

	bool UsesAssistantTabletLayout() => DisplayFormatSettings.IsTablet;

	/// <summary>
	/// The auxiliary pane is 450 wide when open and 0 when closed.
	/// </summary>
	void SetAssistantThirdPane(bool open) => WindowsWindowState.SetAuxiliaryPaneWidth(open ? 450 : 0);

	/// <summary>
	/// Help and home are hidden even if the assistant is not open. The remaining teardown runs only
	/// when it is open, and `RightDetailPanel` moves back to column 1.
	/// </summary>
	void LeaveAssistant()
	{
		HelpContent.IsVisible = false;
		HomeDashboard.IsVisible = false;
		if (!_isAssistantOpen) return;
		_assistantGeneration++;
		_assistantCancellation?.Cancel();
		_isAssistantOpen = false;
		SetAssistantThirdPane(false);
		AssistantChat.IsVisible = AssistantResultsHost.IsVisible = false;
		AssistantMailColumn.Width = new GridLength(0);
		Grid.SetColumn(RightDetailPanel, 1);
	}

	void ClearAssistantResults()
	{
		_assistantCalendarItems = null;
		_assistantMailItems = null;
		// When signed out, an existing results page keeps showing a text in place of stale
		// results.
		if (!CloudAccountService.Current.IsSignedIn && _assistantResultsPage is not null)
			_assistantResultsPage.Content = DocumentUi.Text(L.Get("S0234"), 18, true);
		_assistantResults = null;
		AssistantResultsHost.Content = null;
		AssistantResultsHost.IsVisible = false;
		// Relayout only while the assistant is visible, since `LayoutAssistant` returns early
		// otherwise.
		if (_isAssistantOpen)
		{
			LayoutAssistant();
			ResizeDesktopWindow(false);
		}
	}

	/// <summary>
	/// Pops the results page if it is on top of the navigation stack, then tears down the assistant
	/// and opens the calendar month view.
	/// </summary>
	async Task LeaveAssistantForCalendarAsync()
	{
		if (_assistantResultsPage is not null && Navigation.NavigationStack.LastOrDefault() == _assistantResultsPage)
			await Navigation.PopAsync();
		LeaveAssistant();
		ClearAssistantResults();
		CloseMessageDetail(true);
		CalendarPanel.IsVisible = true;
		AssistantChat.IsVisible = false;
		_isCalendarOpen = true;
		await BuildCalendarMonthAsync();
	}
}
