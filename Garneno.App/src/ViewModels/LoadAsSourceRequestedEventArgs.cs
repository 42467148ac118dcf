using System;
using System.Collections.Generic;

namespace Garneno.App.ViewModels;

/// <summary>
/// Event payload carrying the file/folder paths the user asked to load
/// as sources.
/// </summary>
public sealed class LoadAsSourceRequestedEventArgs : EventArgs
{
    public LoadAsSourceRequestedEventArgs(IReadOnlyList<string> paths)
    {
        // A null list fails immediately in the constructor, so handlers can always read Paths. An
        // empty list is accepted as is.
        Paths = paths ?? throw new ArgumentNullException(nameof(paths));
    }

    public IReadOnlyList<string> Paths { get; }
}
