/*
 * Two SQLite-mapped types: a user-created local folder, and a rule that files mail into a folder
 * by FolderId when every condition it sets holds. Conditions are a list of sender addresses, a
 * sender domain, subject and body substrings, and an attachment mode. Validate normalizes and
 * bounds the fields before a rule is saved, and Matches tests one message against them. Properties
 * marked Ignore are not stored and serve display or runtime use.
 */
using VelriLia.Services;
using SQLite;
using System.Net.Mail;

namespace VelriLia.Models;

public sealed class LocalMailFolder
{
    [PrimaryKey, AutoIncrement] public int Id { get; set; }
    public string CloudId { get; set; } = string.Empty;
    [Indexed] public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Not stored; filled in for display.
    /// </summary>
    [Ignore] public string CountText { get; set; } = string.Empty;
    [Ignore] public string RowBackground { get; set; } = "Transparent";
}

public sealed class MailRoutingRule
{
    [PrimaryKey, AutoIncrement] public int Id { get; set; }
    public string CloudId { get; set; } = string.Empty;
    [Indexed] public int FolderId { get; set; }
    string _senderAddress = string.Empty;
    string[] _senderAddresses = [];
    [Indexed] public string SenderAddress
    {
        get => _senderAddress;
        set
        {
            _senderAddress = value ?? string.Empty;
            _senderAddresses = _senderAddress.Split([',', ';', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }
    }

    [Ignore] public IReadOnlyList<string> SenderAddresses => _senderAddresses;
    /// <summary>
    /// Null is coerced to an empty string, so the Length checks in IsSimple, Matches and Validate
    /// never meet null.
    /// </summary>
    string _domain = ""; public string SenderDomain { get => _domain; set => _domain = value ?? ""; }
    string _subject = ""; public string SubjectContains { get => _subject; set => _subject = value ?? ""; }
    string _body = ""; public string BodyContains { get => _body; set => _body = value ?? ""; }
    public int AttachmentMode { get; set; } // 0 any 1 yes 2 no
    [Ignore] public string ManualFolderCloudId { get; set; } = "";
    [Ignore] public string FolderName { get; set; } = string.Empty;
    /// <summary>
    /// The account a rule is limited to; local rules carry none and apply to every account.
    /// </summary>
    [Ignore] public string? AccountEmail { get; set; }
    /// <summary>
    /// True when no condition other than the sender address is set.
    /// </summary>
    [Ignore] public bool IsSimple => ManualFolderCloudId.Length == 0 && SenderDomain.Length == 0 && SubjectContains.Length == 0 && BodyContains.Length == 0 && AttachmentMode == 0;
    [Ignore] public string ConditionText => string.Join(" · ", new[] { SenderAddress.Length > 0 ? L.F("S0954", SenderAddress) : "", SenderDomain.Length > 0 ? L.F("S0409", SenderDomain) : "", SubjectContains.Length > 0 ? L.F("S1541", SubjectContains) : "", BodyContains.Length > 0 ? L.F("S1535", BodyContains) : "",
        AttachmentMode == 1 ? L.Get("S1353") : AttachmentMode == 2 ? L.Get("S0142") : "" }.Where(s => s.Length > 0));
    [Ignore] public string Description => ConditionText + " → " + FolderName;

    /// <summary>
    /// Rules tied to a manual folder never match automatically, and a rule with no conditions at
    /// all matches nothing rather than everything. The domain is compared exactly against the text
    /// after the last '@', so "mail.example.com" does not match "example.com". Attachment mode 0
    /// accepts messages with and without attachments.
    /// </summary>
    public bool Matches(string sender, string subject, string body, bool attachments)
    {
        if (ManualFolderCloudId.Length > 0) return false;
        if (SenderAddress.Length == 0 && IsSimple) return false;
        var at = sender.LastIndexOf('@');
        return (SenderAddress.Length == 0 || _senderAddresses.Contains(sender, StringComparer.OrdinalIgnoreCase))
            && (SenderDomain.Length == 0 || (at >= 0 && sender[(at + 1)..].Equals(SenderDomain, StringComparison.OrdinalIgnoreCase)))
            && (SubjectContains.Length == 0 || subject.Contains(SubjectContains, StringComparison.OrdinalIgnoreCase))
            && (BodyContains.Length == 0 || body.Contains(BodyContains, StringComparison.OrdinalIgnoreCase))
            && ((AttachmentMode == 1 && attachments) || (AttachmentMode == 2 && !attachments) || AttachmentMode == 0);
    }

    public void Validate()
    {
        // Assigning SenderAddress re-runs the split, so the list below holds trimmed, lowercased
        // entries.
        SenderAddress = (SenderAddress ?? "").Trim().ToLowerInvariant();
        SenderDomain = (SenderDomain ?? "").Trim().TrimStart('@').ToLowerInvariant();
        SubjectContains = (SubjectContains ?? "").Trim();
        BodyContains = (BodyContains ?? "").Trim();
        if (SenderAddress.Length > 25600 || _senderAddresses.Length > 100)
            throw new InvalidOperationException(L.Get("S0170"));
        foreach (var address in _senderAddresses)
        {
            if (address.Length > 254 || !MailAddress.TryCreate(address, out var parsed)
                || parsed.Address != address)
                throw new InvalidOperationException(L.F("S1283", address));
        }
        // Rewrites the stored text in a canonical ", "-separated form with duplicates removed.
        SenderAddress = string.Join(", ", _senderAddresses);
        if (SenderDomain.Length > 253 || (SenderDomain.Length > 0 && Uri.CheckHostName(SenderDomain) != UriHostNameType.Dns))
            throw new InvalidOperationException(L.Get("S1610"));
        if (SubjectContains.Length > 200 || BodyContains.Length > 500 || AttachmentMode is < 0 or > 2)
            throw new InvalidOperationException(L.Get("S1296"));
        // Same test Matches uses for a rule with no conditions, so such a rule cannot be saved.
        if (SenderAddress.Length == 0 && IsSimple) throw new InvalidOperationException(L.Get("S0398"));
    }
}
