/*
 * Immutable record of optional contact details and a logo path, all nullable and defaulting to
 * null.
 */
namespace Garneno.Core.Models;

public sealed record ReportIdentity(
    string? Name = null,
    string? Title = null,
    string? Phone = null,
    string? Email = null,
    string? Company = null,
    string? LogoPath = null);
