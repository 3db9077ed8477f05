using System.Text.Json;

namespace VelriLia.Services;

/// <summary>How desktop mail behaves: rich (HTML) or plain compose, and messages opened in their own window.</summary>
public sealed class DesktopMailUxPreference
{
    public bool RichText { get; set; }
    public bool OpenInWindow { get; set; }

    /// <summary>Takes every value of another model; null (nothing stored) keeps the current values.</summary>
    public void Replace(DesktopMailUxPreference? model)
    {
        if (model is null)
            return;
        RichText = model.RichText;
        OpenInWindow = model.OpenInWindow;
    }
}

public static class DesktopMailUxPreferenceFactory
{
    public static DesktopMailUxPreference FromLegacyFlags(bool richText, bool openInWindow) =>
        new() { RichText = richText, OpenInWindow = openInWindow };
}

/// <summary>The preference of the current profile, stored as one JSON value.</summary>
public static class MailUxPreferenceStore
{
    const string Key = "mail.desktop-ux.v1";

    /// <summary>Null when nothing is stored yet or the stored value cannot be read.</summary>
    public static DesktopMailUxPreference? Load()
    {
        try { return JsonSerializer.Deserialize<DesktopMailUxPreference>(ProfileStorage.Get(Key, "null")); }
        catch (JsonException) { return null; }
    }

    /// <summary>Stores the model without telling any listener; <see cref="MailUxPreferenceRouter"/> does that.</summary>
    public static void SaveSilently(DesktopMailUxPreference? model)
    {
        if (model is not null)
            ProfileStorage.Set(Key, JsonSerializer.Serialize(model));
    }
}

/// <summary>Tells every listener that the user changed the preference.</summary>
public static class MailUxPreferenceRouter
{
    public static event Action<DesktopMailUxPreference>? Changed;

    public static void Publish(DesktopMailUxPreference model) => Changed?.Invoke(model);
}
