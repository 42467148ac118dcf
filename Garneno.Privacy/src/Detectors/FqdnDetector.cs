/*
 * Finds dotted multi-label names in text with a generated regex and reports the domain each one
 * settles to as an Fqdn token of confidence 0.85. Detect checks its argument and hands off to a
 * lazy iterator. The iterator drops matches glued to more word characters and splits runs holding
 * _-labels into stretches of plain labels. Each stretch goes through DomainInStretch, which picks
 * the set of extension labels that may not end a domain, using context read by a FileNameTokens
 * instance made for each pass. DomainIn then keeps the whole stretch, or its longest prefix whose
 * last label qualifies.
 */
using System.Buffers;
using System.Net;
using Garneno.Core.Entities;
using System.Text.RegularExpressions;

namespace Garneno.Privacy.Detectors;

/// <summary>
/// Fully-qualified domain name detector. Structural — any multi-label name
/// whose final label is plausibly a TLD. Catches the interface tokens and
/// enterprise hosts the keyword dictionary can never enumerate.
/// </summary>
public sealed partial class FqdnDetector : IDetector
{
    /// <summary>Which set of labels disqualifies a final label.</summary>
    private enum Exemption { FileExtensions, ModuleExtensions }

    /// <summary>
    /// Module extensions never end a domain, and file-type extensions are excluded only under the
    /// FileExtensions exemption; all sets compare case-insensitively. Static initializers run in
    /// textual order, so the union below must stay after both sets it reads, or it would read null.
    /// </summary>
    private static readonly HashSet<string> ExemptFinalLabels
        = new HashSet<string>(FileExtensionLabels.ModuleExtensions, StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> FileTypeFinalLabels
        = new HashSet<string>(FileExtensionLabels.FileTypeExtensions, StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> FileExtensionFinalLabels
        = new HashSet<string>(ExemptFinalLabels.Concat(FileTypeFinalLabels), StringComparer.OrdinalIgnoreCase);

    // Span probes, so the hot path splits a candidate without a string per label.
    private static readonly HashSet<string>.AlternateLookup<ReadOnlySpan<char>> ExemptFinalLabelLookup
        = ExemptFinalLabels.GetAlternateLookup<ReadOnlySpan<char>>();
    private static readonly HashSet<string>.AlternateLookup<ReadOnlySpan<char>> FileTypeFinalLabelLookup
        = FileTypeFinalLabels.GetAlternateLookup<ReadOnlySpan<char>>();
    private static readonly HashSet<string>.AlternateLookup<ReadOnlySpan<char>> FileExtensionFinalLabelLookup
        = FileExtensionFinalLabels.GetAlternateLookup<ReadOnlySpan<char>>();

    /// <summary>The labels this recogniser never takes for a domain.</summary>
    internal static IReadOnlySet<string> NonDomainFileExtensions => FileExtensionFinalLabels;

    /// <summary>True when <paramref name="label"/> is one of this recogniser's file-extension labels.</summary>
    internal static bool IsFileExtension(ReadOnlySpan<char> label) => FileExtensionFinalLabelLookup.Contains(label);
    /// <summary>
    /// Used to find where a hex group starts or ends, and whether an extension label is all hex.
    /// </summary>
    private static readonly SearchValues<char> HexDigits = SearchValues.Create("0123456789ABCDEFabcdef");

    /// <summary>
    /// One shared instance serves every pass; FileNameTokens memoizes its verdict per label.
    /// </summary>
    private static readonly HostnameDetector HostNames = new();

    /// <summary>
    /// Run thresholds for HasLongRunAtLastExtension: 12 hex digits with separators allowed between
    /// them, 7 consecutive decimal digits, or 9 decimal digits with separators allowed.
    /// </summary>
    private const int MinHexRun = 2 * 6;
    private const int MinDecimalRun = 7;
    private const int MinGroupedDecimalRun = 9;

    public TokenType Type => TokenType.Fqdn;

    public IEnumerable<TokenMatch> Detect(string content)
    {
        // Checked here rather than in DetectCore, because the iterator body would not run, and so
        // would not throw, until the result is first enumerated.
        ArgumentNullException.ThrowIfNull(content);
        return DetectCore(content);
    }

    private static IEnumerable<TokenMatch> DetectCore(string content)
    {
        // Holds cached context for this pass; ReadsAsBefore needs its indexes to arrive in
        // increasing order, as regex matches do.
        var tokens = new FileNameTokens(content);
        foreach (Match m in FqdnRegex().Matches(content))
        {
            // The name carries on past the match, with hyphens and then a word character following
            // it, such as a last label longer than 63 characters, so none of it is reported.
            if (m.Groups["glued"].Success) continue;
            var value = m.Value;
            // Any label counts, the first included; only whether one exists matters here.
            var hasExtension = LastFileExtensionStart(value) >= 0;
            // Evaluated only when an extension is present, so runs without one never trigger the
            // token scan.
            var asBefore = hasExtension && tokens.ReadsAsBefore(m.Index);
            // '\0' stands for the edge of the text on either side.
            var before = m.Index > 0 ? content[m.Index - 1] : '\0';
            var after = m.Index + m.Length < content.Length ? content[m.Index + m.Length] : '\0';
            if (!value.Contains('_', StringComparison.Ordinal))
            {
                var domain = DomainInStretch(value, true, before, after, hasExtension, asBefore, tokens);
                if (domain is not null)
                    yield return new TokenMatch(TokenType.Fqdn, domain, m.Index, domain.Length, 0.85f, false);
            }
            else
            {
                foreach (var (start, len) in PlainLabelStretches(value))
                {
                    var stretch = value.Substring(start, len);
                    // A stretch that ends before the match does is followed by the '.' that
                    // precedes the next _-label. Later stretches still receive the character
                    // before the whole match, but with startsRun false.
                    var next = start + len < value.Length ? value[start + len] : after;
                    var domain = DomainInStretch(stretch, start == 0, before, next, hasExtension, asBefore, tokens);
                    if (domain is not null)
                        yield return new TokenMatch(TokenType.Fqdn, domain, m.Index + start, domain.Length, 0.85f, false);
                }
            }
        }
    }

    /// <summary>
    ///     Start of the last file-extension label in <paramref name="run"/>, or -1 when it holds none.
    /// </summary>
    private static int LastFileExtensionStart(ReadOnlySpan<char> run)
    {
        var end = run.Length;
        while (true)
        {
            // When no dot remains, dot is -1 and the slice below is the first label, so it is
            // checked too. For "a.x.b" with x an extension, the walk tests b, then x, and returns
            // 2.
            var dot = run[..end].LastIndexOf('.');
            if (FileExtensionFinalLabelLookup.Contains(run[(dot + 1)..end])) return dot + 1;
            if (dot < 0) return -1;
            end = dot;
        }
    }

    /// <summary>
    ///     Splits a run holding _-labels into the stretches of plain labels between them,
    ///     keeping only stretches of two or more labels.
    /// </summary>
    private static List<(int Start, int Len)> PlainLabelStretches(string run)
    {
        var pieces = new List<(int Start, int Len)>();
        var start = -1;
        var labelStart = 0;
        var hasPlain = false;
        // i runs one past the end so the last label is closed like the others.
        for (var i = 0; i <= run.Length; i++)
        {
            if (i < run.Length && run[i] != '.') continue;
            // Regex labels are never empty, so labelStart always indexes a character here.
            if (run[labelStart] == '_')
            {
                // hasPlain is set from the second plain label on, so only stretches of two or more
                // labels are kept, and the length stops before the dot preceding this _-label.
                // "a._b.c.d" yields only (5, 3), "c.d", because "a" stands alone.
                if (start >= 0 && hasPlain) pieces.Add((start, labelStart - 1 - start));
                start = -1;
            }
            else if (start < 0)
            {
                start = labelStart;
                hasPlain = false;
            }
            else
            {
                hasPlain = true;
            }
            labelStart = i + 1;
        }
        if (start >= 0 && hasPlain) pieces.Add((start, run.Length - start));
        return pieces;
    }

    private static bool StartsWithHexGroup(ReadOnlySpan<char> text)
    {
        // Leading separators are skipped. Then at least one hex digit must be followed by a
        // character that is neither letter nor digit, so text made only of hex digits, or text
        // like "12g", gives false.
        var rest = text.TrimStart("-:._");
        var stop = rest.IndexOfAnyExcept(HexDigits);
        return stop > 0 && !char.IsAsciiLetterOrDigit(rest[stop]);
    }

    private static bool StartsWithDecimalGroup(ReadOnlySpan<char> text)
    {
        // Same test as StartsWithHexGroup, with decimal digits only.
        var rest = text.TrimStart("-:._");
        var stop = rest.IndexOfAnyExceptInRange('\u0030', '\u0039');
        return stop > 0 && !char.IsAsciiLetterOrDigit(rest[stop]);
    }

    private static string? DomainIn(string stretch, Exemption exemption)
    {
        // An IP literal is never reported as a domain.
        if (IPAddress.TryParse(stretch, out _)) return null;
        var dot = stretch.LastIndexOf('.');
        // If the final label qualifies, the whole stretch is the domain; otherwise labels are
        // dropped from the right.
        if (dot >= 0 && IsDomainFinalLabel(stretch.AsSpan(dot + 1), exemption)) return stretch;
        return LongestDomainPrefix(stretch, exemption);
    }

    private static string? LongestDomainPrefix(string run, Exemption exemption)
    {
        var span = run.AsSpan();
        var end = span.LastIndexOf('.');
        // A module-extension final label rules the run out at once, while a file-type final label
        // under FileExtensions lets the walk go on.
        if (end < 0 || ExemptFinalLabelLookup.Contains(span[(end + 1)..])) return null;
        // allDigits stays true while every dropped label is numeric; IsSharedLibraryName is
        // consulted only then.
        var allDigits = IsAllDigits(span[(end + 1)..]);
        var pastFileType = exemption == Exemption.FileExtensions && FileTypeFinalLabelLookup.Contains(span[(end + 1)..]);
        while (true)
        {
            var candidate = span[..end];
            var dot = candidate.LastIndexOf('.');
            if (dot < 0) return null;
            var label = candidate[(dot + 1)..];
            // Until a file-type label has been dropped, a module extension further left ends the
            // walk with no domain; after one, it is passed over like any other label. Under
            // ModuleExtensions, pastFileType never becomes true.
            if (!pastFileType && ExemptFinalLabelLookup.Contains(label)) return null;
            if (allDigits && IsSharedLibraryName(candidate, dot)) return null;
            // The first prefix whose last label qualifies and which is not itself an IP literal
            // wins, so the result is the longest such prefix.
            if (IsDomainFinalLabel(label, exemption) && !IPAddress.TryParse(candidate, out _))
                return run[..end];
            allDigits = allDigits && IsAllDigits(label);
            pastFileType = pastFileType
                || (exemption == Exemption.FileExtensions && FileTypeFinalLabelLookup.Contains(label));
            end = dot;
        }
    }

    /// <summary>
    /// True when candidate ends in a "so" label and, if its name holds a dot, everything after the
    /// first dot is numeric labels. "libfoo.so" and "a.1.2.so" pass; "a.b.so" does not. So
    /// "libfoo.so.1.2" walks past "2" and "1" with allDigits still true and yields no domain.
    /// </summary>
    private static bool IsSharedLibraryName(ReadOnlySpan<char> candidate, int lastDot)
    {
        if (!candidate[(lastDot + 1)..].Equals("so", StringComparison.OrdinalIgnoreCase)) return false;
        var name = candidate[..lastDot];
        var firstDot = name.IndexOf('.');
        if (firstDot < 0) return true;
        var version = name[(firstDot + 1)..];
        foreach (var part in version.Split('.'))
        {
            if (!IsAllDigits(version[part])) return false;
        }
        return true;
    }

    /// <summary>
    /// The domain a stretch settles to, or null when it holds none.
    /// </summary>
    private static string? DomainInStretch(string stretch, bool startsRun, char before, char after,
        bool hasExtension, bool asBefore, FileNameTokens tokens)
    {
        // A token that reads as before is decided under the module exemption alone, so a file-type
        // final label may end its domain.
        if (asBefore)
            return DomainIn(stretch, Exemption.ModuleExtensions);

        if (!hasExtension)
            return DomainIn(stretch, Exemption.FileExtensions);

        // Before a ':', a stretch ending in a hex group also gets the module exemption.
        if (after == ':' && EndsWithHexGroup(stretch))
            return DomainIn(stretch, Exemption.ModuleExtensions);

        // Otherwise the stricter FileExtensions exemption is tried first, and loosened only when
        // MayHoldAValueOthersMiss allows it.
        var domain = DomainIn(stretch, Exemption.FileExtensions);
        if (domain is null)
        {
            if (!MayHoldAValueOthersMiss(stretch, startsRun, before, tokens))
                return null;
            domain = DomainIn(stretch, Exemption.ModuleExtensions);
        }
        return domain;
    }

    /// <summary>
    /// Whether a stretch ending in a file-extension label could still hold a value
    /// no other recogniser reports, so that it is decided under the module-extension exemption only.
    /// </summary>
    private static bool MayHoldAValueOthersMiss(ReadOnlySpan<char> stretch, bool startsRun, char before,
            FileNameTokens tokens)
    {
        // A stretch after a _-label qualifies at once, as does one after ':' that opens with a hex
        // group.
        if (!startsRun || (before == ':' && StartsWithHexGroup(stretch)))
            return true;
        var firstDot = stretch.IndexOf('.');
        // After a '_', a first label holding a digit qualifies.
        if (before == '_' && firstDot > 0 && stretch[..firstDot].ContainsAnyInRange('0', '9'))
            return true;
        if (HoldsDottedQuadInsideALabel(stretch))
            return true;
        return HoldsANameHostNamesMiss(stretch, tokens);
    }

    /// <summary>
    /// Whether the stretch holds a label with digits and letters, no file extension,
    /// that HostnameDetector does not report whole.
    /// </summary>
    private static bool HoldsANameHostNamesMiss(ReadOnlySpan<char> stretch, FileNameTokens tokens)
    {
        // Cheap exit before splitting: a stretch without digits has no label mixing digits and
        // letters.
        if (!stretch.ContainsAnyInRange('0', '9')) return false;
        foreach (var label in stretch.Split('.'))
        {
            var piece = stretch[label];
            // Skips labels with only letters or only digits, extension labels, and labels
            // HostnameDetector covers whole; the first other label decides true.
            if (!piece.ContainsAnyInRange('0', '9') || !ContainsAsciiLetter(piece)
                    || IsFileExtension(piece) || tokens.HostNamesReportWhole(piece))
                continue;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Runs HostnameDetector on the lone label and looks for a match from index 0 spanning its full
    /// length; a partial match does not count.
    /// </summary>
    private static bool HostNamesReportWhole(string label)
    {
        foreach (var match in HostNames.Detect(label))
        {
            if (match.StartIndex == 0 && match.Length == label.Length) return true;
        }
        return false;
    }

    private static bool EndsWithHexGroup(ReadOnlySpan<char> stretch)
    {
        var last = stretch.LastIndexOfAnyExcept(HexDigits);
        // The last non-hex character must exist, must not be the final character, and must be a
        // separator. "a.b.beef" gives true; "x.y" and "beef" give false.
        return last >= 0 && last < stretch.Length - 1 && !char.IsAsciiLetterOrDigit(stretch[last]);
    }

    private static bool ContainsAsciiLetter(ReadOnlySpan<char> label) =>
        label.ContainsAnyInRange('a', 'z') || label.ContainsAnyInRange('A', 'Z');

    /// <summary>
    ///     Whether a label ending in digits is followed by three octet labels,
    ///     a dotted quad that begins inside a label.
    /// </summary>
    private static bool HoldsDottedQuadInsideALabel(ReadOnlySpan<char> stretch)
    {
        if (!stretch.ContainsAnyInRange('0', '9')) return false;
        var quadRun = 0;
        foreach (var label in stretch.Split('.'))
        {
            var piece = stretch[label];
            if (quadRun > 0 && IsOctet(piece))
            {
                if (++quadRun == 4) return true;
                continue;
            }
            var numericPrefix = piece.LastIndexOfAnyExceptInRange('0', '9') + 1;
            quadRun = numericPrefix >= piece.Length ? 0
                : numericPrefix == 0 && IsOctet(piece) ? 0
                : 1;
        }
        return false;
    }

    /// <summary>Whether <paramref name="label"/> is an IPv4 octet: one to three digits, at most 255.</summary>
    private static bool IsOctet(ReadOnlySpan<char> label)
    {
        var n = label.Length;
        // Length and digit checks come first, so OctetValue reads at most three digits and cannot
        // overflow; leading zeros such as "007" pass.
        return n is > 0 and <= 3
            && !label.ContainsAnyExceptInRange('0', '9')
            && !(OctetValue(label) > 255);
    }

    /// <summary>The numeric value of a non-empty, all-digit span rendered in decimal.</summary>
    private static int OctetValue(ReadOnlySpan<char> digits)
    {
        var value = 0;
        foreach (var c in digits)
            value = value * 10 + (c - '0');
        return value;
    }

    /// <summary>
    ///     Whether <paramref name="candidate"/> ends in a label that may be a top-level domain,
    ///     under the same exemption as Detect.
    /// </summary>
    public static bool LooksLikeDomain(string candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        // Only the final label is tested; unlike Detect, there is no IP check and no walk back to
        // a shorter prefix.
        var dot = candidate.LastIndexOf('.');
        return dot >= 0 && IsDomainFinalLabel(candidate.AsSpan(dot + 1), Exemption.FileExtensions);
    }

    private static bool IsDomainFinalLabel(ReadOnlySpan<char> tld, Exemption exemption)
    {
        // Needs at least two characters, no exclusion under the chosen exemption, and at least one
        // ASCII letter: "42" fails, and "x1" passes unless it is an extension.
        if (tld.Length < 2) return false;
        var excluded = exemption == Exemption.FileExtensions
            ? FileExtensionFinalLabelLookup.Contains(tld)
            : ExemptFinalLabelLookup.Contains(tld);
        if (excluded) return false;
        foreach (var c in tld)
        {
            if (char.IsAsciiLetter(c)) return true;
        }
        return false;
    }

    /// <summary>Whether <paramref name="label"/> consists entirely of ASCII digits (<c>^[0-9]+$</c>).</summary>
    private static bool IsAllDigits(ReadOnlySpan<char> label) =>
        label.Length > 0 && !label.ContainsAnyExceptInRange('0', '9');

    /// <summary>
    /// A match starts at a letter, digit or underscore not preceded by a word character or dot,
    /// directly or across hyphens, or right after an underscore when a letter or digit follows. It
    /// takes two or more dot-joined labels: plain ones of up to 63 letters, digits and inner
    /// hyphens, or _-labels. These sit in an atomic group, so labels are never given back. The
    /// empty glued group succeeds when hyphens and then a word character follow.
    /// </summary>
    [GeneratedRegex(
        @"
        (?=[a-zA-Z0-9_])
        (?: (?<![\w.])(?<![\w.]-+) | (?<=_)(?=[a-zA-Z0-9]) )
        (?>
           (?:[a-zA-Z0-9](?:[a-zA-Z0-9-]{0,61}[a-zA-Z0-9])?        | 
              _(?:[a-zA-Z0-9_-]{0,62}[a-zA-Z0-9_])?)
           (?:\.(?:[a-zA-Z0-9](?:[a-zA-Z0-9-]{0,61}[a-zA-Z0-9])?   | 
                 _(?:[a-zA-Z0-9_-]{0,62}[a-zA-Z0-9_])?))+
        )
        (?<glued>  (?=-*\w) )?",
        RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.IgnorePatternWhitespace)]
    private static partial Regex FqdnRegex();

    /// <summary>
    /// Context for one pass: the ReadsAsBefore verdict for the current token, plus memoized
    /// HostnameDetector answers.
    /// </summary>
    private sealed class FileNameTokens
    {
        private readonly string _content;
        /// <summary>
        /// One past the last scanned token; indexes below it reuse _readsAsBefore.
        /// </summary>
        private int _end;
        private bool _readsAsBefore;
        /// <summary>
        /// Created on first use and keyed by label text, compared ordinally.
        /// </summary>
        private Dictionary<string, bool>? _reportedWhole;

        public FileNameTokens(string content)
        {
            _content = content;
        }

        public bool HostNamesReportWhole(ReadOnlySpan<char> label)
        {
            _reportedWhole ??= new Dictionary<string, bool>(StringComparer.Ordinal);
            // The span lookup finds a cached label without allocating; a string is made only on a
            // miss.
            var lookup = _reportedWhole.GetAlternateLookup<ReadOnlySpan<char>>();
            if (!lookup.TryGetValue(label, out var whole))
            {
                var key = label.ToString();
                whole = FqdnDetector.HostNamesReportWhole(key);
                _reportedWhole[key] = whole;
            }
            return whole;
        }

        public bool ReadsAsBefore(int index)
        {
            // A match inside the token already scanned reuses its verdict, which holds only if
            // indexes never go backwards.
            if (index >= _end)
            {
                var start = index;
                // Token characters are letters, digits, '-', '.', ':' and '_', so the token may
                // reach past the match on both sides.
                while (start > 0 && IsTokenChar(_content[start - 1]))
                    start--;
                _end = index;
                while (_end < _content.Length && IsTokenChar(_content[_end]))
                    _end++;
                // True when the character before the token is neither printable ASCII nor ASCII
                // whitespace, or when the token holds a long digit run up to its last extension
                // label.
                _readsAsBefore = (start > 0 && !IsWhiteSpaceOrPrintableAscii(_content[start - 1]))
                    || HasLongRunAtLastExtension(_content, start, _end);
            }
            return _readsAsBefore;
        }

        private static bool IsTokenChar(char c) =>
            char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or ':' or '_';

        private static bool IsWhiteSpaceOrPrintableAscii(char c) =>
            c is (>= ' ' and <= '~') or (>= '\t' and <= '\r');

        /// <summary>
        /// Hex digits extend the count, other letters or digits in any script reset it, and
        /// separators keep it: "00:1a:2b" counts 6, while "1g2" ends at 1.
        /// </summary>
        private static int NextCount(int hexDigits, char c) =>
            char.IsAsciiHexDigit(c) ? hexDigits + 1
          : char.IsLetterOrDigit(c) ? 0 : hexDigits;

        private static int NextDecimalCount(int decimalDigits, char c) =>
            char.IsAsciiDigit(c) ? decimalDigits + 1
          : char.IsLetterOrDigit(c) ? 0 : decimalDigits;

        private static bool HasLongRunAtLastExtension(string text, int start, int end)
        {
            var token = text.AsSpan(start, end - start);
            var extStart = -1;
            var extEnd = -1;
            // Finds the last extension label: letters, digits and hyphens after a dot, with
            // trailing hyphens trimmed, followed by the token's end, '.' or ':'.
            for (var dot = token.IndexOf('.'); dot >= 0;)
            {
                var labelEnd = dot + 1;
                while (labelEnd < token.Length && (char.IsAsciiLetterOrDigit(token[labelEnd]) || token[labelEnd] == '-'))
                    labelEnd++;
                var stop = labelEnd;
                while (labelEnd > dot + 1 && token[labelEnd - 1] == '-')
                    labelEnd--;
                if (labelEnd > dot + 1 && (stop == token.Length || token[stop] is '.' or ':')
                    && IsFileExtension(token[(dot + 1)..labelEnd]))
                {
                    extStart = dot + 1;
                    extEnd = labelEnd;
                }
                var next = token[stop..].IndexOf('.');
                dot = next < 0 ? -1 : stop + next;
            }
            if (extStart < 0) return false;

            var hexDigits = 0;
            var groupedDigits = 0;
            // Only a token opening with a hex group continues a run from the text before it; the
            // grouped decimal count is seeded too only if the token also opens with a decimal
            // group.
            if (StartsWithHexGroup(token))
            {
                hexDigits = DigitsBefore(text, start, out var decimalBefore);
                groupedDigits = StartsWithDecimalGroup(token) ? decimalBefore : 0;
            }
            var decimalDigits = 0;
            // Scans up to the dot before the extension. The hex and grouped decimal counts cross
            // separators; the plain decimal count needs consecutive digits.
            foreach (var c in token[..(extStart - 1)])
            {
                hexDigits = NextCount(hexDigits, c);
                groupedDigits = NextDecimalCount(groupedDigits, c);
                decimalDigits = char.IsAsciiDigit(c) ? decimalDigits + 1 : 0;
                if (hexDigits >= MinHexRun || decimalDigits >= MinDecimalRun || groupedDigits >= MinGroupedDecimalRun)
                    return true;
            }
            // An all-hex extension label may carry the run on, so counting continues through it
            // and past the token until a non-hex letter or digit.
            if (token[extStart..extEnd].ContainsAnyExcept(HexDigits)) return false;
            for (var i = start + extStart; i < text.Length; i++)
            {
                var c = text[i];
                if (char.IsAsciiHexDigit(c))
                {
                    if (++hexDigits >= MinHexRun) return true;
                }
                else if (char.IsLetterOrDigit(c))
                {
                    break;
                }
            }
            return false;
        }

        private static int DigitsBefore(string text, int start, out int decimalDigits)
        {
            var hexDigits = 0;
            decimalDigits = 0;
            var allDecimal = true;
            // Walks backwards from the token, skipping separators and stopping at a non-hex letter
            // or digit, or once 12 hex digits are found. decimalDigits counts only digits met
            // before the first hex letter, so "ab12-" gives 4 hex and 2 decimal.
            for (var i = start - 1; i >= 0 && hexDigits < MinHexRun; i--)
            {
                var c = text[i];
                if (char.IsAsciiHexDigit(c))
                {
                    hexDigits++;
                    allDecimal = allDecimal && char.IsAsciiDigit(c);
                    if (allDecimal) decimalDigits++;
                }
                else if (char.IsLetterOrDigit(c))
                {
                    break;
                }
            }
            return hexDigits;
        }
    }
}
