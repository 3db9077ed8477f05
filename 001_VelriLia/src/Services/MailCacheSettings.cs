/*
 * Stores the mail cache size and message-count limits in profile storage, clamping them on both
 * write and read.
 */
namespace VelriLia.Services;

public static class MailCacheSettings
{
    public const int DefaultMaximumMegabytes = 500;
    public const int DefaultMaximumMessages = 10000;
    const string MaximumMegabytesKey = "mail.cache.maximum-megabytes";
    const string MaximumMessagesKey = "mail.cache.maximum-messages";
    public static int MaximumMegabytes
    {
        // Clamping on read also corrects stored values that are out of range: a stored 5 reads as
        // 50.
        get => Math.Clamp(ProfileStorage.Get(MaximumMegabytesKey, DefaultMaximumMegabytes), 50, 10240);
        set => ProfileStorage.Set(MaximumMegabytesKey, Math.Clamp(value, 50, 10240));
    }

    public static int MaximumMessages
    {
        get => Math.Clamp(ProfileStorage.Get(MaximumMessagesKey, DefaultMaximumMessages), 100, 500000);
        set => ProfileStorage.Set(MaximumMessagesKey, Math.Clamp(value, 100, 500000));
    }
}
