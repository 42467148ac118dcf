using System;
using System.Collections.Generic;
using Garneno.Core.Models;

namespace Garneno.Analytics;

/// <summary>
/// Narrows the lines an analytics query counts. Every set criterion must hold; a null one lets
/// every line through. Start is inclusive and End exclusive.
/// </summary>
public sealed record AnalyticsFilter
{
    public DateTimeOffset? Start { get; init; }
    public DateTimeOffset? End { get; init; }
    public IReadOnlySet<Guid>? SourceIds { get; init; }
    public IReadOnlySet<Severity>? Severities { get; init; }
    public IReadOnlySet<int>? TemplateIds { get; init; }

    /// <summary>Case-insensitive substring of the line text.</summary>
    public string? TextContains { get; init; }
}
