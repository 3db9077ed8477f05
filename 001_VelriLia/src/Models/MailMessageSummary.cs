/*
 * Bindable view model for one message row. Identity fields are fixed at init, while mutable state
 * raises PropertyChanged for itself and for each derived property that reads it, so bound text,
 * dates and the antivirus and authentication indicators refresh together. Derived values are
 * recomputed on every read rather than cached. Most setters skip notification when the value is
 * unchanged.
 */
using System.Text.RegularExpressions;
using System.ComponentModel;
using VelriLia.Services;

namespace VelriLia.Models;

public sealed class MailMessageSummary : INotifyPropertyChanged
{
    private string _preview = string.Empty;
    private string _body = string.Empty;
    private IReadOnlyList<MailAttachmentInfo> _attachments = [];
    /// <summary>
    /// Defaults to true, so a summary counts as having its body loaded unless this is set
    /// otherwise.
    /// </summary>
    private bool _bodyIsLoaded = true;
    private bool _isUnread;
    private bool _isFlagged;
    private bool _isSelected;
    private bool _isBulkSelected;
    private bool _bulkMode;
    private bool _bodyIsHtml;
    private bool _hasAttachments;
    private bool _animateOnInsert;
    private DateTimeOffset _receivedAt;
    private MailAntivirusStatus _antivirusStatus;
    private bool _showAntivirusIndicator;
    private string _authenticatedDomain = string.Empty;

    public bool IsFlagged
    {
        get => _isFlagged;
        set
        {
            if (_isFlagged == value) return;
            _isFlagged = value;
            OnPropertyChanged();
        }
    }
    public bool IsBulkSelected
    {
        get => _isBulkSelected;
        set
        {
            if (_isBulkSelected == value) return;
            _isBulkSelected = value;
            OnPropertyChanged();
        }
    }
    public bool BulkMode
    {
        get => _bulkMode;
        set
        {
            if (_bulkMode == value) return;
            _bulkMode = value;
            OnPropertyChanged();
        }
    }

    public required Guid Id { get; init; }
    public string AccountEmail { get; init; } = string.Empty;
    public string FolderId { get; init; } = MailFolderIds.Inbox;
    public bool IsDemo { get; init; }
    public required string SenderName { get; init; }
    public required string SenderAddress { get; init; }
    public required string Subject { get; init; }

