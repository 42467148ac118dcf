/*
 * Holds one report section's title, whether it is included, and its item count.
 */
namespace Garneno.Export;

public sealed record PreviewSection(string Title, bool IsIncluded, int ItemCount);
