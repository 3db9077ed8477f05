/*
 * Converts the local calendar, mail folder, routing rule, completion and mail account tables into
 * a flat keyed CloudDocument, and rebuilds those tables from such a document. Each record key is a
 * type prefix plus a stable CloudId, so rows are matched across devices by CloudId rather than by
 * the local autoincrement Id. A per-owner checkpoint row holds an encrypted baseline document and
 * an optional pending exchange. Import validates the whole document first, then deletes local rows
 * missing from it and upserts the rest. Within that same transaction it resolves folder and entry
 * references to the local Ids just assigned.
 */
using MailKit;
using VelriLia.Models;
using SQLite;
using System.Net.Mail;
using System.Text.Json;

namespace VelriLia.Services;

public sealed class CloudLocalStore
{
    private readonly SQLiteAsyncConnection _db = LocalDatabase.Open(Path.Combine(ProfileStorage.DataDirectory, "velrilia.db3"));
    private readonly MailCredentialService _mail = new();

    /// <summary>
    /// Creates any missing tables and gives every row a CloudId. The export, import and checkpoint
    /// read methods call this first.
    /// </summary>
    private async Task InitializeAsync()
    {
        await _db.CreateTableAsync<CalendarEntry>();
        await _db.CreateTableAsync<CalendarGroup>();
        await _db.CreateTableAsync<CalendarEntryCompletion>();
        await _db.CreateTableAsync<LocalMailFolder>();
        await _db.CreateTableAsync<MailRoutingRule>();
        await _db.CreateTableAsync<CloudCheckpoint>();
        // randomblob(16) yields 16 random bytes, which become 32 lowercase hex characters. Without
        // a CloudId, several rows would share the same "entry/" key on export and overwrite each
        // other.
        await _db.ExecuteAsync("UPDATE CalendarEntry SET CloudId=lower(hex(randomblob(16))) WHERE CloudId IS NULL OR CloudId=''");
        await _db.ExecuteAsync("UPDATE LocalMailFolder SET CloudId=lower(hex(randomblob(16))) WHERE CloudId IS NULL OR CloudId=''");
        await _db.ExecuteAsync("UPDATE MailRoutingRule SET CloudId=lower(hex(randomblob(16))) WHERE CloudId IS NULL OR CloudId=''");
    }

    public async Task<CloudDocument> ExportAsync()
    {
        await InitializeAsync();
        var doc = new CloudDocument();
        var entries = await _db.Table<CalendarEntry>().ToListAsync();
        var folders = await _db.Table<LocalMailFolder>().ToListAsync();
        // Maps each local Id to its CloudId, so rules and completions can name their parent by
        // CloudId instead of by an Id that only means something on this device.
        var entryIds = entries.ToDictionary(e => e.Id, e => e.CloudId);
        var folderIds = folders.ToDictionary(e => e.Id, e => e.CloudId);
        foreach (var item in entries) doc.Records["entry/" + item.CloudId] = JsonSerializer.Serialize(new EntryData(item.Kind, item.StartDateTicks, item.Title, item.Text, item.Recurrence, item.IntervalDays, item.RepeatCount, item.ColorHex, item.CreatedAtUtcTicks, item.GroupId, item.TimeMinutes, item.ModifiedAtUtcTicks, item.ConflictCopyOf));
        // Groups are keyed by their own Id, which import writes back unchanged.
        foreach (var group in await _db.Table<CalendarGroup>().ToListAsync()) doc.Records["calendar-group/" + group.Id] = JsonSerializer.Serialize(group.Name);
        foreach (var folder in folders) doc.Records["folder/" + folder.CloudId] = JsonSerializer.Serialize(folder.Name);
        // A rule whose folder is not found in folderIds is left out of the document.
        foreach (var rule in await _db.Table<MailRoutingRule>().ToListAsync())
            if (folderIds.TryGetValue(rule.FolderId, out var folder)) doc.Records["rule/" + rule.CloudId] = JsonSerializer.Serialize(new RuleData(folder, rule.SenderAddress, rule.SenderDomain, rule.SubjectContains, rule.BodyContains, rule.AttachmentMode));
        // The key holds the entry CloudId and the occurrence ticks, for example
        // "completion/ab12…/638000000000000000". Two completions of the same occurrence therefore
        // collapse into one record.
        foreach (var completion in await _db.Table<CalendarEntryCompletion>().ToListAsync())
            if (entryIds.TryGetValue(completion.EntryId, out var entry)) doc.Records[$"completion/{entry}/{completion.OccurrenceDateTicks}"] = JsonSerializer.Serialize(new CompletionData(entry, completion.OccurrenceDateTicks));
        // The address is lowercased in the key, so case variants of one address land on the same
        // record and the last one written wins.
        foreach (var account in await _mail.ExportCloudAsync()) doc.Records["mail/" + account.ProviderKey + "/" + account.Email.ToLowerInvariant()] = JsonSerializer.Serialize(account);
        CloudConnectionRecords.Export(doc, await DocumentCloudAccounts.ListAsync());
        return doc;
    }

