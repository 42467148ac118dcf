using System.Collections;
using System.Collections.Specialized;
using Garneno.App.ViewModels;
using Garneno.App.Viewer.Search;

namespace Garneno.App.Viewer;

/// <summary>Read-only line facade that realizes rows from the current frame without materializing entries.</summary>
public sealed class ViewerLineCollection : IReadOnlyList<ViewerLineSlot>, IList, INotifyCollectionChanged
{
    private readonly Func<long, ViewerLineSlot> _realize;

    /// <summary>Creates a frame-backed line collection.</summary>
    public ViewerLineCollection(Func<long, ViewerLineSlot> realize)
    {
        ArgumentNullException.ThrowIfNull(realize);
        _realize = realize;
    }

    /// <summary>Raised when the virtual viewport count changes.</summary>
    public event NotifyCollectionChangedEventHandler? CollectionChanged;

    /// <summary>Current number of lines exposed to the viewport.</summary>
    public int Count { get; private set; }

    bool IList.IsFixedSize => false;

    bool IList.IsReadOnly => true;

    bool ICollection.IsSynchronized => false;

    object ICollection.SyncRoot => this;

    /// <summary>Lazily realizes <paramref name="index"/> from the immutable frame.</summary>
    public ViewerLineSlot this[int index] => _realize(index);

    object? IList.this[int index]
    {
        get => _realize(index);
        set => throw new NotSupportedException("The viewer line facade is read-only.");
    }

    /// <summary>Publishes a new virtual viewport count.</summary>
    public void PublishCount(long publishedCount)
    {
        // The count is long, but the list API takes int, so anything above int.MaxValue is shown
        // as int.MaxValue lines.
        var clamped = (int)Math.Min(publishedCount, int.MaxValue);
        // An unchanged count raises no Reset, so repeated publishes cost nothing.
        if (clamped == Count)
        {
            return;
        }

        Count = clamped;
        // Reset rather than Add or Remove, because the lines are realized on demand and have no
        // per-item change to report.
        CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }

    /// <summary>
    /// Wholesale-resets the control's realized row cache without moving the viewport.
    /// The virtual <see cref="Count"/> is unchanged; this forces ItemsControl to re-fetch
    /// every realized row from the frame so row-level surface data (like per-row line number
    /// transforms on empty filtered lines) is recomputed from the current frame.
    /// In-place row mutation alone does not trigger this — ItemsControl only re-reads items
    /// on explicit invalidation or within its realized viewport window.
    /// </summary>
    public void RefreshRealizedRows()
    {
        // Count is left as it is; only the realized rows are re-fetched.
        CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }

    /// <summary>IEnumerable facade for the currently realized count (not a collection snapshot).</summary>
    public IEnumerator<ViewerLineSlot> GetEnumerator()
    {
        // Each step realizes a new slot from the frame, so enumerating twice can yield different
        // objects.
        for (var index = 0; index < Count; index++)
        {
            yield return _realize(index);
        }
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    int IList.Add(object? value) => throw new NotSupportedException("The viewer line facade is read-only.");

    void IList.Clear() => throw new NotSupportedException("The viewer line facade is read-only.");

    /// <summary>
    /// Any slot is reported as contained, without checking its index against Count.
    /// </summary>
    bool IList.Contains(object? value) => value is ViewerLineSlot;

    int IList.IndexOf(object? value)
    {
        // A slot's SegmentIndex is used as its position; indices at or past Count give -1.
        if (value is not ViewerLineSlot slot || slot.SegmentIndex >= Count)
        {
            return -1;
        }

        return (int)slot.SegmentIndex;
    }

    void IList.Insert(int index, object? value) => throw new NotSupportedException("The viewer line facade is read-only.");

    void IList.Remove(object? value) => throw new NotSupportedException("The viewer line facade is read-only.");

    void IList.RemoveAt(int index) => throw new NotSupportedException("The viewer line facade is read-only.");

    void ICollection.CopyTo(Array array, int index)
    {
        ArgumentNullException.ThrowIfNull(array);
        for (var slotIndex = 0; slotIndex < Count; slotIndex++)
        {
            array.SetValue(_realize(slotIndex), index + slotIndex);
        }
    }
}
