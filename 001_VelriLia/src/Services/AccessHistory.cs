using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;

namespace VelriLia.Services;

// Настройка журнала доступа и отправка записей после завершения действия.
public static class AccessHistory
{
    // Записи из всех окон собираются в одну очередь: отправка идёт без участия экрана.
    static readonly Channel<Pending> Queue = Channel.CreateBounded<Pending>(new BoundedChannelOptions(256) { SingleReader = true, FullMode = BoundedChannelFullMode.DropWrite });
    // Включённость журнала сервер отдаёт текущему пользователю; кэш короткий, иначе настройка менялась бы с задержкой.
    static string _policyToken = "";
    static bool _enabled;
    static DateTime _policyUntil = DateTime.MinValue;
    static readonly object PolicyGate = new();
    static readonly HttpClient Http = new(new DeviceHandler()) { BaseAddress = new Uri("https://office.example/"), Timeout = TimeSpan.FromSeconds(10) };

    // Запись о включённости журнала.
    public sealed record Policy(bool Enabled);
    // Запись соответствует строке на сервере.
    public sealed record Entry(long Id, long Created, string Action, int Success, string Source, string Device, string Ip, string Account, string SessionId = "");
    // Страница событий; Next — курсор для следующего запроса.
    public sealed record Page(Entry[] Events, long? Next)
    {
        public bool More => Next is not null;
    }
    // Сеансы пользователя; Current отличает устройство, в котором открыт экран.
    public sealed record Session(string Id, string Device, string Ip, long? LastSeen, long Expires, bool Current);
    sealed record SessionResponse(Session[] Sessions);
    // То, что из окна вошло в очередь; Token привязывает запись к сеансу.
    sealed record Pending(string Token, string Action, bool Success, string Account);

