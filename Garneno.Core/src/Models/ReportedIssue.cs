/*
 * Records one reported issue with its time, source line, raw excerpt, interpretation and related
 * sources.
 */
using System.Collections.Generic;
namespace Garneno.Core.Models;

public sealed record ReportedIssue(
    string Title,
    DateTimeOffset WhenUtc,
    string WhenDisplay,
    LineRef Source,
    string RawExcerpt,
    string Interpretation,
    IReadOnlyList<LineRef> RelatedSources);
