// Stands in for the AI services: the product's built-in assistant (cloud-service.example/api/assistant/plan),
// GigaChat's token service (ngw.devices.sberbank.ru:9443/api/v2/oauth) and chat API (api.giga.chat), and Yandex AI
// Studio (ai.api.cloud.yandex.net). It is no model: it works out one function call from the user's text (the function
// the text names, its dates (ISO, relative words, "the 25th"), quoted words and addresses) against the function catalogue of the request (or the
// app's AssistantFunctions.json). "#status=NNN" in the text (or an X-StandIn-Status header) makes it answer that
// error status; "#text" makes it answer in plain text instead of a function call.
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using static Api;

namespace CloudStandIn;

public static partial class Assistant
{
    const string BuiltInModel = "velrilia-planner-standin";
    static readonly string[] GigaModels = ["GigaChat-2", "GigaChat-2-Pro", "GigaChat-2-Max"];
    static JsonElement? _catalogue;

    static JsonElement Catalogue()
    {
        if (_catalogue is { } loaded) return loaded;
        var file = Path.Combine(Repo, "001_VelriLia", "src", "Resources", "AssistantFunctions.json");
        using var doc = JsonDocument.Parse(File.ReadAllText(file));
        return (_catalogue = doc.RootElement.Clone()).Value;
    }

    public static void Map(WebApplication app)
    {
        app.MapPost("/api/assistant/plan", H(BuiltIn)).RequireHost("cloud-service.example");
        app.MapPost("/api/v2/oauth", H(GigaToken)).RequireHost("ngw.devices.sberbank.ru");
        app.MapGet("/v1/models", (HttpContext c) => GigaAuthorized(c)
            ? Results.Json(new { @object = "list", data = GigaModels.Select(id => new { id, @object = "model", owned_by = "salutedevices" }) })
            : Results.Json(new { status = 401, message = "Unauthorized" }, statusCode: 401)).RequireHost("api.giga.chat");
        app.MapPost("/v1/chat/completions", H(GigaChat)).RequireHost("api.giga.chat");
        app.MapPost("/v1/chat/completions", H(YandexChat)).RequireHost("ai.api.cloud.yandex.net");
    }

    /// <summary>An error status the caller asked for by marker or header, else null.</summary>
    static int? Requested(HttpContext c, string message) =>
        int.TryParse(c.Request.Headers["X-StandIn-Status"], out var h) ? h
        : StatusMarker().Match(message) is { Success: true } m ? int.Parse(m.Groups[1].Value) : null;

