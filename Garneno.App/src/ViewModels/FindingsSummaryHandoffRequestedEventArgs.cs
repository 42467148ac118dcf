using System;
using Garneno.Core.Analysis;

namespace Garneno.App.ViewModels;

/// <summary>
/// Event args carrying a frozen <see cref="FindingsSummary"/> and
/// its digest/caveat lines.
/// </summary>
public sealed class FindingsSummaryHandoffRequestedEventArgs : EventArgs
{
    /// <summary>
    /// Stores the arguments as given without null checks, so listeners get exactly the summary,
    /// digest line and caveat the raiser passed in.
    /// </summary>
    public FindingsSummaryHandoffRequestedEventArgs(
        FindingsSummary summary,
        string digestLine,
        string caveat)
    {
        Summary = summary;
        DigestLine = digestLine;
        Caveat = caveat;
    }

    /// <summary>
    /// Get-only, so listeners cannot swap these values.
    /// </summary>
    public FindingsSummary Summary { get; }
    public string DigestLine { get; }
    public string Caveat { get; }
}
