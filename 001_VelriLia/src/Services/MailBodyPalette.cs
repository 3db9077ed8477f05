/*
 * Chooses the background and text colours used to show a mail body. The fixed Light and Dark modes
 * return presets. Otherwise the parsed HTML is searched for a declared background on an early
 * element holding most of the visible text. Failing that, light and dark text colours are weighed
 * by text length, and with no colours at all the app theme decides. FromBackground derives the
 * foreground and IsDark from the background's luminance.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using AngleSharp.Html.Parser;

namespace VelriLia.Services;

public sealed record MailBodyPalette(string Background, string Foreground, bool IsDark)
{
    // Email is arbitrary remote HTML. Its author's background alone cannot be
    // the application's chrome; nearby visible body text provides the contrast.
    static readonly TimeSpan Timeout = TimeSpan.FromMilliseconds(200);

    public static MailBodyPalette Choose(
        string sanitizedHtml, MailBodyBackground mode, bool appIsDark = false)
    {
        if (mode == MailBodyBackground.Light) return FromBackground("#EFF8FD");
        if (mode == MailBodyBackground.Dark) return FromBackground("#141C23");
        var document = new HtmlParser().ParseDocument(sanitizedHtml);
        // At most 5,000 elements are examined, and only the first 30 in document order are checked
        // for a background.
        var elements = document.All.Take(5000).ToArray();
        // The value is at least 1, so an element must hold 60% of the body's trimmed text. With
        // 100 characters of body text, an element needs 60 or more.
        var visibleText = Math.Max(1, document.Body?.TextContent.Trim().Length ?? 1);
        foreach (var element in elements.Take(30))
        {
            if (element.TextContent.Trim().Length < visibleText * 0.6) continue;
            // The first non-null source wins even if it fails to parse, so an unparseable
            // background-color hides bgcolor. A shorthand such as "#fff url(x)" is not an exact
            // colour, so it yields null.
            var candidate = ParseColor(
                Declaration(element.GetAttribute("style"), "background-color") ??
                element.GetAttribute("bgcolor") ??
                Declaration(element.GetAttribute("style"), "background"));
            if (candidate is not null) return FromBackground(candidate);
        }

        // Without a declared background, the text colours decide; with no
        // text colours either, the app's theme is used.
        long light = 0, dark = 0;
        foreach (var element in elements)
        {
            var color = ParseColor(
                Declaration(element.GetAttribute("style"), "color") ??
                element.GetAttribute("color"));
            if (color is null) continue;
            // Each element's weight is capped at 10,000 characters. Nested coloured elements count
            // the same text again for every coloured ancestor.
            var text = Math.Min(10_000, element.TextContent.Trim().Length);
            if (Luminance(color) > 0.55) light += text; else dark += text;
        }
        // Light text votes for the dark background. A nonzero tie gives the light one, because
        // light > dark is false.
        return FromBackground(light == 0 && dark == 0
            ? appIsDark ? "#141C23" : "#EFF8FD" : light > dark ? "#141C23" : "#EFF8FD");
    }

    /// <summary>
    /// Declaration returns the last matching declaration, cut at ";" or "!". The match is anchored
    /// at the start or after ";", so looking up "color" never picks up "background-color".
    /// </summary>
    static string? Declaration(string? style, string property)
    {
        if (string.IsNullOrEmpty(style)) return null;
        var matches = Regex.Matches(style,
            $@"(?:^|;)\s*{property}\s*:\s*([^;!]+)", RegexOptions.IgnoreCase, Timeout);
        return matches.Count == 0 ? null : matches[^1].Groups[1].Value.Trim();
    }

    static string? ParseColor(string? value)
    {
        // Only these named colours are mapped. Any other name passes through and fails the hex and
        // rgb checks.
        value = value?.Trim().ToLowerInvariant() switch
        {
            "white" => "#ffffff", "black" => "#000000",
            "gray" or "grey" => "#808080", "silver" => "#c0c0c0",
            "navy" => "#000080", var named => named
        };
        if (value is null) return null;
        if (Regex.IsMatch(value, "^#[0-9a-f]{6}$", RegexOptions.None, Timeout)) return value;
        // A short hex code is doubled out per digit: "#abc" becomes "#aabbcc".
        if (Regex.IsMatch(value, "^#[0-9a-f]{3}$", RegexOptions.None, Timeout))
            return $"#{value[1]}{value[1]}{value[2]}{value[2]}{value[3]}{value[3]}";
        // rgba is accepted only with an alpha of 1, and any channel above 255 rejects the colour.
        var rgb = Regex.Match(value, @"^rgba?\(\s*(\d{1,3})\s*,\s*(\d{1,3})\s*,\s*(\d{1,3})\s*(?:,\s*1(?:\.0*)?\s*)?\)$",
            RegexOptions.None, Timeout);
        if (!rgb.Success) return null;
        var parts = Enumerable.Range(1, 3)
            .Select(i => int.Parse(rgb.Groups[i].Value, CultureInfo.InvariantCulture))
            .ToArray();
        return parts.Any(c => c > 255) ? null : $"#{parts[0]:x2}{parts[1]:x2}{parts[2]:x2}";
    }

    /// <summary>
    /// Luminance expects "#rrggbb" and returns a weighted 0–1 value: "#808080" gives 128/255, about
    /// 0.502.
    /// </summary>
    static double Luminance(string color)
    {
        double channel(string value) => Convert.ToInt32(value, 16);
        return (channel(color[1..3]) * 0.2126 + channel(color[3..5]) * 0.7152 +
                channel(color[5..7]) * 0.0722) / 255.0;
    }

    static MailBodyPalette FromBackground(string background)
    {
        // "#808080" at about 0.502 is therefore light and gets the dark foreground.
        var dark = Luminance(background) < 0.5;
        return new(background, dark ? "#F4F8FC" : "#18212B", dark);
    }
}
