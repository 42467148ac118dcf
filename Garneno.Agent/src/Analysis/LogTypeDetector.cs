/*
 * Works out a log file's specific subtype, either from fixed labels for native container formats
 * and a path classifier, or by asking an LLM about a sample of non-blank lines. DetectAsync first
 * compares the base format against six native formats and returns a 0.95-confidence result for a
 * match. Otherwise it resolves the sample sizes and threshold, reads an initial sample or reuses
 * one it was given, and queries the model. A low-confidence answer from a full initial sample
 * leads to one more query on a larger sample. Model failures and unreadable replies become
 * zero-confidence results labelled with the base format.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Garneno.Core.Analysis;
using Garneno.Core.Parsing.Evtx;
using Garneno.Llm;
using Garneno.Llm.Knobs;

namespace Garneno.Agent.Analysis;

/// <summary>
/// LLM-driven log subtype detection. Reads an initial sample (default 10 lines)
/// and asks the configured model to identify the specific log type.
/// Reads the extended sample only when the initial confidence falls below the threshold.
/// </summary>
public sealed class LogTypeDetector : ILogTypeDetector
{
    /// <summary>
    /// ParseResponse looks up exactly these three property names, so renaming one here makes every
    /// reply fall back to the zero-confidence "Could not parse" result.
    /// </summary>
    private const string SystemPrompt = """
        You are a log analysis expert. Given sample lines from a log file, identify its specific type.

        Respond ONLY with a valid JSON object — no preamble, no markdown:
        {
          "logType": "short descriptive label (e.g. auth.log, nginx-access, windows-security-event, panw-traffic)",
          "description": "One sentence describing what events this log captures.",
          "confidence": 0.87
        }

        confidence must be a decimal 0.0–1.0. Be conservative: only exceed 0.9 for unambiguous cases.
        """;

    private readonly ILLMProvider _llm;
    /// <summary>
    /// These three constructor values apply only when no settings snapshot provider was supplied;
    /// see ResolveKnobsAsync.
    /// </summary>
    private readonly int _initialSampleCount;
    private readonly int _extendedSampleCount;
    private readonly double _confidenceThreshold;
    /// <summary>
    /// When null, the completion call is made with no model-specific options.
    /// </summary>
    private readonly IModelKnobsResolver? _knobsResolver;

    /// <summary>
    /// Base-format label stamped when the container parses as Windows Event Log (.evtx)
    /// and no channel-specific label could be resolved.
    /// </summary>
    public const string EvtxSubtypeLabel = "windows evtx generic";

    /// <summary>
    /// Base-format label stamped when the container parses as native NetScaler <c>nstrace</c> capture.
    /// </summary>
    public const string NetScalerSubtypeLabel = "NetScaler nstrace";

    /// <summary>
    /// Base-format label stamped when the container parses as classic libpcap / pcapng packet capture.
    /// </summary>
    public const string PcapSubtypeLabel = "packet capture";

    /// <summary>
    /// Base-format label stamped when the container parses as NetScaler ns.log audit syslog.
    /// </summary>
    public const string NetScalerSyslogSubtypeLabel = "netscaler syslog";

    /// <summary>
    /// Base-format label stamped when <see cref="Garneno.Core.Parsing.Pan.PanGpTaskStatParser"/>
    /// decodes a PAN-OS GlobalProtect web-service task telemetry file (<c>sslvpn-task.log</c>).
    /// </summary>
    public const string PanGpTaskStatSubtypeLabel = "globalprotect task telemetry";

    /// <summary>
    /// Base-format label stamped for native Sysinternals Process Monitor (<c>.PML</c>) logs.
    /// </summary>
    public const string ProcmonPmlSubtypeLabel = "procmon pml";

    /// <summary>
    /// Invoked once per successful completion with its token usage, so a detection that extends its
    /// sample reports twice; failed calls report nothing.
    /// </summary>
    public Action<TokenUsage>? OnUsageReported { get; set; }

    public LogTypeDetector(
        ILLMProvider llm,
        int initialSampleCount = 10,
        int extendedSampleCount = 100,
        double confidenceThreshold = 0.8,
        IModelKnobsResolver? knobsResolver = null,
        IAgentSettingsSnapshotProvider? settingsSnapshot = null)
    {
        ArgumentNullException.ThrowIfNull(llm);
        _llm = llm;
        _initialSampleCount = initialSampleCount;
        _extendedSampleCount = extendedSampleCount;
        _confidenceThreshold = confidenceThreshold;
        _knobsResolver = knobsResolver;
        // Whenever this is non-null, it overrides the three numeric constructor arguments.
        SettingsSnapshotForGuards = settingsSnapshot;
    }

    /// <summary>Internal access for the universal settings snapshot path.</summary>
    internal IAgentSettingsSnapshotProvider? SettingsSnapshotForGuards { get; }

    /// <summary>
    /// Asks the snapshot provider on every call rather than caching, so each detection uses
    /// whatever the provider returns at that moment.
    /// </summary>
    private async ValueTask<(int Initial, int Extended, double Threshold)> ResolveKnobsAsync(CancellationToken ct)
    {
        if (SettingsSnapshotForGuards is not null)
        {
            var s = await SettingsSnapshotForGuards.GetSnapshotAsync(ct).ConfigureAwait(false);
            return (s.LogTypeInitialSampleCount, s.LogTypeExtendedSampleCount, s.LogTypeConfidenceThreshold);
        }
        return (_initialSampleCount, _extendedSampleCount, _confidenceThreshold);
    }

    /// <summary>
    /// True when <paramref name="baseFormat"/> indicates a native container whose subtype label is
    /// resolved deterministically and thus cannot fall through the under-review workflow.
    /// </summary>
    public static bool HasDeterministicLabel(string baseFormat) =>
        string.Equals(baseFormat, "evtx", StringComparison.Ordinal)
        || string.Equals(baseFormat, "netscaler-trace", StringComparison.Ordinal)
        || string.Equals(baseFormat, "pcap", StringComparison.Ordinal)
        || string.Equals(baseFormat, "netscaler-syslog", StringComparison.Ordinal)
        || string.Equals(baseFormat, "pan-gp-taskstat", StringComparison.Ordinal)
        || string.Equals(baseFormat, "procmon-pml", StringComparison.Ordinal);

    /// <summary>
    /// Convenience overload that always reads its own initial sample.
    /// </summary>
    public Task<LogTypeResult> DetectAsync(string filePath, string baseFormat, CancellationToken ct = default) =>
        DetectAsync(filePath, baseFormat, preReadSample: null, ct);

    /// <summary>
    /// Reads the initial sample once so callers can seed <see cref="DetectAsync"/> and the PAN
    /// vendor header probe from the same I/O pass.
    /// </summary>
    public async Task<IReadOnlyList<string>> ReadInitialSampleAsync(
        string filePath,
        CancellationToken ct = default)
    {
        // Uses the same resolved initial count as DetectAsync, so the returned list matches what
        // DetectAsync would read, unless the settings change between the two calls.
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        var knobs = await ResolveKnobsAsync(ct).ConfigureAwait(false);
        return await ReadSampleAsync(filePath, knobs.Initial, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Variant of <see cref="DetectAsync"/> that accepts an already-read first sample
    /// to avoid a duplicate I/O pass. Pass null to have the method read the sample itself.
    /// </summary>
    public async Task<LogTypeResult> DetectAsync(
        string filePath,
        string baseFormat,
        IReadOnlyList<string>? preReadSample,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        // Deterministic native-container detection — runs before any
        // LLM query so native inputs always get a stable subtype label without under-review.
        if (string.Equals(baseFormat, "evtx", StringComparison.Ordinal))
        {
            // A null probe, or a probe the channel map cannot label, falls through to the generic
            // evtx label below.
            var probe = await EvtxChannelProbe.ProbeAsync(filePath, ct).ConfigureAwait(false);
            var deterministicEvtxLabel = probe is null
                ? null
                : WindowsEventChannelMap.SubtypeLabelFor(probe);

            if (deterministicEvtxLabel is not null)
            {
                // The probe cannot be null here, because a null probe gives a null label above;
                // the description names the dominant channel only when it is non-empty.
                var evtxProvenance = probe!.DominantChannel is { Length: > 0 }
                    ? string.Create(
                        CultureInfo.InvariantCulture,
                        $"Windows Event Log channel export (.evtx) — {probe.DominantChannel} channel.")
                    : "Windows Event Log channel export (.evtx) — identified by provider.";

                return new LogTypeResult(
                    deterministicEvtxLabel,
                    evtxProvenance,
                    0.95);
            }

            return new LogTypeResult(
                EvtxSubtypeLabel,
                "Windows Event Log channel export (.evtx).",
                0.95);
        }

        if (string.Equals(baseFormat, "netscaler-trace", StringComparison.Ordinal))
        {
            // A null version keeps the plain label; otherwise the version text is appended after
            // "NetScaler nstrace ".
            var nsVersion = await Garneno.Core.Parsing.NetScalerTraceParser
                .TryIdentifyVersionAsync(filePath, ct)
                .ConfigureAwait(false);
            return new LogTypeResult(
                nsVersion is null
                    ? NetScalerSubtypeLabel
                    : $"NetScaler nstrace {nsVersion}",
                "Native NetScaler nstrace packet capture (NSPR .cap).",
                0.95);
        }

        if (string.Equals(baseFormat, "netscaler-syslog", StringComparison.Ordinal))
        {
            return new LogTypeResult(
                NetScalerSyslogSubtypeLabel,
                "NetScaler ADC audit/event syslog (ns.log dual-timestamp format).",
                0.95);
        }

        if (string.Equals(baseFormat, "pcap", StringComparison.Ordinal))
        {
            return new LogTypeResult(
                PcapSubtypeLabel,
                "Packet capture (libpcap / pcapng).",
                0.95);
        }

        if (string.Equals(baseFormat, "procmon-pml", StringComparison.Ordinal))
        {
            return new LogTypeResult(
                ProcmonPmlSubtypeLabel,
                "Sysinternals Process Monitor native log (.PML).",
                0.95);
        }

        if (string.Equals(baseFormat, "pan-gp-taskstat", StringComparison.Ordinal))
        {
            return new LogTypeResult(
                PanGpTaskStatSubtypeLabel,
                "PAN-OS GlobalProtect web-service task telemetry (gob GpTaskStat records, sslvpn-task.log).",
                0.95);
        }

        // After the native formats, the file path alone can still settle the label without reading
        // any content; a match returns the classifier's label and hint at 0.95.
        var tsfClassified = PanTsfPathClassifier.TryClassify(filePath);
        if (tsfClassified is { } tsfTuple)
        {
            return new LogTypeResult(tsfTuple.Label, tsfTuple.Hint, 0.95);
        }

        // Settings are resolved only on the LLM path, so the native formats never touch the
        // snapshot provider.
        var knobs = await ResolveKnobsAsync(ct).ConfigureAwait(false);
        int initialCount = knobs.Initial;
        int extendedCount = knobs.Extended;
        double threshold = knobs.Threshold;

        // A pre-read sample is used as given even if its length differs from initialCount, and
        // that length drives the extension check below.
        var lines = preReadSample ?? await ReadSampleAsync(filePath, initialCount, ct).ConfigureAwait(false);
        var provisional = await QueryLlmAsync(filePath, baseFormat, lines, ct).ConfigureAwait(false);

        // With threshold 0.8 and initial count 10, a reply of 0.6 from 10 lines re-queries on up
        // to 100 lines. The same reply from 7 lines means the file held fewer than 10 non-blank
        // lines, so a longer read would add nothing. A set SkipReason means the model call failed,
        // so no retry is made. A parse failure gives 0.0 with no SkipReason, so it does extend.
        if (provisional.SkipReason is null
            && provisional.Confidence < threshold
            && lines.Count >= initialCount)
        {
            // The extended sample is read again from the start of the file and includes the
            // initial lines; its result is returned even if its confidence is lower.
            var extended = await ReadSampleAsync(filePath, extendedCount, ct).ConfigureAwait(false);
            return await QueryLlmAsync(filePath, baseFormat, extended, ct).ConfigureAwait(false);
        }

        return provisional;
    }

    private async Task<LogTypeResult> QueryLlmAsync(
        string filePath,
        string baseFormat,
        IReadOnlyList<string> lines,
        CancellationToken ct)
    {
        var sb = new StringBuilder();
        // Only the file name goes into the prompt, not its directory.
        sb.AppendLine(CultureInfo.InvariantCulture, $"File: {Path.GetFileName(filePath)}");
        sb.AppendLine(CultureInfo.InvariantCulture, $"Detected format: {baseFormat}");
        sb.AppendLine(CultureInfo.InvariantCulture, $"Sample ({lines.Count} lines):");
        foreach (var line in lines)
            sb.AppendLine(line);

        // Options are looked up for the provider and for the model it picks for the Classify
        // purpose.
        var knobOptions = _knobsResolver is null
            ? null
            : await _knobsResolver.GetOptionsForAsync(_llm.ProviderName, _llm.ResolveModelForPurpose(LlmPurpose.Classify), ct).ConfigureAwait(false);

        try
        {
            var response = await _llm.CompleteAsync(
                LlmPurpose.Classify,
                SystemPrompt,
                [ChatMessage.User(sb.ToString())],
                300,
                knobOptions,
                ct).ConfigureAwait(false);
            OnUsageReported?.Invoke(response.Usage);

            return ParseResponse(response.Content, baseFormat);
        }
        catch (LlmException ex)
        {
            // Only LlmException subtypes are caught; cancellation and other exceptions reach the
            // caller. The skip reason set here stops DetectAsync from extending the sample.
            return new LogTypeResult(baseFormat, "Detection unavailable", 0.0,
                SkipReason: ClassifySkipReason(ex));
        }
    }

    /// <summary>Maps an LLM exception to a short human-readable reason for console rows.</summary>
    private static string ClassifySkipReason(LlmException ex) => ex switch
    {
        LlmTransportException   => "LLM unreachable",
        LlmAuthException        => "LLM authentication failed",
        LlmRateLimitedException r =>
            r.RetryAfter is { } ra
                ? string.Create(CultureInfo.InvariantCulture, $"Rate-limited (retry in {(int)ra.TotalSeconds}s)")
                : "Rate-limited",
        LlmCreditsExhaustedException => "LLM credits exhausted",
        LlmServerException      => "LLM server error",
        LlmContextOverflowException => "Sample too large for model context",
        // Provider refusal — surface the category when the provider taxonomy gave one.
        LlmContentPolicyException cp when !string.IsNullOrEmpty(cp.RefusalCategory)
            => string.Create(CultureInfo.InvariantCulture, $"Provider refused (content policy — {cp.RefusalCategory})"),
        LlmContentPolicyException => "Provider refused (content policy)",
        _ => "LLM unavailable",
    };

    private static LogTypeResult ParseResponse(string content, string fallbackType)
    {
        // Tolerates markdown fences despite the prompt: for a reply "```json\n{...}\n```",
        // everything up to the first newline is dropped, then the trailing three backticks are
        // removed.
        var stripped = content.AsSpan().Trim();

        if (stripped.StartsWith("```", StringComparison.Ordinal))
        {
            // An opening fence with no newline is left in place, and the parse then fails into the
            // fallback result.
            var firstNewline = stripped.IndexOf('\n');
            if (firstNewline >= 0)
                stripped = stripped[(firstNewline + 1)..];
        }
        if (stripped.EndsWith("```", StringComparison.Ordinal))
            stripped = stripped[..^3].TrimEnd();

        try
        {
            using var doc = JsonDocument.Parse(stripped.ToString());
            var root = doc.RootElement;

            // A reply missing any of the three properties gets the fallback label and 0.0
            // confidence.
            if (!root.TryGetProperty("logType", out var logTypeEl) ||
                !root.TryGetProperty("description", out var descEl) ||
                !root.TryGetProperty("confidence", out var confEl))
            {
                return new LogTypeResult(fallbackType, "Could not parse detection result", 0.0);
            }

            // GetString and GetDouble throw InvalidOperationException on the wrong JSON kind, for
            // example a numeric logType; the catch below turns that into the fallback. A JSON null
            // logType keeps the base format as the label.
            var logType = logTypeEl.GetString() ?? fallbackType;
            var description = descEl.GetString() ?? string.Empty;
            var confidence = confEl.GetDouble();

            // Out-of-range values are pinned, so 1.3 becomes 1.0 and -0.2 becomes 0.0.
            return new LogTypeResult(logType, description, Math.Clamp(confidence, 0.0, 1.0));
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            // This fallback carries no SkipReason, so its 0.0 confidence still triggers the
            // extended sample when the initial sample was full.
            return new LogTypeResult(fallbackType, "Could not parse detection result", 0.0);
        }
    }

    private static async Task<IReadOnlyList<string>> ReadSampleAsync(
        string filePath,
        int count,
        CancellationToken ct)
    {
        var lines = new List<string>(count);
        try
        {
            using var reader = new StreamReader(filePath);
            // Blank and whitespace-only lines are skipped and do not count, so count is the number
            // of non-blank lines. Reading stops early at end of file.
            while (!reader.EndOfStream && lines.Count < count)
            {
                ct.ThrowIfCancellationRequested();
                var line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(line))
                    lines.Add(line);
            }
        }
        catch (IOException)
        {
            // File not found or unreadable — return empty sample
        }
        // After an IOException, such as a missing file, this returns whatever was gathered before
        // it, possibly nothing.
        return lines;
    }
}
