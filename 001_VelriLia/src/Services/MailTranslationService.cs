/*
 * Translates mail message bodies into another language and caches the results in a local SQLite
 * table, keyed by hashes of the message's identity, body, language pair and engine. TranslateAsync
 * turns the body into plain text, checks its length and languages, and returns a cached entry when
 * one exists. Otherwise it sends the text to the chosen engine and stores the result with a UTC
 * timestamp. FindAsync and FindLatestAsync only read that cache. Server translation posts JSON
 * over a shared HttpClient and maps error codes in the response body to localized messages.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Net;
using VelriLia.Models;
using SQLite;

namespace VelriLia.Services;

public sealed class MailTranslationService
{
    /// <summary>
    /// Redirects are not followed, so a 3xx reply reaches ReadCloudResultAsync as a non-success
    /// status and is reported as a failure.
    /// </summary>
    static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(120) };
    readonly SQLiteAsyncConnection _db = LocalDatabase.Open(Path.Combine(ProfileStorage.DataDirectory, "velrilia.db3"), SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex);
    /// <summary>
    /// This is the table-creation task started by the constructor; each method that touches _db
    /// awaits it first, so no query runs before the table exists.
    /// </summary>
    readonly Task _ready;
    public MailTranslationService() => _ready = _db.CreateTableAsync<MailTranslationCacheEntry>();

    /// <summary>
    /// The stored count only applies while its stored month equals the current UTC "yyyy-MM"; in
    /// any other month the full 30 is reported. Clamping keeps a stored 45 at 30 and a stored -2 at
    /// 0.
    /// </summary>
    public static int YandexRemaining => ProfileStorage.Get("translation.yandex.month", "") == DateTime.UtcNow.ToString("yyyy-MM", CultureInfo.InvariantCulture) ? Math.Clamp(ProfileStorage.Get("translation.yandex.remaining", 30), 0, 30) : 30;
    public static string MessageKey(MailMessageSummary message)
    {
        // Synced messages (RemoteUid above 0) are keyed by trimmed, lowercased account, folder and
        // UID, and local ones by Id. Appending the body means an edited body yields a new key, so
        // older cache entries stop matching.
        var key = (message.RemoteUid > 0 ? $"{message.AccountEmail.Trim().ToLowerInvariant()}\n{message.FolderId}\n{message.RemoteUid}" : $"local\n{message.Id:N}") + "\n" + message.Body;
        return Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(key)));
    }
    public static string ExtractText(MailMessageSummary message)
    {
        if (!message.BodyIsHtml) return message.Body.Trim();
        // Sanitizes first, then turns block-ending tags into newlines before the other tags are
        // removed, so paragraph and row breaks survive as line breaks.
        var text = Regex.Replace(MailHtmlService.Sanitize(message.Body), "<(br|/p|/div|/li|/tr)[^>]*>", "\n", RegexOptions.IgnoreCase);
        // Remaining tags become spaces so that words on either side of a tag do not run together.
        text = Regex.Replace(text, "<[^>]+>", " ");
        // Entities are decoded only after tags are gone, so a decoded "&lt;" is not stripped as
        // markup.
        text = WebUtility.HtmlDecode(text);
        // Runs of horizontal whitespace collapse but newlines are kept, e.g. "a \t b \nc" becomes
        // "a b\nc".
        return Regex.Replace(text, "[ \\t\\f\\v]+", " ").Replace(" \n", "\n").Trim();
    }
    public static string DetectLanguage(string text)
    {
        // Compares Cyrillic-block characters with ASCII Latin letters: "Привет, Bob" has 6 against
        // 3 and gives "ru", while digits alone give "auto".
        var counts = text.Count(c => c is >= '\u0400' and <= '\u04FF');
        var latin = text.Count(c => c is (>= 'a' and <= 'z') or (>= 'A' and <= 'Z'));
        return counts > latin ? "ru" : latin > 0 ? "en" : "auto";
    }
    public async Task<MailTranslationResult?> FindAsync(MailMessageSummary message, string source, string target, MailTranslationEngine engine)
    {
        await _ready.ConfigureAwait(false); var key = CacheKey(MessageKey(message), source, target, engine);
        var cached = await _db.FindAsync<MailTranslationCacheEntry>(key).ConfigureAwait(false);
        // The result carries the requested engine, not the engine name stored in the entry.
        return cached is null ? null : new(cached.TranslatedText, cached.SourceLanguage, cached.TargetLanguage, engine);
    }
    public async Task<MailTranslationResult?> FindLatestAsync(MailMessageSummary message)
    {
        await _ready.ConfigureAwait(false);
        var cached = (await _db.QueryAsync<MailTranslationCacheEntry>(
                "SELECT * FROM MailTranslationCacheEntry WHERE MessageKey = ? ORDER BY UpdatedUtcTicks DESC LIMIT 1",
                MessageKey(message)).ConfigureAwait(false))
            .FirstOrDefault();
        // Takes the newest entry for the message across any language pair and engine; an entry
        // whose stored engine name no longer parses yields null.
        return cached is not null && Enum.TryParse<MailTranslationEngine>(cached.Engine, out var engine)
            ? new(cached.TranslatedText, cached.SourceLanguage, cached.TargetLanguage, engine)
            : null;
    }
    public async Task<MailTranslationResult> TranslateAsync(MailMessageSummary message, string source, string target, MailTranslationEngine engine, CancellationToken token)
    {
        // Either the caller's cancellation or the two-minute cap cancels the linked token used for
        // the rest of the call.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromMinutes(2));
        token = deadline.Token;
        var text = ExtractText(message);
        if (string.IsNullOrWhiteSpace(text)) throw new InvalidOperationException(L.Get("TranslationEmpty"));
        // The limit is measured on the extracted text: 30,000 characters for Server and 60,000 for
        // the other engines.
        var maximumCharacters = engine == MailTranslationEngine.Server ? 30_000 : 60_000;
        if (text.Length > maximumCharacters) throw new InvalidOperationException(L.Get("TranslationTooLong"));
        // "auto" is kept for Server and Yandex and resolved locally otherwise; detection can still
        // return "auto" when the text has no letters.
        if (source == "auto" && engine is not MailTranslationEngine.Yandex and not MailTranslationEngine.Server) source = DetectLanguage(text);
        // Runs after detection, so text detected as the target language is also rejected.
        if (source == target) throw new InvalidOperationException(L.Get("TranslationSameLanguage"));

        // The lookup uses the resolved source, so "auto" and an explicit "en" are separate cache
        // entries.
        if (await FindAsync(message, source, target, engine).ConfigureAwait(false) is { } cached) return cached;
        var key = MessageKey(message);
        var result = engine switch
        {
            MailTranslationEngine.Server => await TranslateWithServerAsync(text, key, source, target, token).ConfigureAwait(false),
            MailTranslationEngine.Yandex => throw new InvalidOperationException(L.Get("TranslationYandexUnavailable")),
            MailTranslationEngine.Device => await PlatformMailTranslator.TranslateAsync(text, source, target, token).ConfigureAwait(false),
            MailTranslationEngine.Bergamot => await BergamotMailTranslator.TranslateAsync(text, source, target, token).ConfigureAwait(false),
            _ => throw new InvalidOperationException(L.Get("TranslationUnavailable"))
        };
        await _ready.ConfigureAwait(false);
        await _db.InsertOrReplaceAsync(new MailTranslationCacheEntry
        {
            CacheKey = CacheKey(key, source, target, engine),
            MessageKey = key,
            SourceLanguage = result.SourceLanguage,
            TargetLanguage = result.TargetLanguage,
            Engine = engine.ToString(),
            TranslatedText = result.Text,
            UpdatedUtcTicks = DateTime.UtcNow.Ticks
        }).ConfigureAwait(false);
        return result;
    }
    static async Task<MailTranslationResult> TranslateWithServerAsync(string text, string messageKey, string source, string target, CancellationToken token)
    {
        // The privacy check runs before any request is built, so nothing is sent while it is set.
        if (PrivacyPreferences.Maximum) throw new InvalidOperationException(L.Get("TranslationPrivacyBlocked"));
        using var request = await CloudAccountService.Current.CreateTranslationRequestAsync(token);
        // "auto" is sent as a null source so the server detects the language.
        request.Content = JsonContent.Create(new { text, messageKey, source = source == "auto" ? null : source, target, engine = "local" });
        // Reading only the headers lets ReadCloudResultAsync stream the body under its size cap.
        using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        var result = await ReadCloudResultAsync(request, response, token).ConfigureAwait(false);
        return new(
            result.Text,
            result.SourceLanguage ?? source,
            target,
            MailTranslationEngine.Server,
            result.Remaining);
    }
    static async Task<CloudResult> ReadCloudResultAsync(HttpRequestMessage request, HttpResponseMessage response, CancellationToken token)
    {
        // A 401 is handled before the body is read: the session behind this request is expired and
        // the user is asked to sign in.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            await CloudAccountService.Current.ExpirePreviewSessionAsync(request);
            throw new InvalidOperationException(L.Get("TranslationSignIn"));
        }
        await using var stream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[4096];
        int read;
        while ((read = await stream.ReadAsync(chunk, token).ConfigureAwait(false)) > 0)
        {
            // The cap is checked before each write, so exactly 512,000 bytes is accepted and one
            // byte more throws.
            if (buffer.Length + read > 512_000) throw new InvalidDataException();
            await buffer.WriteAsync(chunk.AsMemory(0, read), token).ConfigureAwait(false);
        }
        // Error bodies are read as JSON with a "code" field; unknown codes and unparseable JSON
        // both map to the generic failure text.
        if (!response.IsSuccessStatusCode)
        {
            try
            {
                using var error = JsonDocument.Parse(buffer.ToArray());
                var code = error.RootElement.GetProperty("code").GetString();
                throw new InvalidOperationException(code switch
                {
                    "TRANSLATE-MONTHLY-LIMIT" => L.Get("TranslationMonthlyLimit"),
                    "TRANSLATE-SIZE" => L.Get("TranslationTooLong"),
                    "TRANSLATE-PAIR" => L.Get("TranslationPairUnavailable"),
                    "TRANSLATE-YANDEX-UNAVAILABLE" => L.Get("TranslationYandexUnavailable"),
                    _ => L.Get("TranslationFailed")
                });
            }
            catch (JsonException)
            {
                throw new InvalidOperationException(L.Get("TranslationFailed"));
            }
        }
        // Case-insensitive matching lets lowercase JSON names such as "text" bind to the record's
        // properties.
        var result = JsonSerializer.Deserialize<CloudResult>(buffer.ToArray(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidDataException();
        // A blank translation is treated as invalid data rather than returned.
        return !string.IsNullOrWhiteSpace(result.Text) ? result : throw new InvalidDataException();
    }
    /// <summary>
    /// Uses the enum member's name, so renaming a member changes every key it produces.
    /// </summary>
    static string CacheKey(string messageKey, string source, string target, MailTranslationEngine engine) =>
        Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes($"{messageKey}:{source}:{target}:{engine}")));
    sealed record CloudResult(string Text, string? SourceLanguage, int? Remaining);
}

public static class PlatformMailTranslator
{
    /// <summary>
    /// True only on Android.
    /// </summary>
    public static bool IsAvailable => OperatingSystem.IsAndroid();
    public static string Name => OperatingSystem.IsIOS() ? "Apple Translation" : "Google ML Kit";
    public static async Task<MailTranslationResult> TranslateAsync(string text, string source, string target, CancellationToken token)
    {
        await Task.CompletedTask;
        throw new InvalidOperationException(L.Get("TranslationDeviceUnavailable"));
    }
}

public static class ServerMailTranslator
{
    /// <summary>
    /// Accepts only Russian to English or English to Russian; "auto" or a matching pair gives
    /// false.
    /// </summary>
    public static bool Supports(string source, string target) => (source == "ru" && target == "en") || (source == "en" && target == "ru");
}