    public async Task RemoveCheckpointAsync(string owner)
    {
        await InitializeAsync();
        await _db.DeleteAsync<CloudCheckpoint>(owner);
    }

    public async Task<CloudDocument> BaselineAsync(string owner, byte[] key)
    {
        await InitializeAsync();
        var checkpoint = await _db.FindAsync<CloudCheckpoint>(owner);
        // A missing checkpoint, or one created by SetPendingAsync without a baseline, yields an
        // empty document.
        return checkpoint == null || checkpoint.Encrypted.Length == 0 ? new() : CloudDocument.Decrypt(checkpoint.Encrypted, key, owner);
    }

    /// <summary>
    /// The row is replaced whole, so any Pending value stored for this owner is cleared.
    /// </summary>
    public Task SaveBaselineAsync(string owner, byte[] key, CloudDocument document) =>
        _db.InsertOrReplaceAsync(new CloudCheckpoint { Owner = owner, Encrypted = document.Encrypt(key, owner) });

    public async Task<PendingExchange?> GetPendingAsync(string owner)
    {
        await InitializeAsync();
        var checkpoint = await _db.FindAsync<CloudCheckpoint>(owner);
        return checkpoint?.Pending == null ? null : JsonSerializer.Deserialize<PendingExchange>(checkpoint.Pending);
    }

    public async Task SetPendingAsync(string owner, PendingExchange? pending)
    {
        // Reuses the existing row so that the Encrypted baseline survives while only Pending
        // changes.
        var checkpoint = await _db.FindAsync<CloudCheckpoint>(owner) ?? new CloudCheckpoint { Owner = owner };
        checkpoint.Pending = pending == null ? null : JsonSerializer.Serialize(pending);
        await _db.InsertOrReplaceAsync(checkpoint);
    }

    public async Task ImportAsync(CloudDocument doc)
    {
        // Validation runs before any table is touched, so a malformed document throws and leaves
        // local data as it was.
        Validate(doc);
        await InitializeAsync();
        var groups = Read<string>(doc, "calendar-group/");
        var entries = Read<EntryData>(doc, "entry/");
        var folders = Read<string>(doc, "folder/");
        var rules = Read<RuleData>(doc, "rule/");
        var completions = Read<CompletionData>(doc, "completion/");
        var accounts = Read<MailCredentialService.StoredAccount>(doc, "mail/").Values.ToList();
        // The local tables change all-or-nothing. The mail accounts and document cloud accounts
        // below are imported only after this transaction commits.
        await _db.RunInTransactionAsync(c =>
        {
            // Groups are replaced wholesale because their Ids come straight from the document.
            c.DeleteAll<CalendarGroup>();
            foreach (var (id, name) in groups) c.Insert(new CalendarGroup { Id = id, Name = name });
            var oldEntries = c.Table<CalendarEntry>().ToList().ToDictionary(e => e.CloudId);
            var oldFolders = c.Table<LocalMailFolder>().ToList().ToDictionary(e => e.CloudId);
            var oldRules = c.Table<MailRoutingRule>().ToList().ToDictionary(e => e.CloudId);
            // Rows whose CloudId is absent from the document are deleted before the remaining rows
            // are upserted.
            foreach (var item in oldEntries.Values.Where(e => !entries.ContainsKey(e.CloudId))) c.Delete(item);
            foreach (var item in oldFolders.Values.Where(e => !folders.ContainsKey(e.CloudId))) c.Delete(item);
            foreach (var item in oldRules.Values.Where(e => !rules.ContainsKey(e.CloudId))) c.Delete(item);
            // Collects the local Id of each entry by CloudId so that completions can point at rows
            // inserted in this transaction.
            var entryIds = new Dictionary<string, int>();
            foreach (var (key, value) in entries)
            {
                var row = oldEntries.GetValueOrDefault(key) ?? new CalendarEntry { CloudId = key };
                row.Kind = value.Kind; row.StartDateTicks = value.Date; row.Title = value.Title; row.Text = value.Text;
                row.TimeMinutes = value.TimeMinutes; row.ModifiedAtUtcTicks = value.ModifiedAtUtcTicks; row.ConflictCopyOf = value.ConflictCopyOf;
                // A group reference that is not among the imported groups is cleared to an empty
                // string, which avoids pointing at a deleted group.
                row.GroupId = !string.IsNullOrEmpty(value.GroupId) && groups.ContainsKey(value.GroupId) ? value.GroupId : "";
                row.Recurrence = value.Recurrence; row.IntervalDays = value.IntervalDays; row.RepeatCount = value.RepeatCount; row.ColorHex = value.Color; row.CreatedAtUtcTicks = value.Created;
                // Id 0 marks a row that is not yet in the table. The code reads row.Id right after
                // Insert, so it relies on Insert filling in the assigned Id.
                if (row.Id == 0) c.Insert(row); else c.Update(row); entryIds[key] = row.Id;
            }
            var folderIds = new Dictionary<string, int>();
            foreach (var (key, name) in folders)
            {
                var row = oldFolders.GetValueOrDefault(key) ?? new LocalMailFolder { CloudId = key };
                row.Name = name; if (row.Id == 0) c.Insert(row); else c.Update(row); folderIds[key] = row.Id;
            }
            foreach (var (key, value) in rules)
            {
                var row = oldRules.GetValueOrDefault(key) ?? new MailRoutingRule { CloudId = key };
                // The lookup cannot miss because Validate already rejected rules whose folder is
                // absent from the document.
                row.FolderId = folderIds[value.Folder]; row.SenderAddress = value.Sender; row.SenderDomain = value.Domain;
                row.SubjectContains = value.Subject; row.BodyContains = value.Body; row.AttachmentMode = value.Attachments; row.Validate();
                if (row.Id == 0) c.Insert(row); else c.Update(row);
            }
            // Completions are rebuilt from scratch. Their key uses the new local entry Id, so
            // entry 7 with ticks 638000000000000000 gets the key "7:638000000000000000".
            c.DeleteAll<CalendarEntryCompletion>();
            foreach (var value in completions.Values)
            {
                var entry = entryIds[value.Entry];
                c.Insert(new CalendarEntryCompletion { CompletionKey = $"{entry}:{value.Date}", EntryId = entry, OccurrenceDateTicks = value.Date });
            }
        });
        await _mail.ImportCloudAsync(accounts);
        await DocumentCloudAccounts.ImportCloudAsync(CloudConnectionRecords.Read(doc));
    }

