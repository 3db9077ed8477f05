// Stands in for the product cloud's services (cloud-service.example): feedback, translation, document preview,
// mail antivirus, the product cloud's storage and the Telegram / push notification settings. The built-in assistant
// route is in Assistant.cs. "#status=NNN" in a feedback message answers that error.
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using MimeKit;
using static Api;

namespace CloudStandIn;

public static partial class CloudServices
{
    const long FreeTranslationChars = 200_000, PaidQuota = 10_000_000_000, MaxFile = 100_000_000;
    const int MaxFiles = 10_000, PageSize = 100;
    const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";

    public static void Map(RouteGroupBuilder g)
    {
        g.MapPost("/api/feedback", H(Feedback));
        g.MapPost("/api/translation/text", H(Translate));
        g.MapPost("/api/preview", H(Preview));
        g.MapPost("/api/antivirus/mail", H(Antivirus));
        g.MapGet("/api/storage/usage", (HttpContext c) => CloudAccounts.Locked(c, s =>
        {
            var user = Store.Db.Accounts[s.UserId];
            var files = Directory.EnumerateFiles(Root(user), "*", SearchOption.AllDirectories).Select(f => new FileInfo(f)).ToList();
            return Results.Json(new { available = user.Paid, used = files.Sum(f => f.Length), quota = user.Paid ? PaidQuota : 0, maxFile = MaxFile, maxFiles = MaxFiles });
        }));
        g.MapGet("/api/storage/items", (HttpContext c, string? parent, int? offset) => CloudAccounts.Locked(c, s =>
        {
            if (Resolve(Store.Db.Accounts[s.UserId], parent) is not { } dir || !Directory.Exists(dir)) return Results.StatusCode(404);
            var root = Root(Store.Db.Accounts[s.UserId]);
            var all = new DirectoryInfo(dir).EnumerateFileSystemInfos().OrderBy(i => i is FileInfo).ThenBy(i => i.Name, StringComparer.Ordinal).ToList();
            var start = Math.Max(0, offset ?? 0);
            var items = all.Skip(start).Take(PageSize).Select(i => new
            {
                path = Path.GetRelativePath(root, i.FullName).Replace('\\', '/'),
                name = i.Name,
                isFolder = i is DirectoryInfo,
                size = i is FileInfo f ? f.Length : 0,
                revision = i is FileInfo file ? $"{file.Length}-{file.LastWriteTimeUtc.Ticks}" : "",
            }).ToList();
            return Results.Json(new { items, nextOffset = start + items.Count < all.Count ? start + items.Count : (int?)null });
        }));
        g.MapPost("/api/storage/{action:regex(^(folder|rename|delete)$)}", StorageWrite);
        g.MapPost("/api/storage/upload", Upload);
        g.MapGet("/api/storage/download", Download);
        g.MapGet("/api/notifications/telegram", (HttpContext c) => CloudAccounts.Locked(c, s => TelegramState(Store.Db.Accounts[s.UserId])));
        g.MapPut("/api/notifications/telegram", H(SaveTelegram));
        g.MapPost("/api/notifications/telegram/link", (HttpContext c) => CloudAccounts.Locked(c, s =>
        {
            var user = Store.Db.Accounts[s.UserId];
            user.Telegram.LinkToken = Store.Hex(12);
            var url = $"https://t.me/{Yandex.TelegramBot}?start={user.Telegram.LinkToken}";
            Store.Outbox("telegram-link", user.Email, url);
            return Results.Json(new { url });
        }));
        g.MapPut("/api/notifications/telegram/digest", H(Digest));
        g.MapGet("/api/notifications/push", (HttpContext c, string? device) => CloudAccounts.Locked(c, s =>
        {
            var user = Store.Db.Accounts[s.UserId];
            var d = device is null ? null : user.Push.GetValueOrDefault(device);
            return Results.Json(new { registered = d is not null, mail = d?.Mail ?? true, calendar = d?.Calendar ?? true, security = d?.Security ?? true, syncProblems = d?.SyncProblems ?? true, updates = d?.Updates ?? true, mailDetails = d?.MailDetails ?? false });
        }));
        g.MapDelete("/api/notifications/push", (HttpContext c, string? device) => CloudAccounts.Locked(c, s =>
            Results.Json(new { removed = device is not null && Store.Db.Accounts[s.UserId].Push.Remove(device) })));
        g.MapPost("/api/notifications/push", H(c => SavePush(c, true)));
        g.MapPut("/api/notifications/push", H(c => SavePush(c, false)));
        g.MapPost("/api/notifications/push/test", async (HttpContext c) =>
        {
            var device = (await BodyAsync(c)).Str("device") ?? "";
            return CloudAccounts.Locked(c, s =>
            {
                var user = Store.Db.Accounts[s.UserId];
                if (!user.Push.ContainsKey(device)) return Results.StatusCode(404);
                Store.Outbox("push", device, $"test notification for {user.Email}");
                return Results.Json(new { sent = true });
            });
        });
        g.MapPut("/api/notifications/push/calendar", async (HttpContext c) =>
        {
            var body = await BodyAsync(c);
            return CloudAccounts.Locked(c, s =>
            {
                var user = Store.Db.Accounts[s.UserId];
                if (!user.Push.TryGetValue(body.Str("device") ?? "", out var d)) return Results.StatusCode(404);
                if (body.Long("privacyRevision") != user.Privacy.Revision) return Error(409, "PRIVACY-CONFLICT");
                d.CalendarEntries = Entries(body.Obj("calendar")).Count;
                return Results.Json(new { entries = d.CalendarEntries });
            });
        });
    }