    /// <summary>
    /// The three preview properties derive from this value and store nothing, so each must be
    /// notified here or bound views would show stale text.
    /// </summary>
    public required string Preview
    {
        get => _preview;
        set
        {
            if (_preview == value) return;
            _preview = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(PreviewLine1));
            OnPropertyChanged(nameof(PreviewLine2));
            OnPropertyChanged(nameof(DisplayPreview));
        }
    }

    public required string Body
    {
        get => _body;
        set
        {
            if (_body == value) return;
            _body = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Both formatted date strings derive from this value, so they are notified together with it.
    /// </summary>
    public required DateTimeOffset ReceivedAt
    {
        get => _receivedAt;
        set
        {
            if (_receivedAt == value) return;
            _receivedAt = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ReceivedAtText));
            OnPropertyChanged(nameof(ReceivedAtLongText));
        }
    }

    public required string AvatarColor { get; init; }
    public required string ProviderName { get; init; }
    public required string ProviderColor { get; init; }
    public uint RemoteUid { get; init; }
    public uint SearchUidValidity { get; set; }
    /// <summary>Messages from the same sender in the grouped list, set by MailSenderGroup.</summary>
    public int ConversationCount { get; set; } = 1;
    public bool BodyIsHtml { get => _bodyIsHtml; set { if (_bodyIsHtml == value) return; _bodyIsHtml = value; OnPropertyChanged(); } }

    public bool HasAttachments { get => _hasAttachments; set { if (_hasAttachments == value) return; _hasAttachments = value; OnPropertyChanged(); } }

    /// <summary>
    /// Null becomes an empty list. A non-empty list forces HasAttachments to true, but an empty one
    /// leaves the earlier flag as it was. Both properties are notified on every assignment, even
    /// when nothing changed.
    /// </summary>
    public IReadOnlyList<MailAttachmentInfo> Attachments { get => _attachments; set { _attachments = value ?? []; if (_attachments.Count > 0) _hasAttachments = true; OnPropertyChanged(); OnPropertyChanged(nameof(HasAttachments)); } }

    public bool BodyIsLoaded { get => _bodyIsLoaded; set { if (_bodyIsLoaded == value) return; _bodyIsLoaded = value; OnPropertyChanged(); } }

    public bool AnimateOnInsert
    {
        get => _animateOnInsert;
        set
        {
            if (_animateOnInsert == value) return;
            _animateOnInsert = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Each dependent antivirus property is notified here because none of them stores its own
    /// value.
    /// </summary>
    public MailAntivirusStatus AntivirusStatus
    {
        get => _antivirusStatus;
        set
        {
            if (_antivirusStatus == value) return;
            _antivirusStatus = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsAntivirusChecked));
            OnPropertyChanged(nameof(HasCleanAntivirusResult));
            OnPropertyChanged(nameof(HasAntivirusThreat));
            OnPropertyChanged(nameof(IsAntivirusScanning));
            OnPropertyChanged(nameof(ShowAntivirusSpinner));
            OnPropertyChanged(nameof(ShowAntivirusShield));
            OnPropertyChanged(nameof(AntivirusTooltip));
            OnPropertyChanged(nameof(AntivirusDescription));
        }
    }

    /// <summary>
    /// Only a finished scan counts as checked; Scanning and any other status do not.
    /// </summary>
    public bool IsAntivirusChecked => AntivirusStatus is MailAntivirusStatus.Clean or MailAntivirusStatus.Threat;
    public bool HasCleanAntivirusResult => AntivirusStatus == MailAntivirusStatus.Clean;
    public bool HasAntivirusThreat => AntivirusStatus == MailAntivirusStatus.Threat;
    public bool IsAntivirusScanning => AntivirusStatus == MailAntivirusStatus.Scanning;
    /// <summary>
    /// Spinner and shield never show together, and both stay hidden while ShowAntivirusIndicator is
    /// false.
    /// </summary>
    public bool ShowAntivirusSpinner => ShowAntivirusIndicator && IsAntivirusScanning;
    public bool ShowAntivirusShield => ShowAntivirusIndicator && !IsAntivirusScanning;
    /// <summary>
    /// Any status other than the three named ones falls to the not-scanned tooltip.
    /// </summary>
    public string AntivirusTooltip => AntivirusStatus switch
    {
        MailAntivirusStatus.Scanning => L.Get("AntivirusScanningTooltip"),
        MailAntivirusStatus.Clean => L.Get("AntivirusCleanTooltip"),
        MailAntivirusStatus.Threat => L.Get("AntivirusThreatTooltip"),
        _ => L.Get("AntivirusNotScannedTooltip")
    };
    public string AntivirusDescription => AntivirusTooltip;
    /// <summary>
    /// Also notifies spinner and shield, because each of them combines this flag with the status.
    /// </summary>
    public bool ShowAntivirusIndicator
    {
        get => _showAntivirusIndicator;
        set
        {
            if (_showAntivirusIndicator == value) return;
            _showAntivirusIndicator = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ShowAntivirusSpinner));
            OnPropertyChanged(nameof(ShowAntivirusShield));
        }
    }

    public string AuthenticatedDomain
    {
        get => _authenticatedDomain;
        set
        {
            // Null is stored as an empty string, so HasAuthenticatedDomain can read Length without
            // a null check.
            value ??= string.Empty;
            if (_authenticatedDomain == value) return;
            _authenticatedDomain = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasAuthenticatedDomain));
            OnPropertyChanged(nameof(AuthenticationTooltip));
            OnPropertyChanged(nameof(AuthenticationDescription));
        }
    }

    /// <summary>
    /// A plain auto-property, so changing it raises no PropertyChanged.
    /// </summary>
    public bool IsDomainAuthenticationChecked { get; set; }

    public bool HasAuthenticatedDomain => AuthenticatedDomain.Length > 0;
    /// <summary>
    /// Both texts are empty when no domain was authenticated.
    /// </summary>
    public string AuthenticationTooltip => HasAuthenticatedDomain
        ? L.F("MailDomainVerifiedTooltip", AuthenticatedDomain) : string.Empty;
    public string AuthenticationDescription => HasAuthenticatedDomain
        ? L.F("MailDomainVerifiedDescription", AuthenticatedDomain) : string.Empty;

    public bool IsUnread
    {
        get => _isUnread;
        set
        {
            if (_isUnread == value) return;
            _isUnread = value;
            OnPropertyChanged();
        }
    }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value) return;
            _isSelected = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Takes the first letter of up to two space-separated words, uppercased; "anna maria lopez"
    /// gives "AM", and an empty or all-space name gives an empty string.
    /// </summary>
    public string Initials => string.Concat(SenderName.Split(' ',
        StringSplitOptions.RemoveEmptyEntries).Take(2).Select(part => char.ToUpperInvariant(part[0])));

    /// <summary>
    /// Converts to the machine's local time on each read.
    /// </summary>
    public DateTimeOffset LocalReceivedAt => ReceivedAt.ToLocalTime();

    /// <summary>
    /// Uses the current culture, so "dd MMMM" shows a localized month name; "dd.MM HH:mm" renders,
    /// for example, "05.03 14:07".
    /// </summary>
    public string ReceivedAtText => LocalReceivedAt.ToString("dd.MM HH:mm");
    public string ReceivedAtLongText => LocalReceivedAt.ToString("dd MMMM, HH:mm");

    /// <summary>
    /// Splitting with a count of 2 keeps any further newlines inside PreviewLine2.
    /// </summary>
    public string PreviewLine1 => Preview.Split('\n', 2)[0];
    /// <summary>
    /// Collapses all whitespace, including newlines, to single spaces, then cuts the first run of
    /// two or more dash, underscore, dot or bullet characters that follows a space, together with
    /// everything after it; "Thanks, see you -- Ann" becomes "Thanks, see you".
    /// </summary>
    public string DisplayPreview => Regex.Replace(Regex.Replace(Preview, @"\s+", " ").Trim(),
        @"\s+(?:[-–—_.•·]{2,})(?:\s+.*)?$", string.Empty).TrimEnd();

    public string PreviewLine2
    {
        get
        {
            var lines = Preview.Split('\n', 2);
            return lines.Length > 1 ? lines[1] : string.Empty;
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name when no argument is passed.
    /// </summary>
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new(propertyName));
}
