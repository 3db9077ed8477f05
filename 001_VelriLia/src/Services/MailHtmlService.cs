/*
 * Prepares message HTML for display and text use. Sanitize passes markup through one shared
 * HtmlSanitizer guarded by a lock. ResolveInlineImages swaps cid: references for base64 data URIs,
 * decoded from the message's image parts under a byte budget. ToPlainText reduces markup to text.
 * The three entry points share no mutable state beyond the sanitizer, and each is called on its
 * own.
 */
using System.Text.RegularExpressions;
using System.Net;
using System.IO;
using AngleSharp;
using AngleSharp.Css.Dom;
using AngleSharp.Html.Parser;
using Ganss.Xss;
using MimeKit;

namespace VelriLia.Services;

public static class MailHtmlService
{
    // One shared sanitizer configuration for the whole application.
    private static readonly HtmlSanitizer Sanitizer = CreateSanitizer();
    private static readonly object SanitizerLock = new();

    public static string Sanitize(string html)
    {
        // Blank or whitespace-only input returns an empty string without taking the lock.
        if (string.IsNullOrWhiteSpace(html))
        {
            return string.Empty;
        }

        // Serialize access to the shared sanitizer instance.
        lock (SanitizerLock)
        {
            return Sanitizer.Sanitize(html);
        }
    }

    /// <summary>
    /// Captures the identifier after cid: up to whitespace, a quote, an angle bracket or a closing
    /// parenthesis, so both src attributes and CSS url() references match.
    /// </summary>
    private static readonly Regex InlineReference = new(
        "cid:(?<id>[^\\s\"'<>\\)]+)",
        RegexOptions.IgnoreCase | RegexOptions.NonBacktracking);

    public static string ResolveInlineImages(
        MimeMessage message,
        string html,
        long maximumTotalBytes = 10L * 1024 * 1024)
    {
        // A non-positive budget, or HTML with no cid: text, is returned unchanged.
        if (maximumTotalBytes <= 0 ||
            !html.Contains("cid:", StringComparison.OrdinalIgnoreCase))
        {
            return html;
        }

        // Identifiers are matched case-insensitively, both here and in the image map.
        var wanted = InlineReference.Matches(html)
            .Select(match => match.Groups["id"].Value)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var images = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        long embedded = 0;
        foreach (var part in message.BodyParts.OfType<MimePart>())
        {
            if (string.IsNullOrWhiteSpace(part.ContentId) ||
                part.Content is null ||
                !part.ContentType.MediaType.Equals("image", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // Content-Id values can carry angle brackets, which cid: references omit.
            string id = part.ContentId.Trim('<', '>');
            // Only referenced images are decoded, and for a repeated id the first part is kept.
            if (!wanted.Contains(id) || images.ContainsKey(id))
            {
                continue;
            }
            if (embedded >= maximumTotalBytes)
            {
                break;
            }

            // The limit is whatever remains of the byte budget. An image that would overflow it is
            // skipped with the total unchanged, so a later, smaller image can still fit.
            using var stream = new InlineImageStream(maximumTotalBytes - embedded);
            try
            {
                part.Content.DecodeTo(stream);
            }
            catch (InlineImageLimitException)
            {
                continue;
            }
            embedded += stream.Length;
            // GetBuffer can be longer than the written data, so only the first Length bytes are
            // encoded.
            images[id] = $"data:{part.ContentType.MimeType};base64,{Convert.ToBase64String(stream.GetBuffer(), 0, (int)stream.Length)}";
        }

        // Replacement text gets its own budget of twice the byte limit in characters, capped to
        // stay within int range. The default 10 MiB gives 20,971,520 characters. A reference with
        // no decoded image, or whose data URI no longer fits, keeps its cid: text.
        long remainingCharacters = Math.Min(maximumTotalBytes, int.MaxValue / 2L) * 2L;
        return InlineReference.Replace(html, match =>
        {
            string value = match.Groups["id"].Value;
            if (!images.TryGetValue(value, out string? source) ||
                source.Length > remainingCharacters)
            {
                return match.Value;
            }
            remainingCharacters -= source.Length;
            return source;
        });
    }

    public static string ToPlainText(string html)
    {
        // Line-break and closing block tags become newlines before the remaining tags become
        // spaces. Entities are decoded only after tags are gone, and only spaces and tabs are
        // collapsed, so the newlines survive.
        string stripped = Regex.Replace(html, "<(br|/p|/div|/li|/tr)\\b[^>]*>", "\n",
            RegexOptions.IgnoreCase);
        stripped = Regex.Replace(stripped, "<[^>]+>", " ");
        return Regex.Replace(WebUtility.HtmlDecode(stripped), "[ \\t]+", " ").Trim();
    }

    private static HtmlSanitizer CreateSanitizer()
    {
        var sanitizer = new HtmlSanitizer();
        // Clearing first leaves exactly these five schemes allowed.
        sanitizer.AllowedSchemes.Clear();
        foreach (string scheme in new[] { "http", "https", "mailto", "data", "cid" })
        {
            sanitizer.AllowedSchemes.Add(scheme);
        }
        foreach (string attribute in new[] { "class", "title", "width", "height" })
        {
            sanitizer.AllowedAttributes.Add(attribute);
        }
        sanitizer.AllowedAttributes.Remove("srcset");
        foreach (string property in new[] { "max-width", "height", "background",
            "background-image", "background-size", "background-position",
            "background-repeat" })
        {
            sanitizer.AllowedCssProperties.Add(property);
        }
        sanitizer.AllowedAttributes.Add("background");
        sanitizer.AllowedCssProperties.Remove("list-style-image");
        return sanitizer;
    }

    /// <summary>
    /// Refuses any write that would carry the stream past the limit given at construction.
    /// </summary>
    private sealed class InlineImageStream : MemoryStream
    {
        private long limit;

        public InlineImageStream(long limit) => this.limit = limit;

        private void CheckSize(int count)
        {
            // Example: with limit 100 and position 90, a 20-byte write gives 90 > 80, so it throws
            // before writing.
            if (Position > limit - count)
            {
                throw new InlineImageLimitException();
            }
        }
        public override void Write(byte[] buffer, int offset, int count)
        {
            CheckSize(count);
            base.Write(buffer, offset, count);
        }
        public override void Write(ReadOnlySpan<byte> buffer)
        {
            CheckSize(buffer.Length);
            base.Write(buffer);
        }
        public override void WriteByte(byte value)
        {
            CheckSize(1);
            base.WriteByte(value);
        }
    }

    /// <summary>
    /// A private type, so ResolveInlineImages catches only this budget overflow and lets other IO
    /// errors propagate.
    /// </summary>
    private sealed class InlineImageLimitException() : IOException();
}
