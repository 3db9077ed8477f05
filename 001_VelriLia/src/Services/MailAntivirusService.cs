/*
 * Scans a batch of messages from one IMAP folder with the cloud antivirus and reports a verdict
 * for each through a callback. ScanAsync opens one IMAP session and confirms the folder's
 * UIDVALIDITY still matches the one the summaries were taken under. It then downloads each message
 * in list order, posts it through CheckAsync and awaits report before the next message. The
 * account email is taken from the first message, so the batch is treated as one account and
 * folder.
 */
using System.Net;
using System.Net.Http.Json;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using VelriLia.Models;

namespace VelriLia.Services;

/// <summary>
/// Scans messages with the product cloud's antivirus: each message is read over IMAP in MIME
/// form and posted to api/antivirus/mail as is (message/rfc822); the answer is
/// { status: "clean" | "threat" }. Every message gets one report: Clean, Threat, or Failed
/// when the service refused or could not read it.
/// </summary>
public sealed class MailAntivirusService
{
    /// <summary>
    /// Redirects are not followed, so a 3xx answer is not a success and reads as Failed in
    /// CheckAsync.
    /// </summary>
    static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(120) };
    /// <summary>
    /// 25 × 1024 × 1024 bytes, the cap handed to LimitedTransferProgress for each download.
    /// </summary>
    const long MaximumMessageBytes = 26214400L;

    public async Task ScanAsync(MailProviderSettings provider, string password, string folderId, uint uidValidity,
        IReadOnlyList<MailMessageSummary> messages, Func<MailMessageSummary, MailAntivirusStatus, Task> report,
        CancellationToken token)
    {
        // An empty list returns before connecting, so nothing is audited or reported.
        if (messages.Count == 0) return;
        // Results only count for the account that started the scan.
        var owner = CloudAccountService.Current.CurrentUserId;
        // A zero UIDVALIDITY is rejected before any connection is opened.
        if (uidValidity == 0) throw new MailMailboxChangedException();
        string email = messages[0].AccountEmail;
        using var audit = AccessHistory.Begin("mail.connect", email);
        MailAccountHealth.Check(provider, email, password);
        using var client = MailTlsPolicy.Configure(new ImapClient(ImapDiagnostics.Logger(provider, "antivirus")) { Timeout = 30_000 });
        await client.ConnectAsync(provider.ImapHost, provider.ImapPort, SecureSocketOptions.SslOnConnect, token);
        await YandexOAuthService.AuthenticateAsync(client, provider, email, password, token);
        var folder = ImapFolderResolver.Resolve(client, folderId);
        await folder.OpenAsync(FolderAccess.ReadOnly, token);
        // UIDs only name the same messages under the same UIDVALIDITY, so a change aborts before
        // any report.
        if (folder.UidValidity != uidValidity) throw new MailMailboxChangedException();
        foreach (var message in messages)
        {
            token.ThrowIfCancellationRequested();
            byte[] content;
            try
            {
                // The whole message is buffered in memory before posting.
                using var mime = await folder.GetMessageAsync(new UniqueId(message.RemoteUid), token, new LimitedTransferProgress(MaximumMessageBytes, null));
                using var buffer = new MemoryStream();
                await mime.WriteToAsync(buffer, token);
                content = buffer.ToArray();
            }
            catch (Exception exception) when (exception is MessageNotFoundException or InvalidDataException)
            {
                // Only these two errors become Failed; any other exception ends the scan and skips
                // audit.Complete.
                await report(message, MailAntivirusStatus.Failed);
                continue;
            }
            await report(message, await CheckAsync(owner, content, token));
        }
        audit.Complete();
        await client.DisconnectAsync(true, token);
    }

    static async Task<MailAntivirusStatus> CheckAsync(string owner, byte[] content, CancellationToken token)
    {
        using var request = await CloudAccountService.Current.CreateAntivirusRequestAsync(token, owner);
        request.Content = new ByteArrayContent(content) { Headers = { ContentType = new("message/rfc822") } };
        using var response = await Http.SendAsync(request, token);
        // An expired sign-in ends the whole scan instead of marking each message Failed.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            await CloudAccountService.Current.ExpirePreviewSessionAsync(request);
            throw new InvalidOperationException(L.Get("AntivirusSignIn"));
        }
        if (!response.IsSuccessStatusCode) return MailAntivirusStatus.Failed;
        var result = await response.Content.ReadFromJsonAsync<ScanResult>(token);
        // A null body or an unknown status both map to Failed.
        return result?.Status switch
        {
            "clean" => MailAntivirusStatus.Clean,
            "threat" => MailAntivirusStatus.Threat,
            _ => MailAntivirusStatus.Failed
        };
    }

    sealed record ScanResult(string? Status);
}
