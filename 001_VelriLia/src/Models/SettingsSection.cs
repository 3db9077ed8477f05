/*
 * Defines a fixed list of settings sections, each with an id and a localized group, title and
 * keyword text, plus a word search over them. Search splits the query on spaces. It keeps a
 * section only when every word appears, ignoring case, in the section's title, group and keywords
 * joined together.
 */
namespace VelriLia.Models;

public sealed record SettingsSection(string Id, string Group, string Title, string Keywords);

public static class SettingsCatalog
{
    /// <summary>
    /// The localized strings are looked up once, when the class is first used, and the list keeps
    /// that text from then on.
    /// </summary>
    public static IReadOnlyList<SettingsSection> Sections { get; } =
    [
        new("account", Services.L.Get("S0627"), Services.L.Get("S0124"), Services.L.Get("S1726")),
        new("subscription", Services.L.Get("S0627"), Services.L.Get("SubscriptionTitle"), Services.L.Get("SubscriptionKeywords")),
        new("privacy", Services.L.Get("S0627"), Services.L.Get("S0605"), Services.L.Get("S1781")),
        new("security", Services.L.Get("S0627"), Services.L.Get("S0149"), Services.L.Get("S1765")),

        new("general", Services.L.Get("S1269"), Services.L.Get("S0925"), Services.L.Get("S1738")),
        new("appearance", Services.L.Get("S1269"), Services.L.Get("S0229"), Services.L.Get("S1780")),
        new("navigation", Services.L.Get("S1269"), Services.L.Get("S0878"), Services.L.Get("S1745")),
        new("widgets", Services.L.Get("S1269"), Services.L.Get("S0219"), Services.L.Get("S1727")),
        new("notifications", Services.L.Get("S1269"), Services.L.Get("S1559"), Services.L.Get("S1739")),

        new("mail", Services.L.Get("S1334"), Services.L.Get("S1233"), Services.L.Get("S1768")),
        new("calendar", Services.L.Get("S1334"), Services.L.Get("S0564"), Services.L.Get("S1733")),
        new("documents", Services.L.Get("S1334"), Services.L.Get("S0404"), $"{Services.L.Get("S1772")} {Services.L.Get("S0897")} {Services.L.Get("S1787")}"),
        new("assistant", Services.L.Get("S1334"), Services.L.Get("S0847"), Services.L.Get("S1719")),

        new("diagnostics", Services.L.Get("S1145"), Services.L.Get("S1027"), Services.L.Get("S1764")),
        new("about", Services.L.Get("S1145"), Services.L.Get("S0893"), Services.L.Get("S1722")),
    ];

    /// <summary>
    /// A null or blank query produces no words, and All over no words is true, so every section is
    /// returned. For example, "dark mode" matches only sections whose joined text contains both
    /// "dark" and "mode".
    /// </summary>
    public static IEnumerable<SettingsSection> Search(string query) =>
        Sections.Where(section => (query ?? "").Split(' ', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .All(word => $"{section.Title} {section.Group} {section.Keywords}".Contains(word, StringComparison.OrdinalIgnoreCase)));
}
