using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VelriLia.Services;

/// <summary>
/// The update feed is the envelope <c>{"payload": base64, "signature": base64}</c>. The signature is
/// ECDSA P-256 with SHA-256 (DER) over the payload bytes, checked with the PEM public key (SPKI).
/// The payload is <c>{"feed": string, "issued": unix seconds, "expires": unix seconds}</c>, where
/// feed is the Velopack asset feed JSON.
/// </summary>
public static partial class UpdateCatalogVerifier
{
    static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes(5);

    sealed record Envelope(string Payload, string Signature);
    sealed record Payload(string Feed, long Issued, long Expires);

    public static UpdateCatalog Verify(string envelope, string publicKeyPem, DateTimeOffset now)
    {
        Envelope outer;
        byte[] payload, signature;
        try
        {
            outer = JsonSerializer.Deserialize<Envelope>(envelope, Json) ?? throw new InvalidDataException();
            payload = Convert.FromBase64String(outer.Payload);
            signature = Convert.FromBase64String(outer.Signature);
        }
        catch (Exception exception) when (exception is JsonException or FormatException or ArgumentNullException)
        {
            throw new InvalidDataException(L.Get("S0086"), exception);
        }
        using var key = ECDsa.Create();
        key.ImportFromPem(publicKeyPem);
        if (key.KeySize != 256 || !key.VerifyData(payload, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
            throw new InvalidDataException(L.Get("S0086"));
        Payload inner;
        try { inner = JsonSerializer.Deserialize<Payload>(payload, Json) ?? throw new InvalidDataException(); }
        catch (JsonException exception) { throw new InvalidDataException(L.Get("S0086"), exception); }
        var issued = DateTimeOffset.FromUnixTimeSeconds(inner.Issued);
        var expires = DateTimeOffset.FromUnixTimeSeconds(inner.Expires);
        // A catalogue from the future or past its expiry is refused, so an old signed feed
        // cannot be replayed to hold back or roll back updates.
        if (string.IsNullOrEmpty(inner.Feed) || issued > now + ClockSkew || expires < now || expires <= issued)
            throw new InvalidDataException(L.Get("S0086"));
        return new UpdateCatalog(inner.Feed, issued, expires);
    }

    /// <summary>A package name must be a plain .nupkg file name and its hash 64 hex digits.</summary>
    public static void ValidateFile(string fileName, string sha256)
    {
        if (fileName is null || sha256 is null || !FileName().IsMatch(fileName) || fileName.Contains("..") || !Sha256().IsMatch(sha256))
            throw new InvalidDataException(L.Get("S0086"));
    }

    static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9._+-]{0,199}\.nupkg$")]
    private static partial Regex FileName();

    [GeneratedRegex("^[0-9A-Fa-f]{64}$")]
    private static partial Regex Sha256();
}
