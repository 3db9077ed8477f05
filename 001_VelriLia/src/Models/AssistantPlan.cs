/*
 * Holds an assistant command with its JSON parameter object, reads typed values out of it, and
 * turns it into display text. The readers such as Get, Number, Date and Words do not throw on a
 * missing or mistyped key; they return null, a fallback or an empty array. AssistantParameters
 * lists which keys each command accepts, their kinds and their allowed values. Change uses those
 * lists to check one edited value and returns a new plan. Change works on a copied dictionary and
 * then removes or fills the keys tied to the edited one.
 */
using System.Text.Json;
namespace VelriLia.Models;

public sealed class AssistantPlan
{
    public string RequestId { get; set; } = "";
    public string Command { get; set; } = "";
    public string Model { get; set; } = "";
    public int SchemaVersion { get; set; }
    /// <summary>
    /// Must hold a JSON object, because TryGetProperty and EnumerateObject throw
    /// InvalidOperationException on any other kind, including the default element a new plan starts
    /// with.
    /// </summary>
    public JsonElement Parameters { get; set; }
    public bool Executed { get; set; }
    /// <summary>
    /// Returns the value only when the property is a JSON string; a number or boolean under the key
    /// gives null, not its text.
    /// </summary>
    public string? Get(string key) => Parameters.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    /// <summary>
    /// A present integer is clamped to 1..max, so 0 becomes 1 and 500 with max 100 becomes 100. The
    /// fallback is returned unclamped when the key is missing, is not a number, or does not fit
    /// Int32 (2.5 also fails TryGetInt32).
    /// </summary>
    public int Number(string key, int fallback, int max) => Parameters.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? Math.Clamp(n, 1, max) : fallback;
    /// <summary>
    /// Only the JSON literals true and false count; the string "true" gives null.
    /// </summary>
    public bool? Flag(string key) => Parameters.TryGetProperty(key, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.GetBoolean() : null;
    /// <summary>
    /// Needs exactly a four-digit year and a two-digit month and day joined by hyphens, parsed
    /// culture-invariantly. Any other shape or a non-string value gives null, and unlike Change no
    /// year bound is applied.
    /// </summary>
    public DateTime? Date(string key) => Get(key) is { } s && DateTime.TryParseExact(s, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d) ? d : null;
    /// <summary>
    /// Keeps only the string elements, in order, and stops after the first ten; a non-array value
    /// gives an empty array.
    /// </summary>
    public string[] Words(string key) => Parameters.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Array
        ? v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).Take(10).ToArray()
        : Array.Empty<string>();
    /// <summary>
    /// Missing or whitespace-only text gives null, so one null check tells whether a usable value
    /// exists.
    /// </summary>
    public string? Text(string key) => Get(key)?.Trim() is { Length: > 0 } s ? s : null;
    public bool Bool(string key, bool fallback) => Flag(key) ?? fallback;
    /// <summary>A known member name, any case, with "_" ignored; "any", unknown or missing give null.</summary>
    public T? Enum<T>(string key) where T : struct, System.Enum =>
        System.Enum.TryParse<T>(Get(key)?.Replace("_", ""), true, out var v) && System.Enum.IsDefined(v) && !int.TryParse(Get(key), out _) ? v : null;
    /// <summary>
    /// Same filtering as Words but without the ten-item cap.
    /// </summary>
    public string[] StringArray(string key) => Parameters.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Array
        ? v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToArray()
        : Array.Empty<string>();
    /// <summary>
    /// A blank term matches every value, so an unset filter lets everything through. A null value
    /// is treated as empty and so matches only a blank term, and the comparison ignores case
    /// ordinally.
    /// </summary>
    public static bool Contains(string? value, string term) => string.IsNullOrWhiteSpace(term) || (value ?? "").Contains(term, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Null and any unrecognised value fall to the same key that Display uses for "once". The
    /// weekly, monthly and yearly keys match the ones CalendarEntry.RecurrenceDisplay uses.
    /// </summary>
    public static string RecurrenceName(string? value) => value switch
    {
        "weekly" => Services.L.Get("S0548"), "monthly" => Services.L.Get("S0550"), "yearly" => Services.L.Get("S0549"),
        "every_n_days" => Services.L.Get("S1330"), _ => Services.L.Get("S0937")
    };
    /// <summary>
    /// Builds one "caption: value" pair per parameter in stored order and joins them with " · "; an
    /// empty object gives an empty string.
    /// </summary>
    public string Conditions => string.Join(" · ", Parameters.EnumerateObject().Select(p => Caption(p.Name) + ": " + Display(p.Value)));
    /// <summary>
    /// Keys without an entry are shown as the raw key name; "folder" and "ruleFolder" share one
    /// caption, as do "text" and "description".
    /// </summary>
    public static string Caption(string key) => key switch
    {
        "sender" => Services.L.Get("S0953"),
        "account" => Services.L.Get("S1717"),
        "folder" or "ruleFolder" => Services.L.Get("S1045"),
        "query" => Services.L.Get("S1196"), "subject" => Services.L.Get("S1539"), "body" => Services.L.Get("S1527"),
        "dateFrom" => Services.L.Get("S1350"), "dateTo" => Services.L.Get("S1114"), "date" => Services.L.Get("S0357"),
        "group" => Services.L.Get("S0339"), "ungrouped" => Services.L.Get("S0143"), "status" => Services.L.Get("S1521"),
        "kind" => Services.L.Get("S1542"), "readStatus" => Services.L.Get("S1321"), "hasAttachments" => Services.L.Get("S0227"),
        "attachmentName" => Services.L.Get("S0517"), "attachmentExtension" => Services.L.Get("S1658"),
        "category" => Services.L.Get("S0575"), "limit" => Services.L.Get("S0717"), "sort" => Services.L.Get("S1227"),
        "title" => Services.L.Get("S0434"), "text" or "description" => Services.L.Get("S0946"),
        "anyWords" => Services.L.Get("S0633"), "allWords" => Services.L.Get("S0267"),
        "excludeWords" => Services.L.Get("S0532"), "recurrence" => Services.L.Get("S1122"),
        "intervalDays" => Services.L.Get("S0521"), "repeatCount" => Services.L.Get("S1138"), "color" => Services.L.Get("S1667"), _ => key
    };
    /// <summary>
    /// true and false map to fixed texts, and arrays are rendered element by element through this
    /// same method and joined with ", ". Any other value is matched by its ToString text, so the
    /// number 20 becomes "20" and an unlisted string is shown unchanged.
    /// </summary>
    public static string Display(JsonElement v) => v.ValueKind == JsonValueKind.True ? Services.L.Get("S0349") : v.ValueKind == JsonValueKind.False ? Services.L.Get("S0861") : v.ValueKind == JsonValueKind.Array ? string.Join(", ", v.EnumerateArray().Select(Display)) : v.ToString() switch
    {
        "newest" => Services.L.Get("S1445"), "oldest" => Services.L.Get("S1450"),
        "date_asc" => Services.L.Get("S1116"), "date_desc" => Services.L.Get("S1118"),
        "task" => Services.L.Get("S0460"), "note" => Services.L.Get("S0475"), "any" => Services.L.Get("S0259"),
        "pending" => Services.L.Get("S0720"), "completed" => Services.L.Get("S0326"), "invoice" => Services.L.Get("S1525"),
        "receipt" => Services.L.Get("S1672"), "contract" => Services.L.Get("S0399"), "booking" => Services.L.Get("S0156"),
        "delivery" => Services.L.Get("S0411"), "unread" => Services.L.Get("S0724"), "read" => Services.L.Get("S1322"),
        "inbox" => Services.L.Get("S0285"), "sent" => Services.L.Get("S1021"), "spam" => Services.L.Get("S1509"),
        "once" => Services.L.Get("S0937"), "weekly" => Services.L.Get("S0424"), "monthly" => Services.L.Get("S0423"),
        "yearly" => Services.L.Get("S0422"), var s => s
    };
}

/// <summary>
/// Per-command parameter schema, plus the checked edit operation that applies it.
/// </summary>
public static class AssistantParameters
{
    /// <summary>
    /// Keys not listed here fall back to AssistantPlan.Caption, so every key yields some label.
    /// </summary>
    public static string Label(string key) => key switch
    {
        "sender" => Services.L.Get("S1009"), "account" => Services.L.Get("S1238"), "folder" => Services.L.Get("S1237"),
        "ruleFolder" => Services.L.Get("S1055"),
        "limit" => Services.L.Get("S0600"), "sort" => Services.L.Get("S1484"), "dateFrom" => Services.L.Get("S0713"),
        "dateTo" => Services.L.Get("S0604"), "readStatus" => Services.L.Get("S1523"), "query" => Services.L.Get("S0587"),
        "body" => Services.L.Get("S1531"), "attachmentName" => Services.L.Get("S0667"),
        "attachmentExtension" => Services.L.Get("S1659"), "intervalDays" => Services.L.Get("S0522"),
        "repeatCount" => Services.L.Get("S0597"),
        _ => AssistantPlan.Caption(key)
    };
    /// <summary>
    /// The text for "date" and "title" depends on whether the command starts with "create_", and
    /// "query" depends on whether it is search_mail. All unknown keys share one default.
    /// </summary>
    public static string Description(string key, string command) => key switch
    {
        "sender" => Services.L.Get("S0515"), "account" => Services.L.Get("S0166"), "folder" => Services.L.Get("S0165"),
        "ruleFolder" => Services.L.Get("S1197"), "limit" => Services.L.Get("S0637"), "sort" => Services.L.Get("S0167"),
        "date" => command.StartsWith("create_") ? Services.L.Get("S0658") : Services.L.Get("S1206"),
        "dateFrom" => Services.L.Get("S0527"), "dateTo" => Services.L.Get("S0525"),
        "query" => command == "search_mail" ? Services.L.Get("S0524") : Services.L.Get("S1436"),
        "subject" => Services.L.Get("S0531"), "body" => Services.L.Get("S0528"),
        "group" => Services.L.Get("S0341"), "ungrouped" => Services.L.Get("S0950"), "kind" => Services.L.Get("S0461"),
        "status" => Services.L.Get("S1631"), "readStatus" => Services.L.Get("S0270"),
        "hasAttachments" => Services.L.Get("S1632"), "attachmentName" => Services.L.Get("S1670"),
        "attachmentExtension" => Services.L.Get("S1545"), "category" => Services.L.Get("S0576"),
        "allWords" => Services.L.Get("S0265"), "anyWords" => Services.L.Get("S0407"), "excludeWords" => Services.L.Get("S0533"),
        "recurrence" => Services.L.Get("S0561"), "intervalDays" => Services.L.Get("S1415"), "repeatCount" => Services.L.Get("S1414"), "color" => Services.L.Get("S0526"),
        "title" => command.StartsWith("create_") ? Services.L.Get("S0672") : Services.L.Get("S0530"), "text" => Services.L.Get("S1530"), "description" => Services.L.Get("S0529"), _ => Services.L.Get("S0663")
    };
    /// <summary>
    /// The allowed keys per command, which Change checks first; an unknown command gets an empty
    /// list, so every edit on it is rejected.
    /// </summary>
    public static string[] Keys(string command) => command switch
    {
        "search_mail" => new[] { "sender", "query", "account", "folder", "ruleFolder", "subject", "body", "dateFrom", "dateTo", "readStatus", "hasAttachments", "attachmentName", "attachmentExtension", "category", "allWords", "anyWords", "excludeWords", "limit", "sort" },
        "create_note" or "create_task" => new[] { "date", "title", "text", "group", "recurrence", "intervalDays", "repeatCount" },
        "search_calendar" => new[] { "query", "title", "description", "kind", "group", "ungrouped", "date", "dateFrom", "dateTo", "status", "recurrence", "color", "limit", "sort" },
        "list_tasks" or "list_notes" => new[] { "date", "query", "title", "description", "group", "ungrouped", "dateFrom", "dateTo", "status", "recurrence", "color", "limit", "sort" },
        "list_groups" => new[] { "query", "limit" },
        _ => Array.Empty<string>()
    };
    /// <summary>
    /// A non-empty array limits the value in Change to those exact strings, and an empty one means
    /// free text. Only "sort" depends on the command.
    /// </summary>
    public static string[] Choices(string key, string command) => key switch
    {
        "folder" => new[] { "inbox", "sent", "spam" },
        "readStatus" => new[] { "any", "read", "unread" },
        "status" => new[] { "any", "pending", "completed" },
        "kind" => new[] { "any", "task", "note" },
        "category" => new[] { "invoice", "receipt", "contract", "booking", "delivery" },
        "recurrence" => new[] { "once", "every_n_days", "weekly", "monthly", "yearly" },
        "sort" => command == "search_mail" ? new[] { "newest", "oldest" } : new[] { "date_asc", "date_desc" },
        _ => Array.Empty<string>()
    };
    /// <summary>
    /// These four predicates pick the validation branch in Change, tried in the order date, number,
    /// boolean, word list. Any other key is handled as choice or free text.
    /// </summary>
    public static bool IsDate(string key) => key is "date" or "dateFrom" or "dateTo";
    public static bool IsNumber(string key) => key is "limit" or "intervalDays" or "repeatCount";
    public static bool IsBoolean(string key) => key is "hasAttachments" or "ungrouped";
    public static bool IsWords(string key) => key is "allWords" or "anyWords" or "excludeWords";
    /// <summary>
    /// Only date and title of the two create commands are required; a blank input for them throws
    /// instead of removing the key.
    /// </summary>
    public static bool IsRequired(AssistantPlan plan, string key) => plan.Command is "create_note" or "create_task" && key is "date" or "title";
    /// <summary>
    /// Returns a new plan with one key set from user text or, on blank input, removed. Every
    /// rejection is an InvalidOperationException, and the passed plan is never assigned to.
    /// </summary>
    public static AssistantPlan Change(AssistantPlan plan, string key, string? input)
    {
        if (!Keys(plan.Command).Contains(key)) throw new InvalidOperationException(Services.L.Get("S1692"));
        // Deserialising gives a separate mutable dictionary, so the edits below do not touch the
        // original plan's element.
        var parameters = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(plan.Parameters)!;
        var text = input?.Trim();
        if (string.IsNullOrEmpty(text))
        {
            if (IsRequired(plan, key)) throw new InvalidOperationException(Services.L.Get("S0482"));
            parameters.Remove(key);
            // Clearing recurrence also drops its two dependent counts.
            if (key == "recurrence") { parameters.Remove("intervalDays"); parameters.Remove("repeatCount"); }
        }
        else
        {
            // Starts as the trimmed string. The number, boolean and word branches replace it so
            // the stored JSON gets the matching type, while dates, choices and free text stay
            // strings.
            object typed = text;
            if (IsDate(key))
            {
                // Dates must be exact yyyy-MM-dd with a year from 1900 to 2100, and are stored as
                // the trimmed string.
                if (!DateTime.TryParseExact(text, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date) || date.Year is < 1900 or > 2100)
                    throw new InvalidOperationException(Services.L.Get("S0289"));
            }
            else if (IsNumber(key))
            {
                // limit allows 50 for search_mail and 100 elsewhere, intervalDays 3650 and
                // repeatCount 1000. For example, "120" as a list_tasks limit is rejected, while
                // "40" passes and is stored as a JSON number.
                var max = key == "limit" ? plan.Command == "search_mail" ? 50 : 100 : key == "intervalDays" ? 3650 : 1000;
                if (!int.TryParse(text, out var n) || n < 1 || n > max) throw new InvalidOperationException(Services.L.F("S0210", max));
                typed = n;
            }
            else if (IsBoolean(key))
            {
                // bool.TryParse accepts true or false in any letter case, and nothing else such as
                // "1" or "yes".
                if (!bool.TryParse(text, out var b)) throw new InvalidOperationException(Services.L.Get("S0288"));
                typed = b;
            }
            else if (IsWords(key))
            {
                // Input " a, ,b " splits into ["a","b"] because entries are trimmed and empty ones
                // dropped. The result is then limited to ten words of at most 100 characters each.
                var words = text.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
                if (words.Length > 10 || words.Any(x => x.Length > 100)) throw new InvalidOperationException(Services.L.Get("S0383"));
                typed = words;
            }
            else
            {
                // A colour must be "#" followed by exactly six hex digits.
                if (key == "color" && !System.Text.RegularExpressions.Regex.IsMatch(text, "^#[0-9a-fA-F]{6}$"))
                    throw new InvalidOperationException(Services.L.Get("S1668"));
                var choices = Choices(key, plan.Command);
                // Choices are compared case-sensitively, so "Inbox" is rejected for folder.
                if (choices is { Length: > 0 } && !choices.Contains(text)) throw new InvalidOperationException(Services.L.Get("S0291"));
                // Length caps are text 2000; title, sender and attachmentName 200; group and
                // ruleFolder 100; every other key 500.
                var max = key == "text" ? 2000 : key is "title" or "sender" or "attachmentName" ? 200 : key is "group" or "ruleFolder" ? 100 : 500;
                if (text.Length > max) throw new InvalidOperationException(Services.L.Get("S0500"));
            }
            // Serialising the typed object makes numbers, booleans and word arrays real JSON
            // values, which Number, Flag and Words later read.
            parameters[key] = JsonSerializer.SerializeToElement(typed);
            // A single date replaces a range and a range end replaces a single date. Group and
            // ungrouped=true exclude each other, and so do folder and ruleFolder.
            if (key == "date") { parameters.Remove("dateFrom"); parameters.Remove("dateTo"); }
            if (key is "dateFrom" or "dateTo") parameters.Remove("date");
            if (key == "group") parameters.Remove("ungrouped");
            if (key == "ungrouped" && typed is bool and true) parameters.Remove("group");
            if (key == "folder") parameters.Remove("ruleFolder");
            if (key == "ruleFolder") parameters.Remove("folder");
            // Naming an attachment filter turns hasAttachments on, and setting it to false clears
            // both attachment filters.
            if (key is "attachmentName" or "attachmentExtension") parameters["hasAttachments"] = JsonSerializer.SerializeToElement(true);
            if (key == "hasAttachments" && typed is bool and false) { parameters.Remove("attachmentName"); parameters.Remove("attachmentExtension"); }
            // Any repeat mode other than every_n_days drops the counts. Choosing every_n_days
            // keeps existing counts and seeds missing ones with 1.
            if (key == "recurrence" && text != "every_n_days") { parameters.Remove("intervalDays"); parameters.Remove("repeatCount"); }
            if (key == "recurrence" && text == "every_n_days" && !parameters.ContainsKey("intervalDays")) parameters["intervalDays"] = JsonSerializer.SerializeToElement(1);
            if (key == "recurrence" && text == "every_n_days" && !parameters.ContainsKey("repeatCount")) parameters["repeatCount"] = JsonSerializer.SerializeToElement(1);
            // Editing either count switches recurrence to every_n_days and seeds the other count
            // with 1 if it is absent.
            if (key is "intervalDays" or "repeatCount")
            {
                parameters["recurrence"] = JsonSerializer.SerializeToElement("every_n_days");
                if (!parameters.ContainsKey("intervalDays")) parameters["intervalDays"] = JsonSerializer.SerializeToElement(1);
                if (!parameters.ContainsKey("repeatCount")) parameters["repeatCount"] = JsonSerializer.SerializeToElement(1);
            }
            // Choosing a kind other than task drops status. A status other than any is refused for
            // list_notes, and for search_calendar it forces kind to task.
            if (key == "kind" && text != "task") parameters.Remove("status");
            if (key == "status" && text != "any")
            {
                if (plan.Command == "list_notes") throw new InvalidOperationException(Services.L.Get("S1522"));
                if (plan.Command == "search_calendar") parameters["kind"] = JsonSerializer.SerializeToElement("task");
            }
        }
        // RequestId, Command, Model and SchemaVersion are copied; Executed is not, so the result
        // starts with it false.
        var result = new AssistantPlan { RequestId = plan.RequestId, Command = plan.Command, Model = plan.Model, SchemaVersion = plan.SchemaVersion, Parameters = JsonSerializer.SerializeToElement(parameters) };
        // The range check runs on the finished plan, so it also catches an edit of one end that
        // crosses the end already stored. Equal ends are allowed.
        if (result.Date("dateFrom") is { } from && result.Date("dateTo") is { } to && from > to) throw new InvalidOperationException(Services.L.Get("S0714"));
        return result;
    }
}
