/*
 * Turns a user's text into a validated AssistantPlan by asking one of two chat-completion services
 * to pick a function from a schema embedded in the assembly. GigaChatClient first exchanges a key
 * for an access token. It then posts the body built by GigaChatProtocol.Request and hands the
 * size-capped reply to GigaChatProtocol.Parse. YandexAssistantClient reshapes that same body into
 * the tools format and sends it with the key as a bearer token. It then unwraps the single tool
 * call and passes it to GigaChatProtocol.Validate. Both PlanAsync methods check
 * PrivacyPreferences.AI before sending anything.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using VelriLia.Models;

namespace VelriLia.Services;

/// <summary>Minimal GigaChat 2 protocol client. It sends only the selected user text.</summary>
public sealed class GigaChatClient
{
  /// <summary>
  /// Every instance built with the public constructor shares this client. Redirects are off, so a
  /// 3xx reply reaches EnsureSuccess and is rejected instead of followed, and a send that takes
  /// longer than 40 seconds is cancelled.
  /// </summary>
  static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(40) };
  readonly HttpClient _http;

  public GigaChatClient() : this(Http) { }

  /// <summary>
  /// The injected client's handler, timeout and redirect settings replace the shared ones.
  /// </summary>
  internal GigaChatClient(HttpClient http) { _http = http; }

  /// <summary>
  /// The key must already be Base64 text of a pair joined by a colon. It is trimmed, limited to
  /// 8–8192 characters with no inner whitespace, and decoded as UTF-8. The decoded text must hold a
  /// colon that is neither first nor last, with no control characters. For a decoded "id:x" the
  /// separator is at 2 and passes, while ":x" gives 0 and "id:" gives the last index, and both
  /// fail. Any FormatException, including bad Base64 from Convert, becomes one
  /// InvalidOperationException. The trimmed key is returned and used unchanged in the Basic header.
  /// </summary>
  public static string ValidateKey(string key)
  {
    key = key.Trim();
    try
    {
      if (key.Length < 8 || key.Length > 8192 || key.Any(char.IsWhiteSpace)) throw new FormatException();
      var decoded = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(key));
      var separator = decoded.IndexOf(':');
      if (separator <= 0 || separator == decoded.Length - 1 || decoded.Any(char.IsControl)) throw new FormatException();
      return key;
    }
    catch (FormatException) { throw new InvalidOperationException(L.Get("S0192")); }
  }

  /// <summary>
  /// The match is exact and case-sensitive; a null scope also throws, before any request is built.
  /// </summary>
  public static void ValidateScope(string scope)
  {
    if (scope is not ("GIGACHAT_API_PERS" or "GIGACHAT_API_B2B" or "GIGACHAT_API_CORP"))
      throw new InvalidOperationException(L.Get("S0301"));
  }

  /// <summary>
  /// Every call performs a fresh token exchange. Cancellation and scope are checked before the key
  /// and before any network I/O. The request carries a new GUID in RqUID and the scope as a form
  /// field. The returned access_token is rejected if it is blank or longer than 16384 characters.
  /// </summary>
  async Task<string> AuthorizeAsync(string key, string scope, CancellationToken token)
  {
    token.ThrowIfCancellationRequested();
    ValidateScope(scope);
    using var request = new HttpRequestMessage(HttpMethod.Post, "https://ngw.devices.sberbank.ru:9443/api/v2/oauth");
    request.Headers.Authorization = new AuthenticationHeaderValue("Basic", ValidateKey(key));
    request.Headers.Add("RqUID", Guid.NewGuid().ToString());
    request.Content = new FormUrlEncodedContent(new Dictionary<string, string> { ["scope"] = scope });
    using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
    EnsureSuccess(response.StatusCode);
    using var document = JsonDocument.Parse(await ReadAsync(response, token));
    var access = document.RootElement.GetProperty("access_token").GetString();
    if (string.IsNullOrWhiteSpace(access) || access.Length > 16384) throw new InvalidDataException();
    return access;
  }

  /// <summary>
  /// Verifies key and scope end to end: it obtains a token, lists the models with it, and throws
  /// unless some entry's id equals GigaChatProtocol.Model. Only HttpRequestException is mapped
  /// through NetworkError; status failures already arrive from EnsureSuccess as
  /// InvalidOperationException.
  /// </summary>
  public async Task CheckAsync(string key, string scope, CancellationToken token)
  {
    try
    {
      var access = await AuthorizeAsync(key, scope, token);
      token.ThrowIfCancellationRequested();
      using var request = new HttpRequestMessage(HttpMethod.Get, "https://api.giga.chat/v1/models");
      request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access);
      using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
      EnsureSuccess(response.StatusCode);
      using var document = JsonDocument.Parse(await ReadAsync(response, token));
      var data = document.RootElement.GetProperty("data");
      if (!data.EnumerateArray().Any(m => m.GetProperty("id").GetString() == GigaChatProtocol.Model))
        throw new InvalidOperationException(L.Get("S0047"));
    }
    catch (HttpRequestException ex) { throw NetworkError(ex); }
  }

  /// <summary>
  /// The privacy switch is checked outside the try. The message must then be non-blank and at most
  /// 2000 characters before any token is requested. Because AuthorizeAsync runs on each call, one
  /// plan costs two round trips. The body carries the local date and time zone id, and the reply
  /// goes through the capped reader before Parse.
  /// </summary>
  public async Task<AssistantPlan> PlanAsync(string message, string key, string scope, CancellationToken token)
  {
    if (!PrivacyPreferences.AI) throw new InvalidOperationException(L.Get("PrivacyAiBlocked"));
    try
    {
      if (string.IsNullOrWhiteSpace(message) || message.Length > 2000) throw new InvalidOperationException(L.Get("S0195"));
      var access = await AuthorizeAsync(key, scope, token);
      token.ThrowIfCancellationRequested();
      using var chat = new HttpRequestMessage(HttpMethod.Post, "https://api.giga.chat/v1/chat/completions");
      chat.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access);
      chat.Content = JsonContent.Create(GigaChatProtocol.Request(message, DateTime.Today, TimeZoneInfo.Local.Id));
      using var response = await _http.SendAsync(chat, HttpCompletionOption.ResponseHeadersRead, token);
      EnsureSuccess(response.StatusCode);
      return GigaChatProtocol.Parse(await ReadAsync(response, token));
    }
    catch (HttpRequestException ex) { throw NetworkError(ex); }
  }

  /// <summary>
  /// Only SecureConnectionError gets its own message; every other HttpRequestError, such as a
  /// failed name lookup or refused connection, maps to the general one.
  /// </summary>
  static InvalidOperationException NetworkError(HttpRequestException ex)
    => new(ex.HttpRequestError == HttpRequestError.SecureConnectionError ? L.Get("S0050") : L.Get("S0048"));

  /// <summary>
  /// Any 2xx code returns. The listed codes each get a message, and everything else falls to the
  /// default, including an unfollowed 3xx. For example, 302 and 503 both throw with S0046.
  /// </summary>
  static void EnsureSuccess(HttpStatusCode status)
  {
    var code = (int)status;
    if (code is >= 200 and < 300) return;
    var message = code switch
    {
      400 => L.Get("S0039"),
      401 => L.Get("S0040"),
      402 => L.Get("S0041"),
      403 => L.Get("S0042"),
      404 => L.Get("S0043"),
      422 => L.Get("S0044"),
      429 => L.Get("S0045"),
      _ => L.Get("S0046")
    };
    throw new InvalidOperationException(message);
  }

  /// <summary>Caps a response without depending on the optional Content-Length header.</summary>
  static async Task<byte[]> ReadAsync(HttpResponseMessage response, CancellationToken token)
  {
    await using var source = await response.Content.ReadAsStreamAsync(token);
    using var buffer = new MemoryStream();
    var chunk = new byte[4096];
    int count;
    // A body of exactly 65536 bytes passes. With 63488 bytes buffered, a 4096-byte chunk makes
    // 67584, which exceeds the cap, so InvalidDataException is thrown before that chunk is copied.
    while ((count = await source.ReadAsync(chunk, token)) > 0)
    {
      if (buffer.Length + count > 65536) throw new InvalidDataException();
      buffer.Write(chunk, 0, count);
    }
    return buffer.ToArray();
  }
}

/// <summary>Builds and validates the strict function-calling exchange with GigaChat 2.</summary>
public static class GigaChatProtocol
{
  public const string Model = "GigaChat-2";
  /// <summary>
  /// Loaded once per process, this array is both the schema sent to the service and the whitelist
  /// that Validate checks replies against.
  /// </summary>
  static readonly JsonElement Functions = LoadFunctions();

  static JsonElement LoadFunctions()
  {
    using var stream = typeof(GigaChatProtocol).Assembly.GetManifestResourceStream("VelriLia.AssistantFunctions.json")!;
    using var document = JsonDocument.Parse(stream);
    // Clone is needed because the element must outlive the document disposed at the end of this
    // method.
    return document.RootElement.Clone();
  }

  /// <summary>
  /// JsonContent serializes this anonymous object as the request body, and function_call auto
  /// leaves the choice of function to the service. For a day D, the system text fills S1552 with D,
  /// D+1 and D+2, then the time zone id, then D twice more, each formatted yyyy-MM-dd.
  /// </summary>
  public static object Request(string message, DateTime today, string zone) => new
  {
    model = Model,
    stream = false,
    temperature = 0.1,
    max_tokens = 1200,
    function_call = "auto",
    functions = Functions,
    messages = new[]
    {
      new { role = "system", content = L.F("S1552", string.Format(L.Culture, "{0:yyyy-MM-dd}", today), string.Format(L.Culture, "{0:yyyy-MM-dd}", today.AddDays(1)), string.Format(L.Culture, "{0:yyyy-MM-dd}", today.AddDays(2)), zone, string.Format(L.Culture, "{0:yyyy-MM-dd}", today), string.Format(L.Culture, "{0:yyyy-MM-dd}", today)) },
      new { role = "user", content = message }
    }
  };

  /// <summary>
  /// Only a reply with exactly one choice whose finish_reason is function_call is accepted.
  /// Arguments may arrive as an object or as a JSON-encoded string; a string is parsed, then cloned
  /// because raw is disposed at the end of its block. Shape errors, missing properties, wrong value
  /// kinds and failed validation all fold into one InvalidOperationException. The filter includes
  /// InvalidOperationException because JsonElement accessors throw it on a wrong kind.
  /// </summary>
  public static AssistantPlan Parse(byte[] bytes)
  {
    try
    {
      using var document = JsonDocument.Parse(bytes);
      var choices = document.RootElement.GetProperty("choices");
      if (choices.GetArrayLength() != 1) throw new FormatException();
      var choice = choices[0];
      if (choice.GetProperty("finish_reason").GetString() != "function_call") throw new FormatException();
      var call = choice.GetProperty("message").GetProperty("function_call");
      var name = call.GetProperty("name").GetString();
      var arguments = call.GetProperty("arguments");
      if (arguments.ValueKind == JsonValueKind.String)
      {
        using var raw = JsonDocument.Parse(arguments.GetString()!);
        arguments = raw.RootElement.Clone();
      }
      return Validate(name!, arguments);
    }
    catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException or ArgumentException)
    { throw new InvalidOperationException(L.Get("S0049")); }
  }

  /// <summary>
  /// An unknown function name leaves FirstOrDefault at a default element of kind Undefined, which
  /// fails the Object check. Required keys are checked first. Each property must then be declared
  /// in the schema and appear once: JsonElement enumeration keeps duplicate names, so the HashSet
  /// rejects the second.
  /// </summary>
  public static AssistantPlan Validate(string name, JsonElement args)
  {
    bool Has(string key) => args.TryGetProperty(key, out _);
    var function = Functions.EnumerateArray().FirstOrDefault(f => f.GetProperty("name").GetString() == name);
    if (function.ValueKind != JsonValueKind.Object || args.ValueKind != JsonValueKind.Object) throw new FormatException();
    var parameters = function.GetProperty("parameters");
    var properties = parameters.GetProperty("properties");
    foreach (var required in parameters.GetProperty("required").EnumerateArray())
      if (!args.TryGetProperty(required.GetString()!, out _)) throw new FormatException();
    var seen = new HashSet<string>();
    foreach (var item in args.EnumerateObject())
    {
      if (!seen.Add(item.Name) || !properties.TryGetProperty(item.Name, out var spec)) throw new FormatException();
      ValidateValue(item.Value, spec, item.Name);
    }
    // Cloning detaches Parameters from the caller's document, which YandexAssistantClient.Parse
    // disposes right after this returns. The request id is the first 16 hex characters of a new
    // GUID.
    var plan = new AssistantPlan { SchemaVersion = 2, RequestId = Guid.NewGuid().ToString("N")[..16], Command = name, Model = Model, Parameters = args.Clone() };
    // Reject mutually exclusive filters instead of starting a mailbox
    // search with an empty set hidden in the parameter map.
    var from = plan.Date("dateFrom");
    var to = plan.Date("dateTo");
    // Equal range ends are accepted; only dateFrom later than dateTo fails. A single date excludes
    // either range bound.
    if (from.HasValue && to.HasValue && from.Value > to.Value) throw new FormatException();
    if (Has("date") && (Has("dateFrom") || Has("dateTo"))) throw new FormatException();
    if (plan.Flag("ungrouped") == true && Has("group")) throw new FormatException();
    if ((Has("folder") && Has("ruleFolder")) ||
      (plan.Flag("hasAttachments") == false && (Has("attachmentName") || Has("attachmentExtension"))))
      throw new FormatException();
    // The extension must be 1–10 lowercase letters or digits with no dot, so "pdf" passes while
    // ".pdf" and "PDF" fail.
    if (Has("attachmentExtension") && !System.Text.RegularExpressions.Regex.IsMatch(plan.Get("attachmentExtension")!, "^[a-z0-9]{1,10}$"))
      throw new FormatException();
    // Free-form values must still satisfy the local communication rules.
    if (Has("account") && !System.Text.RegularExpressions.Regex.IsMatch(plan.Get("account")!, @"^[^\s@]+@[^\s@]+\.[^\s@]+$")) throw new FormatException();
    // The color must be # followed by exactly six hex digits in either case, e.g. #1A2b3C.
    if (Has("color") && !System.Text.RegularExpressions.Regex.IsMatch(plan.Get("color")!, "^#[a-fA-F0-9]{6}$")) throw new FormatException();
    var status = plan.Get("status");
    // A status other than any is refused for list_notes, and for search_calendar unless kind is
    // task; other functions accept whatever the schema allows.
    if (status != null && status != "any" && (name == "list_notes" || (name == "search_calendar" && plan.Get("kind") != "task"))) throw new FormatException();
    // intervalDays and repeatCount are accepted only alongside every_n_days. A create_ function
    // choosing every_n_days must supply both, while other functions may omit them.
    if ((Has("intervalDays") || Has("repeatCount")) && plan.Get("recurrence") != "every_n_days") throw new FormatException();
    if (name.StartsWith("create_") && plan.Get("recurrence") == "every_n_days" && (!Has("intervalDays") || !Has("repeatCount"))) throw new FormatException();
    // Attachment metadata is a subset of mail search; make the legacy flag explicit.
    if (name == "search_mail" && (Has("attachmentName") || Has("attachmentExtension")))
    {
      // Parameters is rebuilt with hasAttachments forced to true. The earlier rule already refused
      // hasAttachments false with attachment filters, so this only adds or confirms the flag. The
      // dictionary round trip cannot drop a duplicate key because duplicates were rejected above.
      var values = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(args)!;
      values["hasAttachments"] = JsonSerializer.SerializeToElement(true);
      plan.Parameters = JsonSerializer.SerializeToElement(values);
    }
    return plan;
  }

  static void ValidateValue(JsonElement value, JsonElement spec, string key)
  {
    // A when guard that fails drops through to default and throws, so a string given for an
    // integer, or an unknown type, is rejected. Integers must pass TryGetInt32, so 3.5 or values
    // beyond int range fail, and their spec must carry minimum and maximum. Arrays hold 1 to 10
    // items, each checked against items under the parent key.
    switch (spec.GetProperty("type").GetString())
    {
      case "integer" when value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var n)
        && n >= spec.GetProperty("minimum").GetInt32() && n <= spec.GetProperty("maximum").GetInt32(): break;
      case "boolean" when value.ValueKind is JsonValueKind.True or JsonValueKind.False: break;
      case "array":
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() is < 1 or > 10) throw new FormatException();
        foreach (var item in value.EnumerateArray()) ValidateValue(item, spec.GetProperty("items"), key);
        break;
      case "string" when value.ValueKind == JsonValueKind.String:
        var text = value.GetString()!;
        // Strings are capped at 100 characters unless the spec gives maxLength. Blank text is
        // allowed only for the key named text, and an enum demands an exact, case-sensitive match.
        if (text.Length > (spec.TryGetProperty("maxLength", out var maxLength) ? maxLength.GetInt32() : 100)
          || (key != "text" && string.IsNullOrWhiteSpace(text))
          || spec.TryGetProperty("enum", out var allowed) && !allowed.EnumerateArray().Any(v => v.GetString() == text)) throw new FormatException();
        // Keys that AssistantParameters.IsDate accepts must match yyyy-MM-dd exactly, with a year
        // from 1900 to 2100, so a single-digit month or day fails.
        if (AssistantParameters.IsDate(key) && (!DateTime.TryParseExact(text, "yyyy-MM-dd",
           System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date)
          || date.Year < 1900 || date.Year > 2100)) throw new FormatException();
        break;
      default: throw new FormatException();
    }
  }
}

/// <summary>Yandex Cloud OpenAI-compatible chat-completions client.</summary>
public sealed class YandexAssistantClient
{
  /// <summary>
  /// Follows the same pattern as the GigaChat client: one shared client with redirects off, here
  /// with a 50-second limit.
  /// </summary>
  static readonly HttpClient DefaultHttp = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(50) };
  readonly HttpClient _http;

  public YandexAssistantClient() : this(DefaultHttp) { }

  internal YandexAssistantClient(HttpClient http) { _http = http; }

  /// <summary>
  /// The key is placed unchanged in the Bearer header, so it must be non-blank, at most 8192
  /// characters, and free of whitespace and control characters. The model must be two segments
  /// joined by one slash, such as a-b/c, using letters, digits, underscore and hyphen.
  /// </summary>
  public static void Validate(AssistantConnection connection, string key)
  {
    if (string.IsNullOrWhiteSpace(key) || key.Length > 8192 || key.Any(char.IsWhiteSpace) || key.Any(char.IsControl))
      throw new InvalidOperationException(L.Get("S0183"));
    // The folder becomes part of the model URI and a request header, so only a catalogue id is allowed.
    if (!System.Text.RegularExpressions.Regex.IsMatch(connection.Folder, "^[a-zA-Z0-9_-]{5,100}$"))
      throw new InvalidOperationException(L.Get("S0197"));
    if (!System.Text.RegularExpressions.Regex.IsMatch(connection.Model, "^[a-zA-Z0-9_-]{1,80}/[a-zA-Z0-9_-]{1,40}$"))
      throw new InvalidOperationException(L.Get("S1611"));
  }

  /// <summary>
  /// Builds the GigaChat body, serializes it, and reuses its messages while wrapping each function
  /// as a tool of type function. The GigaChat fields model, function_call and functions are
  /// replaced by a folder-qualified model URI, tool_choice and tools.
  /// </summary>
  public static object Request(string message, AssistantConnection connection)
  {
    var request = JsonSerializer.SerializeToElement(GigaChatProtocol.Request(message, DateTime.Today, TimeZoneInfo.Local.Id));
    var functions = request.GetProperty("functions").EnumerateArray()
      .Select(f => new { type = "function", function = f.Clone() }).ToArray();
    var messages = request.GetProperty("messages");
    return new
    {
      model = "gpt://" + connection.Folder + "/" + connection.Model,
      stream = false,
      temperature = 0.1,
      max_tokens = 1200,
      tool_choice = "auto",
      messages,
      tools = functions
    };
  }

  /// <summary>
  /// Validation runs before the request is built, so malformed input never reaches the network.
  /// Unauthorized and Forbidden share one message, 429 gets another, and every other non-2xx status
  /// gets the default. The body is read under the same 65536-byte cap as GigaChatClient.ReadAsync,
  /// but overflow throws InvalidOperationException directly.
  /// </summary>
  public async Task<AssistantPlan> PlanAsync(string message, AssistantConnection connection, string key, CancellationToken token)
  {
    if (!PrivacyPreferences.AI) throw new InvalidOperationException(L.Get("PrivacyAiBlocked"));
    Validate(connection, key);
    using var request = new HttpRequestMessage(HttpMethod.Post, "https://ai.api.cloud.yandex.net/v1/chat/completions");
    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
    request.Headers.Add("OpenAI-Project", connection.Folder);
    request.Content = JsonContent.Create(Request(message, connection));
    using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
    if (!response.IsSuccessStatusCode)
    {
      var text = response.StatusCode switch
      {
        HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => L.Get("S1711"),
        HttpStatusCode.TooManyRequests => L.Get("S1245"),
        _ => L.Get("S1707")
      };
      throw new InvalidOperationException(text);
    }
    using var stream = await response.Content.ReadAsStreamAsync(token);
    using var buffer = new MemoryStream();
    var chunk = new byte[4096];
    int count;
    while ((count = await stream.ReadAsync(chunk, token)) > 0)
    {
      if (buffer.Length + count > 65536) throw new InvalidOperationException(L.Get("S0956"));
      buffer.Write(chunk, 0, count);
    }
    return Parse(buffer.ToArray());
  }

  /// <summary>Parses a Yandex OpenAI-compatible response and reuses the
  /// exact same ElraTra function contract as GigaChat.</summary>
  public static AssistantPlan Parse(byte[] data)
  {
    try
    {
      // Unlike the GigaChat reply, finish_reason must be tool_calls, with exactly one call of type
      // function, and arguments must be a JSON string. An object there makes GetString throw
      // InvalidOperationException, which the filter maps to S0747. Model is overwritten afterwards
      // because Validate always stamps GigaChatProtocol.Model.
      using var document = JsonDocument.Parse(data);
      var choices = document.RootElement.GetProperty("choices");
      if (choices.GetArrayLength() != 1) throw new FormatException();
      var choice = choices[0];
      if (choice.GetProperty("finish_reason").GetString() != "tool_calls") throw new FormatException();
      var calls = choice.GetProperty("message").GetProperty("tool_calls");
      if (calls.GetArrayLength() != 1 || calls[0].GetProperty("type").GetString() != "function") throw new FormatException();
      var call = calls[0].GetProperty("function");
      using var args = JsonDocument.Parse(call.GetProperty("arguments").GetString()!);
      var plan = GigaChatProtocol.Validate(call.GetProperty("name").GetString()!, args.RootElement);
      plan.Model = L.Get("S0095");
      return plan;
    }
    catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException or ArgumentException)
    { throw new InvalidOperationException(L.Get("S0747")); }
  }
}
