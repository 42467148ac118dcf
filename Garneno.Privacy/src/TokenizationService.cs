/*
 * Finds sensitive values in text and replaces each with a fake, a redaction label or its own text,
 * and maps fakes back to originals. Tokenize runs every enabled detector plus any policy regex
 * patterns, passes all matches to ResolveOverlaps to get non-overlapping spans, then rebuilds the
 * text left to right, asking the TokenMap for a stable fake per original value. ResolveOverlaps
 * first lets YieldCopiedParts and NumbersCrossingAnAddress adjust, redact or demote matches, then
 * accepts spans greedily by rank, length and confidence, keeping only the uncovered runs of partly
 * covered ones. ClaimTypedValue applies one detector to a value already attributed to a type, and
 * Detokenize reverses fakes through the map.
 */
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Garneno.Privacy.Detectors;
using Garneno.Privacy.Generators;
using Garneno.Privacy.Ner;
namespace Garneno.Privacy;
/// <summary>
/// Holds one detector and at most one generator per token type; both fields are assigned only in
/// constructors and are read by every call.
/// </summary>
public sealed class TokenizationService : ITokenizationService, IDisposable
{
    /// <summary>
    /// Detectors run by Tokenize in this dictionary's enumeration order; a type with no entry is
    /// never detected, and ClaimTypedValue returns no claims for it.
    /// </summary>
    private readonly IReadOnlyDictionary<TokenType, IDetector> _detectors;

    /// <summary>
    /// A type with no entry keeps its original text when tokenized, because GetOrCreateFake returns
    /// the value, and has an empty verbatim span during overlap resolution.
    /// </summary>
    private readonly IReadOnlyDictionary<TokenType, IGenerator> _generators;

    /// <summary>
    /// Set only by the parameterless constructor, which creates the NER service itself, and
    /// released by Dispose; the other constructors leave it null, so a runner passed in is not
    /// disposed here.
    /// </summary>
    private readonly NerModelService? _ownedNerService;

    /// <summary>
    /// Put before a Username value before detection in ClaimTypedValue; match offsets are then
    /// shifted back by its length of 5.
    /// </summary>
    private const string TypedUsernameLabel = "user=";

    /// <summary>
    /// Makes Dispose idempotent.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Builds the full default detector and generator sets, with person names found through a NER
    /// service this instance owns.
    /// </summary>
    public TokenizationService()
    {
        _ownedNerService = new NerModelService();
        _detectors = BuildDefaultDetectors(_ownedNerService);
        _generators = BuildDefaultGenerators();
    }

    /// <summary>
    /// Uses the given runner for the person-name detector; this instance does not own the runner.
    /// </summary>
    internal TokenizationService(INerRunner nerRunner)
    {
        ArgumentNullException.ThrowIfNull(nerRunner);
        _detectors = BuildDefaultDetectors(nerRunner);
        _generators = BuildDefaultGenerators();
    }

    /// <summary>
    /// Stores the caller's dictionaries as given, without copying; both must be non-null, but they
    /// need not cover the same types.
    /// </summary>
    public TokenizationService(
        IReadOnlyDictionary<TokenType, IDetector> detectors,
        IReadOnlyDictionary<TokenType, IGenerator> generators)
    {
        ArgumentNullException.ThrowIfNull(detectors);
        ArgumentNullException.ThrowIfNull(generators);

        _detectors = detectors;
        _generators = generators;
    }

    /// <summary>
    /// Returns the rewritten text, the map (the one passed in, updated in place, or a new one) and
    /// statistics. Passing the map from an earlier call makes the same original get the same fake
    /// across calls. Cancellation is checked up front and inside every loop; a custom regex that
    /// exceeds its timeout throws RegexMatchTimeoutException out of this method.
    /// </summary>
    public TokenizedContent Tokenize(
        string content,
        TokenizationPolicy policy,
        TokenMap? existingMap = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(policy);
        cancellationToken.ThrowIfCancellationRequested();
        long start = Stopwatch.GetTimestamp();

        // A supplied map is mutated: originals first seen in this call are added to it.
        TokenMap map = existingMap ?? new TokenMap();
        // Counts raw detector matches per type before overlap resolution, so it can include
        // matches that are later dropped or trimmed; verbatim matches and custom-pattern matches
        // are not counted.
        Dictionary<TokenType, int> byType = new Dictionary<TokenType, int>();
        // Each candidate carries the action chosen for it and, for custom patterns only, the
        // pattern name used for labels and fakes.
        List<(TokenMatch Match, TypeAction Action, string? CustomName)> chosen = new List<(TokenMatch, TypeAction, string?)>();
        foreach (KeyValuePair<TokenType, IDetector> pair in _detectors)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Types the policy turns off are skipped before their detector runs.
            TypeAction typeAction = policy.ActionFor(pair.Key);
            if (typeAction == TypeAction.Off)
            {
                continue;
            }

            // Only detectors implementing IContextGatedDetector behave differently under
            // AssumeContextWords; every other detector runs Detect as usual.
            IEnumerable<TokenMatch> detected = (policy.AssumeContextWords && pair.Value is IContextGatedDetector gated)
                ? gated.DetectAssumingContext(content)
                : pair.Value.Detect(content);
            foreach (TokenMatch match in detected)
            {
                cancellationToken.ThrowIfCancellationRequested();
                chosen.Add((match, typeAction, null));
                if (!match.PreserveVerbatim)
                {
                    byType.TryGetValue(pair.Key, out int count);
                    byType[pair.Key] = count + 1;
                }
            }
        }

