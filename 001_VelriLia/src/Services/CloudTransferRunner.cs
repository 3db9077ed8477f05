/*
 * Defines the data for a cloud export. A plan lists the files and folders to create under a root
 * path, and each file carries its remote path, local location and size. The progress record
 * reported during a transfer includes retry counts and delay.
 */
using VelriLia.Models;

namespace VelriLia.Services;

public sealed record CloudExportProgress(
    string Stage, string Name, int CompletedFiles, int TotalFiles,
    long CompletedBytes, long TotalBytes, long CurrentFileBytes = 0, long CurrentFileSize = 0,
    int RetryAttempt = 0, int RetryMaximum = 0, int RetryDelaySeconds = 0);

public sealed class CloudExportPlan
{
    public required DocumentCloudAccount Account { get; init; }
    public required string RootPath { get; init; }
    public required string ExportName { get; init; }
    public required IReadOnlyList<CloudExportFile> Files { get; init; }
    public required IReadOnlyList<string[]> Directories { get; init; }
    /// <summary>
    /// Summed on every read and not cached; files of 10 and 25 bytes give 35.
    /// </summary>
    public long TotalBytes => Files.Sum(x => x.Size);
}

public sealed record CloudExportFile(
    string RemotePath, string[] LocalFolders, string LocalName, long Size, string Revision)
{
    /// <summary>
    /// Folders ["a","b"] with the name "c.txt" give "a/b/c.txt"; with no folders it is just the
    /// name.
    /// </summary>
    public string RelativePath =>
        string.Join('/', LocalFolders.Append(LocalName));
}
