/*
 * Turns exceptions into an error code with a localized user message, appends a one-line-per-field
 * entry to an INI log in app data, and offers a report to subscribers. LogAsync maps the exception
 * first and builds the entry text outside the lock. Under WriteLock it suppresses repeats within a
 * time window, rotates the file when needed and appends. Consent is checked before building the
 * entry, again under the lock, and once more before raising ReportAvailable. ClearAsync takes the
 * same lock to delete the main file, its three numbered copies and the duplicate history.
 */
using MailKit;
using MailKit.Security;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace VelriLia.Services;

// Пишет INI-журнал ошибок и предлагает отчёт для кнопки "Сообщить".
public static class ErrorLogService
{
    /// <summary>
    /// Shared by several connection-type arms in Map, so different exception types can produce the
    /// same code.
    /// </summary>
    private const string MailApiUnavailableCode = "MAIL-001";
    /// <summary>
    /// Not raised for a suppressed duplicate. A failed file write still raises it, because the
    /// catch swallows the failure and execution continues.
    /// </summary>
    public static event Action<AppError, ErrorReport>? ReportAvailable;
    private static readonly TimeSpan DefaultDuplicateWindow = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan BackgroundTransientDuplicateWindow = TimeSpan.FromMinutes(30);
    /// <summary>
    /// 2 MiB is 2,097,152 bytes. The size is checked before each append, so the file can end
    /// slightly above this limit.
    /// </summary>
    private const long MaximumLogBytes = 2L * 1024 * 1024;
    /// <summary>
    /// Guards the log files, the rotation and RecentErrors. SemaphoreSlim is not reentrant, so
    /// nothing inside the lock may call LogAsync or ClearAsync.
    /// </summary>
    private static readonly SemaphoreSlim WriteLock = new(1, 1);
    /// <summary>
    /// Maps each duplicate key to the time of its last recorded entry. Entries older than one hour
    /// are pruned on each write.
    /// </summary>
    private static readonly Dictionary<string, DateTimeOffset> RecentErrors = new();

    /// <summary>
    /// Called up to three times per LogAsync, so a change made during a call takes effect at the
    /// next check.
    /// </summary>
    public static Func<bool> CollectionEnabled { get; set; } = () => PrivacyPreferences.SaveLogs;
    /// <summary>
    /// Awaited after the lock is released, so this hook may log or clear without deadlocking.
    /// </summary>
    public static Func<Task> AdditionalClearAsync { get; set; } = () => Task.CompletedTask;

    public static string LogPath =>
        Path.Combine(FileSystem.AppDataDirectory, "error_log.ini");

    public static async Task ClearAsync()
    {
        // Holding the lock keeps a concurrent append or rotation from recreating a file between
        // these deletions.
        await WriteLock.WaitAsync();
        try
        {
            string directory = FileSystem.AppDataDirectory;
            // These are the main file plus the three slots that RotateLogsIfNeeded fills.
            foreach (string fileName in new[] { "error_log.ini", "error_log.1.ini", "error_log.2.ini", "error_log.3.ini" })
            {
                string path = Path.Combine(directory, fileName);
                if (File.Exists(path)) File.Delete(path);
            }

            // Without this, an error seen just before clearing would stay suppressed and never
            // reach the new empty log.
            RecentErrors.Clear();
            CrashDiagnostics.Clear();
        }
        finally
        {
            WriteLock.Release();
        }

        await AdditionalClearAsync();
    }