        // Custom patterns carry their own action and name, independent of policy.ActionFor; their
        // matches have type Custom.
        IReadOnlyList<CustomPattern>? patterns = policy.CustomPatterns;
        if (patterns != null && patterns.Count > 0)
        {
            foreach (CustomPattern pattern in patterns)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (pattern.Action == TypeAction.Off)
                {
                    continue;
                }

                // A pattern that fails to parse yields no matches rather than throwing.
                foreach (TokenMatch customMatch in DetectCustomPattern(content, pattern))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    chosen.Add((customMatch, pattern.Action, pattern.Name));
                }
            }
        }

        // The accepted spans do not overlap, which the rewrite below relies on when it copies the
        // text between consecutive spans.
        List<(TokenMatch Match, TypeAction Action, string? CustomName)> accepted = ResolveOverlaps(chosen, cancellationToken);
        // Sorts by start descending; the loops below walk the list from its end, so they visit
        // spans in ascending text order.
        accepted.Sort(((TokenMatch Match, TypeAction Action, string? CustomName) a, (TokenMatch Match, TypeAction Action, string? CustomName) b) => b.Match.StartIndex.CompareTo(a.Match.StartIndex));
        Dictionary<TokenType, int>? sharedByType = null;
        List<TokenizedSpan>? spans = null;
        string rewritten;
        if (accepted.Count == 0)
        {
            rewritten = content;
        }
        else
        {
            // Replacements are computed in reading order, so the first occurrence of a new
            // original is the one that creates its map entry.
            string[] replacements = new string[accepted.Count];
            for (int n = accepted.Count - 1; n >= 0; n--)
            {
                cancellationToken.ThrowIfCancellationRequested();
                (TokenMatch Match, TypeAction Action, string? CustomName) entry = accepted[n];
                TokenMatch current = entry.Match;
                TypeAction action = entry.Action;
                string? customName = entry.CustomName;
                // Verbatim matches keep their text; Tokenize asks the map for a fake; Redact gives
                // a label such as [REDACTED-Email] or, for a custom pattern named acct,
                // [REDACTED-acct]; any other action leaves the text unchanged.
                replacements[n] = (current.PreserveVerbatim ? current.Value : (action switch
                {
                    TypeAction.Tokenize => GetOrCreateFake(current, policy.SessionSeed, map, customName, ref sharedByType),
                    TypeAction.Redact => (customName == null) ? string.Create(CultureInfo.InvariantCulture, $"[REDACTED-{current.Type}]") : string.Create(CultureInfo.InvariantCulture, $"[REDACTED-{customName}]"),
                    _ => current.Value,
                }));
            }

            // Rebuilds the text by copying the unmatched stretch before each span and then its
            // replacement; next marks where the previous span ended.
            StringBuilder builder = new StringBuilder(content.Length);
            int next = 0;
            for (int i = accepted.Count - 1; i >= 0; i--)
            {
                cancellationToken.ThrowIfCancellationRequested();
                TokenMatch replaced = accepted[i].Match;
                builder.Append(content.AsSpan(next, replaced.StartIndex - next));
                if (replaced.PreserveVerbatim || !string.Equals(replacements[i], replaced.Value, StringComparison.Ordinal))
                {
                    (spans ?? (spans = new List<TokenizedSpan>())).Add(new TokenizedSpan(replaced.StartIndex, replaced.Length, replaced.Type, builder.Length, replacements[i].Length, replaced.PreserveVerbatim));
                }

                builder.Append(replacements[i]);
                next = replaced.StartIndex + replaced.Length;
            }

            // Copies whatever follows the last span.
            builder.Append(content.AsSpan(next));
            rewritten = builder.ToString();
        }

        // Counts accepted non-verbatim spans after resolution, including redacted ones and
        // separate pieces split from one match, so it can differ from the per-type counts gathered
        // before resolution.
        int fakeCount = 0;
        for (int j = 0; j < accepted.Count; j++)
        {
            if (!accepted[j].Match.PreserveVerbatim)
            {
                fakeCount++;
            }
        }

        TimeSpan elapsed = Stopwatch.GetElapsedTime(start);
        // SharedFakesByType is set only when this call added at least one new entry to the map.
        TokenizationStats stats = ((sharedByType == null) ? new TokenizationStats(fakeCount, byType, elapsed) : new TokenizationStats(fakeCount, byType, elapsed)
        {
            SharedFakesByType = sharedByType
        });
        return (spans != null) ? new TokenizedContent(rewritten, map, stats) { Spans = spans } : new TokenizedContent(rewritten, map, stats);
    }

    /// <summary>
    /// Reverses Tokenize by handing the text to the map's detokenizer snapshot; the map must be the
    /// one Tokenize returned or was given.
    /// </summary>
    public string Detokenize(string llmOutput, TokenMap map)
    {
        ArgumentNullException.ThrowIfNull(llmOutput);
        ArgumentNullException.ThrowIfNull(map);
        return map.GetDetokenizerSnapshot().Replace(llmOutput);
    }

    /// <summary>
    /// Finds values of one type inside a value the caller already attributes to that type, and
    /// returns non-overlapping claims with offsets relative to value plus the text to put in their
    /// place. Returns an empty list when the type is off, the value is empty or no detector exists
    /// for the type.
    /// </summary>
    public IReadOnlyList<TypedValueClaim> ClaimTypedValue(string value, TokenType type, TokenizationPolicy policy, TokenMap map, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(value);
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentNullException.ThrowIfNull(map);
        cancellationToken.ThrowIfCancellationRequested();
        TypeAction typeAction = policy.ActionFor(type);
        if (typeAction == TypeAction.Off || value.Length == 0 || !_detectors.TryGetValue(type, out IDetector? detector))
        {
            return Array.Empty<TypedValueClaim>();
        }

        // Username detection runs on "user=" + value. Example: "alice" is scanned as "user=alice",
        // and a match at 5 with length 5 becomes relative offset 0.
        string prefix = ((type == TokenType.Username) ? TypedUsernameLabel : string.Empty);
        List<TokenMatch> detected = new List<TokenMatch>(detector.Detect(prefix + value));
        // Ascending start order lets consumed reject any match that begins inside an earlier
        // claim.
        detected.Sort(((TokenMatch a, TokenMatch b) => a.StartIndex.CompareTo(b.StartIndex)));
        Dictionary<TokenType, int>? sharedByType = null;
        List<TypedValueClaim> claims = new List<TypedValueClaim>();
        int consumed = 0;
        foreach (TokenMatch match in detected)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int relative = match.StartIndex - prefix.Length;
            // Skips verbatim and empty matches, matches overlapping an earlier claim, matches
            // starting in the prefix (their negative offset is below consumed) and matches running
            // past the value.
            if (match.PreserveVerbatim || match.Length == 0 || relative < consumed || relative + match.Length > value.Length)
            {
                continue;
            }

            // Only the offset is rebased; Value is unchanged, so the fake is looked up by the same
            // original text as in Tokenize.
            TokenMatch adjusted = match with
            {
                StartIndex = relative
            };
            // Any non-Off action other than Tokenize is treated as Redact here, and the label
            // always uses the type name.
            string replacement = ((typeAction != TypeAction.Tokenize) ? string.Create(CultureInfo.InvariantCulture, $"[REDACTED-{type}]") : GetOrCreateFake(adjusted, policy.SessionSeed, map, null, ref sharedByType));
            claims.Add(new TypedValueClaim(relative, match.Length, replacement));
            consumed = relative + match.Length;
        }

        return claims;
    }

    /// <summary>
    /// Returns the configured generator for a type, or null when there is none.
    /// </summary>
    internal IGenerator? GeneratorFor(TokenType type)
    {
        return _generators.GetValueOrDefault(type);
    }

    /// <summary>
    /// Looks the original up in the map first, so a value already tokenized in this or an earlier
    /// call reuses its fake and is not counted again. sharedByType is created and incremented only
    /// when the map adds a new entry; it stays null otherwise, which Tokenize uses to decide
    /// whether to set SharedFakesByType.
    /// </summary>
    private string GetOrCreateFake(TokenMatch match, int seed, TokenMap map, string? customName, ref Dictionary<TokenType, int>? sharedByType)
    {
        string existing = map.GetFake(match.Value);
        if (existing != null)
        {
            return existing;
        }

        // Custom patterns get a new CustomPatternGenerator bound to their name; detector matches
        // use their type's generator.
        IGenerator? generator = ((customName == null) ? _generators.GetValueOrDefault(match.Type) : new CustomPatternGenerator(customName));
        if (generator == null)
        {
            // With no generator the original text comes back, and Tokenize then treats the span as
            // unchanged.
            return match.Value;
        }

        // created is true only when this call added the entry.
        string fake = map.GetOrAdd(match.Value, match.Type, generator, seed, out bool created);
        if (created)
        {
            if (sharedByType == null)
            {
                sharedByType = new Dictionary<TokenType, int>();
            }

            sharedByType.TryGetValue(match.Type, out int count);
            sharedByType[match.Type] = count + 1;
        }

        return fake;
    }

    /// <summary>
    /// Passes the minting and perturbing functions to SelfCollisionGuard.EnsureNotIdentity, which
    /// supplies the value and a salt to the minting function.
    /// </summary>
    internal static string GenerateCustomFake(string original, int seed, string patternName)
    {
        return SelfCollisionGuard.EnsureNotIdentity(original, seed, (string value, int salt) => MintCustomFake(value, salt, patternName), PerturbCollidingCustomFake);
    }
    internal static string MintCustomFake(string original, int seed, string patternName)
    {
        // Hashes "seed|name|original" with SHA-256 and keeps the first three bytes as six
        // lowercase hex digits, so the fake is deterministic for a given seed and name; distinct
        // originals can still share a suffix, since there are only 16,777,216 of them.
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(string.Create(CultureInfo.InvariantCulture, $"{seed}|{patternName}|{original}")));
        return string.Create(CultureInfo.InvariantCulture, $"[CUSTOM-{patternName}-{hash[0]:x2}{hash[1]:x2}{hash[2]:x2}]");
    }

    /// <summary>
    /// Changes the last hex digit, the character just before the closing bracket, and keeps the
    /// rest of the fake; throws on null or empty input.
    /// </summary>
    internal static string PerturbCollidingCustomFake(string fake)
    {
        ArgumentException.ThrowIfNullOrEmpty(fake);
        char[] chars = fake.ToCharArray();
        chars[^2] = SelfCollisionGuard.FlipLowHexBit(chars[^2]);
        return new string(chars);
    }
    /// <summary>
    /// Iterator, so the regex is compiled only when Tokenize starts enumerating. ExplicitCapture
    /// stops unnamed groups from capturing, CultureInvariant makes case-insensitive matching
    /// independent of culture, and the two-second timeout bounds each match attempt.
    /// </summary>
    private static IEnumerable<TokenMatch> DetectCustomPattern(string content, CustomPattern pattern)
    {
        Regex regex;
        try
        {
            regex = new Regex(pattern.Pattern, RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(2.0));
        }
        catch (ArgumentException)
        {
            yield break;
        }

        MatchCollection matches = regex.Matches(content);
        foreach (Match m in matches)
        {
            // Each match becomes a Custom match with the pattern's minimum confidence as its
            // confidence, and it is never verbatim.
            yield return new TokenMatch(TokenType.Custom, m.Value, m.Index, m.Length, pattern.MinConfidence, false);
        }
    }

    /// <summary>
    /// Disposes only the NER service this instance created; later calls do nothing.
    /// </summary>
    public void Dispose()
    {
        if (!_disposed)
        {
            _ownedNerService?.Dispose();
            _disposed = true;
        }
    }

    /// <summary>
    /// Greedy selection of non-overlapping spans. Candidates are ordered by rank, with demoted
    /// digit runs placed after addresses, then longer first, then higher confidence, then earlier
    /// start. A candidate that overlaps nothing accepted is taken whole; one inside the nearest
    /// accepted span is dropped; otherwise each uncovered run goes through Leftover and is kept as
    /// its own piece, redacted instead of tokenized when Leftover flags it.
    /// </summary>
    private List<(TokenMatch Match, TypeAction Action, string? CustomName)> ResolveOverlaps(List<(TokenMatch Match, TypeAction Action, string? CustomName)> matches, CancellationToken cancellationToken)
    {
        List<(TokenMatch Match, TypeAction Action, string? CustomName)> working = YieldCopiedParts(matches, cancellationToken);
        HashSet<TokenMatch>? givesWay = NumbersCrossingAnAddress(working, cancellationToken);
        List<(TokenMatch Match, TypeAction Action, string? CustomName)> ordered = working.ToList();
        ordered.Sort((a, b) =>
        {
            int byRank = Rank(a.Match, givesWay).CompareTo(Rank(b.Match, givesWay));
            if (byRank != 0)
            {
                return byRank;
            }

            int byLength = b.Match.Length.CompareTo(a.Match.Length);
            if (byLength != 0)
            {
                return byLength;
            }

            int byConfidence = b.Match.Confidence.CompareTo(a.Match.Confidence);
            return (byConfidence != 0) ? byConfidence : a.Match.StartIndex.CompareTo(b.Match.StartIndex);
        });
        List<(TokenMatch Match, TypeAction Action, string? CustomName)> accepted = new List<(TokenMatch, TypeAction, string?)>();
        List<(int Start, int End)> covering = new List<(int, int)>();
        List<(int Start, int End)> gaps = new List<(int, int)>();
        // Keyed by (start, end, index); because accepted spans never overlap, ordering by start
        // also orders them by end, so one lookup finds the only span that can reach a candidate.
        SortedSet<(int Start, int End, int Index)> acceptedSpans = new SortedSet<(int, int, int)>();
        int index = 0;
        foreach ((TokenMatch Match, TypeAction Action, string? CustomName) candidate in ordered)
        {
            cancellationToken.ThrowIfCancellationRequested();
            TokenMatch tokenMatch = candidate.Match;
            int start = tokenMatch.StartIndex;
            int end = start + tokenMatch.Length;
            bool overlaps = false;
            bool contained = false;
            // nearest is the accepted span with the largest start before end; if it ends at or
            // before start, no accepted span touches the candidate.
            if (acceptedSpans.Count > 0)
            {
                (int Start, int End, int Index) nearest = acceptedSpans.GetViewBetween((int.MinValue, int.MinValue, int.MinValue), (end - 1, int.MaxValue, int.MaxValue)).Max;
                overlaps = nearest.Index != 0 && nearest.End > start;
                // contained checks only that nearest span; a candidate covered by several adjacent
                // spans gets no gaps below and adds nothing.
                contained = overlaps && nearest.Start <= start && nearest.End >= end;
            }

            if (!overlaps)
            {
                accepted.Add(candidate);
                index++;
                acceptedSpans.Add((start, end, index));
                continue;
            }

            if (contained)
            {
                continue;
            }

            TokenMatch match = candidate.Match;
            TypeAction action = candidate.Action;
            string? customName = candidate.CustomName;
            (int Start, int End) verbatim = VerbatimSpan(match, action, customName);
            UncoveredRuns(match, acceptedSpans, covering, gaps);
            // Gaps from UncoveredRuns are absolute offsets, while Leftover works in offsets within
            // the match, hence the subtraction of start.
            foreach ((int Start, int End) gap in gaps)
            {
                (int Start, int End, bool Identity)? leftover = Leftover(match, gap.Start - start, gap.End - start, verbatim);
                if (!leftover.HasValue)
                {
                    continue;
                }

                (int runStart, int runEnd, bool identity) = leftover.Value;
                // Each piece is a copy of the match narrowed to its run, with type and confidence
                // kept.
                accepted.Add((match with
                {
                    Value = match.Value.Substring(runStart, runEnd - runStart),
                    StartIndex = start + runStart,
                    Length = runEnd - runStart
                }, identity ? TypeAction.Redact : action, customName));
                index++;
                acceptedSpans.Add((start + runStart, start + runEnd, index));
            }
        }

        return accepted;
    }

    /// <summary>
    /// Handles person-data or custom matches that partly overlap the verbatim span of another
    /// match: each such claimant is switched to Redact, and the other match is redacted whole,
    /// except that an Ipv4 match is cut to its identity span, or removed if that span has no letter
    /// or digit. Returns the input list itself when nothing changes, otherwise a modified copy.
    /// </summary>
    private List<(TokenMatch Match, TypeAction Action, string? CustomName)> YieldCopiedParts(List<(TokenMatch Match, TypeAction Action, string? CustomName)> matches, CancellationToken cancellationToken)
    {
        int longest = 0;
        List<(int Start, int End, int Index)>? claimants = null;
        for (int i = 0; i < matches.Count; i++)
        {
            (TokenMatch Match, TypeAction Action, string? CustomName) entry = matches[i];
            TokenMatch match = entry.Match;
            string? customName = entry.CustomName;
            // Claimants are non-empty, non-verbatim, class-rank-1 or custom matches with no
            // line-breaking whitespace.
            if (match.Length <= 0 || match.PreserveVerbatim || (!IsPersonData(match.Type) && customName == null) || !WithinOneLine(match.Value))
            {
                continue;
            }

            (claimants ?? (claimants = new List<(int, int, int)>())).Add((match.StartIndex, match.StartIndex + match.Length, i));
            // The longest claimant bounds the search window in ClaimantsOfCopiedPart.
            longest = Math.Max(longest, match.Length);
        }

        if (claimants == null)
        {
            return matches;
        }

        // The tuple sort orders claimants by start, then end, then index, which the binary search
        // depends on.
        claimants.Sort();
        List<(TokenMatch Match, TypeAction Action, string? CustomName)>? result = null;
        HashSet<int> yielding = new HashSet<int>();
        List<int>? removals = null;
        List<int> claimed = new List<int>();
        for (int j = 0; j < matches.Count; j++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            (TokenMatch Match, TypeAction Action, string? CustomName) entry = matches[j];
            TokenMatch candidate = entry.Match;
            TypeAction action = entry.Action;
            string? customName = entry.CustomName;
            // Class-rank-0 matches never yield.
            if (candidate.Length == 0 || ClassRank(candidate.Type) == 0)
            {
                continue;
            }

            claimed.Clear();
            (int Start, int End)? verbatim = ClaimantsOfCopiedPart(candidate, action, customName, claimants, longest, claimed);
            if (!verbatim.HasValue)
            {
                continue;
            }

            // The copy is made at the first change only.
            result ??= matches.ToList();
            yielding.UnionWith(claimed);
            // Every type but Ipv4 becomes a whole-match redaction.
            if (!KeepsIdentityWhenYielding(candidate.Type))
            {
                result[j] = (candidate, TypeAction.Redact, customName);
                continue;
            }

            (int keepStart, int keepEnd) = IdentitySpan(candidate.Length, verbatim.Value);
            // Example: a 12-character Ipv4 match with verbatim span (0, 8) becomes a 4-character
            // match covering offsets 8 to 12 of the old one.
            if (HoldsLetterOrDigit(candidate.Value, keepStart, keepEnd))
            {
                result[j] = (candidate with
                {
                    Value = candidate.Value.Substring(keepStart, keepEnd - keepStart),
                    StartIndex = candidate.StartIndex + keepStart,
                    Length = keepEnd - keepStart
                }, action, customName);
            }
            else
            {
                (removals ?? (removals = new List<int>())).Add(j);
            }
        }

        if (result == null)
        {
            return matches;
        }

        // Claimants are redacted before removals so indexes recorded against the original list
        // still point at the right entries.
        foreach (int claimantIndex in yielding)
        {
            (TokenMatch Match, TypeAction Action, string? CustomName) claimant = result[claimantIndex];
            result[claimantIndex] = (claimant.Match, TypeAction.Redact, claimant.CustomName);
        }

        if (removals != null)
        {
            // Removed back to front so earlier indexes stay valid.
            for (int k = removals.Count - 1; k >= 0; k--)
            {
                result.RemoveAt(removals[k]);
            }
        }

        return result;
    }

    /// <summary>
    /// Adds to claimed the indexes of claimants that overlap match only partly and intersect its
    /// verbatim span, and returns that span when there is at least one. Returns null at once when
    /// the identity span is the whole match, that is, when the verbatim span is empty or touches
    /// neither end.
    /// </summary>
    private (int Start, int End)? ClaimantsOfCopiedPart(TokenMatch match, TypeAction action, string? customName, List<(int Start, int End, int Index)> claimants, int longest, List<int> claimed)
    {
        (int Start, int End)? verbatim = null;
        int start = match.StartIndex;
        int end = start + match.Length;
        // Starts at the first claimant beginning at or after start - longest + 1; one starting
        // earlier is at most longest long and so ends by start. Example: longest 8 and start 20
        // give 13, and a claimant at 12 ends by 20.
        int position = claimants.BinarySearch((start - longest + 1, int.MinValue, int.MinValue));
        position = ((position < 0) ? (~position) : position);
        while (position < claimants.Count && claimants[position].Start < end)
        {
            (int claimStart, int claimEnd, int claimIndex) = claimants[position];
            bool insideMatch = start <= claimStart && claimEnd <= end;
            bool coversMatch = claimStart <= start && end <= claimEnd;
            if (claimEnd > start && !insideMatch && !coversMatch)
            {
                if (!verbatim.HasValue)
                {
                    verbatim = VerbatimSpan(match, action, customName);
                    (int identityStart, int identityEnd) = IdentitySpan(match.Length, verbatim.Value);
                    if (identityStart == 0 && identityEnd == match.Length)
                    {
                        return null;
                    }
                }

                // Half-open intersection of the claimant with the verbatim span, in absolute
                // offsets.
                if (Math.Max(claimStart, start + verbatim.Value.Start) < Math.Min(claimEnd, start + verbatim.Value.End))
                {
                    claimed.Add(claimIndex);
                }
            }

            position++;
        }

        return (claimed.Count > 0) ? verbatim : null;
    }

    private static bool KeepsIdentityWhenYielding(TokenType type)
    {
        return type == TokenType.Ipv4;
    }

    private static bool IsPersonData(TokenType type)
    {
        return ClassRank(type) == 1;
    }

    /// <summary>
    /// Finds phone, SSN and card matches that partly overlap an IPv4, IPv6 or MAC match; a number
    /// inside an address, or containing one, is not included. Returns null when there are none or
    /// when either kind is absent. The set compares by reference, so only these exact match
    /// instances are demoted and not other matches with equal values.
    /// </summary>
    private static HashSet<TokenMatch>? NumbersCrossingAnAddress(List<(TokenMatch Match, TypeAction Action, string? CustomName)> matches, CancellationToken cancellationToken)
    {
        bool hasDigitRun = false;
        int longest = 0;
        List<(int Start, int End)>? addresses = null;
        foreach ((TokenMatch Match, TypeAction Action, string? CustomName) entry in matches)
        {
            TokenMatch match = entry.Match;
            if (match.Length == 0)
            {
                continue;
            }

            if (IsDigitRun(match.Type))
            {
                hasDigitRun = true;
            }
            else if (IsAddress(match.Type))
            {
                (addresses ?? (addresses = new List<(int, int)>())).Add((match.StartIndex, match.StartIndex + match.Length));
                longest = Math.Max(longest, match.Length);
            }
        }

        if (!hasDigitRun || addresses == null)
        {
            return null;
        }

        addresses.Sort();
        HashSet<TokenMatch>? result = null;
        foreach ((TokenMatch Match, TypeAction Action, string? CustomName) entry in matches)
        {
            TokenMatch number = entry.Match;
            cancellationToken.ThrowIfCancellationRequested();
            if (number.Length == 0 || !IsDigitRun(number.Type))
            {
                continue;
            }

            int start = number.StartIndex;
            int end = start + number.Length;
            // Same window bound as in ClaimantsOfCopiedPart: an address starting before start -
            // longest + 1 cannot reach start.
            int index = addresses.BinarySearch((start - longest + 1, int.MinValue));
            index = ((index < 0) ? (~index) : index);
            while (index < addresses.Count && addresses[index].Start < end)
            {
                (int addressStart, int addressEnd) = addresses[index];
                bool numberInside = addressStart <= start && end <= addressEnd;
                bool addressInside = start <= addressStart && addressEnd <= end;
                if (addressEnd > start && !numberInside && !addressInside)
                {
                    (result ?? (result = new HashSet<TokenMatch>(ReferenceEqualityComparer.Instance))).Add(number);
                    break;
                }

                index++;
            }
        }

        return result;
    }

    /// <summary>
    /// Sort key is the class rank with a 0 tiebreak, or (2, 1) for a demoted number, which places
    /// it after every rank-2 match and before rank 3. Example: a phone normally ranks (1, 0), but
    /// crossing an IPv4 it ranks (2, 1).
    /// </summary>
    private static (int Rank, int Won) Rank(TokenMatch match, HashSet<TokenMatch>? givesWay)
    {
        return (givesWay?.Contains(match) != true) ? (ClassRank(match.Type), 0) : (ClassRank(TokenType.Ipv4), 1);
    }

    private static bool IsDigitRun(TokenType type)
    {
        return type == TokenType.Phone || type == TokenType.Ssn || type == TokenType.CreditCard;
    }

    private static bool IsAddress(TokenType type)
    {
        return type == TokenType.Ipv4 || type == TokenType.Ipv6 || type == TokenType.MacAddress;
    }

    /// <summary>
    /// Start and end within the match of the range the generator's VerbatimRange reports. It is (0,
    /// 0) unless a type generator will tokenize the match, so redactions, verbatim matches, custom
    /// patterns and types without a generator have none. Range.GetOffsetAndLength throws if the
    /// range lies outside the value.
    /// </summary>
    private (int Start, int End) VerbatimSpan(TokenMatch match, TypeAction action, string? customName)
    {
        if (action != TypeAction.Tokenize || match.PreserveVerbatim || customName != null || !_generators.TryGetValue(match.Type, out IGenerator? generator))
        {
            return (Start: 0, End: 0);
        }

        (int offset, int length) = generator.VerbatimRange(match.Value).GetOffsetAndLength(match.Length);
        return (offset, offset + length);
    }

    /// <summary>
    /// Fills gaps with the stretches of match not covered by accepted spans, in ascending order and
    /// absolute offsets; covering is reused scratch space. Example: match 10..30 with accepted
    /// 12..15 and 20..25 gives gaps 10..12, 15..20 and 25..30.
    /// </summary>
    private static void UncoveredRuns(TokenMatch match, SortedSet<(int Start, int End, int Index)> accepted, List<(int Start, int End)> covering, List<(int Start, int End)> gaps)
    {
        covering.Clear();
        gaps.Clear();
        int start = match.StartIndex;
        int end = start + match.Length;
        if (match.Length == 0)
        {
            return;
        }

        // Walks accepted spans starting before end from the right; since spans do not overlap, the
        // first one ending at or before start means no earlier one reaches the match. Empty spans
        // are skipped.
        foreach ((int Start, int End, int Index) span in accepted.GetViewBetween((int.MinValue, int.MinValue, int.MinValue), (end - 1, int.MaxValue, int.MaxValue)).Reverse())
        {
            if (span.End <= start)
            {
                break;
            }

            if (span.Start < span.End)
            {
                covering.Add((span.Start, span.End));
            }
        }

        int cursor = start;
        // covering is in descending order, so it is read backwards; k = -1 adds a zero-width cover
        // at end to close the last gap.
        for (int k = covering.Count - 1; k >= -1; k--)
        {
            int coverStart;
            int coverEnd;
            if (k < 0)
            {
                coverStart = end;
                coverEnd = end;
            }
            else
            {
                (coverStart, coverEnd) = covering[k];
            }

            // Clamped so a cover starting before the cursor gives no gap.
            int gapEnd = Math.Max(cursor, Math.Min(end, coverStart));
            if (gapEnd > cursor)
            {
                gaps.Add((cursor, gapEnd));
            }

            cursor = Math.Max(cursor, coverEnd);
            if (cursor >= end)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Decides which part of a gap, in offsets within the match, is kept. If a non-empty verbatim
    /// span exists and the whole identity span fits in the gap, that span is kept and tokenized as
    /// usual. Otherwise non-alphanumeric characters are trimmed at edges that cut the match, and
    /// the run is dropped if no letter or digit remains, or if all of them lie in the verbatim
    /// span. Surviving runs of ordinary matches are flagged Identity and redacted by the caller.
    /// </summary>
    private static (int Start, int End, bool Identity)? Leftover(TokenMatch match, int gapStart, int gapEnd, (int Start, int End) verbatim)
    {
        string value = match.Value;
        (int identityStart, int identityEnd) = IdentitySpan(value.Length, verbatim);
        if (verbatim.Start < verbatim.End && gapStart <= identityStart && identityEnd <= gapEnd && HoldsLetterOrDigit(value, identityStart, identityEnd))
        {
            return (identityStart, identityEnd, Identity: false);
        }

        int runStart = gapStart;
        int runEnd = gapEnd;
        // Edges at the match's own start or end are not trimmed. Example: value "abc-123" with gap
        // 0..4 keeps start 0 and trims the trailing '-' to give 0..3.
        if (runStart > 0)
        {
            while (runStart < runEnd && !char.IsLetterOrDigit(value[runStart]))
            {
                runStart++;
            }
        }

        if (runEnd < value.Length)
        {
            while (runEnd > runStart && !char.IsLetterOrDigit(value[runEnd - 1]))
            {
                runEnd--;
            }
        }

        if (!HoldsLetterOrDigit(value, runStart, runEnd))
        {
            return null;
        }

        if (match.PreserveVerbatim)
        {
            return (runStart, runEnd, Identity: false);
        }

        // Nothing to hide when every letter or digit of the run falls in the verbatim span.
        if (!HoldsIdentity(value, runStart, runEnd, verbatim))
        {
            return null;
        }

        return (runStart, runEnd, Identity: true);
    }

    /// <summary>
    /// The part of the value outside the verbatim span when that span touches one end, otherwise
    /// the whole value. With length 10: (0, 3) gives (3, 10), (6, 10) gives (0, 6), and (2, 5) or
    /// an empty span gives (0, 10).
    /// </summary>
    private static (int Start, int End) IdentitySpan(int length, (int Start, int End) verbatim)
    {
        if (verbatim.Start == verbatim.End)
        {
            return (0, length);
        }

        if (verbatim.Start == 0)
        {
            return (verbatim.End, length);
        }

        if (verbatim.End != length)
        {
            return (0, length);
        }

        return (0, verbatim.Start);
    }

    /// <summary>
    /// False for any whitespace other than tab and space-separator characters, so newline, carriage
    /// return, vertical tab, form feed and the Unicode line and paragraph separators make a value
    /// multi-line.
    /// </summary>
    private static bool WithinOneLine(string value)
    {
        foreach (char c in value)
        {
            if (char.IsWhiteSpace(c) && c != '\t' && CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.SpaceSeparator)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Checks the half-open range from..to; an empty range gives false.
    /// </summary>
    private static bool HoldsLetterOrDigit(string value, int from, int to)
    {
        for (int i = from; i < to; i++)
        {
            if (char.IsLetterOrDigit(value[i]))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True when the run has a letter or digit outside the verbatim span.
    /// </summary>
    private static bool HoldsIdentity(string value, int runStart, int runEnd, (int Start, int End) verbatim)
    {
        for (int i = runStart; i < runEnd; i++)
        {
            if (char.IsLetterOrDigit(value[i]) && (i < verbatim.Start || i >= verbatim.End))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Priority classes, lowest winning in ResolveOverlaps: 0 for the types in the first arm, 1 for
    /// the person-data types, 2 for the network types, and 3 for everything else, including Custom.
    /// Rank 1 also decides which matches can be claimants in YieldCopiedParts, and rank-0 matches
    /// never yield there.
    /// </summary>
    private static int ClassRank(TokenType type)
    {
        return type switch
        {
            TokenType.ApiKey or TokenType.Jwt or TokenType.ConnectionString or TokenType.PrivateKeyBlock or TokenType.UrlCredentials or TokenType.Iban or TokenType.CryptoWallet => 0,
            TokenType.Email or TokenType.Phone or TokenType.Ssn or TokenType.CreditCard or TokenType.DateOfBirth or TokenType.PersonalName or TokenType.MedicalId or TokenType.WindowsSid or TokenType.Username => 1,
            TokenType.Ipv4 or TokenType.Ipv6 or TokenType.Fqdn or TokenType.Hostname or TokenType.MacAddress => 2,
            _ => 3,
        };
    }

    /// <summary>
    /// One detector for each of 21 types; only the person-name detector uses the NER runner. Custom
    /// has no entry, since custom matches come from policy patterns.
    /// </summary>
    private static Dictionary<TokenType, IDetector> BuildDefaultDetectors(INerRunner nerRunner)
    {
        Dictionary<TokenType, IDetector> result = new Dictionary<TokenType, IDetector>();
        result[TokenType.Ipv4] = new Ipv4Detector();
        result[TokenType.Ipv6] = new Ipv6Detector();
        result[TokenType.Fqdn] = new FqdnDetector();
        result[TokenType.Hostname] = new HostnameDetector();
        result[TokenType.Email] = new EmailDetector();
        result[TokenType.Phone] = new PhoneDetector();
        result[TokenType.Ssn] = new SsnDetector();
        result[TokenType.CreditCard] = new CreditCardDetector();
        result[TokenType.DateOfBirth] = new DateOfBirthDetector();
        result[TokenType.MedicalId] = new MedicalIdDetector();
        result[TokenType.PersonalName] = new PersonNameDetector(nerRunner);
        result[TokenType.ApiKey] = new ApiKeyDetector();
        result[TokenType.Jwt] = new JwtDetector();
        result[TokenType.ConnectionString] = new ConnectionStringDetector();
        result[TokenType.PrivateKeyBlock] = new PrivateKeyBlockDetector();
        result[TokenType.MacAddress] = new MacAddressDetector();
        result[TokenType.UrlCredentials] = new UrlCredentialsDetector();
        result[TokenType.Iban] = new IbanDetector();
        result[TokenType.CryptoWallet] = new CryptoWalletDetector();
        result[TokenType.WindowsSid] = new WindowsSidDetector();
        result[TokenType.Username] = new UsernameDetector();
        return result;
    }

    /// <summary>
    /// Generators for the same 21 types as the detectors; Custom has none, so GetOrCreateFake
    /// builds a CustomPatternGenerator for pattern matches.
    /// </summary>
    private static Dictionary<TokenType, IGenerator> BuildDefaultGenerators()
    {
        Dictionary<TokenType, IGenerator> result = new Dictionary<TokenType, IGenerator>();
        result[TokenType.Ipv4] = new Ipv4Generator();
        result[TokenType.Ipv6] = new Ipv6Generator();
        result[TokenType.Fqdn] = new FqdnGenerator();
        result[TokenType.Hostname] = new HostnameGenerator();
        result[TokenType.Email] = new EmailGenerator();
        result[TokenType.Phone] = new PhoneGenerator();
        result[TokenType.Ssn] = new SsnGenerator();
        result[TokenType.CreditCard] = new CreditCardGenerator();
        result[TokenType.DateOfBirth] = new DateOfBirthGenerator();
        result[TokenType.MedicalId] = new MedicalIdGenerator();
        result[TokenType.PersonalName] = new PersonNameGenerator();
        result[TokenType.ApiKey] = new ApiKeyGenerator();
        result[TokenType.Jwt] = new JwtGenerator();
        result[TokenType.ConnectionString] = new ConnectionStringGenerator();
        result[TokenType.PrivateKeyBlock] = new PrivateKeyBlockGenerator();
        result[TokenType.MacAddress] = new MacAddressGenerator();
        result[TokenType.UrlCredentials] = new UrlCredentialsGenerator();
        result[TokenType.Iban] = new IbanGenerator();
        result[TokenType.CryptoWallet] = new CryptoWalletGenerator();
        result[TokenType.WindowsSid] = new WindowsSidGenerator();
        result[TokenType.Username] = new UsernameGenerator();
        return result;
    }
    /// <summary>
    /// Generator for one custom pattern: fakes take the form [CUSTOM-name-xxxxxx] with six hex
    /// digits, and IsReservedForFiction recognises that form for this pattern's name.
    /// </summary>
    private sealed class CustomPatternGenerator : IGenerator
    {
        private readonly string _patternName;

        public TokenType Type => TokenType.Custom;

        public CustomPatternGenerator(string patternName)
        {
            _patternName = patternName;
        }

        /// <summary>
        /// Throws ArgumentException on a null or empty original.
        /// </summary>
        public string Generate(string original, int seed)
        {
            ArgumentException.ThrowIfNullOrEmpty(original);
            return GenerateCustomFake(original, seed, _patternName);
        }

        public bool IsReservedForFiction(string candidate)
        {
            ArgumentException.ThrowIfNullOrEmpty(candidate);
            // Ordinal check for the "[CUSTOM-" + name + "-" prefix and a closing bracket at the
            // end; the hex digits between them are not checked.
            return candidate.StartsWith(string.Create(CultureInfo.InvariantCulture, $"[CUSTOM-{_patternName}-"), StringComparison.Ordinal) && candidate.EndsWith(']');
        }
    }
}
