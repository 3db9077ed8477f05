/*
 * Persists whether external images load in mail, defaulting to true. Changed is raised only when
 * the stored value actually changes.
 */
namespace VelriLia.Services;

public static class MailContentSettings
{
    const string ExternalImagesKey = "mail.content.external-images";

    public static bool LoadExternalImages
    {
        get => ProfileStorage.Get(ExternalImagesKey, true);
        set
        {
            if (LoadExternalImages == value) return;
            ProfileStorage.Set(ExternalImagesKey, value);
            // Only enabling records a privacy permission grant.
            if (value) PrivacyPreferences.PermissionGranted();
            Changed?.Invoke();
        }
    }

    public static event Action? Changed;
}
