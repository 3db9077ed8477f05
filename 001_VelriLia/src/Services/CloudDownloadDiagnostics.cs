/*
 * Appends JSON-lines events about cloud document downloads to a size-capped log in the profile
 * data directory. StartAsync creates a short session id and logs the start. EventAsync and
 * FailureAsync log later stages under that id, and FailureAsync also passes the exception to
 * ErrorLogService and returns its AppError. Writes and ClearAsync go through one semaphore.
 * Nothing is written unless collection is enabled.
 */
using System.Text.Json;

namespace VelriLia.Services;

public static class CloudDownloadDiagnostics
{
    private const long MaximumBytes = 512 * 1024;
    /// <summary>
    /// One-slot semaphore so appends, rotation and deletion never overlap.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    public static string LogPath => Path.Combine(ProfileStorage.DataDirectory, "cloud_download.log");

    public static async Task<string> StartAsync(string provider, string scope, CancellationToken token)
    {
        // The first 8 hex characters of a new GUID's bytes give a short session id.
        string session = Convert.ToHexString(Guid.NewGuid().ToByteArray())[..8];
        await WriteAsync(session, "session.start", new { provider = Safe(provider), scope = Safe(scope) }, token);
        return session;
    }

    public static Task EventAsync(string session, string stage, object? data = null, CancellationToken token = default)
        => WriteAsync(session, stage, data, token);

    public static async Task<AppError> FailureAsync(string session, string stage, Exception error)
    {
        await WriteAsync(session, stage + ".failed", new
        {
            type = error.GetType().FullName,
            hresult = $"{error.HResult:X8}",
            code = (error as DocumentPreviewException)?.Code
        }, CancellationToken.None);
        return await ErrorLogService.LogAsync(error, "documents.cloud.download." + stage, offerReport: true);
    }

    public static async Task ClearAsync()
    {
        await Gate.WaitAsync();
        try
        {
            if (File.Exists(LogPath)) File.Delete(LogPath);
        }
        finally { Gate.Release(); }
    }

    private static async Task WriteAsync(string session, string stage, object? data, CancellationToken token)
    {
        // Checked before waiting and again inside the gate, so collection switched off while
        // waiting is still honored.
        if (!ErrorLogService.CollectionEnabled()) return;
        var line = JsonSerializer.Serialize(new { at = DateTimeOffset.Now, session = Safe(session), stage = Safe(stage), data })
            + Environment.NewLine;
        await Gate.WaitAsync(token);
        try
        {
            if (!ErrorLogService.CollectionEnabled()) return;
            Directory.CreateDirectory(ProfileStorage.DataDirectory);
            // The line is estimated at two bytes per character. When the log would exceed 512 KiB
            // it is moved to .old, replacing any earlier .old, so at most two files exist.
            if (File.Exists(LogPath) && new FileInfo(LogPath).Length + line.Length * 2L > MaximumBytes)
            {
                string old = LogPath + ".old";
                if (File.Exists(old)) File.Delete(old);
                File.Move(LogPath, old);
            }
            await File.AppendAllTextAsync(LogPath, line, token);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            // Diagnostic failure must not affect document loading.
        }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Keeps only ASCII letters, digits, '-', '.' and '_' and cuts the result to 40 characters,
    /// e.g. "my drive/1" becomes "mydrive1".
    /// </summary>
    private static string Safe(string value)
        => new(value.Where(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_').Take(40).ToArray());
}
