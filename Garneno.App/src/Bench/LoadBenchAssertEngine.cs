using System.Globalization;
using System.Text.RegularExpressions;

namespace Garneno.App.Bench;

/// <summary>
/// Evaluates <see cref="LoadBenchEvidence"/> into named PASS/FAIL asserts.
/// Every assert is evaluated unconditionally and reported — a
/// missing root node is a <b>failure</b>, never a silent green, and the
/// tokenizer invariant is asserted on the raw values (IPs, URLs, etc.) and on the
/// RFC fiction-range tokens that prove the graph really carried the decorator.
/// </summary>
internal static partial class LoadBenchAssertEngine
{
    /// <summary>The wire-side detection of the documented fiction ranges (RFC 5737 / 3849 / 2606).</summary>
    [System.Text.RegularExpressions.GeneratedRegex(
        @"(192\.0\.2\.|198\.51\.100\.|203\.0\.113\.|2001:db8:|example\.(com|org|net))",
        RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking)]
    private static partial Regex FictionToken();

    public static IReadOnlyList<LoadBenchAssertResult> Evaluate(LoadBenchEvidence evidence)
    {
        ArgumentNullException.ThrowIfNull(evidence);

        // These two results are added on every run, whatever the mode or expectations, so the
        // output always includes at least them.
        var results = new List<LoadBenchAssertResult>
        {
            new("root-load-node-harvested", evidence.RootHarvested, evidence.RootHarvested
                ? "root 'load' phase node present in the audit sink"
                : "root 'load' phase node NEVER appeared — a missing node is a failure, not a silent green"),
            // Teardown: the UI runner's top-level exceptions must be SEEN (they
            // previously replaced the window content silently and `tools\bench.ps1`
            // reused results/garneno-bench-ui.json from an earlier run). A recorded
            // teardown fault fails the bench; it still surfaces on stderr regardless.
            new("headless-session-teardown-clean", evidence.SessionTeardownFault is null,
                evidence.SessionTeardownFault is null
                    ? "headless UI session closed cleanly after the load"
                    : "headless session teardown faulted after the load completed: "
                      + evidence.SessionTeardownFault + " (stack on stderr)"),
        };

        // Phase names are matched case-sensitively. Duplicate node names collapse to a single
        // entry, because presence is all that is checked here.
        var harvested = new HashSet<string>(StringComparer.Ordinal);
        foreach (var record in evidence.Phases)
        {
            harvested.Add(record.Name);
        }

        foreach (var expected in evidence.ExpectedPhases)
        {
            // A `|`-separated list entry is an alternation — the real stage has
            // ONE node for the task, and which stable class it carries depends
            // on the measured key, not the harness.
            var present = expected.Split('|', StringSplitOptions.RemoveEmptyEntries).Any(harvested.Contains);
            var detail = present
                ? $"phase node '{expected}' present"
                : $"phase node '{expected}' MISSING (present: {string.Join(", ", harvested.Order(StringComparer.Ordinal))})";
            results.Add(new LoadBenchAssertResult($"phase-present:{expected}", present, detail));
        }

        // Warm-root gate: --warm-expect-primed demands a LIVE cache at
        // the root (the bench host's cache wiring must be real, the populate
        // run's persist path must have worked) and --warm-expect-page demands
        // the observable preflight-all → enqueue → phase-entry edge.
        if (evidence.ExpectedMinPriorPersistedLabels is { } requiredPrior)
        {
            // Inclusive minimum: if the requirement is 5, then 5 labels pass and 4 fail.
            var primed = evidence.PriorPersistedDetectionLabels >= requiredPrior;
            results.Add(new LoadBenchAssertResult(
                "warm-root-primed",
                primed,
                string.Create(CultureInfo.InvariantCulture,
                    $"persisted detection labels pre-run={evidence.PriorPersistedDetectionLabels}, required >= {requiredPrior} (--warm-expect-primed: the populate run must have left a live durable cache — a cold root here means the persist path or the bench host's cache wiring is dead)")));
        }

        if (evidence.ExpectedPreflightProbeOpens is { } expectedProbeOpens)
        {
            // Takes the first node named "preflight". If it is absent, both counters read null and
            // the asserts below fail.
            var preflight = evidence.Phases.FirstOrDefault(r =>
                string.Equals(r.Name, "preflight", StringComparison.Ordinal));
            var probeOpens = DetailInt(preflight?.Detail, "probeOpens");
            results.Add(new LoadBenchAssertResult(
                "preflight-probe-opens-match-files",
                probeOpens == expectedProbeOpens,
                probeOpens is { } po
                    ? string.Create(CultureInfo.InvariantCulture,
                        $"probeOpens={probeOpens}, expected={expectedProbeOpens} (one content-open per original file — never two serial touches, never a silent skip)")
                    : "preflight node missing or carries no probe counters"));
            // Parallelism must be OBSERVED (the recorder is completion-ordered
            // and wall-clock-blind) — floored at 8 files so a sequential probe
            // cannot peak above 1.
            if (expectedProbeOpens >= 8)
            {
                // A null peak fails "is >= 2" and prints as empty in the detail.
                var peak = DetailInt(preflight?.Detail, "peakWorkers");
                results.Add(new LoadBenchAssertResult(
                    "preflight-parallelism-observed",
                    peak is >= 2,
                    $"preflight peakWorkers={peak} (work-owned counter; expected >= 2 — the bounded-parallel fan-out must actually overlap)"));
            }
        }
        else
        {
            // Recorded as passing, so a corpus with no probe expectation still reports that these
            // asserts were skipped.
            results.Add(new LoadBenchAssertResult(
                "preflight-asserts-skipped",
                true,
                "--dir corpus: no probe-open expectation — preflight probeOpens/peakWorkers asserts not evaluated (informational)"));
        }

        // Every assert from here on depends on the fake transport's wire capture and counters. A
        // run against a real transport returns only the root, teardown, phase and preflight
        // results.
        if (!evidence.FakeMode)
        {
            return results;
        }

        // Tokenizer proof: no observed raw value reached a prompt, of either purpose.
        var rawLeaks = new List<string>();
        foreach (var call in evidence.WireCalls)
        {
            foreach (var raw in evidence.WireProbeRawValues)
            {
                // Ordinal substring match against both the user content and the optional system
                // prompt. Each (call, raw value) pair that matches is one entry, so a value seen
                // in three prompts is listed three times.
                if (call.UserContent.Contains(raw, StringComparison.Ordinal)
                    || (call.SystemPrompt?.Contains(raw, StringComparison.Ordinal) ?? false))
                {
                    rawLeaks.Add($"'{raw}' reached the transport in a {call.Purpose} prompt");
                }
            }
        }

        results.Add(new LoadBenchAssertResult(
            "tokenizer-raw-values-absent",
            rawLeaks.Count == 0,
            rawLeaks.Count == 0
                ? $"0 raw seeded values across {evidence.WireCalls.Count} wire prompts"
                : string.Join("; ", rawLeaks.Take(5))));

        // Positive control: with seeded corpus raw values, the fiction-range
        // substitutes MUST be on the wire — otherwise the decorator is missing
        // from the measured graph and "zero raw leaks" would be a vacuous pass.
        if (evidence.WireProbeRawValues.Count > 0)
        {
            // This only runs when raw values were seeded. With none seeded, there are no
            // substitutes to expect, so a missing fiction token is not a failure.
            var hasAnonymized = evidence.WireCalls.Any(c =>
                FictionToken().IsMatch(c.UserContent)
                || (c.SystemPrompt is not null && FictionToken().IsMatch(c.SystemPrompt)));
            results.Add(new LoadBenchAssertResult(
                "tokenizer-fiction-tokens-present",
                hasAnonymized,
                hasAnonymized
                    ? "RFC 5737 / 2001:db8:: / example.com tokens observed on the wire"
                    : "no fiction-range token in any wire prompt — the tokenizer decorator is missing from the measured graph"));
        }

        // One recorder audit entry per fake call (the recorder↔bench corroboration;
        // also what keeps the live-config insight pages' Veritas evidence gate green).
        var auditMatches = evidence.AuditLlmCallEntries == evidence.TotalFakeCalls;
        results.Add(new LoadBenchAssertResult(
            "recorder-audit-count-matches-fake-calls",
            auditMatches,
            $"llm/call audit entries={evidence.AuditLlmCallEntries}, fake calls={evidence.TotalFakeCalls}"));

        // The rate limit: the fake's high-water is what actually executed.
        var clampHeld = evidence.GlobalInFlightHighWater >= 1
            && evidence.GlobalInFlightHighWater <= evidence.GateParallelism;
        results.Add(new LoadBenchAssertResult(
            "gate-in-flight-clamped",
            clampHeld,
            $"global in-flight high-water={evidence.GlobalInFlightHighWater}, gate parallelism={evidence.GateParallelism}"));

        // CHECK 7: the fake server was actually hit at all.
        var fakeHit = evidence.TransportCreateCalls >= 1 && evidence.TotalFakeCalls >= 1;
        results.Add(new LoadBenchAssertResult(
            "fake-transport-observed",
            fakeHit,
            $"transport factory create calls={evidence.TransportCreateCalls}, fake calls served={evidence.TotalFakeCalls}"));

        // CHECK 1: one detection call per unique shape (canned confidence
        // disables the low-confidence retry, so the floor is exact), with the
        // fan-out OBSERVED (the recorder is completion-ordered and wall-clock-blind).
        if (evidence.ExpectedDetectionCalls is { } expectedDetection)
        {
            var detectionExact = evidence.DetectionCalls == expectedDetection;
            results.Add(new LoadBenchAssertResult(
                "detection-calls-match-unique-shapes",
                detectionExact,
                $"detection calls={evidence.DetectionCalls}, expected={expectedDetection} (#1074 dedupe: one call per unique shape, 0 when the persistent cache is primed; canned confidence 0.97 disables the low-confidence retry)"));
            // With fewer than 8 detection calls, or a gate of 1, a peak of 1 is legitimate. The
            // overlap check is only added when concurrency is both possible and likely to be seen.
            if (expectedDetection >= 8 && evidence.GateParallelism >= 2)
            {
                var parallelJoined = evidence.DetectionInFlightHighWater >= 2;
                results.Add(new LoadBenchAssertResult(
                    "detection-parallelism-observed",
                    parallelJoined,
                    $"detection in-flight high-water={evidence.DetectionInFlightHighWater} (work-owned counter; expected >= 2)"));
            }
        }

        // Dedupe accounting (cold runs): the type-detection stage summary
        // counters must agree with the corpus and with the fake's own tally —
        // every unique shape one LLM call, every duplicate a memory hit, the
        // persistent cache empty.
        if (evidence.ExpectedUniqueShapes is { } expectedUnique)
        {
            var detectionSpan = evidence.Phases.FirstOrDefault(r =>
                string.Equals(r.Name, "type-detection", StringComparison.Ordinal));
            var unique = DetailInt(detectionSpan?.Detail, "uniqueShapes");
            var cacheHits = DetailInt(detectionSpan?.Detail, "cacheHits");
            var persistent = DetailInt(detectionSpan?.Detail, "persistentHits");
            var failed = DetailInt(detectionSpan?.Detail, "failedShapes");
            var llmCalls = DetailInt(detectionSpan?.Detail, "llmCalls");
            // Every counter must match, and each may be null. If the type-detection node is
            // absent, all five are null, so this is false and the detail takes the "missing"
            // branch.
            var dedupeHolds = unique == expectedUnique
                && cacheHits == evidence.ExpectedDetectionCacheHits
                && persistent == evidence.ExpectedPersistentHits
                && failed == 0
                && llmCalls == evidence.DetectionCalls;
            results.Add(new LoadBenchAssertResult(
                "detection-dedupe-stage-summary",
                dedupeHolds,
                detectionSpan is null
                    ? "type-detection node missing or carries no stage summary"
                    : $"uniqueShapes={DetailInt(detectionSpan.Detail, "uniqueShapes")} (expected {expectedUnique}), cacheHits={DetailInt(detectionSpan.Detail, "cacheHits")} (expected {evidence.ExpectedDetectionCacheHits}), persistentHits={DetailInt(detectionSpan.Detail, "persistentHits")} (expected {evidence.ExpectedPersistentHits}), failedShapes={DetailInt(detectionSpan.Detail, "failedShapes")} (expected 0), llmCalls={DetailInt(detectionSpan.Detail, "llmCalls")} (must equal fake detection calls {evidence.DetectionCalls})"));
        }

        // CHECK 2: same-family co-clustering — the planner groups by the
        // DETECTED FAMILY, so the wire call count is exactly one per shape
        // family. (The earlier form `full-fuel == ceil(files/12)` was a
        // mirage: only 4 families detect, so that formula would read 1, not 8.)
        if (evidence.ExpectedFirstPassGroups is { } expectedGroups)
        {
            // A null first-pass count on the evidence never equals the expected group count, so it
            // fails.
            var firstPassExact = evidence.FirstPassCalls == expectedGroups;
            results.Add(new LoadBenchAssertResult(
                "first-pass-groups-match-shapes",
                firstPassExact,
                $"first-pass calls={evidence.FirstPassCalls}, expected groups={expectedGroups} (the planner groups by detected FAMILY — one group per shape family; NOT ceil(files/12))"));
        }

        if (evidence.ExpectedSynthesisCalls is { } expectedSynth)
        {
            var synthesisExact = evidence.SynthesisCalls == expectedSynth;
            results.Add(new LoadBenchAssertResult(
                "synthesis-calls-match-shapes",
                synthesisExact,
                $"synthesis calls={evidence.SynthesisCalls}, expected={expectedSynth} (one per unique detected label on a cold run)"));
        }

        // CHECK 4: the warm synthesis node must hold child
        // synthesize-type scopes.
        var synthesisWarm = evidence.Phases.FirstOrDefault(r =>
            string.Equals(r.Name, "synthesis-warm", StringComparison.Ordinal));
        // The warm-synthesis assert is added only when that node exists. Its absence adds no
        // result at all, unlike the expected-phase checks above.
        if (synthesisWarm is not null)
        {
            var warmSynthesisHoldsWork = synthesisWarm.PeakConcurrency >= 1;
            results.Add(new LoadBenchAssertResult(
                "synthesis-warm-peak-concurrency",
                warmSynthesisHoldsWork,
                $"synthesis-warm PeakConcurrency={synthesisWarm.PeakConcurrency} (child synthesize-type scopes must exist)"));
        }

        // The order of the results follows the order of evaluation above.
        return results;
    }

    /// <summary>
    /// Reads one integer counter from a phase node's detail map. It returns null when the map is
    /// missing, the key is absent, or the text isn't an invariant-culture integer, so "0" gives 0
    /// but "" or "1.5" gives null. Comparing null with an expected int is false, so a missing
    /// counter fails its assert instead of passing as zero.
    /// </summary>
    private static int? DetailInt(IReadOnlyDictionary<string, string>? detail, string key)
    {
        return detail is not null
            && detail.TryGetValue(key, out var raw)
            && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
                ? value
                : null;
    }
}
