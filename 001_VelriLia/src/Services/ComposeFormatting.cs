/*
 * Prepares mail compose content. Sanitize keeps only a short list of formatting tags, the href
 * attribute and the http, https and mailto schemes. FromText turns plain text into HTML with line
 * breaks. Plain runs Sanitize first and then flattens the result back to text, so it only ever
 * handles the allowed tags.
 */
using System.Net;
using System.Text.RegularExpressions;

namespace VelriLia.Services;

public static class ComposeFormatting
{
    const int MaximumHtmlCharacters = 500000;

    public static string Sanitize(string html)
    {
        // Null or empty input gives an empty string, and input over 500,000 characters throws
        // before any parsing.
        if (string.IsNullOrEmpty(html)) return "";
        if (html.Length > MaximumHtmlCharacters) throw
            new InvalidDataException(L.Get("S1533"));
        var sanitizer = new Ganss.Xss.HtmlSanitizer();
        // Each list is cleared before it is filled, so the library's defaults cannot widen what is
        // allowed.
        sanitizer.AllowedTags.Clear();
        foreach (var tag in new[] { "b", "strong", "i", "em", "u", "s", "strike", "span", "p", "div", "br", "ul", "ol", "li", "a" })
            sanitizer.AllowedTags.Add(tag);
        sanitizer.AllowedAttributes.Clear();
        sanitizer.AllowedAttributes.Add("href");
        sanitizer.AllowedSchemes.Clear();
        foreach (var scheme in new[] { "http", "https", "mailto" }) sanitizer.AllowedSchemes.Add(scheme);
        return sanitizer.Sanitize(html);
    }

    /// <summary>
    /// Encoding happens before the newline swap so the inserted &lt;br&gt; tags are not escaped,
    /// and CRLF is first reduced to LF so "a\r\nb" gives "a&lt;br&gt;b".
    /// </summary>
    public static string FromText(string text) =>
        WebUtility.HtmlEncode(text).Replace("\r\n", "\n").Replace("\n", "<br>");

    public static string Plain(string html)
    {
        var safe = Sanitize(html);
        safe = Regex.Replace(safe, "<li\\b[^>]*>", "• ", RegexOptions.IgnoreCase);
        safe = Regex.Replace(safe, "<(br\\b[^>]*|/(p|div|li|ul|ol))>", "\n", RegexOptions.IgnoreCase);
        // An opening p or div becomes a newline only when a non-newline character comes before it,
        // so "<p>a</p><p>b</p>" ends as "a\nb" rather than "\na\n\nb".
        safe = Regex.Replace(safe, "(?<=[^\\n])<(div|p)\\b[^>]*>", "\n", RegexOptions.IgnoreCase);
        // Tags are stripped before entities are decoded, so decoded "&lt;" text is never parsed as
        // markup.
        return WebUtility.HtmlDecode(Regex.Replace(safe, "<[^>]+>", "")).Replace('\u00A0', ' ')
            .TrimEnd('\r', '\n');
    }

    public static bool IsSafeLink(string value) =>
        !value.Any(char.IsControl) &&
        Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
        uri.Scheme is "https" or "http" or "mailto";
}
