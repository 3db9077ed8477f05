/*
 * Shows the account's access history in a modal page: a switch that turns recording on or off, a
 * Devices tab listing sessions that can be revoked, and an Events tab listing recorded activity
 * grouped by day, session and action. Each button and the switch route their work through
 * RunAsync, which runs one action at a time, disables the page body, shows a spinner and turns any
 * exception into a status message. LoadAsync runs on each appearance and after a revoke. It reads
 * the policy, fetches the first events page and then the sessions, and renders events again once
 * the current session is known. Events collect in _entries across pages and are redrawn from
 * scratch each time.
 */
using VelriLia.Services;

namespace VelriLia.Views;

public sealed class AccessHistoryPage : ContentPage
{
	private readonly Switch _enabled = new() { WidthRequest = 44, MinimumWidthRequest = 0, HorizontalOptions = LayoutOptions.End };
	private readonly VerticalStackLayout _events = new() { Spacing = 8 };
	private readonly VerticalStackLayout _sessions = new() { Spacing = 8 };
	private readonly Label _status = DocumentUi.Text("");
	private readonly Button _more;
	private readonly VerticalStackLayout _body;
	private readonly VerticalStackLayout _activity = new() { Spacing = 8 };
	private readonly List<SegmentButton> _tabs = new();
	/// <summary>
	/// Events loaded so far across pages and refreshes, kept unique by Id; RenderEvents rebuilds
	/// the whole list from it.
	/// </summary>
	private readonly List<AccessHistory.Entry> _entries = new();
	/// <summary>
	/// Id of the session the server marks Current; null until sessions load, so events rendered
	/// before then get no "current" label.
	/// </summary>
	private string? _currentSession;
	private readonly ActivityIndicator _loading = new() { HeightRequest = 20, IsVisible = false, Color = ThemeService.Accent };
	private readonly Label _summary = DocumentUi.Text("");
	private readonly View _clear;
	/// <summary>
	/// Set while RunAsync runs an action; any action started meanwhile is dropped, not queued.
	/// </summary>
	private bool _busy;
	/// <summary>
	/// Set while code itself changes the switch, so the Toggled handler does not save that change
	/// back.
	/// </summary>
	private bool _updating;
	/// <summary>
	/// Cursor from the last events page; the More button passes it as "before" to fetch older
	/// events.
	/// </summary>
	private long? _next;

	public AccessHistoryPage()
	{
		Shell.SetNavBarIsVisible(this, false);
		DocumentUi.Surface(this);
		var header = new Grid { Padding = DocumentUi.PageHeaderPadding, ColumnSpacing = 6, ColumnDefinitions = { new (40), new (GridLength.Star) } };
		header.Add(DocumentUi.IconButton(ThinIcon.Back, L.Get("S0664"), async () => await Navigation.PopModalAsync()));
		header.Add(DocumentUi.PageTitle(L.Get("AccessTitle")), 1, 0);
		_body = new VerticalStackLayout { Padding = new Thickness(18, 8, 18, 24), Spacing = 10 };
		_enabled.SetAppThemeColor(Switch.OnColorProperty, Color.FromArgb("#0075A8"), Color.FromArgb("#00D9F5"));
		var setting = new Grid { ColumnDefinitions = { new(GridLength.Star), new(GridLength.Auto) }, ColumnSpacing = 12 };
		var label = DocumentUi.Text(L.Get("AccessEnabled"), 14);
		label.VerticalOptions = LayoutOptions.Center;
		setting.Add(label);
		setting.Add(_enabled, 1, 0);
		_body.Add(DocumentUi.Card(setting, new Thickness(14, 12)));
		var tabs = new Grid { ColumnDefinitions = { new(GridLength.Star), new(GridLength.Star) } };
		foreach (var item in new[] { L.Get("AccessDevices"), L.Get("AccessEvents") })
		{
			// index is a new local on each pass, so each Clicked handler keeps its own tab number:
			// 0 for Devices, 1 for Events.
			var index = _tabs.Count;
			var tab = new SegmentButton { Text = item };
			tab.Clicked += (_, _) => SelectTab(index);
			_tabs.Add(tab);
			tabs.Add(tab, index, 0);
		}
			_body.Add(DocumentUi.Card(tabs));
			_clear = DocumentUi.IconButton(ThinIcon.Delete, L.Get("AccessClear"), async () => await RunAsync(ClearAsync));
			var controls = new Grid { ColumnDefinitions = { new(GridLength.Star), new(GridLength.Auto), new(GridLength.Auto), new(GridLength.Auto) }, ColumnSpacing = 6 };
			controls.Add(_summary);
			controls.Add(DocumentUi.IconButton(ThinIcon.Refresh, L.Get("AccessRefresh"), async () => await RunAsync(LoadAsync)), 1, 0);
			controls.Add(DocumentUi.IconButton(ThinIcon.Help, L.Get("AccessHow"), async () => await AppDialogs.AlertAsync(this, L.Get("AccessTitle"), L.Get("AccessScope"), L.Get("AccessClose"))), 2, 0);
			controls.Add(_clear, 3, 0);
			_body.Add(controls);
		_body.Add(_loading);
		_body.Add(_sessions);
		_activity.Add(_events);
		_body.Add(_activity);
			_more = DocumentUi.Button(L.Get("AccessMore"), async () => await RunAsync(() => LoadEventsAsync(_next)), false);
		_more.IsVisible = false;
		_activity.Add(_more);
		// Selected before the first load, so the Devices list shows and the Clear button stays
		// hidden.
		SelectTab(0);
		_body.Add(_status);
		var scanner = new ScrollView { Content = _body, Margin = new(0, 0, 6, 0) };
		var root = new Grid { MaximumWidthRequest = 520, HorizontalOptions = LayoutOptions.Start, RowDefinitions = { new(GridLength.Auto), new(GridLength.Star) } };
		root.Add(header);
		root.Add(scanner, 0, 1);
		Content = root;
		_enabled.Toggled += async (_, e) =>
		{
			// Skips changes made by LoadAsync or the rollback below, and toggles while another
			// action runs.
			if (_updating || _busy) return;
			await RunAsync(async () =>
			{
				// The save starts once the switch's own change is over: a rollback set inside that change
				// would be applied after it, past the flag, and raise Toggled again.
				await Task.Yield();
				// On failure the switch is flipped back under _updating so no second save starts,
				// and the exception is rethrown so RunAsync shows the error.
				try { await AccessHistory.SetEnabledAsync(e.Value); }
				catch { _updating = true; _enabled.IsToggled = !e.Value; _updating = false; throw; }
			});
		};
	}

