/*
 * Lets this device sign in by showing a one-time code and QR code, then polls until another device
 * approves it. A random secret generated for each page goes with every start, poll and cancel
 * call. OnAppearing starts the flow once and polls every five seconds until approval, expiry, an
 * error or cancellation. OnDisappearing cancels the loop, cancels the server-side flow unless
 * login succeeded, and resolves Completion to false in that case.
 */
using System.Security.Cryptography;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using QRCoder;
using VelriLia.Services;

namespace VelriLia.Views;

public sealed class DeviceLoginPage : ContentPage
{
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Continuations run asynchronously, so a caller awaiting Completion does not resume inline
    /// inside TrySetResult.
    /// </summary>
    private readonly TaskCompletionSource<bool> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Label _status;
    private readonly Label _code;
    private readonly Image _qr;
    private readonly string _email;
    /// <summary>
    /// 32 random bytes give a 64-character lowercase hex string.
    /// </summary>
    private readonly string _secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
    private CloudAccountService.DeviceFlow? _flow;
    /// <summary>
    /// Keeps the flow from restarting if the page appears again.
    /// </summary>
    private bool _started;
    private bool _success;
    public Task<bool> Completion => _completion.Task;

    public DeviceLoginPage(string email)
    {
        _status = DocumentUi.Text(); _code = DocumentUi.Text(size: 26, strong: true); _qr = new Image { WidthRequest = 220, HeightRequest = 220, BackgroundColor = Colors.White, IsVisible = false };
        _email = email; DocumentUi.Surface(this); Shell.SetNavBarIsVisible(this, false);
        _code.HorizontalTextAlignment = TextAlignment.Center;
        Content = new ScrollView { Content = new VerticalStackLayout
        {
            Padding = new Thickness(18, 16, 18, 24), Spacing = 10, HorizontalOptions = LayoutOptions.Fill,
            Children =
            {
                DocumentUi.PageTitle(L.Get("DeviceLoginTitle")),
                DocumentUi.Text(L.Get("DeviceLoginHint")), _qr, _code, _status,
                DocumentUi.Button(L.Get("S0994"), async () => await Navigation.PopModalAsync(), false)
            }
        } };
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (_started) return;
        _started = true;
        try
        {
            _status.Text = L.Get("S0435");
            _flow = await CloudAccountService.Current.StartDeviceLoginAsync(_email, _secret, _lifetime.Token);
            using QRCodeData data = QRCodeGenerator.GenerateQrCode("elratra-id:login:" + _flow.Code, QRCodeGenerator.ECCLevel.Q);
            using PngByteQRCode renderer = new(data);
            // Renders the QR code at 8 pixels per module.
            byte[] bytes = renderer.GetGraphic(8);
            // The factory returns a new stream over the same bytes each time the image asks for
            // one.
            _qr.Source = ImageSource.FromStream(() => new MemoryStream(bytes));
            _qr.IsVisible = true;
            _code.Text = _flow.Code[..5] + " " + _flow.Code[5..];
            while (!_lifetime.IsCancellationRequested)
            {
                // Seconds left, e.g. Expires 1000 and now 875 gives 125, shown as 2 minutes 5
                // seconds.
                int remaining = (int)(_flow.Expires - DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                if (remaining <= 0) throw new InvalidOperationException(L.Get("DeviceExpired"));
                _status.Text = L.F("DeviceWaiting", remaining / 60, remaining % 60);
                // The first poll happens five seconds after the code is shown; cancellation throws
                // OperationCanceledException, which is swallowed below.
                await Task.Delay(TimeSpan.FromSeconds(5), _lifetime.Token);
                if (await CloudAccountService.Current.PollDeviceLoginAsync(_flow, _secret, _lifetime.Token))
                {
                    _success = true;
                    // Popping triggers OnDisappearing, so _success must already be true to skip
                    // the cancel call and the false result.
                    await Navigation.PopModalAsync();
                    _completion.TrySetResult(true);
                    break;
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (ProfileStorage.RestartRequiredException)
        {
            // A required restart counts as success before the profile restarts.
            _success = true; _completion.TrySetResult(true); ProfileStorage.Restart();
        }
        catch (Exception exception)
        {
            _qr.IsVisible = false;
            _code.Text = "";
            // HTTP failures get a generic message; others, including expiry, show their own
            // message.
            _status.Text = exception is HttpRequestException ? L.Get("DeviceUnavailable") : exception.Message;
        }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing(); _lifetime.Cancel();
        // Fire-and-forget: the cancel request is not awaited.
        if (!_success && _flow is not null) _ = CloudAccountService.Current.CancelDeviceLoginAsync(_flow, _secret);
        if (!_success) _completion.TrySetResult(false);
    }
}
