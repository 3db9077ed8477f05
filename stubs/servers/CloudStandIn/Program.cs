// Stands in for every HTTP API VelriLia calls that no Debian program serves: the product cloud
// (cloud-service.example), access history (office.example), device approval (api.example), reports
// (reports.example, diagnostics.example), the signed update feed and translation models (downloads.example), Yandex OAuth, profile and
// Disk, VK ID and Telegram sign-in pages, GigaChat and Yandex AI. nginx passes the original Host header here;
// each group of routes answers only its own host names.
// Usage: CloudStandIn [--port N] [--data DIR] [--log FILE] [--repo DIR]
//   (or CLOUD_STANDIN_PORT, CLOUD_STANDIN_DATA, CLOUD_STANDIN_LOG, CLOUD_STANDIN_REPO; ASPNETCORE_URLS also works).
using System.Text.Json;
using CloudStandIn;

string? Option(string name, string env) =>
    Array.IndexOf(args, "--" + name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : Environment.GetEnvironmentVariable(env);

var repo = Option("repo", "CLOUD_STANDIN_REPO") ?? Api.FindRepo();
var data = Option("data", "CLOUD_STANDIN_DATA") ?? Path.Combine(Path.GetTempPath(), "cloud-standin");
Store.Open(data, Option("log", "CLOUD_STANDIN_LOG") ?? Path.Combine(data, "outbox.log"));
Api.Load(repo);

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = null);
var port = Option("port", "CLOUD_STANDIN_PORT");
if (port is not null || Environment.GetEnvironmentVariable("ASPNETCORE_URLS") is null)
    builder.WebHost.UseUrls($"http://127.0.0.1:{port ?? "8088"}");
var app = builder.Build();

CloudAccounts.Map(app.MapGroup("").RequireHost("cloud-service.example"));
CloudServices.Map(app.MapGroup("").RequireHost("cloud-service.example"));
Office.Map(app);
Updates.Map(app.MapGroup("/updates/windows/stable").RequireHost("downloads.example"));
app.MapGet("/translation/bergamot/{pair}.zip", CloudServices.BergamotModel).RequireHost("downloads.example");
Yandex.Map(app);
Assistant.Map(app);
app.MapFallback((HttpContext c) => Results.Json(new { code = "NOT-FOUND", host = c.Request.Host.Host, path = c.Request.Path.Value }, statusCode: 404));

app.Lifetime.ApplicationStarted.Register(() =>
    Console.WriteLine($"CloudStandIn on {string.Join(", ", app.Urls)}; data {Store.Data}; outbox {Store.OutboxPath}"));
app.Run();

/// <summary>Helpers shared by the route files.</summary>
public static class Api
{
    public static string ConsentVersion { get; private set; } = "";
    public static string ConsentHash { get; private set; } = "";
    public static string Repo { get; private set; } = "";

    /// <summary>The repository is the first folder upwards (from here or from the program) holding 001_VelriLia.</summary>
    public static string FindRepo()
    {
        foreach (var start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
            for (var dir = new DirectoryInfo(start); dir is not null; dir = dir.Parent)
                if (Directory.Exists(Path.Combine(dir.FullName, "001_VelriLia"))) return dir.FullName;
        return Directory.GetCurrentDirectory();
    }

    public static void Load(string repo)
    {
        Repo = Path.GetFullPath(repo);
        var consent = Path.Combine(Repo, "001_VelriLia", "src", "Resources", "Raw", "Legal", "consent.json");
        var bytes = File.ReadAllBytes(Environment.GetEnvironmentVariable("CLOUD_STANDIN_CONSENT") ?? consent);
        using var doc = JsonDocument.Parse(bytes);
        ConsentVersion = doc.RootElement.GetProperty("Version").GetString() ?? "";
        ConsentHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();
    }

    /// <summary>Marks a handler as a route handler, so its IResult is written (not taken for a RequestDelegate).</summary>
    public static Delegate H(Func<HttpContext, Task<IResult>> handler) => handler;

    public static IResult Error(int status, string? code = null, string? email = null) =>
        Results.Json(new { code, email }, statusCode: status);

    public static async Task<JsonElement> BodyAsync(HttpContext c)
    {
        try { return (await JsonDocument.ParseAsync(c.Request.Body)).RootElement; }
        catch (JsonException) { return default; }
    }

    public static string? Str(this JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    public static bool? Bool(this JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.GetBoolean() : null;
    public static long? Long(this JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : null;
    public static JsonElement Obj(this JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) ? v : default;

    public static string Ip(HttpContext c) =>
        c.Request.Headers["X-Forwarded-For"].ToString().Split(',')[0].Trim() is { Length: > 0 } forwarded ? forwarded
        : c.Connection.RemoteIpAddress?.ToString() ?? "";
    public static string Device(HttpContext c) => c.Request.Headers["X-ElraTra-Device"].ToString() is { Length: > 0 } d ? d : "Unknown";
    public static string? Bearer(HttpContext c, string scheme = "Bearer") =>
        c.Request.Headers.Authorization.ToString() is var h && h.StartsWith(scheme + " ", StringComparison.OrdinalIgnoreCase) ? h[(scheme.Length + 1)..].Trim() : null;

    /// <summary>The live session of the request's bearer token (callers hold Store.Gate).</summary>
    public static Session? Auth(HttpContext c)
    {
        if (Bearer(c) is not { } token || !Store.Db.Sessions.TryGetValue(token, out var session)) return null;
        if (session.Expires < Store.Now || !Store.Db.Accounts.ContainsKey(session.UserId)) { Store.Db.Sessions.Remove(token); return null; }
        session.LastSeen = Store.Now;
        return session;
    }

    /// <summary>Records a server-side access-history event when the user keeps the history on.</summary>
    public static void Event(string userId, string action, bool success, string source, string device, string ip, string account = "", string sessionId = "")
    {
        if (!Store.Db.Accounts.TryGetValue(userId, out var user) || !user.AccessEnabled) return;
        Store.Db.Events.Add(new AccessEvent { Id = Store.Db.NextEvent++, UserId = userId, Created = Store.Now, Action = action, Success = success ? 1 : 0, Source = source, Device = device, Ip = ip, Account = account, SessionId = sessionId });
    }
}