	/// <summary>
	/// Shows the sessions for index 0 or the activity and Clear button for index 1, highlights the
	/// chosen tab and swaps the hint text.
	/// </summary>
	private void SelectTab(int index)
	{
		_sessions.IsVisible = index == 0;
		_activity.IsVisible = index == 1;
		_clear.IsVisible = index == 1;
		for (var i = 0; i < _tabs.Count; i++)
		{
			_tabs[i].BackgroundColor = i == index ? ThemeService.Accent : Colors.Transparent;
			_tabs[i].TextColor = i == index ? ThemeService.OnAccent : ThemeService.Text;
		}
		_summary.Text = L.Get(index == 0 ? "AccessDeviceHint" : "AccessPeriod");
	}

		async Task ClearAsync()
		{
			// Cancelling the confirmation returns before anything is deleted.
			if (!await AppDialogs.AlertAsync(this, L.Get("AccessClear"), L.Get("AccessClearConfirm"), L.Get("AccessClear"), L.Get("S0994"))) return;
			await AccessHistory.ClearAsync();
			// Local entries and the cursor are reset only after the server call returns; if it
			// throws, RunAsync reports it and the shown events stay.
			_entries.Clear();
			RenderEvents();
			_next = null;
			_more.IsVisible = false;
		}

	protected override async void OnAppearing()
	{
		base.OnAppearing();
		await RunAsync(LoadAsync);
	}

	/// <summary>
	/// On success and on failure the finally block releases the busy flag and re-enables the body,
	/// so a failed action never leaves the page locked.
	/// </summary>
	async Task RunAsync(Func<Task> action)
	{
		if (_busy) return;
		_busy = true;
		_body.IsEnabled = false;
		_status.Text = "";
		_loading.IsVisible = _loading.IsRunning = true;
	try
	{
		await action();
		_status.Text = "";
	}
	catch
	{
		// The message depends on sign-in state, telling a signed-out user to sign in rather than
		// that history is unavailable.
		_status.Text = L.Get(CloudAccountService.Current.IsSignedIn ? "AccessUnavailable" : "AccessSignIn");
	}
	finally
	{
			_busy = false;
			_body.IsEnabled = true;
			_loading.IsVisible = _loading.IsRunning = false;
		}
	}