    /// <summary>
    /// Checks every record kind and throws InvalidDataException for bad values or
    /// InvalidOperationException for dangling references. Read itself throws when a record's JSON
    /// deserializes to null.
    /// </summary>
    public static void Validate(CloudDocument doc)
    {
        // The result is discarded; the call is made only for the exceptions it may throw.
        CloudConnectionRecords.Read(doc);
        if (Read<string>(doc, "calendar-group/").Values.Any(n => string.IsNullOrWhiteSpace(n) || n.Length > 80)) throw new InvalidDataException(L.Get("S0063"));
        var entries = Read<EntryData>(doc, "entry/");
        var folders = Read<string>(doc, "folder/");
        var rules = Read<RuleData>(doc, "rule/");
        foreach (var rule in rules.Values)
            new MailRoutingRule { SenderAddress = rule.Sender, SenderDomain = rule.Domain, SubjectContains = rule.Subject, BodyContains = rule.Body, AttachmentMode = rule.Attachments }.Validate();
        var completions = Read<CompletionData>(doc, "completion/");
        foreach (var account in Read<MailCredentialService.StoredAccount>(doc, "mail/").Values)
        {
            // The returned provider is unused; only the call's side effects matter here.
            MailProviders.Get(account.ProviderKey);
            if (!MailAddress.TryCreate(account.Email, out _) || account.Password.Length > 65536) throw new InvalidDataException(L.Get("S0066"));
        }
        // A null TimeMinutes passes because the range pattern does not match null. Values from 0
        // to 1439 minutes are accepted, so 1440 is rejected.
        foreach (var e in entries.Values)
            if (e.Date < DateTime.MinValue.Ticks || e.Date > DateTime.MaxValue.Ticks || e.Title.Length > 10000 || e.Text.Length > 1000000 || e.TimeMinutes is < 0 or >= 1440 || e.ModifiedAtUtcTicks < 0 || e.ModifiedAtUtcTicks > DateTime.MaxValue.Ticks) throw new InvalidDataException(L.Get("S0065"));
        if (rules.Values.Any(r => !folders.ContainsKey(r.Folder)) || completions.Values.Any(v => !entries.ContainsKey(v.Entry))) throw new InvalidOperationException(L.Get("S0074"));
    }

    /// <summary>
    /// Strips the prefix from each key, so "entry/ab12" with prefix "entry/" becomes "ab12". The
    /// ordinal comparison keeps the prefix match independent of culture.
    /// </summary>
    private static Dictionary<string, T> Read<T>(CloudDocument doc, string prefix) =>
        doc.Records.Where(p => p.Key.StartsWith(prefix, StringComparison.Ordinal))
            .ToDictionary(p => p.Key[prefix.Length..], p => JsonSerializer.Deserialize<T>(p.Value) ?? throw new InvalidDataException(L.Get("S0064")));

    /// <summary>
    /// The defaulted parameters let System.Text.Json fill properties that are absent from a
    /// record's JSON.
    /// </summary>
    public sealed record EntryData(CalendarEntryKind Kind, long Date, string Title, string Text, CalendarRecurrence Recurrence, int IntervalDays, int RepeatCount, string Color, long Created, string GroupId = "", int? TimeMinutes = null, long ModifiedAtUtcTicks = 0, string ConflictCopyOf = "");
    public sealed record RuleData(string Folder, string Sender, string Domain = "", string Subject = "", string Body = "", int Attachments = 0);
    public sealed record CompletionData(string Entry, long Date);
    public sealed record PendingExchange(string RequestId, long Revision, string Local, string Target);
    /// <summary>
    /// One row per owner, keyed by the owner string.
    /// </summary>
    private sealed class CloudCheckpoint { [PrimaryKey] public string Owner { get; set; } = ""; public string Encrypted { get; set; } = ""; public string? Pending { get; set; } }
}
