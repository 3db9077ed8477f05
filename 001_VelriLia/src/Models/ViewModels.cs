/*
 * Holds the data shapes for remote storage connections, cloud listings, recent documents, cached
 * mail rows and mail attachments. The records take their values through constructor parameters or
 * init setters. CachedMailMessage instead has settable properties and SQLite attributes that
 * describe its table key and indexes. The text properties of RecentDocument and MailAttachmentInfo
 * are expression-bodied, so they are rebuilt from the stored fields through Services.L on every
 * read.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace VelriLia.Models
{
    // Pripojeni k vzdalenemu uloziti (FTP / SFTP / S3).
    public sealed record DocumentRemoteConnection(
        string Host,
        int Port = 0,
        string RootPath = "/",
        bool UseTls = true,
        string HostKey = "",
        string Bucket = "",
        string Region = "us-east-1",
        string SessionToken = "")
    {
        /// <summary>
        /// Replaces the ToString that a record would generate, so printing a connection never lists
        /// Host, HostKey, SessionToken or any other member value.
        /// </summary>
        public override string ToString() => "DocumentRemoteConnection";
    }

    /// <summary>
    /// Revision defaults to an empty string, so an item built without one cannot be told apart from
    /// one whose revision was given as empty.
    /// </summary>
    public sealed record DocumentCloudItem(
        string Path,
        string Name,
        bool IsFolder,
        long Size,
        string Revision = "");

    // Jedna stranka vypisu.
    public sealed record DocumentCloudPage(IReadOnlyList<DocumentCloudItem> Items, int? NextOffset);

    // Záznam nedávného dokumentu.
    // Zdroj je ten, odkud dokument přišel: fyzický soubor (DevicePath), cloud
    // (CloudAccountId + CloudPath) nebo e-mail (AccountEmail + zpráva/příloha).
    public sealed record RecentDocument
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, and each record that is not given an
        /// Id gets a new one.
        /// </summary>
        public string Id { get; init; } = Guid.NewGuid().ToString("N");
        public string Name { get; init; } = "";
        public string Hash { get; init; } = "";
        public long Bytes { get; init; }
        public DateTime OpenedUtc { get; init; } = DateTime.UtcNow;
        public string DevicePath { get; init; } = "";
        public string AccountEmail { get; init; } = "";
        public string ProviderName { get; init; } = "";
        public string FolderId { get; init; } = "";
        public uint MessageUid { get; init; }
        public int AttachmentIndex { get; init; }
        public string Sender { get; init; } = "";
        public string CloudAccountId { get; init; } = "";
        public string CloudPath { get; init; } = "";
        public string CloudLabel { get; init; } = "";

        /// <summary>
        /// SourceText tests FromCloud before FromMail, so a record with both CloudAccountId and
        /// AccountEmail set shows CloudLabel.
        /// </summary>
        public bool FromCloud => CloudAccountId.Length > 0;
        public bool FromMail => AccountEmail.Length > 0;

        /// <summary>
        /// Path here is System.IO.Path: "report.pdf" gives ".pdf", which becomes "PDF", and a name
        /// with no extension gives an empty string.
        /// </summary>
        public string Type => Path.GetExtension(Name).TrimStart('.').ToUpperInvariant();

        // Odkud dokument přišel.
        public string SourceText => FromCloud
            ? CloudLabel
            : FromMail
                ? Services.L.F("S0503", Sender)
                : Services.L.Get("S1355");

        /// <summary>
        /// Sizes below 1,048,576 bytes are always shown in the 1024 unit, so 512 bytes becomes
        /// "0.5" and 0 becomes "0". At or above the threshold, 1,572,864 becomes "1.5".
        /// </summary>
        public string SizeText => Bytes >= 1_048_576
            ? Services.L.F("S0106", string.Format(Services.L.Culture, "{0:0.#}", Bytes / 1_048_576.0))
            : Services.L.F("S0105", string.Format(Services.L.Culture, "{0:0.#}", Bytes / 1024.0));

        /// <summary>
        /// Both sides are local dates, so the choice depends on the machine's time zone. The dots
        /// in the format are literal characters.
        /// </summary>
        public string DateText => OpenedUtc.ToLocalTime().Date == DateTime.Today
            ? Services.L.Get("S1374")
            : OpenedUtc.ToLocalTime().ToString("dd.MM.yyyy");
    }

    /// <summary>
    /// CacheKey is the primary key, so each row needs a distinct key. The composite index orders
    /// AccountEmail, FolderId and then ReceivedAtUtcTicks, following the Order values.
    /// </summary>
    public sealed class CachedMailMessage
    {
        [SQLite.PrimaryKey]
        public string CacheKey { get; set; } = string.Empty;
        [SQLite.Indexed(Name = "IX_Mail_AccountFolderDate", Order = 1)]
        public string AccountEmail { get; set; } = string.Empty;
        public string ProviderName { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to "inbox" when no folder is set.
        /// </summary>
        [SQLite.Indexed(Name = "IX_Mail_AccountFolderDate", Order = 2)]
        public string FolderId { get; set; } = "inbox";
        public uint RemoteUid { get; set; }
        public string SenderName { get; set; } = string.Empty;
        [SQLite.Indexed]
        public string SenderAddress { get; set; } = string.Empty;
        public string Subject { get; set; } = string.Empty;
        public string Preview { get; set; } = string.Empty;
        public string Body { get; set; } = string.Empty;
        public bool BodyIsHtml { get; set; }
        public int ContentVersion { get; set; }
        /// <summary>
        /// The time is stored as a tick count so that it can be indexed as a plain number.
        /// </summary>
        [SQLite.Indexed(Name = "IX_Mail_AccountFolderDate", Order = 3)]
        public long ReceivedAtUtcTicks { get; set; }
        public bool HasAttachments { get; set; }
        public bool IsUnread { get; set; }
        public bool IsFlagged { get; set; }
        public bool IsDomainAuthenticationChecked { get; set; }
        public MailAntivirusStatus AntivirusStatus { get; set; }
        public long AntivirusScannedAtUtcTicks { get; set; }
        public bool PendingMarkAsRead { get; set; }
        public string AvatarColor { get; set; } = string.Empty;
        public string ProviderColor { get; set; } = string.Empty;
        /// <summary>
        /// Starts as an empty JSON array, not an empty string.
        /// </summary>
        public string AttachmentsJson { get; set; } = "[]";
        public string AuthenticatedDomain { get; set; } = string.Empty;

        public string LocalFolderCloudId { get; set; } = "";
    }

    public sealed class MailAttachmentInfo
    {
        public int Index { get; init; }
        public string FileName { get; init; } = Services.L.Get("S1723");
        public string ContentType { get; init; } = "application/octet-stream";
        public long Size { get; init; }
        /// <summary>
        /// Five tiers, checked in order: zero or negative sizes, raw bytes below 1024, the 1024
        /// unit below 1 MiB, and MiB above that. For example, 2,621,440 is shown as "2.5".
        /// </summary>
        public string SizeText => Size <= 0
            ? Services.L.Get("S1773")
            : Size < 1024 ? Services.L.F("S0104", Size)
            : Size < 1024 * 1024 ? Services.L.F("S0105", string.Format(Services.L.Culture, "{0:0.#}", Size / 1024.0))
            : Services.L.F("S0106", string.Format(Services.L.Culture, "{0:0.#}", Size / 1024.0 / 1024.0));
    }
}
