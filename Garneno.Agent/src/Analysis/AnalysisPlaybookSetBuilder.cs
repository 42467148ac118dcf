/*
 * Turns a list of playbook set entries into tables of inheritance-flattened playbooks, looked up
 * by key and by normalized alias, along with diagnostics for each outcome. Build runs three passes
 * in order. First it parses or accepts each entry. Next it resolves every usable playbook's
 * 'extends:' chain through ResolveChainGuarded, which recurses to the base and folds base into
 * child with Merge. Last it claims keys and aliases. The failure policy decides each problem's
 * fate: Throw raises an exception, RejectAll returns an empty rejected result via Rejected, and
 * any other value records a diagnostic and drops only that entry or claim.
 */
using System.Globalization;
using Garneno.Core.Analysis;

namespace Garneno.Agent.Analysis;

// Set-level composer of the single-playbook primitives: parses raw entries,
// flattens inheritance chains and builds the key/alias table. Single-playbook
// validation lives in AnalysisPlaybookLoader.Parse.
internal static class AnalysisPlaybookSetBuilder
{
    // PromptAddendum concatenation separator used when flattening.
    private const string AddendumSeparator = "\n\n---\n\n";

    /// <summary>
    /// Empty unusable table for Flatten: with it no base can be classed as unusable, so a base key
    /// absent from the set is reported as a missing base.
    /// </summary>
    private static readonly Dictionary<string, string> NoUnusable = new(StringComparer.Ordinal);

    public static PlaybookSetBuildResult Build(
        IReadOnlyList<PlaybookSetEntry> entries, PlaybookSetFailurePolicy policy)
    {
        ArgumentNullException.ThrowIfNull(entries);

        // (1) Parse raw entries
        var parsed = new List<(PlaybookSetEntry Entry, AnalysisPlaybook? Playbook, string? FailureReason)>(entries.Count);
        foreach (var entry in entries)
        {
            // A prebuilt playbook takes precedence over RawText and FailureReason and is used as
            // is, without calling the loader.
            if (entry.Playbook is { } built)
            {
                parsed.Add((entry, built, null));
                continue;
            }

            if (entry.RawText is { } rawText)
            {
                try
                {
                    // Under the Throw policy both catch filters below are false, so a parse error
                    // from the loader leaves Build unchanged. Only InvalidOperationException and
                    // FormatException are caught under the other policies.
                    var parsedRaw = AnalysisPlaybookLoader.Parse(rawText, entry.Name);
                    parsed.Add((entry, parsedRaw, null));
                }
                catch (InvalidOperationException ex) when (policy != PlaybookSetFailurePolicy.Throw)
                {
                    // RejectAll stops at the first bad entry; entries after it are never parsed,
                    // and everything gathered so far is discarded.
                    if (policy == PlaybookSetFailurePolicy.RejectAll)
                        return Rejected(entries, RejectDetail(entry.Name, ex.Message));
                    parsed.Add((entry, null, ex.Message));
                    continue;
                }
                catch (FormatException ex) when (policy != PlaybookSetFailurePolicy.Throw)
                {
                    if (policy == PlaybookSetFailurePolicy.RejectAll)
                        return Rejected(entries, RejectDetail(entry.Name, ex.Message));
                    parsed.Add((entry, null, ex.Message));
                    continue;
                }
                // Reached only after a successful parse, which keeps the FailureReason branch
                // below from running.
                continue;
            }

            // ParseFailure (neither raw nor built)
            var failureReason = entry.FailureReason!;
            if (policy == PlaybookSetFailurePolicy.Throw)
                throw new InvalidOperationException(
                    $"Analysis playbook set entry '{entry.Name}' is unusable: {failureReason}");
            if (policy == PlaybookSetFailurePolicy.RejectAll)
                return Rejected(entries, RejectDetail(entry.Name, failureReason));
            parsed.Add((entry, null, failureReason));
        }

        // byKey is indexed by playbook key, and a later entry with the same key replaces an
        // earlier one. unusableById is indexed by entry name, because a failed entry has no key;
        // ResolveChainGuarded matches 'extends:' values against it.
        var byKey = new Dictionary<string, AnalysisPlaybook>(StringComparer.Ordinal);
        var unusableById = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (id, playbook, unusableReason) in parsed)
        {
            if (playbook is not null) byKey[playbook.Key] = playbook;
            else unusableById[id.Name] = unusableReason!;
        }

