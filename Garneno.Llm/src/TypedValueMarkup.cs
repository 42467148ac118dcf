using System.Buffers.Text;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;

namespace Garneno.Llm;

/// <summary>
/// The one pre/post-model encoding for typed values. Before a cell, prompt text or model input
/// crosses the model boundary it passes through <see cref="Mark(string, string)"/>, which wraps it
/// between the reserved non-characters <see cref="Open"/> and <see cref="Close"/>, carrying the
/// declared type kind after a per-process random nonce:
/// <c>U+FDD0 + nonce + kind + U+FDD1 + value + U+FDD2</c>.
///
/// <para>
/// Only a delimiter carrying this process's nonce is read as markup; the nonce is a fresh
/// <see cref="RandomNumberGenerator.GetBytes(int)"/> draw once per process, so text planted in a
/// value cannot form a boundary a reader honours. Reserved code points or reserved escape
/// sequences found anywhere else are never echoed back verbatim.
/// </para>
/// <para>
/// Besides the raw form, <see cref="Unwrap"/> reads an escaped form in which each delimiter is
/// spelled as a six-character <c>\uFDDx</c> escape and the value is a JSON string body.
/// </para>
/// </summary>
public static class TypedValueMarkup
{
    /// <summary>Opens a typed value.</summary>
    public const char Open = '\uFDD0';

    /// <summary>Separates the value's declared type kind from the value itself.</summary>
    public const char Separator = '\uFDD1';

    /// <summary>Closes a typed value.</summary>
    public const char Close = '\uFDD2';

    /// <summary>
    /// The reserved range <see cref="Open"/>, <see cref="Separator"/> and <see cref="Close"/>
    /// come from — none of these reaches the output of a reader except as part of a delimiter
    /// region of this process's own production.
    /// </summary>
    public const char ReservedFirst = '\uFDD0';

    /// <summary>
    /// Upper bound of the reserved range. Any code point from ReservedFirst to ReservedLast, not
    /// only the three delimiters, is replaced when found outside a genuine region.
    /// </summary>
    public const char ReservedLast = '\uFDEF';

    /// <summary>
    /// What a reserved code point found outside a genuine delimiter region is rendered as — its
    /// code point is never echoed back verbatim.
    /// </summary>
    public const char Replacement = '\uFFFD';