    // Записывает ошибку в журнал; сбой самого журнала не прерывает вызывающий код.
    public static async Task<AppError> LogAsync(
        Exception exception,
        string context,
        string? accountEmail = null,
        bool offerReport = true,
        bool acceptDuplicate = false)
    {
        // A transient failure in a background context is still logged, but the user is not
        // prompted, and it gets the longer duplicate window.
        if (MailConnectionRecovery.IsBackground(context)
            && MailConnectionRecovery.IsTransient(exception))
        {
            offerReport = false;
        }

        // Mapping comes first, so callers get an AppError even when nothing is written.
        AppError error = Map(exception, context);
        if (exception is MailReauthorizationRequiredException)
        {
            // Переавторизация выполняется напрямую интерфейсом. Вложенный диалог
            // "Сообщить об ошибке" может быть отменён системой до открытия браузера.
            return error;
        }
        if (!CollectionEnabled())
        {
            return error;
        }
        ErrorReport report = SafeDiagnostics.Create(exception, error, context);
        DateTimeOffset timestamp = DateTimeOffset.Now;
        // offerReport is part of the key, so the same failure with and without a prompt is tracked
        // separately. The HResult is written as eight hex digits.
        string duplicateKey = $"{context}|{error.Code}|{exception.GetType().FullName}|{exception.GetBaseException().HResult:X8}|{offerReport}";
        // Clean keeps each field on one line. The report needs no cleaning because
        // JsonSerializer's default output is unindented and escapes control characters.
        string details = new StringBuilder()
            .AppendLine($"[{timestamp:yyyyMMdd-HHmmss-fff}]")
            .AppendLine($"code={error.Code}")
            .AppendLine($"report={JsonSerializer.Serialize(report)}")
            .AppendLine($"time={timestamp:O}")
            .AppendLine($"context={Clean(context)}")
            .AppendLine($"account={Clean(MaskAccount(accountEmail))}")
            .AppendLine($"type={Clean(exception.GetType().FullName ?? exception.GetType().Name)}")
            .AppendLine($"message={Clean(error.UserMessage)}")
            .AppendLine($"details={Clean(new System.Diagnostics.StackTrace(exception, false).ToString())}")
            .AppendLine()
            .ToString();

        await WriteLock.WaitAsync();
        try
        {
            TimeSpan duplicateWindow = DuplicateWindow(exception, context);
            // The timestamp is taken before waiting for the lock, so the window is measured from
            // when each error arrived.
            // acceptDuplicate is for callers that space their own entries, such as a persistent outage.
            if (!acceptDuplicate && RecentErrors.TryGetValue(duplicateKey, out DateTimeOffset previous) && timestamp - previous < duplicateWindow)
            {
                return error;
            }
            // Consent may have been withdrawn while this call waited for the lock, for example
            // during ClearAsync.
            if (!CollectionEnabled())
            {
                return error;
            }
            // Recorded before the write, so a failed append still suppresses repeats within the
            // window.
            RecentErrors[duplicateKey] = timestamp;
            // ToList copies the keys first, because removing from a Dictionary while enumerating
            // it throws.
            foreach (string oldKey in RecentErrors.Where(item => timestamp - item.Value > TimeSpan.FromHours(1))
                                                  .Select(item => item.Key).ToList())
            {
                RecentErrors.Remove(oldKey);
            }

            Directory.CreateDirectory(FileSystem.AppDataDirectory);
            // Rotating before the append means the new entry starts the fresh main file.
            RotateLogsIfNeeded();
            await File.AppendAllTextAsync(LogPath, details, Encoding.UTF8);
        }
        catch
        {
            // Журнал не должен маскировать исходную ошибку или ломать раздел.
        }
        finally
        {
            WriteLock.Release();
        }

        // Cancellations are still mapped and logged, but they are never offered as reports.
        if (CollectionEnabled() && offerReport && exception is not OperationCanceledException)
        {
            // Invoked outside the lock, so a handler may call LogAsync.
            try { ReportAvailable?.Invoke(error, report); }
            catch { /* Пользовательский обработчик не должен ломать путь ошибки. */ }
        }

        return error;
    }

    internal static TimeSpan DuplicateWindow(
        Exception exception,
        string context) =>
        MailConnectionRecovery.IsBackground(context)
        && MailConnectionRecovery.IsTransient(exception)
            ? BackgroundTransientDuplicateWindow
            : DefaultDuplicateWindow;

