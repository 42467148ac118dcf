using System.Collections.Frozen;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Garneno.Privacy;

/// <summary>
/// Immutable replacement table. A new snapshot is built whenever the map changes and atomically
/// swapped into place, so the detokenization path never takes a lock.
/// </summary>
/// <remarks>
/// Matching is a single left-to-right scan: at each position the longest fake beginning there is
/// replaced. A sequential <c>string.Replace</c> chain cannot do this, because an earlier
/// replacement can manufacture a later needle out of its own output.
/// </remarks>
internal sealed class DetokenizerSnapshot
{
    /// <summary>
    /// Code points below this one are tracked one by one as possible first characters of a key;
    /// those at or above it share a single flag.
    /// </summary>
    private const int AsciiLimit = 128;

    private readonly TrieNode _root;

    /// <summary>Which keys a position in the text can begin at, one per code point below <see cref="AsciiLimit"/>.</summary>
    private readonly bool[] _asciiFirstChar;

    /// <summary>Whether any key begins with a code point at or above <see cref="AsciiLimit"/>.</summary>
    private readonly bool _hasNonAsciiFirstChar;

    /// <summary>
    /// The fakes readable as an IPv6 address, keyed by the address they read as.
    /// </summary>
    private readonly Dictionary<UInt128, string>? _ipv6FakesByValue;

    /// <summary>
    /// Whether keys were escaped for a JSON body.
    /// </summary>
    private readonly bool _jsonEncoded;

    /// <param name="fakeToOriginal">Fake to original; order fixes which fake wins when one is a prefix of another.</param>
    /// <param name="version">The version of the map this snapshot reflects; later events with the same version are duplicates.</param>
    public static DetokenizerSnapshot Build(IEnumerable<KeyValuePair<string, string>> fakeToOriginal,
        int version)
    {
        ArgumentNullException.ThrowIfNull(fakeToOriginal);
        return BuildCore(fakeToOriginal, jsonEncoded: false, version);
    }

    /// <summary>
    /// As <see cref="Build"/>, but for text that is about to be escaped into a JSON body.
    /// </summary>
    /// <remarks>
    /// Each fake and its original are escaped once here, so the keys match the escaped text
    /// directly.
    /// </remarks>
    public static DetokenizerSnapshot BuildJsonEncoded(IEnumerable<KeyValuePair<string, string>> fakeToOriginal,
        int version)
    {
        ArgumentNullException.ThrowIfNull(fakeToOriginal);
        return BuildCore(fakeToOriginal, jsonEncoded: true, version);
    }

    private DetokenizerSnapshot(TrieNode root, bool[] asciiFirstChar, bool hasNonAsciiFirstChar,
        Dictionary<UInt128, string>? ipv6FakesByValue, bool jsonEncoded,
        int version, int count, int maxFakeLength)
    {
        _root = root;
        _asciiFirstChar = asciiFirstChar;
        _hasNonAsciiFirstChar = hasNonAsciiFirstChar;
        _ipv6FakesByValue = ipv6FakesByValue;
        Version = version;
        Count = count;
        MaxFakeLength = maxFakeLength;
        _jsonEncoded = jsonEncoded;
    }

    /// <summary>The longest key, in whichever form this snapshot searches for.</summary>
    public int MaxFakeLength { get; }

    /// <summary>
    /// How much a caller holds back: the longest key, or at least 61 characters when the
    /// table holds fakes readable as IPv6 addresses.
    /// </summary>
    public int HoldbackLength => _ipv6FakesByValue is null ? MaxFakeLength
        : Math.Max(MaxFakeLength, 61);

    public int Version { get; }

    /// <summary>Entries with a non-empty key.</summary>
    public int Count { get; }

    /// <summary>
    /// Replaces every known fake in <paramref name="text"/> with its original.
    /// </summary>
    public string Replace(string text) => Replace(text, restored: null);

    /// <inheritdoc cref="Replace(string)"/>
    /// <param name="restored">Invoked once per replaced fake, in order.</param>
    public string Replace(string text, Action<string>? restored)
    {
        ArgumentNullException.ThrowIfNull(text);

        if (Count == 0 || text.Length == 0)
            return text;

        // A differently spelled IPv6 fake is first rewritten to the spelling the table holds.
        if (_ipv6FakesByValue is not null)
            text = RespellIpv6Fakes(text, _ipv6FakesByValue, _jsonEncoded);

        return ReplaceCore(text, build: true, restored);
    }

    /// <summary>
    /// Reports every fake contained in <paramref name="text"/>, in order, without building an output text.
    /// </summary>
    public void Observe(string text, Action<string> restored)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(restored);
        if (Count == 0 || text.Length == 0)
            return;

        if (_ipv6FakesByValue is not null)
            text = RespellIpv6Fakes(text, _ipv6FakesByValue, _jsonEncoded);

