using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Garneno.Llm;

namespace Garneno.App.Bench;

/// <summary>
/// Deterministic, test-scoped <see cref="ILLMProvider"/> for <c>--loadbench</c>. It implements
/// ONLY the LLM provider seam — never a privacy/redaction seam and never
/// credentials. Only explicitly supplied LLM behaviors are injected; malformed or
/// unexpected fake LLM responses intentionally drive the production fallback paths
/// unchanged.
///
/// Every canned reply is a pure function of the prompt text, so the Phase A →
/// Vault → Phase B workflow and every derived key are reproducible on any
/// machine — the property the cache keys depend on. Each dispatch bumps per-purpose call
/// counters and tracks per-purpose and global in-flight counts (delayed by
/// <see cref="BenchFakeLlmLatencies"/>) for the harness's metrics.
///
/// This lives in the release app (not <c>Garneno.Llm.Tests</c>) because the
/// CLI-argument-gated <see cref="LoadBench"/> runmode is its only caller; it
/// references nothing from the test assemblies.
/// </summary>
internal sealed partial class BenchFakeLlmProvider : ILLMProvider
{
    /// <param name="latencies">Injected per-purpose latencies; defaults to none.</param>
    public BenchFakeLlmProvider(BenchFakeLlmLatencies? latencies = null)
    {
        // Null means no injected delays, so every call completes without awaiting.
        _latencies = latencies ?? BenchFakeLlmLatencies.None;
        _counters = new();
        _recorded = new();
    }

    /// <summary>
    /// DefaultModel and every response report the same fake model id, so downstream code sees one
    /// model throughout.
    /// </summary>
    public string ProviderName => "bench-fake";
    public string DefaultModel => FakeModelId;

    /// <summary>Total model-by-id dispatches so far, across all purposes.</summary>
    public int TotalCalls => _counters.Values.Sum(c => c.Calls);

    /// <summary>Max number of concurrently in-flight calls observed, across all purposes.</summary>
    public int GlobalInFlightHighWater => Volatile.Read(ref _globalInFlightHighWater);

    /// <summary>Bodies of every dispatch, in arrival order (for prompt-fingerprint assertions).</summary>
    public IReadOnlyList<BenchRecordedCall> RecordedCalls => [.. _recorded];

    /// <summary>Completed + in-flight dispatches attributed to <paramref name="purpose"/>.</summary>
    public int CallsFor(LlmPurpose purpose) =>
        _counters.TryGetValue(purpose, out var c) ? c.Calls : 0;

    /// <summary>Max number of concurrently in-flight calls observed for <paramref name="purpose"/>.</summary>
    public int InFlightHighWaterFor(LlmPurpose purpose) =>
        _counters.TryGetValue(purpose, out var c) ? c.HighWater : 0;

    public Task<LlmResponse> CompleteAsync(
        string systemPrompt,
        IReadOnlyList<ChatMessage> messages,
        string? model = null,
        int maxOutputTokens = 4096,
        LlmRequestOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // An explicit Purpose on the request options wins (the privacy-ladder
        // scan request carries LlmPurpose.Privacy while staying model-by-id).
        // Otherwise classify the production load-pipeline shapes: both live
        // load-pipeline callers (LogTypeDetectionCoordinator,
        // LogPlaybookDerivationCoordinator) pass no options, so they classify by
        // system prompt — detection and playbook synthesis keep DISTINCT fake
        // behaviors, which the Vault's prompt_hash keys depend on.
        var purpose = options?.Purpose is { } p ? p : ClassifyBySystemPrompt(systemPrompt);
        // maxOutputTokens is passed through but the canned reply ignores it; the reply length
        // never depends on the requested limit.
        return CompleteAsync(
            purpose, systemPrompt, messages, maxOutputTokensOverride: maxOutputTokens, options, cancellationToken);
    }

