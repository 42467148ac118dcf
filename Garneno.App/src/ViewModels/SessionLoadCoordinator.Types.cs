using System.Collections.Concurrent;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Garneno.Agent.Analysis;
using Garneno.Analytics;
using Garneno.App.Operations;
using Garneno.Config;
using Garneno.Core.Diagnostics;
using Garneno.Core.Models;
using Garneno.Llm.Pricing;
using Garneno.Llm.Sanitizing;
using Garneno.Projects;
using Garneno.Time;
using Garneno.WindowsDump;
using Garneno.Workflows;

namespace Garneno.App.ViewModels;

/// <summary>
/// Loads and detects a session's sources in the background. Owns the parse/detect
/// cancellation tokens and the background/UI dispatchers; reports back to the
/// view-model through delegates that capture UI-collection state, log appenders,
/// and the analysis/session-persistence hooks.
/// </summary>
public sealed partial class SessionLoadCoordinator : ObservableObject
{
    /// <summary>The analysis-relevant evidence read from a session's sources: templates, example
    /// lines, time range, line count, severity breakdown, and entity types.</summary>
    private sealed partial record SynthesisEvidence;

    /// <summary>An <see cref="IProgress{T}"/> that invokes its handler inline, on the
    /// reporting thread, so progress events land in the order they are reported.</summary>
    private sealed class SyncProgress<T>(Action<T> handler) : IProgress<T>
    {
        /// <summary>
        /// The handler runs inline on the reporting thread; nothing here marshals it to the UI
        /// thread.
        /// </summary>
        public void Report(T value) => handler(value);
    }

    /// <summary>The detection stage's shape-dedupe accounting, accumulated from the per-source
    /// detector completions (a detector can run on a background dispatcher thread) and read by
    /// the load's finally block once every detection task has been awaited.</summary>
    private sealed class DetectionStageSummary
    {
        private int _detectorCalls, _llmCalls, _deterministicCalls;

        /// <summary>
        /// Volatile reads pair with the interlocked writes, so a reader on another thread sees the
        /// latest counts without tearing.
        /// </summary>
        public int DetectorCalls => Volatile.Read(in _detectorCalls);

        public int LlmCalls => Volatile.Read(in _llmCalls);

        public int DeterministicCalls => Volatile.Read(in _deterministicCalls);

        public bool DedupeRan { get; private set; }

        public int UniqueShapes { get; private set; }

        public int CacheHits { get; private set; }

        public int PersistentHits { get; private set; }

        public int RetriedShapes { get; private set; }

        public int FailedShapes { get; private set; }

        public void CountDetectorCall(bool deterministic)
        {
            // Every call bumps the total and exactly one of the two kinds, so DetectorCalls equals
            // LlmCalls plus DeterministicCalls when only this method has run.
            Interlocked.Increment(ref _detectorCalls);
            if (deterministic)
            {
                Interlocked.Increment(ref _deterministicCalls);
            }
            else
            {
                Interlocked.Increment(ref _llmCalls);
            }
        }

        public void RecordDedupe(DetectionDedupeReport report)
        {
            // DedupeRan and the shape counts below are plain writes, not interlocked; they are
            // read only once every detection task has been awaited.
            DedupeRan = true;
            // Deltas are added, not assigned, so calls counted per source before the dedupe report
            // stay in the totals.
            Interlocked.Add(ref _detectorCalls, report.DetectorCalls);
            Interlocked.Add(ref _llmCalls, report.LlmCalls);
            Interlocked.Add(ref _deterministicCalls, report.DeterministicCalls);
            // The shape counts are overwritten, not summed, so a second report replaces the first
            // one's values.
            UniqueShapes = report.UniqueShapes;
            CacheHits = report.CacheHits;
            PersistentHits = report.PersistentHits;
            RetriedShapes = report.RetriedShapes;
            FailedShapes = report.FailedShapes;
        }
    }

    /// <summary>Per-source working record for the detection stage: the dataset under
    /// detection, its displayed item, whether the fallback extension rules already
    /// assigned a type, and the outcome the detector settled on.</summary>
    private sealed class DetectionWork(LogSource source, SourceDisplayItem item, bool alreadyDetected)
    {
        public LogSource Source => source;

        public SourceDisplayItem Item => item;

        public bool AlreadyDetected => alreadyDetected;

        /// <summary>
        /// Null until the detector settles on a result for this source.
        /// </summary>
        public DetectionOutcome? Outcome { get; set; }
    }

    /// <summary>What one source's detection produced: the chosen type (empty when the
    /// source stays unresolved), the confidence, the skip reason, and — when the
    /// shape-dedupe plan resolved the file from cache — the canonical source it shares
    /// a result with and whether that result came off the persistent cache.</summary>
    private sealed record DetectionOutcome(string LogType, double Confidence, string SkipReason, bool Failed,
        string? ShapeKey = null, string? SharedFrom = null, bool FromPersistentCache = false,
        string? Description = null);

