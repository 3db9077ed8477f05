// Stands in for Yandex OAuth (oauth.yandex.ru: the consent page the user opens, /token), the Yandex profile
// (login.yandex.ru/info), Yandex Disk (cloud-api.yandex.net/v1/disk/resources, with real files under <data>/disk
// and its upload/download hosts), the VK ID and Telegram pages that a user opens in the browser, and a token-info
// call for mail and CalDAV servers that check Yandex OAuth tokens (GET /oauth2/tokeninfo?access_token=...).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using static Api;

namespace CloudStandIn;

public static class Yandex
{
    public const string CloudClient = "elratra-id", TelegramBot = "VelriLia_bot";
    static string YandexUser => Environment.GetEnvironmentVariable("CLOUD_STANDIN_YANDEX_USER") ?? "ann@yandex.ru";
    static string VkUser => Environment.GetEnvironmentVariable("CLOUD_STANDIN_VK_USER") ?? "eve@mail.ru";
    static readonly ConcurrentDictionary<string, (string Path, bool Overwrite, long Expires)> Transfers = new();

    static IResult Page(string text) => Results.Content($"<!doctype html><meta charset=utf-8><title>{text}</title><p id=result>{System.Net.WebUtility.HtmlEncode(text)}</p>", "text/html; charset=utf-8");

