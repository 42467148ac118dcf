using System.Globalization;
using Garneno.Core.Analysis;
using Garneno.Core.Models;

namespace Garneno.Agent.Analysis;

/// <summary>One first-pass analysis request covering a slice of the corpus.</summary>
public sealed record FirstPassChunk(SessionContext Context, string? Label);

/// <summary>
/// Partitions a large log corpus into bounded first-pass chunks that preserve cross-log
/// relationships.
///
/// The planner groups sources by their detected subtype family first (a correlated slice
/// of the corpus is far cheaper to reason about together than the same slice scattered
/// across sources), then greedily packs those families into chunks bounded by
/// <see cref="MaxSourcesPerChunk"/> and <see cref="MaxLinesPerChunk"/>.
///
/// Small or typical inputs (at or below
/// <see cref="LargeCorpusSourceThreshold"/> sources AND at or below
/// <see cref="LargeCorpusLineThreshold"/> lines) return exactly one chunk holding the
/// whole corpus.
/// </summary>
public static class FirstPassChunkPlanner
{
    /// <summary>Above this many sources the corpus is always planned in chunks.</summary>
    public const int LargeCorpusSourceThreshold = 20;

    /// <summary>Above this total line count the corpus is always planned in chunks.</summary>
    public const long LargeCorpusLineThreshold = 250_000;

    /// <summary>Maximum sources packed into one first-pass chunk.</summary>
    public const int MaxSourcesPerChunk = 12;

    /// <summary>Maximum lines packed into one first-pass chunk. A single source larger than
    /// this still occupies a chunk on its own; it is never split.</summary>
    public const long MaxLinesPerChunk = 150_000;

    /// <summary>True when the corpus has more sources or more lines than one first-pass
    /// call should carry.</summary>
    public static bool IsLargeCorpus(SessionContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // More than 20 sources is enough on its own. The line count is summed only when the source
        // count is within the limit.
        if (context.Sources.Count > LargeCorpusSourceThreshold) return true;
        long totalLines = 0;
        foreach (var s in context.Sources) totalLines += s.LineCount;
        // Totals are kept in a long, so the sum of LineCount across many sources cannot wrap.
        // Exactly 250,000 lines is not large.
        return totalLines > LargeCorpusLineThreshold;
    }

    /// <summary>
    /// Plans the first-pass requests. One chunk (the full corpus, label null) when the
    /// corpus is not large; otherwise family-grouped, each chunk a self-contained
    /// <see cref="SessionContext"/>.
    /// </summary>
    public static IReadOnlyList<FirstPassChunk> Plan(
        SessionContext context,
        IReadOnlyDictionary<Guid, string?>? detectedSubtypes = null)
    {
        ArgumentNullException.ThrowIfNull(context);

        if (!IsLargeCorpus(context))
        {
            return [new FirstPassChunk(context, null)];
        }

        var families = GroupByFamily(context, detectedSubtypes);
        var packed = PackChunks(families);
        // Zero or one packed chunk means splitting achieved nothing. Returning the original
        // context with a null label matches the small-corpus result.
        if (packed.Count <= 1)
        {
            // Planning found nothing to actually split (e.g. a single oversized source):
            // keep the single whole-corpus request.
            return [new FirstPassChunk(context, null)];
        }

        // Each packed chunk becomes its own SessionContext. Its label lists at most two family
        // names, so three families give "A + B +1 more".
        return [.. packed.Select(chunk => new FirstPassChunk(
            BuildChunkContext(context, chunk.Sources), ComposeChunkLabel(chunk.FamilyLabels)))];
    }

    /// <summary>
    /// Groups sources by detected subtype family. A source's family key is its normalized
    /// subtype label (see <see cref="LogTypeLabelNormalizer"/>), falling back to its
    /// format, so differently-spelled subtypes that mean the same family land in the
    /// same chunk.
    /// </summary>
    private static List<SourceFamily> GroupByFamily(
        SessionContext context, IReadOnlyDictionary<Guid, string?>? detectedSubtypes)
    {
        // Family keys compare case-insensitively. The display label of a family is the raw label
        // of its first source seen.
        Dictionary<string, SourceFamily> byKey = new(StringComparer.OrdinalIgnoreCase);
        // This keeps first-seen order so that the stable sort below breaks ties between families
        // of equal size by their order in Sources.
        List<string> order = [];
        foreach (var source in context.Sources)
        {
            string rawLabel = RawFamilyLabel(source, detectedSubtypes);
            string key = FamilyKey(rawLabel);
            if (!byKey.TryGetValue(key, out var family))
            {
                family = new SourceFamily(rawLabel, []);
                byKey[key] = family;
                order.Add(key);
            }
            family.Members.Add(source);
        }

        // Biggest families first.
        return order
            .Select(key => byKey[key])
            .OrderByDescending(family => family.Members.Sum(s => s.LineCount))
            .ToList();
    }

