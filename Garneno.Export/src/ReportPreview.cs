/*
 * Bundles a report's estimated size in bytes, its sections, and a count per masked token type.
 */
using Garneno.Privacy;

namespace Garneno.Export;

public sealed record ReportPreview(
    int EstimatedSizeBytes,
    IReadOnlyList<PreviewSection> Sections,
    IReadOnlyDictionary<TokenType, int> MaskingCounts);
