/*
 * Downloads and verifies a signed update catalogue, then serves its release feed to Velopack and
 * streams each package into a local file while checking length and SHA-256. Every feed request
 * downloads the catalogue again and checks it with UpdateCatalogVerifier against the public key
 * shipped in the app package. Before installing, VerifyForInstallAsync matches an already staged
 * package against a freshly fetched feed and hands back an open, rewound read stream.
 */
using System.Net.Http;
using Velopack;
using Velopack.Logging;
using Velopack.Sources;
using Microsoft.Maui.Storage;

namespace VelriLia.Services;

/// <summary>
/// Verifies the Velopack catalogue before trusting its exact asset list, then
/// streams assets from the same HTTPS directory, checking length and SHA-256.
/// Packaged signing-key resource contents are never printed or logged.
/// </summary>
public sealed class SignedUpdateSource : IUpdateSource
{
    public const string BaseUrl = "https://downloads.example/updates/windows/stable/";
    /// <summary>
    /// One HttpClient is shared by every request; with redirects turned off, a response can only
    /// come from the BaseUrl directory itself, and the 15-minute timeout leaves room for large
    /// package downloads.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromMinutes(15),
    };

    public async Task<UpdateCatalog> ReadCatalogAsync()
    {
        // This 20-second token covers the headers, the body, and reading the key file, so a slow
        // catalogue fails quickly.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        using var response = await Http.GetAsync(BaseUrl + "updates.json",
            HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        response.EnsureSuccessStatusCode();
        // The body is buffered with a 2 MiB (2,097,152 byte) limit, so a larger catalogue throws
        // here and is never parsed.
        await response.Content.LoadIntoBufferAsync(2 * 1024 * 1024, timeout.Token);
        await using var keyStream = await FileSystem.OpenAppPackageFileAsync("windows-update-key.pem");
        using var keyReader = new StreamReader(keyStream);
        string envelope = await response.Content.ReadAsStringAsync(timeout.Token);
        string publicKey = await keyReader.ReadToEndAsync(timeout.Token);
        // Verification takes the envelope, the packaged key and the current UTC time, and its
        // returned catalogue carries the feed JSON used below.
        return UpdateCatalogVerifier.Verify(envelope, publicKey, DateTimeOffset.UtcNow);
    }

    public async Task<VelopackAssetFeed> GetReleaseFeed(IVelopackLogger logger, string appId, string channel,
        Guid? stagingId = null, VelopackAsset? latestLocalRelease = null)
    {
        var catalog = await ReadCatalogAsync();
        var feed = VelopackAssetFeed.FromJson(catalog.Feed);
        foreach (var asset in feed.Assets)
        {
            // Any single bad asset rejects the whole feed: each needs a valid name and hash, the
            // package id VelriLia, and a size from 1 byte to 1 GiB (1,073,741,824).
            UpdateCatalogVerifier.ValidateFile(asset.FileName, asset.SHA256);
            if (asset.PackageId != "VelriLia" || asset.Size <= 0 || asset.Size > 1024L * 1024 * 1024)
            {
                throw new InvalidDataException(L.Get("S0086"));
            }
        }
        return feed;
    }

    public async Task DownloadReleaseEntry(IVelopackLogger logger, VelopackAsset releaseEntry, string localFile,
        Action<int> progress, CancellationToken cancelToken = default)
    {
        // The name is checked again because it is joined onto BaseUrl to build the download URL.
        UpdateCatalogVerifier.ValidateFile(releaseEntry.FileName, releaseEntry.SHA256);
        using var response = await Http.GetAsync(BaseUrl + releaseEntry.FileName, HttpCompletionOption.ResponseHeadersRead, cancelToken);
        response.EnsureSuccessStatusCode();
        await using var source = await response.Content.ReadAsStreamAsync(cancelToken);
        // FileMode.Create truncates any existing file at localFile before writing.
        await using var target = new FileStream(localFile, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);
        using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        var buffer = new byte[81920];
        long total = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, cancelToken)) > 0)
        {
            total += read;
            // The size check runs before the chunk is written, so the file never holds more than
            // the catalogued Size bytes.
            if (total > releaseEntry.Size)
            {
                throw new InvalidDataException(L.Get("S0092"));
            }
            hash.AppendData(buffer, 0, read);
            await target.WriteAsync(buffer.AsMemory(0, read), cancelToken);
            // Percent is computed in long arithmetic, for example 40,960 of 81,920 bytes gives 50.
            progress((int)(total * 100 / releaseEntry.Size));
        }
        // A response that ends early also fails on the length test, and the hex digest is compared
        // with the catalogue hash ignoring case.
        if (total != releaseEntry.Size || !Convert.ToHexString(hash.GetHashAndReset()).Equals(releaseEntry.SHA256, StringComparison.OrdinalIgnoreCase))
        {
            throw new System.Security.Cryptography.CryptographicException(L.Get("S0090"));
        }
    }

    /// <summary>Current network catalog and exact length/hash/version authorise an already staged package.</summary>
    public async Task<FileStream> VerifyForInstallAsync(VelopackAsset expected, string packagesDirectory)
    {
        // Exactly one asset in the fresh feed must match name, version, hash and size. No match
        // throws CryptographicException, and more than one match makes SingleOrDefault throw.
        var current = (await GetReleaseFeed(null!, "VelriLia", "win")).Assets.SingleOrDefault(a =>
            a.FileName == expected.FileName && a.Version == expected.Version &&
            a.SHA256.Equals(expected.SHA256, StringComparison.OrdinalIgnoreCase) && a.Size == expected.Size)
            ?? throw new System.Security.Cryptography.CryptographicException("UPDATE-PACKAGE-NOT-AUTHORIZED");
        // The entry from the live feed, not the caller's copy, drives the local check.
        return await VerifyLocalPackageAsync(current, packagesDirectory);
    }

    /// <summary>
    /// Returns an open stream positioned at 0 that the caller must dispose. FileShare.Read blocks
    /// writers for as long as the stream stays open.
    /// </summary>
    internal static async Task<FileStream> VerifyLocalPackageAsync(VelopackAsset asset,
        string packagesDirectory)
    {
        UpdateCatalogVerifier.ValidateFile(asset.FileName, asset.SHA256);
        string root = Path.GetFullPath(packagesDirectory);
        string path = Path.Combine(root, asset.FileName);
        // Walks from the package file up through every ancestor to the drive root and rejects any
        // reparse point, such as a symlink or junction.
        for (FileSystemInfo? current = new FileInfo(path); current is not null;
             current = current is FileInfo file ? file.Directory : ((DirectoryInfo)current).Parent)
        {
            if ((current.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new System.Security.Cryptography.CryptographicException("UPDATE-LINKED-PACKAGE");
            }
        }
        // The signed catalogue identifies one exact downloaded package.
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
        try
        {
            // Hashing reads the stream to its end, which is why Position is reset afterwards.
            if (stream.Length != asset.Size || !Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(stream))
                .Equals(asset.SHA256, StringComparison.OrdinalIgnoreCase))
            {
                throw new System.Security.Cryptography.CryptographicException("UPDATE-PACKAGE-CHANGED");
            }
            stream.Position = 0;
            return stream;
        }
        catch
        {
            // On any failure the handle is closed before rethrowing; on success, ownership passes
            // to the caller.
            await stream.DisposeAsync();
            throw;
        }
    }
}
