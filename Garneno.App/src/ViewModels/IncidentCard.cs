using System.Collections.Generic;

namespace Garneno.App.ViewModels;

/// <summary>Display-ready incident summary combining one group of timeline findings and suspects.</summary>
public sealed record IncidentCard(
    string Title,
    string TimeRangeDisplay,
    int EventCount,
    string Summary,
    IReadOnlyList<IncidentContributor> Contributors);
