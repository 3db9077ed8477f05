using VelriLia.Models;

namespace VelriLia.Services;

/// <summary>
/// Which incoming messages are sent to the cloud antivirus on their own. Labels follow the order
/// of MailAntivirusMode.
/// </summary>
public static class MailAntivirusSettings
{
    const string ModeKey = "mail.antivirus.mode";

    public static string[] Labels => [L.Get("AntivirusModeDisabled"), L.Get("AntivirusModeSuspicious"), L.Get("AntivirusModeAll")];

    public static MailAntivirusMode Mode
    {
        // A stored value outside the enum reads as Disabled, so Labels is never indexed out of range.
        get => ProfileStorage.Get(ModeKey, (int)MailAntivirusMode.Disabled) is var value && Enum.IsDefined((MailAntivirusMode)value)
            ? (MailAntivirusMode)value : MailAntivirusMode.Disabled;
        set
        {
            ProfileStorage.Set(ModeKey, (int)value);
            if (value != MailAntivirusMode.Disabled) PrivacyPreferences.PermissionGranted();
        }
    }

    public static string Label => Labels[(int)Mode];

    /// <summary>
    /// In Suspicious mode only messages with attachments, or whose sender domain failed the
    /// authentication check, are scanned.
    /// </summary>
    public static bool ShouldScan(MailMessageSummary message) => Mode switch
    {
        MailAntivirusMode.All => true,
        MailAntivirusMode.Suspicious => message.HasAttachments || (message.IsDomainAuthenticationChecked && !message.HasAuthenticatedDomain),
        _ => false
    };
}
