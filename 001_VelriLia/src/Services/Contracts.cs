/*
 * Settings enums for display, error reporting, mail antivirus, body background, notifications and
 * performance tracing, plus a contract for an export directory that reads, writes, renames and
 * deletes named entries and opens subdirectories.
 */
namespace VelriLia.Services;

public enum DisplayFormat { Mobile, Tablet }
public enum ErrorReportingModeDuplicate { Disabled, Ask, Automatic }
/// <summary>
/// Off has the same value as Disabled, so comparisons and switches treat the two names as one.
/// </summary>
public enum MailAntivirusMode { Disabled, Suspicious, All, Off = Disabled }
public enum MailBodyBackground { Auto, Light, Dark }
public enum MailNotificationMode { Disabled, All, Folders, Senders }
public enum NotificationSound { Owl, Chime, DoubleBeep }
public enum PerformanceMode { Disabled, File, Send }

/// <summary>
/// GetOrCreateDirectoryAsync returns another ILocalExportDirectory, so nested directories are
/// themselves async-disposable.
/// </summary>
public interface ILocalExportDirectory : IAsyncDisposable
{
    string DisplayName { get; }
    string PersistentLocation { get; }
    Task<ILocalExportDirectory> GetOrCreateDirectoryAsync(
        string name, CancellationToken token);
    Task<long?> GetLengthAsync(string name, CancellationToken token);
    Task<Stream> OpenWriteAsync(
        string name, bool append, CancellationToken token);
    Task<string> ReadTextAsync(string name, CancellationToken token);
    Task WriteTextAsync(
        string name, string value, CancellationToken token);
    Task DeleteAsync(string name, CancellationToken token);
    Task RenameAsync(
        string source, string destination, bool replace, CancellationToken token);
}

/// <summary>
/// Operation categories for performance measurements.
/// </summary>
public enum PerformanceOperation
{
    NetworkWait,
    ReadQueue,
    MailRead,
    CacheUpdate,
    HomeRefresh,
    SenderGroups,
    CacheRead,
    MailNavigation,
    MailReload,
    ListReconcile,
    CacheSave
}
