/*
 * Optional criteria for choosing log lines (sources, a time window, a minimum severity, a template
 * id), each defaulting to null.
 */
namespace Garneno.Core.Sessions;

public sealed record LineFilter(
    IReadOnlyList<Guid>? SourceIds = null,
    DateTimeOffset? From = null,
    DateTimeOffset? To = null,
    Garneno.Core.Models.Severity? MinSeverity = null,
    int? TemplateId = null);
