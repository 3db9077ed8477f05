// Stands in for the product cloud's account service (cloud-service.example): consent, register and login with
// e-mail codes and passwords, sessions, Yandex and VK sign-in, device codes, account merge and deletion,
// privacy settings and the encrypted sync document (stored opaquely with its revision).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using static Api;

namespace CloudStandIn;

public static partial class CloudAccounts
{
    static readonly string[] Purposes = ["register", "verify", "reset", "merge", "yandex", "vk"];
    const string DeviceAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    public static void Map(RouteGroupBuilder g)
    {
        g.MapGet("/api/auth/consent", () => Results.Json(new { version = ConsentVersion, documentHash = ConsentHash }));
        g.MapPost("/api/auth/code", H(Code));
        g.MapPost("/api/auth/register", H(c => Password(c, true)));
        g.MapPost("/api/auth/login", H(c => Password(c, false)));
        g.MapPost("/api/auth/reset", H(Reset));
        g.MapPost("/api/auth/logout", (HttpContext c) => Locked(c, s =>
        {
            Store.Db.Sessions.Remove(s.Token);
            Event(s.UserId, "auth.logout", true, "server", s.Device, Ip(c), "", s.Id);
            return Results.Json(new { });
        }));
        g.MapPost("/api/auth/enroll", async (HttpContext c) =>
        {
            var key = (await BodyAsync(c)).Str("key");
            return Locked(c, s =>
            {
                if (!TryKey(key)) return Error(400, "AUTH-KEY");
                Store.Db.Accounts[s.UserId].DataKey = key;
                return Results.Json(new { enrolled = true });
            });
        });
        g.MapPost("/api/auth/{provider:regex(^(yandex|vk)$)}/start", Start);
        g.MapPost("/api/auth/{provider:regex(^(yandex|vk)$)}/finish", Finish);
        g.MapPost("/api/auth/{provider:regex(^(yandex|vk)$)}/{action:regex(^(status|unlink)$)}", async (HttpContext c, string provider, string action) =>
        {
            var password = (await BodyAsync(c)).Str("password");
            return Locked(c, s =>
            {
                var user = Store.Db.Accounts[s.UserId];
                if (action == "unlink")
                {
                    if (!PasswordMatches(user, password)) return Results.StatusCode(403);
                    if (provider == "yandex") user.Yandex = null; else user.Vk = null;
                    Event(user.Id, "auth." + provider + ".unlink", true, "server", s.Device, Ip(c), "", s.Id);
                }
                return Results.Json(new { linked = (provider == "yandex" ? user.Yandex : user.Vk) is not null });
            });
        });
        g.MapPost("/api/account/delete", H(Delete));
        g.MapGet("/api/privacy", (HttpContext c) => Locked(c, s => Results.Json(Store.Db.Accounts[s.UserId].Privacy)));
        g.MapPut("/api/privacy", async (HttpContext c) =>
        {
            var body = await BodyAsync(c);
            return Locked(c, s =>
            {
                var user = Store.Db.Accounts[s.UserId];
                if (body.Long("revision") != user.Privacy.Revision) return Error(409, "PRIVACY-CONFLICT");
                if (body.Bool("mail") == true && body.Bool("tokens") != true) return Error(400, "PRIVACY-TOKENS-REQUIRED");
                user.Privacy = new Privacy { Tokens = body.Bool("tokens") ?? false, Calendar = body.Bool("calendar") ?? false, Mail = body.Bool("mail") ?? false, Connections = body.Bool("connections") ?? false, Revision = user.Privacy.Revision + 1 };
                return Results.Json(user.Privacy);
            });
        });
        g.MapGet("/api/sync", (HttpContext c) => Locked(c, s =>
        {
            var user = Store.Db.Accounts[s.UserId];
            return Results.Json(new { revision = user.Revision, document = user.Document });
        }));
        g.MapPut("/api/sync", H(PutSync));
        g.MapPost("/api/auth/merge/prepare", H(Prepare));
        g.MapPost("/api/auth/merge/commit", H(Commit));
        g.MapPost("/api/auth/device/start", H(DeviceStart));
        g.MapPost("/api/auth/device/poll", H(DevicePoll));
        g.MapPost("/api/auth/device/cancel", async (HttpContext c) =>
        {
            var body = await BodyAsync(c);
            lock (Store.Gate)
            {
                if (Store.Db.DeviceFlows.TryGetValue(body.Str("id") ?? "", out var flow) && flow.SecretHash == Store.Sha256(body.Str("secret") ?? ""))
                { flow.Status = "cancelled"; Store.Save(); }
            }
            return Results.Json(new { });
        });
        // The stand-in's own switch for billing: accounts answer unpaid until a test sets this.
        g.MapPut("/stand-in/billing", async (HttpContext c) =>
        {
            var body = await BodyAsync(c);
            lock (Store.Gate)
            {
                var user = Store.Db.Accounts.Values.FirstOrDefault(a => a.Email == body.Str("email")?.Trim().ToLowerInvariant());
                if (user is null) return Error(404);
                user.Paid = body.Bool("paid") ?? false; Store.Save();
                return Results.Json(new { email = user.Email, paid = user.Paid });
            }
        });
    }