    // Подробный текст в ini не локализуется, но пользовательское сообщение - всегда.
    private static AppError Map(Exception exception, string context)
    {
        // Arms are tried in order, so conditional arms must precede their general ones. A
        // FormatException gives INPUT-002 under "mail.oauth.yandex" and INPUT-001 elsewhere. A
        // TimeoutException gives STORE-002 under "documents.cloud." and MAIL-003 otherwise. An
        // InvalidDataException outside "mail." yields MAIL-001 if its inner exception is a
        // SocketException, else APP-900.
        return exception switch
        {
            MailReauthorizationRequiredException => new AppError(
                "AUTH-001",
                L.Get("MailReconnectRequired")),
            MailMailboxChangedException => new AppError(
                "MAIL-UID",
                L.Get("MailFilterMailboxChanged")),
            CloudSyncConflictException => new AppError("SYNC-001", L.Get("S0073")),
            DiagnosticException diagnostic => new AppError(diagnostic.Code, diagnostic.Message)
            {
                Action = diagnostic.Action
            },
            CalendarSyncFailureException => new AppError(
                "CAL-001",
                L.Get("S1748"))
            {
                Action = L.Get("S1025")
            },
            OperationCanceledException => new AppError("APP-001", L.Get("S1759")),
            SslHandshakeException => new AppError(
                "MAIL-005",
                L.Get("S1749"))
            {
                Action = L.Get("S1287")
            },
            AuthenticationException => context == "mail.oauth.yandex"
                ? new AppError("AUTH-105", L.Get("S1713"))
                {
                    Action = L.Get("S0164")
                }
                : new AppError(
                    "AUTH-001",
                    L.Get("S1753"))
                {
                    Action = L.Get("S1282")
                },
            FormatException when context == "mail.oauth.yandex" =>
                new AppError("INPUT-002", L.Get("S1752"))
                {
                    Action = L.Get("S1421")
                },
            HttpRequestException or SocketException => new AppError(
                "NET-001",
                L.Get("S1754"))
            {
                Action = L.Get("S1288")
            },
            FormatException => new AppError(
                "INPUT-001",
                L.Get("S1751"))
            {
                Action = L.Get("S1284")
            },
            InvalidDataException when context.StartsWith("mail.", StringComparison.OrdinalIgnoreCase) =>
                new AppError("MAIL-004", L.Get("S1750")),
            TimeoutException when context.StartsWith("documents.cloud.", StringComparison.OrdinalIgnoreCase) =>
                new AppError("STORE-002", L.Get("S1775"))
                {
                    Action = L.Get("S1294")
                },
            TimeoutException => new AppError("MAIL-003", L.Get("S1775"))
            {
                Action = L.Get("S1294")
            },
            MailKit.ServiceNotConnectedException or MailKit.ServiceNotAuthenticatedException =>
                new AppError(MailApiUnavailableCode, L.Get("S0028")),
            _ when exception.InnerException is SocketException =>
                new AppError(MailApiUnavailableCode, L.Get("S0028")),
            InvalidDataException => new AppError("APP-900", L.Get("S1758")),
            IOException when context.StartsWith("mail.", StringComparison.OrdinalIgnoreCase)
                && !context.Contains("attachment.open", StringComparison.OrdinalIgnoreCase)
                && !context.Contains("attachment.save", StringComparison.OrdinalIgnoreCase)
                && !context.Contains("attachment.select", StringComparison.OrdinalIgnoreCase) =>
                new AppError(MailApiUnavailableCode, L.Get("S0028")),
            MailKit.ProtocolException => new AppError(
                "MAIL-002",
                L.Get("S1762")),
            SQLite.SQLiteException => new AppError("STORE-002", L.Get("S1761")),
            IOException => new AppError("STORE-001", L.Get("S1763")),
            _ => new AppError("APP-900", L.Get("S1758"))
        };
    }

    // Удерживает единый файл не больше 2 МиБ. Старые копии нумеруются, а пользователь
    // всегда получает один основной файл для просмотра или копирования.
    private static void RotateLogsIfNeeded()
    {
        try
        {
            // A 2,097,151-byte file is left alone; at 2,097,152 bytes rotation starts.
            if (!File.Exists(LogPath) || new FileInfo(LogPath).Length < MaximumLogBytes)
                return;

            string directory = Path.GetDirectoryName(LogPath)!;
            string oldest = Path.Combine(directory, "error_log.3.ini");
            // Deleting the oldest copy frees slot 3, so at most three copies remain.
            if (File.Exists(oldest)) File.Delete(oldest);
            // Counting down moves 2 to 3 before 1 to 2, so each move targets a slot already
            // emptied.
            for (int index = 2; index >= 1; index--)
            {
                string source = Path.Combine(directory, $"error_log.{index}.ini");
                string destination = Path.Combine(directory, $"error_log.{index + 1}.ini");
                if (File.Exists(source)) File.Move(source, destination, overwrite: true);
            }
            // The main file becomes copy 1; the following append creates a new main file.
            File.Move(LogPath, Path.Combine(directory, "error_log.1.ini"), overwrite: true);
        }
        catch
        {
            // Ротация журнала не должна прерывать исходный сценарий или создавать цикл ошибок.
        }
    }

    private static string MaskAccount(string? email)
    {
        // Null or blank input produces an empty account field.
        if (string.IsNullOrWhiteSpace(email)) return string.Empty;
        int separator = email.IndexOf('@');
        // Input with no '@', or with '@' as its first character, is masked completely.
        if (separator <= 0) return "***";

        string local = email[..separator];
        char first = local[0];
        return $"{first}***@{email[(separator + 1)..]}";
    }

    /// <summary>
    /// A line break becomes a backslash followed by r or n, so a value cannot start a new INI line.
    /// </summary>
    private static string Clean(string value) =>
        value.Replace("\r", "\\r", StringComparison.Ordinal)
             .Replace("\n", "\\n", StringComparison.Ordinal);
}

/// <summary>
/// Map takes Code, Message and Action from this exception directly, without a lookup in L.
/// </summary>
public sealed class DiagnosticException : Exception
{
    /// <summary>
    /// The description is passed to the base constructor and becomes Message, which Map uses as the
    /// user message.
    /// </summary>
    public DiagnosticException(
        string code,
        string description,
        string action,
        string stage,
        int? httpStatus = null,
        string? providerCode = null)
        : base(description)
    {
        Code = code;
        Action = action;
        Stage = stage;
        HttpStatus = httpStatus;
        ProviderCode = providerCode;
    }

    public string Code { get; }
    public string Action { get; }
    public string Stage { get; }
    public int? HttpStatus { get; }
    public string? ProviderCode { get; }
}
