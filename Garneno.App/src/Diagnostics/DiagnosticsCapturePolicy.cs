namespace Garneno.App.Diagnostics;

/// <summary>
/// IA-12/ADR-0169 (status corrected for ADR-0172 — this bounded-capture resolution is IMPLEMENTED,
/// not a deferral) — the RESOLVED, single-Log-Tailer bounded-capture profile, per the IA-12/ADR-0169 contract.
/// The impact matrix binds the caps and window to the ONE LogTailerService every log consumer reads
/// (no per-panel window); this record is that resolution. <see cref="Resolve"/> sizes the audit
/// mirror, log ring, and metrics ring to the published memory budget (ADR-0172 §D3).
/// </summary>
internal sealed record DiagnosticsCapturePolicy(
    bool CaptureEnabled, int AuditMirrorMaxEntries, int AuditRetentionSessions,
    int LogRingMaxLines, long LogRingMaxBytes, int MetricsRingCapacity)
{
    /// <summary>The Standard-profile metrics ring capacity row (ADR-0172 §D3), named so
    /// 4320 is not an inconsistently duplicated magic number — <see cref="Resolve"/> scales
    /// it by the profile's coefficient (Small 1/3, Standard 1, Large 3).</summary>
    public const int StandardMetricsRingCapacity = 4_320; // 1 day @ 20 s

    /// <summary>The Auto profile's Small/Standard budget boundary (ADR-0172 §D3): a positive
    /// budget below 4 GiB resolves Small.</summary>
    public const long AutoSmallBudgetCeilingBytes = 4L * 1024 * 1024 * 1024;

    /// <summary>The Auto profile's Standard/Large budget boundary (ADR-0172 §D3): a budget of
    /// at least 32 GiB resolves Large.</summary>
    public const long AutoLargeBudgetFloorBytes = 32L * 1024 * 1024 * 1024;

    // Conservative Standard profile — the no-RAM-detected-yet baseline an Auto caller may assume
    // until/unless a detected budget resolves a different tier. Stamp-code budget: 10000 audit
    // entries, 10 retained sessions, 10000 log lines, 8 MiB log bytes, 4320 metrics (1 day @ 20s)
    // per RamScaling.md §Capture budgets.
    public static DiagnosticsCapturePolicy Standard { get; } =
        new(CaptureEnabled: true,
            AuditMirrorMaxEntries: 10_000,
            AuditRetentionSessions: 10,
            LogRingMaxLines: 10_000,
            LogRingMaxBytes: 8L * 1024 * 1024,
            MetricsRingCapacity: StandardMetricsRingCapacity);

    /// <summary>
    /// ADR-0172 §D1+§D3: resolve the capture budget from the knobs plus the PUBLISHED global
    /// memory budget. A missing or unknown profile is Auto, which picks the tier from the budget:
    /// unknown (≤ 0) = Standard, below 4 GiB = Small, at least 32 GiB = Large, else Standard.
    /// The tier scales the Standard audit entries, log lines, log bytes and metrics ring by a
    /// coefficient: Small 1/3 (3 333 / 3 333 / ~2.7 MiB / 1 440), Standard 1
    /// (10 000 / 10 000 / 8 MiB / 4 320), Large 3 (30 000 / 30 000 / 24 MiB / 12 960).
    /// Audit entries never drop below 100 and retention never below 1 session. A disabled
    /// policy keeps the audit caps but gives the log and metrics rings 0.
    /// </summary>
    public static DiagnosticsCapturePolicy Resolve(
        bool captureEnabled, string bufferProfile, int auditRetentionSessions, long memoryBudgetBytes)
    {
        // Null falls back to Auto. Matching ignores case, and any other string, including "Auto"
        // or a misspelling, takes the Auto path below.
        var profile = bufferProfile ?? "Auto";
        // Auto example: 2 GiB resolves Small, exactly 4 GiB resolves Standard, 8 GiB Standard,
        // exactly 32 GiB Large, and 0 or negative resolves Standard.
        if (!string.Equals(profile, "Small", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(profile, "Standard", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(profile, "Large", StringComparison.OrdinalIgnoreCase))
        {
            // Auto (unknown → Auto): the RAM probe picks the tier — unknown or 4 GiB up to
            // below 32 GiB = Standard, positive budget < 4 GiB = Small, ≥ 32 GiB = Large.
            profile = memoryBudgetBytes <= 0
                ? "Standard"
                : memoryBudgetBytes < AutoSmallBudgetCeilingBytes
                    ? "Small"
                    : memoryBudgetBytes >= AutoLargeBudgetFloorBytes
                        ? "Large"
                        : "Standard";
        }

        // INTEGER coefficients — the scaled rows are the integer literals multiplied and then
        // truncated by the integer division.
        var (kNum, kDen) = string.Equals(profile, "Small", StringComparison.OrdinalIgnoreCase)
            ? (1, 3)
            : string.Equals(profile, "Large", StringComparison.OrdinalIgnoreCase)
                ? (3, 1)
                : (1, 1);
        // Multiplying before dividing keeps the fraction. For Small, 10_000 * 1 / 3 = 3333,
        // whereas 1 / 3 first would give 0. With these coefficients the 100 floor never binds.
        var entries = Math.Max(
            100, 10_000 * kNum / kDen);
        // A zero or negative retention request becomes 1 session.
        var retention = Math.Max(1, auditRetentionSessions);
        // The profile is still resolved when capture is off, so a later enable path is not needed
        // for the audit caps to scale.
        if (!captureEnabled)
        {
            // A DISABLED policy gives the log and metrics rings 0 (Toggle-OFF semantics,
            // ADR-0164 §D1/§D5); the audit caps still follow the resolved profile.
            return new DiagnosticsCapturePolicy(
                captureEnabled, entries, retention, 0, 0L, 0);
        }

        // Byte cap uses 8L so the product stays long. Small gives 8_388_608 / 3 = 2_796_202 bytes
        // and 4_320 / 3 = 1_440 metrics. Large gives 25_165_824 bytes and 12_960.
        return new DiagnosticsCapturePolicy(
            captureEnabled, entries, retention,
            10_000 * kNum / kDen,
            8L * 1024 * 1024 * kNum / kDen,
            StandardMetricsRingCapacity * kNum / kDen);
    }
}
