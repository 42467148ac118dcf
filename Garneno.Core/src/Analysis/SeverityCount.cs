using Garneno.Core.Models;

namespace Garneno.Core.Analysis;

/// <summary>One severity bucket and its card count.</summary>
public sealed record SeverityCount(FindingSeverity Severity, int Count);