    public static void Map(WebApplication app)
    {
        // The consent page: the stand-in user (login_hint, else the default) allows access at once.
        app.MapGet("/authorize", (HttpContext c, string? client_id, string? code_challenge, string? code_challenge_method, string? login_hint, string? state) =>
        {
            if (string.IsNullOrEmpty(client_id) || (code_challenge is not null && code_challenge_method != "S256")) return Results.BadRequest();
            var code = RandomNumberGenerator.GetInt32(1_000_000, 10_000_000).ToString();
            lock (Store.Gate)
            {
                Store.Db.OAuthCodes[code] = new OAuthGrant { Email = (login_hint ?? YandexUser).Trim().ToLowerInvariant(), ClientId = client_id, Challenge = code_challenge ?? "", Expires = Store.Now + 600 };
                Store.Save();
            }
            return Results.Redirect("https://oauth.yandex.ru/verification_code?code=" + code + (state is null ? "" : "&state=" + Uri.EscapeDataString(state)));
        }).RequireHost("oauth.yandex.ru");
        app.MapGet("/verification_code", (string? code) => Page(code ?? "")).RequireHost("oauth.yandex.ru");
        app.MapPost("/token", async (HttpContext c) =>
        {
            var form = await c.Request.ReadFormAsync();
            // Only the authorization_code grant is accepted, and the answer carries no
            // refresh_token, while Yandex OAuth also serves the refresh_token grant and returns a
            // refresh_token alongside each access token.
            if (form["grant_type"] != "authorization_code") return Results.Json(new { error = "unsupported_grant_type" }, statusCode: 400);
            lock (Store.Gate)
            {
                if (!Store.Db.OAuthCodes.Remove(form["code"].ToString(), out var grant) || grant.Expires < Store.Now)
                { Store.Save(); return Results.Json(new { error = "invalid_grant", error_description = "Code has expired" }, statusCode: 400); }
                if (grant.ClientId != form["client_id"]) return Results.Json(new { error = "invalid_client" }, statusCode: 400);
                var verifier = form["code_verifier"].ToString();
                if (grant.Challenge.Length > 0 && Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_') != grant.Challenge)
                { Store.Save(); return Results.Json(new { error = "invalid_grant", error_description = "Code verifier mismatch" }, statusCode: 400); }
                var token = "y0_" + Store.Hex(24);
                Store.Db.OAuthTokens[token] = new OAuthGrant { Email = grant.Email, ClientId = grant.ClientId, Expires = Store.Now + 31_536_000 };
                Store.Save();
                return Results.Json(new { access_token = token, token_type = "bearer", expires_in = 31_536_000 });
            }
        }).RequireHost("oauth.yandex.ru");
        app.MapGet("/info", (HttpContext c) => Owner(c) is { } email
            ? Results.Json(new { id = Store.Sha256(email)[..16], login = email.Split('@')[0], default_email = email, emails = new[] { email } })
            : Results.Json(new { error = "invalid_token" }, statusCode: 401)).RequireHost("login.yandex.ru");
        // The CalDAV front (nginx auth_request) takes the token's user from the X-Email header.
        app.MapGet("/oauth2/tokeninfo", (HttpContext c, string? access_token) =>
        {
            lock (Store.Gate)
            {
                if (!Store.Db.OAuthTokens.TryGetValue(access_token ?? "", out var g) || g.Expires <= Store.Now) return Results.Json(new { active = false }, statusCode: 401);
                c.Response.Headers["X-Email"] = g.Email;
                return Results.Json(new { active = true, email = g.Email });
            }
        });

        var disk = app.MapGroup("/v1/disk/resources").RequireHost("cloud-api.yandex.net");
        disk.MapGet("", List);
        disk.MapPut("", (HttpContext c, string? path) => Disk(c, path, (file, _) =>
        {
            if (File.Exists(file) || Directory.Exists(file)) return Error("DiskPathPointsToExistentDirectoryError", 409);
            if (!Directory.Exists(Path.GetDirectoryName(file))) return Error("DiskPathDoesntExistsError", 409);
            Directory.CreateDirectory(file);
            return Results.Json(new { href = "https://cloud-api.yandex.net/v1/disk/resources?path=" + Uri.EscapeDataString(path!), method = "GET", templated = false }, statusCode: 201);
        }));
        disk.MapDelete("", (HttpContext c, string? path) => Disk(c, path, (file, root) =>
        {
            if (file == root) return Error("FieldValidationError", 400);
            // The resource is removed for good and at once with 204, while Yandex Disk moves it to
            // the Trash unless permanently=true is given, and may answer 202 with an operation
            // link when it deletes a non-empty folder in the background.
            if (Directory.Exists(file)) Directory.Delete(file, true);
            else if (File.Exists(file)) File.Delete(file);
            else return Error("DiskNotFoundError", 404);
            return Results.NoContent();
        }));
        disk.MapPost("/move", (HttpContext c, string? path, string? from, string? overwrite) => Disk(c, from, (source, root) =>
        {
            if (Map(root, path) is not { } target || source == root) return Error("FieldValidationError", 400);
            if (!File.Exists(source) && !Directory.Exists(source)) return Error("DiskNotFoundError", 404);
            if ((File.Exists(target) || Directory.Exists(target)) && overwrite != "true") return Error("DiskResourceAlreadyExistsError", 409);
            if (!Directory.Exists(Path.GetDirectoryName(target))) return Error("DiskPathDoesntExistsError", 409);
            // The move always finishes before the 201 answer, while Yandex Disk may answer 202
            // with an operation link and move a folder in the background.
            if (Directory.Exists(source)) Directory.Move(source, target); else File.Move(source, target, true);
            return Results.Json(new { href = "https://cloud-api.yandex.net/v1/disk/resources?path=" + Uri.EscapeDataString(path!), method = "GET", templated = false }, statusCode: 201);
        }));
        disk.MapGet("/upload", (HttpContext c, string? path, string? overwrite) => Disk(c, path, (file, _) =>
        {
            if (Directory.Exists(file) || (File.Exists(file) && overwrite != "true")) return Error("DiskResourceAlreadyExistsError", 409);
            if (!Directory.Exists(Path.GetDirectoryName(file))) return Error("DiskPathDoesntExistsError", 409);
            var id = Store.Hex(16);
            Transfers[id] = (file, overwrite == "true", Store.Now + 1800);
            return Results.Json(new { operation_id = id, href = "https://uploader.disk.yandex.net/upload-target/" + id, method = "PUT", templated = false });
        }));
        disk.MapGet("/download", (HttpContext c, string? path) => Disk(c, path, (file, _) =>
        {
            if (!File.Exists(file)) return Error("DiskNotFoundError", 404);
            var id = Store.Hex(16);
            Transfers[id] = (file, false, Store.Now + 1800);
            return Results.Json(new { href = "https://downloader.disk.yandex.net/disk/" + id + "?filename=" + Uri.EscapeDataString(Path.GetFileName(file)), method = "GET", templated = false });
        }));
        app.MapPut("/upload-target/{id}", async (HttpContext c, string id) =>
        {
            if (!Transfers.TryRemove(id, out var t) || t.Expires < Store.Now) return Results.NotFound();
            if (File.Exists(t.Path) && !t.Overwrite) return Results.StatusCode(412);
            var temp = t.Path + "." + Store.Hex(6) + ".part";
            await using (var file = File.Create(temp)) await c.Request.Body.CopyToAsync(file);
            File.Move(temp, t.Path, true);
            return Results.StatusCode(201);
        }).RequireHost("uploader.disk.yandex.net");
        app.MapGet("/disk/{id}", (string id) => Transfers.TryGetValue(id, out var t) && t.Expires > Store.Now && File.Exists(t.Path)
            ? Results.File(t.Path, "application/octet-stream", enableRangeProcessing: true) : Results.NotFound()).RequireHost("downloader.disk.yandex.net");

        // VK ID: opening the sign-in link completes the flow for the stand-in user (login_hint, else the default).
        app.MapGet("/authorize", (string? state, string? login_hint) =>
        {
            lock (Store.Gate)
            {
                if (!Store.Db.Flows.TryGetValue(state ?? "", out var flow) || flow.Kind != "vk" || flow.Expires < Store.Now) return Page("VK ID: unknown or expired sign-in");
                flow.Email = (login_hint ?? VkUser).Trim().ToLowerInvariant();
                Store.Save();
                return Page("VK ID: signed in as " + flow.Email);
            }
        }).RequireHost("id.vk.ru");
        // Telegram: opening the bot link (the user's /start) connects the chat to the account that asked for the link.
        app.MapGet("/" + TelegramBot, (string? start) =>
        {
            lock (Store.Gate)
            {
                if (string.IsNullOrEmpty(start) || Store.Db.Accounts.Values.FirstOrDefault(a => a.Telegram.LinkToken == start) is not { } user) return Page("Telegram: unknown link");
                user.Telegram.Chat = "chat-" + Store.Sha256(user.Id)[..10];
                user.Telegram.LinkToken = null;
                Store.Save();
                Store.Outbox("telegram", user.Telegram.Chat, $"bot connected for {user.Email}");
                return Page("Telegram: connected");
            }
        }).RequireHost("t.me");
    }

    /// <summary>
    /// The description repeats the error code, while Yandex Disk gives a readable message and
    /// description next to the error code.
    /// </summary>
    static IResult Error(string error, int status) => Results.Json(new { error, description = error }, statusCode: status);

    /// <summary>The e-mail of a live Yandex OAuth token ("Authorization: OAuth ...").</summary>
    static string? Owner(HttpContext c)
    {
        lock (Store.Gate)
            return Bearer(c, "OAuth") is { } token && Store.Db.OAuthTokens.TryGetValue(token, out var grant) && grant.Expires > Store.Now ? grant.Email : null;
    }

    /// <summary>The local path of a "disk:/..." path inside the owner's folder, or null when it would leave it.</summary>
    static string? Map(string root, string? path)
    {
        if (path is null || !path.StartsWith("disk:/", StringComparison.Ordinal)) return null;
        var parts = path["disk:/".Length..].Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Any(p => p is "." or ".." || p.Contains('\\') || p.Any(char.IsControl))) return null;
        return parts.Length == 0 ? root : Path.Combine([root, .. parts]);
    }