        // (3) Inheritance flattening with cycle detection, unknown-base, and
        // unusable-base classification.
        var flattened = new Dictionary<string, AnalysisPlaybook>(StringComparer.Ordinal);
        var skipped = new Dictionary<string, (PlaybookSetEntryStatus Status, string Detail)>(StringComparer.Ordinal);
        var diagnostics = new List<PlaybookSetDiagnostic>(parsed.Count);
        var registered = new List<(string File, AnalysisPlaybook Playbook)>();

        foreach (var (id, playbook, unusableReason) in parsed)
        {
            if (playbook is null)
            {
                // Unusable entries keep their parse or failure reason and report no key, since no
                // playbook exists for them.
                diagnostics.Add(new PlaybookSetDiagnostic(id.Name, null, PlaybookSetEntryStatus.Unusable, unusableReason!));
                continue;
            }

            // Each top-level chain starts with a fresh, empty inProgress set. flattened and
            // skipped are shared across entries, so a base resolved for an earlier entry is reused
            // instead of merged again.
            var chain = ResolveChainGuarded(byKey[playbook.Key], byKey, unusableById, flattened, skipped, [], policy);
            if (chain.Rejected is { } reason)
                return Rejected(entries, reason);
            if (chain.Skip is { } chainSkip)
            {
                diagnostics.Add(new PlaybookSetDiagnostic(id.Name, playbook.Key, chainSkip.Status, chainSkip.Detail));
                continue;
            }

            diagnostics.Add(new PlaybookSetDiagnostic(id.Name, playbook.Key, PlaybookSetEntryStatus.Registered, null));
            // The flattened playbook, not the parsed one, is what the alias pass puts into the
            // tables.
            registered.Add((id.Name, chain.Playbook!));
        }

        // (4) Alias pass — keys AND aliases share the claim set (first wins;
        // a later claim of the same normalized string by another key is an
        // AliasCollision).
        var playbooksByKey = new Dictionary<string, AnalysisPlaybook>(StringComparer.Ordinal);
        var byAlias = new Dictionary<string, AnalysisPlaybook>(StringComparer.Ordinal);
        foreach (var (fileName, playbook) in registered)
        {
            playbooksByKey[playbook.Key] = playbook;
            // The key is claimed before the aliases. Example: if A (key 'alpha') is registered
            // first and a later B declares an alias that Normalize maps to the same string, B's
            // claim collides, while B keeps its own key.
            foreach (var claim in AliasClaims(playbook))
            {
                var normalized = EmbeddedAnalysisPlaybookRegistry.Normalize(claim);
                // A claim that normalizes to an empty string is dropped without any diagnostic.
                if (normalized.Length == 0) continue;

                // A repeat claim by the same key, such as an alias equal to its own key, is not a
                // collision and just rewrites the entry.
                if (byAlias.TryGetValue(normalized, out var claimed)
                    && !string.Equals(claimed.Key, playbook.Key, StringComparison.Ordinal))
                {
                    var message = AliasCollisionMessage(normalized, claimed.Key, playbook.Key);
                    if (policy == PlaybookSetFailurePolicy.Throw) throw new InvalidOperationException(message);
                    if (policy == PlaybookSetFailurePolicy.RejectAll) return Rejected(entries, message);
                    // Under the lenient policy only this claim is dropped. The playbook stays in
                    // playbooksByKey and its remaining aliases are still tried, so one file can
                    // get both a Registered and an AliasCollision diagnostic.
                    diagnostics.Add(new PlaybookSetDiagnostic(
                        fileName, playbook.Key, PlaybookSetEntryStatus.AliasCollision,
                        $"alias '{normalized}' already claimed by '{claimed.Key}'"));
                    continue;
                }

                byAlias[normalized] = playbook;
            }
        }

