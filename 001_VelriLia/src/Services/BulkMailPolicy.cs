/*
 * Holds stateless rules for bulk mailbox actions: an ordered index range between two keys, and a
 * check that a fetched message still matches the one expected.
 */
namespace VelriLia.Services;

/// <summary>
/// Pure selection rules for mailbox-wide bulk operations.
/// Ranges are inclusive indices into the given key list.
/// </summary>
public static class BulkMailPolicy
{
    public static (int first, int last)? SelectionRange(
        IReadOnlyList<string> keys, string anchor, string target)
    {
        int first = -1;
        int last = -1;
        // If a key appears more than once, its last occurrence is used for both anchor and target.
        for (int i = 0; i < keys.Count; i++)
        {
            if (keys[i] == anchor) first = i;
            if (keys[i] == target) last = i;
        }
        if (first < 0 || last < 0) return null;
        // The order is normalised, so keys [a,b,c,d] with anchor c and target a give (0, 2).
        return (Math.Min(first, last), Math.Max(first, last));
    }

    public static bool SameMessage(
        uint expectedUid,
        uint actualUid,
        string expectedSender,
        string actualSender,
        string expectedSubject,
        string actualSubject,
        DateTimeOffset expectedDate,
        DateTimeOffset? actualDate)
    {
        // A zero expected UID never matches. Dates are compared to whole seconds. A blank actual
        // subject is replaced by L.Get("S0147") before the comparison.
        return expectedUid != 0 &&
            expectedUid == actualUid &&
            string.Equals(expectedSender, actualSender, StringComparison.OrdinalIgnoreCase) &&
            expectedSubject ==
                (string.IsNullOrWhiteSpace(actualSubject) ? L.Get("S0147") : actualSubject) &&
            actualDate.HasValue &&
            expectedDate.ToUnixTimeSeconds() == actualDate.Value.ToUnixTimeSeconds();
    }
}