    static async Task<IResult> Feedback(HttpContext c)
    {
        var body = await BodyAsync(c);
        var id = body.Str("id") ?? "";
        var message = body.Str("message") ?? "";
        if (!Regex.IsMatch(id, "^[0-9a-fA-F]{32}$") || string.IsNullOrWhiteSpace(message) || message.Length > 20_000 || body.Str("kind") is not ("support" or "suggestion")) return Error(400);
        if (Regex.Match(message, @"#status=(\d{3})") is { Success: true } status) return Error(int.Parse(status.Groups[1].Value));
        lock (Store.Gate)
        {
            var session = Auth(c);
            if (Bearer(c) is not null && session is null) return Error(401);
            if (Store.Db.Received.Add("feedback:" + id))
            {
                Store.Save();
                var from = session is null ? "anonymous" : Store.Db.Accounts[session.UserId].Email;
                Store.Outbox("feedback", "support", $"id={id} kind={body.Str("kind")} from={from} app={body.Str("appVersion")} platform={body.Str("platform")} message={message}");
            }
        }
        return Results.Json(new { id });
    }

    static async Task<IResult> Translate(HttpContext c)
    {
        var body = await BodyAsync(c);
        var text = body.Str("text") ?? "";
        var target = body.Str("target") ?? "";
        var source = body.Str("source") ?? (Regex.Matches(text, @"\p{IsCyrillic}").Count >= Regex.Matches(text, "[A-Za-z]").Count ? "ru" : "en");
        return CloudAccounts.Locked(c, s =>
        {
            var user = Store.Db.Accounts[s.UserId];
            if (string.IsNullOrWhiteSpace(text)) return Error(400, "TRANSLATE-FAILED");
            if (text.Length > 30_000) return Error(413, "TRANSLATE-SIZE");
            if (body.Str("engine") is { } engine && engine != "local") return Error(503, "TRANSLATE-YANDEX-UNAVAILABLE");
            if (source == target || source is not ("ru" or "en") || target is not ("ru" or "en")) return Error(400, "TRANSLATE-PAIR");
            var month = DateTime.UtcNow.ToString("yyyy-MM");
            if (user.UsageMonth != month) (user.UsageMonth, user.TranslatedChars) = (month, 0);
            var limit = user.Paid ? 5_000_000 : FreeTranslationChars;
            if (user.TranslatedChars + text.Length > limit) return Error(429, "TRANSLATE-MONTHLY-LIMIT");
            user.TranslatedChars += text.Length;
            // The text returned is the input's letters carried into the other script. Words are
            // not translated as a real translation service would do, so "remaining" is the only
            // number here that behaves like a quota.
            return Results.Json(new { text = Transliterate(text, target == "en"), sourceLanguage = source, remaining = limit - user.TranslatedChars });
        });
    }

    static readonly string[] Latin = ["a", "b", "v", "g", "d", "e", "zh", "z", "i", "y", "k", "l", "m", "n", "o", "p", "r", "s", "t", "u", "f", "kh", "ts", "ch", "sh", "shch", "", "y", "", "e", "yu", "ya"];

