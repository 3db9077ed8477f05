using System.Text.Json;
using SQLite;
using VelriLia.Models;

namespace VelriLia.Services;

/// <summary>
/// Local mail folders and the routing rules that fill them from the inbox. Both tables travel
/// with the cloud sync (CloudLocalStore), so every write holds the cloud data lease.
/// </summary>
public sealed class MailRuleService
{
    private readonly SQLiteAsyncConnection _database =
        LocalDatabase.Open(Path.Combine(ProfileStorage.DataDirectory, "velrilia.db3"), SQLiteOpenFlags.Create | SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.SharedCache);
    private readonly MailCacheService _cache = new();
    private readonly SemaphoreSlim _initializationLock = new(1, 1);
    private bool _initialized;

    public async Task<IReadOnlyList<LocalMailFolder>> GetFoldersAsync()
    {
        await InitializeAsync();
        return (await _database.Table<LocalMailFolder>().ToListAsync())
            .OrderBy(folder => folder.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    public async Task<LocalMailFolder> CreateFolderAsync(string name)
    {
        using var lease = await CloudDataGate.EnterAsync();
        await InitializeAsync();
        return await CreateFolderCoreAsync(name);
    }

    /// <summary>
    /// The folder's rules go with it; messages assigned to it by hand simply fall out of every view.
    /// </summary>
    public async Task DeleteFolderAsync(int folderId)
    {
        using var lease = await CloudDataGate.EnterAsync();
        await InitializeAsync();
        await _database.RunInTransactionAsync(c =>
        {
            c.Execute("DELETE FROM MailRoutingRule WHERE FolderId = ?", folderId);
            c.Delete<LocalMailFolder>(folderId);
        });
    }

    public async Task<IReadOnlyList<MailRoutingRule>> GetRulesAsync()
    {
        await InitializeAsync();
        return Named(await _database.Table<MailRoutingRule>().ToListAsync(), await GetFoldersAsync());
    }

    /// <summary>
    /// With patternOnly, only the plain sender-address rules of the folder are returned.
    /// </summary>
    public async Task<IReadOnlyList<MailRoutingRule>> GetRulesForFolderAsync(int folderId, bool patternOnly = true)
    {
        await InitializeAsync();
        var rules = await _database.Table<MailRoutingRule>().Where(rule => rule.FolderId == folderId).ToListAsync();
        return Named(rules.Where(rule => !patternOnly || rule.IsSimple).ToList(), await GetFoldersAsync());
    }

    /// <summary>
    /// Everything a local folder shows: its rules plus one rule for the messages assigned to it
    /// by hand. An unknown folder gives an empty list, which matches nothing.
    /// </summary>
    public async Task<IReadOnlyList<MailRoutingRule>> GetFolderViewRulesAsync(int folderId)
    {
        var folder = (await GetFoldersAsync()).FirstOrDefault(item => item.Id == folderId);
        if (folder is null) return [];
        var rules = (await GetRulesForFolderAsync(folderId, patternOnly: false)).ToList();
        rules.Add(new MailRoutingRule { FolderId = folder.Id, FolderName = folder.Name, ManualFolderCloudId = folder.CloudId });
        return rules;
    }

    /// <summary>
    /// Saves a new rule (ruleId null) or replaces the conditions of an existing one. The folder is
    /// given by id, or else by name, creating it when no folder has that name.
    /// </summary>
    public async Task<MailRoutingRule> SaveConditionsAsync(int? ruleId, string folderName, MailRoutingRule conditions, int? folderId = null)
    {
        conditions.Validate();
        using var lease = await CloudDataGate.EnterAsync();
        await InitializeAsync();
        var folders = await _database.Table<LocalMailFolder>().ToListAsync();
        var folder = folderId is { } id
            ? folders.FirstOrDefault(item => item.Id == id) ?? throw new InvalidOperationException(L.Get("S1059"))
            : folders.FirstOrDefault(item => item.Name.Equals(folderName.Trim(), StringComparison.CurrentCultureIgnoreCase))
              ?? await CreateFolderCoreAsync(folderName);
        var rule = ruleId is { } existing
            ? await _database.FindAsync<MailRoutingRule>(existing) ?? throw new InvalidOperationException(L.Get("S1059"))
            : new MailRoutingRule { CloudId = Guid.NewGuid().ToString("N") };
        rule.FolderId = folder.Id;
        rule.SenderAddress = conditions.SenderAddress;
        rule.SenderDomain = conditions.SenderDomain;
        rule.SubjectContains = conditions.SubjectContains;
        rule.BodyContains = conditions.BodyContains;
        rule.AttachmentMode = conditions.AttachmentMode;
        if (rule.Id == 0) await _database.InsertAsync(rule);
        else await _database.UpdateAsync(rule);
        rule.FolderName = folder.Name;
        return rule;
    }

    public async Task DeleteRuleAsync(int ruleId)
    {
        using var lease = await CloudDataGate.EnterAsync();
        await InitializeAsync();
        await _database.DeleteAsync<MailRoutingRule>(ruleId);
    }

    /// <summary>
    /// Runs the request through the cache's assistant search, which applies the same conditions.
    /// </summary>
    public Task<IReadOnlyList<MailMessageSummary>> SearchMessagesAsync(MailSearchRequest request, CancellationToken token)
    {
        var parameters = new Dictionary<string, object>
        {
            ["limit"] = Math.Clamp(request.Limit, 1, Math.Max(1, request.MaximumResults)),
            ["allWords"] = request.AllWords,
            ["excludeWords"] = request.ExcludeWords
        };
        void Add(string key, string? value) { if (!string.IsNullOrWhiteSpace(value)) parameters[key] = value.Trim(); }
        Add("sender", request.Sender);
        Add("query", request.Query);
        Add("subject", request.Subject);
        Add("body", request.Body);
        Add("folder", request.FolderId);
        Add("dateFrom", request.DateFrom?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        Add("dateTo", request.DateTo?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        if (request.UnreadOnly) parameters["readStatus"] = "unread";
        var plan = new AssistantPlan { Command = "search_mail", Parameters = JsonSerializer.SerializeToElement(parameters) };
        return _cache.SearchAssistantAsync(plan, request.Accounts, request.SenderAddresses, token, request.Rules);
    }

    private async Task<LocalMailFolder> CreateFolderCoreAsync(string name)
    {
        name = name.Trim();
        if (name.Length is 0 or > 100) throw new InvalidOperationException(L.Get("MailRuleFolderNameInvalid"));
        if ((await _database.Table<LocalMailFolder>().ToListAsync())
            .Any(folder => folder.Name.Equals(name, StringComparison.CurrentCultureIgnoreCase)))
            throw new InvalidOperationException(L.Get("MailRuleFolderExists"));
        var created = new LocalMailFolder { Name = name, CloudId = Guid.NewGuid().ToString("N") };
        await _database.InsertAsync(created);
        return created;
    }

    private static IReadOnlyList<MailRoutingRule> Named(List<MailRoutingRule> rules, IReadOnlyList<LocalMailFolder> folders)
    {
        var names = folders.ToDictionary(folder => folder.Id, folder => folder.Name);
        foreach (var rule in rules) rule.FolderName = names.GetValueOrDefault(rule.FolderId, "");
        return rules.OrderBy(rule => rule.FolderName, StringComparer.CurrentCultureIgnoreCase).ThenBy(rule => rule.Id).ToList();
    }

    private async Task InitializeAsync()
    {
        if (_initialized) return;
        await _initializationLock.WaitAsync();
        try
        {
            if (_initialized) return;
            await _database.CreateTableAsync<LocalMailFolder>();
            await _database.CreateTableAsync<MailRoutingRule>();
            _initialized = true;
        }
        finally { _initializationLock.Release(); }
    }
}