    private static string RawFamilyLabel(LogSource source, IReadOnlyDictionary<Guid, string?>? detectedSubtypes)
    {
        // A subtype handed in by the caller wins over the persisted one; the source's
        // format is the last fallback.
        if (detectedSubtypes is not null && detectedSubtypes.TryGetValue(source.Id, out var detected)
            && !string.IsNullOrWhiteSpace(detected))
        {
            // Detected labels are trimmed, so labels that differ only by surrounding whitespace
            // share a key.
            return detected.Trim();
        }

        // Format is used as is, and is not trimmed.
        return string.IsNullOrWhiteSpace(source.DetectedSubtype)
            ? source.Format
            : source.DetectedSubtype!.Trim();
    }

    private static string FamilyKey(string rawLabel)
    {
        string normalized = LogTypeLabelNormalizer.NormalizeKey(rawLabel);
        // When normalization yields an empty key, the raw label is used instead, so such sources
        // still group by their exact text.
        return normalized.Length > 0 ? normalized : rawLabel;
    }

    private static string? ComposeChunkLabel(List<string> familyLabels) => familyLabels.Count switch
    {
        1 => familyLabels[0],
        2 => $"{familyLabels[0]} + {familyLabels[1]}",
        _ => string.Create(CultureInfo.InvariantCulture, $"{familyLabels[0]} + {familyLabels[1]} +{familyLabels.Count - 2} more")
    };

    private static List<PackedChunk> PackChunks(List<SourceFamily> families)
    {
        List<PackedChunk> chunks = [];
        var current = new List<LogSource>();
        var currentLabels = new List<string>();
        long currentLines = 0;

        void CloseCurrent()
        {
            // Closing an empty chunk does nothing, so calling CloseCurrent before the first family
            // or at the end never adds an empty chunk.
            if (current.Count == 0) return;
            chunks.Add(new PackedChunk([.. current], [.. currentLabels]));
            current = [];
            currentLabels = [];
            currentLines = 0;
        }

        void AddFamilyLabel(string label)
        {
            // A run of members from the same family adds its label only once. A label that comes
            // back after a different label is added again.
            if (currentLabels.Count == 0 || !string.Equals(currentLabels[^1], label, StringComparison.Ordinal))
            {
                currentLabels.Add(label);
            }
        }

        foreach (var family in families)
        {
            long familyLines = family.Members.Sum(s => s.LineCount);

            // A family joins the open chunk only if it fits whole. Otherwise it starts a new
            // chunk, so a family is split only when it alone exceeds a bound. Because families are
            // sorted by size, the open chunk is never reopened once closed.
            if (current.Count > 0 && current.Count + family.Members.Count <= MaxSourcesPerChunk
                && currentLines + familyLines <= MaxLinesPerChunk)
            {
                // The family fits in the current chunk whole: keep the slice correlated.
                current.AddRange(family.Members);
                AddFamilyLabel(family.DisplayLabel);
                currentLines += familyLines;
                continue;
            }

            // Start a fresh chunk for this family, then pack its members individually
            // (members may themselves overflow one chunk together).
            CloseCurrent();
            foreach (var member in family.Members)
            {
                // If the open chunk is empty, a member is always added, so a single source above
                // MaxLinesPerChunk still gets a chunk of its own. Example: a 200,000-line source
                // becomes one chunk of 200,000 lines.
                if (current.Count > 0
                    && (current.Count + 1 > MaxSourcesPerChunk || currentLines + member.LineCount > MaxLinesPerChunk))
                {
                    CloseCurrent();
                }
                current.Add(member);
                AddFamilyLabel(family.DisplayLabel);
                currentLines += member.LineCount;
            }
        }

        // This closes the final open chunk, which the loop never closes itself.
        CloseCurrent();
        return chunks;
    }

