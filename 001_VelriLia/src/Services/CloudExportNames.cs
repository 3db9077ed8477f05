/*
 * Decides whether a string can be used as a single file or folder name segment, both locally and
 * in cloud exports.
 */
namespace VelriLia.Services;

public static class CloudExportNames
{
    /// <summary>
    /// These are reserved in Windows file names; control characters are rejected separately in
    /// IsSafeSegment.
    /// </summary>
    static readonly char[] Invalid = { '<', '>', ':', '\"', '/', '\\', '|', '?', '*' };

    /// <summary>One portable local and cloud segment.</summary>
    public static bool IsSafeSegment(string value)
        => !string.IsNullOrWhiteSpace(value) && value != "." && value != ".." &&
           value.Length <= 255 && !value.Any(c => char.IsControl(c) || Invalid.Contains(c)) &&
           value[^1] is not ' ' and not '.';
}
