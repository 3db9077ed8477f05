/*
 * Builds a page that links a new calendar account or edits an existing one, on one of two provider
 * cards: either with login and password, or for the first provider through a browser sign-in whose
 * code is typed back in. The constructor builds the cards, instructions, sign-in panel and fields,
 * then calls UpdateProvider to show the chosen provider. Save and SaveOAuth both hand their work
 * to the inherited Run. Each reuses the id of a stored account with the same provider and login,
 * and saves only if discovery finds at least one calendar. After each await it stops quietly once
 * current() turns false.
 */
using VelriLia.Models;
using VelriLia.Services;

namespace VelriLia.Views;

public sealed class CalendarConnectPage : CalendarConnectionPage {
	readonly Models.CalendarAccount? _account;
	int _providerIndex;
	readonly Border[] _providerCards;
	readonly Label _instructions;
	readonly Entry _login;
	readonly Entry _password;
	readonly Entry _label;
	readonly VerticalStackLayout _oauthPanel;
	readonly VerticalStackLayout _codePanel;
	readonly Entry _code;
	YandexOAuthService? _oauth;
	/// <summary>
	/// A null account links a new one; an existing one opens on its provider with login and label
	/// filled in, and an empty password keeps the stored one.
	/// </summary>
	public CalendarConnectPage(CalendarAccount? account) : base(account?.Label ?? L.Get("S0390")) {
		_account = account;
		// Index 0 means "yandex"; an account with any other provider opens on card 1.
		_providerIndex = account is null || account.Provider == "yandex" ? 0 : 1;
		_instructions = DocumentUi.Text("", 13, wrap: true);
		_login = Field("", account?.Login ?? "");
		_login.Keyboard = Keyboard.Email;
		_password = Field(L.Get("S1070"), password: true);
		_label = Field(L.Get("RemoteLabel"), account?.Label ?? "");
		_code = Field(L.Get("S0595"));
		var providers = new Grid { ColumnDefinitions = [new(GridLength.Star), new(GridLength.Star)], ColumnSpacing = 8 };
		(string Name, string Mark, string Color)[] cards = [(L.Get("S1703"), L.Get("S1695"), "#FC3F1D"), (L.Get("S0899"), "M", "#168DE2")];
		_providerCards = new Border[cards.Length];
		for (int index = 0; index < cards.Length; index++) {
			// Each tap handler needs its own copy of the index; capturing the loop variable would
			// leave every handler seeing its value after the loop ends.
			int i = index;
			var content = new VerticalStackLayout { Spacing = 5 };
			content.Add(new Border { WidthRequest = 38, HeightRequest = 38, StrokeThickness = 0, BackgroundColor = Color.FromArgb(cards[i].Color), StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 }, HorizontalOptions = LayoutOptions.Center,
				Content = new Label { Text = cards[i].Mark, FontSize = 17, FontAttributes = FontAttributes.Bold, TextColor = Colors.White, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center } });
			var name = DocumentUi.Text(cards[i].Name, 12, true);
			name.HorizontalOptions = LayoutOptions.Center;
			content.Add(name);
			_providerCards[i] = new Border { Padding = 8, Content = content, StrokeThickness = 2, StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 } };
			// An existing account keeps its provider; a new one switches on tap.
			var tap = new TapGestureRecognizer();
			tap.Tapped += (_, _) => { if (_account is null && _providerIndex != i) { _providerIndex = i; UpdateProvider(); } };
			_providerCards[i].GestureRecognizers.Add(tap);
			VelriLia.Behaviors.ClickableHover.SetIsEnabled(_providerCards[i], true);
			SemanticProperties.SetDescription(_providerCards[i], cards[i].Name);
			providers.Add(_providerCards[i], i, 0);
		}
		// The browser sign-in opens Yandex's page; the code it shows is then typed in and confirmed.
		_codePanel = new VerticalStackLayout { Spacing = 8 };
		_codePanel.Add(DocumentUi.Card(_code, new Thickness(10, 0)));
		_codePanel.Add(DocumentUi.Button(L.Get("S1170"), SaveOAuth, true));
		_oauthPanel = new VerticalStackLayout { Spacing = 8 };
		// Every press starts a fresh sign-in service and clears the code box. The code panel is
		// shown before the browser opens, so it stays visible even when opening fails and only the
		// status text changes.
		_oauthPanel.Add(DocumentUi.Button(L.Get("S0250"), async () => {
			var oauth = new YandexOAuthService(calendar: true);
			_oauth = oauth;
			_code.Text = "";
			_codePanel.IsVisible = true;
			try { await Browser.Default.OpenAsync(oauth.AuthorizationUri, BrowserLaunchMode.SystemPreferred); }
			catch { Status.Text = L.Get("S0754"); }
		}));
		_oauthPanel.Add(_codePanel);
		Body.Add(providers);
		Body.Add(_instructions);
		Body.Add(_oauthPanel);
		foreach (var entry in new[] { _login, _password, _label }) Body.Add(DocumentUi.Card(entry, new Thickness(10, 0)));
		Footer.Content = ConnectionUi.AddButton(L.Get("S1170"), Save);
		UpdateProvider();
	}
	void UpdateProvider() {
		// Switching provider drops any pending sign-in, so a code can't be confirmed against a
		// session that was started for the other card.
		_oauth = null;
		_code.Text = "";
		_codePanel.IsVisible = false;
		_oauthPanel.IsVisible = _providerIndex == 0;
		for (int i = 0; i < _providerCards.Length; i++) {
			bool selected = i == _providerIndex;
			_providerCards[i].Opacity = selected ? 1 : .45;
			_providerCards[i].Stroke = new SolidColorBrush(
				selected ? ThemeService.Accent : Colors.Transparent);
			// The selected first card gets its own tint; every other card, including an unselected
			// first card, gets the second tint.
			_providerCards[i].SetAppThemeColor(BackgroundColorProperty, Color.FromArgb(selected && i == 0 ? "#FFF0EC" : "#E2F3FC"), Color.FromArgb(selected && i == 0 ? "#302420" : "#243440"));
			SemanticProperties.SetHint(_providerCards[i], selected ? L.Get("S0306") : L.Get("S0316"));
		}
		_login.Placeholder = _providerIndex == 0 ? "name@yandex.ru" : "name@mail.ru";
		_instructions.Text = _providerIndex == 0
			? L.Get("S0019")
			: L.Get("S0017");
	}
	Task Save() {
		return Run((token, current) => SaveCore(token, current), false);
	}
	async Task SaveCore(CancellationToken token, Func<bool> current) {
		string login = _login.Text?.Trim() ?? "";
		string password = _password.Text ?? "";
		// A blank password field means the stored password is reused; for a new account that is
		// empty and fails the check below.
		bool editingPassword = password.Length != 0;
		if (!editingPassword) password = _account?.Password ?? "";
		if (!System.Net.Mail.MailAddress.TryCreate(login, out var parsed) ||
			parsed.Address != login || password.Length == 0)
			throw new InvalidOperationException(L.Get("S0190"));
		string provider = _providerIndex == 0 ? "yandex" : "mail";
		var accounts = await CalendarAccounts.ListAsync();
		var duplicate = accounts.FirstOrDefault(a =>
			a.Provider == provider && a.Login.Equals(login, StringComparison.OrdinalIgnoreCase));
		if (!current()) return;
		// Id priority is a stored account with the same provider and login (case-insensitive),
		// then the edited account, then a new 32-hex-digit GUID. Re-adding a login that is already
		// linked therefore overwrites that entry.
		string id = duplicate?.Id ?? _account?.Id ?? Guid.NewGuid().ToString("N");
		string providerId = provider;
		string accountLogin = login;
		string label = string.IsNullOrWhiteSpace(_label.Text)
			? login : _label.Text.Trim();
		string accountPassword = password;
		// OAuth mode and its expiry carry over only when the password field is blank. Typing a
		// password switches the account to password login with expiry 0.
		bool useOAuth = string.IsNullOrEmpty(_password.Text)
			? _account?.UseOAuth == true
			: false;
		long expires = string.IsNullOrEmpty(_password.Text)
			? _account?.ExpiresUtcTicks ?? 0 : 0;
		var account = new CalendarAccount(id, providerId, accountLogin, label, accountPassword, useOAuth, expires);
		// Discovery runs before anything is stored, so credentials that find no calendars are
		// never saved.
		var calendars = await CalendarAccounts.Client.DiscoverAsync(account, token);
		if (!current()) return;
		if (calendars.Count == 0)
			throw new InvalidOperationException(L.Get("S0416"));
		await CalendarAccounts.SaveAsync(account);
		_password.Text = "";
		if (current()) await ClosePane();
	}

	Task SaveOAuth() {
		return Run(async (token, current) => {
			// The pattern also binds the pending session to a local, so later resets of _oauth
			// don't affect this run.
			if (_providerIndex != 0 || _oauth is not { } oauth)
				throw new InvalidOperationException(L.Get("S0662"));
			Services.MailCredential credential;
			try {
				// Only format and diagnostic failures become localized messages; any other
				// exception propagates unchanged.
				credential = await oauth.CompleteAsync(_code.Text ?? "", token);
			} catch (FormatException) {
				throw new InvalidOperationException(L.Get("S0200"));
			} catch (DiagnosticException) {
				throw new InvalidOperationException(L.Get("S0735"));
			}
			if (!current()) return;
			// When editing, the signed-in email must match the stored login, ignoring case.
			if (_account != null &&
				!_account.Login.Equals(credential.Email, StringComparison.OrdinalIgnoreCase))
				throw new InvalidOperationException(L.Get("S0286"));
			var accounts = await CalendarAccounts.ListAsync();
			var duplicate = accounts.FirstOrDefault(
					a => a.Provider == "yandex" &&
						a.Login.Equals(credential.Email, StringComparison.OrdinalIgnoreCase));
			if (!current()) return;
			string id = duplicate?.Id ?? _account?.Id ?? Guid.NewGuid().ToString("N");
			string provider = "yandex";
			string login = credential.Email;
			// A blank label falls back to the duplicate's label and then to the email, unlike the
			// password path, which falls back to the login.
			string label = string.IsNullOrWhiteSpace(_label.Text)
				? duplicate?.Label ?? credential.Email : _label.Text.Trim();
			var account = new CalendarAccount(id, provider, login, label, credential.Password,
				true, oauth.ExpiresUtcTicks);
			var calendars = await CalendarAccounts.Client.DiscoverAsync(account, token);
			if (!current()) return;
			if (calendars.Count == 0)
				throw new InvalidOperationException(L.Get("S0415"));
			await CalendarAccounts.SaveAsync(account);
			// Clearing the code and the session means another confirmation needs a new browser
			// sign-in.
			_code.Text = "";
			_oauth = null;
			if (current()) await ClosePane();
		}, false);
	}
}
