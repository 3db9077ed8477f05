namespace VelriLia.Services;

public sealed class MailAntivirusService
{
}
