using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace VelriLia.ViewModels;

/// <summary>
/// Applies an immutable render plan as order-preserving mutations instead of
/// replacing the collection. WinUI therefore retains scroll anchors, focused
/// items and inline editor state for rows that are still present.
/// </summary>
public sealed class ObservableRangeCollection<T> : ObservableCollection<T>
{
    /// <summary>
    /// Reconciles in place to match the given sequence, relying on items being distinct under their
    /// equality, since positions are found with IndexOf and sets.
    /// </summary>
    public void Reconcile(IEnumerable<T> items, bool preserveScroll = false)
    {
        var desired = items.ToList();
        if (this.SequenceEqual(desired))
        {
            return;
        }

        var desiredSet = desired.ToHashSet();
        var existingSet = this.ToHashSet();
        // Counts items to remove plus items to insert; for example, dropping 3 rows and adding 14
        // gives 17, which exceeds 16 and triggers a reset.
        int structuralChanges = this.Count(item => !desiredSet.Contains(item)) +
                                desired.Count(item => !existingSet.Contains(item));
        // Pairs the surviving items in current order with the survivors in desired order, and
        // counts the positions where they differ as moves.
        int moveChanges = this.Where(desiredSet.Contains).Zip(desired.Where(existingSet.Contains))
            .Count(pair => !EqualityComparer<T>.Default.Equals(pair.First, pair.Second));

        // A complete ordered snapshot load must refresh asynchronous values
        // in rows that WinUI reused without replacing their backing items.
        // Small transactional edits still use minimal mutations, preserving
        // inline editors, selection and scroll anchors.
        if (!preserveScroll && (structuralChanges > 16 || moveChanges > 32))
        {
            ReplaceAll(desired);
            return;
        }

        // Removes from the end backwards so that earlier indices stay valid while items are
        // deleted.
        for (int index = Count - 1; index >= 0; index--)
        {
            if (!desiredSet.Contains(Items[index]))
            {
                RemoveAt(index);
            }
        }

        for (int target = 0; target < desired.Count; target++)
        {
            // After the removals every surviving item is still present, so each target slot either
            // already matches, can be filled by moving a later item, or needs an insert.
            if (target < Count && EqualityComparer<T>.Default.Equals(Items[target], desired[target]))
            {
                continue;
            }

            int current = IndexOf(desired[target]);
            if (current >= 0)
            {
                Move(current, target);
            }
            else
            {
                Insert(target, desired[target]);
            }
        }
    }

    /// <summary>Collection-reset fallback.</summary>
    public void ReplaceAll(IEnumerable<T> items)
    {
        var desired = items.ToList();
        // Mutates the inner list directly so that one Reset notification is raised instead of one
        // event per item.
        Items.Clear();
        foreach (var item in desired)
        {
            Items.Add(item);
        }
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
