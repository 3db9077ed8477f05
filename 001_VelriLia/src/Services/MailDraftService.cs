/*
 * Keeps mail drafts in the shared local SQLite file, with each draft's attachment list serialized
 * as JSON on its own row, and lists them newest-saved first.
 */
using SQLite;
using VelriLia.Models;
using System.Text.Json;

namespace VelriLia.Services;

public sealed class MailDraftService
{
    private readonly SQLiteAsyncConnection _database =
        LocalDatabase.Open(Path.Combine(ProfileStorage.DataDirectory,"velrilia.db3"),SQLiteOpenFlags.Create|SQLiteOpenFlags.ReadWrite|SQLiteOpenFlags.SharedCache);
    private bool _initialized;

    public async Task SaveAsync(MailDraft draft,IReadOnlyList<OutgoingAttachment> attachments)
    {
        await InitializeAsync();
        // The JSON is read back by GetAttachments. The save time set next drives the ordering in
        // GetAllAsync.
        draft.AttachmentsJson = JsonSerializer.Serialize(attachments);
        draft.UpdatedAtUtcTicks = DateTime.UtcNow.Ticks;
        // Replaces by primary key, so saving the same draft again overwrites its row.
        await _database.InsertOrReplaceAsync(draft);
    }

    public async Task<IReadOnlyList<MailDraft>> GetAllAsync()
    {
        await InitializeAsync();
        return await _database.Table<MailDraft>().OrderByDescending(draft=>draft.UpdatedAtUtcTicks).ToListAsync();
    }

    public IReadOnlyList<OutgoingAttachment> GetAttachments(MailDraft draft)
    {
        // Null or unreadable JSON yields an empty list instead of throwing.
        try { return JsonSerializer.Deserialize<List<OutgoingAttachment>>(draft.AttachmentsJson) ?? []; }
        catch { return []; }
    }

    public async Task DeleteAsync(string id)
    {
        await InitializeAsync();
        await _database.DeleteAsync<MailDraft>(id);
    }

    /// <summary>
    /// Creates the table on the first call of any database method; GetAttachments never touches the
    /// database.
    /// </summary>
    private async Task InitializeAsync()
    {
        if (_initialized) return;
        await _database.CreateTableAsync<MailDraft>();
        _initialized=true;
    }
}
