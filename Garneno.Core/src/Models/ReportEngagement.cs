/*
 * Immutable record carrying optional customer, reference and description text, each defaulting to
 * null.
 */
namespace Garneno.Core.Models;

public sealed record ReportEngagement(
    string? Customer = null,
    string? Reference = null,
    string? Description = null);
