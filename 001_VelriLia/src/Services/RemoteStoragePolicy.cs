/*
 * Checks remote account settings, normalises slash-separated paths, maps them under the account
 * root for FTP paths or S3 keys, and compares accounts. It also sorts and pages listings and
 * builds the localized errors that transports throw. Invalid input is signalled with
 * FormatException.
 */
using VelriLia.Models;

namespace VelriLia.Services;

/// <summary>Pure remote-storage validation, path mapping and conflict classification.</summary>
public static class RemoteStoragePolicy
{
    /// <summary>
    /// Throws FormatException if the connection is missing, the provider is not remote, or the
    /// login is blank or contains control characters. It also throws if the secret is empty, or,
    /// for FTP, contains control characters. The root path must pass Path. S3 needs a bare https
    /// endpoint with no user info, query, fragment or path, a bucket of ASCII letters, digits, '-'
    /// or '.', and a region of letters, digits or '-'. Other providers need a recognisable host
    /// name and a port from 1 to 65535.
    /// </summary>
    public static DocumentRemoteConnection Validate(DocumentCloudAccount account)
    {
        var remote = account.Connection ?? throw new FormatException();
        if (!DocumentCloudClient.IsRemote(account.Provider) || string.IsNullOrWhiteSpace(account.Login) ||
            account.Login.Any(char.IsControl) || string.IsNullOrEmpty(account.Secret) ||
            account.Provider == "ftp" && account.Secret.Any(char.IsControl)) throw new FormatException();
        Path(remote.RootPath);
        if (account.Provider == "s3")
        {
            if (!Uri.TryCreate(remote.Host, UriKind.Absolute, out var uri) || uri.Scheme != "https" ||
                uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0 ||
                uri.AbsolutePath != "/" || string.IsNullOrWhiteSpace(remote.Bucket) ||
                remote.Bucket.Any(x => !char.IsAsciiLetterOrDigit(x) && x != '-' && x != '.') ||
                string.IsNullOrWhiteSpace(remote.Region) || remote.Region.Any(x => !char.IsAsciiLetterOrDigit(x) && x != '-')) throw new FormatException();
        }
        else if (Uri.CheckHostName(remote.Host) == UriHostNameType.Unknown || remote.Port < 1 || remote.Port > 65535)
            throw new FormatException();
        return remote;
    }

    /// <summary>
    /// Rejects control characters, backslashes and "." or ".." segments, then forces exactly one
    /// leading slash and no trailing one. For example, "a/b/" becomes "/a/b", and "" or "/" becomes
    /// "/". Inner empty segments stay, so "a//b" becomes "/a//b".
    /// </summary>
    public static string Path(string path)
    {
        if (path.Any(x => char.IsControl(x) || x == '\\') ||
            path.Split('/').Any(x => x == "." || x == "..")) throw new FormatException();
        // Example for Physical below: root "/docs/" and path "x/y" give "/docs/x/y"; root "/"
        // gives just "/x/y".
        return "/" + path.Trim('/');
    }

    /// <summary>Physical FTP/SFTP path under the one configured account root; never the server root.</summary>
    public static string Physical(DocumentCloudAccount account, string path) =>
        Path(account.Connection!.RootPath).TrimEnd('/') + Path(path);
    /// <summary>Physical S3 object key under the one configured account prefix; never the bucket root.</summary>
    public static string Key(DocumentCloudAccount account, string path) =>
        Physical(account, path).TrimStart('/');
    /// <summary>
    /// Key then strips the leading slash, so "/docs/x/y" becomes the object key "docs/x/y".
    /// </summary>
    public static string Child(string parent, string name) => DocumentCloudClient.ChildPath(Path(parent), name);
    public static void NotRoot(string path) { if (Path(path) == "/") throw new FormatException(); }
    /// <summary>Identity always includes the configured backend so the same login at
    /// different FTP/S3 services is never interpreted as one account.</summary>
    public static bool SameAccount(DocumentCloudAccount a, DocumentCloudAccount b) =>
        a.Provider == b.Provider && a.Login.Equals(b.Login, DocumentCloudClient.IsRemote(a.Provider) ?
            StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase) &&
        (!DocumentCloudClient.IsRemote(a.Provider) || a.Connection is { } x && b.Connection is { } y &&
         x.Host.TrimEnd('/').Equals(y.Host.TrimEnd('/'), StringComparison.OrdinalIgnoreCase) && x.Port == y.Port &&
         Path(x.RootPath) == Path(y.RootPath) && x.Bucket == y.Bucket && x.UseTls == y.UseTls);
    /// <summary>
    /// Folders come first, then names in ordinal order, 100 per page. With 250 items, offset 100
    /// returns items 100–199 with next offset 200, and offset 200 returns the last 50 with a null
    /// next offset.
    /// </summary>
    public static DocumentCloudPage Page(IEnumerable<DocumentCloudItem> items, int offset)
    {
        if (offset < 0) throw new ArgumentOutOfRangeException(nameof(offset));
        var all = items.OrderByDescending(x => x.IsFolder).ThenBy(x => x.Name, StringComparer.Ordinal).ToList();
        return new([.. all.Skip(offset).Take(100)], all.Count <= offset + 100 ? null : offset + 100);
    }
    public static DocumentPreviewException Error(string key) => new("REMOTE", L.Get(key));
    public static DocumentPreviewException Conflict() => new("CLOUD-409", L.Get("RemoteWriteFailed"));
}

/// <summary>
/// Carries a host key fingerprint and a changed flag for callers to inspect.
/// </summary>
public sealed class RemoteHostKeyException(string fingerprint, bool changed) : Exception
{
    public string Fingerprint { get; } = fingerprint;
    public bool Changed { get; } = changed;
}
