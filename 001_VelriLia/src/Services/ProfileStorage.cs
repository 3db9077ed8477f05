using System.Diagnostics;
using System.Text.Json;
using Microsoft.Maui.Storage;

namespace VelriLia.Services;

/// <summary>
/// Each cloud account keeps its preferences and files in its own profile. The "legacy" profile holds
/// the data from before profiles and keeps plain key names and the app folders; others are prefixed.
/// The active profile is fixed for the life of the process, so switching needs a restart.
/// </summary>
public static class ProfileStorage
{
    public sealed record Profile(string Id, string UserId, string Email);
    public sealed class RestartRequiredException : Exception;

    const string Legacy = "legacy", SelectedKey = "profiles.selected", ListKey = "profiles.v1";
    static readonly Lazy<string> _id = new(() => Preferences.Default.Get(SelectedKey, Legacy));
    static readonly object _gate = new();

    public static string Id => _id.Value;
    public static string KeyFor(string profile, string name) => profile == Legacy ? name : "profile." + profile + "." + name;
    public static string Key(string name) => KeyFor(Id, name);
    public static T Get<T>(string name, T defaultValue) => Preferences.Default.Get(Key(name), defaultValue);
    public static void Set<T>(string name, T value) => Preferences.Default.Set(Key(name), value);
    public static void Remove(string name) => Preferences.Default.Remove(Key(name));
    public static string DataDirectory => Folder(FileSystem.AppDataDirectory);
    public static string CacheDirectory => Folder(FileSystem.CacheDirectory);

    static string Folder(string root)
    {
        var path = Id == Legacy ? root : Path.Combine(root, "profiles", Id);
        Directory.CreateDirectory(path);
        return path;
    }

    static List<Profile> Read()
    {
        try { return JsonSerializer.Deserialize<List<Profile>>(Preferences.Default.Get(ListKey, "[]")) ?? []; }
        catch (JsonException) { return []; }
    }

    /// <summary>Known profiles; the active one is always listed, with its owner's address when known.</summary>
    public static IReadOnlyList<Profile> List()
    {
        lock (_gate)
        {
            var profiles = Read();
            if (profiles.All(p => p.Id != Id)) profiles.Insert(0, new(Id, "", Get("cloud.owner.email", "")));
            return profiles;
        }
    }

    /// <summary>The profile of an account: the one it used before, else the active profile while no
    /// account owns it, else a new one.</summary>
    public static string ForAccount(string userId, string email)
    {
        lock (_gate)
        {
            var profiles = Read();
            var known = profiles.FirstOrDefault(p => p.UserId == userId);
            if (known is not null) return known.Id;
            return profiles.Any(p => p.Id == Id && p.UserId.Length > 0) ? Guid.NewGuid().ToString("N") : Id;
        }
    }

    public static void Remember(string profile, string userId, string email)
    {
        lock (_gate)
        {
            var profiles = Read();
            profiles.RemoveAll(p => p.Id == profile);
            profiles.Add(new(profile, userId, email));
            Preferences.Default.Set(ListKey, JsonSerializer.Serialize(profiles));
        }
    }

    /// <summary>Stores the profile that the next start opens.</summary>
    public static void Select(string profile) => Preferences.Default.Set(SelectedKey, profile);

    /// <summary>Starts the app again with the same arguments and ends this process.</summary>
    public static void Restart()
    {
        var path = Environment.ProcessPath ?? throw new InvalidOperationException();
        var args = Environment.GetCommandLineArgs();
        Process.Start(path, Path.GetFileNameWithoutExtension(path) == "dotnet" ? args : args[1..]);
        Environment.Exit(0);
    }
}