		async Task LoadAsync()
		{
			await CloudAccountService.Current.InitializeAsync();
			var policy = await AccessHistory.GetPolicyAsync();
			// The flag wraps the assignment so the Toggled event it raises is not saved back.
			_updating = true;
			_enabled.IsToggled = policy.Enabled;
			_updating = false;
			if (policy.Enabled) PrivacyPreferences.PermissionGranted();
			// Loads without a cursor; entries already held are kept and only unseen Ids are added.
			await LoadEventsAsync();
			var sessions = await AccessHistory.GetSessionsAsync();
			_sessions.Clear();
			_currentSession = sessions.FirstOrDefault(s => s.Current)?.Id;
			// Renders again now that _currentSession is set, since LoadEventsAsync rendered before
			// the sessions arrived.
			RenderEvents();
			// Current session first, then known devices by latest LastSeen; a null LastSeen sorts
			// after any time.
			foreach (var session in sessions.Where(s => s.Current || s.Device != "Unknown")
				.OrderByDescending(s => s.Current).ThenByDescending(s => s.LastSeen)) _sessions.Add(SessionRow(session));
			// Sessions that are not current and whose device is "Unknown" are grouped under one
			// button that shows or hides their rows.
			var older = sessions.Where(s => !s.Current && s.Device == "Unknown").ToArray();
			if (older.Length > 0)
			{
				var details = new VerticalStackLayout { Spacing = 8, IsVisible = false };
				details.Add(DocumentUi.Text(L.Get("AccessOlderHint")));
				// Rows are numbered from 1, so unknown devices read as "· 1", "· 2" and so on.
				for (var i = 0; i < older.Length; i++) details.Add(SessionRow(older[i], i + 1));
				_sessions.Add(DocumentUi.Button(L.F("AccessOtherSessions", older.Length), () => details.IsVisible = !details.IsVisible, false));
				_sessions.Add(details);
			}
			if (sessions.Length == 0) _sessions.Add(DocumentUi.Text(L.Get("AccessEmpty"), 13));
		}

		/// <summary>
		/// number is above zero only for the older unknown sessions, where it tells the rows apart.
		/// </summary>
		View SessionRow(AccessHistory.Session session, int number = 0)
		{
			var device = session.Device == "Unknown" ? L.Get("AccessUnknown") + (number > 0 ? " · " + number : "") : DeviceName(session.Device);
			var detail = session.Current ? L.Get("AccessCurrent") : session.LastSeen is { } seen ? L.Get("AccessLastSeen") + " " + DateTimeOffset.FromUnixTimeSeconds(seen).ToLocalTime().ToString("g") : L.Get("AccessNoDevice");
			return CompactRow(device, detail, "›", async () =>
			{
				var details = session.Device + "\n" + (session.Ip.Length > 0 ? "IP: " + session.Ip + "\n" : "") + L.Get("AccessExpires") + " " + DateTimeOffset.FromUnixTimeSeconds(session.Expires).ToLocalTime().ToString("g");
				// The current session only gets an info dialog; it cannot be revoked from here.
				if (session.Current) { await AppDialogs.AlertAsync(this, DeviceName(session.Device), details, L.Get("AccessClose")); return; }
				await RunAsync(async () =>
				{
					if (!await AppDialogs.AlertAsync(this, DeviceName(session.Device), details + "\n\n" + L.Get("AccessRevokeConfirm"), L.Get("AccessRevoke"), L.Get("S0994"))) return;
					await AccessHistory.RevokeAsync(session.Id);
					// LoadAsync is called directly, because a nested RunAsync would return at once
					// while this action holds the busy flag.
					await LoadAsync();
				});
			});
		}

	/// <summary>
	/// Keeps the part before the first " / " and renames WinUI: "WinUI / x" becomes "Windows".
	/// </summary>
	static string DeviceName(string device) => device == "Unknown" ? L.Get("AccessUnknown") : device.Split(" / ")[0].Replace("WinUI", "Windows", StringComparison.Ordinal);

	/// <summary>
	/// Builds a tappable row: a full-size button with empty text sits under a text grid, and the
	/// button's description carries both lines for screen readers.
	/// </summary>
	static View CompactRow(string title, string subtitle, string trailing, Func<Task> open)
	{
		var row = new Grid { ColumnDefinitions = { new(GridLength.Star), new(GridLength.Auto) }, ColumnSpacing = 10 };
		var text = new VerticalStackLayout { Spacing = 4, Children = { DocumentUi.Text(title, 14, true), DocumentUi.Text(subtitle) } };
		text.Children.OfType<Label>().ToList().ForEach(l => { l.MaxLines = 2; l.LineBreakMode = LineBreakMode.TailTruncation; });
		row.Add(text);
		row.Add(DocumentUi.Text(trailing), 1, 0);
		var button = DocumentUi.Button(title + ". " + subtitle, open, false);
		button.Text = ""; button.HeightRequest = -1; button.MinimumHeightRequest = 60; SemanticProperties.SetDescription(button, title + ". " + subtitle);
		// The text grid ignores input so taps reach the button beneath it.
		row.InputTransparent = true; row.Padding = new(14, 10);
		return new Grid { Children = { button, row } };
	}

