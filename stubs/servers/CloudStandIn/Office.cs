// Stands in for the access history (office.example), the device-login approval API (api.example), the support-log
// and performance upload (reports.example) and the error-report upload (diagnostics.example).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using static Api;

namespace CloudStandIn;

public static class Office
{
    const int EventPage = 50;

    public static void Map(WebApplication app)
    {
        var office = app.MapGroup("/api/access").RequireHost("office.example");
        office.MapGet("", (HttpContext c) => CloudAccounts.Locked(c, s => Results.Json(new { enabled = Store.Db.Accounts[s.UserId].AccessEnabled })));
        office.MapPut("", async (HttpContext c) =>
        {
            var enabled = (await BodyAsync(c)).Bool("enabled");
            return CloudAccounts.Locked(c, s =>
            {
                if (enabled is null) return Error(400);
                Store.Db.Accounts[s.UserId].AccessEnabled = enabled.Value;
                return Results.Json(new { enabled });
            });
        });
        office.MapGet("/events", (HttpContext c, long? before) => CloudAccounts.Locked(c, s =>
        {
            var events = Store.Db.Events.Where(e => e.UserId == s.UserId && (before is null || e.Id < before)).OrderByDescending(e => e.Id).Take(EventPage + 1).ToList();
            var more = events.Count > EventPage;
            var page = events.Take(EventPage).Select(e => new { e.Id, e.Created, e.Action, e.Success, e.Source, e.Device, e.Ip, e.Account, e.SessionId }).ToList();
            return Results.Json(new { events = page, next = more ? page[^1].Id : (long?)null, more });
        }));
        office.MapPost("/events", async (HttpContext c) =>
        {
            var body = await BodyAsync(c);
            return CloudAccounts.Locked(c, s =>
            {
                var user = Store.Db.Accounts[s.UserId];
                if (body.Obj("items") is not { ValueKind: JsonValueKind.Array } items || items.GetArrayLength() is < 1 or > 32) return Error(400);
                if (!user.AccessEnabled) return Results.Json(new { stored = 0 });
                foreach (var item in items.EnumerateArray())
                    Event(user.Id, (item.Str("action") ?? "").Length is > 0 and <= 64 ? item.Str("action")! : "unknown", item.Bool("success") ?? false, "device", Device(c), Ip(c), item.Str("account") ?? "", s.Id);
                return Results.Json(new { stored = items.GetArrayLength() });
            });
        });
        office.MapDelete("/events", (HttpContext c) => CloudAccounts.Locked(c, s => Results.Json(new { removed = Store.Db.Events.RemoveAll(e => e.UserId == s.UserId) })));
        office.MapGet("/sessions", (HttpContext c) => CloudAccounts.Locked(c, s => Results.Json(new
        {
            sessions = Store.Db.Sessions.Values.Where(x => x.UserId == s.UserId).OrderByDescending(x => x.LastSeen)
                .Select(x => new { id = x.Id, device = x.Device, ip = x.Ip, lastSeen = (long?)x.LastSeen, expires = x.Expires, current = x.Token == s.Token }),
        })));
        office.MapPost("/revoke", async (HttpContext c) =>
        {
            var id = (await BodyAsync(c)).Str("id");
            return CloudAccounts.Locked(c, s =>
            {
                if (Store.Db.Sessions.Values.FirstOrDefault(x => x.UserId == s.UserId && x.Id == id) is not { } target) return Results.StatusCode(404);
                Store.Db.Sessions.Remove(target.Token);
                Event(s.UserId, "auth.revoke", true, "server", s.Device, Ip(c), "", target.Id);
                return Results.Json(new { revoked = id });
            });
        });

        var approval = app.MapGroup("/api/auth/device").RequireHost("api.example");
        approval.MapPost("/pending", (HttpContext c) => CloudAccounts.Locked(c, s =>
        {
            var email = Store.Db.Accounts[s.UserId].Email;
            return Results.Json(new { requests = Store.Db.DeviceFlows.Values.Where(f => f.Email == email && f.Status == "pending" && f.Expires > Store.Now).OrderBy(f => f.Created).Select(Request) });
        }));
        approval.MapPost("/lookup", async (HttpContext c) =>
        {
            var code = (await BodyAsync(c)).Str("code");
            return CloudAccounts.Locked(c, s => Find(s, code) is { } flow ? Results.Json(Request(flow)) : Results.StatusCode(404));
        });
        approval.MapPost("/key", async (HttpContext c) =>
        {
            var key = (await BodyAsync(c)).Str("publicKey");
            return CloudAccounts.Locked(c, s =>
            {
                try
                {
                    using var ecdsa = ECDsa.Create();
                    ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key ?? ""), out _);
                    if (ecdsa.KeySize != 256) return Error(400);
                }
                catch (Exception ex) when (ex is FormatException or CryptographicException) { return Error(400); }
                Store.Db.Accounts[s.UserId].ApprovalKey = key;
                return Results.Json(new { stored = true });
            });
        });
        approval.MapPost("/{action:regex(^(approve|deny)$)}", async (HttpContext c, string action) =>
        {
            var body = await BodyAsync(c);
            return CloudAccounts.Locked(c, s =>
            {
                var user = Store.Db.Accounts[s.UserId];
                if (Find(s, body.Str("code")) is not { } flow) return Results.StatusCode(404);
                if (user.ApprovalKey is null) return Results.StatusCode(403);
                using var ecdsa = ECDsa.Create();
                ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(user.ApprovalKey), out _);
                var text = Encoding.UTF8.GetBytes($"elratra-device-v1\nelratra-office\n{flow.Id}\n{flow.Challenge}\n{action}");
                byte[] signature;
                try { signature = Convert.FromBase64String(body.Str("signature") ?? ""); } catch (FormatException) { return Results.StatusCode(400); }
                if (!ecdsa.VerifyData(text, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)) return Results.StatusCode(403);
                flow.Status = action == "approve" ? "approved" : "denied";
                Event(user.Id, "auth.device." + action, true, "server", flow.Device, flow.Ip, "", s.Id);
                return Results.Json(new { status = flow.Status });
            });
        });

        app.MapPost("/api/reports", H(c => Report(c, "support-log", true))).RequireHost("reports.example");
        app.MapPost("/api/performance", H(c => Report(c, "performance", false))).RequireHost("reports.example");
        app.MapPost("/api/reports", H(c => Report(c, "error-report", false))).RequireHost("diagnostics.example");
    }

    static object Request(DeviceFlow f) => new { id = f.Id, code = f.Code, challenge = f.Challenge, device = f.Device, ip = f.Ip, created = f.Created, expires = f.Expires };

    static DeviceFlow? Find(Session s, string? code)
    {
        var email = Store.Db.Accounts[s.UserId].Email;
        return Store.Db.DeviceFlows.Values.FirstOrDefault(f => f.Code == code && f.Email == email && f.Status == "pending" && f.Expires > Store.Now);
    }

    /// <summary>Keeps each report once (by its id) as a JSON line under reports/; support logs also go to the outbox.</summary>
    static async Task<IResult> Report(HttpContext c, string kind, bool outbox)
    {
        var body = await BodyAsync(c);
        var id = body.Str("id") ?? "";
        if (body.ValueKind != JsonValueKind.Object || !Regex.IsMatch(id, "^[0-9a-fA-F]{32}$")) return Error(400);
        if (kind != "performance" && (body.Str("code") is null || body.Str("version") is null)) return Error(400);
        lock (Store.Gate)
        {
            if (!Store.Db.Received.Add(kind + ":" + id)) return Results.Json(new { id, duplicate = true });
            Store.Save();
            File.AppendAllText(Path.Combine(Store.Folder("reports"), kind + ".jsonl"), body.GetRawText().ReplaceLineEndings(" ") + "\n");
        }
        if (outbox) Store.Outbox("support-log", "support", $"id={id} code={body.Str("code")} stage={body.Str("stage")} version={body.Str("version")} exception={body.Str("exceptionType")}");
        return Results.Json(new { id });
    }
}
