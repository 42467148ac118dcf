using System.Buffers;
using System.Collections.Immutable;
using System.Diagnostics.Tracing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Garneno.Privacy;

/// <summary>
/// Finds every occurrence of a set of known original values in a text, in one pass,
/// and replaces them.
/// </summary>
internal sealed class KnownValueScanner
{
    private const int AsciiLimit = 128;
    private readonly Node _root = new();
    private readonly bool[] _asciiFirstChar = new bool[AsciiLimit];
    private bool _hasNonAsciiFirstChar;

    /// <summary>Encoder for the relaxed JSON-escaped form of a value.</summary>
    /// <remarks>
    /// Unsafe-relaxed leaves non-ASCII and HTML-sensitive characters as they are, so its form of a
    /// value can differ from the default encoder's.
    /// </remarks>
    private static readonly JavaScriptEncoder RelaxedEncoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping;

    /// <summary>The hexadecimal digits of a JSON <c>\u</c> escape.</summary>
    private static readonly SearchValues<char> HexDigits = SearchValues.Create("0123456789abcdefABCDEF".AsSpan());

    /// <summary>The number of values the scanner is matching against.</summary>
    public int Count { get; private set; }

    /// <summary>Adds one known original and the placeholder it stands for.</summary>
    public void Add(string original, string replacement)
    {
        AddWithEncodings(original, replacement);
        // Count counts originals, not forms. Forms added through AddResidual leave it unchanged,
        // so with only residual forms Scan returns the text unaltered.
        Count++;
    }

    /// <summary>
    /// Adds a residual form of a known original: a form matched with the boundary rules of the
    /// original it was derived from.
    /// </summary>
    /// <remarks>
    /// A residual match may enclose a region an earlier pass has already written; see
    /// <see cref="TouchesWritten"/>.
    /// </remarks>
    public void AddResidual(string form, string replacement, string original)
    {
        ArgumentException.ThrowIfNullOrEmpty(form);
        ArgumentException.ThrowIfNullOrEmpty(replacement);
        ArgumentException.ThrowIfNullOrEmpty(original);
        // The boundary rules follow the original's first and last character, not the form's. The
        // form may start or end differently.
        AddForm(form, replacement, original,
            needsStart: char.IsLetterOrDigit(original[0]),
            needsEnd: char.IsLetterOrDigit(original[original.Length - 1]),
            residual: true);
    }

    /// <summary>
    /// Replaces every known original, or every occurrence of its JSON-escaped form, with its
    /// placeholder.
    /// </summary>
    /// <param name="text">The text to scan.</param>
    /// <param name="written">
    /// The regions an earlier pass has already replaced, in ascending order, as start and
    /// length over <paramref name="text"/>. Empty or null when nothing was written yet. A
    /// match that overlaps any of them is left alone, unless it is a residual match that holds
    /// the region whole.
    /// </param>
    /// <param name="replaced">The number of matches replaced.</param>
    /// <returns>The text with known originals replaced.</returns>
    /// <remarks>
    /// <para>
    /// At each position the longest known value that fits its boundaries wins, so with both
    /// <c>Köln</c> and <c>Kölner Str.</c> known the longer one is replaced whole.
    /// </para>
    /// <para>
    /// Matching is ordinal and case-sensitive.
    /// </para>
    /// <para>
    /// A value is also matched in each of its JSON-escaped forms. The plain original is preferred
    /// when two forms are identical, because the first form registered is kept.
    /// </para>
    /// <para>
    /// A value whose first character is a letter or digit is not matched straight after a letter
    /// or digit of the same script. The one exception is a JSON escape such as <c>\n</c> or a
    /// <c>\u</c> escape of a non-word character, and only where it sits inside a JSON string that
    /// opens where a string may open and continues validly to its closing quote.
    /// </para>
    /// </remarks>
    public string Apply(string text, IReadOnlyList<(int Start, int Length)>? written, out int replaced)
    {
        ArgumentNullException.ThrowIfNull(text);
        return Scan(text, written, null, out replaced);
    }

