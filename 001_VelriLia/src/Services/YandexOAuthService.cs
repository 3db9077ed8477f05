/*
 * Runs a single-use OAuth authorization-code flow with PKCE and authenticates MailKit clients with
 * stored credentials. Each instance makes a random verifier when it is created. AuthorizationUri
 * sends the SHA-256 challenge of that verifier. CompleteAsync must be called once within ten
 * minutes: it exchanges the user's code with the verifier, reads the account email from the
 * profile endpoint and returns a credential. Mail credentials are wrapped as a prefixed JSON token
 * record that AuthenticateCoreAsync later unpacks for OAUTH2. Any credential without the prefix
 * goes to plain login.
 */
using System.Net.Http.Headers;

namespace VelriLia.Services;

public sealed class YandexOAuthService(bool disk = false, bool calendar = false)
{
    public const string ClientId = "YOUR_YANDEX_CLIENT_ID";
    public const string CalendarClientId = "YOUR_YANDEX_CALENDAR_CLIENT_ID";
    public const string RedirectUri = "https://oauth.yandex.ru/verification_code";
    const string CredentialPrefix = "elratra-oauth-yandex:";
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// 32 random bytes encode to 44 base64 characters with one "=", and trimming that leaves a
    /// 43-character verifier.
    /// </summary>
    readonly string _verifier = Base64Url(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
    readonly DateTimeOffset _created = DateTimeOffset.UtcNow;
    readonly bool _disk = disk;
    readonly bool _calendar = calendar;
    bool _used;

    public long ExpiresUtcTicks { get; private set; }
    /// <summary>
    /// Calendar takes precedence over disk, both for the client id and for the scope below.
    /// </summary>
    string ActiveClientId => _calendar ? CalendarClientId : ClientId;

    public Uri AuthorizationUri => new(
        "https://oauth.yandex.ru/authorize?response_type=code" +
        $"&client_id={ActiveClientId}&force_confirm=yes" +
        $"&redirect_uri={Uri.EscapeDataString(RedirectUri)}" +
        $"&scope={Uri.EscapeDataString(_calendar ? "login:email calendar:all" : _disk ? "login:email cloud_api:disk.read" : "login:email mail:imap_full mail:smtp")}" +
        "&code_challenge_method=S256&code_challenge=" +
        Base64Url(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(_verifier))));

