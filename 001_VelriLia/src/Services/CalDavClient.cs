/*
 * Talks CalDAV over HTTPS for one account. It discovers calendar collections, reads events in a
 * time window or a whole calendar at once, and writes or deletes single iCalendar resources. Every
 * request goes through Send, which checks the target against the provider root, adds credentials
 * and preconditions, traces the call, turns HTTP failures into CalendarProtocolException and caps
 * bodies at 8 MiB. Multistatus replies are parsed by Xml, and Props keeps only properties reported
 * with status 200. Each server-supplied href passes Resolve, and resource hrefs also pass
 * EnsureChild, so results stay on the provider host and inside the chosen collection.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Ical.Net;
using VelriLia.Models;

namespace VelriLia.Services;

public sealed class CalDavClient(HttpClient http)
{
    /// <summary>
    /// XML namespaces for WebDAV, CalDAV and the Apple calendar-color property.
    /// </summary>
    static readonly XNamespace D = "DAV:", C = "urn:ietf:params:xml:ns:caldav", A = "http://apple.com/ns/ical/";

    /// <summary>
    /// Wraps a bare token in double quotes when every character is an ASCII letter, digit, '-',
    /// '.', ':' or '_'. An already quoted, weak (W/"..") or empty value fails that test and is
    /// returned unchanged. For example, abc-1 becomes "abc-1".
    /// </summary>
    public static string NormalizeETag(string value) => value.Length > 0 && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or ':' or '_') ? "\"" + value + "\"" : value;
    /// <summary>
    /// Any provider key other than these two throws, so every public method rejects an unknown
    /// provider before any network call.
    /// </summary>
    public static Uri Root(string provider) => provider switch { "yandex" => new("https://caldav.yandex.ru/"), "mail" => new("https://calendar.mail.ru/"), _ => throw new InvalidOperationException(L.Get("S0846")) };
    /// <summary>
    /// Combines href with basis by Uri rules, so an absolute href replaces the basis entirely. The
    /// result must be https on port 443, on the root's host, with no user info, query or fragment,
    /// or InvalidDataException is thrown.
    /// </summary>
    public static Uri Resolve(CalendarAccount account, Uri basis, string href)
    {
        var u = new Uri(basis, href); var r = Root(account.Provider);
        return u is { Scheme: "https", Port: 443 } && u.Host == r.Host && u.UserInfo.Length == 0 && u.Fragment.Length == 0 && u.Query.Length == 0 ? u : throw new InvalidDataException(L.Get("S0567"));
    }
    /// <summary>
    /// Returns the body text, the ETag header as text (empty when absent) and the Location header's
    /// original string.
    /// </summary>
    async Task<(string Body, string Tag, string? Location)> Send(CalendarAccount account, Uri uri, string method, string? body, CancellationToken token, string? depth = null, string? etag = null, bool create = false)
    {
        // Links a 40-second limit to the caller's token; reassigning token makes every later await
        // stop on either one.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token); timeout.CancelAfter(TimeSpan.FromSeconds(40)); token = timeout.Token;
        // Only the throw matters here: the resolved value is discarded, and the URI is checked
        // again even though callers already resolved it.
        Resolve(account, Root(account.Provider), uri.AbsoluteUri);
        using var request = new HttpRequestMessage(new HttpMethod(method), uri);
        // OAuth is accepted for one provider only and only before ExpiresUtcTicks; nothing here
        // refreshes the token.
        if (account.UseOAuth) { if (account.Provider != "yandex" || DateTimeOffset.UtcNow.UtcTicks >= account.ExpiresUtcTicks) throw new InvalidOperationException(L.Get("S0276")); }
        request.Headers.Authorization = account.UseOAuth ? new("OAuth", account.Password) : new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(account.Login + ":" + account.Password)));
        if (depth != null) request.Headers.Add("Depth", depth);
        // If-None-Match: * makes the server refuse the PUT when a resource already exists at that
        // URL.
        if (create) request.Headers.IfNoneMatch.Add(EntityTagHeaderValue.Any);
        // The tag must parse as a strong, non-wildcard entity tag; it is sent as If-Match, so a
        // changed resource yields 412, which is mapped below.
        if (etag != null) { etag = NormalizeETag(etag); if (!EntityTagHeaderValue.TryParse(etag, out var value) || value.IsWeak || value.Tag == "*") throw new CalendarProtocolException(L.Get("S1384"), "precondition.invalid-etag"); request.Headers.IfMatch.Add(value); }
        if (body != null) request.Content = new StringContent(body, Encoding.UTF8, method == "PUT" ? "text/calendar" : "application/xml");
        var started = Stopwatch.StartNew();
        HttpResponseMessage? call;
        // ResponseHeadersRead leaves the body unread, so the size cap below is enforced while
        // streaming. On a send failure the catch traces with a null status and rethrows.
        try { call = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token); }
        catch { CalendarSyncTrace.Request(method, account.Provider, uri.AbsoluteUri, account.UseOAuth, create, etag, null, started.ElapsedMilliseconds, null); throw; }
        using var response = call; CalendarSyncTrace.Request(method, account.Provider, uri.AbsoluteUri, account.UseOAuth, create, etag, (int)response.StatusCode, started.ElapsedMilliseconds, response.Content.Headers.ContentLength);
        // The error code joins the lower-cased method with ".http", for example "put.http", and
        // carries the numeric status.
        if (!response.IsSuccessStatusCode) { var failure = response.StatusCode switch { HttpStatusCode.Unauthorized => account.UseOAuth ? L.Get("S1709") : L.Get("S0570"), HttpStatusCode.Forbidden => L.Get("S0874"), HttpStatusCode.PreconditionFailed => L.Get("S1460"), HttpStatusCode.NotFound => L.Get("S0569"), HttpStatusCode.TooManyRequests => L.Get("S1431"), _ => L.F("S1379", (int)response.StatusCode) }; throw new CalendarProtocolException(failure, method.ToLowerInvariant() + ".http", (int)response.StatusCode); }
        // Rejects early on a declared length. A missing header compares false, so the streaming
        // loop below still enforces the cap.
        var length = response.Content.Headers.ContentLength; if (length > 8L * 1024 * 1024) throw new InvalidDataException(L.Get("S0957"));
        // Reads 16 KiB chunks and throws as soon as the total would pass 8,388,608 bytes.
        await using var input = await response.Content.ReadAsStreamAsync(token); using var output = new MemoryStream(); var buffer = new byte[16 * 1024]; int n; while ((n = await input.ReadAsync(buffer, token)) > 0) { if (output.Length + n > 8L * 1024 * 1024) throw new InvalidDataException(L.Get("S0957")); output.Write(buffer, 0, n); }
        // The body is always decoded as UTF-8, whatever charset the response declares.
        return (Encoding.UTF8.GetString(output.ToArray()), response.Headers.ETag?.ToString() ?? "", response.Headers.Location?.OriginalString);
    }
    /// <summary>
    /// A DTD throws instead of expanding entities, and documents above 8M characters are refused.
    /// </summary>
    static XDocument Xml(string body) { using var reader = XmlReader.Create(new StringReader(body), new() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 8L * 1024 * 1024 }); return XDocument.Load(reader); }
    /// <summary>
    /// Splits a status line such as "HTTP/1.1 200 OK" on spaces and keeps the block only when the
    /// second token is "200". Properties reported as 404 are dropped, and the children of each prop
    /// are returned.
    /// </summary>
    static IEnumerable<XElement> Props(XElement response) => response.Elements(D + "propstat").Where(p => (string?)p.Element(D + "status") is { } s && s.Split(' ', StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(1) == "200").SelectMany(p => p.Elements(D + "prop")).SelectMany(p => p.Elements());
    /// <summary>
    /// depth "0" asks about the target itself; "1" also lists its direct children.
    /// </summary>
    async Task<XDocument> Find(CalendarAccount account, Uri uri, string depth, CancellationToken token) => Xml((await Send(account, uri, "PROPFIND", new XElement(D + "propfind", new XElement(D + "prop", new XElement(D + "current-user-principal"), new XElement(C + "calendar-home-set"), new XElement(D + "resourcetype"), new XElement(D + "displayname"), new XElement(D + "current-user-privilege-set"), new XElement(C + "supported-calendar-component-set"), new XElement(A + "calendar-color"))).ToString(), token, depth)).Body);

    public async Task<List<RemoteCalendar>> DiscoverAsync(CalendarAccount account, CancellationToken token = default)
    {
        var root = Root(account.Provider); var first = (await Find(account, root, "0", token)).Descendants(D + "response").SelectMany(Props).ToList();
        var href = first.FirstOrDefault(p => p.Name == C + "calendar-home-set")?.Element(D + "href")?.Value;
        var principalHref = first.FirstOrDefault(p => p.Name == D + "current-user-principal")?.Element(D + "href")?.Value;
        var principal = principalHref == null ? root : Resolve(account, root, principalHref);
        // The principal is queried only when the root did not report a calendar home itself.
        if (href == null && principalHref != null) href = (await Find(account, principal, "0", token)).Descendants(D + "response").SelectMany(Props).FirstOrDefault(p => p.Name == C + "calendar-home-set")?.Element(D + "href")?.Value;
        if (href == null) throw new InvalidDataException(L.Get("S1380"));
        // Without a principal href, home resolves against the root.
        var home = Resolve(account, principal, href); var doc = await Find(account, home, "1", token); var result = new List<RemoteCalendar>();
        foreach (var response in doc.Descendants(D + "response"))
        {
            // Skips members whose resourcetype has no CalDAV calendar child, including the home
            // itself.
            var props = Props(response).ToList(); if (!props.Any(x => x.Name == D + "resourcetype" && x.Element(C + "calendar") != null)) continue;
            // If no component set is advertised the calendar is kept. A set without VEVENT is
            // skipped.
            var components = props.FirstOrDefault(x => x.Name == C + "supported-calendar-component-set"); if (components != null && !components.Elements(C + "comp").Any(x => (string?)x.Attribute("name") == "VEVENT")) continue;
            var childHref = response.Element(D + "href")?.Value; if (childHref == null) continue;
            var u = Resolve(account, home, childHref); var privileges = props.Where(x => x.Name == D + "current-user-privilege-set").Descendants(D + "privilege").Elements().Select(x => x.Name).ToHashSet();
            // && binds tighter than ||: write access comes from all, write, or both write-content
            // and bind. Delete access needs all, write or unbind.
            bool all = privileges.Contains(D + "all") || privileges.Contains(D + "write"), bind = all || privileges.Contains(D + "write-content") && privileges.Contains(D + "bind"), unbind = all || privileges.Contains(D + "unbind");
            // An eight-digit #RRGGBBAA is cut to #RRGGBB, so "#FF0000FF" becomes "#FF0000".
            // Anything else not in #RRGGBB form gets the default colour.
            var color = props.FirstOrDefault(x => x.Name == A + "calendar-color")?.Value ?? "#00BCD4"; if (color.Length == 9) color = color[..7]; if (color.Length != 7 || color[0] != '#' || !color[1..].All(char.IsAsciiHexDigit)) color = "#00BCD4";
            result.Add(new(u.AbsoluteUri, props.FirstOrDefault(x => x.Name == D + "displayname")?.Value ?? L.Get("S0564"), color, bind, unbind));
        }
        // Duplicate URLs keep the first entry, then calendars are sorted by name.
        return result.DistinctBy(c => c.Url).OrderBy(c => c.Name).ToList();
    }

    public async Task<List<RemoteCalendarEvent>> EventsAsync(CalendarAccount account, RemoteCalendar calendar, DateTime from, DateTime to, CancellationToken token = default)
    {
        // The window must be positive and at most 32 days; a 33-day span throws.
        if (to <= from || (to - from).TotalDays > 32) throw new ArgumentOutOfRangeException(nameof(to));
        var uri = Resolve(account, Root(account.Provider), calendar.Url);
        // Bounds go out in UTC basic format with a trailing Z, and the server filters VEVENTs to
        // that range.
        var report = new XElement(C + "calendar-query", new XElement(D + "prop", new XElement(D + "getetag"), new XElement(C + "calendar-data")), new XElement(C + "filter", new XElement(C + "comp-filter", new XAttribute("name", "VCALENDAR"), new XElement(C + "comp-filter", new XAttribute("name", "VEVENT"), new XElement(C + "time-range", new XAttribute("start", from.ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'")), new XAttribute("end", to.ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'")))))));
        var xml = Xml((await Send(account, uri, "REPORT", report.ToString(), token, "1")).Body);
        // Parsing runs on the thread pool and checks the token once per response.
        return await Task.Run(() => {
            var result = new List<RemoteCalendarEvent>();
            // A resource may yield several events, hence AddRange. A missing getetag becomes "".
            // The 5000 cap is checked after each resource, so one resource can push the count past
            // it just before the throw.
            foreach (var response in xml.Descendants(D + "response")) { token.ThrowIfCancellationRequested(); var props = Props(response).ToList(); var data = props.FirstOrDefault(x => x.Name == C + "calendar-data")?.Value ?? throw new InvalidDataException(L.Get("S0718")); var href = response.Element(D + "href")?.Value ?? throw new InvalidDataException(); var u = Resolve(account, uri, href); EnsureChild(uri, u); result.AddRange(CalendarEventCodec.Read(u.AbsoluteUri, props.FirstOrDefault(x => x.Name == D + "getetag")?.Value ?? "", data, from, to)); if (result.Count > 5000) throw new InvalidDataException(L.Get("S0174")); }
            // Sorts by day, then timed events before all-day ones within a day, then by start.
            return result.OrderBy(e => e.Start.Date).ThenBy(e => e.AllDay ? 1 : 0).ThenBy(e => e.Start).ToList();
        }, token);
    }
    /// <summary>
    /// The trailing slash stops a sibling match: for collection /cal/work/, /cal/work2/x.ics fails
    /// the prefix test.
    /// </summary>
    static void EnsureChild(Uri calendar, Uri resource)
    {
        // A provider must return an object inside the selected calendar and must never return the collection itself.
        if (!resource.AbsolutePath.StartsWith(calendar.AbsolutePath.TrimEnd('/') + "/", StringComparison.Ordinal) || resource == calendar)
            throw new InvalidDataException(L.Get("S1462"));
    }
    /// <summary>
    /// Fetches every VEVENT resource with no time range. It is stricter than EventsAsync: the root
    /// must be multistatus, and any error element or incomplete response fails the whole snapshot.
    /// </summary>
    public async Task<List<CalendarResource>> SnapshotAsync(CalendarAccount account, RemoteCalendar calendar, CancellationToken token = default)
    {
        var uri = Resolve(account, Root(account.Provider), calendar.Url);
        var report = new XElement(C + "calendar-query", new XElement(D + "prop", new XElement(D + "getetag"), new XElement(C + "calendar-data")), new XElement(C + "filter", new XElement(C + "comp-filter", new XAttribute("name", "VCALENDAR"), new XElement(C + "comp-filter", new XAttribute("name", "VEVENT")))));
        var xml = Xml((await Send(account, uri, "REPORT", report.ToString(), token, "1")).Body);
        if (xml.Root?.Name != D + "multistatus" || xml.Descendants(D + "error").Any()) throw new InvalidDataException(L.Get("S1514"));
        var result = new List<CalendarResource>();
        foreach (var response in xml.Root.Elements(D + "response"))
        {
            var props = Props(response).ToList();
            var ics = props.FirstOrDefault(x => x.Name == C + "calendar-data")?.Value;
            var tag = props.FirstOrDefault(x => x.Name == D + "getetag")?.Value;
            var href = response.Element(D + "href")?.Value;
            if (ics == null || tag == null || href == null) throw new InvalidDataException(L.Get("S1515"));
            var u = Resolve(account, uri, href); EnsureChild(uri, u);
            // Calendar.Load only validates; the raw ics text is what is stored.
            if (Calendar.Load(ics) == null) throw new InvalidDataException(L.Get("S0851"));
            // The tag is normalized so it can later be sent back as If-Match.
            result.Add(new(u.AbsoluteUri, NormalizeETag(tag), ics));
        }
        // Two responses naming the same URL fail the snapshot.
        if (result.Select(r => r.Url).Distinct().Count() != result.Count) throw new InvalidDataException(L.Get("S1139"));
        return result;
    }
    /// <summary>
    /// A null etag makes a create with If-None-Match; otherwise an If-Match update. Returns the
    /// Location URL if the server supplies one, else the request URL, both checked to lie inside
    /// the calendar.
    /// </summary>
    public async Task<string> PutResourceAsync(CalendarAccount account, RemoteCalendar calendar, string url, string ics, string? etag, CancellationToken token)
    {
        if (!calendar.CanWrite) throw new InvalidOperationException(L.Get("S0869"));
        var uri = Resolve(account, Root(account.Provider), url); EnsureChild(new(calendar.Url), uri);
        var response = await Send(account, uri, "PUT", ics, token, etag: etag, create: etag == null);
        var saved = response.Location == null ? uri : Resolve(account, uri, response.Location); EnsureChild(new(calendar.Url), saved);
        return saved.AbsoluteUri;
    }
    public async Task<CalendarResource> GetResourceAsync(CalendarAccount account, RemoteCalendar calendar, string url, CancellationToken token)
    {
        var uri = Resolve(account, Root(account.Provider), url); EnsureChild(new(calendar.Url), uri);
        var response = await Send(account, uri, "GET", null, token);
        // Tag is the header's text form, quotes included; a missing ETag or unparsable body fails.
        if (response.Tag.Length == 0 || Calendar.Load(response.Body) == null) throw new CalendarProtocolException(L.Get("S1383"), "get.invalid-resource");
        return new(uri.AbsoluteUri, response.Tag, response.Body);
    }
    public async Task DeleteResourceAsync(CalendarAccount account, RemoteCalendar calendar, string url, string etag, CancellationToken token)
    {
        // Requiring an etag means a delete is always conditional on the version the caller saw.
        if (!calendar.CanDelete || string.IsNullOrEmpty(etag)) throw new InvalidOperationException(L.Get("S0871"));
        var uri = Resolve(account, Root(account.Provider), url); EnsureChild(new(calendar.Url), uri);
        await Send(account, uri, "DELETE", null, token, etag: etag);
    }
    /// <summary>
    /// A new event's URL is the collection, creationId and ".ics". Passing the same creationId
    /// again targets the same URL, so If-None-Match makes a second create fail instead of adding a
    /// duplicate.
    /// </summary>
    public async Task SaveAsync(CalendarAccount account, RemoteCalendar calendar, CalendarEventDraft draft, RemoteCalendarEvent? original, CancellationToken token, string? creationId = null)
    {
        if (!calendar.CanWrite || original != null && !original.CanEdit) throw new InvalidOperationException(L.Get("S1687"));
        var root = Root(account.Provider); var coll = Resolve(account, root, calendar.Url); Uri uri;
        creationId ??= Guid.NewGuid().ToString("N");
        // creationId must be 32 hex digits with no hyphens, the "N" Guid format.
        if (!Guid.TryParseExact(creationId, "N", out _)) throw new ArgumentException("Invalid creation ID.", nameof(creationId));
        uri = original == null ? new(coll.AbsoluteUri.TrimEnd('/') + "/" + creationId + ".ics") : Resolve(account, coll, original.Url);
        EnsureChild(coll, uri);
        // An edit without an ETag could not be sent with If-Match, so it is refused before any
        // request.
        if (original != null && string.IsNullOrEmpty(original.ETag)) throw new InvalidOperationException(L.Get("S0911"));
        // The codec receives the draft, the original ICS text if any, and creationId. For an edit,
        // create is false and the original ETag goes into If-Match.
        await Send(account, uri, "PUT", CalendarEventCodec.Write(draft, original?.Ics, creationId), token, etag: original?.ETag, create: original == null);
    }

    public async Task DeleteAsync(CalendarAccount account, RemoteCalendar calendar, RemoteCalendarEvent original, CancellationToken token)
    {
        if (!calendar.CanDelete || !original.CanEdit || string.IsNullOrEmpty(original.ETag)) throw new InvalidOperationException(L.Get("S1688"));
        var uri = Resolve(account, Root(account.Provider), original.Url); EnsureChild(new(calendar.Url), uri);
        // The positional null fills depth, so original.ETag lands in the etag parameter and
        // becomes If-Match.
        await Send(account, uri, "DELETE", null, token, null, original.ETag);
    }
}
