using Garneno.Privacy;

namespace Garneno.Export;

// Which token types to mask in a report, plus optional custom patterns.
public sealed record ReportMaskingPolicy(
    IReadOnlyDictionary<TokenType, bool> MaskedTypes,
    IReadOnlyList<CustomPattern>? CustomPatterns = null) {
    /// <summary>
    /// Shared empty policy; Mask returns content unchanged for it.
    /// </summary>
    public static ReportMaskingPolicy None { get; } = new(new Dictionary<TokenType, bool>());
}
