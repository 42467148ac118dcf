using System;
using System.Collections.Generic;

namespace Garneno.App.ViewModels;

/// <summary>
/// Event args carrying a chosen set of dump paths to analyze.
/// </summary>
public sealed class DumpAnalysisRequestedEventArgs : EventArgs
{
    /// <summary>
    /// Initializes a new instance of the <see cref="DumpAnalysisRequestedEventArgs"/> class.
    /// </summary>
    /// <param name="dumpPaths">The dump file paths to analyze.</param>
    public DumpAnalysisRequestedEventArgs(IReadOnlyList<string> dumpPaths)
    {
        // Stores the caller's list reference as given, so later changes made through a mutable
        // list the caller still holds are visible to every handler.
        DumpPaths = dumpPaths;
    }

    /// <summary>
    /// Gets the dump file paths to analyze.
    /// </summary>
    public IReadOnlyList<string> DumpPaths { get; }
}
