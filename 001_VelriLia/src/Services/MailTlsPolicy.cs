using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using MailKit;

namespace VelriLia.Services;

/// <summary>
/// One TLS policy for every IMAP and SMTP client: TLS 1.2 or newer and a certificate that
/// validates for the host. Revocation is checked; only a revocation status that could not be
/// fetched is tolerated, a revoked certificate is refused.
/// </summary>
public static class MailTlsPolicy
{
    private const X509ChainStatusFlags RevocationUnavailable =
        X509ChainStatusFlags.RevocationStatusUnknown | X509ChainStatusFlags.OfflineRevocation;

    public static T Configure<T>(T client) where T : MailService
    {
        client.SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13;
        client.CheckCertificateRevocation = true;
        client.ServerCertificateValidationCallback = Validate;
        return client;
    }

    private static bool Validate(object sender, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors errors) =>
        errors == SslPolicyErrors.None
        || (errors == SslPolicyErrors.RemoteCertificateChainErrors && chain is { ChainStatus.Length: > 0 }
            && chain.ChainStatus.All(status => (status.Status & ~RevocationUnavailable) == 0));
}
