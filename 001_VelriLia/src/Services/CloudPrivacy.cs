/*
 * Limits which records of a cloud document are synced, using each false flag to exclude a set of
 * key prefixes. Filter keeps only the allowed records. PreserveLocal merges a synced document with
 * local data, so excluded records keep their local values rather than taking the cloud copies.
 */
namespace VelriLia.Services;

public sealed record CloudPrivacy(
    bool Tokens = false,
    bool Calendar = false,
    bool Mail = false,
    long Revision = 0,
    bool Connections = false)
{
    /// <summary>
    /// Each flag left false excludes its prefixes, so the all-default instance excludes every
    /// prefix listed here; matching is ordinal and case-sensitive.
    /// </summary>
    private bool Excluded(string key) =>
        (!Connections && key.StartsWith("cloud-connection/", StringComparison.Ordinal))
        || (!Tokens && key.StartsWith("mail/", StringComparison.Ordinal))
        || (!Calendar
            && (key.StartsWith("entry/", StringComparison.Ordinal)
                || key.StartsWith("completion/", StringComparison.Ordinal)
                || key.StartsWith("calendar-group/", StringComparison.Ordinal)));

    /// <summary>
    /// Builds a new document instead of changing the source, and copies the records that pass in
    /// their enumeration order.
    /// </summary>
    public CloudDocument Filter(CloudDocument source)
    {
        var filtered = new CloudDocument();
        foreach (var item in source.Records)
        {
            if (!Excluded(item.Key))
            {
                filtered.Records[item.Key] = item.Value;
            }
        }

        return filtered;
    }

    /// <summary>
    /// Synced values win for allowed keys and local values win for excluded keys; an excluded key
    /// that exists only in the synced document is dropped.
    /// </summary>
    public CloudDocument PreserveLocal(CloudDocument synced, CloudDocument local)
    {
        var result = Filter(synced);
        foreach (var item in local.Records)
        {
            if (Excluded(item.Key))
            {
                result.Records[item.Key] = item.Value;
            }
        }

        return result;
    }
}
