/*
 * Runs a two-code email check for merging the signed-in account with a second account, then
 * previews and commits the merge. The first button checks the other address, starts a one-minute
 * cooldown and requests a "merge" code for each address, storing both challenge IDs. The second
 * button needs those IDs, the unchanged address and two six-digit codes. It then syncs, prepares a
 * merge preview, asks for confirmation and commits. Both buttons run through RunAsync, which lets
 * only one action run at a time and turns errors into status text.
 */
using VelriLia.Services;
using System.Net.Mail;

namespace VelriLia.Views;

/// <summary>Steuert den zweiseitigen E-Mail-Code-Ablauf zum Zusammenführen zweier Konten.</summary>
public sealed class AccountMergePage : ContentPage
{
    private readonly CloudAccountService _service = CloudAccountService.Current;
    private readonly Entry _email = new() { Placeholder = L.Get("S1236"), Keyboard = Keyboard.Email };
    private readonly Entry _currentCode = new() { Placeholder = L.Get("S0591"), Keyboard = Keyboard.Numeric, MaxLength = 6 };
    private readonly Entry _otherCode = new() { Placeholder = L.Get("S0590"), Keyboard = Keyboard.Numeric, MaxLength = 6 };
    private readonly Switch _otherPrimary = new();
    private readonly Label _status = DocumentUi.Text(string.Empty, 13, selectable: true);
    private readonly VerticalStackLayout _form = new() { Padding = DocumentUi.PageHeaderPadding, Spacing = 12 };
    /// <summary>
    /// Challenge IDs from the last code request. Null means no codes are pending, and the merge
    /// button then refuses to continue.
    /// </summary>
    private string? _currentId, _otherId;
    /// <summary>
    /// Address the codes were sent to. If the email field is edited after requesting, the merge is
    /// rejected until new codes are requested.
    /// </summary>
    private string _requestedOther = "";
    /// <summary>
    /// UTC time before which another request is refused. It is set before the network calls, so a
    /// failed request also starts the cooldown.
    /// </summary>
    private DateTime _retryAt;
    /// <summary>
    /// Set by RunAsync while an action runs. It also blocks the close button and the back button.
    /// </summary>
    private bool _busy;

    public AccountMergePage()
    {
        DocumentUi.Surface(this);
        Shell.SetNavBarIsVisible(this, false);
        _form.Add(DocumentUi.PageTitle(L.Get("S0929")));
        _form.Add(DocumentUi.Text(L.Get("S1449"), 13, selectable: true));
        _form.Add(DocumentUi.Text(L.Get("S1538") + _service.Email, 14, strong: true));
        _form.Add(_email);
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
        };
        grid.Add(DocumentUi.Text(L.Get("S1370"), 14));
        grid.Add(_otherPrimary, 1, 0);
        _form.Add(grid);
        _form.Add(DocumentUi.Text(L.Get("S0708"), 13, selectable: true));
        _form.Add(DocumentUi.Button(L.Get("S1014"), async () => await RunAsync(async () =>
        {
            // An empty or missing field becomes "", which fails the address check below.
            var other = _email.Text?.Trim().ToLowerInvariant() ?? "";
            if (!MailAddress.TryCreate(other, out _) || other.Equals(_service.Email, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException(L.Get("S1616"));
            if (DateTime.UtcNow < _retryAt) throw new InvalidOperationException(L.Get("S1132"));
            _requestedOther = other;
            // Old IDs are cleared first. If the second request throws, _otherId stays null and the
            // merge button rejects the pair.
            _currentId = _otherId = null;
            _currentCode.Text = _otherCode.Text = "";
            _retryAt = DateTime.UtcNow.AddMinutes(1);
            _currentId = (await _service.RequestCodeAsync(_service.Email, "merge")).ChallengeId;
            _otherId = (await _service.RequestCodeAsync(other, "merge")).ChallengeId;
            _status.Text = L.Get("S0596");
        })));
        _form.Add(_currentCode);
        _form.Add(_otherCode);
        _form.Add(_status);
        _form.Add(DocumentUi.Button(L.Get("S1231"), async () => await RunAsync(async () =>
        {
            if (_currentId is null || _otherId is null || !_requestedOther.Equals(_email.Text?.Trim(), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException(L.Get("S1443"));
            if (!ValidCode(_currentCode.Text) || !ValidCode(_otherCode.Text)) throw new InvalidOperationException(L.Get("S0204"));
            // A sync must finish with the success status (S1400 up to its time) before a merge is
            // prepared. Any other status aborts and is shown.
            await _service.SyncAsync();
            // Only the text of S1400 before its first '{' is compared. If S1400 has no '{', the
            // whole string must be the prefix.
            if (!_service.Status.StartsWith(L.Get("S1400").Split('{')[0], StringComparison.Ordinal)) throw new InvalidOperationException(L.Get("S1442") + _service.Status);
            var preview = await _service.PrepareMergeAsync(_requestedOther, _otherPrimary.IsToggled, _currentId, _currentCode.Text, _otherId, _otherCode.Text);
            // Codes are consumed once a preview is prepared, before the dialog. Cancelling
            // therefore also requires new codes.
            _currentId = _otherId = null;
            _currentCode.Text = _otherCode.Text = "";
            var text = L.F("S0949", preview.PrimaryEmail, preview.Counts.Entries, preview.Counts.Groups, preview.Counts.MailAccounts, preview.Counts.Folders);
            // The conflict note is added only when the count is above zero.
            if (preview.MailConflicts > 0) text += L.F("S0000", preview.MailConflicts);
            if (!await AppDialogs.AlertAsync(this, L.Get("S1190"), text, L.Get("S0928"), L.Get("S0994"))) return;
            await _service.CommitMergeAsync(preview.FlowId);
            _status.Text = L.Get("S0134") + _service.Status;
        }), true));
        _form.Add(DocumentUi.Button(L.Get("S0664"), async () => { if (!_busy) await Navigation.PopModalAsync(); }));
        Content = new ScrollView { Content = _form };
        ThemeService.BindSettingsPage(this);
    }

    /// <summary>
    /// Null fails because null?.Length is never 6. For example, "12345a" fails because it has a
    /// non-digit, and "12345" fails on length.
    /// </summary>
    private static bool ValidCode(string? code) => code?.Length == 6 && code.All(char.IsAsciiDigit);

    /// <summary>
    /// Runs one action while the form is disabled; a tap that arrives while busy is dropped. A
    /// restart request shows an alert and restarts. Network failures and cancelled tasks show a
    /// generic message, and any other exception shows its own message. The finally block always
    /// re-enables the form.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        if (_busy) return;
        _busy = true;
        _form.IsEnabled = false;
        try { await action(); }
        catch (ProfileStorage.RestartRequiredException)
        {
            await AppDialogs.AlertAsync(this, L.Get("S0133"), L.Get("S0373"), L.Get("S1310"));
            ProfileStorage.Restart();
        }
        catch (Exception ex) { _status.Text = ex is HttpRequestException or TaskCanceledException ? L.Get("S0877") : ex.Message; }
        finally { _busy = false; _form.IsEnabled = true; }
    }

    /// <summary>
    /// Returning true while busy consumes the back press.
    /// </summary>
    protected override bool OnBackButtonPressed() => _busy || base.OnBackButtonPressed();
}
