using System.Collections;
using System.Collections.Specialized;

namespace Garneno.App.ViewModels;

/// <summary>Read-only row facade that realizes row N from the current model on demand.</summary>
/// <remarks>
/// Virtualizing item controls only ask for the rows in the scroll viewport, so retaining a complete
/// result model does not retain one row object per hit.
/// </remarks>
public sealed class FlatHitRowCollection : IReadOnlyList<FlatHitRow>, IList, INotifyCollectionChanged
{
    /// <summary>
    /// Maps a 0-based row index to a row. Rows are not cached here, so each indexer call realizes a
    /// new row, even for the same index.
    /// </summary>
    private readonly Func<int, FlatHitRow> _realize;

    /// <summary>Creates an empty row facade over a row-realization callback.</summary>
    public FlatHitRowCollection(Func<int, FlatHitRow> realize)
    {
        ArgumentNullException.ThrowIfNull(realize);
        _realize = realize;
    }

    /// <summary>Raised after every row-model replacement.</summary>
    public event NotifyCollectionChangedEventHandler? CollectionChanged;

    /// <summary>Total logical rows in the currently published model.</summary>
    public int Count { get; private set; }

    /// <summary>
    /// Reported as not fixed size even though read-only, because Reset can change Count.
    /// </summary>
    bool IList.IsFixedSize => false;

    bool IList.IsReadOnly => true;

    bool ICollection.IsSynchronized => false;

    object ICollection.SyncRoot => this;

    /// <summary>Realizes the row at its 0-based index.</summary>
    public FlatHitRow this[int index] => Realize(index);

    object? IList.this[int index]
    {
        get => Realize(index);
        set => throw new NotSupportedException("The Find-in-Files row facade is read-only.");
    }

    /// <summary>Publishes a new total and raises a reset notification.</summary>
    public void Reset(int rowCount)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(rowCount);
        Count = rowCount;
        // Count is set before the event so handlers read the new total. Reset is the only
        // notification raised, so bound controls must re-query every visible row.
        CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }

    /// <summary>Enumerates every row, realizing each in turn.</summary>
    public IEnumerator<FlatHitRow> GetEnumerator()
    {
        // Realizes every row in turn, so a full enumeration costs one callback per logical row.
        for (var index = 0; index < Count; index++)
            yield return Realize(index);
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    int IList.Add(object? value) => throw new NotSupportedException("The Find-in-Files row facade is read-only.");

    void IList.Clear() => throw new NotSupportedException("The Find-in-Files row facade is read-only.");

    /// <summary>
    /// Membership goes by RowIndex range alone, not by identity. A row from an earlier model whose
    /// index is still below Count also counts as contained.
    /// </summary>
    bool IList.Contains(object? value) => value is FlatHitRow row && row.RowIndex >= 0 && row.RowIndex < Count;

    int IList.IndexOf(object? value) => value is FlatHitRow row && row.RowIndex >= 0 && row.RowIndex < Count
        ? row.RowIndex
        : -1;

    void IList.Insert(int index, object? value) => throw new NotSupportedException("The Find-in-Files row facade is read-only.");

    void IList.Remove(object? value) => throw new NotSupportedException("The Find-in-Files row facade is read-only.");

    void IList.RemoveAt(int index) => throw new NotSupportedException("The Find-in-Files row facade is read-only.");

    void ICollection.CopyTo(Array array, int index)
    {
        ArgumentNullException.ThrowIfNull(array);
        // Realizes all Count rows. The target array needs room from index through index + Count -
        // 1.
        for (var rowIndex = 0; rowIndex < Count; rowIndex++)
            array.SetValue(Realize(rowIndex), index + rowIndex);
    }

    /// <summary>
    /// Both bounds are checked against the published Count, so the callback only ever sees 0 &lt;=
    /// index &lt; Count.
    /// </summary>
    private FlatHitRow Realize(int index)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, Count);
        return _realize(index);
    }
}
