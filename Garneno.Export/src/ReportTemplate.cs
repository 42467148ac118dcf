/*
 * Immutable record pairing a template key, display name and description with a content pattern
 * string.
 */
namespace Garneno.Export;

public sealed record ReportTemplate(
    string Key,
    string DisplayName,
    string Description,
    string ContentPattern);
