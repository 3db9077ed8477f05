/*
 * Stores privacy switches in ProfileStorage under keys beginning with "privacy." and raises
 * Changed after each write. Turning on any switch clears maximum privacy.
 */
namespace VelriLia.Services;

public static class PrivacyPreferences
{
	public static event Action? Changed;
	public static bool Maximum => ProfileStorage.Get("privacy.maximum", false);
	public static void SetMaximum(bool value)
	{
		ProfileStorage.Set("privacy.maximum", value);
		Changed?.Invoke();
	}
	public static void PermissionGranted() { if (Maximum) SetMaximum(false); }
	private static bool Get(string name) => ProfileStorage.Get("privacy." + name, true);
	private static void Set(string name, bool value)
	{
		ProfileStorage.Set("privacy." + name, value);
		// Enabling a switch while Maximum is on calls SetMaximum(false), which raises Changed too,
		// so listeners get two notifications.
		if (value) PermissionGranted();
		Changed?.Invoke();
	}
	/// <summary>
	/// CloudSync defaults to false, while the switches read through Get default to true.
	/// </summary>
	public static bool CloudSync { get => ProfileStorage.Get("privacy.sync", false); set => Set("sync", value); }
	public static bool Documents { get => Get("documents"); set => Set("documents", value); }
	public static bool AI { get => Get("ai"); set => Set("ai", value); }
	public static bool SaveLogs { get => Get("logs"); set => Set("logs", value); }
}