        // false and null mark the result as not rejected, with no rejection reason.
        return new PlaybookSetBuildResult(playbooksByKey, byAlias, diagnostics, false, null);
    }

    // Flattens inheritance for every playbook of the set; any unresolvable
    // chain throws.
    internal static IReadOnlyList<AnalysisPlaybook> Flatten(IEnumerable<AnalysisPlaybook> playbooks)
    {
        ArgumentNullException.ThrowIfNull(playbooks);
        // Materialized once because the input is walked twice: once to index keys and once to
        // resolve each playbook.
        var all = playbooks.ToList();
        var byKey = new Dictionary<string, AnalysisPlaybook>(StringComparer.Ordinal);
        foreach (var p in all) byKey[p.Key] = p;

        var flattened = new Dictionary<string, AnalysisPlaybook>(StringComparer.Ordinal);
        var skipped = new Dictionary<string, (PlaybookSetEntryStatus Status, string Detail)>(StringComparer.Ordinal);
        var result = new List<AnalysisPlaybook>(all.Count);
        foreach (var playbook in all)
        {
            // With Throw, Classify raises on any cycle or missing base, so chain.Playbook is set
            // whenever this call returns. Results come back in input order.
            var chain = ResolveChainGuarded(
                byKey[playbook.Key], byKey, NoUnusable, flattened, skipped, [], PlaybookSetFailurePolicy.Throw);
            result.Add(chain.Playbook!);
        }
        return result;
    }

    // Outcome of resolving one inheritance chain: a flattened playbook, a
    // skip with its status and detail, or a whole-set rejection.
    private readonly struct ChainOutcome
    {
        private ChainOutcome(AnalysisPlaybook? playbook, (PlaybookSetEntryStatus Status, string Detail)? skip, string? rejected)
        {
            Playbook = playbook;
            Skip = skip;
            Rejected = rejected;
        }
        public AnalysisPlaybook? Playbook { get; }
        public (PlaybookSetEntryStatus Status, string Detail)? Skip { get; }
        public string? Rejected { get; }
        /// <summary>
        /// Each factory sets exactly one of the three properties. Callers test Rejected first, then
        /// Skip, and only then use Playbook.
        /// </summary>
        public static ChainOutcome Success(AnalysisPlaybook playbook) => new(playbook, null, null);
        public static ChainOutcome Skipped(PlaybookSetEntryStatus status, string detail) => new(null, (status, detail), null);
        public static ChainOutcome Reject(string reason) => new(null, null, reason);
    }

    // Results are memoized in flattened / skipped; a key that is already on
    // the inProgress stack marks an 'extends:' cycle.
    private static ChainOutcome ResolveChainGuarded(
        AnalysisPlaybook playbook,
        IReadOnlyDictionary<string, AnalysisPlaybook> byKey,
        IReadOnlyDictionary<string, string> unusableById,
        Dictionary<string, AnalysisPlaybook> flattened,
        Dictionary<string, (PlaybookSetEntryStatus Status, string Detail)> skipped,
        HashSet<string> inProgress,
        PlaybookSetFailurePolicy policy)
    {
        // The memo checks run before the cycle check, so a key already resolved or skipped is
        // returned at once when another child reaches it.
        if (flattened.TryGetValue(playbook.Key, out var f))
            return ChainOutcome.Success(f);
        if (skipped.TryGetValue(playbook.Key, out var priorSkip))
            return ChainOutcome.Skipped(priorSkip.Status, priorSkip.Detail);

        // A playbook without 'extends:' is its own flattened form and never enters inProgress.
        if (playbook.Extends is not { } basekey)
        {
            flattened[playbook.Key] = playbook;
            return ChainOutcome.Success(playbook);
        }

        ChainOutcome out_;
        // Add fails only when this key is already on the current chain's stack. Example: A extends
        // B and B extends A. Resolving A pushes A, then B, then reaches A again, which is
        // classified SkippedCycle. B and then A are classified again on the way back, and each
        // overwrites its skipped entry with a "base ... skipped" detail. This early return leaves
        // the key for the frame that pushed it to remove.
        if (!inProgress.Add(playbook.Key))
            return Classify(playbook.Key,
                PlaybookSetEntryStatus.SkippedCycle,
                FlattenErrorMessage($"playbook '{playbook.Key}' is part of an 'extends:' cycle (it transitively extends itself)."),
                skipped, policy);
        else if (byKey.TryGetValue(basekey, out var basePlaybook))
        {
            // Recursion depth equals the chain length. inProgress is passed down the chain, so any
            // edge back to an ancestor is caught.
            var baseChain = ResolveChainGuarded(basePlaybook, byKey, unusableById, flattened, skipped, inProgress, policy);
            // A rejection from any depth is passed up unchanged so Build can return it.
            if (baseChain.Rejected is not null)
                out_ = baseChain;
            else if (baseChain.Skip is { } bs)
            {
                // Preserve the base's cycle cause; any other base skip makes
                // the base unusable for this child.
                var childStatus = bs.Status == PlaybookSetEntryStatus.SkippedCycle
                    ? PlaybookSetEntryStatus.SkippedCycle
                    : PlaybookSetEntryStatus.SkippedBaseUnusable;
                // Example: if C extends B and B's base is missing, C gets SkippedBaseUnusable with
                // the detail "base 'B' skipped: " followed by B's own message.
                out_ = Classify(playbook.Key, childStatus,
                    $"base '{basekey}' skipped: {bs.Detail}", skipped, policy);
            }
            else
            {
                // The base passed in is already flattened, so a grandparent's lists and addendum
                // reach the child through its parent.
                var merged = Merge(baseChain.Playbook!, playbook);
                flattened[playbook.Key] = merged;
                out_ = ChainOutcome.Success(merged);
            }
        }
        else if (unusableById.TryGetValue(basekey, out var unusableBaseReason))
        {
            // A base that failed to parse is matched here by its entry name.
            out_ = Classify(playbook.Key,
                PlaybookSetEntryStatus.SkippedBaseUnusable,
                $"base '{basekey}' unusable: {unusableBaseReason}",
                skipped, policy);
        }
        else out_ = Classify(playbook.Key,
            PlaybookSetEntryStatus.SkippedMissingBase,
            FlattenErrorMessage($"playbook '{playbook.Key}' extends '{basekey}', which is not a known playbook key. Add the base asset or fix the 'extends:' value."),
            skipped, policy);

        // Every frame that pushed the key reaches this line unless Classify threw, so the stack
        // holds only the current chain's ancestors.
        inProgress.Remove(playbook.Key);
        return out_;
    }

    // Throw ⇒ exception; RejectAll ⇒ set rejection; otherwise ⇒ recorded
    // structured skip.
    private static ChainOutcome Classify(
        string key, PlaybookSetEntryStatus status, string message,
        Dictionary<string, (PlaybookSetEntryStatus Status, string Detail)> skipped,
        PlaybookSetFailurePolicy policy)
    {
        // Only the lenient path writes to skipped. Under Throw and RejectAll the whole Build or
        // Flatten call ends, so the memo is not needed.
        if (policy == PlaybookSetFailurePolicy.Throw)
            throw new InvalidOperationException(message);
        if (policy == PlaybookSetFailurePolicy.RejectAll)
            return ChainOutcome.Reject(message);
        skipped[key] = (status, message);
        return ChainOutcome.Skipped(status, message);
    }

    // Child wins scalars; list fields are ordinal dedup unions in base-first
    // order; prompt addenda are concatenated. Key is taken from the child.
    private static AnalysisPlaybook Merge(AnalysisPlaybook @base, AnalysisPlaybook child)
    {
        // Example: base "a" and child "b" give "a", the separator, then "b". When both are empty,
        // the first arm returns the child's empty string.
        var addendum = (@base.PromptAddendum.Length, child.PromptAddendum.Length) switch
        {
            (0, _) => child.PromptAddendum,
            (_, 0) => @base.PromptAddendum,
            _ => @base.PromptAddendum + AddendumSeparator + child.PromptAddendum,
        };

        // Display name, aliases and version come from the child alone, so the child's aliases
        // replace the base's rather than extend them.
        return new AnalysisPlaybook(
            child.Key,
            child.DisplayName,
            child.Aliases,
            addendum,
            UnionOrdinal(@base.KnownIssues, child.KnownIssues),
            UnionOrdinal(@base.CorrelationHints, child.CorrelationHints),
            UnionSeverityPriors(@base.SeverityPriors, child.SeverityPriors),
            UnionOrdinal(@base.SuggestedFollowUps, child.SuggestedFollowUps),
            child.Version,
            UnionCorrelationEdges(@base.CorrelatesWith, child.CorrelatesWith),
            null);
    }

    // Dedup union in base-first encounter order. Ordinal comparison — no
    // trim, no case-fold.
    private static List<string> UnionOrdinal(IReadOnlyList<string> baseList, IReadOnlyList<string> childList)
    {
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Example: base ["x","y","x"] and child ["y","z"] give ["x","y","z"]; repeats within one
        // list are also dropped.
        foreach (var item in baseList.Concat(childList))
        {
            if (seen.Add(item)) result.Add(item);
        }
        return result;
    }

    // Child wins on a repeated pattern, keeping the base's position; new
    // patterns are appended.
    private static List<SeverityPrior> UnionSeverityPriors(IReadOnlyList<SeverityPrior> basePriors, IReadOnlyList<SeverityPrior> childPriors)
    {
        var result = basePriors.ToList();
        foreach (var childPrior in childPriors)
        {
            // FindIndex returns the first match, so if the base already repeats a pattern only the
            // first copy is replaced. Example: base priors for patterns P and Q plus child priors
            // for Q and R give P from the base, then Q and R from the child.
            var existing = result.FindIndex(p => string.Equals(p.Pattern, childPrior.Pattern, StringComparison.Ordinal));
            if (existing >= 0) result[existing] = childPrior;
            else result.Add(childPrior);
        }
        return result;
    }

    // Child wins: a correlates_with edge redefines the traversal metadata for
    // a repeated target; appending would leave duplicate-key graphs.
    private static List<CorrelationEdge> UnionCorrelationEdges(IReadOnlyList<CorrelationEdge> baseEdges, IReadOnlyList<CorrelationEdge> childEdges)
    {
        var result = baseEdges.ToList();
        foreach (var childEdge in childEdges)
        {
            // Same replace-or-append rule as UnionSeverityPriors, matched on TargetKey with an
            // ordinal comparison.
            var existing = result.FindIndex(e => string.Equals(e.TargetKey, childEdge.TargetKey, StringComparison.Ordinal));
            if (existing >= 0) result[existing] = childEdge;
            else result.Add(childEdge);
        }
        return result;
    }

    /// <summary>
    /// Yields the key first, then each alias in declared order; the alias pass relies on this order
    /// so that a playbook's own key is claimed first.
    /// </summary>
    private static IEnumerable<string> AliasClaims(AnalysisPlaybook playbook)
    {
        yield return playbook.Key;
        foreach (var alias in playbook.Aliases) yield return alias;
    }

    private static string AliasCollisionMessage(string normalizedAlias, string existingKey, string claimingKey)
        => string.Create(CultureInfo.InvariantCulture,
            $"Analysis playbook alias table is malformed: alias '{normalizedAlias}' is declared by both '{existingKey}' and '{claimingKey}' — every alias (and key) must resolve to exactly one playbook. Remove or rename one of the duplicate declarations.");

    private static string FlattenErrorMessage(string detail)
        => string.Create(CultureInfo.InvariantCulture, $"Analysis playbook inheritance is malformed: {detail}");

    /// <summary>
    /// Prefixes the entry name so a set rejection says which entry caused it.
    /// </summary>
    private static string RejectDetail(string entryName, string reason)
        => string.Create(CultureInfo.InvariantCulture, $"entry '{entryName}': {reason}");

    // RejectAll rejects the whole set: every entry is reported unusable.
    private static PlaybookSetBuildResult Rejected(IReadOnlyList<PlaybookSetEntry> entries, string reason)
    {
        // Every entry, including good ones, is marked Unusable with the same short detail. The
        // specific cause is carried only in the result's reason.
        var diagnostics = new List<PlaybookSetDiagnostic>(entries.Count);
        foreach (var entry in entries)
            diagnostics.Add(new PlaybookSetDiagnostic(entry.Name, null, PlaybookSetEntryStatus.Unusable, "set rejected"));
        return new PlaybookSetBuildResult(
            new Dictionary<string, AnalysisPlaybook>(StringComparer.Ordinal),
            new Dictionary<string, AnalysisPlaybook>(StringComparer.Ordinal),
            diagnostics, true, reason);
    }
}