    public async Task<LlmResponse> CompleteAsync(
        LlmPurpose purpose,
        string systemPrompt,
        IReadOnlyList<ChatMessage> messages,
        int? maxOutputTokensOverride = null,
        LlmRequestOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(messages);
        // Messages are joined with '\n' in order; detection, synthesis and the shape label all
        // read this joined text, so changing the separator changes every derived key.
        var userContent = string.Join('\n', messages.Select(m => m.Content));
        // The reply is built before anything is recorded or counted, so a call that throws on an
        // unrecognized shape or purpose leaves no recorded body and no counter entry.
        var reply = BuildCannedReply(purpose, userContent);

        _recorded.Enqueue(new BenchRecordedCall(purpose, systemPrompt, userContent));
        // GetOrAdd may run the factory more than once under contention, but only one counter is
        // stored, so all callers for a purpose share it.
        var counter = _counters.GetOrAdd(purpose, _ => new PurposeCounter());
        // Calls and in-flight counts are raised before the delay so concurrent callers waiting in
        // Task.Delay are all counted in the high-water marks.
        counter.Enter();
        RaiseHighWater(ref _globalInFlightHighWater, Interlocked.Increment(ref _globalInFlight));
        try
        {
            // Only a positive latency awaits; zero or negative values return at once without
            // yielding, and cancellation is only observed during the delay.
            var delay = _latencies.For(purpose);
            if (delay > TimeSpan.Zero)
                await Task.Delay(delay, cancellationToken).ConfigureAwait(false);

            return new LlmResponse(
                Content: reply,
                StopReason: "end_turn",
                Usage: new TokenUsage(EstimateTokens(userContent), EstimateTokens(reply), 0, 0),
                ToolCalls: null,
                Citations: null,
                ModelId: FakeModelId);
        }
        finally
        {
            // Runs even when the delay is cancelled, so in-flight counts always return to their
            // prior value and later high-water readings stay accurate.
            Interlocked.Decrement(ref _globalInFlight);
            counter.Exit();
        }
    }

    private static void RaiseHighWater(ref int highWater, int observed)
    {
        // Volatile read gives the starting value; the loop below decides whether it must be
        // replaced.
        var current = Volatile.Read(ref highWater);
        while (observed > current)
        {
            // Compare-and-swap loop: another thread may raise the mark between the read and the
            // write, so retry with the value it saw until ours is no longer higher or the swap
            // lands. The mark only ever grows.
            var seen = Interlocked.CompareExchange(ref highWater, observed, current);
            if (seen == current) break;
            current = seen;
        }
    }

    /// <summary>
    /// Rough four-characters-per-token estimate with a floor of one, so an empty prompt still
    /// reports one input token; 10 characters report 2.
    /// </summary>
    private static int EstimateTokens(string text) => Math.Max(1, text.Length / 4);

    /// <summary>
    /// Classifies a no-options call by system-prompt shape. Matchers are ordered
    /// by specificity so no marker is ambiguous even if a prompt mentions another
    /// caller's vocabulary. An UNRECOGNIZED shape throws rather than defaulting:
    /// the bench must fail closed on any prompt shape —
    /// present or future — that it has no deterministic canned behavior for.
    /// </summary>
    private static LlmPurpose ClassifyBySystemPrompt(string? systemPrompt) =>
        systemPrompt switch
        {
            // LogTypeDetectionCoordinator.DetectAsync — single-shot classifier.
            { } s when s.Contains("identify its specific type", StringComparison.Ordinal)
                => LlmPurpose.LogTypeDetection,

            // LogPlaybookDerivationCoordinator.DeriveAsync — playbook synthesis.
            { } s when s.Contains("derive an analysis playbook", StringComparison.Ordinal)
                => LlmPurpose.PlaybookSynthesis,

            // HaikuFirstPassAnalyzer.SystemPromptPrefix.
            { } s when s.Contains("findings cards", StringComparison.Ordinal)
                => LlmPurpose.FirstPassDraft,

            // TaglineService.SystemPrompt — sent model-by-id (purpose: null).
            { } s when s.Contains("tagline", StringComparison.Ordinal)
                => LlmPurpose.TaglineGeneration,

            _ => throw new InvalidOperationException(
                "BenchFakeLlmProvider: model-by-id call whose system prompt matches no "
                + "known load-pipeline caller and whose options carry no purpose. The "
                + "bench fails closed on unrecognized request shapes instead of returning "
                + "a canned success."),
        };

    /// <summary>
    /// Deterministic reply per purpose. Detection and synthesis replies are keyed
    /// to the call's own content so distinct content yields distinct derived keys
    /// and distinct prompt hashes.
    /// </summary>
    private static string BuildCannedReply(LlmPurpose purpose, string userContent) =>
        purpose switch
        {
            LlmPurpose.LogTypeDetection or LlmPurpose.Classify => BuildDetectionReply(userContent),
            LlmPurpose.PlaybookSynthesis => BuildSynthesisReply(userContent),
            LlmPurpose.FirstPassDraft or LlmPurpose.FirstPass => BuildFirstPassReply(),
            LlmPurpose.TaglineGeneration => TaglineReply,
            _ => throw new InvalidOperationException(
                $"BenchFakeLlmProvider: unexpected purpose '{purpose}'. The load pipeline "
                + "calls LogTypeDetection / PlaybookSynthesis / FirstPassAnalysis (and "
                + "TaglineGeneration at startup); the bench fails closed on anything else."),
        };

