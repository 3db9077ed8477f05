/*
 * Stores per-account sender rules in a local SQLite table and picks the newly arrived messages
 * each rule should move to spam or delete. Account and sender addresses are trimmed and lowercased
 * on write, so later lookups by the same text match. Each rule carries a UID validity and a start
 * UID, so it acts only on messages above the point where it took effect. A rule's creation ticks
 * serve as its version: the targets that PrepareAsync returns carry them, and IsCurrentAsync and
 * DeleteVersionAsync compare them so that a rule changed in the meantime is left alone. The table
 * is created lazily, under a semaphore, before any query.
 */
using System.Net.Mail;
using SQLite;
using VelriLia.Models;
namespace VelriLia.Services;

public sealed class MailAutomationRuleService
{
    private readonly SQLiteAsyncConnection _db;
    private bool _ready;
    private readonly SemaphoreSlim _gate=new(1,1);
    public MailAutomationRuleService(string? databasePath=null)=>_db=LocalDatabase.Open(databasePath??Path.Combine(ProfileStorage.DataDirectory,"velrilia.db3"),SQLiteOpenFlags.ReadWrite|SQLiteOpenFlags.Create|SQLiteOpenFlags.SharedCache);
    /// <summary>
    /// The unlocked check skips the semaphore once setup is done; the second check, inside the
    /// lock, stops a caller that was waiting from creating the table again.
    /// </summary>
    private async Task ReadyAsync(){if(_ready)return;await _gate.WaitAsync();try{if(_ready)return;await _db.CreateTableAsync<MailAutomationRule>();_ready=true;}finally{_gate.Release();}}
    /// <summary>
    /// Upsert keyed on account plus sender. Re-adding a rule refreshes its action, version ticks
    /// and UID start, so targets prepared from the older version fail IsCurrentAsync.
    /// </summary>
    public async Task AddAsync(string provider,string account,string sender,string action,uint uidValidity,uint startUid){account=account.Trim().ToLowerInvariant();sender=sender.Trim().ToLowerInvariant();if(action is not ("spam" or "delete")||!IsAddress(account)||!IsAddress(sender))throw new ArgumentException(L.Get("MailFilterInvalid"));await ReadyAsync();await _db.RunInTransactionAsync(db=>{var e=db.Table<MailAutomationRule>().FirstOrDefault(x=>x.AccountEmail==account&&x.SenderAddress==sender)??new(){AccountEmail=account,SenderAddress=sender};e.ProviderKey=provider;e.Action=action;e.CreatedAtUtcTicks=DateTime.UtcNow.Ticks;e.UidValidity=uidValidity;e.StartUid=startUid;if(e.Id==0)db.Insert(e);else db.Update(e);});}
    public static bool IsAddress(string value)=>MailAddress.TryCreate(value,out var a)&&a.Address.Equals(value,StringComparison.OrdinalIgnoreCase);
    public async Task<IReadOnlyList<MailAutomationRule>> ListAsync(){await ReadyAsync();return await _db.Table<MailAutomationRule>().OrderBy(x=>x.Action).ThenBy(x=>x.SenderAddress).ToListAsync();}
    /// <summary>
    /// A uidValidity of 0 yields no targets. Rules stored under another validity are rebased so
    /// that only UIDs above lastSeenUid qualify; for example, a change from validity 7 to 9 with
    /// lastSeenUid 120 makes UID 121 the first match. Candidates are sorted by UID, de-duplicated,
    /// and capped at 50.
    /// </summary>
    public async Task<IReadOnlyList<MailAutomationTarget>> PrepareAsync(string account,uint uidValidity,uint lastSeenUid,IEnumerable<MailAutomationCandidate> candidates){await ReadyAsync();account=account.Trim().ToLowerInvariant();if(uidValidity==0)return Array.Empty<MailAutomationTarget>();var rules=new List<MailAutomationRule>();await _db.RunInTransactionAsync(db=>{foreach(var r in db.Table<MailAutomationRule>().Where(x=>x.AccountEmail==account).ToList()){if(r.UidValidity!=uidValidity){r.UidValidity=uidValidity;r.StartUid=lastSeenUid;db.Update(r);}rules.Add(r);}});var bySender=rules.ToDictionary(r=>r.SenderAddress,StringComparer.OrdinalIgnoreCase);return candidates.OrderBy(c=>c.Uid).DistinctBy(c=>c.Uid).Where(c=>bySender.TryGetValue(c.Sender.Trim(),out var r)&&c.Uid>r.StartUid&&r.Action is "spam" or "delete").Take(50).Select(c=>{var r=bySender[c.Sender.Trim()];return new MailAutomationTarget(r.Id,r.CreatedAtUtcTicks,c.Uid,r.Action);}).ToArray();}
    /// <summary>
    /// Re-reads the rule just before it is applied and rejects the target if the rule is gone,
    /// re-added, rebased past this UID, or has a different action. The account is trimmed and then
    /// compared ignoring case against the lowercase stored value.
    /// </summary>
    public async Task<bool>IsCurrentAsync(MailAutomationTarget target,string account,uint uidValidity){await ReadyAsync();var r=await _db.FindAsync<MailAutomationRule>(target.RuleId);return r is not null&&r.AccountEmail.Equals(account.Trim(),StringComparison.OrdinalIgnoreCase)&&r.UidValidity==uidValidity&&r.StartUid<target.Uid&&r.CreatedAtUtcTicks==target.RuleVersion&&r.Action==target.Action;}
    public async Task DeleteAsync(int id){await ReadyAsync();await _db.DeleteAsync<MailAutomationRule>(id);}
    /// <summary>
    /// Removes the rule only if it still has the version the caller saw.
    /// </summary>
    public async Task DeleteVersionAsync(int id,long version){await ReadyAsync();await _db.ExecuteAsync("DELETE FROM MailAutomationRule WHERE Id = ? AND CreatedAtUtcTicks = ?",id,version);}
    public async Task DeleteAccountAsync(string account){await ReadyAsync();await _db.ExecuteAsync("DELETE FROM MailAutomationRule WHERE AccountEmail = ?",account.Trim().ToLowerInvariant());}
    public async Task RemoveSenderAsync(string account,string sender){await ReadyAsync();await _db.ExecuteAsync("DELETE FROM MailAutomationRule WHERE AccountEmail = ? AND SenderAddress = ?",account.Trim().ToLowerInvariant(),sender.Trim().ToLowerInvariant());}
}