    /// <summary>
    /// A per-process random draw (8 bytes — 16 lowercase hex characters), written into every
    /// delimiter this process emits ahead of the kind. A forger who does not know it cannot write
    /// a delimiter a reader in this process honours.
    /// </summary>
    private static readonly string Nonce = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));

    /// <summary>
    /// Must equal the length of Nonce. HasNonceAt and both region readers step over exactly this
    /// many characters after the opening delimiter.
    /// </summary>
    private const int NonceLength = 16; // 8 bytes → 16 hex characters
    /// <summary>
    /// Also caps how far a reader looks for the Separator, so a long run of text after a forged
    /// opening cannot pass as a kind.
    /// </summary>
    private const int MaxKindLength = 32;
    /// <summary>
    /// The reserved escape after its backslash is only five characters ("u" plus four hex digits).
    /// Offsets measured from the backslash add this full length.
    /// </summary>
    private const int EscapeLength = 6; // "\" + "u" + 4 hex digits

    /// <summary>
    /// Wraps <paramref name="value"/>, with any markup it already holds removed first, inside the
    /// type-kind attribute <paramref name="kind"/>.
    /// </summary>
    /// <param name="kind">
    /// The value's declared type kind. Must be non-empty lower-kebab-case (lowercase letters,
    /// digits, hyphens, no leading hyphen) of at most 32 characters. For an invalid kind the value
    /// is returned unmarked.
    /// </param>
    public static string Mark(string kind, string value)
    {
        ArgumentNullException.ThrowIfNull(kind);
        ArgumentNullException.ThrowIfNull(value);
        // Markup already inside the value is resolved first, so the value can never carry a
        // boundary of its own into the wrapper.
        string s = Unwrap(value, null);
        // An invalid kind still returns the unwrapped value, so stray reserved characters are
        // already replaced even when no wrapper is added.
        if (!IsKind(kind.AsSpan()))
        {
            return s;
        }
        // The nonce sits between Open and the kind, and the kind between the nonce and Separator.
        // Both readers rely on this order.
        return string.Concat(Open, Nonce, kind, Separator, s, Close);
    }

    /// <summary>
    /// True when <paramref name="text"/> contains anything <see cref="Unwrap"/> could rewrite —
    /// a reserved code point or a backslash that begins a reserved escape — so a caller can skip
    /// the allocation on the very common path.
    /// </summary>
    public static bool MayContainMarkup(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var s = text.AsSpan();
        // A raw reserved code point alone is enough, because Unwrap always rewrites one, either as
        // a region or as Replacement.
        if (s.IndexOfAnyInRange(ReservedFirst, ReservedLast) >= 0)
        {
            return true;
        }
        for (var i = 0; i < s.Length; )
        {
            // Searching from i finds each backslash in turn. The escape test below looks only at
            // the characters right after it.
            var next = s[i..].IndexOf('\\');
            if (next < 0)
            {
                return false;
            }
            var at = i + next;
            // Parity is ignored here, so this can report true for an escaped reserved escape that
            // Unwrap would leave alone. That only costs the allocation Strip meant to skip.
            if (IsReservedEscapeAt(s, at + 1))
            {
                return true;
            }
            // Advancing one past the backslash lets the next search find a following backslash in
            // the same run.
            i = at + 1;
        }
        return false;
    }

    /// <summary>
    /// A value's readable form with the delimiters, nonce and kind removed, so no reader ever
    /// displays the notation.
    /// </summary>
    public static string Strip(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (!MayContainMarkup(text))
        {
            return text;
        }
        return Unwrap(text, null);
    }

    /// <summary>
    /// Removes the markup from <paramref name="text"/>, writing each marked value's text in its
    /// place and, when <paramref name="spans"/> is given, recording a
    /// <see cref="TypedValueSpan"/> for each of them. Reserved code points and reserved escapes
    /// outside a genuine region are replaced.
    /// </summary>
    public static string Unwrap(
        string text,
        ICollection<TypedValueSpan>? spans)
    {
        ArgumentNullException.ThrowIfNull(text);
        var out_ = new StringBuilder(text.Length);
        for (var i = 0; i < text.Length; )
        {
            var c = text[i];
            // TryReadRaw fails for a forged or incomplete Open. The character then falls through
            // to the reserved branch and becomes Replacement.
            if (c == Open && TryReadRaw(text, i, out var kind, out var valueStart, out var valueEnd))
            {
                // The span's start is the position in the output, not in the input. It is taken
                // before the value is appended.
                AddSpan(spans, out_.Length, valueEnd - valueStart, kind, text[valueStart..valueEnd], jsonEscaped: false);
                out_.Append(text, valueStart, valueEnd - valueStart);
                // valueEnd is the index of Close, so adding one skips the delimiter.
                i = valueEnd + 1; // past Close
            }
            else if (IsReserved(c))
            {
                // A reserved code point outside a genuine region is never echoed back.
                out_.Append(Replacement);
                i++;
            }
            else if (c != '\\')
            {
                out_.Append(c);
                i++;
            }
            else
            {
                // A run of backslashes not followed by a reserved escape is literal text and is
                // kept whole, never consumed past its own last character.
                var run = BackslashRun(text, i);
                var at = i + run;
                if (!IsReservedEscapeAt(text.AsSpan(), at))
                {
                    out_.Append(text, i, run);
                    i = at;
                    continue;
                }
                var esc = at - 1; // the backslash directly before the reserved escape
                // Only an odd run leaves its last backslash unescaped. With an even run, the "u"
                // that follows is literal JSON text, and the escape is treated as a stray one
                // below.
                if (run % 2 == 1 && TryReadEscaped(text, esc, out var kindE, out var rawStart, out var rawEnd, out var end, out var decoded))
                {
                    // In an odd run, every backslash except the last one pairs off as literal text
                    // and is kept.
                    out_.Append(text, i, run - 1); // keep the run's other, literal backslashes
                    // The recorded value is the decoded text. The output keeps the still-escaped
                    // spelling, so the span's length counts escaped characters.
                    AddSpan(spans, out_.Length, rawEnd - rawStart, kindE, decoded, jsonEscaped: true);
                    out_.Append(text, rawStart, rawEnd - rawStart);
                    i = end; // past Close
                }
                else
                {
                    // A reserved escape with no genuine region around it is consumed whole and
                    // written as the escaped spelling of the replacement character, so the next
                    // character cannot begin a new reserved escape out of its remains.
                    out_.Append(text, i, run).Append("uFFFD");
                    // at is the 'u', and the escape after the backslash is five characters, so
                    // this lands just after its last hex digit.
                    i = at + 6 - 1; // just past this reserved escape
                }
            }
        }
        return out_.ToString();
    }

    /// <summary>
    /// Covers the whole range, not only Open, Separator and Close.
    /// </summary>
    public static bool IsReserved(char c) => c is >= ReservedFirst and <= ReservedLast;

    private static void AddSpan(
        ICollection<TypedValueSpan>? spans,
        int start,
        int length,
        string kind,
        string value,
        bool jsonEscaped)
    {
        if (spans is not null)
        {
            spans.Add(new TypedValueSpan(start, length, kind, value, jsonEscaped));
        }
    }

    /// <summary>
    /// A kind is non-empty, at most <see cref="MaxKindLength"/> characters, lower-kebab-case
    /// (lowercase ASCII letters, digits, hyphens) and does not start with a hyphen.
    /// </summary>
    private static bool IsKind(ReadOnlySpan<char> kind)
    {
        if (kind.Length is 0 or > MaxKindLength || kind[0] == '-')
        {
            return false;
        }
        foreach (var c in kind)
        {
            if (!char.IsAsciiLetterLower(c) && !char.IsAsciiDigit(c) && c != '-')
            {
                return false;
            }
        }
        return true;
    }

    private static bool TryReadKind(string text, int from, int end, [NotNullWhen(true)] out string? kind)
    {
        kind = null;
        // end < from guards a Separator found before the kind's start.
        if (end < from || !IsKind(text.AsSpan(from, end - from)))
        {
            return false;
        }
        kind = text[from..end];
        return true;
    }

    /// <summary>
    /// Reads the raw region whose opening delimiter is at <paramref name="open"/> —
    /// <c>Open + Nonce + kind + Separator + value + Close</c> — or <c>false</c> when it is not
    /// complete, does not carry this process's nonce or has an invalid kind. The value ends at
    /// the first reserved code point after the Separator, which must be <see cref="Close"/>.
    /// </summary>
    private static bool TryReadRaw(
        string text,
        int open,
        [NotNullWhen(true)] out string? kind,
        out int valueStart,
        out int valueEnd)
    {
        kind = null;
        valueStart = 0;
        valueEnd = 0;
        var afterNonce = open + 1;
        // Checked before anything else, so a delimiter without this process's nonce is never
        // parsed further.
        if (!HasNonceAt(text, afterNonce))
        {
            return false;
        }
        var kindStart = afterNonce + NonceLength;
        // The Separator search is unbounded, but the length check right after it rejects a kind
        // longer than MaxKindLength.
        var separator = text.IndexOf(Separator, kindStart);
        if (separator < 0 || separator - kindStart > MaxKindLength || !TryReadKind(text, kindStart, separator, out kind))
        {
            kind = null;
            return false;
        }
        valueStart = separator + 1;
        // The next reserved code point after the Separator must be this region's Close.
        var relativeBreak = text.AsSpan(valueStart).IndexOfAnyInRange(ReservedFirst, ReservedLast);
        // A second Open or a stray reserved code point inside the value makes the whole region
        // invalid, rather than being swallowed into the value.
        if (relativeBreak < 0 || text[valueStart + relativeBreak] != Close)
        {
            kind = null;
            return false;
        }
        valueEnd = valueStart + relativeBreak;
        return true;
    }

    /// <summary>
    /// Reads the escaped-form region whose backslash is at <paramref name="escape"/> —
    /// <c>\uFDD0 + nonce + kind + \uFDD1 + JSON-escaped value + \uFDD2</c> — or <c>false</c> when
    /// it is not complete, does not carry this process's nonce, has an invalid kind, holds another
    /// reserved code point or escape, or its value does not decode.
    /// <paramref name="rawStart"/>…<paramref name="rawEnd"/> spans the still-escaped value,
    /// <paramref name="decoded"/> holds it decoded and <paramref name="end"/> is the index one
    /// past the closing reserved escape.
    /// </summary>
    private static bool TryReadEscaped(
        string text,
        int escape,
        [NotNullWhen(true)] out string? kind,
        out int rawStart,
        out int rawEnd,
        out int end,
        [NotNullWhen(true)] out string? decoded)
    {
        kind = null;
        decoded = null;
        rawStart = 0;
        rawEnd = 0;
        end = 0;
        // escape points at the backslash, so the code point is read from the 'u' after it.
        if (EscapedCodePoint(text.AsSpan(), escape + 1) != Open)
        {
            return false;
        }
        var nonceStart = escape + EscapeLength;
        if (!HasNonceAt(text, nonceStart))
        {
            return false;
        }
        var nonceEnd = nonceStart + NonceLength;
        // The kind ends at the next backslash, which must begin the Separator's escape — a valid
        // kind never contains a backslash (IsKind).
        var kindStart = nonceEnd;
        // If the first backslash after the nonce does not begin the Separator's escape, the region
        // is rejected.
        var separatorEscape = text.IndexOf(@"\", kindStart, StringComparison.Ordinal);
        if (separatorEscape >= 0
            && separatorEscape - kindStart <= MaxKindLength
            && EscapedCodePoint(text.AsSpan(), separatorEscape + 1) == Separator
            && TryReadKind(text, kindStart, separatorEscape, out kind))
        {
            // proceed to the value
        }
        else
        {
            kind = null;
            return false;
        }
        // EscapeLength counts from the backslash, so this is the first character of the value.
        rawStart = separatorEscape + EscapeLength; // the character right after the Separator's escape
        var i = rawStart;
        while (i < text.Length)
        {
            var c = text[i];
            if (IsReserved(c))
            {
                break; // a bare reserved code point never belongs to an escaped value
            }
            if (c != '\\')
            {
                i++;
                continue;
            }
            var run = BackslashRun(text, i);
            var at = i + run;
            if (!IsReservedEscapeAt(text.AsSpan(), at))
            {
                i = at; // this whole run was literal — never consume past it
                continue;
            }
            // An even run means the reserved escape is literal JSON text, which a genuine value
            // never holds unescaped, so the region is not read.
            if (run % 2 != 1)
            {
                break; // the reserved escape's backslash is itself escaped
            }
            var candidate = at;
            if (EscapedCodePoint(text.AsSpan(), candidate) == Close)
            {
                // rawEnd is the Close escape's backslash, and end is one past its last hex digit.
                rawEnd = at - 1;
                end = rawEnd + EscapeLength;
                // If the value does not decode, the region is rejected and Unwrap replaces its
                // opening escape instead.
                if (!TryDecodeJsonString(text.AsSpan(rawStart, rawEnd - rawStart), out decoded))
                {
                    break;
                }
                return true;
            }
            break; // a reserved escape other than Close inside the value ends the region unread
        }
        kind = null;
        decoded = null;
        return false;
    }

    private static bool HasNonceAt(string text, int at)
    {
        // The length check comes first so the span slice cannot go past the end of the text.
        return at + NonceLength <= text.Length
            && text.AsSpan(at, NonceLength).SequenceEqual(Nonce.AsSpan());
    }

    /// <summary>
    /// The number of consecutive backslashes starting at <paramref name="at"/> — its parity
    /// decides whether a reserved escape found at <c>at + run</c> is itself escaped or genuinely
    /// begins there.
    /// </summary>
    private static int BackslashRun(string text, int at)
    {
        var run = 0;
        while (at + run < text.Length && text[at + run] == '\\')
        {
            run++;
        }
        return run;
    }

    private static bool IsReservedEscapeAt(ReadOnlySpan<char> text, int at)
        => EscapedCodePoint(text, at) is { } cp && IsReserved(cp);

    /// <summary>
    /// The code point the characters <c>u</c> + 4 hex digits starting exactly at
    /// <paramref name="at"/> spell, or <c>null</c> if those characters are not one (any
    /// non-hex digit, too few characters left, etc.) — never throws, never reads past
    /// <paramref name="text"/>'s end.
    /// </summary>
    private static char? EscapedCodePoint(ReadOnlySpan<char> text, int at)
    {
        // The test needs at + 5 <= Length, that is "u" plus four hex digits. Any four hex digits
        // fit in a char, so the cast cannot truncate.
        if (at < 0 || at + EscapeLength - 1 > text.Length || text[at] != 'u')
        {
            return null;
        }
        // AllowHexSpecifier rejects a sign or spaces, and the span is always exactly four
        // characters.
        if (!int.TryParse(text.Slice(at + 1, 4), System.Globalization.NumberStyles.AllowHexSpecifier, System.Globalization.CultureInfo.InvariantCulture, out var code))
        {
            return null;
        }
        return (char)code;
    }

    /// <summary>
    /// Decodes a JSON string body (the characters between the quotes, without the quotes) into
    /// the value it encodes; <c>false</c> for an unescaped quote, a raw control character or an
    /// escape that is not a JSON escape.
    /// </summary>
    private static bool TryDecodeJsonString(ReadOnlySpan<char> raw, [NotNullWhen(true)] out string? decoded)
    {
        decoded = null;
        var b = new StringBuilder(raw.Length);
        for (var i = 0; i < raw.Length; i++)
        {
            var c = raw[i];
            if (c == '"' || c < 0x20)
            {
                return false; // an unescaped quote or a raw control character is not JSON-string-encoded data
            }
            if (c != '\\')
            {
                b.Append(c);
                continue;
            }
            // A trailing lone backslash is not a complete JSON escape.
            if (++i >= raw.Length)
            {
                return false;
            }
            switch (raw[i])
            {
                case '"': b.Append('"'); break;
                case '\\': b.Append('\\'); break;
                case '/': b.Append('/'); break;
                case 'b': b.Append('\b'); break;
                case 'f': b.Append('\f'); break;
                case 'n': b.Append('\n'); break;
                case 'r': b.Append('\r'); break;
                case 't': b.Append('\t'); break;
                default:
                    {
                        var cp = EscapedCodePoint(raw, i); // "u" + 4 hex digits
                        if (cp is not { } code)
                        {
                            return false;
                        }
                        b.Append(code);
                        i += 4; // onto the last hex digit; the loop's i++ moves past it
                        break;
                    }
            }
        }
        decoded = b.ToString();
        return true;
    }
}