    /// <summary>
    /// Restricts every per-source-attributable context item of <paramref name="full"/> to
    /// one chunk's sources, producing a self-contained first-pass request for that chunk.
    /// Cross-source clusters are kept only while at least two of their contributing sources
    /// are in the chunk, narrowed to those sources; causal candidates are filtered by
    /// source name.
    /// </summary>
    private static SessionContext BuildChunkContext(SessionContext full, IReadOnlyList<LogSource> chunkSources)
    {
        var ids = new HashSet<Guid>(chunkSources.Select(s => s.Id));
        // Clusters and causal candidates are keyed by display name, not id, so they match with
        // ordinal, case-sensitive comparison. Two sources with the same display name cannot be
        // told apart here.
        var names = new HashSet<string>(chunkSources.Select(s => s.DisplayName), StringComparer.Ordinal);

        // Templates from no chunk source are dropped. Kept templates have their source ids and
        // sample lines narrowed to the chunk.
        var templates = full.Templates
            .Where(t => t.SourceIds.Any(ids.Contains))
            .Select(t => t with
            {
                SourceIds = t.SourceIds.Where(ids.Contains).ToHashSet(),
                SampleLines = t.SampleLines.Where(lr => ids.Contains(lr.SourceId)).ToList()
            })
            .ToArray();

        List<Entity> entities = [];
        foreach (var entity in full.Entities)
        {
            Dictionary<Guid, int> counts = [];
            foreach (var (sourceId, count) in entity.PerSourceCounts)
            {
                if (ids.Contains(sourceId))
                {
                    counts[sourceId] = count;
                }
            }
            // An entity never seen in the chunk's sources is dropped. TotalOccurrences is then
            // recomputed from the counts that are kept.
            if (counts.Count == 0)
            {
                continue;
            }

            int occurrences = 0;
            foreach (int c in counts.Values)
            {
                occurrences += c;
            }

            entities.Add(entity with
            {
                PerSourceCounts = counts,
                TotalOccurrences = occurrences
            });
        }

        List<TimelineBucket> timeline = [];
        foreach (var bucket in full.Timeline)
        {
            Dictionary<Guid, int> counts = [];
            foreach (var (sourceId, count) in bucket.PerSourceCount)
            {
                if (ids.Contains(sourceId))
                {
                    counts[sourceId] = count;
                }
            }
            // Timeline buckets with no events from the chunk's sources are dropped rather than
            // kept empty.
            if (counts.Count == 0)
            {
                continue;
            }

            timeline.Add(bucket with { PerSourceCount = counts });
        }

        List<CrossSourceClusterContext> clusters = [];
        foreach (var cluster in full.CrossSourceClusters)
        {
            Dictionary<string, int> counts = new(StringComparer.Ordinal);
            foreach (var (sourceName, count) in cluster.ContributorEventCounts)
            {
                if (names.Contains(sourceName))
                {
                    counts[sourceName] = count;
                }
            }
            if (counts.Count < 2)
            {
                // Below two chunk-visible contributing sources the cluster is no longer
                // cross-source from this chunk's point of view.
                continue;
            }

            // The original score is kept only when every contributor is still present. Otherwise
            // the score becomes the sum of the visible contributor counts. Example: counts of 30
            // and 12 from three contributors give 42.
            clusters.Add(cluster with
            {
                ContributorEventCounts = counts,
                AnomalyScore = counts.Count == cluster.ContributorEventCounts.Count
                    ? cluster.AnomalyScore
                    : counts.Values.Sum()
            });
        }

        // This is rebuilt from the chunk's entities rather than filtered, so "shared" means seen
        // in at least two of this chunk's sources. It stays null when the full context has none.
        IReadOnlyList<EntityKey>? sharedEntities = full.SharedEntities is null
            ? null
            : entities.Where(e => e.PerSourceCounts.Count >= 2).Select(e => e.Key).ToList();

        IReadOnlyList<CausalCandidateContext>? causal = full.CausalCandidates is null
            ? null
            : full.CausalCandidates.Where(c => names.Contains(c.SourceName)).ToList();

        return full with
        {
            Sources = chunkSources.ToArray(),
            Templates = templates,
            Entities = entities,
            Timeline = timeline,
            CrossSourceClusters = clusters,
            SharedEntities = sharedEntities,
            CausalCandidates = causal
        };
    }

    private sealed record SourceFamily(string DisplayLabel, List<LogSource> Members);

    private sealed record PackedChunk(List<LogSource> Sources, List<string> FamilyLabels);
}
