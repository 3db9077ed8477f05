/*
 * Stores cloud account settings as JSON text in a document's record map, one record per account
 * under the prefix plus the account id. Export validates each account whose provider is not
 * "sovacloud" and writes it. Read takes every record whose key starts with the prefix,
 * deserializes it and validates it. The first bad record makes Read reject the whole document.
 */
using VelriLia.Models;
using System.Text.Json;

namespace VelriLia.Services;

public static class CloudConnectionRecords
{
    public const string Prefix = "cloud-connection/";

    public static void Validate(DocumentCloudAccount a)
    {
        // The id must be exactly 32 hex digits with no hyphens (Guid format "N") and the provider
        // one of five names. Label, login and secret must be non-empty and within their length
        // caps. A null account fails the first test.
        if (a is null || !Guid.TryParseExact(a.Id, "N", out _) ||
            a.Provider is not ("yandex" or "mail" or "sftp" or "ftp" or "s3") ||
            string.IsNullOrWhiteSpace(a.Label) || a.Label.Length > 512 ||
            string.IsNullOrWhiteSpace(a.Login) || a.Login.Length > 1024 ||
            string.IsNullOrEmpty(a.Secret) || a.Secret.Length > 65_536)
        {
            throw new InvalidDataException(L.Get("CloudConnectionsInvalid"));
        }
        // Server-based providers also need a connection in which every string field is non-null,
        // though only Host must hold text. A yandex account with a null Connection passes, but an
        // sftp one does not.
        if (a.Provider is "sftp" or "ftp" or "s3")
        {
            var c = a.Connection;
            if (c is null || string.IsNullOrWhiteSpace(c.Host) || c.Host.Length > 2048 ||
                c.RootPath is null || c.RootPath.Length > 4096 || c.HostKey is null || c.HostKey.Length > 256 ||
                c.Bucket is null || c.Bucket.Length > 255 || c.Region is null || c.Region.Length > 128 ||
                c.SessionToken is null || c.SessionToken.Length > 65_536)
            {
                throw new InvalidDataException(L.Get("CloudConnectionsInvalid"));
            }
        }
    }

    public static IReadOnlyList<DocumentCloudAccount> Read(CloudDocument doc)
    {
        var values = new List<DocumentCloudAccount>();
        foreach (var (key, json) in doc.Records.Where(x => x.Key.StartsWith(Prefix, StringComparison.Ordinal)))
        {
            DocumentCloudAccount? a;
            try
            {
                a = JsonSerializer.Deserialize<DocumentCloudAccount>(json);
                Validate(a);
            }
            catch
            {
                throw new InvalidDataException(L.Get("CloudConnectionsInvalid"));
            }
            // The key must match the stored id, so a record filed under the prefix plus a
            // different id is rejected.
            if (key != Prefix + a.Id) throw new InvalidDataException(L.Get("CloudConnectionsInvalid"));
            values.Add(a);
        }
        return values;
    }

    public static void Export(CloudDocument doc, IEnumerable<DocumentCloudAccount> accounts)
    {
        // Records are overwritten by key and never removed, so an account dropped from the list
        // keeps its old record.
        foreach (var one in accounts.Where(x => x.Provider != "sovacloud"))
        {
            Validate(one);
            doc.Records[Prefix + one.Id] = JsonSerializer.Serialize(one);
        }
    }
}