    /// <summary>The stand-in's "translation" rules: letters carried into the target script (ru↔en), longest match first.</summary>
    static List<(string From, string To)> Rules(bool toLatin)
    {
        var rules = Latin.Select((latin, i) => (Cyrillic: ((char)('а' + i)).ToString(), Latin: latin)).ToList();
        if (toLatin) return [.. rules.Select(r => (r.Cyrillic, r.Latin)), ("ё", "yo")];
        return [.. rules.Where(r => r.Latin.Length > 0).DistinctBy(r => r.Latin).Select(r => (r.Latin, r.Cyrillic)), ("c", "к"), ("q", "к"), ("h", "х"), ("w", "в"), ("x", "кс")];
    }

    static string Transliterate(string text, bool toLatin)
    {
        var rules = Rules(toLatin);
        var sb = new StringBuilder();
        for (var i = 0; i < text.Length;)
        {
            var rule = rules.Where(r => string.Compare(text, i, r.From, 0, r.From.Length, StringComparison.OrdinalIgnoreCase) == 0).OrderByDescending(r => r.From.Length).FirstOrDefault();
            if (rule.From is null) { sb.Append(text[i++]); continue; }
            sb.Append(char.IsUpper(text[i]) && rule.To.Length > 0 ? char.ToUpperInvariant(rule.To[0]) + rule.To[1..] : rule.To);
            i += rule.From.Length;
        }
        return sb.ToString();
    }

    /// <summary>downloads.example's on-device model for one direction (ru↔en only): a zip of config.yml and the rules it names.</summary>
    public static IResult BergamotModel(string pair)
    {
        if (pair is not ("enru" or "ruen")) return Error(404, "MODEL-NOT-FOUND");
        var model = "model." + pair + ".tsv";
        using var buffer = new MemoryStream();
        using (var zip = new System.IO.Compression.ZipArchive(buffer, System.IO.Compression.ZipArchiveMode.Create, true))
        {
            using (var w = new StreamWriter(zip.CreateEntry("config.yml").Open())) w.Write($"models:\n  - {model}\n");
            using (var w = new StreamWriter(zip.CreateEntry(model).Open())) w.Write(string.Concat(Rules(pair == "ruen").Select(r => r.From + "\t" + r.To + "\n")));
        }
        return Results.File(buffer.ToArray(), "application/zip", pair + ".zip");
    }

    static readonly HashSet<string> TextLike = ["txt", "csv", "xml", "htm", "html", "xhtml", "bib", "ltx", "svg"];

