using System.Text.Json;

namespace VelriLia.Services;

/// <summary>
/// Which unread mail counts for the notification badge and sound. Folders holds folder ids and
/// LocalFolderKey values; Senders lower-cased addresses. Saved as JSON in the profile.
/// </summary>
public sealed class MailNotificationSettings
{
    const string StorageKey = "mail.notifications.v1";

    public MailNotificationMode Mode { get; set; } = MailNotificationMode.All;
    public NotificationSound Sound { get; set; } = NotificationSound.Owl;
    public bool SoundEnabled { get; set; } = true;
    public List<string> Folders { get; set; } = [];
    public List<string> Senders { get; set; } = [];

    public static event Action? Changed;

    /// <summary>
    /// Missing or unreadable settings give the defaults; values outside the enums are reset.
    /// </summary>
    public static MailNotificationSettings Load()
    {
        MailNotificationSettings? settings = null;
        try { settings = JsonSerializer.Deserialize<MailNotificationSettings>(ProfileStorage.Get(StorageKey, "{}")); }
        catch (JsonException) { }
        settings ??= new();
        if (!Enum.IsDefined(settings.Mode)) settings.Mode = MailNotificationMode.All;
        if (!Enum.IsDefined(settings.Sound)) settings.Sound = NotificationSound.Owl;
        settings.Folders ??= [];
        settings.Senders ??= [];
        return settings;
    }

    public void Save()
    {
        Folders = Folders.Distinct(StringComparer.Ordinal).ToList();
        Senders = Senders.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        ProfileStorage.Set(StorageKey, JsonSerializer.Serialize(this));
        Changed?.Invoke();
    }

    public static string LocalFolderKey(int folderId) => "local:" + folderId;

    public bool IncludesFolder(string folderId) => Folders.Contains(folderId, StringComparer.Ordinal);

    public static void SetFolder(string key, bool enabled)
    {
        var settings = Load();
        if (settings.Folders.Contains(key, StringComparer.Ordinal) == enabled) return;
        if (enabled) settings.Folders.Add(key); else settings.Folders.Remove(key);
        settings.Save();
    }
}

public static class NotificationSounds
{
    public static string Name(NotificationSound sound) => L.Get("NotificationSound" + sound);
}