    /// <summary>Runs an authenticated handler under the state lock and saves afterwards; 401 without a live session.</summary>
    public static IResult Locked(HttpContext c, Func<Session, IResult> handler)
    {
        lock (Store.Gate)
        {
            if (Auth(c) is not { } session) return Error(401);
            var result = handler(session);
            Store.Save();
            return result;
        }
    }

    static bool TryKey(string? key)
    {
        try { return key is not null && Convert.FromBase64String(key).Length == 32; } catch (FormatException) { return false; }
    }

    static string Hash(string password, string salt) =>
        Convert.ToHexString(Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(salt), 100_000, HashAlgorithmName.SHA256, 32));

    static bool PasswordMatches(Account user, string? password) =>
        user.PasswordHash is null ? password is not null : password is not null && CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(Hash(password, user.PasswordSalt)), Encoding.ASCII.GetBytes(user.PasswordHash));

    static void SetPassword(Account user, string password)
    {
        user.PasswordSalt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
        user.PasswordHash = Hash(password, user.PasswordSalt);
    }

    static bool ConsentOk(JsonElement consent) =>
        consent.Bool("accepted") == true && consent.Str("version") == ConsentVersion && consent.Str("documentHash") == ConsentHash;

    static Account? ByEmail(string? email) => Store.Db.Accounts.Values.FirstOrDefault(a => a.Email == email);

    static Account NewAccount(string email)
    {
        var user = new Account { Id = Guid.NewGuid().ToString("N"), Email = email, EncryptionSalt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16)) };
        Store.Db.Accounts[user.Id] = user;
        return user;
    }

    /// <summary>Opens a session for the user and answers the client's AuthResult.</summary>
    public static IResult Issue(HttpContext c, Account user, string action, bool withKey)
    {
        if (withKey) user.DataKey ??= Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        var session = new Session { Token = Store.Hex(32), Id = Store.Hex(8), UserId = user.Id, Device = Device(c), Ip = Ip(c), Created = Store.Now, LastSeen = Store.Now, Expires = Store.Now + 30 * 86400 };
        Store.Db.Sessions[session.Token] = session;
        if (!user.Devices.Contains(session.Device)) user.Devices.Add(session.Device);
        Event(user.Id, action, true, "server", session.Device, session.Ip, "", session.Id);
        Store.Save();
        return Results.Json(new { userId = user.Id, email = user.Email, token = session.Token, encryptionSalt = user.EncryptionSalt, dataKey = user.DataKey });
    }

    /// <summary>Checks and uses up an e-mail code; five wrong tries spoil the challenge.</summary>
    static bool Verify(string? challengeId, string? code, string email, string purpose)
    {
        if (challengeId is null || !Store.Db.Challenges.TryGetValue(challengeId, out var challenge)) return false;
        if (challenge.Email != email || challenge.Purpose != purpose || challenge.Expires < Store.Now || challenge.Attempts >= 5) return false;
        if (challenge.Code != code?.Trim()) { challenge.Attempts++; return false; }
        Store.Db.Challenges.Remove(challengeId);
        return true;
    }

    static async Task<IResult> Code(HttpContext c)
    {
        var body = await BodyAsync(c);
        var email = body.Str("email")?.Trim().ToLowerInvariant() ?? "";
        var purpose = body.Str("purpose") ?? "";
        if (!System.Net.Mail.MailAddress.TryCreate(email, out _) || !Purposes.Contains(purpose)) return Error(400);
        lock (Store.Gate)
        {
            if (Store.Db.Challenges.Values.Any(x => x.Email == email && x.Purpose == purpose && x.Sent > Store.Now - 30)) return Error(429);
            foreach (var old in Store.Db.Challenges.Values.Where(x => x.Expires < Store.Now || (x.Email == email && x.Purpose == purpose)).ToList())
                Store.Db.Challenges.Remove(old.Id);
            var challenge = new Challenge { Id = Store.Hex(16), Email = email, Purpose = purpose, Code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6"), Sent = Store.Now, Expires = Store.Now + 600 };
            Store.Db.Challenges[challenge.Id] = challenge;
            Store.Save();
            Store.Outbox("mail", email, $"VelriLia ID code {challenge.Code} (purpose {purpose}, challenge {challenge.Id})");
            return Results.Json(new { challengeId = challenge.Id, expiresIn = 600, retryAfter = 30 });
        }
    }

    static async Task<IResult> Password(HttpContext c, bool register)
    {
        var body = await BodyAsync(c);
        var email = body.Str("email")?.Trim().ToLowerInvariant() ?? "";
        var password = body.Str("password") ?? "";
        if (register && !ConsentOk(body.Obj("consent"))) return Error(400, "CONSENT-REQUIRED");
        if (!System.Net.Mail.MailAddress.TryCreate(email, out _) || password.Length is < 6 or > 128) return Error(400);
        if (body.Long("dataFormat") != 2) return Error(400, "AUTH-UPGRADE");
        lock (Store.Gate)
        {
            var user = ByEmail(email);
            if (register)
            {
                if (user is not null) return Error(409);
                if (body.Str("challengeId") is null) return Error(403, "AUTH-VERIFY", email);
                if (!Verify(body.Str("challengeId"), body.Str("code"), email, "register")) { Store.Save(); return Error(400, "AUTH-CODE"); }
                user = NewAccount(email);
                SetPassword(user, password);
                return Issue(c, user, "auth.register", false);
            }
            if (user is null || user.PasswordHash is null || !PasswordMatches(user, password))
            {
                if (user is not null) { Event(user.Id, "auth.login", false, "server", Device(c), Ip(c)); Store.Save(); }
                return Error(401);
            }
            // A device this account has not signed in from before proves the mailbox first.
            if (!user.Devices.Contains(Device(c)))
            {
                if (body.Str("challengeId") is null) return Error(403, "AUTH-VERIFY", email);
                if (!Verify(body.Str("challengeId"), body.Str("code"), email, "verify")) { Store.Save(); return Error(400, "AUTH-CODE"); }
            }
            return Issue(c, user, "auth.login", false);
        }
    }

    static async Task<IResult> Reset(HttpContext c)
    {
        var body = await BodyAsync(c);
        var email = body.Str("email")?.Trim().ToLowerInvariant() ?? "";
        var password = body.Str("password") ?? "";
        if (password.Length is < 6 or > 128) return Error(400);
        lock (Store.Gate)
        {
            var ok = Verify(body.Str("challengeId"), body.Str("code"), email, "reset");
            Store.Save();
            if (!ok) return Error(400, "AUTH-CODE");
            if (ByEmail(email) is not { } user) return Error(400, "AUTH-RESET");
            SetPassword(user, password);
            foreach (var s in Store.Db.Sessions.Values.Where(s => s.UserId == user.Id).ToList()) Store.Db.Sessions.Remove(s.Token);
            if (!user.Devices.Contains(Device(c))) user.Devices.Add(Device(c));
            return Issue(c, user, "auth.reset", false);
        }
    }

    static async Task<IResult> Start(HttpContext c, string provider)
    {
        var body = await BodyAsync(c);
        if (!ConsentOk(body.Obj("consent"))) return Error(400, "CONSENT-REQUIRED");
        lock (Store.Gate)
        {
            var link = Bearer(c) is null ? null : Auth(c);
            if (Bearer(c) is not null && link is null) return Error(401);
            var flow = new Flow { Id = Store.Hex(16), Kind = provider, LinkUserId = link?.UserId, Expires = Store.Now + 600 };
            Store.Db.Flows[flow.Id] = flow;
            Store.Save();
            var url = provider == "yandex"
                ? $"https://oauth.yandex.ru/authorize?response_type=code&client_id={Yandex.CloudClient}&force_confirm=yes&state={flow.Id}&redirect_uri=https%3A%2F%2Foauth.yandex.ru%2Fverification_code"
                : $"https://id.vk.ru/authorize?response_type=code&client_id={Yandex.CloudClient}&state={flow.Id}&code_challenge_method=S256&code_challenge={Store.Hex(16)}";
            return provider == "yandex" ? Results.Json(new { flowId = flow.Id, url }) : Results.Json(new { flowId = flow.Id, url, expiresIn = 600 });
        }
    }

    static async Task<IResult> Finish(HttpContext c, string provider)
    {
        var body = await BodyAsync(c);
        lock (Store.Gate)
        {
            if (!Store.Db.Flows.TryGetValue(body.Str("flowId") ?? "", out var flow) || flow.Kind != provider || flow.Expires < Store.Now) return Error(400, "AUTH-OAUTH");
            if (provider == "yandex" && flow.Email is null)
            {
                // The cloud trades the pasted code at Yandex (here: the stand-in's own OAuth store) for the e-mail.
                if (!Store.Db.OAuthCodes.Remove(body.Str("oauthCode")?.Trim() ?? "", out var grant) || grant.ClientId != Yandex.CloudClient || grant.Expires < Store.Now)
                { Store.Save(); return Error(400, "AUTH-OAUTH"); }
                flow.Email = grant.Email;
            }
            if (flow.Email is null) return Results.StatusCode(202);
            Func<Account, string?> linked = provider == "yandex" ? a => a.Yandex : a => a.Vk;
            Action<Account> bind = provider == "yandex" ? a => a.Yandex = flow.Email : a => a.Vk = flow.Email;
            var owner = Store.Db.Accounts.Values.FirstOrDefault(a => linked(a) == flow.Email);
            Account user;
            if (flow.LinkUserId is not null)
            {
                if (owner is not null && owner.Id != flow.LinkUserId) return Error(409, provider == "yandex" ? "AUTH-YANDEX-LINKED" : "AUTH-VK-LINKED");
                user = Store.Db.Accounts[flow.LinkUserId];
            }
            else if (owner is not null) user = owner;
            else if (ByEmail(flow.Email) is { } existing)
            {
                // An account already holds this address: its mailbox must confirm before the provider is bound to it.
                if (body.Str("challengeId") is null) return Error(403, provider == "yandex" ? "AUTH-YANDEX-VERIFY" : "AUTH-VK-VERIFY", existing.Email);
                if (!Verify(body.Str("challengeId"), body.Str("code"), existing.Email, provider)) { Store.Save(); return Error(400, "AUTH-CODE"); }
                user = existing;
            }
            else user = NewAccount(flow.Email);
            bind(user);
            Store.Db.Flows.Remove(flow.Id);
            return Issue(c, user, "auth." + provider, true);
        }
    }

    static async Task<IResult> Delete(HttpContext c)
    {
        var body = await BodyAsync(c);
        return Locked(c, s =>
        {
            var user = Store.Db.Accounts[s.UserId];
            if (!PasswordMatches(user, body.Str("password"))) return Results.StatusCode(403);
            var scope = body.Str("scope");
            if (body.Str("confirmation") != "DELETE" || scope is not ("all" or "office") || (scope == "all" && string.IsNullOrWhiteSpace(body.Str("confirmationText")))) return Error(400);
            Store.Db.Events.RemoveAll(e => e.UserId == user.Id);
            var storage = Path.Combine(Store.Data, "storage", user.Id);
            if (Directory.Exists(storage)) Directory.Delete(storage, true);
            foreach (var session in Store.Db.Sessions.Values.Where(x => x.UserId == user.Id).ToList()) Store.Db.Sessions.Remove(session.Token);
            if (scope == "all") Store.Db.Accounts.Remove(user.Id);
            Store.Outbox("mail", user.Email, $"VelriLia ID: {(scope == "all" ? "account deleted" : "office data deleted")}");
            return Results.Json(new { deleted = scope });
        });
    }

    static async Task<IResult> PutSync(HttpContext c)
    {
        var body = await BodyAsync(c);
        return Locked(c, s =>
        {
            var user = Store.Db.Accounts[s.UserId];
            var requestId = body.Str("requestId") ?? "";
            if (!HexId().IsMatch(requestId) || body.Long("dataFormat") != 1 || body.Str("document") is not { } document) return Error(400);
            // A replay of the exchange that was committed last is answered as before.
            if (requestId == user.LastRequestId) return Results.Json(new { revision = user.Revision });
            if (body.Long("baseRevision") != user.Revision) return Error(409);
            if (body.Long("privacyRevision") != user.Privacy.Revision) return Error(412, "PRIVACY-CONFLICT");
            if (document.Length > 16 * 1024 * 1024) return Error(413);
            try { if (Convert.FromBase64String(document).Length < 28) return Error(400); }
            catch (FormatException) { return Error(400); }
            user.Document = document; user.Revision++; user.LastRequestId = requestId;
            return Results.Json(new { revision = user.Revision });
        });
    }

    /// <summary>The record keys of a user's sync document, opened with the enrolled data key; null when it cannot be read.</summary>
    static Dictionary<string, string>? Records(Account user)
    {
        if (user.Document is null) return [];
        if (user.DataKey is null) return null;
        try
        {
            var blob = Convert.FromBase64String(user.Document);
            var plain = new byte[blob.Length - 28];
            using var aes = new AesGcm(Convert.FromBase64String(user.DataKey), 16);
            aes.Decrypt(blob.AsSpan(0, 12), blob.AsSpan(28), blob.AsSpan(12, 16), plain, Encoding.UTF8.GetBytes("elratra-sync-v1:" + user.Id));
            using var doc = JsonDocument.Parse(plain);
            return doc.RootElement.GetProperty("Records").EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetString() ?? "");
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or JsonException or KeyNotFoundException or OverflowException) { return null; }
    }

    static string Seal(Dictionary<string, string> records, Account user)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(new { Version = 1, Records = records });
        var blob = new byte[28 + plain.Length];
        RandomNumberGenerator.Fill(blob.AsSpan(0, 12));
        using var aes = new AesGcm(Convert.FromBase64String(user.DataKey!), 16);
        aes.Encrypt(blob.AsSpan(0, 12), plain, blob.AsSpan(28), blob.AsSpan(12, 16), Encoding.UTF8.GetBytes("elratra-sync-v1:" + user.Id));
        return Convert.ToBase64String(blob);
    }

    static async Task<IResult> Prepare(HttpContext c)
    {
        var body = await BodyAsync(c);
        return Locked(c, s =>
        {
            var user = Store.Db.Accounts[s.UserId];
            var other = ByEmail(body.Str("email")?.Trim().ToLowerInvariant());
            if (other?.Id == user.Id) return Error(400, "MERGE-SAME");
            if (!Verify(body.Obj("currentAccount").Str("emailVerificationChallengeId"), body.Obj("currentAccount").Str("emailVerificationCode"), user.Email, "merge")) return Error(400, "AUTH-CODE");
            if (other is null) return Error(404, "MERGE-NOT-FOUND");
            if (!Verify(body.Obj("otherAccount").Str("emailVerificationChallengeId"), body.Obj("otherAccount").Str("emailVerificationCode"), other.Email, "merge")) return Error(400, "AUTH-CODE");
            if (Records(user) is not { } mine || Records(other) is not { } theirs) return Error(409, "MERGE-DATA");
            var flow = new MergeFlow { Id = Store.Hex(16), UserId = user.Id, OtherId = other.Id, OtherPrimary = body.Bool("otherPrimary") ?? false, RevA = user.Revision, RevB = other.Revision, Expires = Store.Now + 900 };
            Store.Db.Merges[flow.Id] = flow;
            var all = mine.Keys.Union(theirs.Keys).ToList();
            int Count(string prefix) => all.Count(k => k.StartsWith(prefix, StringComparison.Ordinal));
            return Results.Json(new
            {
                flowId = flow.Id,
                primaryEmail = flow.OtherPrimary ? other.Email : user.Email,
                counts = new { entries = Count("entry/"), groups = Count("calendar-group/"), mailAccounts = Count("mail/"), folders = Count("folder/") },
                mailConflicts = mine.Keys.Count(k => k.StartsWith("mail/", StringComparison.Ordinal) && theirs.ContainsKey(k)),
            });
        });
    }

    static async Task<IResult> Commit(HttpContext c)
    {
        var body = await BodyAsync(c);
        lock (Store.Gate)
        {
            if (Auth(c) is not { } s) return Error(401);
            if (!Store.Db.Merges.Remove(body.Str("flowId") ?? "", out var flow) || flow.UserId != s.UserId || body.Str("confirmation") != "MERGE") return Error(404, "MERGE-NOT-FOUND");
            Store.Save();
            if (flow.Expires < Store.Now) return Error(410, "MERGE-EXPIRED");
            if (!Store.Db.Accounts.TryGetValue(flow.OtherId, out var other)) return Error(404, "MERGE-NOT-FOUND");
            var user = Store.Db.Accounts[flow.UserId];
            if (user.Revision != flow.RevA || other.Revision != flow.RevB) return Error(409, "MERGE-CHANGED");
            var (primary, secondary) = flow.OtherPrimary ? (other, user) : (user, other);
            var files = Path.Combine(Store.Data, "storage", secondary.Id);
            if (Directory.Exists(files) && Directory.EnumerateFileSystemEntries(files).Any()) return Error(409, "STORAGE-MERGE");
            if (Records(primary) is not { } records || Records(secondary) is not { } extra) return Error(409, "MERGE-DATA");
            foreach (var (key, value) in extra) records.TryAdd(key, value);
            primary.DataKey ??= Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            primary.Document = Seal(records, primary); primary.Revision++;
            primary.Yandex ??= secondary.Yandex; primary.Vk ??= secondary.Vk;
            primary.Devices = primary.Devices.Union(secondary.Devices).ToList();
            primary.Paid |= secondary.Paid;
            Store.Db.Accounts.Remove(secondary.Id);
            foreach (var session in Store.Db.Sessions.Values.Where(x => x.UserId == secondary.Id).ToList()) Store.Db.Sessions.Remove(session.Token);
            Store.Outbox("mail", secondary.Email, $"VelriLia ID: account merged into {primary.Email}");
            return Issue(c, primary, "auth.merge", true);
        }
    }

    static async Task<IResult> DeviceStart(HttpContext c)
    {
        var body = await BodyAsync(c);
        var email = body.Str("email")?.Trim().ToLowerInvariant() ?? "";
        var hash = body.Str("secretHash") ?? "";
        if (!System.Net.Mail.MailAddress.TryCreate(email, out _) || !Regex.IsMatch(hash, "^[0-9a-f]{64}$")) return Error(400);
        lock (Store.Gate)
        {
            var code = string.Concat(Enumerable.Range(0, 10).Select(_ => DeviceAlphabet[RandomNumberGenerator.GetInt32(DeviceAlphabet.Length)]));
            var flow = new DeviceFlow { Id = Store.Hex(16), Code = code, Email = email, SecretHash = hash, Challenge = Store.Hex(16), Device = Device(c), Ip = Ip(c), Created = Store.Now, Expires = Store.Now + 600 };
            Store.Db.DeviceFlows[flow.Id] = flow;
            Store.Save();
            return Results.Json(new { id = flow.Id, code, expires = flow.Expires });
        }
    }

    static async Task<IResult> DevicePoll(HttpContext c)
    {
        var body = await BodyAsync(c);
        lock (Store.Gate)
        {
            if (!Store.Db.DeviceFlows.TryGetValue(body.Str("id") ?? "", out var flow) || flow.SecretHash != Store.Sha256(body.Str("secret") ?? "")) return Error(404);
            if (flow.Expires < Store.Now || flow.Status is "cancelled" or "done") return Error(410);
            if (flow.Status != "approved") return Results.Json(new { status = flow.Status });
            flow.Status = "done";
            if (ByEmail(flow.Email) is not { } user) return Error(410);
            if (!user.Devices.Contains(Device(c))) user.Devices.Add(Device(c));
            return Issue(c, user, "auth.device", true);
        }
    }

    [GeneratedRegex("^[0-9a-f]{32}$")]
    private static partial Regex HexId();
}