    /// <summary>Converts with LibreOffice when it is installed; plain text is set into a PDF by the stand-in itself.</summary>
    static async Task<IResult> Preview(HttpContext c)
    {
        var extension = c.Request.Headers["X-Document-Extension"].ToString().ToLowerInvariant();
        lock (Store.Gate) { if (Auth(c) is null) return Error(401, "AUTH-EXPIRED"); }
        if (!Regex.IsMatch(extension, "^[a-z0-9]{1,10}$") || extension == "pdf") return Error(415, "PREVIEW-FORMAT");
        if (c.Request.ContentLength is null or < 1 or > 12 * 1024 * 1024) return Error(413, "PREVIEW-SIZE");
        using var buffer = new MemoryStream();
        await c.Request.Body.CopyToAsync(buffer);
        var input = buffer.ToArray();
        var office = new[] { "/usr/bin/soffice", "/usr/bin/libreoffice" }.FirstOrDefault(File.Exists);
        if (office is not null)
        {
            var work = Path.Combine(Path.GetTempPath(), "cloud-standin-preview-" + Store.Hex(8));
            Directory.CreateDirectory(work);
            try
            {
                var file = Path.Combine(work, "document." + extension);
                await File.WriteAllBytesAsync(file, input);
                var start = new ProcessStartInfo(office) { RedirectStandardOutput = true, RedirectStandardError = true };
                foreach (var a in new[] { "-env:UserInstallation=file://" + work + "/profile", "--headless", "--convert-to", "pdf", "--outdir", work, file }) start.ArgumentList.Add(a);
                using var process = Process.Start(start)!;
                using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(80));
                try { await process.WaitForExitAsync(limit.Token); }
                catch (OperationCanceledException) { process.Kill(true); return Error(503, "PREVIEW-BUSY"); }
                var pdf = Path.Combine(work, "document.pdf");
                if (!File.Exists(pdf)) return Error(422, "PREVIEW-CONVERSION");
                return Results.File(await File.ReadAllBytesAsync(pdf), "application/pdf");
            }
            finally { Directory.Delete(work, true); }
        }
        if (!TextLike.Contains(extension)) return Error(503, "PREVIEW-UNAVAILABLE");
        return Results.File(TextPdf(Encoding.UTF8.GetString(input)), "application/pdf");
    }

    /// <summary>A minimal PDF of the text in Courier (characters outside Latin-1 show as '?').</summary>
    static byte[] TextPdf(string text)
    {
        var lines = text.ReplaceLineEndings("\n").Split('\n').SelectMany(l => l.Length == 0 ? [""] : l.Chunk(90).Select(x => new string(x))).ToList();
        var pages = lines.Chunk(60).ToList();
        if (pages.Count == 0) pages.Add([""]);
        var latin1 = Encoding.Latin1;
        var objects = new List<byte[]>();
        var kids = string.Join(" ", pages.Select((_, i) => $"{4 + i * 2} 0 R"));
        objects.Add(latin1.GetBytes("<< /Type /Catalog /Pages 2 0 R >>"));
        objects.Add(latin1.GetBytes($"<< /Type /Pages /Kids [{kids}] /Count {pages.Count} >>"));
        objects.Add(latin1.GetBytes("<< /Type /Font /Subtype /Type1 /BaseFont /Courier /Encoding /WinAnsiEncoding >>"));
        foreach (var page in pages)
        {
            var content = new StringBuilder("BT /F1 10 Tf 12 TL 40 800 Td\n");
            foreach (var line in page)
            {
                var safe = new string(line.Select(ch => ch is >= ' ' and <= 'ÿ' ? ch : '?').ToArray()).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
                content.Append('(').Append(safe).Append(") Tj T*\n");
            }
            content.Append("ET");
            var stream = latin1.GetBytes(content.ToString());
            objects.Add(latin1.GetBytes($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents {objects.Count + 2} 0 R >>"));
            objects.Add([.. latin1.GetBytes($"<< /Length {stream.Length} >>\nstream\n"), .. stream, .. latin1.GetBytes("\nendstream")]);
        }
        using var pdf = new MemoryStream();
        void Write(string s) => pdf.Write(latin1.GetBytes(s));
        Write("%PDF-1.4\n");
        var offsets = new List<long>();
        for (var i = 0; i < objects.Count; i++)
        {
            offsets.Add(pdf.Position);
            Write($"{i + 1} 0 obj\n"); pdf.Write(objects[i]); Write("\nendobj\n");
        }
        var xref = pdf.Position;
        Write($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var o in offsets) Write($"{o:D10} 00000 n \n");
        Write($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return pdf.ToArray();
    }

    /// <summary>Scans the raw MIME message it is sent (as the client posts it) and answers {status, threat}; status is "clean" or "threat".</summary>
    static async Task<IResult> Antivirus(HttpContext c)
    {
        using var buffer = new MemoryStream();
        await c.Request.Body.CopyToAsync(buffer);
        lock (Store.Gate) { if (Auth(c) is null) return Error(401); }
        buffer.Position = 0;
        bool infected;
        // Only the EICAR test string is recognised: any other content comes back "clean", where a
        // real scanner would check for real malware. The whole raw message is searched first, so
        // the string is found even inside an encoding that MimeKit cannot split into parts.
        try { infected = Encoding.Latin1.GetString(buffer.ToArray()).Contains(Eicar) || Infected(MimeMessage.Load(buffer).Body); }
        catch (FormatException) { return Error(400); }
        var found = infected ? "EICAR-Test-File" : null;
        return Results.Json(new { status = found is null ? "clean" : "threat", threat = found });
    }

    /// <summary>Looks for the EICAR test string in every decoded part, nested messages included.</summary>
    static bool Infected(MimeEntity? entity)
    {
        if (entity is Multipart multipart) return multipart.Any(Infected);
        if (entity is MessagePart nested) return Infected(nested.Message?.Body);
        if (entity is not MimePart { Content: { } content }) return false;
        using var decoded = new MemoryStream();
        content.DecodeTo(decoded);
        return Encoding.Latin1.GetString(decoded.ToArray()).Contains(Eicar);
    }

    static string Root(Account user) => Store.Folder("storage", user.Id);

    /// <summary>The folder or file under the user's storage for a client path, or null when it would leave it.</summary>
    static string? Resolve(Account user, string? path)
    {
        var root = Root(user);
        var parts = (path ?? "").Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Any(p => p is "." or ".." || p.Contains('\\') || p.Any(char.IsControl))) return null;
        return parts.Length == 0 ? root : Path.Combine([root, .. parts]);
    }

    static bool ValidName(string? name) => !string.IsNullOrWhiteSpace(name) && name.Length <= 255 && name is not ("." or "..") && !name.Contains('/') && !name.Contains('\\') && !name.Any(char.IsControl);

    static async Task<IResult> StorageWrite(HttpContext c, string action)
    {
        var body = await BodyAsync(c);
        return CloudAccounts.Locked(c, s =>
        {
            var user = Store.Db.Accounts[s.UserId];
            if (!user.Paid) return Results.StatusCode(403);
            var root = Root(user);
            if (action == "folder")
            {
                if (Resolve(user, body.Str("parentId")) is not { } parent || !Directory.Exists(parent) || !ValidName(body.Str("name"))) return Results.StatusCode(400);
                var target = Path.Combine(parent, body.Str("name")!);
                if (File.Exists(target) || Directory.Exists(target)) return Results.StatusCode(409);
                Directory.CreateDirectory(target);
                return Results.Json(new { path = Path.GetRelativePath(root, target) });
            }
            if (Resolve(user, body.Str("id")) is not { } item || item == root) return Results.StatusCode(400);
            var isFolder = Directory.Exists(item);
            if (!isFolder && !File.Exists(item)) return Results.StatusCode(404);
            if (action == "delete")
            {
                if (isFolder) Directory.Delete(item, true); else File.Delete(item);
                return Results.Json(new { deleted = true });
            }
            if (!ValidName(body.Str("name"))) return Results.StatusCode(400);
            var renamed = Path.Combine(Path.GetDirectoryName(item)!, body.Str("name")!);
            if (File.Exists(renamed) || Directory.Exists(renamed)) return Results.StatusCode(409);
            if (isFolder) Directory.Move(item, renamed); else File.Move(item, renamed);
            return Results.Json(new { path = Path.GetRelativePath(root, renamed) });
        });
    }

    static async Task<IResult> Upload(HttpContext c, string? parent, string? name, string? overwrite)
    {
        string target, temp;
        lock (Store.Gate)
        {
            if (Auth(c) is not { } s) return Error(401);
            var user = Store.Db.Accounts[s.UserId];
            if (!user.Paid) return Results.StatusCode(403);
            if (c.Request.ContentLength is not { } length || length > MaxFile) return Results.StatusCode(413);
            if (Resolve(user, parent) is not { } dir || !Directory.Exists(dir) || !ValidName(name)) return Results.StatusCode(400);
            var files = Directory.EnumerateFiles(Root(user), "*", SearchOption.AllDirectories).Select(f => new FileInfo(f)).ToList();
            target = Path.Combine(dir, name!);
            if (Directory.Exists(target) || (File.Exists(target) && overwrite != "1")) return Results.StatusCode(409);
            if (files.Count >= MaxFiles || files.Sum(f => f.Length) + length > PaidQuota) return Results.StatusCode(413);
            temp = target + "." + Store.Hex(6) + ".part";
        }
        await using (var file = File.Create(temp)) await c.Request.Body.CopyToAsync(file);
        lock (Store.Gate)
        {
            if (File.Exists(target) && overwrite != "1") { File.Delete(temp); return Results.StatusCode(409); }
            File.Move(temp, target, true);
        }
        return Results.Json(new { path = Path.GetFileName(target), size = new FileInfo(target).Length });
    }

    static IResult Download(HttpContext c, string? id)
    {
        lock (Store.Gate)
        {
            if (Auth(c) is not { } s) return Error(401);
            if (Resolve(Store.Db.Accounts[s.UserId], id) is not { } file || !File.Exists(file)) return Results.StatusCode(404);
            return Results.File(file, "application/octet-stream", enableRangeProcessing: true);
        }
    }

    static IResult TelegramState(Account user) => Results.Json(new
    {
        enabled = user.Telegram.Enabled, time = user.Telegram.Time, zone = user.Telegram.Zone, revision = user.Telegram.Revision,
        connected = user.Telegram.Chat is not null,
        error = user.Telegram.Enabled && user.Telegram.Chat is null ? "TELEGRAM-NOT-CONNECTED" : null,
    });

    static async Task<IResult> SaveTelegram(HttpContext c)
    {
        var body = await BodyAsync(c);
        return CloudAccounts.Locked(c, s =>
        {
            var user = Store.Db.Accounts[s.UserId];
            if ((body.Str("revision") ?? "") != user.Telegram.Revision) return Error(409);
            if (!Regex.IsMatch(body.Str("time") ?? "", "^([01][0-9]|2[0-3]):[0-5][0-9]$") || !TimeZoneInfo.TryFindSystemTimeZoneById(body.Str("zone") ?? "", out _)) return Error(400);
            user.Telegram.Enabled = body.Bool("enabled") ?? false;
            user.Telegram.Time = body.Str("time")!;
            user.Telegram.Zone = body.Str("zone")!;
            user.Telegram.Revision = (long.TryParse(user.Telegram.Revision, out var r) ? r + 1 : 1).ToString();
            return TelegramState(user);
        });
    }

    /// <summary>Entries of an uploaded calendar: id, date (ticks), title, completed dates.</summary>
    static List<(string Id, DateTime Date, string Title)> Entries(JsonElement calendar)
    {
        var list = new List<(string, DateTime, string)>();
        if (calendar.Obj("entries") is { ValueKind: JsonValueKind.Object } entries)
            foreach (var e in entries.EnumerateObject())
                if (e.Value.Long("date") is { } ticks && ticks >= 0 && ticks <= DateTime.MaxValue.Ticks)
                    list.Add((e.Name, new DateTime(ticks), e.Value.Str("title") ?? ""));
        return list;
    }

    /// <summary>Keeps the calendar and sends the digest of the day in the user's zone to the connected chat.</summary>
    static async Task<IResult> Digest(HttpContext c)
    {
        var body = await BodyAsync(c);
        return CloudAccounts.Locked(c, s =>
        {
            var user = Store.Db.Accounts[s.UserId];
            if (body.Long("privacyRevision") != user.Privacy.Revision) return Error(409, "PRIVACY-CONFLICT");
            if (!user.Telegram.Enabled) return Error(409);
            var calendar = body.Obj("calendar");
            var done = calendar.Obj("completions") is { ValueKind: JsonValueKind.Array } array
                ? array.EnumerateArray().Select(x => (x.Str("entry") ?? "") + "@" + (x.Long("date") is { } t ? new DateTime(t).Date.Ticks : 0)).ToHashSet() : [];
            var zone = TimeZoneInfo.FindSystemTimeZoneById(user.Telegram.Zone);
            var today = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, zone).Date;
            var due = Entries(calendar).Where(e => e.Date.Date == today && !done.Contains(e.Id + "@" + today.Ticks)).Select(e => e.Title).ToList();
            var digest = $"{today:yyyy-MM-dd}: {due.Count} item(s)" + (due.Count > 0 ? ": " + string.Join("; ", due) : "");
            if (digest != user.Telegram.Digest && user.Telegram.Chat is not null) Store.Outbox("telegram", user.Telegram.Chat, $"digest for {user.Email} at {user.Telegram.Time} {user.Telegram.Zone}: {digest}");
            user.Telegram.Digest = digest;
            return Results.Json(new { revision = body.Long("revision"), items = due.Count });
        });
    }

    static async Task<IResult> SavePush(HttpContext c, bool register)
    {
        var body = await BodyAsync(c);
        return CloudAccounts.Locked(c, s =>
        {
            var user = Store.Db.Accounts[s.UserId];
            var device = body.Str("device") ?? "";
            if (!Regex.IsMatch(device, "^[0-9a-f]{32}$")) return Error(400);
            if (!register && !user.Push.ContainsKey(device)) return Results.StatusCode(404);
            var d = user.Push.GetValueOrDefault(device) ?? new PushDevice();
            (d.Mail, d.Calendar, d.Security, d.SyncProblems, d.Updates, d.MailDetails) = (body.Bool("mail") ?? true, body.Bool("calendar") ?? true,
                body.Bool("security") ?? true, body.Bool("syncProblems") ?? true, body.Bool("updates") ?? true, body.Bool("mailDetails") ?? false);
            user.Push[device] = d;
            return Results.Json(new { registered = true });
        });
    }
}
