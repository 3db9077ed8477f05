/*
 * Saves, loads and deletes a single download-resume record as a JSON file in the profile data
 * directory. Every operation goes through one semaphore, so a load never runs during a save.
 */
using System.Text.Json;

namespace VelriLia.Services;

/// <summary>
/// Routing data persisted to resume an interrupted cloud download. No provider secret is persisted here.
/// </summary>
public sealed record CloudDownloadJob(
    string AccountId, string Provider, string RootPath, string FolderName, string Destination,
    string DestinationDisplayName, DateTime UpdatedUtc);

public static class CloudDownloadJobStore
{
    static readonly SemaphoreSlim Gate = new(1, 1);
    static string PathName => Path.Combine(ProfileStorage.DataDirectory, "cloud_download_job.json");

    public static async Task SaveAsync(CloudDownloadJob job, CancellationToken token = default)
    {
        // A job without a destination is quietly not saved, and any earlier file stays in place.
        if (string.IsNullOrWhiteSpace(job.Destination)) return;
        await Gate.WaitAsync(token);
        try
        {
            Directory.CreateDirectory(ProfileStorage.DataDirectory);
            // Writing to a side file and then moving it over the target means a crash mid-write
            // leaves the previous file intact.
            var temporary = PathName + ".new";
            // UpdatedUtc is replaced with the current time, whatever the caller passed.
            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(job with { UpdatedUtc = DateTime.UtcNow }), token);
            File.Move(temporary, PathName, overwrite: true);
        }
        finally { Gate.Release(); }
    }

    public static async Task<CloudDownloadJob?> LoadAsync(CancellationToken token = default)
    {
        await Gate.WaitAsync(token);
        try
        {
            if (!File.Exists(PathName)) return null;
            // A file that is not valid JSON is deleted and treated as no job; other read errors
            // propagate.
            try { return JsonSerializer.Deserialize<CloudDownloadJob>(await File.ReadAllTextAsync(PathName, token)); }
            catch (JsonException) { File.Delete(PathName); return null; }
        }
        finally { Gate.Release(); }
    }

    public static async Task ClearAsync()
    {
        // This takes no token, so it waits for any save or load in progress.
        await Gate.WaitAsync();
        try { if (File.Exists(PathName)) File.Delete(PathName); }
        finally { Gate.Release(); }
    }
}
