/*
 * Event arguments that carry one search hit to event handlers.
 */
namespace Garneno.App.ViewModels;

using System;
using Garneno.App.Viewer.Search;

public sealed class ViewerSearchMatchEventArgs(SearchHit hit) : EventArgs {
    public SearchHit Hit { get; } = hit;
}
