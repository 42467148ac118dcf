using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Garneno.App.Common;

/// <summary>
/// An <see cref="ObservableCollection{T}"/> with a bulk replace: one clear + one batch add with
/// a SINGLE <c>Reset</c> notification, instead of the base type's per-item <c>Add</c>. Used by
/// the Changelog / Resources popups so a re-open refreshes in ONE UI notification
/// rather than N.
/// </summary>
public sealed class BulkObservableCollection<T> : ObservableCollection<T>
{
    /// <summary>Clears the collection and adds all of <paramref name="items"/> as ONE <c>Reset</c>.</summary>
    public void ReplaceAll(IReadOnlyList<T> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        // Writes through the protected Items list, bypassing the base class's per-item
        // notifications.
        Items.Clear();
        for (int i = 0; i < items.Count; i++)
        {
            Items.Add(items[i]);
        }
        // Count and the [] indexer BOTH changed (the base clear+add pair per item fired both too);
        // without them a binding reading Count/[] would keep the pre-refresh cached values.
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        // "Item[]" is the property name bindings watch for indexer changes.
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        // Reset tells every listener to re-read the whole list; no old or new items are carried.
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
