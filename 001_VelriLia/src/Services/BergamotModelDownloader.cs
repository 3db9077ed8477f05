using System.IO.Compression;

namespace VelriLia.Services;

/// <summary>
/// Fetches the Bergamot models a translation direction needs from the product's download host
/// (one zip per direction, holding config.yml and the files it names) into
/// BergamotMailTranslator.ModelDirectory; directions already installed are skipped.
/// </summary>
public static class BergamotModelDownloader
{
    public const string BaseUrl = "https://downloads.example/translation/bergamot/";

    public static async Task DownloadAsync(string source, string target, CancellationToken token)
    {
        if (!BergamotMailTranslator.Supports(source, target)) throw new InvalidOperationException(L.Get("TranslationPairUnavailable"));
        using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        foreach (var (from, to) in BergamotMailTranslator.Steps(source, target))
        {
            var directory = BergamotMailTranslator.ModelDirectory(from, to);
            if (File.Exists(Path.Combine(directory, "config.yml"))) continue;
            var partial = directory + ".part";
            if (Directory.Exists(partial)) Directory.Delete(partial, true);
            await using (var stream = await client.GetStreamAsync(BaseUrl + from + to + ".zip", token))
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
                archive.ExtractToDirectory(partial);
            if (!File.Exists(Path.Combine(partial, "config.yml"))) throw new InvalidDataException(L.Get("TranslationModelDownloadFailed"));
            // The folder is renamed into place only when complete, so a failed download never
            // counts as an installed model.
            Directory.Move(partial, directory);
        }
    }
}
