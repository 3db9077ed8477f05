using System.Net.Http.Json;
using System.Text.Json;

namespace VelriLia.Services;

/// <summary>
/// The daily calendar digest sent by the cloud's Telegram bot. Settings live on the server under
/// api/notifications/telegram; after each cloud sync the synced calendar entries are uploaded for it.
/// </summary>
public static class TelegramNotificationService
{
    /// <summary>Time is "hh:mm" in Zone (IANA id); an empty Revision means never saved.</summary>
    public sealed record State(bool Enabled, string Time, string Zone, string Revision, bool Connected, string? Error);
    sealed record LinkResult(string Url);

    const string Route = "api/notifications/telegram";
    internal static readonly HttpClient Http = new(new AccessHistory.DeviceHandler()) { BaseAddress = new("https://cloud-service.example/"), Timeout = TimeSpan.FromSeconds(30) };

    public static string LastError { get; private set; } = "";

    public static string LocalZone => TimeZoneInfo.Local.HasIanaId ? TimeZoneInfo.Local.Id
        : TimeZoneInfo.TryConvertWindowsIdToIanaId(TimeZoneInfo.Local.Id, out var iana) ? iana : "Etc/UTC";

    public static async Task<State> GetAsync() =>
        await SendAsync<State>(await CloudAccountService.Current.CreateNotificationRequestAsync(HttpMethod.Get, Route));

    /// <summary>Saves over the revision that was read, so the server can refuse a stale change.</summary>
    public static async Task<State> SaveAsync(State state, bool enabled, TimeSpan time, string zone)
    {
        var request = await CloudAccountService.Current.CreateNotificationRequestAsync(HttpMethod.Put, Route);
        request.Content = JsonContent.Create(new { enabled, time = time.ToString(@"hh\:mm"), zone, revision = state.Revision });
        return await SendAsync<State>(request);
    }

    /// <summary>The bot link that connects the user's Telegram chat.</summary>
    public static async Task<string> LinkAsync()
    {
        var request = await CloudAccountService.Current.CreateNotificationRequestAsync(HttpMethod.Post, Route + "/link");
        return (await SendAsync<LinkResult>(request)).Url;
    }

    /// <summary>Uploads the synced calendar of sync revision <paramref name="revision"/> while the digest is on.</summary>
    public static async Task SyncAsync(CloudDocument merged, long revision, Func<HttpMethod, string, HttpRequestMessage> request, CloudPrivacy privacy)
    {
        try
        {
            if (!(await SendAsync<State>(request(HttpMethod.Get, Route))).Enabled) return;
            var upload = request(HttpMethod.Put, Route + "/digest");
            upload.Content = JsonContent.Create(new { revision, privacyRevision = privacy.Revision, calendar = Calendar(merged) });
            await SendAsync<JsonElement>(upload);
            LastError = "";
        }
        catch
        {
            LastError = L.Get("TelegramSyncFailed");
            throw;
        }
    }

    /// <summary>The calendar entries and completions of a synced document, keyed by their ids.</summary>
    internal static object Calendar(CloudDocument document)
    {
        var entries = new Dictionary<string, CloudLocalStore.EntryData>();
        var completions = new List<CloudLocalStore.CompletionData>();
        foreach (var (key, value) in document.Records)
        {
            if (key.StartsWith("entry/", StringComparison.Ordinal) && JsonSerializer.Deserialize<CloudLocalStore.EntryData>(value) is { } entry)
                entries[key["entry/".Length..]] = entry;
            else if (key.StartsWith("completion/", StringComparison.Ordinal) && JsonSerializer.Deserialize<CloudLocalStore.CompletionData>(value) is { } completion)
                completions.Add(completion);
        }
        return new { entries, completions };
    }

    internal static async Task<T> SendAsync<T>(HttpRequestMessage request)
    {
        using (request)
        {
            using var response = await Http.SendAsync(request);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<T>() ?? throw new InvalidDataException(L.Get("S0030"));
        }
    }
}