	/// <summary>
	/// With before null it fetches the newest page; otherwise it fetches events older than the
	/// cursor.
	/// </summary>
	async Task LoadEventsAsync(long? before = null)
	{
		var page = await AccessHistory.GetEventsPageAsync(before);
		_next = page.Next;
		_more.IsVisible = page.More;
		// Skips any event whose Id is already held, so pages that overlap or repeat on refresh add
		// nothing twice.
		_entries.AddRange(page.Events.Where(e => !_entries.Any(old => old.Id == e.Id)));
		RenderEvents();
	}

		void RenderEvents()
		{
			_events.Clear();
			foreach (var day in _entries.GroupBy(e => DateTimeOffset.FromUnixTimeSeconds(e.Created).ToLocalTime().Date).OrderByDescending(g => g.Key))
			{
				_events.Add(DocumentUi.Text(day.Key == DateTime.Today ? L.Get("AccessToday") : day.Key.ToString("d MMMM"), bold: false));
				// Events without a SessionId are grouped by device and IP instead, so unlinked
				// activity from one place stays together.
				foreach (var session in day.GroupBy(e => string.IsNullOrEmpty(e.SessionId) ? "legacy:" + e.Device + ":" + e.Ip : "session:" + e.SessionId).OrderByDescending(g => g.Max(e => e.Created)))
				{
					var latest = session.OrderByDescending(e => e.Created).First();
					var title = latest.SessionId == "server-mail-monitor" ? L.Get("AccessMonitor") : DeviceName(latest.Device);
					var subtitle = string.IsNullOrEmpty(latest.SessionId) ? L.Get("AccessUnlinked")
						: latest.SessionId == _currentSession ? L.Get("AccessCurrent")
						: latest.SessionId == "server-mail-monitor" ? L.Get("AccessBackground")
						: L.Get("AccessSessionLabel") + " " + latest.SessionId[..Math.Min(8, latest.SessionId.Length)];
					_events.Add(new VerticalStackLayout { Spacing = 3, Padding = new(2, 8, 2, 4), Children = { DocumentUi.Text(title, 15, true), DocumentUi.Text(subtitle) } });
					// Each "auth." event stands alone; others group by account and outcome, or by
					// action and outcome, so every group shares one Success value.
					foreach (var group in session.GroupBy(e => e.Action.StartsWith("auth.", StringComparison.Ordinal) ? "event:" + e.Id : e.Account.Length > 0 ? "mail:" + e.Account + ":" + e.Success : "action:" + e.Action + ":" + e.Success).OrderByDescending(g => g.Max(e => e.Created)))
						AddActivity(group.OrderByDescending(e => e.Created).ToArray(), title, subtitle);
				}
			}
			if (_entries.Count == 0) _events.Add(DocumentUi.Text(L.Get("AccessEmpty"), 13));
		}

		/// <summary>
		/// Builds the text key from the action, for example "auth.login" becomes
		/// "AccessAction_auth_login".
		/// </summary>
		static string ActionName(string action) => L.Get("AccessAction_" + action.Replace('.', '_'));

		/// <summary>
		/// items must be non-empty and newest first: first is the latest event and last the
		/// earliest.
		/// </summary>
		void AddActivity(AccessHistory.Entry[] items, string device, string sessionLabel)
		{
			var first = items[0];
			var last = items[^1];
			// Counts repeats per action, so three events of one action give a single line ending
			// in " ×3".
			var summaries = items.GroupBy(e => e.Action).Select(g => ActionName(g.Key) + (g.Count() > 1 ? " ×" + g.Count() : "")).ToArray();
			var title = first.Account.Length > 0 ? first.Account : summaries[0];
				var subtitle = (first.Success == 1 ? "✓ " : L.Get("AccessFailure") + " · ") + (first.Account.Length > 0 ? string.Join(" · ", summaries) : device);
				var latest = DateTimeOffset.FromUnixTimeSeconds(first.Created).ToLocalTime();
				var earliest = DateTimeOffset.FromUnixTimeSeconds(last.Created).ToLocalTime();
			// The detail dialog shows a time span only when the earliest and latest times differ,
			// and lists each distinct IP and source once.
			_events.Add(CompactRow(title, subtitle, latest.ToString("HH:mm"), async () => await AppDialogs.AlertAsync(this, title, device + "\n" + sessionLabel + (string.IsNullOrEmpty(first.SessionId) ? "" : "\nID: " + first.SessionId) + "\n" + earliest.ToString("g") + (last.Created == first.Created ? "" : " — " + latest.ToString("t")) + "\n" + L.Get(first.Success == 1 ? "AccessSuccess" : "AccessFailure") + "\n" + string.Join("\n", summaries) + "\n" + string.Join("\n", items.Select(e => e.Ip).Where(ip => ip.Length > 0).Distinct().Select(ip => "IP: " + ip)) + "\n" + string.Join(" · ", items.Select(e => L.Get(e.Source == "server" ? "AccessServer" : "AccessDevice")).Distinct()), L.Get("AccessClose"))));
		}
	}