    public async Task<MailCredential> CompleteAsync(string code, CancellationToken cancellationToken = default)
    {
        // The window is measured from construction, not from when the URI was shown.
        if (_used || DateTimeOffset.UtcNow - _created > TimeSpan.FromMinutes(10))
            throw new DiagnosticException("AUTH-100", L.Get("S1771"),
                L.Get("S0661"),
                "yandex.session");
        code = code.Trim();
        // Format checks run before _used is set, so a mistyped code can be retried on the same
        // instance.
        if (code.Length is < 4 or > 128 || code.Any(char.IsWhiteSpace)) throw new FormatException(L.Get("S0200"));
        // The flag is set before any request, so a failed exchange or network error needs a new
        // instance and a new verifier.
        _used = true;

        using var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code", ["client_id"] = ActiveClientId,
            ["code"] = code, ["code_verifier"] = _verifier
        });
        using var response = await Http.PostAsync(
            "https://oauth.yandex.ru/token", form, cancellationToken);
        if (!response.IsSuccessStatusCode) throw await SafeDiagnostics.OAuthFailureAsync(response, "yandex.token");
        using var json = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        var root = json.RootElement;
        var token = root.GetProperty("access_token").GetString();
        if (string.IsNullOrWhiteSpace(token)) throw new
            DiagnosticException(
            "AUTH-106", L.Get("S1706"),
            L.Get("S0716"), "yandex.token-response");

        // expires_in is clamped to 0–315,360,000 seconds, and a missing value means one hour. With
        // 3600, the expiry is now plus one hour, in UTC ticks.
        var expires = root.TryGetProperty("expires_in", out var lifetime)
            ? DateTimeOffset.UtcNow.AddSeconds(Math.Clamp(lifetime.GetDouble(), 0, 315360000)).UtcTicks
            : DateTimeOffset.UtcNow.AddHours(1).UtcTicks;
        using var request = new HttpRequestMessage(
            HttpMethod.Get, "https://login.yandex.ru/info?format=json");
        request.Headers.Authorization = new("OAuth", token);
        using var profileResponse = await Http.SendAsync(request, cancellationToken);
        if (!profileResponse.IsSuccessStatusCode)
            throw await SafeDiagnostics.OAuthFailureAsync(profileResponse, "yandex.profile");
        using var profile = System.Text.Json.JsonDocument.Parse(
            await profileResponse.Content.ReadAsStringAsync(cancellationToken));
        var email = profile.RootElement.TryGetProperty("default_email", out var address)
            ? address.GetString() : null;
        if (string.IsNullOrWhiteSpace(email)) throw new DiagnosticException(
            "AUTH-107", L.Get("S1708"),
            L.Get("S1128"), "yandex.profile-email");
        email = email.Trim().ToLowerInvariant();
        // ExpiresUtcTicks is set only after both requests and the email check succeed.
        ExpiresUtcTicks = expires;
        // Disk and calendar callers get the bare token. Mail gets the prefix plus a JSON record of
        // email, token and expiry.
        return new(email, _disk || _calendar ? token : CredentialPrefix + System.Text.Json.JsonSerializer.Serialize(
            new TokenCredential(email, token, expires)));
    }

    public static async Task AuthenticateAsync(
        MailKit.IMailService client, MailProviderSettings provider,
        string email, string credential, CancellationToken cancellationToken,
        bool validateNewCredentials = false)
    {
        // A health check runs unless new credentials are being validated. Only authentication
        // rejections are reported to MailAccountHealth and rethrown, and other exceptions pass
        // through unrecorded.
        if (!validateNewCredentials) MailAccountHealth.Check(provider, email, credential);
        try { await AuthenticateCoreAsync(client, provider, email, credential, cancellationToken); }
        catch (MailKit.Security.AuthenticationException)
        {
            MailAccountHealth.Rejected(provider, email, credential);
            throw;
        }
    }

    static async Task AuthenticateCoreAsync(
        MailKit.IMailService client, MailProviderSettings provider,
        string email, string credential, CancellationToken cancellationToken)
    {
        // Unprefixed credentials are treated as passwords for the provider's login name.
        if (!credential.StartsWith(CredentialPrefix, StringComparison.Ordinal))
        {
            await client.AuthenticateAsync(
                provider.GetLogin(email), credential, cancellationToken);
            return;
        }

        var saved = System.Text.Json.JsonSerializer.Deserialize<TokenCredential>(
            credential[CredentialPrefix.Length..]);
        // A token record is accepted only for the Yandex provider and a matching email. Otherwise
        // an AuthenticationException is thrown, which the caller reports as a rejection.
        if (provider.Key != MailProviders.Yandex.Key || saved is null ||
            !email.Equals(saved.Email, StringComparison.OrdinalIgnoreCase))
            throw new MailKit.Security.AuthenticationException(L.Get("S1634"));
        // An expired token fails before the server is contacted, because nothing here refreshes
        // it.
        if (DateTimeOffset.UtcNow.UtcTicks >= saved.ExpiresUtcTicks)
            throw new MailKit.Security.AuthenticationException(L.Get("S1519"));
        await client.AuthenticateAsync(
            new MailKit.Security.SaslMechanismOAuth2(email, saved.AccessToken),
            cancellationToken);
    }

    /// <summary>
    /// Converts bytes to URL-safe base64: "+" becomes "-", "/" becomes "_", and trailing "="
    /// padding is dropped.
    /// </summary>
    static string Base64Url(byte[] bytes) => Convert.ToBase64String(bytes)
        .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    sealed record TokenCredential(string Email, string AccessToken, long ExpiresUtcTicks);
}
