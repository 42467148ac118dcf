using System.Globalization;

namespace Garneno.App.ViewModels;

/// <summary>
/// One contributor in an incident's "Top contributors" summary —
/// a source (producer) name and the number of events attributed to it.
/// </summary>
public sealed record IncidentContributor(string SourceName, int EventCount)
{
    /// <summary>
    /// Invariant culture keeps the N0 grouping fixed, so 1234 always shows as "1,234" regardless of
    /// user locale.
    /// </summary>
    public string Display => string.Create(CultureInfo.InvariantCulture, $"{SourceName} — {EventCount:N0} events");
}
