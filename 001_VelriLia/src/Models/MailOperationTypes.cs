/*
 * String codes for mail operations, plus two transport contracts for a cloud document store. The
 * contracts cover listing a path page by page from an offset, changing items, uploading from a
 * stream with progress reports, and downloading through a caller-supplied consumer.
 */
namespace VelriLia.Models;

public static class MailOperationTypes
{
    public const string MarkRead = "mark-read";
    public const string Move = "move";
    public const string Spam = "spam";
    public const string Delete = "delete";
    public const string Send = "send";
}

/// <summary>
/// DownloadAsync passes the opened stream and the requested offset to consume and returns whatever
/// consume produces. The caller, not the transport, therefore decides how the data is read from
/// that point.
/// </summary>
public interface IDocumentRemoteTransport
{
    Task<DocumentCloudPage> ListAsync(DocumentCloudAccount account, string path,
        int offset, CancellationToken token);
    Task<bool> RenameAsync(DocumentCloudAccount account,
        DocumentCloudItem item, string name, CancellationToken token);
    Task<bool> DeleteAsync(DocumentCloudAccount account,
        DocumentCloudItem item, CancellationToken token);
    Task CreateFolderAsync(DocumentCloudAccount account, string parent,
        string name, CancellationToken token);
    Task UploadAsync(DocumentCloudAccount account, string parent,
        string name, Stream input, bool overwrite, IProgress<long> progress,
        CancellationToken token);
    Task<T> DownloadAsync<T>(DocumentCloudAccount account, string path, long offset,
        Func<Stream, long, Task<T>> consume, CancellationToken token);
}

/// <summary>
/// Instead of separate rename, delete and folder calls, all changes go through WriteAsync as an
/// action name and a value. It also adds a DownloadAsync overload whose consumer gets no offset.
/// </summary>
public interface IElratraCloudTransport
{
    Task<DocumentCloudPage> ListAsync(DocumentCloudAccount account, string path,
        int offset, CancellationToken token);
    Task WriteAsync(DocumentCloudAccount account, string action,
        object value, CancellationToken token);
    Task UploadAsync(DocumentCloudAccount account, string parent, string name,
        Stream input, bool overwrite, IProgress<long> progress,
        CancellationToken token);
    Task<T> DownloadAsync<T>(DocumentCloudAccount account, string path,
        Func<Stream, Task<T>> consume, CancellationToken token);
    Task<T> DownloadAsync<T>(DocumentCloudAccount account, string path, long offset,
        Func<Stream, long, Task<T>> consume, CancellationToken token);
}
