/*
 * Looks up UI strings by key in embedded JSON catalogs, defaulting to Russian, with English used
 * only when chosen.
 */
using System.Globalization;
using System.Text.Json;
namespace VelriLia.Services;

public static class L
{
    public static string Language { get; private set; } = "ru";
    private static readonly Lazy<Dictionary<string, string>> Russian = new(() => Load("ru"));
    private static readonly Lazy<Dictionary<string, string>> English = new(() => Load("en"));
    public static CultureInfo Culture => CultureInfo.GetCultureInfo(Language == "en" ? "en-US" : "ru-RU");
    /// <summary>
    /// Any value other than "en", including null, selects Russian.
    /// </summary>
    public static void Initialize(string language) { Language = language == "en" ? "en" : "ru"; }
    /// <summary>
    /// Falls back from English to Russian to the key itself; each catalog is loaded on first use,
    /// so English mode still loads Russian when a key is missing.
    /// </summary>
    public static string Get(string key) => Language == "en" && English.Value.TryGetValue(key, out var value) ? value : Russian.Value.TryGetValue(key, out value) ? value : key;
    /// <summary>
    /// Formats with the active culture, so numbers and dates follow the chosen language.
    /// </summary>
    public static string F(string key, params object[] values) => string.Format(Culture, Get(key), values);
    private static Dictionary<string, string> Load(string language)
    {
        using var stream = typeof(L).Assembly.GetManifestResourceStream("VelriLia.Languages." + language + ".json")
            ?? throw new InvalidOperationException("Missing embedded language catalog: " + language);
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
    }
}