    // Заголовок устройства добавляется на уровне транспорта.
    public sealed class DeviceHandler : DelegatingHandler
    {
        /// <summary>
        /// Redirects are not followed, so a 3xx response fails EnsureSuccessStatusCode instead of
        /// being sent on elsewhere.
        /// </summary>
        public DeviceHandler() : base(new HttpClientHandler { AllowAutoRedirect = false }) { }
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Строка устройства уходит с каждым запросом, также в режиме приватности.
            var device = $"{Microsoft.Maui.Devices.DeviceInfo.Current.Platform} {Microsoft.Maui.Devices.DeviceInfo.Current.Model} / {AppInfo.Current.VersionString}";
            // Only the listed characters are kept, so the header value stays printable ASCII. It
            // is then cut to 100 characters.
            device = Regex.Replace(device, "[^a-zA-Z0-9 ._()/-]", "");
            request.Headers.TryAddWithoutValidation("X-ElraTra-Device", device[..Math.Min(100, device.Length)]);
            return base.SendAsync(request, cancellationToken);
        }
    }

    // Операция фиксируется по выходу из блока; исключение по ходу тоже завершает запись.
    public sealed class Operation : IDisposable
    {
        readonly string _token, _action, _account;
        bool _success, _disposed;
        internal Operation(string action, string account)
        {
            // The token is captured when the operation begins, so the entry belongs to the session
            // that started it, even if the account changes before Dispose.
            _token = CloudAccountService.Current.AccessToken!;
            _action = action;
            _account = account;
        }
        // Вызывается только в конце: если операция оборвалась по исключению, запись уйдёт с признаком неуспеха.
        public void Complete() => _success = true;
        public void Dispose()
        {
            // A second Dispose does nothing, so one operation never produces two entries.
            if (_disposed) return;
            _disposed = true;
            // Privacy is checked at the moment of disposal. When 256 items are already queued,
            // TryWrite drops the new entry instead of blocking the caller.
            if (_token is not null && !PrivacyPreferences.Maximum) Queue.Writer.TryWrite(new Pending(_token, _action, _success, _account));
        }
    }

    public static Operation Begin(string action, string account) => new Operation(action, account);

    static async Task<T> CallAsync<T>(HttpMethod method, string route, object? value = null, string? token = null)
    {
        // An explicit token takes precedence. Otherwise the current one is used, and with none
        // signed in a localized error is thrown.
        token ??= CloudAccountService.Current.AccessToken ?? throw new InvalidOperationException(L.Get("AccessSignIn"));
        using var request = new HttpRequestMessage(method, route) { Headers = { Authorization = new("Bearer", token) } };
        if (value != null) request.Content = JsonContent.Create(value);
        using var response = await Http.SendAsync(request);
        response.EnsureSuccessStatusCode();
        // A JSON null body is treated as invalid data rather than returned as null.
        return await response.Content.ReadFromJsonAsync<T>() ?? throw new InvalidDataException();
    }

    // Включённость журнала у текущего пользователя.
    public static Task<Policy> GetPolicyAsync() => CallAsync<Policy>(HttpMethod.Get, "api/access");

    public static async Task SetEnabledAsync(bool enabled)
    {
        await CallAsync<Policy>(HttpMethod.Put, "api/access", new { enabled });
        // Resetting the cache makes the next batch fetch the new setting instead of using a value
        // up to a minute old.
        lock (PolicyGate) { _policyToken = ""; _policyUntil = DateTime.MinValue; }
        if (enabled) PrivacyPreferences.PermissionGranted();
    }

    /// <summary>
    /// before takes Page.Next from the previous page. Leaving it null returns the newest events.
    /// </summary>
    public static Task<Page> GetEventsPageAsync(long? before = null) => CallAsync<Page>(HttpMethod.Get, "api/access/events" + (before is null ? "" : $"?before={before}"));

    public static async Task<Session[]> GetSessionsAsync() => (await CallAsync<SessionResponse>(HttpMethod.Get, "api/access/sessions")).Sessions;

    public static Task ClearAsync() => CallAsync<object>(HttpMethod.Delete, "api/access/events");

    public static Task RevokeAsync(string id) => CallAsync<object>(HttpMethod.Post, "api/access/revoke", new { id });

    // Порция не ждёт полную набивку: двух секунд хватает, чтобы отправить входы окон подряд одной порцией.
    static async Task DrainAsync()
    {
        while (await Queue.Reader.WaitToReadAsync())
        {
            // Waiting after the first item arrives lets a burst of operations go out as one batch.
            await Task.Delay(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
            var token = CloudAccountService.Current.AccessToken;
            var batch = new List<Pending>(32);
            // At most 32 items go per batch. Items from another token, or read while privacy is at
            // maximum, are taken off the queue and dropped rather than left for later.
            while (batch.Count < 32 && Queue.Reader.TryRead(out var item))
                if (item.Token == token && !PrivacyPreferences.Maximum) batch.Add(item);
            // With no current token, the items read are discarded, since they cannot be sent under
            // any session.
            if (batch.Count == 0 || token is null) continue;
            try
            {
                // Настройка сервера кэшируется на минуту для того же токена; режим приватности перед отправкой проверяется ещё раз.
                bool refresh, enabled;
                // The policy is reloaded when the token differs from the cached one or the
                // one-minute window has passed.
                lock (PolicyGate) { refresh = _policyToken != token || DateTime.UtcNow >= _policyUntil; enabled = _enabled; }
                if (refresh)
                {
                    enabled = (await CallAsync<Policy>(HttpMethod.Get, "api/access", token: token)).Enabled;
                    lock (PolicyGate) { _policyToken = token; _enabled = enabled; _policyUntil = DateTime.UtcNow.AddMinutes(1); }
                }
                // The token and privacy mode are checked again after the policy request. The user
                // may have signed out, switched account or turned on maximum privacy while it ran.
                if (enabled && token == CloudAccountService.Current.AccessToken && !PrivacyPreferences.Maximum)
                    await CallAsync<object>(HttpMethod.Post, "api/access/events", new { items = batch.Select(item => new { item.Action, item.Success, item.Account }).ToArray() }, token);
            }
            catch
            {
                // Журнал - не функция приложения: при ошибке записи выбрасываются, а настройка запрашивается заново через минуту.
                lock (PolicyGate) { _policyToken = token; _enabled = false; _policyUntil = DateTime.UtcNow.AddMinutes(1); }
            }
        }
    }

    /// <summary>
    /// The static constructor starts the single reader exactly once, which matches SingleReader on
    /// the channel.
    /// </summary>
    static AccessHistory() { _ = Task.Run(DrainAsync); }
}
