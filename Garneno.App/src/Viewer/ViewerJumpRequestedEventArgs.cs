namespace Garneno.App.Viewer;

/// <summary>Arguments for a bounded background jump request.</summary>
public sealed class ViewerJumpRequestedEventArgs : EventArgs
{
    /// <summary>Creates jump request arguments for <paramref name="segmentIndex"/>.</summary>
    public ViewerJumpRequestedEventArgs(long segmentIndex)
    {
        SegmentIndex = segmentIndex;
    }

    /// <summary>Requested one-based source segment index.</summary>
    public long SegmentIndex { get; }
}
