/*
 * Appends a batch of chat messages to an observable list and raises one set of change
 * notifications for the whole batch. Items are written straight into the backing list, then one
 * Count change, one indexer change and a single Reset are raised, so bound views refresh once.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Garneno.App.ViewModels;

public sealed class ChatTranscriptCollection : ObservableCollection<ChatMessageItem>
{
    public void AddRange(IReadOnlyList<ChatMessageItem> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        // An empty batch returns without raising any notification.
        if (items.Count == 0)
        {
            return;
        }

        // Throws if a CollectionChanged handler tries to change the collection while it is being
        // notified.
        CheckReentrancy();
        for (var i = 0; i < items.Count; i++)
        {
            Items.Add(items[i]);
        }

        OnPropertyChanged(CountChangedArgs);
        OnPropertyChanged(IndexerChangedArgs);
        OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(
            System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
    }

    private static readonly PropertyChangedEventArgs CountChangedArgs = new("Count");
    private static readonly PropertyChangedEventArgs IndexerChangedArgs = new("Item[]");
}
