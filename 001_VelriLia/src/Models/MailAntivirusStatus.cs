/*
 * Antivirus scan states for mail, with Infected an alias of Threat.
 */
namespace VelriLia.Models;

public enum MailAntivirusStatus
{
    NotScanned,
    Scanning,
    Clean,
    Threat,
    Infected = Threat,
    Failed
}
