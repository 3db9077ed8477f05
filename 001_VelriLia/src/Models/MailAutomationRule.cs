/*
 * SQLite-mapped rule that sends mail from one sender address of one account either to spam or to
 * deletion, plus two records that carry a matched message (rule, version, UID, action) and a
 * message to be checked (UID, sender).
 */
using SQLite;
using VelriLia.Services;

namespace VelriLia.Models;

public sealed class MailAutomationRule
{
    [PrimaryKey, AutoIncrement] public int Id { get; set; }
    [Indexed] public string AccountEmail { get; set; } = "";
    public string ProviderKey { get; set; } = "";
    [Indexed] public string SenderAddress { get; set; } = "";
    [Indexed] public string Action { get; set; } = "";
    public long CreatedAtUtcTicks { get; set; }
    public uint UidValidity { get; set; }
    public uint StartUid { get; set; }
    /// <summary>
    /// Any Action other than "spam" shows the delete text, so an empty or unknown value reads as
    /// deletion.
    /// </summary>
    [Ignore] public string ActionText => Action == "spam" ? L.Get("MailFilterSpam") : L.Get("MailFilterDelete");
    [Ignore] public string Description => SenderAddress + " → " + ActionText;
}

public sealed record MailAutomationTarget(int RuleId, long RuleVersion, uint Uid, string Action);
public sealed record MailAutomationCandidate(uint Uid, string Sender);