    private static string BuildDetectionReply(string userContent)
    {
        // Fail closed on prompt-shape drift: fire ONLY when the call is the
        // detection prompt (its "Detected format:" / "Sample N" lines are the
        // structural markers). A format-agnostic canned label for an
        // unrecognized prompt would be the "catch-all success" this provider
        // exists to avoid — throw loudly instead.
        bool looksLikeDetection = userContent.Contains("Detected format:", StringComparison.Ordinal)
            && userContent.Contains("Sample", StringComparison.Ordinal);
        // Both markers must be present; the check is ordinal, so a differently cased prompt also
        // fails closed.
        if (!looksLikeDetection)
            throw new InvalidOperationException(
                "BenchFakeLlmProvider: LogTypeDetection call whose prompt lacks the "
                + "detector's 'Detected format:' / 'Sample' structure — unrecognized "
                + "request shape (fail closed).");
        var label = DeriveShapeLabel(userContent);
        // The label is a fixed-prefix ASCII string with no quotes or backslashes, so concatenating
        // it into the JSON needs no escaping.
        return "{\"logType\": \"" + label
            + "\", \"description\": \"Deterministic bench classification.\", \"confidence\": 0.97}";
    }

    private static string BuildSynthesisReply(string userContent)
    {
        // Synthesis uses the same label derivation as detection, so one log's detection type and
        // playbook key agree.
        var label = DeriveShapeLabel(userContent);
        // The key is shape-bearing: the V2 content key canonicalises only masked
        // numeric tokens (never words), so a fixed string here would collide for
        // difference-only benchmark logs and serve one log's entry to another.
        return $$"""
            {
              "insufficient": false,
              "key": "{{label}}",
              "displayName": "Bench {{label}}",
              "aliases": [],
              "promptAddendum": "Deterministic bench playbook for load benchmarking. Treat repeated authentication failures as noteworthy and summarize bursts rather than individual lines.",
              "knownIssues": [],
              "correlationHints": [],
              "severityPriors": [],
              "suggestedFollowUps": []
            }
            """;
    }

    /// <summary>
    /// Identical for every call regardless of content, so first-pass output never varies between
    /// runs.
    /// </summary>
    private static string BuildFirstPassReply() =>
        """
        [
          {
            "id": "bench0001",
            "title": "Bench synthetic finding",
            "icon": "i",
            "markdown": "Deterministic finding emitted by the loadbench fake transport. Repeated authentication failures were summarized for benchmark purposes.",
            "citations": [],
            "suggestedQuestions": [],
            "scope": "SingleSource"
          }
        ]
        """;

    /// <summary>
    /// Fixed text, unaffected by any prompt.
    /// </summary>
    private const string TaglineReply = "Devouring your logs, byte by byte.";

    /// <summary>
    /// Benchmark shape probe: a prompt carrying a "bench-shape-&lt;tag&gt;" marker
    /// gets that deterministic shape label, so differently shaped logs get
    /// DISTINCT keys while an unmodified replay still matches. Prompts without
    /// the probe fall back to a short content hash. The prefix is fixed and
    /// ASCII so canned keys stay normalizer-stable and reproducible.
    /// </summary>
    [GeneratedRegex(@"bench[-_ ]shape[-_ ](?<shape>[a-z]{1,8})",
        RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking)]
    private static partial Regex ShapeMarker();

    internal static string DeriveShapeLabel(string userContent)
    {
        var marker = ShapeMarker().Match(userContent);
        // The regex only admits one to eight lowercase ASCII letters, so a marker label is always
        // "bench-shape-" plus that tag; "bench_shape_auth" becomes "bench-shape-auth".
        if (marker.Success)
            return $"bench-shape-{marker.Groups["shape"].Value}";

        // Fallback when no marker is present: the same content always hashes to the same eight
        // chars, so replays reproduce the key while different content almost always differs.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(userContent));
        var chars = new char[8];
        for (var i = 0; i < chars.Length; i++)
        {
            // Each hash byte gives two nibbles, high first, so eight chars use the first four
            // bytes. Each nibble maps to 'a'..'p', so the label stays lowercase ASCII; a leading
            // byte 0x3C yields "dm" for its two chars.
            var nibble = (i % 2 == 0 ? bytes[i / 2] >> 4 : bytes[i / 2]) & 0xF;
            chars[i] = (char)('a' + nibble);
        }
        return "bench-derived-" + new string(chars);
    }

    /// <summary>Per-purpose dispatch counter + in-flight high-water.</summary>
    private sealed partial class PurposeCounter
    {
        public int Calls => Volatile.Read(ref _calls);
        public int HighWater => Volatile.Read(ref _highWater);

        public void Enter()
        {
            // Calls counts every entry and is never decremented, so CallsFor includes both
            // completed and still in-flight dispatches.
            Interlocked.Increment(ref _calls);
            RaiseHighWater(ref _highWater, Interlocked.Increment(ref _inFlight));
        }

        /// <summary>
        /// Only the in-flight count drops; the high-water mark keeps the maximum seen.
        /// </summary>
        public void Exit() => Interlocked.Decrement(ref _inFlight);
    }
}
