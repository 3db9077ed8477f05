/*
 * Registers this Android device with the cloud for push notifications and keeps its topic choices
 * in the active profile's preferences. The choice properties only read and write local values.
 * EnableAsync and SavePreferencesAsync send the current set to the server, and RefreshAsync
 * overwrites the local set with the server's. Requests come from the cloud account service, or
 * from a caller's factory during sign-out and sync. All of them go through
 * TelegramNotificationService.SendAsync, which disposes the request and throws on a non-success
 * status or an empty JSON body.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Maui.Devices;

namespace VelriLia.Services;

/// <summary>
/// Push notifications through the cloud (api/notifications/push). Only Android devices can receive
/// them; elsewhere the service is unavailable and stays off. Choices are kept per profile.
/// </summary>
public static class PushNotificationService
{
    /// <summary>
    /// Mirrors the JSON the GET returns; Registered becomes the local push.enabled flag.
    /// </summary>
    sealed record PushState(bool Registered, bool Mail, bool Calendar, bool Security, bool SyncProblems, bool Updates, bool MailDetails);

    const string Route = "api/notifications/push";

    public static bool Available => DeviceInfo.Current.Platform == DevicePlatform.Android;
    /// <summary>
    /// Stays off on every non-Android device whatever flag is stored, so each guarded method treats
    /// such a device as unregistered.
    /// </summary>
    public static bool Enabled => Available && ProfileStorage.Get("push.enabled", false);
    /// <summary>
    /// The topics default to on and mail details to off; a setter only stores the value locally
    /// until Body sends it.
    /// </summary>
    public static bool MailEnabled { get => ProfileStorage.Get("push.mail", true); set => ProfileStorage.Set("push.mail", value); }
    public static bool CalendarEnabled { get => ProfileStorage.Get("push.calendar", true); set => ProfileStorage.Set("push.calendar", value); }
    public static bool SecurityEnabled { get => ProfileStorage.Get("push.security", true); set => ProfileStorage.Set("push.security", value); }
    public static bool SyncProblemsEnabled { get => ProfileStorage.Get("push.sync", true); set => ProfileStorage.Set("push.sync", value); }
    public static bool UpdatesEnabled { get => ProfileStorage.Get("push.updates", true); set => ProfileStorage.Set("push.updates", value); }
    public static bool ShowMailDetails { get => ProfileStorage.Get("push.mail-details", false); set => ProfileStorage.Set("push.mail-details", value); }
    /// <summary>
    /// Empty after a successful call; RefreshAsync keeps its failure text here instead of throwing.
    /// </summary>
    public static string Status { get; private set; } = "";

    static string Device
    {
        get
        {
            // The id is made once per profile as a 32-character hex Guid and reused for every
            // later registration, deletion and test.
            var id = ProfileStorage.Get("push.device", "");
            if (id.Length == 0) ProfileStorage.Set("push.device", id = Guid.NewGuid().ToString("N"));
            return id;
        }
    }

    static object Body() => new { device = Device, mail = MailEnabled, calendar = CalendarEnabled, security = SecurityEnabled, syncProblems = SyncProblemsEnabled, updates = UpdatesEnabled, mailDetails = ShowMailDetails };

    static async Task<T> SendAsync<T>(HttpMethod method, string path, object? body = null)
    {
        var request = await CloudAccountService.Current.CreateNotificationRequestAsync(method, path);
        if (body is not null) request.Content = JsonContent.Create(body);
        return await TelegramNotificationService.SendAsync<T>(request);
    }

    /// <summary>Takes the server's view of this device's registration and choices.</summary>
    public static async Task RefreshAsync()
    {
        if (!Enabled || !CloudAccountService.Current.IsSignedIn) return;
        // The caught types cover a failed status, an HttpClient timeout and an empty body; any
        // other exception still propagates.
        try
        {
            var state = await SendAsync<PushState>(HttpMethod.Get, Route + "?device=" + Device);
            // The server's answer replaces every local choice, and turns push off locally when the
            // device is no longer registered there.
            ProfileStorage.Set("push.enabled", state.Registered);
            (MailEnabled, CalendarEnabled, SecurityEnabled, SyncProblemsEnabled, UpdatesEnabled, ShowMailDetails) =
                (state.Mail, state.Calendar, state.Security, state.SyncProblems, state.Updates, state.MailDetails);
            Status = "";
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or InvalidDataException)
        {
            Status = L.Get("PushUnavailable");
        }
    }

    public static async Task EnableAsync()
    {
        // Unlike DisableAsync this throws instead of returning quietly; when the POST fails,
        // push.enabled stays unchanged.
        if (!Available) throw new InvalidOperationException(L.Get("PushUnavailable"));
        await SendAsync<JsonElement>(HttpMethod.Post, Route, Body());
        ProfileStorage.Set("push.enabled", true);
        Status = "";
    }

    public static async Task DisableAsync()
    {
        // Without a registration no DELETE is sent, but the flag is still cleared; a failing
        // DELETE leaves it set.
        if (Enabled) await SendAsync<JsonElement>(HttpMethod.Delete, Route + "?device=" + Device);
        ProfileStorage.Set("push.enabled", false);
        Status = "";
    }

    /// <summary>
    /// Sends whatever choices are stored locally at the moment of the call.
    /// </summary>
    public static Task SavePreferencesAsync() => SendAsync<JsonElement>(HttpMethod.Put, Route, Body());

    public static Task SendTestAsync() => SendAsync<JsonElement>(HttpMethod.Post, Route + "/test", new { device = Device });

    /// <summary>Drops this device's registration at sign-out; the caller holds the account gate.</summary>
    public static async Task UnregisterAsync(Func<HttpMethod, string, HttpRequestMessage> request)
    {
        if (!Enabled) return;
        // The caller's factory builds the request here, not CloudAccountService.
        await TelegramNotificationService.SendAsync<JsonElement>(request(HttpMethod.Delete, Route + "?device=" + Device));
        ProfileStorage.Set("push.enabled", false);
    }

    /// <summary>Gives the server the synced calendar for reminders while calendar pushes are on.</summary>
    public static async Task SyncAsync(CloudDocument merged, Func<HttpMethod, string, HttpRequestMessage> request, CloudPrivacy privacy)
    {
        // Nothing is uploaded while push or calendar pushes are off; the calendar is the same
        // entries-and-completions object that the Telegram digest uses.
        if (!Enabled || !CalendarEnabled) return;
        var upload = request(HttpMethod.Put, Route + "/calendar");
        upload.Content = JsonContent.Create(new { device = Device, privacyRevision = privacy.Revision, calendar = TelegramNotificationService.Calendar(merged) });
        await TelegramNotificationService.SendAsync<JsonElement>(upload);
    }
}