    /// <summary>
    /// Collects every known original, or every escaped form of one, that occurs in
    /// <paramref name="text"/>, without changing the text.
    /// </summary>
    /// <remarks>
    /// The replacement pass shares this scanner, so whatever it accepts and rejects is decided for both
    /// at once.
    /// </remarks>
    public void Find(string text, ICollection<string> found)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(found);

        Scan(text, null, found, out _);
    }

    private string Scan(string text, IReadOnlyList<(int Start, int Length)>? written, ICollection<string>? found, out int replaced)
    {
        replaced = 0;
        JsonStringReader? json = null;

        // With no values or an empty text, nothing can match, and the same string instance is
        // returned.
        if (Count == 0 || text.Length == 0)
        {
            return text;
        }

        StringBuilder? output = null;
        var copied = 0;
        var writtenIndex = 0;
        var index = 0;

        while (index < text.Length)
        {
            // Stepping into a region an earlier pass already wrote must not rescan it.
            if (written != null)
            {
                // Regions are ascending, so those ending at or before index can be dropped for
                // good. writtenIndex never moves backwards.
                while (writtenIndex < written.Count && written[writtenIndex].Start + written[writtenIndex].Length <= index)
                {
                    writtenIndex++;
                }
                if (writtenIndex < written.Count && written[writtenIndex].Start < index)
                {
                    // If index lands inside a written region, it jumps to that region's end. The
                    // placeholder text itself is never matched.
                    index = written[writtenIndex].Start + written[writtenIndex].Length;
                    continue;
                }
            }

            var character = text[index];
            var leftBounded = true;
            // This first-character filter skips the boundary check and the trie walk at positions
            // where no form can start. Every non-ASCII character shares one flag.
            if (character >= AsciiLimit ? _hasNonAsciiFirstChar : _asciiFirstChar[character])
            {
                leftBounded = IsBoundaryBefore(text, index, ref json);
                // When the left boundary fails on a letter or digit, no value may start here. When
                // it fails on any other character, the walk still runs, because a terminal without
                // NeedsStart or a path terminal can still match.
                if (leftBounded || !char.IsLetterOrDigit(character))
                {
                    // Walk the shared prefix of every value at once.
                    var node = _root;
                    Terminal? matched = null;
                    var matchedEnd = 0;
                    // The walk continues after the first terminal it accepts, so a later, longer
                    // terminal replaces it. This is how the longest value that fits wins.
                    for (var i = index; i < text.Length; i++)
                    {
                        if (node.Children is not { } children || !children.TryGetValue(text[i], out var next))
                        {
                            break;
                        }

                        node = next;
                        if (node.Terminal is { } terminal
                            && (terminal.IsPath
                                ? StartsPath(text, index)
                                : leftBounded || !terminal.NeedsStart)
                            && EndsAt(text, i + 1, terminal))
                        {
                            matched = terminal;
                            matchedEnd = i + 1;
                        }
                    }

                    // The match is rejected as a whole, and the scan moves only one position. A
                    // shorter value starting at the next character can still match.
                    if (matched is null || TouchesWritten(written, writtenIndex, index, matchedEnd, matched.IsResidual))
                    {
                        // No value fits here, or it would overlap a placeholder: move on.
                        index++;
                    }
                    else
                    {
                        replaced++;
                        if (found is not null)
                        {
                            // In Find mode, nothing is copied or built. Only the original is
                            // reported, once per match, so an original found twice is added twice.
                            found.Add(matched.Original);
                        }
                        else
                        {
                            // The builder is created on the first replacement. A text with no
                            // match is returned as the same instance.
                            output ??= new StringBuilder(text.Length);
                            output.Append(text, copied, index - copied).Append(matched.Replacement);
                            copied = matchedEnd;
                        }

                        // Scanning resumes after the match, so matches never overlap.
                        index = matchedEnd;
                    }

                    continue;
                }
            }

            index++;
        }

        if (output is null)
        {
            return text;
        }

        output.Append(text, copied, text.Length - copied);
        return output.ToString();
    }

    /// <summary>
    /// True when the match from start to end overlaps a region an earlier pass already wrote.
    /// </summary>
    /// <param name="from">
    /// The first region that may still reach the match; the regions before it end before the
    /// scan position.
    /// </param>
    private static bool TouchesWritten(
        IReadOnlyList<(int Start, int Length)>? written, int from, int start, int end, bool residual)
    {
        if (written is null)
        {
            return false;
        }

        // Because regions are ascending, the first region starting at or after end stops the
        // search.
        for (var i = from; i < written.Count && written[i].Start < end; i++)
        {
            var (writtenStart, writtenLength) = written[i];
            var writtenEnd = writtenStart + writtenLength;
            if (writtenEnd <= start)
            {
                continue;
            }

            // A residual match may hold a written region whole; what never passes is a match
            // that reaches only part of a region.
            if (residual && writtenStart >= start && writtenEnd <= end)
            {
                continue;
            }

            return true;
        }

        return false;
    }

    private void AddWithEncodings(string original, string replacement)
    {
        ArgumentException.ThrowIfNullOrEmpty(original);
        ArgumentException.ThrowIfNullOrEmpty(replacement);

        var needsStart = char.IsLetterOrDigit(original[0]);
        var needsEnd = char.IsLetterOrDigit(original[original.Length - 1]);
        AddForm(original, replacement, original, needsStart, needsEnd, false);

        // Only originals with characters an encoder may rewrite get escaped forms.
        if (!MayBeEscaped(original))
        {
            return;
        }

        var escapedJson = JsonEncodedText.Encode(original, null).ToString();
        if (!string.Equals(escapedJson, original, StringComparison.Ordinal))
        {
            // The placeholder is escaped with the same encoder as the form it replaces, so a match
            // inside a JSON string leaves the string valid.
            AddForm(escapedJson, JsonEncodedText.Encode(replacement, null).ToString(), original, needsStart, needsEnd, false);
        }

        var relaxed = JsonEncodedText.Encode(original, RelaxedEncoder).ToString();
        if (!string.Equals(relaxed, original, StringComparison.Ordinal) && !string.Equals(relaxed, escapedJson, StringComparison.Ordinal))
        {
            AddForm(relaxed, JsonEncodedText.Encode(replacement, RelaxedEncoder).ToString(), original, needsStart, needsEnd, false);
        }
    }

    /// <summary>
    /// True when a JSON encoder may rewrite some character of <paramref name="value"/>: a character
    /// outside printable ASCII, or one of the quoting and HTML-sensitive characters.
    /// </summary>
    private static bool MayBeEscaped(string value)
    {
        foreach (var c in value)
        {
            if (c is < ' ' or > '~' or '"' or '\\' or '&' or '\'' or '<' or '>' or '+' or '`')
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Decides whether a known value may start at <paramref name="index"/>.</summary>
    internal static bool IsBoundaryBefore(string text, int index)
    {
        JsonStringReader? json = null;
        return IsBoundaryBefore(text, index, ref json);
    }

    /// <summary>
    /// Decides whether the text before <paramref name="index"/> lets a known value start there.
    /// </summary>
    private static bool IsBoundaryBefore(string text, int index, ref JsonStringReader? json)
    {
        if (index == 0)
        {
            return true;
        }

        var previous = text[index - 1];
        // A letter or digit before the value blocks it only when it belongs to the same script.
        // `東京Köln` can start `Köln`, but `XKöln` cannot.
        if (!char.IsLetterOrDigit(previous) || ScriptOf(previous) != ScriptOf(text[index]))
        {
            return true;
        }

        // After a JSON escape a value may start although a letter precedes it, but only where
        // the escape is real: inside a JSON string that opens and continues validly; see Apply.
        switch (previous)
        {
            case 'b' or 'f' or 'n' or 'r' or 't' when EndsOddBackslashRun(text, index - 2):
                // The backslash of a two-character escape sits at index - 2, so the escape is real
                // only when an odd run of backslashes ends there. With text `\\nKöln` the run is
                // two long, the `n` is literal, and `Köln` is not allowed to start.
                return (json ??= new JsonStringReader(text)).IsEscapeAt(index - 2);
            case var _ when index >= 6
                && text[index - 5] == 'u'
                && EndsOddBackslashRun(text, index - 6)
                && int.TryParse(text.AsSpan(index - 4, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var code):
                // A \u escape: a boundary when the escaped character is not word text of the same script.
                return (!char.IsLetterOrDigit((char)code) || ScriptOf((char)code) != ScriptOf(text[index]))
                    && (json ??= new JsonStringReader(text)).IsEscapeAt(index - 6);
            default:
                return false;
        }
    }

    /// <summary>
    /// Decides whether <paramref name="index"/> may end a known end-anchored value.
    /// </summary>
    internal static bool IsBoundaryAfter(string text, int index)
    {
        // A change of script between two letters also ends a word. With `Tokyo` known, `Tokyo東京`
        // matches.
        return index == text.Length || !char.IsLetterOrDigit(text[index])
            || (index > 0 && ScriptOf(text[index - 1]) != ScriptOf(text[index]));
    }

    private static bool EndsAt(string text, int end, Terminal terminal)
    {
        if (terminal.IsPath)
        {
            // A path must not end where the path in the text keeps going.
            return (!terminal.NeedsEnd || IsBoundaryAfter(text, end)) && !ContinuesPath(text, end);
        }

        // An end-anchored value also ends before a plural `s`. For example, with `Müller` known,
        // `Müllers` is replaced as far as `Müller` and the `s` is kept.
        return !terminal.NeedsEnd || IsBoundaryAfter(text, end) || EndsBeforePluralS(text, end);
    }

    /// <summary>
    /// True when a path may start at <paramref name="index"/>: not inside a name and not straight
    /// after a slash.
    /// </summary>
    private static bool StartsPath(string text, int index) =>
        index == 0 || (!IsSegmentChar(text[index - 1]) && text[index - 1] is not '/');

    /// <summary>The characters a path holds inside one directory name or file name.</summary>
    private static bool IsSegmentChar(char c) => char.IsLetterOrDigit(c) || c is '-' or '.' or '_' or '~';

    /// <summary>
    /// True when the match ends where the path keeps going.
    /// </summary>
    /// <remarks>
    /// Either a slash and a name follow the match, or the match ends on a slash and a name
    /// follows it.
    /// </remarks>
    private static bool ContinuesPath(string text, int end)
    {
        if (end < text.Length && text[end] == '/')
        {
            return end + 1 < text.Length && IsSegmentChar(text[end + 1]);
        }

        // This covers a form ending in a slash. With `/tmp/` known, it does not match in `/tmp/a`.
        return end > 0 && text[end - 1] == '/' && end < text.Length && IsSegmentChar(text[end]);
    }

    /// <summary>An "s" directly after a value is the same value plural.</summary>
    private static bool EndsBeforePluralS(string text, int index) =>
        index < text.Length && text[index] == 's' && IsBoundaryAfter(text, index + 1);

    /// <summary>The script of a letter, so that a change of script counts as a word boundary.</summary>
    private static int ScriptOf(char c)
    {
        // Everything below the IPA extensions, and everything that is not a letter, counts as Latin.
        if (c < 0x250 || !char.IsLetter(c))
        {
            return LatinScript;
        }

        // Latin letters above 0x24F include the IPA block, the phonetic extensions, Latin Extended
        // Additional, Extended-C, -D and -E, and the fullwidth A to Z and a to z.
        if (c is <= '\x02AF' or >= '\x1D00' and <= '\x1DBF' or >= '\x1E00' and <= '\x1EFF' or >= '\x2C60' and <= '\x2C7F'
            or >= '\xA720' and <= '\xA7FF' or >= '\xAB30' and <= '\xAB6F' or >= '\xFF21' and <= '\xFF3A' or >= '\xFF41' and <= '\xFF5A')
        {
            return LatinScript;
        }

        if (c is >= '\x3040' and <= '\x309F')
        {
            return HiraganaScript;
        }

        if (c is >= '\x30A0' and <= '\x30FF' or >= '\x31F0' and <= '\x31FF' or >= '\xFF66' and <= '\xFF9F')
        {
            return KatakanaScript;
        }

        // This range includes 々 and 〆 (U+3005 and U+3006), which count as Han so that they join
        // the kanji around them.
        if (c is >= '\x4E00' and <= '\x9FFF' or >= '\x3400' and <= '\x4DBF' or >= '\xF900' and <= '\xFAFF'
            or >= '\x2E80' and <= '\x2FDF' or >= '\x3005' and <= '\x3006')
        {
            return HanScript;
        }

        // Anything not placed in a known script falls into one shared Other script. So Cyrillic
        // and Greek letters next to each other form one word.
        return c is >= '\xAC00' and <= '\xD7FF' or >= '\x1100' and <= '\x11FF' or >= '\x3130' and <= '\x318F' or >= '\xA960' and <= '\xA97F'
            or >= '\xFFA0' and <= '\xFFDF'
            ? HangulScript
            : OtherScript;
    }

    // Backslashes ending at the position; an odd count makes the character after them an
    // escaped one, an even count leaves it unescaped.
    private static bool EndsOddBackslashRun(string text, int index)
    {
        var count = 0;
        for (var i = index; i >= 0 && text[i] == '\\'; i--)
        {
            count++;
        }

        // For example, one backslash before `n` makes `\n` an escape, while two backslashes are an
        // escaped backslash followed by a literal `n`.
        return count % 2 == 1;
    }

    private void AddForm(string form, string replacement, string original, bool needsStart, bool needsEnd, bool residual)
    {
        var first = form[0];
        if (first < AsciiLimit)
        {
            _asciiFirstChar[first] = true;
        }
        else
        {
            _hasNonAsciiFirstChar = true;
        }

        var node = _root;
        foreach (var character in form)
        {
            node.Children ??= new Dictionary<char, Node>();
            if (!node.Children.TryGetValue(character, out var child))
            {
                child = new Node();
                node.Children[character] = child;
            }

            node = child;
        }

        // The first form registered for a string keeps its terminal. The plain original, added
        // first, wins over an identical escaped form or a residual form.
        node.Terminal ??= new Terminal(replacement, original, needsStart, needsEnd, IsPath: form[0] == '/', residual);
    }

    /// <summary>
    /// Reads a text the way a JSON parser reads its strings, line by line, to tell whether a
    /// backslash is a real escape inside a string; see <see cref="Apply"/>.
    /// </summary>
    /// <remarks>
    /// A raw line break inside a string is invalid JSON, so every line break ends whatever string
    /// was open. Reading only moves forward, so the whole text is read at most once.
    /// </remarks>
    private sealed class JsonStringReader
    {
        private readonly string _text;
        private int _scanned;
        private int _lineStart;
        private bool _inString;
        private int _stringStart;
        private bool _validSoFar;
        private int _checkedString;
        private bool _checkedVerdict;

        internal JsonStringReader(string text)
        {
            _text = text;
            _stringStart = -1;
            _checkedString = -1;
        }

        internal bool IsEscapeAt(int backslash)
        {
            Advance(backslash);
            // When Advance stops past the backslash, the backslash was consumed as part of an
            // earlier escape, so it starts no escape of its own. An example is the second
            // backslash of `\\`.
            return _scanned == backslash && _inString && _validSoFar
                && (_checkedString == _stringStart || ClosingMemo())
                && _checkedVerdict;
        }

        /// <summary>
        /// Whether the open string opens where a JSON string may open and continues validly from the
        /// scanned position to its closing quote, and memoises the verdict for this string.
        /// </summary>
        /// <remarks>
        /// Several known values inside the same string would otherwise repeat the same walk.
        /// </remarks>
        private bool ClosingMemo()
        {
            _checkedString = _stringStart;
            // The verdict is keyed by the opening quote's position. Later escapes in the same
            // string reuse it instead of walking to the closing quote again.
            return _checkedVerdict = OpensAJsonString(_stringStart) && ClosesValid(_scanned);
        }

        /// <summary>Length of the escape sequence starting at <paramref name="at"/>, or 0 if malformed.</summary>
        private int EscapeLength(int at)
        {
            if (at + 1 >= _text.Length)
            {
                return 0;
            }

            switch (_text[at + 1])
            {
                case '"' or '\\' or '/' or 'b' or 'f' or 'n' or 'r' or 't':
                    return 2;
                case 'u' when at + 5 < _text.Length && !_text.AsSpan(at + 2, 4).ContainsAnyExcept(HexDigits):
                    return 6;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Scans forward to <paramref name="target"/>, tracking the double quoted string open there
        /// and whether its escapes so far are valid.
        /// </summary>
        private void Advance(int target)
        {
            var i = _scanned;
            while (i < target)
            {
                var c = _text[i];
                if (c is '\n' or '\r')
                {
                    // A line break ends any open string; the next line is read afresh.
                    _inString = false;
                    _lineStart = i + 1;
                    i++;
                }
                else if (!_inString)
                {
                    if (c == '"')
                    {
                        _inString = true;
                        _stringStart = i;
                        _validSoFar = true;
                    }

                    i++;
                }
                else if (c == '\\')
                {
                    var length = EscapeLength(i);
                    _validSoFar &= length > 0;
                    // A malformed escape still skips the character after the backslash. That keeps
                    // `\"` from closing the string while _validSoFar records the fault.
                    i += Math.Max(length, 2);
                }
                else
                {
                    // Only an unescaped quote reaches this point, and it closes the string. Any
                    // other character leaves the string open.
                    _inString = c != '"';
                    i++;
                }
            }

            _scanned = i;
        }

        /// <summary>
        /// True when the quote at <paramref name="quote"/> opens a JSON string rather than
        /// closing one, read from the text before it on the same line.
        /// </summary>
        /// <remarks>
        /// An opening quote follows a comma, a colon, an opening bracket or brace, or nothing but
        /// blanks on its line.
        /// </remarks>
        private bool OpensAJsonString(int quote)
        {
            var i = quote - 1;
            // Only blanks on the same line are skipped. A line break resets _lineStart, so a quote
            // that has only blanks before it on its line counts as opening.
            while (i >= _lineStart && _text[i] is '\t' or ' ')
            {
                i--;
            }

            // Reaching before the line start means nothing but blanks precede the quote.
            return i < _lineStart || _text[i] is ',' or ':' or '[' or '{';
        }

        /// <summary>
        /// True when the string open at <paramref name="from"/> continues with valid escapes to its
        /// closing quote. A line break before that quote makes it invalid.
        /// </summary>
        private bool ClosesValid(int from)
        {
            var i = from;
            while (i < _text.Length)
            {
                var c = _text[i];
                if (c is '\n' or '\r')
                {
                    // A raw line break cannot sit inside a JSON string, so the string never closes
                    // validly.
                    return false;
                }

                if (c == '"')
                {
                    return true;
                }

                if (c == '\\')
                {
                    var length = EscapeLength(i);
                    if (length == 0)
                    {
                        return false;
                    }

                    i += length;
                }
                else
                {
                    i++;
                }
            }

            return false;
        }
    }

    private sealed class Node
    {
        public Dictionary<char, Node>? Children { get; set; }
        public Terminal? Terminal { get; set; }
    }

    /// <summary>One known value: what replaces it and which boundaries it needs.</summary>
    /// <remarks>
    /// <c>IsPath</c> marks a form starting with a slash, which is matched only as a whole path.
    /// <c>IsResidual</c> marks a form added through <see cref="AddResidual"/>, which may enclose a
    /// region an earlier pass has written.
    /// </remarks>
    private sealed record Terminal(string Replacement, string Original, bool NeedsStart, bool NeedsEnd, bool IsPath, bool IsResidual);

    /// <summary>Unicode scripts the scan recognises.</summary>
    private const int LatinScript = 0;
    private const int HanScript = 1;
    private const int HiraganaScript = 2;
    private const int KatakanaScript = 3;
    private const int HangulScript = 4;
    private const int OtherScript = 5;
}
