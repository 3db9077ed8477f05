/*
 * Turns hotfix package versions into display strings, and stores the device-local order and
 * visibility of the bottom navigation sections as JSON in profile storage. Normalize is applied on
 * both load and save, so consumers always see every known section exactly once, with settings
 * visible. Save raises Changed after writing.
 */
using System.Text.RegularExpressions;
using System.Text.Json;
using VelriLia.Maintenance;

namespace VelriLia.Services;

/// <summary>Formats Windows package versions for display.</summary>
public static class WindowsReleaseVersion
{
    /// <summary>
    /// Shows a hotfix package version X.Y.B-hotfix.N as X.Y.(B-1).N; any other
    /// version is returned unchanged.
    /// </summary>
    public static string ToDisplay(string packageVersion)
    {
        var match = Regex.Match(packageVersion,
            @"^(\d+)\.(\d+)\.(\d+)-hotfix\.([1-9]\d*)$");
        // A build field of 0, or one too large for int, leaves the version unchanged, e.g.
        // "2.4.0-hotfix.1".
        return match.Success &&
               int.TryParse(match.Groups[3].Value, out int buildField) && buildField >= 1
            ? $"{match.Groups[1].Value}.{match.Groups[2].Value}." +
              $"{(buildField - 1).ToString(System.Globalization.CultureInfo.InvariantCulture)}." +
              $"{match.Groups[4].Value}"
            : packageVersion;
    }
}

public sealed record NavigationSection(string Id, string Title, bool Visible = true);

/// <summary>Device-local customisation of the seven regular bottom sections.</summary>
public static class BottomNavigationSettings
{
    private const string Key = "ui.bottom-navigation.v1";
    public static event Action? Changed;
    /// <summary>
    /// A new list is built on every access, so titles follow the current L strings.
    /// </summary>
    public static IReadOnlyList<NavigationSection> Defaults =>
    [
        new("home", L.Get("S0333"), true), new("settings", L.Get("S0696"), true),
        new("mail", L.Get("S1233"), true), new("calendar", L.Get("S0564"), true),
        new("documents", L.Get("S0404"), true), new("assistant", L.Get("S0135"), true),
        new("help", L.Get("S1224"), false),
    ];

    public static IReadOnlyList<NavigationSection> Normalize(IEnumerable<NavigationSection>? saved)
    {
        var allowed = Defaults.ToDictionary(x => x.Id);
        var result = new List<NavigationSection>();
        var seen = new HashSet<string>();
        foreach (var item in saved ?? [])
        {
            // Unknown or null ids and repeated ids are dropped. Titles always come from the
            // defaults, so a saved title is ignored.
            if (item?.Id is not null && allowed.TryGetValue(item.Id, out var canonical) && seen.Add(item.Id))
            {
                // Settings is the recovery entry point; its merely corrupt
                // hidden flag must not be allowed to strand the user.
                result.Add(canonical with { Visible = item.Id == "settings" || item.Visible });
            }
        }
        // Missing sections are added after the saved ones, in default order with default
        // visibility. For example, saved [mail, settings(hidden), mail] gives mail,
        // settings(visible), home, calendar, documents, assistant, help(hidden).
        result.AddRange(Defaults.Where(x => seen.Add(x.Id)));
        return result;
    }

    public static IReadOnlyList<NavigationSection> Load()
    {
        try
        {
            // Stored JSON "null" deserialises to null, which Normalize treats as empty; malformed
            // JSON falls back to Defaults.
            return Normalize(JsonSerializer.Deserialize<List<NavigationSection>>(
                ProfileStorage.Get(Key, "[]")));
        }
        catch { return Defaults; }
    }

    public static void Save(IEnumerable<NavigationSection> sections)
    {
        ProfileStorage.Set(Key, JsonSerializer.Serialize(Normalize(sections)));
        Changed?.Invoke();
    }

    public static void Reset() => Save(Defaults);

    /// <summary>
    /// First always finds a section, because Normalize and Defaults both keep settings visible.
    /// </summary>
    public static string FirstVisibleSection() => Load().First(x => x.Visible).Id;
}