    /// <summary>Folds per-file parse progress from the parallel detection workers into a
    /// workspace-wide aggregate, all under one lock: each file reports its own cumulative
    /// line count, which is recorded by path and re-summed, and bytes accumulate from
    /// per-file deltas.</summary>
    private sealed class ParseProgressAggregate
    {
        /// <summary>
        /// All members below are plain properties; every read and write must hold this lock, since
        /// the detection workers report in parallel.
        /// </summary>
        public Lock Gate { get; } = new();

        /// <summary>
        /// Keyed by path ignoring case, so two reports for the same file that differ only in letter
        /// case update one entry instead of being counted twice.
        /// </summary>
        public Dictionary<string, long> LinesByPath { get; } =
            new(StringComparer.OrdinalIgnoreCase);

        public int FilesDone { get; set; }

        public long TotalLines { get; set; }

        public long BytesDone { get; set; }

        public string? CurrentFile { get; set; }

        public long LastDetailTimestamp { get; set; }
    }

    /// <summary>Owns the inter-file heartbeat timer for a session load;
    /// <see cref="Dispose"/> disposes the wrapped <see cref="ITimer"/>. Dispose is idempotent.</summary>
    private sealed class HeartbeatTicker : IDisposable
    {
        private readonly ITimer _timer;
        private int _disposed;

        public HeartbeatTicker(ITimer timer) => _timer = timer;

        public void Dispose()
        {
            // Exchange lets only the first caller through, so a second or concurrent Dispose never
            // disposes the timer twice.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            _timer.Dispose();
        }
    }

    /// <summary>A no-op <see cref="IModelPricingResolver"/>: every wire id resolves to no
    /// rates and the catalog is empty.</summary>
    private sealed class UnpricedPricingResolver : IModelPricingResolver
    {
        public static UnpricedPricingResolver Instance { get; } = new();

        /// <summary>
        /// MinValue marks a catalog that was never loaded, so any freshness check treats it as
        /// oldest.
        /// </summary>
        public DateTimeOffset CatalogUpdatedUtc => DateTimeOffset.MinValue;

        public string SourceLabel => "no pricing resolver wired (test construction)";

        /// <summary>
        /// Null means no ceiling rates exist, so no conservative upper bound can be computed from
        /// this resolver.
        /// </summary>
        public ConservativeCeilingRates? ConservativeCeilingRates => null;

        public ModelRates? Resolve(string wireModelId)
        {
            // Rejects a null, empty or whitespace id even though no id ever resolves, so callers
            // get the same argument rule as a real resolver.
            ArgumentException.ThrowIfNullOrWhiteSpace(wireModelId);
            return null;
        }
    }

    /// <summary>An archive or explicit-path selection after seekable zips/tars have been
    /// replaced by extracted members, plus per-source display names for members whose
    /// extracted basename would otherwise lose archive provenance.</summary>
    private sealed record ExpandedArchives(
        IReadOnlyList<string> Paths,
        IReadOnlyDictionary<string, string> DisplayNameOverrides,
        IReadOnlyList<AnalysisWarning> Warnings,
        int FailedArchiveCount = 0,
        IReadOnlyList<ConfigLoadRequest>? ConfigRequests = null,
        IReadOnlyList<ArchiveSkippedFiles>? SkippedByArchive = null,
        IReadOnlyDictionary<string, string>? MemberParentArchives = null,
        IReadOnlyList<string>? DumpPaths = null);

    /// <summary>Internal so tests can pin the coordinator's grouping behavior in
    /// isolation; production callers reach it through <see cref="ExpandedArchives"/>.</summary>
    internal sealed record ArchiveSkippedFiles(string ArchiveDisplayName, IReadOnlyList<SkippedFile> SkippedFiles);

    /// <summary>Short result of classifying user-selected paths before loading: which
    /// paths are seekable zip/tar archives to expand (order preserved), which are plain
    /// log files, which are named like a supported archive but carry foreign bytes the
    /// signature check rejected, which are supported-looking archives whose format
    /// support cannot be confirmed, which are OOXML document containers the dump scan
    /// cannot read, the notable warnings, and the per-file reasons behind the misnamed
    /// and unsupported-containing counts.</summary>
    internal sealed partial record ArchiveClassification(
        IReadOnlyList<string> Archives,
        IReadOnlyList<string> Passthrough,
        IReadOnlyList<string> Warnings,
        IReadOnlyList<(string Path, string Reason)> MisnamedArchives,
        IReadOnlyList<(string Path, string Reason)> UnsupportedArchives,
        IReadOnlyList<(string Path, string Reason)> OfficeDocuments);
}
