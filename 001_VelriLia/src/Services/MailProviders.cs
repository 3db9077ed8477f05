/*
 * Defines three preset mail providers, each using IMAP port 993 and SMTP port 465. Lookups by key
 * or provider name are case-insensitive.
 */
namespace VelriLia.Services;

public static class MailProviders
{
    public static readonly MailProviderSettings Yandex = new(
        "yandex", L.Get("S1699"), L.Get("S1697"),
        "imap.yandex.ru", 993, "smtp.yandex.ru", 465,
        "#FC3F1D", "#D93A35", true);

    public static readonly MailProviderSettings Google = new(
        "google", "Google", "GOOGLE",
        "imap.gmail.com", 993, "smtp.gmail.com", 465,
        "#4285F4", "#5267B7", false);

    public static readonly MailProviderSettings MailRu = new(
        "mail", "Mail.ru", "MAIL",
        "imap.mail.ru", 993, "smtp.mail.ru", 465,
        "#168DE2", "#007D83", false);

    public static IReadOnlyList<MailProviderSettings> All { get; } = [Yandex, Google, MailRu];

    /// <summary>
    /// First throws InvalidOperationException when no provider matches, so callers must pass a
    /// known key or name.
    /// </summary>
    public static MailProviderSettings Get(string key) =>
        All.First(provider => provider.Key.Equals(key, StringComparison.OrdinalIgnoreCase));

    public static MailProviderSettings GetByProviderName(string providerName) =>
        All.First(provider => provider.ProviderName.Equals(providerName, StringComparison.OrdinalIgnoreCase));
}