        ReplaceCore(text, build: false, restored);
    }

    private string ReplaceCore(string text, bool build, Action<string>? restored)
    {
        StringBuilder? output = null;
        int runStart = 0;
        int i = 0;

        while (i < text.Length)
        {
            char c = text[i];

            // Only the first character is tested here, so a position that cannot begin any key
            // costs one array lookup and no trie walk; every code point at or above the limit
            // shares one flag, so non-ASCII text always walks the trie.
            bool actionable = c < AsciiLimit ? _asciiFirstChar[c] : _hasNonAsciiFirstChar;
            if (!actionable)
            {
                i++;
                continue;
            }

            TrieNode node = _root;
            TrieNode? endAt = null;
            int endAtEnd = 0;
            // The walk keeps going past a complete key and remembers the last one reached, so the
            // longest key beginning at this position wins; the walk stops at the first character
            // with no child.
            for (int k = i; k < text.Length; k++)
            {
                if (node.Children?.TryGetValue(text[k], out var next) != true)
                    break;
                node = next!;
                if (node.Original is not null)
                {
                    endAt = node;
                    endAtEnd = k + 1;
                }
            }

            // No key ends on this path, so only one character is consumed; a shorter key may still
            // begin at the next position.
            if (endAt is null)
            {
                i++;
                continue;
            }

            restored?.Invoke(endAt.Fake!);
            if (build)
            {
                output ??= new StringBuilder(text.Length);
                output.Append(text, runStart, i - runStart).Append(endAt.Original);
            }
            // Scanning resumes after the replaced fake, never inside it or inside the inserted
            // original, so an original is never matched again as a fake.
            runStart = endAtEnd;
            i = endAtEnd;
        }

        // When nothing was replaced, or build is false, the input instance itself comes back with
        // no copy made.
        if (output is null)
            return text;

        output.Append(text, runStart, text.Length - runStart);
        return output.ToString();
    }

    /// <summary>
    /// <paramref name="value"/> as it reads between a JSON string's quotes.
    /// </summary>
    private static string JsonStringEncode(string value) =>
        JsonEncodedText.Encode(value, JavaScriptEncoder.UnsafeRelaxedJsonEscaping).ToString();

    private static DetokenizerSnapshot BuildCore(IEnumerable<KeyValuePair<string, string>> fakeToOriginal,
        bool jsonEncoded, int version)
    {
        var root = new TrieNode();
        var asciiFirstChar = new bool[AsciiLimit];
        bool hasNonAsciiFirstChar = false;
        Dictionary<UInt128, string>? ipv6Fakes = null;
        int count = 0;
        int maxFakeLength = 0;

        foreach (var pair in fakeToOriginal)
        {
            // In JSON mode the key is escaped before it enters the trie, so the scan matches
            // escaped text directly; a key that is empty in this form is skipped and is not
            // counted.
            string lookup = jsonEncoded ? JsonStringEncode(pair.Key) : pair.Key;
            if (lookup.Length == 0)
                continue;
            count++;
            if (lookup.Length > maxFakeLength)
                maxFakeLength = lookup.Length;

            char firstChar = lookup[0];
            if (firstChar < AsciiLimit)
                asciiFirstChar[firstChar] = true;
            else
                hasNonAsciiFirstChar = true;

            var node = root;
            foreach (char c in lookup)
            {
                node.Children ??= new Dictionary<char, TrieNode>();
                if (!node.Children.TryGetValue(c, out var next))
                {
                    next = new TrieNode();
                    node.Children[c] = next;
                }
                node = next;
            }
            // A key seen a second time lands on the same end node, so its later pair overwrites
            // the earlier original and fake.
            node.Original = jsonEncoded ? JsonStringEncode(pair.Value) : pair.Value;
            node.Fake = pair.Key;

            // Fakes that read as an IPv6 address are indexed by value, so other spellings of the
            // same address can be recognised.
            if (Detectors.Ipv6Detector.TryReadAddress(lookup.AsSpan(), out var value))
                (ipv6Fakes ??= new Dictionary<UInt128, string>())[value] = lookup;
        }

        return new DetokenizerSnapshot(root, asciiFirstChar, hasNonAsciiFirstChar, ipv6Fakes, jsonEncoded, version, count, maxFakeLength);
    }

    /// <summary>
    /// Writes the table's fake in place of any spelling of its address that the model produced.
    /// </summary>
    private static string RespellIpv6Fakes(string text, Dictionary<UInt128, string> fakesByValue,
        bool jsonEncoded)
    {
        // An IPv6 address always contains a colon, so text without one skips the address scan
        // entirely.
        if (text.IndexOf(':', StringComparison.Ordinal) < 0)
            return text;

        // Over a JSON body the escapes are blanked rather than stripped, so offsets in the view
        // still line up with the text.
        var view = jsonEncoded ? BlankJsonEscapes(text) : text;

        StringBuilder? output = null;
        int runStart = 0;
        foreach (var (start, length, value) in Detectors.Ipv6Detector.EnumerateAddresses(view))
        {
            if (!fakesByValue.TryGetValue(value, out var fake))
                continue;
            // A fake already spelled as the table holds it is left for the trie scan instead of
            // being rewritten to itself.
            if (text.AsSpan(start, length).SequenceEqual(fake.AsSpan()))
                continue;
            (output ??= new StringBuilder(text.Length))
                .Append(text, runStart, start - runStart)
                .Append(fake);
            runStart = start + length;
        }

        if (output is null)
            return text;

        output.Append(text, runStart, text.Length - runStart);
        return output.ToString();
    }

    /// <summary>
    /// Erases each complete JSON string escape, in place, so it cannot reassemble with the text
    /// around it; everything outside one is left standing.
    /// </summary>
    private static string BlankJsonEscapes(string text)
    {
        int firstBackslash = text.IndexOf('\\', StringComparison.Ordinal);
        if (firstBackslash < 0)
            return text;

        var chars = text.ToCharArray();
        int i = firstBackslash;
        while (i < chars.Length)
        {
            if (chars[i] != '\\')
            {
                i++;
                continue;
            }

            // A `\u` escape is six characters long, every other escape two.
            int end = Math.Min(chars.Length,
                i + (i + 1 < chars.Length && chars[i + 1] == 'u' ? 6 : 2));
            Array.Fill(chars, ' ', i, end - i);
            i = end;
        }

        return new string(chars);
    }

    private sealed class TrieNode
    {
        public Dictionary<char, TrieNode>? Children { get; set; }
        public string? Original { get; set; }
        public string? Fake { get; set; }
    }
}
