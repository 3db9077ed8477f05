/*
 * Keeps one process-wide cloud account session and uses it for sign-in, sign-out, account
 * deletion, merging, privacy settings and two-way synchronization of the local store with an
 * encrypted server document. Sign-in paths (password, Yandex, VK, device approval, merge commit)
 * all end in AcceptSessionAsync, which persists the session per profile and may demand a restart.
 * Most operations that read or replace the session or the cached privacy settings first take the
 * single-slot _gate, so they run one at a time; sync only tries the gate and gives up if it is
 * busy. Other services get ready-made authorized HttpRequestMessage objects from the
 * Create*RequestAsync methods instead of seeing the token. Every server reply passes through
 * CheckAsync, which turns error codes into typed exceptions and marks the session as needing login
 * when its own token is rejected.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Maui.Storage;
using L = VelriLia.Services.L;

namespace VelriLia.Services;

/// <summary>
/// Used through the Current singleton, so the session, gate and cached privacy settings are shared
/// by every caller in the process.
/// </summary>
public sealed class CloudAccountService
{
    public static CloudAccountService Current { get; } = new();
    /// <summary>
    /// Key holds the 32-byte data key as base64 and is the only copy used to encrypt and decrypt
    /// cloud documents. NeedsLogin keeps the session stored but makes IsSignedIn false after the
    /// server rejects the token.
    /// </summary>
    sealed record Session(string UserId, string Email, string Token, string Key, bool NeedsLogin = false);
    /// <summary>
    /// DataKey, when present, is used as the data key directly; otherwise the key is derived from
    /// the password and EncryptionSalt.
    /// </summary>
    sealed record AuthResult(string UserId, string Email, string Token, string EncryptionSalt, string? DataKey = null);
    public sealed record EmailChallenge(string ChallengeId, int ExpiresIn, int RetryAfter);
    public sealed record YandexFlow(string FlowId, string Url);
    public sealed record YandexLinkStatus(bool Linked);
    public sealed record VkFlow(string FlowId, string Url, int ExpiresIn);

    /// <summary>
    /// Code carries the server error code that CheckAsync matched, and Email the address the server
    /// returned with it, so callers can branch on the code instead of the message text.
    /// </summary>
    public sealed class AccountAuthException(string code, string message, string? email = null) : Exception(message)
    {
        public string Code { get; } = code;
        public string? Email { get; } = email;
    }
    /// <summary>
    /// Revision is sent back as baseRevision on the next upload; a null Document means the server
    /// has no data yet and is treated as an empty document.
    /// </summary>
    sealed record RemoteState(long Revision, string? Document);
    public sealed record MergeCounts(int Entries, int Groups, int MailAccounts, int Folders);
    public sealed record MergePreview(string FlowId, string PrimaryEmail, MergeCounts Counts, int MailConflicts);

    /// <summary>
    /// Relative paths resolve against BaseAddress. Replies are capped at 16 * 1024 * 1024 =
    /// 16,777,216 buffered bytes, and each request times out after 30 seconds.
    /// </summary>
    readonly HttpClient _http = new(new AccessHistory.DeviceHandler()) { BaseAddress = new("https://cloud-service.example/"), Timeout = TimeSpan.FromSeconds(30), MaxResponseContentBufferSize = 16 * 1024 * 1024 };
    /// <summary>
    /// A count of 1 makes this a mutex; SemaphoreSlim is not reentrant, so a method holding it must
    /// not call another method that waits on it.
    /// </summary>
    readonly SemaphoreSlim _gate = new(1, 1);
    readonly CloudLocalStore _store = new();
    /// <summary>
    /// The key is resolved through ProfileStorage on each read, so it follows whichever profile is
    /// currently selected.
    /// </summary>
    static string SessionKey => ProfileStorage.Key("elratra.cloud.session.v1");
    Session? _session;
    bool _initialized;
    /// <summary>
    /// Replaced from the server at the start of each sync pass and by GetPrivacyAsync and
    /// SavePrivacyAsync; Filter and PreserveLocal on it decide which records may leave or be
    /// overwritten on this device.
    /// </summary>
    CloudPrivacy _privacy = new(false, false, false, 0, false);

    /// <summary>
    /// Without a password the call only asks for the link status; with one it asks the server to
    /// unlink, and 403 is read as a rejected password. It runs without the gate and reads _session
    /// once at the start.
    /// </summary>
    public async Task<YandexLinkStatus> VkLinkAsync(string? password = null)
    {
        var s = _session ?? throw new InvalidOperationException(L.Get("S0243"));
        using var request = new HttpRequestMessage(HttpMethod.Post, password is null ? "api/auth/vk/status" : "api/auth/vk/unlink") { Content = JsonContent.Create(new { password }) };
        request.Headers.Authorization = new("Bearer", s.Token);
        using var response = await _http.SendAsync(request);
        if (response.StatusCode == HttpStatusCode.Forbidden && password is not null) throw new InvalidOperationException(L.Get("S1290"));
        await CheckAsync(response);
        return await response.Content.ReadFromJsonAsync<YandexLinkStatus>() ?? throw new InvalidDataException();
    }

    /// <summary>
    /// Same status-or-unlink pattern as VkLinkAsync, against the Yandex routes.
    /// </summary>
    public async Task<YandexLinkStatus> YandexLinkAsync(string? password = null)
    {
        var s = _session ?? throw new InvalidOperationException(L.Get("S0243"));
        using var request = new HttpRequestMessage(HttpMethod.Post, password is null ? "api/auth/yandex/status" : "api/auth/yandex/unlink") { Content = JsonContent.Create(new { password }) };
        request.Headers.Authorization = new("Bearer", s.Token);
        using var response = await _http.SendAsync(request);
        if (response.StatusCode == HttpStatusCode.Forbidden && password is not null) throw new InvalidOperationException(L.Get("S1290"));
        await CheckAsync(response);
        return await response.Content.ReadFromJsonAsync<YandexLinkStatus>() ?? throw new InvalidDataException();
    }

    /// <summary>
    /// A stored session whose token was rejected still counts as signed out here.
    /// </summary>
    public bool IsSignedIn => _session is { NeedsLogin: false };
    internal string? AccessToken => IsSignedIn ? _session?.Token : null;
    /// <summary>
    /// Falls back to the owner email saved for the profile, so the address stays visible after
    /// logout or when no session is loaded yet.
    /// </summary>
    public string Email => _session?.Email ?? ProfileStorage.Get("cloud.owner.email", "");
    public bool IsBusy { get; private set; }
    public bool MailAccountsChanged { get; private set; }
    public bool CalendarChanged { get; private set; }
    public bool MailRulesChanged { get; private set; }

    public string Status { get; private set; } = L.Get("S0278");
    public event Action? Changed;
    public event Func<Task>? DataApplied;

    /// <summary>
    /// Safe to call repeatedly: the _initialized check under the gate makes only the first call
    /// read secure storage.
    /// </summary>
    public async Task InitializeAsync()
    {
        await _gate.WaitAsync();
        try
        {
            if (_initialized) return;
            var stored = await SecureStorage.Default.GetAsync(SessionKey);
            // The stored JSON is the Session record written by AcceptSessionAsync,
            // ExpirePreviewSessionAsync or CheckAsync, NeedsLogin flag included.
            _session = stored is null ? null : JsonSerializer.Deserialize<Session>(stored);
            if (_session is not null) ProfileStorage.Remember(ProfileStorage.Id, _session.UserId, _session.Email);
            _initialized = true;
            SetStatus(IsSignedIn ? L.Get("S0337") : L.Get("S0234"));
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Validation happens before the gate is taken, so bad input fails fast without waiting behind
    /// a running sync.
    /// </summary>
    public async Task AuthenticateAsync(string email, string password, bool register, bool consentAccepted = false, string? challengeId = null, string? code = null)
    {
        email = email.Trim().ToLowerInvariant();
        if (register && !consentAccepted) throw new InvalidOperationException(L.Get("S0855"));
        // Length is checked in UTF-16 characters: a 5-character password is rejected and 6 through
        // 128 are accepted.
        if (!System.Net.Mail.MailAddress.TryCreate(email, out _) || password.Length is < 6 or > 128) throw new InvalidOperationException(L.Get("S1617"));
        await _gate.WaitAsync();
        IsBusy = true;
        SetStatus(register ? L.Get("S1482") : L.Get("S0284"));
        try
        {
            object? consent = null;
            // Registration is allowed only if the consent text bundled with the app matches the
            // server's current policy; both the version string and the lowercase hex SHA-256 of
            // the raw file bytes must be equal.
            if (register)
            {
                await using var stream = await FileSystem.OpenAppPackageFileAsync("Legal/consent.json");
                await using var buffer = new MemoryStream();
                await stream.CopyToAsync(buffer);
                var bytes = buffer.ToArray();
                using var document = JsonDocument.Parse(bytes);
                var version = document.RootElement.GetProperty("Version").GetString();
                var documentHash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
                using var policy = await _http.GetAsync("api/auth/consent");
                if (!policy.IsSuccessStatusCode) throw new InvalidOperationException(L.Get("S1344"));
                using var current = JsonDocument.Parse(await policy.Content.ReadAsStringAsync());
                if (current.RootElement.GetProperty("version").GetString() != version || current.RootElement.GetProperty("documentHash").GetString() != documentHash) throw new InvalidOperationException(L.Get("S0910"));
                consent = new { accepted = true, version, documentHash };
            }
            // dataFormat and the optional challengeId and code are sent on both routes; consent
            // stays null for login.
            using var response = await _http.PostAsJsonAsync(register ? "api/auth/register" : "api/auth/login", new { email, password, consent, dataFormat = 2, challengeId, code });
            await CheckAsync(response);
            var result = await response.Content.ReadFromJsonAsync<AuthResult>() ?? throw new InvalidDataException(L.Get("S0030"));
            // PBKDF2 with 600,000 SHA-256 iterations is CPU-heavy, so it runs on the thread pool
            // instead of the caller's thread.
            byte[] key = result.DataKey is not null ? Convert.FromBase64String(result.DataKey)
                : await Task.Run(() => Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(result.EncryptionSalt), 600_000, HashAlgorithmName.SHA256, 32));
            // Both branches must yield exactly 32 bytes; a malformed DataKey or salt fails here or
            // in the base64 decode before any session is stored.
            if (key.Length != 32) throw new InvalidDataException(L.Get("S0035"));
            var session = new Session(result.UserId, result.Email, result.Token, Convert.ToBase64String(key));
            // The raw bytes are wiped once their base64 copy is in the session; the session itself
            // keeps the key in memory and storage.
            Array.Clear(key);
            await AcceptSessionAsync(session);
            SetStatus(L.Get("S0277"));
        }
        finally { IsBusy = false; _gate.Release(); Changed?.Invoke(); }
    }
    /// <summary>
    /// Takes no gate and sends no token; the returned ChallengeId and code are later passed to
    /// AuthenticateAsync, ResetPasswordAsync or the Yandex and VK finish calls.
    /// </summary>
    public async Task<EmailChallenge> RequestCodeAsync(string email, string purpose, CancellationToken cancellationToken = default)
    {
        using var response = await _http.PostAsJsonAsync("api/auth/code", new { email = email.Trim(), purpose }, cancellationToken);
        await CheckAsync(response);
        return await response.Content.ReadFromJsonAsync<EmailChallenge>(cancellationToken) ?? throw new InvalidDataException(L.Get("S1327"));
    }

    /// <summary>
    /// The reset reply includes a token, which is immediately logged out, so the user is not signed
    /// in afterwards and must log in with the new password; the logout reply is not checked.
    /// </summary>
    public async Task ResetPasswordAsync(string email, string password, string challengeId, string code)
    {
        using var response = await _http.PostAsJsonAsync("api/auth/reset", new { email = email.Trim(), password, challengeId, code, dataFormat = 2 });
        await CheckAsync(response);
        var auth = await response.Content.ReadFromJsonAsync<AuthResult>() ?? throw new InvalidDataException();
        using var logout = new HttpRequestMessage(HttpMethod.Post, "api/auth/logout");
        logout.Headers.Authorization = new("Bearer", auth.Token);
        using var _ = await _http.SendAsync(logout);
        SetStatus(L.Get("S1071"));
    }

    /// <summary>
    /// Does nothing unless signed in and cloud sync is enabled in the local preferences; otherwise
    /// it uploads the session's data key over the authenticated channel.
    /// </summary>
    public async Task EnrollCurrentKeyAsync()
    {
        await _gate.WaitAsync();
        try
        {
            if (!IsSignedIn || !PrivacyPreferences.CloudSync) return;
            using var request = Request(HttpMethod.Post, "api/auth/enroll");
            request.Content = JsonContent.Create(new { key = _session!.Key });
            using var response = await _http.SendAsync(request);
            await CheckAsync(response);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Sends the same bundled consent version and hash as registration. With link set and a valid
    /// session the bearer token is attached so the server can treat the flow as linking rather than
    /// a new sign-in.
    /// </summary>
    public async Task<YandexFlow> StartYandexAccountAsync(bool link = false)
    {
        await using var stream = await FileSystem.OpenAppPackageFileAsync("Legal/consent.json"); await using var buffer = new MemoryStream(); await stream.CopyToAsync(buffer);
        var bytes = buffer.ToArray(); using var doc = JsonDocument.Parse(bytes); var version = doc.RootElement.GetProperty("Version").GetString();
        var consent = new { accepted = true, version, documentHash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant() };
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/auth/yandex/start") { Content = JsonContent.Create(new { consent }) };
        if (link && IsSignedIn) request.Headers.Authorization = new("Bearer", _session!.Token);
        using var response = await _http.SendAsync(request); await CheckAsync(response);
        return await response.Content.ReadFromJsonAsync<YandexFlow>() ?? throw new InvalidDataException();
    }

    /// <summary>
    /// The server must return a 32-byte DataKey; unlike password login there is no fallback to
    /// deriving a key.
    /// </summary>
    public async Task CompleteYandexAccountAsync(string flowId, string oauthCode, string? challengeId = null, string? code = null)
    {
        await _gate.WaitAsync();
        try
        {
            using var response = await _http.PostAsJsonAsync("api/auth/yandex/finish", new { flowId, oauthCode, challengeId, code });
            await CheckAsync(response);
            var result = await response.Content.ReadFromJsonAsync<AuthResult>() ?? throw new InvalidDataException();
            if (result.DataKey is null || Convert.FromBase64String(result.DataKey).Length != 32) throw new InvalidDataException();
            var session = new Session(result.UserId, result.Email, result.Token, result.DataKey);
            await AcceptSessionAsync(session);
            SetStatus(L.Get("S0282"));
        }
        finally { _gate.Release(); Changed?.Invoke(); }
    }

    /// <summary>
    /// Mirrors StartYandexAccountAsync, additionally asking for a native PKCE flow.
    /// </summary>
    public async Task<VkFlow> StartVkAccountAsync(bool link = false)
    {
        await using var stream = await FileSystem.OpenAppPackageFileAsync("Legal/consent.json"); await using var buffer = new MemoryStream(); await stream.CopyToAsync(buffer);
        var bytes = buffer.ToArray(); using var doc = JsonDocument.Parse(bytes); var version = doc.RootElement.GetProperty("Version").GetString();
        var consent = new { accepted = true, version, documentHash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant() };
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/auth/vk/start") { Content = JsonContent.Create(new { consent, nativePkce = true }) };
        if (link && IsSignedIn) request.Headers.Authorization = new("Bearer", _session!.Token);
        using var response = await _http.SendAsync(request); await CheckAsync(response);
        var flow = await response.Content.ReadFromJsonAsync<VkFlow>() ?? throw new InvalidDataException();
        // The returned URL is opened only if it is an absolute https address on id.vk.ru, and a
        // FlowId outside 32 to 100 characters is refused.
        if (!Uri.TryCreate(flow.Url, UriKind.Absolute, out var uri) || uri.Scheme != "https" || uri.Host != "id.vk.ru" || flow.FlowId.Length is < 32 or > 100) throw new InvalidDataException();
        return flow;
    }

    /// <summary>
    /// Polls the finish route until it returns a result, the token is cancelled, or ten minutes
    /// pass. With a 1.2-second pause per 202 reply that is at most about 500 polls.
    /// </summary>
    public async Task CompleteVkAccountAsync(string flowId, string? challengeId = null, string? code = null, CancellationToken cancellationToken = default)
    {
        var deadline = DateTimeOffset.UtcNow.AddMinutes(10);
        while (DateTimeOffset.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var response = await _http.PostAsJsonAsync("api/auth/vk/finish", new { flowId, challengeId, code }, cancellationToken);
            // 202 Accepted means the user has not finished in the browser yet; the loop waits and
            // asks again.
            if (response.StatusCode == HttpStatusCode.Accepted) { await Task.Delay(TimeSpan.FromMilliseconds(1_200), cancellationToken); continue; }
            await CheckAsync(response);
            var result = await response.Content.ReadFromJsonAsync<AuthResult>(cancellationToken) ?? throw new InvalidDataException();
            if (result.DataKey is null || Convert.FromBase64String(result.DataKey).Length != 32) throw new InvalidDataException();
            // The gate is taken only once a result exists, so polling does not block other account
            // operations.
            await _gate.WaitAsync(cancellationToken);
            try { await AcceptSessionAsync(new(result.UserId, result.Email, result.Token, result.DataKey)); SetStatus(L.Get("S0282")); }
            finally { _gate.Release(); Changed?.Invoke(); }
            return;
        }
        throw new TimeoutException("Время входа через VK ID истекло. Начните заново.");
    }

    /// <summary>
    /// Callers must hold the gate. The session is written under the storage keys of the profile
    /// that belongs to this account, which may not be the profile currently in use.
    /// </summary>
    async Task AcceptSessionAsync(Session session)
    {
        var profile = ProfileStorage.ForAccount(session.UserId, session.Email);
        // Each successful sign-in resets the profile's maximum privacy flag to false.
        Preferences.Default.Set(ProfileStorage.KeyFor(profile, "privacy.maximum"), false);
        await SecureStorage.Default.SetAsync(ProfileStorage.KeyFor(profile, "elratra.cloud.session.v1"), JsonSerializer.Serialize(session));
        Preferences.Default.Set(ProfileStorage.KeyFor(profile, "cloud.owner.email"), session.Email);
        ProfileStorage.Remember(profile, session.UserId, session.Email);
        // When the account belongs to another profile, that profile is selected and
        // RestartRequiredException is thrown, so _session is not set in this process and the
        // caller's finally still releases the gate.
        if (profile != ProfileStorage.Id) {
            ProfileStorage.Select(profile);
            throw new ProfileStorage.RestartRequiredException();
        }
        _session = session;
    }

    /// <summary>
    /// The server-side logout must succeed before anything local is cleared; on failure the session
    /// stays in place and the status text is rethrown as an exception.
    /// </summary>
    public async Task LogoutAsync()
    {
        await _gate.WaitAsync();
        try
        {
            if (_session is not null)
            {
                try
                {
                    await PushNotificationService.UnregisterAsync(Request);
                    using var request = Request(HttpMethod.Post, "api/auth/logout");
                    using var response = await _http.SendAsync(request);
                    // 401 means the token is already invalid on the server, which counts as logged
                    // out.
                    if (response.StatusCode != HttpStatusCode.Unauthorized) response.EnsureSuccessStatusCode();
                }
                catch
                {
                    SetStatus(L.Get("S1373"));
                    throw new InvalidOperationException(Status);
                }
            }
            // Removes the session and the device approval key under the current profile's keys;
            // the saved owner email remains, so Email can still show it.
            SecureStorage.Default.Remove(SessionKey);
            _session = null;
            SecureStorage.Default.Remove(ProfileStorage.Key("device.approval.key.v1"));
            SetStatus(L.Get("S0287"));
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// allData selects scope "all" instead of "office"; the literal "DELETE" confirmation and the
    /// user's confirmationText are sent together.
    /// </summary>
    public async Task DeleteAccountAsync(string password, bool allData = false, string confirmationText = "")
    {
        await _gate.WaitAsync(); IsBusy = true;
        try
        {
            if (!IsSignedIn) throw new InvalidOperationException(L.Get("S0242"));
            var owner = _session!.UserId; SetStatus(L.Get("S1565"));
            using var request = Request(HttpMethod.Post, "api/account/delete");
            request.Content = JsonContent.Create(new { password, confirmation = "DELETE", scope = allData ? "all" : "office", confirmationText });
            using var response = await _http.SendAsync(request);
            // 403 is treated as a wrong password before any other error mapping.
            if (response.StatusCode == HttpStatusCode.Forbidden) throw new InvalidOperationException(L.Get("S0839"));
            if (!response.IsSuccessStatusCode) await CheckAsync(response);
            // Local sign-out happens only after the server accepted the deletion.
            _session = null; SecureStorage.Default.Remove(SessionKey);
            SecureStorage.Default.Remove(ProfileStorage.Key("device.approval.key.v1"));
            // The sync checkpoint for the deleted owner is removed under CloudDataGate so it
            // cannot race a store import.
            using (await CloudDataGate.EnterAsync())
                await _store.RemoveCheckpointAsync(owner);
            SetStatus(L.Get("S0484"));
        }
        finally { IsBusy = false; _gate.Release(); Changed?.Invoke(); }
    }

    /// <summary>
    /// Unlike the other builders this never fails for a signed-out user; it returns an
    /// unauthenticated request instead. The caller owns and disposes the returned message.
    /// </summary>
    internal async Task<HttpRequestMessage> CreateFeedbackRequestAsync()
    {
        if (!_initialized) await InitializeAsync();
        await _gate.WaitAsync();
        try
        {
            return IsSignedIn
                ? Request(HttpMethod.Post, "https://cloud-service.example/api/feedback")
                : new(HttpMethod.Post, "https://cloud-service.example/api/feedback");
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// The returned request carries the bearer token; the caller sets the content, sends and
    /// disposes it.
    /// </summary>
    internal async Task<HttpRequestMessage> CreateAssistantRequestAsync(CancellationToken token)
    {
        if (!_initialized) await InitializeAsync().WaitAsync(token);
        await _gate.WaitAsync(token);
        try
        {
            if (!IsSignedIn) throw new InvalidOperationException(L.Get("S0235"));
            return Request(HttpMethod.Post, "https://cloud-service.example/api/assistant/plan");
        }
        finally { _gate.Release(); }
    }

    internal async Task<HttpRequestMessage> CreateTranslationRequestAsync(CancellationToken token)
    {
        if (!_initialized) await InitializeAsync().WaitAsync(token);
        await _gate.WaitAsync(token);
        try
        {
            if (!IsSignedIn) throw new InvalidOperationException(L.Get("TranslationSignIn"));
            return Request(HttpMethod.Post, "https://cloud-service.example/api/translation/text");
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Document previews are refused before any session work when the local documents preference is
    /// off, and an expired session raises the preview-specific AUTH-EXPIRED error.
    /// </summary>
    internal async Task<HttpRequestMessage> CreatePreviewRequestAsync(CancellationToken token)
    {
        if (!PrivacyPreferences.Documents) throw new InvalidOperationException(L.Get("PrivacyDocumentBlocked"));
        if (!_initialized) await InitializeAsync().WaitAsync(token);
        await _gate.WaitAsync(token);
        try
        {
            if (!IsSignedIn) throw DocumentPreviewPolicy.Error("AUTH-EXPIRED");
            return Request(HttpMethod.Post, "https://cloud-service.example/api/preview");
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// owner must equal the signed-in user id, so a request for mail of another account, or while
    /// signed out, is refused.
    /// </summary>
    internal async Task<HttpRequestMessage> CreateAntivirusRequestAsync(CancellationToken token, string owner)
    {
        if (PrivacyPreferences.Maximum) throw new InvalidOperationException(L.Get("AntivirusPrivacyBlocked"));
        if (!_initialized) await InitializeAsync().WaitAsync(token);
        await _gate.WaitAsync(token);
        try { if (!IsSignedIn || CurrentUserId != owner) throw new InvalidOperationException(L.Get("AntivirusSignIn")); return Request(HttpMethod.Post, "https://cloud-service.example/api/antivirus/mail"); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Only the telegram and push prefixes and the exact mail route are accepted, and any path
    /// containing ".." is refused, so callers cannot reach other API routes with this token.
    /// </summary>
    internal async Task<HttpRequestMessage> CreateNotificationRequestAsync(HttpMethod method, string path)
    {
        if ((!path.StartsWith("api/notifications/telegram", StringComparison.Ordinal) &&
             !path.StartsWith("api/notifications/push", StringComparison.Ordinal) && path != "api/notifications/mail") ||
            path.Contains("..")) throw new ArgumentException(nameof(path));
        if (!_initialized) await InitializeAsync();
        await _gate.WaitAsync();
        try
        {
            if (!IsSignedIn) throw new InvalidOperationException(L.Get("S0241"));
            return Request(method, path);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// The session is marked as needing login only if the request still carries the current token,
    /// so a late failure from an older session cannot expire a newer one.
    /// </summary>
    internal async Task ExpirePreviewSessionAsync(HttpRequestMessage request)
    {
        await _gate.WaitAsync();
        try
        {
            if (_session is null || _session.Token != request.Headers.Authorization?.Parameter) return;
            _session = _session with { NeedsLogin = true };
            await SecureStorage.Default.SetAsync(SessionKey, JsonSerializer.Serialize(_session));
            SetStatus(L.Get("S1372"));
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Sync runs on the thread pool and its failures are reported through Status and the error log,
    /// not through the returned task.
    /// </summary>
    public Task SyncAsync() => Task.Run(SyncCoreAsync);

    async Task SyncCoreAsync()
    {
        if (!PrivacyPreferences.CloudSync) return;
        // WaitAsync(0) only tries the gate: if any other operation holds it, this sync pass is
        // skipped, not queued.
        if (!IsSignedIn || IsBusy || !await _gate.WaitAsync(0)) return;
        // The change flags are reset at the start of each pass so they describe only this pass's
        // imports.
        bool applied = false; MailAccountsChanged = MailRulesChanged = CalendarChanged = false; IsBusy = true; SetStatus(L.Get("S1398"));
        byte[]? key = null;
        try
        {
            var session = _session!;
            key = Convert.FromBase64String(session.Key);
            _privacy = await ReadPrivacyCoreAsync();
            // A transport timeout can happen after the server committed. The
            // cached target is retried only before this device merges new state.
            CloudLocalStore.PendingExchange? pending;
            using (await CloudDataGate.EnterAsync()) pending = await _store.GetPendingAsync(session.UserId);
            // A pending exchange left by an earlier pass is resent with its original RequestId and
            // revision before any new merge.
            if (pending is not null) applied |= await CompleteExchangeAsync(session, key, pending);
            // Up to three rounds: a round that uploads continues so the next round can confirm the
            // server now matches; a round where the server already matches applies locally and
            // returns. For example, round 0 uploads, round 1 sees equal documents and finishes.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                _privacy = await ReadPrivacyCoreAsync();
                // Local export and baseline are read together under CloudDataGate so they describe
                // the same moment, and both are filtered by the current privacy settings.
                CloudDocument local, baseline; using (await CloudDataGate.EnterAsync()) { local = await _store.ExportAsync(); baseline = await _store.BaselineAsync(session.UserId, key); local = _privacy.Filter(local); baseline = _privacy.Filter(baseline); }
                using var response = await SendReadAsync("api/sync"); await CheckAsync(response);
                var remote = await response.Content.ReadFromJsonAsync<RemoteState>() ?? throw new InvalidDataException(L.Get("S0069"));
                // The remote document is decrypted with the data key and user id; a wrong key or
                // user fails the pass.
                var protectedRemote = remote.Document is null ? new CloudDocument() : CloudDocument.Decrypt(remote.Document, key, session.UserId);
                var remote_doc = _privacy.Filter(protectedRemote);
                // Three-way merge: baseline is the last state both sides agreed on, so only
                // changes made since then on either side are combined.
                var merged = CloudDocument.Merge(baseline, local, remote_doc);
                CloudLocalStore.Validate(merged);
                // Comparing serialized forms decides whether the server needs an upload; equal
                // text means the server already holds the merged result.
                if (merged.Serialize() != remote_doc.Serialize())
                {
                    // The pending record stores both the local snapshot and the merge target
                    // encrypted, so a crash or timeout can finish the same exchange later with the
                    // same RequestId.
                    pending = new(Guid.NewGuid().ToString("N"), remote.Revision, local.Encrypt(key, session.UserId), merged.Encrypt(key, session.UserId));
                    using (await CloudDataGate.EnterAsync()) await _store.SetPendingAsync(session.UserId, pending);
                    applied |= await CompleteExchangeAsync(session, key, pending);
                    // The loop continues after an upload to re-read the server and confirm the
                    // result.
                    continue;
                }
                // Local data may have changed since the export above, so it is merged again with
                // that export as the base before importing.
                using (await CloudDataGate.EnterAsync())
                {
                    var currentLocal = await _store.ExportAsync();
                    // PreserveLocal keeps the parts of the current local data that privacy
                    // settings hold back from the cloud.
                    var appliedDoc = _privacy.PreserveLocal(CloudDocument.Merge(local, _privacy.Filter(currentLocal), merged), currentLocal);
                    CloudLocalStore.Validate(appliedDoc);
                    if (appliedDoc.Serialize() != currentLocal.Serialize())
                    {
                        MailAccountsChanged |= MailRecords(currentLocal) != MailRecords(appliedDoc);
                        CalendarChanged |= currentLocal.ChangedIn(appliedDoc, "entry/", "completion/", "calendar-group/");
                        MailRulesChanged |= currentLocal.ChangedIn(appliedDoc, "folder/", "rule/");
                        await _store.ImportAsync(appliedDoc);
                        applied = true;
                    }
                    // The merged document becomes the new baseline even when nothing was imported.
                    await _store.SaveBaselineAsync(session.UserId, key, merged);
                }
                SetStatus(L.F("S1400", string.Format(L.Culture, "{0:HH:mm}", DateTime.Now)));
                // Telegram and push notification updates are best-effort; their errors do not fail
                // the sync.
                try { await TelegramNotificationService.SyncAsync(merged, remote.Revision, Request, _privacy); } catch { }
                try { await PushNotificationService.SyncAsync(merged, Request, _privacy); } catch { }
                return;
            }
            // Reached only after three rounds that each uploaded or hit a conflict.
            SetStatus(L.Get("S0072"));
        }
        catch (Exception exception)
        {
            // Network failures and timeouts get a generic status; other exceptions show their own
            // message.
            SetStatus(exception is HttpRequestException or TaskCanceledException ? L.Get("S0061") : exception.Message);
            await ErrorLogService.LogAsync(exception, "cloud.sync");
        }
        finally
        {
            if (key is not null) Array.Clear(key);
            // DataApplied runs only when this pass actually imported data, and still before the
            // gate is released.
            try { if (applied && DataApplied is not null) await DataApplied(); }
            catch { SetStatus(L.Get("S0071")); }
            finally { IsBusy = false; _gate.Release(); Changed?.Invoke(); }
        }
    }

    /// <summary>
    /// Uploads the pending target, then applies it locally. Returns true only if the local store
    /// changed; a 409 returns false after discarding the pending record so the caller's next round
    /// merges against fresh server state.
    /// </summary>
    async Task<bool> CompleteExchangeAsync(Session session, byte[] key, CloudLocalStore.PendingExchange pending)
    {
        // Sync may be turned off while a pass runs; this cancels the upload instead of sending
        // data.
        if (!PrivacyPreferences.CloudSync) throw new OperationCanceledException();
        using var put = Request(HttpMethod.Put, "api/sync");
        // The target is filtered again with the current privacy settings, which may have changed
        // since the pending record was written.
        var permittedTarget = _privacy.Filter(CloudDocument.Decrypt(pending.Target, key, session.UserId));
        put.Content = JsonContent.Create(new { requestId = pending.RequestId, baseRevision = pending.Revision, document = permittedTarget.Encrypt(key, session.UserId), privacyRevision = _privacy.Revision, dataFormat = 1 });
        using var result = await _http.SendAsync(put);
        if (result.StatusCode == HttpStatusCode.Conflict) { using (await CloudDataGate.EnterAsync()) await _store.SetPendingAsync(session.UserId, null); return false; }
        await CheckAsync(result);
        using (await CloudDataGate.EnterAsync())
        {
            var original = _privacy.Filter(CloudDocument.Decrypt(pending.Local, key, session.UserId));
            var target = permittedTarget;
            var currentLocal = await _store.ExportAsync();
            // Same three-way pattern as in sync: the saved local snapshot is the base, the current
            // local data holds edits made since, and the uploaded target holds the server side.
            var appliedDoc = _privacy.PreserveLocal(CloudDocument.Merge(original, _privacy.Filter(currentLocal), target), currentLocal);
            CloudLocalStore.Validate(appliedDoc);
            var changed = appliedDoc.Serialize() != currentLocal.Serialize();
            if (changed)
            {
                MailAccountsChanged |= MailRecords(currentLocal) != MailRecords(appliedDoc);
                CalendarChanged |= currentLocal.ChangedIn(appliedDoc, "entry/", "completion/", "calendar-group/");
                MailRulesChanged |= currentLocal.ChangedIn(appliedDoc, "folder/", "rule/");
                await _store.ImportAsync(appliedDoc);
            }
            // The uploaded target becomes the baseline for the next merge.
            await _store.SaveBaselineAsync(session.UserId, key, target);
            return changed;
        }
    }


    /// <summary>
    /// Serializes only the records whose keys start with "mail/", so two documents can be compared
    /// for mail account changes by string equality.
    /// </summary>
    static string MailRecords(CloudDocument doc) => JsonSerializer.Serialize(doc.Records.Where(p => p.Key.StartsWith("mail/", StringComparison.Ordinal)));

    /// <summary>
    /// Needs a session; every authenticated request built here uses the token current at the moment
    /// of the call.
    /// </summary>
    HttpRequestMessage Request(HttpMethod method, string path) => new(method, path) { Headers = { Authorization = new("Bearer", _session!.Token) } };

    /// <summary>
    /// The token is captured once, so every retry inside CloudReadRetry uses the same one.
    /// </summary>
    Task<HttpResponseMessage> SendReadAsync(string route)
    {
        var token = _session!.Token;
        return CloudReadRetry.SendAsync(_http, () =>
        {
            // A retry is abandoned if the session token changed meanwhile, or, for the sync route,
            // if cloud sync was switched off.
            if (_session?.Token != token || (route == "api/sync" && !PrivacyPreferences.CloudSync)) throw new OperationCanceledException();
            var request = new HttpRequestMessage(HttpMethod.Get, route);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return request;
        });
    }

    /// <summary>
    /// Returns only on success; every other reply ends in an exception, and a known error code
    /// takes precedence over the HTTP status.
    /// </summary>
    async Task CheckAsync(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode) return;
        var error = await CloudApiError.ReadAsync(response.Content);
        var message = error.Code switch
        {
            "PRIVACY-CONFLICT" => L.Get("S0705"),
            "PRIVACY-TOKENS-REQUIRED" => L.Get("S1440"),
            "PRIVACY-MERGE-DISABLED" => L.Get("S0372"),
            "AUTH-VERIFY" => L.Get("S1182"),
            "AUTH-REAUTH" => L.Get("S1183"),
            "MERGE-SAME" => L.Get("S1689"),
            "STORAGE-MERGE" => L.Get("S0176"),
            "MERGE-NOT-FOUND" => L.Get("S0273"),
            "MERGE-DATA" => L.Get("S0727"),
            "MERGE-CHANGED" => L.Get("S0352"),
            "MERGE-EXPIRED" => L.Get("S1256"),
            "AUTH-YANDEX-VERIFY" => L.Get("S1186"),
            "AUTH-VK-VERIFY" => "Подтвердите email, чтобы безопасно привязать VK ID к ElraTra ID.",
            "AUTH-CODE" => L.Get("S0592"),
            "AUTH-MIGRATION" => L.Get("S1446"),
            "AUTH-UPGRADE" => L.Get("S0908"),
            "AUTH-KEY" => L.Get("S0585"),
            "AUTH-MAIL" => L.Get("S0774"),
            "AUTH-OAUTH" => L.Get("S0283"),
            "AUTH-YANDEX-LINKED" => L.Get("S1690"),
            "AUTH-VK-LINKED" => "Этот VK ID уже привязан к другому аккаунту ElraTra ID.",
            "AUTH-RESET" => L.Get("S0728"),
            _ => null
        };
        // Known codes become AccountAuthException with the server-supplied email, so the UI can
        // react to the code itself.
        if (message is not null) throw new AccountAuthException(error.Code!, message, error.Email);
        if (response.StatusCode == HttpStatusCode.BadRequest && error.Code == "CONSENT-REQUIRED") throw new InvalidOperationException(L.Get("S0909"));
        // A 401 marks the session as needing login only when it belongs to the current token, and
        // the flag is persisted; the call still throws below.
        if (response.StatusCode == HttpStatusCode.Unauthorized && _session is not null && CloudApiError.BelongsToSession(response, _session.Token))
        {
            _session = _session with { NeedsLogin = true };
            await SecureStorage.Default.SetAsync(SessionKey, JsonSerializer.Serialize(_session));
        }
        // The remaining statuses map to fixed texts; any other status, 5xx included, gets the
        // general fallback text.
        var text = response.StatusCode switch { HttpStatusCode.Unauthorized => L.Get("S0032"), HttpStatusCode.Conflict => L.Get("S0033"), HttpStatusCode.TooManyRequests => L.Get("S0034"), HttpStatusCode.BadRequest => L.Get("S0031"), HttpStatusCode.RequestEntityTooLarge => L.Get("S0075"), _ => L.Get("S0060") };
        throw new DiagnosticException("SYNC-002", text, L.Get("S1130"), "cloud.http", (int)response.StatusCode);
    }

    void SetStatus(string value) { Status = value; Changed?.Invoke(); }

    /// <summary>
    /// Both accounts must be verified by email challenge id and code before the server returns
    /// counts and conflicts for review.
    /// </summary>
    public async Task<MergePreview> PrepareMergeAsync(string otherEmail, bool otherPrimary, string currentId, string currentCode, string otherId, string otherCode)
    {
        await _gate.WaitAsync();
        try
        {
            if (!IsSignedIn) throw new InvalidOperationException(L.Get("S0243"));
            using var request = Request(HttpMethod.Post, "api/auth/merge/prepare");
            request.Content = JsonContent.Create(new { email = otherEmail, otherPrimary, currentAccount = new { emailVerificationChallengeId = currentId, emailVerificationCode = currentCode }, otherAccount = new { emailVerificationChallengeId = otherId, emailVerificationCode = otherCode } });
            using var response = await _http.SendAsync(request);
            await CheckAsync(response);
            return await response.Content.ReadFromJsonAsync<MergePreview>() ?? throw new InvalidDataException();
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// The literal "MERGE" confirmation is required. The server returns a new session for the
    /// merged account, which replaces the current one.
    /// </summary>
    public async Task CommitMergeAsync(string flowId)
    {
        await _gate.WaitAsync();
        try
        {
            if (!IsSignedIn) throw new InvalidOperationException(L.Get("S0243"));
            using var request = Request(HttpMethod.Post, "api/auth/merge/commit");
            request.Content = JsonContent.Create(new { flowId, confirmation = "MERGE" });
            using var response = await _http.SendAsync(request);
            await CheckAsync(response);
            var result = await response.Content.ReadFromJsonAsync<AuthResult>() ?? throw new InvalidDataException();
            if (result.DataKey is null || Convert.FromBase64String(result.DataKey).Length != 32) throw new InvalidDataException();
            await AcceptSessionAsync(new(result.UserId, result.Email, result.Token, result.DataKey));
        }
        finally { _gate.Release(); Changed?.Invoke(); }
        // Sync starts only after the gate is released; SyncCoreAsync only tries the gate and would
        // otherwise skip the run.
        await SyncAsync();
    }

    /// <summary>
    /// Callers must hold the gate; this reads through SendReadAsync and so gets the same retry and
    /// token-change checks as sync.
    /// </summary>
    async Task<CloudPrivacy> ReadPrivacyCoreAsync()
    {
        using var response = await SendReadAsync("api/privacy");
        await CheckAsync(response);
        return await response.Content.ReadFromJsonAsync<CloudPrivacy>() ?? throw new InvalidDataException(L.Get("S0785"));
    }

    /// <summary>
    /// Calls InitializeAsync first so a stored session is loaded before the signed-in check, and
    /// refreshes the cached settings as it reads them.
    /// </summary>
    public async Task<CloudPrivacy> GetPrivacyAsync()
    {
        await InitializeAsync(); await _gate.WaitAsync();
        try
        {
            if (!IsSignedIn) throw new InvalidOperationException(L.Get("S0240"));
            return _privacy = await ReadPrivacyCoreAsync();
        }
        finally { _gate.Release(); }
    }

    public async Task<CloudPrivacy> SavePrivacyAsync(CloudPrivacy value)
    {
        // Syncing mail requires syncing tokens too; this matches the server's
        // PRIVACY-TOKENS-REQUIRED rule.
        if (value.Mail && !value.Tokens) throw new InvalidOperationException(L.Get("S1440"));
        await _gate.WaitAsync();
        try
        {
            if (!IsSignedIn) throw new InvalidOperationException(L.Get("S0241"));
            using var request = Request(HttpMethod.Put, "api/privacy");
            request.Content = JsonContent.Create(value);
            using var response = await _http.SendAsync(request);
            await CheckAsync(response);
            _privacy = await response.Content.ReadFromJsonAsync<CloudPrivacy>() ?? throw new InvalidDataException(L.Get("S0819"));
            // Enabling any of these data kinds records a local permission grant.
            if (value.Tokens || value.Calendar || value.Mail || value.Connections) PrivacyPreferences.PermissionGranted();
            // Any pending exchange is dropped, because it was filtered under the old privacy
            // settings.
            using (await CloudDataGate.EnterAsync())
            {
                await _store.GetPendingAsync(_session!.UserId);
                await _store.SetPendingAsync(_session.UserId, null);
            }
            return _privacy;
        }
        finally { _gate.Release(); }
    }



    /// <summary>
    /// Empty when not signed in, so owner checks against a real user id fail.
    /// </summary>
    public string CurrentUserId => IsSignedIn ? _session!.UserId : "";

    /// <summary>
    /// Only routes under api/storage/ without ".." are allowed, and owner must match the signed-in
    /// user.
    /// </summary>
    internal async Task<HttpRequestMessage> CreateElratraCloudRequestAsync(HttpMethod method, string operation, string owner)
    {
        if (!operation.StartsWith("api/storage/", StringComparison.Ordinal) || operation.Contains(".."))
            throw new ArgumentException(nameof(operation));
        if (!_initialized) await InitializeAsync();
        await _gate.WaitAsync();
        try
        {
            if (!IsSignedIn || CurrentUserId != owner) throw new DocumentPreviewException("CLOUD-AUTH", L.Get("S0238"));
            return Request(method, "https://cloud-service.example/" + operation);
        }
        finally { _gate.Release(); }
    }


    /// <summary>
    /// The route must be one of five fixed names, which are appended to the device approval path.
    /// </summary>
    internal async Task<HttpRequestMessage> CreateDeviceApprovalRequestAsync(string route)
    {
        if (route is not ("pending" or "lookup" or "key" or "approve" or "deny")) throw new ArgumentException(nameof(route));
        await InitializeAsync();
        await _gate.WaitAsync();
        try
        {
            if (!IsSignedIn) throw new InvalidOperationException(L.Get("AccessSignIn"));
            return Request(HttpMethod.Post, "api/auth/device/" + route);
        }
        finally { _gate.Release(); }
    }

    public sealed record DeviceFlow(string Id, string Code, long Expires);

    /// <summary>
    /// Only the lowercase hex SHA-256 of the UTF-8 secret is sent here; the secret itself is sent
    /// later by each poll.
    /// </summary>
    public async Task<DeviceFlow> StartDeviceLoginAsync(string email, string secret, CancellationToken token)
    {
        using var response = await _http.PostAsJsonAsync("api/auth/device/start", new { email = email.Trim(), secretHash = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(secret))).ToLowerInvariant() }, token);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException(L.Get("DeviceUnavailable"));
        return await response.Content.ReadFromJsonAsync<DeviceFlow>(token) ?? throw new InvalidDataException();
    }

    /// <summary>
    /// Returns false while the approval is pending, throws if it was denied, and returns true after
    /// accepting the approved session.
    /// </summary>
    public async Task<bool> PollDeviceLoginAsync(DeviceFlow flow, string secret, CancellationToken token)
    {
        using var response = await _http.PostAsJsonAsync("api/auth/device/poll", new { id = flow.Id, secret }, token);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException(L.Get("DeviceExpired"));
        var text = await response.Content.ReadAsStringAsync(token);
        using var json = System.Text.Json.JsonDocument.Parse(text);
        // A status field means the flow has not finished; any status other than "denied" is
        // treated as still waiting.
        if (json.RootElement.TryGetProperty("status", out var status))
        {
            if (status.GetString() == "denied") throw new InvalidOperationException(L.Get("DeviceDenied"));
            return false;
        }
        // Without a status field the body is the sign-in result, read with web defaults so
        // camelCase property names match.
        var result = System.Text.Json.JsonSerializer.Deserialize<AuthResult>(json.RootElement, new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web)) ?? throw new InvalidDataException();
        if (result.DataKey is null || Convert.FromBase64String(result.DataKey).Length != 32) throw new InvalidDataException();
        await _gate.WaitAsync(token); try { await AcceptSessionAsync(new(result.UserId, result.Email, result.Token, result.DataKey)); } finally { _gate.Release(); Changed?.Invoke(); }
        return true;
    }

    /// <summary>
    /// Best-effort: the request is limited to five seconds and any failure is ignored.
    /// </summary>
    public async Task CancelDeviceLoginAsync(DeviceFlow flow, string secret)
    {
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try { using var _ = await _http.PostAsJsonAsync("api/auth/device/cancel", new { id = flow.Id, secret }, deadline.Token); }
        catch { }
    }
}
