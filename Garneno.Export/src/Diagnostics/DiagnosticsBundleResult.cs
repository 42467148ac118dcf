using Garneno.Privacy;

namespace Garneno.Export.Diagnostics;

/// <summary>
/// Outputs of the diagnostics builder.
/// </summary>
public sealed record DiagnosticsBundleResult(
    IReadOnlyList<string> SectionNames,
    int AuditEntryCount,
    string AuditSource,
    int CodecParseFailures,
    TokenMap TokenMap,
    IReadOnlyList<string> Warnings);
