/*
 * Keeps sync data as a flat map of string records, ordered by ordinal key, that is serialized to
 * JSON, sealed with AES-GCM bound to a user id, then decrypted and checked on the way back. Merge
 * runs a three-way merge of baseline, local and remote documents. A divergent non-entry record
 * aborts it with CloudSyncConflictException; a divergent entry is settled by equivalence, newer
 * ticks, a per-field merge or a hashed conflict copy. CloudApiError reduces small HTTP error
 * bodies to two capped fields. CloudDataGate admits one holder at a time through a static
 * semaphore, and the holder frees it by disposing the lease.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Net.Http.Headers;

namespace VelriLia.Services;

internal sealed record CloudApiError(string? Code = null, string? Email = null)
{
    // Backend responses are UI input; map only bounded non-sensitive fields.
    internal static async System.Threading.Tasks.Task<CloudApiError> ReadAsync(HttpContent content)
    {
        // A missing Content-Length is null and the comparison is then false, so such bodies go on
        // to the buffered read, which enforces the same 65536-byte cap.
        if (content.Headers.ContentLength > 65536)
            return new();

        try
        {
            // A body larger than the buffer limit throws HttpRequestException, which the catch
            // below turns into an empty error.
            await content.LoadIntoBufferAsync(65536).ConfigureAwait(false);
            await using var stream = await content.ReadAsStreamAsync().ConfigureAwait(false);
            using var json = await JsonDocument.ParseAsync(stream).ConfigureAwait(false);
            if (json.RootElement.ValueKind != JsonValueKind.Object)
                return new();

            // Returns the property only when it is a JSON string of at most limit characters; a
            // missing, non-string or longer value yields null.
            static string? Field(JsonDocument json, string name, int limit)
            {
                if (json.RootElement.TryGetProperty(name, out var value) &&
                    value.ValueKind == JsonValueKind.String)
                {
                    var text = value.GetString();
                    if (text?.Length <= limit)
                        return text;
                }
                return null;
            }
            return new(Field(json, "code", 100), Field(json, "email", 254));
        }
        catch (JsonException) { return new(); }
        catch (HttpRequestException) { return new(); }
    }

    // cosym: F2.2.4 — a navigated-away session cannot apply a late refresh.
    internal static bool BelongsToSession(HttpResponseMessage response, string token) =>
        response.RequestMessage?.Headers.Authorization is { Scheme: "Bearer", Parameter: { } value } && value == token;
}

public static class CloudDataGate
{
    /// <summary>
    /// Count and maximum are both 1, and SemaphoreSlim is not reentrant, so a caller that already
    /// holds a lease and enters again waits forever.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    public static async Task<IDisposable> EnterAsync()
    {
        await Gate.WaitAsync();
        return new Lease();
    }

    private sealed class Lease : IDisposable
    {
        /// <summary>
        /// A second Dispose of the same lease calls Release again, and the semaphore, already at
        /// its maximum of 1, throws SemaphoreFullException.
        /// </summary>
        public void Dispose() => Gate.Release();
    }
}

// cosym: FM-3.2-11 — optimistic conflict stops the whole sync transaction.
public sealed partial class CloudSyncConflictException : InvalidOperationException
{
    public CloudSyncConflictException(string category) : base("cloud-sync-conflict category=" + category) => Category = category;
    public string Category { get; }
}

public sealed class CloudDocument
{
    public int Version { get; set; } = 1;
    /// <summary>
    /// The ordinal comparer makes key order independent of culture, so Serialize output and
    /// ChangedIn's ordered sequence comparison come out the same on every machine.
    /// </summary>
    public SortedDictionary<string, string> Records { get; set; } = new(StringComparer.Ordinal);

    public string Serialize() => JsonSerializer.Serialize(this);

    // cosym: F2.2.1 — a cross-device login must not publish an unchanged switched view.
    public bool ChangedIn(CloudDocument other, params string[] prefixes) =>
        !Records.Where(p => prefixes.Any(prefix => p.Key.StartsWith(prefix, StringComparison.Ordinal)))
            .SequenceEqual(other.Records.Where(p => prefixes.Any(prefix => p.Key.StartsWith(prefix, StringComparison.Ordinal))));

    public static CloudDocument Parse(string json)
    {
        var result = JsonSerializer.Deserialize<CloudDocument>(json)
            ?? throw new InvalidDataException(L.Get("S0070"));
        // Only schema version 1 is accepted, with at most 50,000 records.
        if (result.Version != 1 || result.Records.Count > 50_000)
            throw new InvalidDataException(L.Get("S0067"));
        // The deserialized dictionary does not carry the comparer from the property initializer,
        // so it is rebuilt with ordinal ordering.
        result.Records = new(result.Records, StringComparer.Ordinal);
        return result;
    }

    /// <summary>
    /// Fills four absent fields with defaults, so an entry lacking them compares equal to one that
    /// holds the defaults explicitly; JSON that is not an object gives null.
    /// </summary>
    internal static System.Text.Json.Nodes.JsonObject? Entry(string value)
    {
        if (System.Text.Json.Nodes.JsonNode.Parse(value) is not System.Text.Json.Nodes.JsonObject entry)
            return null;
        if (!entry.ContainsKey("ModifiedAtUtcTicks"))
            entry["ModifiedAtUtcTicks"] = 0;
        if (!entry.ContainsKey("ConflictCopyOf"))
            entry["ConflictCopyOf"] = "";
        if (!entry.ContainsKey("GroupId"))
            entry["GroupId"] = "";
        if (!entry.ContainsKey("TimeMinutes"))
            entry["TimeMinutes"] = null;
        return entry;
    }

    public static CloudDocument Merge(CloudDocument baseline, CloudDocument local, CloudDocument remote)
    {
        var result = new CloudDocument();
        var conflictCopies = new List<(string Id, string Value)>();
        // Uses the first path segment as the category, so "folder/x" reports "folder" and "x/1"
        // reports "other"; throwing discards the whole merge.
        void Conflict(string id)
        {
            var category = id.Split('/')[0];
            throw new CloudSyncConflictException(category is "entry" or "completion" or "calendar-group" or "folder" or "rule" or "mail" ? category : "other");
        }

        // A key missing from a document reads as null, so a deletion counts as a change from the
        // base value to null.
        var ids = baseline.Records.Keys.Union(local.Records.Keys).Union(remote.Records.Keys);
        foreach (var id in ids)
        {
            baseline.Records.TryGetValue(id, out var baseValue);
            local.Records.TryGetValue(id, out var localValue);
            remote.Records.TryGetValue(id, out var remoteValue);

            // Both sides changed, and differently: base "A", local "B", remote "C" lands here,
            // while local "B", remote "B" falls through to the plain pick below.
            if (localValue != baseValue && remoteValue != baseValue && localValue != remoteValue)
            {
                // Only entries present on both sides are resolved; a deletion on one side against
                // an edit on the other still throws.
                if (id.StartsWith("entry/", StringComparison.Ordinal) &&
                    localValue is not null && remoteValue is not null)
                {
                    if (EquivalentEntry(localValue, remoteValue))
                    {
                        result.Records[id] = remoteValue;
                        continue;
                    }

                    // cosym: F2.2.0 — one offline edit on both devices cannot create two owners.
                    var localModified = EntryModifiedAt(localValue);
                    var remoteModified = EntryModifiedAt(remoteValue);
                    // Both ticks are known and differ, so the newer one wins: local 200 against
                    // remote 150 keeps the local value.
                    if (localModified > 0 && remoteModified > 0 && localModified != remoteModified)
                        result.Records[id] = localModified > remoteModified ? localValue : remoteValue;
                    else if (baseValue is not null &&
                        TryMergeCalendarFields(baseValue, localValue, remoteValue, out var fieldMerge))
                        result.Records[id] = fieldMerge;
                    else
                    {
                        // cosym: F2.2.0 — a contacted divergent Cloud owner must survive sync even
                        // when the old owner has no per-item modification time record.
                        result.Records[id] = remoteValue;
                        // Remote keeps the original id; the local value becomes a conflict copy
                        // under a new id after the loop.
                        conflictCopies.Add((id, localValue));
                    }
                }
                else Conflict(id);
                continue;
            }

            // Takes local when only local changed, otherwise remote, which equals base when
            // neither changed; null means the record was deleted and is left out.
            var value = localValue != baseValue ? localValue : remoteValue;
            if (value is not null) result.Records[id] = value;
        }

        foreach (var copy in conflictCopies)
        {
            var original = copy.Id["entry/".Length..];
            var conflict = System.Text.Json.Nodes.JsonNode.Parse(copy.Value) as System.Text.Json.Nodes.JsonObject
                ?? throw new InvalidDataException();
            conflict["ConflictCopyOf"] = original;
            var normalized = conflict.ToJsonString();
            // The id is the first 32 hex digits of SHA-256 over id, copy JSON and salt, so the
            // same conflict gives the same id on every device; an equivalent entry already in that
            // slot ends the search, a different one moves on to the next salt, and 101 misses
            // throw.
            for (var salt = 0; salt <= 100; ++salt)
            {
                var suffix = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(copy.Id + "\n" + normalized + "\n" + salt))).Substring(0, 32).ToLowerInvariant();
                var id = "entry/" + suffix;
                if (!result.Records.TryGetValue(id, out var existing)) { result.Records[id] = normalized; break; }
                if (EquivalentEntry(existing, normalized)) break;
                if (salt == 100) throw new InvalidDataException();
            }
        }

        // Rechecked here because conflict copies add records beyond the inputs.
        if (result.Records.Count > 50_000)
            throw new InvalidDataException(L.Get("S0067"));
        return result;
    }

    /// <summary>
    /// Returns 0, meaning unknown, for a missing, non-numeric, non-Int64 or non-positive value, or
    /// one past DateTime.MaxValue ticks.
    /// </summary>
    private static long EntryModifiedAt(string value)
    {
        using var document = JsonDocument.Parse(value);
        if (document.RootElement.TryGetProperty("ModifiedAtUtcTicks", out var at) &&
            at.ValueKind == JsonValueKind.Number && at.TryGetInt64(out var ticks) && ticks > 0 && ticks <= DateTime.MaxValue.Ticks)
            return ticks;
        return 0;
    }

    private static bool EquivalentEntry(string left, string right) =>
        Entry(left) is { } a && Entry(right) is { } b && System.Text.Json.Nodes.JsonNode.DeepEquals(a, b);

    // cosym: F4.2.1 - named Calendar fields merge independently; unknown/conflicting changes fail.
    private static bool TryMergeCalendarFields(string baseline, string local, string remote, out string merged)
    {
        merged = "";
        if (System.Text.Json.Nodes.JsonNode.Parse(baseline) is not System.Text.Json.Nodes.JsonObject b ||
            System.Text.Json.Nodes.JsonNode.Parse(local) is not System.Text.Json.Nodes.JsonObject l ||
            System.Text.Json.Nodes.JsonNode.Parse(remote) is not System.Text.Json.Nodes.JsonObject r)
            return false;
        var result = new System.Text.Json.Nodes.JsonObject();
        foreach (var key in b.Select(p => p.Key).Union(l.Select(p => p.Key)).Union(r.Select(p => p.Key)).Order(StringComparer.Ordinal))
        {
            b.TryGetPropertyValue(key, out var baseValue);
            l.TryGetPropertyValue(key, out var localValue);
            r.TryGetPropertyValue(key, out var remoteValue);
            // A key counts as changed if its presence differs from base or its value is not
            // deep-equal; the presence test tells an explicit JSON null apart from a missing key.
            var localChanged = l.ContainsKey(key) != b.ContainsKey(key) || !System.Text.Json.Nodes.JsonNode.DeepEquals(localValue, baseValue);
            var remoteChanged = r.ContainsKey(key) != b.ContainsKey(key) || !System.Text.Json.Nodes.JsonNode.DeepEquals(remoteValue, baseValue);
            // Fails only when both sides changed the key to different results; identical changes
            // on both sides merge.
            if (localChanged && remoteChanged &&
                (l.ContainsKey(key) != r.ContainsKey(key) || !System.Text.Json.Nodes.JsonNode.DeepEquals(localValue, remoteValue)))
                return false;
            // Takes local's node if local changed, otherwise remote's, which equals base; a key
            // removed on that side stays out, and the clone lets the node get a new parent.
            if ((localChanged ? l : r).TryGetPropertyValue(key, out var selected))
                result[key] = selected?.DeepClone();
        }
        merged = result.ToJsonString();
        return true;
    }

    // cosym: F2.1.1 — authenticated encryption and strict AAD-free v1 schema.
    public string Encrypt(byte[] key, string userId)
    {
        var plain = Encoding.UTF8.GetBytes(Serialize());
        // Layout is a 12-byte nonce, then a 16-byte tag, then ciphertext of the same length as the
        // plaintext.
        var blob = new byte[12 + 16 + plain.Length];
        RandomNumberGenerator.Fill(blob.AsSpan(0, 12));
        using var aes = new AesGcm(key, 16);
        // The user id goes in as associated data, so decrypting with a different user id fails the
        // tag check.
        aes.Encrypt(blob.AsSpan(0, 12), plain, blob.AsSpan(28), blob.AsSpan(12, 16),
            Encoding.UTF8.GetBytes("elratra-sync-v1:" + userId));
        CryptographicOperations.ZeroMemory(plain);
        return Convert.ToBase64String(blob);
    }

    public static CloudDocument Decrypt(string value, byte[] key, string userId)
    {
        var blob = Convert.FromBase64String(value);
        // Anything shorter than nonce plus tag is rejected; exactly 28 bytes decrypts to an empty
        // string, which Parse then fails on.
        if (blob.Length < 28)
            throw new InvalidDataException(L.Get("S0068"));
        var plain = new byte[blob.Length - 28];
        using var aes = new AesGcm(key, 16);
        try
        {
            // A wrong key, wrong user id or altered blob throws here, and finally zeroes the
            // plaintext buffer on both success and failure.
            aes.Decrypt(blob.AsSpan(0, 12), blob.AsSpan(28), blob.AsSpan(12, 16), plain,
                Encoding.UTF8.GetBytes("elratra-sync-v1:" + userId));
            return Parse(Encoding.UTF8.GetString(plain));
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }
}
