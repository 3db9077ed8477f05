using System.ComponentModel;
using VelriLia.Services;
using VelriLia.ViewModels;

namespace VelriLia.Models;

/// <summary>
/// The messages of one sender in the grouped mail list, newest first. The header row is the
/// group itself; when Expanded its messages follow it in the row list.
/// </summary>
public sealed class MailSenderGroup : INotifyPropertyChanged
{
    private MailSenderGroup(string key) => Key = key;

    public string Key { get; }
    public IReadOnlyList<MailMessageSummary> Messages { get; private set; } = [];
    public bool Expanded { get; private set; }
    public MailMessageSummary Latest => Messages[0];
    public string Title => Latest.SenderName.Length > 0 ? Latest.SenderName : Latest.SenderAddress;
    public string Status => L.F("MailSenderGroupStatus", Messages.Count, Messages.Count(message => message.IsUnread));
    public bool AnySelected => Messages.Any(message => message.IsBulkSelected);
    /// <summary>
    /// Messages that cannot be selected (RemoteUid 0) are left out; a group with none is never
    /// all selected.
    /// </summary>
    public bool AllSelected => Messages.Where(message => message.RemoteUid != 0) is var selectable
        && selectable.Any() && selectable.All(message => message.IsBulkSelected);

    public event PropertyChangedEventHandler? PropertyChanged;

    public static string KeyOf(MailMessageSummary message) =>
        (message.SenderAddress.Length > 0 ? message.SenderAddress : message.SenderName).Trim().ToLowerInvariant();

    /// <summary>
    /// Groups the messages by sender, ordered by each group's newest message. Groups of previous
    /// with the same key are reused, so rows already on screen keep their objects.
    /// </summary>
    public static MailSenderGroup[] Create(IEnumerable<MailMessageSummary> messages,
        ISet<string> expanded, IReadOnlyList<MailSenderGroup> previous)
    {
        var reuse = previous.ToDictionary(group => group.Key);
        var groups = messages.GroupBy(KeyOf).Select(items =>
        {
            var group = reuse.GetValueOrDefault(items.Key) ?? new MailSenderGroup(items.Key);
            group.Messages = items.OrderByDescending(message => message.ReceivedAt).ToArray();
            group.Expanded = expanded.Contains(items.Key);
            foreach (var message in group.Messages) message.ConversationCount = group.Messages.Count;
            group.Refresh();
            return group;
        });
        return groups.OrderByDescending(group => group.Latest.ReceivedAt).ToArray();
    }

    /// <summary>
    /// Shows or hides this group's messages right after its header. Returns false when the header
    /// is not in rows, in which case nothing changes.
    /// </summary>
    public bool ToggleRows(ObservableRangeCollection<object> rows)
    {
        int index = rows.IndexOf(this);
        if (index < 0) return false;
        if (Expanded)
            while (index + 1 < rows.Count && rows[index + 1] is MailMessageSummary message && Messages.Contains(message))
                rows.RemoveAt(index + 1);
        else
            for (int i = 0; i < Messages.Count; i++) rows.Insert(index + 1 + i, Messages[i]);
        Expanded = !Expanded;
        Refresh();
        return true;
    }

    public void Refresh() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
}