    static async Task<IResult> BuiltIn(HttpContext c)
    {
        var body = await BodyAsync(c);
        var message = body.Str("message") ?? "";
        lock (Store.Gate)
        {
            if (Auth(c) is not { } s) return Error(401);
            var user = Store.Db.Accounts[s.UserId];
            if (string.IsNullOrWhiteSpace(message) || message.Length > 2000) return Error(400, "AI-INPUT");
            if (Requested(c, message) is { } status) return Error(status, status switch { 429 => "AI-DAILY-LIMIT", 502 => "AI-OUTPUT", _ => null });
            var day = DateTime.UtcNow.ToString("yyyy-MM-dd");
            if (user.UsageDay != day) (user.UsageDay, user.AssistantRequests) = (day, 0);
            if (user.AssistantRequests >= (user.Paid ? 1000 : 50)) return Error(429, "AI-DAILY-LIMIT");
            user.AssistantRequests++;
            Store.Save();
        }
        if (message.Contains("#text")) return Error(502, "AI-OUTPUT");
        var zone = TimeZoneInfo.TryFindSystemTimeZoneById(body.Str("timeZone") ?? "", out var z) ? z : TimeZoneInfo.Utc;
        var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, zone).DateTime);
        var (name, args) = Plan(message, Catalogue(), today);
        return Results.Json(new { requestId = Store.Hex(8), command = name, model = BuiltInModel, schemaVersion = 2, parameters = args, executed = false });
    }

    static async Task<IResult> GigaToken(HttpContext c)
    {
        string decoded;
        try { decoded = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(Bearer(c, "Basic") ?? "")); }
        catch (FormatException) { decoded = ""; }
        if (decoded.IndexOf(':') is <= 0 || decoded.EndsWith(':')) return Results.Json(new { code = 4, message = "Can't decode 'Authorization' header" }, statusCode: 401);
        if (!Guid.TryParse(c.Request.Headers["RqUID"], out _)) return Results.Json(new { code = 5, message = "RqUID is invalid" }, statusCode: 400);
        var form = c.Request.HasFormContentType ? await c.Request.ReadFormAsync() : null;
        if (form?["scope"].ToString() is not ("GIGACHAT_API_PERS" or "GIGACHAT_API_B2B" or "GIGACHAT_API_CORP")) return Results.Json(new { code = 7, message = "scope is invalid" }, statusCode: 400);
        var token = "giga-" + Store.Hex(32);
        var expires = DateTimeOffset.UtcNow.AddMinutes(30);
        lock (Store.Gate) { Store.Db.GigaTokens[token] = expires.ToUnixTimeSeconds(); Store.Save(); }
        return Results.Json(new { access_token = token, expires_at = expires.ToUnixTimeMilliseconds() });
    }

    static bool GigaAuthorized(HttpContext c)
    {
        lock (Store.Gate) return Bearer(c) is { } t && Store.Db.GigaTokens.TryGetValue(t, out var expires) && expires > Store.Now;
    }

    /// <summary>The user's text and the date the system text names as today (else the server's date).</summary>
    static (string User, DateOnly Today)? Messages(JsonElement body)
    {
        if (body.Obj("messages") is not { ValueKind: JsonValueKind.Array } messages) return null;
        var user = messages.EnumerateArray().LastOrDefault(m => m.Str("role") == "user").Str("content");
        var system = messages.EnumerateArray().FirstOrDefault(m => m.Str("role") == "system").Str("content") ?? "";
        var today = IsoDate().Match(system) is { Success: true } d && DateOnly.TryParseExact(d.Value, "yyyy-MM-dd", out var t) ? t : DateOnly.FromDateTime(DateTime.Now);
        return string.IsNullOrWhiteSpace(user) ? null : (user, today);
    }

    static async Task<IResult> GigaChat(HttpContext c)
    {
        if (!GigaAuthorized(c)) return Results.Json(new { status = 401, message = "Unauthorized" }, statusCode: 401);
        var body = await BodyAsync(c);
        if (!GigaModels.Contains(body.Str("model"))) return Results.Json(new { status = 404, message = "No such model" }, statusCode: 404);
        if (Messages(body) is not { } m || body.Obj("functions") is not { ValueKind: JsonValueKind.Array } functions)
            return Results.Json(new { status = 422, message = "Invalid params" }, statusCode: 422);
        var (text, today) = m;
        if (Requested(c, text) is { } status) return Results.Json(new { status, message = "Requested by the caller" }, statusCode: status);
        // Token counts here and in YandexChat are estimated from the text length: a quarter of its
        // characters plus one for the prompt and a fixed 20 for the answer. A 40-character text
        // gives 11, 20 and 31. The real services count the tokens they actually process.
        var usage = new { prompt_tokens = text.Length / 4 + 1, completion_tokens = 20, total_tokens = text.Length / 4 + 21 };
        var created = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (text.Contains("#text"))
            return Results.Json(new { choices = new[] { new { message = new { role = "assistant", content = text.Replace("#text", "").Trim() }, index = 0, finish_reason = "stop" } }, created, model = body.Str("model"), @object = "chat.completion", usage });
        var (name, args) = Plan(text, functions, today);
        return Results.Json(new
        {
            choices = new[] { new { message = new { role = "assistant", content = "", function_call = new { name, arguments = args } }, index = 0, finish_reason = "function_call" } },
            created, model = body.Str("model"), @object = "chat.completion", usage,
        });
    }

    static async Task<IResult> YandexChat(HttpContext c)
    {
        if (Bearer(c) is not { Length: > 0 }) return Results.Json(new { error = new { message = "Unauthorized", type = "invalid_request_error" } }, statusCode: 401);
        var body = await BodyAsync(c);
        var folder = c.Request.Headers["OpenAI-Project"].ToString();
        var model = ModelUri().Match(body.Str("model") ?? "");
        if (!model.Success || model.Groups[1].Value != folder) return Results.Json(new { error = new { message = "Permission denied for folder", type = "permission_denied" } }, statusCode: 403);
        if (Messages(body) is not { } m || body.Obj("tools") is not { ValueKind: JsonValueKind.Array } tools)
            return Results.Json(new { error = new { message = "Invalid request", type = "invalid_request_error" } }, statusCode: 400);
        var (text, today) = m;
        if (Requested(c, text) is { } status) return Results.Json(new { error = new { message = "Requested by the caller", type = "standin" } }, statusCode: status);
        var id = "chatcmpl-" + Store.Hex(12);
        var usage = new { prompt_tokens = text.Length / 4 + 1, completion_tokens = 20, total_tokens = text.Length / 4 + 21 };
        var created = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (text.Contains("#text"))
            return Results.Json(new { id, @object = "chat.completion", created, model = body.Str("model"), choices = new[] { new { index = 0, finish_reason = "stop", message = new { role = "assistant", content = text.Replace("#text", "").Trim() } } }, usage });
        var functions = JsonSerializer.SerializeToElement(tools.EnumerateArray().Where(t => t.Str("type") == "function").Select(t => t.Obj("function")).ToList());
        var (name, args) = Plan(text, functions, today);
        return Results.Json(new
        {
            id, @object = "chat.completion", created, model = body.Str("model"),
            choices = new[] { new { index = 0, finish_reason = "tool_calls", message = new { role = "assistant", content = (string?)null, tool_calls = new[] { new { id = "call_" + Store.Hex(8), type = "function", function = new { name, arguments = JsonSerializer.Serialize(args) } } } } } },
            usage,
        });
    }

    static bool Has(string text, params string[] words) => words.Any(w => text.Contains(w, StringComparison.OrdinalIgnoreCase));

    /// <summary>Picks the function the text names and fills the arguments the text gives, within the catalogue's rules.</summary>
    public static (string Name, Dictionary<string, object> Args) Plan(string text, JsonElement functions, DateOnly today)
    {
        var catalogue = functions.EnumerateArray().Where(f => f.Str("name") is not null).ToDictionary(f => f.Str("name")!, f => f.Obj("parameters"));
        var create = Has(text, "созда", "добав", "напомн", "запиш", "create", "add ", "remind", "new ");
        var wanted = catalogue.Keys.FirstOrDefault(n => text.Contains(n, StringComparison.OrdinalIgnoreCase))
            ?? (create && Has(text, "заметк", "note") ? "create_note"
            : create ? "create_task"
            : Has(text, "групп", "group") ? "list_groups"
            : Has(text, "письм", "почт", "mail", "letter", "сообщени", "message") || EmailAddress().IsMatch(text) ? "search_mail"
            : Has(text, "задач", "task", "дела") ? "list_tasks"
            : Has(text, "заметк", "note") ? "list_notes"
            : "search_calendar");
        var name = catalogue.ContainsKey(wanted) ? wanted : catalogue.Keys.First();
        var parameters = catalogue[name];
        var properties = parameters.Obj("properties");
        var args = new Dictionary<string, object>();
        void Set(string key, object value)
        {
            if (properties.ValueKind != JsonValueKind.Object || !properties.TryGetProperty(key, out var spec)) return;
            if (value is string s)
            {
                s = s.Trim();
                var max = spec.TryGetProperty("maxLength", out var m) ? m.GetInt32() : 100;
                if (s.Length == 0) return;
                if (s.Length > max) s = s[..max];
                if (spec.TryGetProperty("enum", out var allowed) && !allowed.EnumerateArray().Any(a => a.GetString() == s)) return;
                value = s;
            }
            if (value is int n && spec.TryGetProperty("minimum", out var min) && spec.TryGetProperty("maximum", out var top) && (n < min.GetInt32() || n > top.GetInt32())) return;
            args[key] = value;
        }

        // A group the text names ("in group \"Work\"", "в группе «Работа»") is taken out before the title is read from the rest.
        var group = name.StartsWith("create_", StringComparison.Ordinal) ? GroupName().Match(text) : Match.Empty;
        if (group.Success) text = text.Remove(group.Index, group.Length);
        var date = IsoDate().Match(text) is { Success: true } iso && DateOnly.TryParseExact(iso.Value, "yyyy-MM-dd", out var d) ? d
            : Has(text, "послезавтра", "day after tomorrow") ? today.AddDays(2)
            : Has(text, "завтра", "tomorrow") ? today.AddDays(1)
            : Has(text, "вчера", "yesterday") ? today.AddDays(-1)
            : Has(text, "сегодня", "today") ? today
            : DayOfMonth().Match(text) is { Success: true } dm && int.Parse(dm.Groups[1].Value) is var n and >= 1 and <= 31 ? NextDay(today, n) : (DateOnly?)null;
        var quoted = Quoted().Match(text) is { Success: true } q ? q.Groups.Cast<Group>().Skip(1).First(g => g.Success).Value : null;
        var dateText = date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        if (name.StartsWith("create_", StringComparison.Ordinal))
        {
            Set("date", dateText ?? today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            var title = quoted ?? (text.Contains(':') ? text[(text.IndexOf(':') + 1)..] : CommandWords().Replace(text, " "));
            Set("title", Regex.Replace(title, @"\s+", " ").Trim() is { Length: > 0 } t ? t : name);
            if (group.Success) Set("group", group.Groups.Cast<Group>().Skip(1).First(g => g.Success).Value);
            if (Has(text, "еженедельно", "каждую неделю", "weekly", "every week")) Set("recurrence", "weekly");
            else if (Has(text, "ежемесячно", "каждый месяц", "monthly", "every month")) Set("recurrence", "monthly");
            else if (Has(text, "ежегодно", "каждый год", "yearly", "every year")) Set("recurrence", "yearly");
        }
        else if (name == "search_mail")
        {
            if (EmailAddress().Match(text) is { Success: true } address) Set("sender", address.Value);
            if (quoted is not null) Set("query", quoted);
            if (dateText is not null) { Set("dateFrom", dateText); Set("dateTo", dateText); }
            if (Has(text, "непрочитан", "unread")) Set("readStatus", "unread");
            if (Has(text, "вложени", "attachment")) Set("hasAttachments", true);
            if (Has(text, "спам", "spam")) Set("folder", "spam");
            else if (Has(text, "отправлен", "sent")) Set("folder", "sent");
            if (Has(text, "старые", "oldest")) Set("sort", "oldest");
        }
        else
        {
            if (quoted is not null) Set("query", quoted);
            if (dateText is not null) Set("date", dateText);
            var task = name == "list_tasks" || (name == "search_calendar" && Has(text, "задач", "task"));
            if (name == "search_calendar" && task) Set("kind", "task");
            else if (name == "search_calendar" && Has(text, "заметк", "note")) Set("kind", "note");
            if (task && Has(text, "невыполн", "pending", "open")) Set("status", "pending");
            else if (task && Has(text, "выполн", "completed", "done")) Set("status", "completed");
        }
        if (LimitNumber().Match(text) is { Success: true } limit) Set("limit", int.Parse(limit.Groups[1].Value));
        if (parameters.Obj("required") is { ValueKind: JsonValueKind.Array } required)
            foreach (var key in required.EnumerateArray().Select(r => r.GetString()!).Where(k => !args.ContainsKey(k)))
                Set(key, AssistantDefault(key, today));
        return (name, args);
    }

    /// <summary>The next date (today or later) that falls on day n of its month.</summary>
    static DateOnly NextDay(DateOnly today, int n)
    {
        for (var month = new DateOnly(today.Year, today.Month, 1); ; month = month.AddMonths(1))
            if (n <= DateTime.DaysInMonth(month.Year, month.Month) && month.AddDays(n - 1) >= today) return month.AddDays(n - 1);
    }

    static object AssistantDefault(string key, DateOnly today) => key is "date" or "dateFrom" or "dateTo" ? today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : key == "limit" ? 10 : key;

    [GeneratedRegex(@"^gpt://([a-zA-Z0-9_-]{5,100})/[a-zA-Z0-9_-]{1,80}/[a-zA-Z0-9_-]{1,40}$")] private static partial Regex ModelUri();
    [GeneratedRegex(@"(?i)\b(\d{1,2})(?:st|nd|rd|th|-?го|\s+числа)\b")] private static partial Regex DayOfMonth();
    [GeneratedRegex(@"#status=(\d{3})")] private static partial Regex StatusMarker();
    [GeneratedRegex(@"\b(19|20)\d\d-\d\d-\d\d\b")] private static partial Regex IsoDate();
    [GeneratedRegex(@"[^\s@""'«»]+@[^\s@""'«»]+\.[^\s@""'«».,;]+")] private static partial Regex EmailAddress();
    [GeneratedRegex(@"«([^»]+)»|""([^""]+)""|“([^”]+)”|'([^']+)'")] private static partial Regex Quoted();
    [GeneratedRegex(@"(?i)(?:\b(?:in|to|в)\s+)?\b(?:group|групп[аеуы]?)\s+(?:«([^»]+)»|""([^""]+)""|(\S+))")] private static partial Regex GroupName();
    [GeneratedRegex(@"(?i)(?:\b(?:top|last|limit)\s+|(?:первые|последние|лимит)\s+)(\d{1,3})\b")] private static partial Regex LimitNumber();
    [GeneratedRegex(@"(?i)(созда\w*|добав\w*|напомн\w*|запиш\w*|задач\w*|заметк\w*|\bcreate\b|\badd\b|\bremind( me)?\b|\bnew\b|\btask\b|\bnote\b|\ba\b|послезавтра|завтра|сегодня|вчера|\bday after tomorrow\b|\btomorrow\b|\btoday\b|\byesterday\b|\bto\b|\bon the\b|\b\d{1,2}(?:st|nd|rd|th|-?го)\b|\bна\b|\bо\b|\bпро\b|(19|20)\d\d-\d\d-\d\d|#\S+)")] private static partial Regex CommandWords();
}
