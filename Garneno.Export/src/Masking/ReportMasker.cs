using Garneno.Privacy;
using System.Linq;

namespace Garneno.Export;

// Scans the final report content with the detectors, then swaps each
// hit for a type-tagged marker, so a report saying "[REDACTED-EMAIL]"
// tells the reader something got hidden at that spot.
public sealed class ReportMasker : IReportMasker {
    private readonly Dictionary<TokenType, IDetector> _detectors;

    public ReportMasker(IEnumerable<IDetector> detectors) {
        ArgumentNullException.ThrowIfNull(detectors);
        // ToDictionary throws on two detectors of the same type, so at most one detector per token
        // type is allowed.
        _detectors = detectors.ToDictionary(d => d.Type);
    }

    /// <summary>
    /// Types missing here fall back to the generic "[REDACTED]" marker at replacement time.
    /// </summary>
    private static readonly IReadOnlyDictionary<TokenType, string> Tags =
        new Dictionary<TokenType, string> {
            [TokenType.Ipv4] = "[REDACTED-IP]",
            [TokenType.Ipv6] = "[REDACTED-IPV6]",
            [TokenType.Fqdn] = "[REDACTED-FQDN]",
            [TokenType.Hostname] = "[REDACTED-HOST]",
            [TokenType.Email] = "[REDACTED-EMAIL]",
            [TokenType.Phone] = "[REDACTED-PHONE]",
            [TokenType.Ssn] = "[REDACTED-SSN]",
            [TokenType.CreditCard] = "[REDACTED-CC]",
            [TokenType.DateOfBirth] = "[REDACTED-DOB]",
            [TokenType.PersonalName] = "[REDACTED-NAME]",
            [TokenType.MedicalId] = "[REDACTED-MED-ID]",
            [TokenType.Custom] = "[REDACTED]",
        };

    public string Mask(string content, ReportMaskingPolicy policy) {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(policy);
        // A policy with no types and no custom patterns returns the content untouched without
        // running any detector.
        if (policy.MaskedTypes.Count == 0 &&
            (policy.CustomPatterns is null || policy.CustomPatterns.Count == 0)) {
            return content;
        }

        var matches = CollectMatches(content, policy);
        // With no hits the original string instance is returned, so no copy is built.
        return matches.Count == 0 ? content : ApplyReplacements(content, matches);
    }

    private List<Garneno.Privacy.TokenMatch> CollectMatches(
        string content, ReportMaskingPolicy policy) {
        var matches = new List<Garneno.Privacy.TokenMatch>();

        foreach ((TokenType type, bool shouldMask) in policy.MaskedTypes) {
            // Types set to false, or with no registered detector, are skipped silently.
            if (!shouldMask || !_detectors.TryGetValue(type, out IDetector? detector)) {
                continue;
            }
            foreach (Garneno.Privacy.TokenMatch m in detector.Detect(content)) {
                // Low-confidence detector hits are noise, not proof
                // something needs rewriting.
                if (m.Confidence >= 0.6f) {
                    // Hits below 0.6 confidence are dropped; exactly 0.6 is kept.
                    matches.Add(m);
                }
            }
        }

        // Custom patterns run after the detectors; their hits get confidence 1.0 and the Custom
        // type.
        if (policy.CustomPatterns is not null) {
            foreach (CustomPattern pattern in policy.CustomPatterns) {
                ApplyCustomPattern(content, pattern, matches);
            }
        }

        return matches;
    }

    private static void ApplyCustomPattern(
        string content, CustomPattern pattern, List<Garneno.Privacy.TokenMatch> matches) {
        try {
            // The two-second timeout bounds each match attempt so a pathological pattern cannot
            // stall the export.
            var regex = new System.Text.RegularExpressions.Regex(
                pattern.Pattern,
                System.Text.RegularExpressions.RegexOptions.None,
                TimeSpan.FromSeconds(2));
            foreach (System.Text.RegularExpressions.Match m in regex.Matches(content)) {
                matches.Add(new Garneno.Privacy.TokenMatch(
                    TokenType.Custom, m.Value, m.Index, m.Length, 1.0f, false));
            }
        } catch (ArgumentException) {
            // One malformed user pattern must not abort an entire export. A match timeout is not
            // caught, so the export fails rather than going out partly masked.
        }
    }

    private static string ApplyReplacements(
        string content, List<Garneno.Privacy.TokenMatch> matches) {
        // Keep only the leading match of any overlapping cluster — a second
        // detector firing on a span the first already claimed would
        // otherwise produce a doubled or garbled replacement. The ordering
        // prefers the longest match at a given index, so a residual segment
        // of the same value is not left next to its replacement tag.
        matches.Sort(CompareForKeepFirst);
        var kept = new List<Garneno.Privacy.TokenMatch>(matches.Count);
        // End offset, exclusive, of the last kept span; any match starting before it overlaps.
        int coveredUntil = 0;
        foreach (Garneno.Privacy.TokenMatch m in matches) {
            // Exclusive end of this match, e.g. start 10 with length 5 gives 15.
            int end = m.StartIndex + m.Length;
            // Touching spans such as [0,5) and [5,9) do not overlap and both stay as separate
            // markers.
            if (m.StartIndex >= coveredUntil) {
                kept.Add(m);
                coveredUntil = end;
                continue;
            }

            // Overlapping, but reaching past the kept match: extend the kept
            // match's span to cover this one's tail, so no part of either is
            // left outside the replacement marker.
            if (end > coveredUntil) {
                // The merged span keeps the earlier match's type, so e.g. [10,15) merged with
                // [12,20) becomes [10,20) tagged as the first type.
                Garneno.Privacy.TokenMatch previous = kept[^1];
                kept[^1] = previous with {
                    Value = content[previous.StartIndex..end],
                    Length = end - previous.StartIndex,
                };
                coveredUntil = end;
            }
        }

        // Replace highest offsets first so earlier replacements don't shift
        // the positions of later ones.
        kept.Sort((a, b) => b.StartIndex.CompareTo(a.StartIndex));

        var sb = new System.Text.StringBuilder(content);
        foreach (Garneno.Privacy.TokenMatch m in kept) {
            string tag = Tags.GetValueOrDefault(m.Type, "[REDACTED]");
            // Removing then inserting at the same offset is safe because every later offset was
            // already rewritten.
            sb.Remove(m.StartIndex, m.Length).Insert(m.StartIndex, tag);
        }
        return sb.ToString();
    }

    // Orders by start index, then longest span first, then built-in types
    // ahead of Custom, and finally by token type so two same-length
    // same-start matches still resolve deterministically.
    private static int CompareForKeepFirst(Garneno.Privacy.TokenMatch a, Garneno.Privacy.TokenMatch b) {
        int byStart = a.StartIndex.CompareTo(b.StartIndex);
        if (byStart != 0) {
            return byStart;
        }
        // Reversed comparison puts the longer match first at the same start.
        int byLength = b.Length.CompareTo(a.Length);
        if (byLength != 0) {
            return byLength;
        }
        // false sorts before true, so built-in types come ahead of Custom on equal start and
        // length.
        int byTypePresence = (a.Type == TokenType.Custom).CompareTo(b.Type == TokenType.Custom);
        return byTypePresence != 0
            ? byTypePresence
            : a.Type.CompareTo(b.Type);
    }
}