    static IResult Disk(HttpContext c, string? path, Func<string, string, IResult> action)
    {
        if (Owner(c) is not { } email) return Error("UnauthorizedError", 401);
        var root = Store.Folder("disk", email);
        return Map(root, path) is { } file ? action(file, root) : Error("FieldValidationError", 400);
    }

    static IResult List(HttpContext c, string? path, int? limit, int? offset) => Disk(c, path, (file, root) =>
    {
        string Name(string p) => "disk:/" + (p == root ? "" : Path.GetRelativePath(root, p).Replace('\\', '/'));
        object Item(FileSystemInfo i) => i is FileInfo f
            ? new { path = Name(f.FullName), name = f.Name, type = "file", size = f.Length, md5 = Convert.ToHexString(MD5.HashData(File.ReadAllBytes(f.FullName))).ToLowerInvariant(), modified = f.LastWriteTimeUtc.ToString("yyyy-MM-ddTHH:mm:ss+00:00") }
            : (object)new { path = Name(i.FullName), name = i.Name, type = "dir", modified = i.LastWriteTimeUtc.ToString("yyyy-MM-ddTHH:mm:ss+00:00") };
        if (File.Exists(file)) return Results.Json(Item(new FileInfo(file)));
        if (!Directory.Exists(file)) return Error("DiskNotFoundError", 404);
        // Items come in ordinal name order, and no sort parameter is read, while Yandex Disk
        // accepts sort to choose the order.
        var all = new DirectoryInfo(file).EnumerateFileSystemInfos().Where(i => !i.Name.EndsWith(".part")).OrderBy(i => i.Name, StringComparer.Ordinal).ToList();
        var start = Math.Max(0, offset ?? 0);
        var items = all.Skip(start).Take(Math.Clamp(limit ?? 20, 1, 1000)).Select(Item).ToList();
        return Results.Json(new { path = path == "disk:/" ? "disk:/" : Name(file), name = file == root ? "disk" : Path.GetFileName(file), type = "dir", _embedded = new { items, total = all.Count, limit = limit ?? 20, offset = start, path } });
    });
}
