using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using NodaTime;

namespace Garneno.Core.Parsing.Evtx;

/// <summary>
/// Expands one event's BinXml token stream into a <see cref="BinXmlElement"/> tree, resolving
/// template-instance records and their substitution slots. A template instance is
/// instance data plus a reference to a template definition stored elsewhere in the chunk,
/// cached by its offset; an inline definition is cached the same way, so later events that
/// reference it at the same offset skip re-parsing. Names are cached by offset too.
/// Byte offsets are chunk-absolute throughout.
/// </summary>
internal sealed partial class BinXmlDecoder
{
    /// <summary>
    /// TokenFlagMore is ORed onto the token byte. Every switch masks it off before comparing.
    /// </summary>
    private const byte TokenEof = 0;
    private const byte TokenOpenStartElement = 1;
    private const byte TokenCloseStartElement = 2;
    private const byte TokenCloseEmptyElement = 3;
    private const byte TokenEndElement = 4;
    private const byte TokenValue = 5;
    private const byte TokenAttribute = 6;
    private const byte TokenCData = 7;
    private const byte TokenCharRef = 8;
    private const byte TokenEntityRef = 9;
    private const byte TokenPiTarget = 10;
    private const byte TokenPiData = 11;
    private const byte TokenTemplateInstance = 12;
    private const byte TokenNormalSubstitution = 13;
    private const byte TokenOptionalSubstitution = 14;
    private const byte TokenFragmentHeader = 15;
    private const byte TokenFlagMore = 0x40;

    /// <summary>
    /// ValueArrayFlag is ORed onto a base type, for example 0x81 for a string array. BinXml values
    /// are 0x21, possibly array-flagged.
    /// </summary>
    private const byte ValueNull = 0x00;
    private const byte ValueString = 0x01;
    private const byte ValueAnsiString = 0x02;
    private const byte ValueInt8 = 0x03;
    private const byte ValueUInt8 = 0x04;
    private const byte ValueInt16 = 0x05;
    private const byte ValueUInt16 = 0x06;
    private const byte ValueInt32 = 0x07;
    private const byte ValueUInt32 = 0x08;
    private const byte ValueInt64 = 0x09;
    private const byte ValueUInt64 = 0x0A;
    private const byte ValueReal32 = 0x0B;
    private const byte ValueReal64 = 0x0C;
    private const byte ValueBool = 0x0D;
    private const byte ValueBinary = 0x0E;
    private const byte ValueGuid = 0x0F;
    private const byte ValueSizeT = 0x10;
    private const byte ValueFileTime = 0x11;
    private const byte ValueSysTime = 0x12;
    private const byte ValueSid = 0x13;
    private const byte ValueHexInt32 = 0x14;
    private const byte ValueHexInt64 = 0x15;
    private const byte ValueBinXml = 0x21;
    private const byte ValueArrayFlag = 0x80;

    /// <summary>
    /// Fragment-nesting cap, checked in DecodeFragment which every nested template goes through
    /// (a normal substitution seeing a type-33 BinXml value recurses into DecodeFragment; element
    /// content recursion goes through DecodeElement, which checks the element cap instead): the
    /// same exception as the malformed-input guards rather than a stack overflow on a crafted
    /// self-referencing BinXml substitution chain.
    /// </summary>
    internal const int MaxNestingDepth = 8;

    /// <summary>
    /// Element-content recursion cap, checked in DecodeElement: the element -> close-start ->
    /// child-content loop re-enters DecodeElement directly, so a fragment can nest elements far
    /// deeper than MaxNestingDepth (which counts only fragment entries, not element nesting
    /// inside them), and a record with thousands of unclosed nested elements would otherwise
    /// recurse until the stack overflows.
    /// </summary>
    internal const int MaxElementDepth = 64;

    private const int MaxSubstitutionCount = 512;

    /// <summary>
    /// All offsets are chunk-absolute, so one decoder serves one chunk. The caches are plain
    /// dictionaries written during decoding, so an instance should serve one thread at a time.
    /// </summary>
    private readonly byte[] _chunk;
    private readonly Dictionary<int, string> _names;
    private readonly Dictionary<int, (int Start, int Length)> _templates;

    public BinXmlDecoder(byte[] chunk)
    {
        _chunk = chunk;
        _names = new Dictionary<int, string>();
        _templates = new Dictionary<int, (int, int)>();
    }

    /// <summary>Decodes the record's inline BinXml fragment into an element tree.</summary>
    public BinXmlElement DecodeRecord(int offset, int length)
    {
        // The record range must lie wholly inside the chunk. Every later read is bounded by its
        // end.
        if (offset < 0 || length < 0 || offset + length > _chunk.Length)
        {
            throw new EvtxFormatException("record BinXml range lies outside the chunk");
        }

        int pos = offset;
        return DecodeFragment(ref pos, offset + length, subs: null, insideTemplate: false, depth: 0)!;
    }

    /// <summary>
    /// Decodes the fragment starting at <paramref name="pos"/> and ending before
    /// <paramref name="end"/>. Returns null at EOF (empty fragments occur inside
    /// unfilled substitution values). Advances <paramref name="pos"/> past the consumed bytes.
    /// </summary>
    private BinXmlElement? DecodeFragment(
        ref int pos,
        int end,
        IReadOnlyList<SubstitutionValue>? subs,
        bool insideTemplate,
        int depth)
    {
        // Depth 0 through 8 is allowed, which is nine fragment levels.
        if (depth > MaxNestingDepth)
        {
            throw new EvtxFormatException("BinXml nesting depth exceeded");
        }

        // A fragment header is this token plus three bytes. The real root token follows it.
        byte token = ReadByte(ref pos, end);
        if (token == TokenFragmentHeader)
        {
            Skip(ref pos, end, 3);
            token = ReadByte(ref pos, end);
        }

        BinXmlElement? root;
        // The 0x40 bit is masked so a flagged token still matches its base case.
        switch (token & ~TokenFlagMore)
        {
            case TokenTemplateInstance:
                root = DecodeTemplateInstance(ref pos, end, depth);
                break;
            case TokenOpenStartElement:
                root = DecodeElement(token, ref pos, end, subs, insideTemplate, depth, 0);
                break;
            case TokenValue:
                // a bare root-level value is malformed; skip the length-prefixed string
                ReadByte(ref pos, end);
                ReadLengthPrefixedUtf16(ref pos, end);
                root = null;
                break;
            case TokenEof:
                return null;
            default:
                throw new EvtxFormatException(
                    string.Create(CultureInfo.InvariantCulture, $"unexpected token 0x{token:x2} at fragment root"));
        }

        // A complete fragment ends with an EOF token, but substitution values of type BinXml
        // may stop right after their last element, so the EOF is consumed only when present.
        if (pos < end && _chunk[pos] == TokenEof)
        {
            pos++;
        }

        return root;
    }

    /// <summary>Inline-or-referenced template instance; see class summary.</summary>
    private BinXmlElement? DecodeTemplateInstance(ref int pos, int end, int depth)
    {
        // These five header bytes are skipped unread.
        Skip(ref pos, end, 1);
        Skip(ref pos, end, 4); // unknown
        int defOffset = checked((int)ReadUInt32(ref pos, end));

        (int Start, int Length) definition;
        // A definition offset equal to the current position means the definition is stored inline
        // right here; any other value points at a definition elsewhere in the chunk that an
        // earlier record already carried.
        if (defOffset == pos)
        {
            definition = ParseInlineTemplateDefinition(ref pos, end, defOffset);
        }
        else
        {
            definition = ResolveTemplateDefinition(defOffset);
        }

        // The value count comes after the inline definition body, so the inline parse must run
        // first to move pos past that body.
        int valueCount = checked((int)ReadUInt32(ref pos, end));
        // The count comes from the file. The cap bounds the array allocated below.
        if (valueCount > MaxSubstitutionCount)
        {
            throw new EvtxFormatException(
                string.Create(CultureInfo.InvariantCulture, $"substitution count {valueCount} exceeds sanity cap"));
        }

        var values = new SubstitutionValue[valueCount];
        // First pass: each slot has a 4-byte descriptor (u16 size, type byte, padding). Offset
        // stays 0 until the data pass below fills it.
        for (int i = 0; i < valueCount; i++)
        {
            ushort size = ReadUInt16(ref pos, end);
            byte type = ReadByte(ref pos, end);
            Skip(ref pos, end, 1); // 0x00 padding
            values[i] = new SubstitutionValue(type, 0, size);
        }

        // The value data follows all descriptors, packed back to back in slot order. For example,
        // sizes 4 and 16 put slot 1's data 4 bytes after slot 0's.
        for (int i = 0; i < valueCount; i++)
        {
            int size = values[i].Length;
            if (pos + size > end)
            {
                throw new EvtxFormatException("substitution value data runs past the record end");
            }

            values[i] = values[i] with { Offset = pos };
            pos += size;
        }

        // The template body is decoded with its own cursor and bounded by the definition's length,
        // not the record end. The record cursor stays past the value data.
        int templatePos = definition.Start;
        return DecodeFragment(ref templatePos, definition.Start + definition.Length, values, insideTemplate: true,
            depth + 1);
    }

    /// <summary>
    /// Parses an inline template definition record at <paramref name="pos"/>, caches it under
    /// its offset, and returns the body range.
    /// </summary>
    private (int Start, int Length) ParseInlineTemplateDefinition(ref int pos, int end, int defOffset)
    {
        // The inline header matches the referenced layout: 4 bytes, a 16-byte guid, then a u32
        // body length at +20, so the body starts at defOffset + 24.
        Skip(ref pos, end, 4);
        Skip(ref pos, end, 16); // definition guid
        // A length above int.MaxValue throws OverflowException from the checked cast, not
        // EvtxFormatException. The same holds for every checked u32 read here.
        int bodyLength = checked((int)ReadUInt32(ref pos, end));
        if (bodyLength < 0 || pos + bodyLength > end)
        {
            throw new EvtxFormatException("inline template definition runs past the record end");
        }

        var range = (Start: pos, Length: bodyLength);
        // This is cached under the header offset, so a later reference to the same offset takes
        // the cache hit in ResolveTemplateDefinition without rereading the header.
        _templates[defOffset] = range;
        pos += bodyLength;
        return range;
    }

    /// <summary>
    /// Reads the template definition header at a referenced offset and returns the definition's
    /// body range; cached like inline definitions.
    /// </summary>
    private (int Start, int Length) ResolveTemplateDefinition(int defOffset)
    {
        // The cache is checked before the range check. Cached ranges were already validated when
        // they were stored.
        if (_templates.TryGetValue(defOffset, out var cached))
        {
            return cached;
        }

        // The header is 24 bytes, with the body length at +20.
        if (defOffset < 0 || defOffset + 24 > _chunk.Length)
        {
            throw new EvtxFormatException(
                string.Create(CultureInfo.InvariantCulture, $"dangling template reference to offset {defOffset}"));
        }

        int bodyLength = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(_chunk.AsSpan(defOffset + 20)));
        int start = defOffset + 24;
        if (bodyLength < 0 || start + bodyLength > _chunk.Length)
        {
            throw new EvtxFormatException(
                string.Create(CultureInfo.InvariantCulture, $"dangling template reference to offset {defOffset}"));
        }

        var range = (Start: start, Length: bodyLength);
        _templates[defOffset] = range;
        return range;
    }

    /// <summary>
    /// Decodes one element from its already-consumed open-start token: attributes, then content
    /// (text, child elements, nested templates and substitutions) until its end-element or EOF.
    /// </summary>
    private BinXmlElement DecodeElement(
        byte token,
        ref int pos,
        int end,
        IReadOnlyList<SubstitutionValue>? subs,
        bool insideTemplate,
        int depth,
        int elementDepth)
    {
        // Element depth 0 through 64 is allowed.
        if (elementDepth > MaxElementDepth)
        {
            throw new EvtxFormatException("BinXml element nesting depth exceeded");
        }

        // The 0x40 bit on the open-start token means an attribute list follows the name.
        bool hasAttributes = (token & TokenFlagMore) != 0;

        if (insideTemplate)
        {
            // Element starts inside a template body carry two extra bytes that record fragments
            // lack, so this flag must match where the bytes came from.
            Skip(ref pos, end, 2);
        }

        // Skips the 4-byte element data size. Content is parsed token by token instead.
        Skip(ref pos, end, 4);
        var element = new BinXmlElement(ReadName(ref pos, end));

        StringBuilder? text = null;

        if (hasAttributes)
        {
            Skip(ref pos, end, 4); // attribute-list data size
            bool more = true;
            while (more)
            {
                byte attributeToken = ReadByte(ref pos, end);
                if ((attributeToken & ~TokenFlagMore) != TokenAttribute)
                {
                    throw new EvtxFormatException(
                        string.Create(CultureInfo.InvariantCulture,
                            $"unexpected token 0x{attributeToken:x2} in attribute list"));
                }

                // Each attribute token carries 0x40 when another attribute follows it, so the last
                // attribute ends the list.
                more = (attributeToken & TokenFlagMore) != 0;
                string attributeName = ReadName(ref pos, end);
                var (attributeValue, attributeTime) = DecodeAttributeValue(ref pos, end, subs, depth);
                element.Attributes.Add(new BinXmlAttribute(attributeName, attributeValue, attributeTime));
            }
        }

        byte close = ReadByte(ref pos, end);
        // The close token is compared unmasked, so a close token with 0x40 set fails here.
        if (close == TokenCloseEmptyElement)
        {
            return element;
        }

        if (close != TokenCloseStartElement)
        {
            throw new EvtxFormatException(
                string.Create(CultureInfo.InvariantCulture, $"unexpected token 0x{close:x2} closing element start"));
        }

        while (true)
        {
            byte content = ReadByte(ref pos, end);
            switch (content & ~TokenFlagMore)
            {
                case TokenEndElement:
                    element.Text = text?.ToString() ?? string.Empty;
                    return element;
                // EOF also closes the element, so content that stops without an end-element token
                // still yields the element.
                case TokenEof:
                    element.Text = text?.ToString() ?? string.Empty;
                    return element;
                case TokenOpenStartElement:
                    // Child elements keep the same fragment depth and raise only the element
                    // depth.
                    element.Children.Add(DecodeElement(content, ref pos, end, subs, insideTemplate, depth,
                        elementDepth + 1));
                    break;
                case TokenValue:
                {
                    byte valueType = ReadByte(ref pos, end);
                    string value = ReadTokenString(ref pos, end, valueType);
                    (text ??= new StringBuilder()).Append(value);
                    break;
                }
                case TokenCData:
                    (text ??= new StringBuilder()).Append(ReadLengthPrefixedUtf16(ref pos, end));
                    break;
                case TokenCharRef:
                    (text ??= new StringBuilder()).Append((char)ReadUInt16(ref pos, end));
                    break;
                case TokenEntityRef:
                    (text ??= new StringBuilder()).Append(ExpandEntity(ReadName(ref pos, end)));
                    break;
                // Processing-instruction targets and data are read only to advance past them, and
                // add nothing to the tree.
                case TokenPiTarget:
                    ReadName(ref pos, end);
                    break;
                case TokenPiData:
                    ReadLengthPrefixedUtf16(ref pos, end);
                    break;
                case TokenTemplateInstance:
                {
                    // The depth is passed unchanged because DecodeTemplateInstance adds one before
                    // decoding the body.
                    var nested = DecodeTemplateInstance(ref pos, end, depth);
                    if (nested is not null)
                    {
                        element.Children.Add(nested);
                    }

                    break;
                }
                case TokenNormalSubstitution:
                case TokenOptionalSubstitution:
                {
                    ushort id = ReadUInt16(ref pos, end);
                    byte declaredType = ReadByte(ref pos, end);
                    bool optional = (content & ~TokenFlagMore) == TokenOptionalSubstitution;
                    AppendSubstitution(element, ref text, subs, id, declaredType, optional, depth);
                    break;
                }
                default:
                    throw new EvtxFormatException(
                        string.Create(CultureInfo.InvariantCulture,
                            $"unexpected token 0x{content:x2} in element content"));
            }
        }
    }

    /// <summary>Reads one attribute's value state: a value token or a substitution slot.</summary>
    private (string Text, Instant? Time) DecodeAttributeValue(
        ref int pos,
        int end,
        IReadOnlyList<SubstitutionValue>? subs,
        int depth)
    {
        byte token = ReadByte(ref pos, end);
        switch (token & ~TokenFlagMore)
        {
            case TokenValue:
            {
                byte valueType = ReadByte(ref pos, end);
                return (ReadTokenString(ref pos, end, valueType), null);
            }
            case TokenNormalSubstitution:
            case TokenOptionalSubstitution:
            {
                ushort id = ReadUInt16(ref pos, end);
                // The declared type is discarded. The table entry's type decides how the value
                // renders.
                Skip(ref pos, end, 1); // declared type (authoritative size is the substitution table's)
                var value = ResolveSubstitution(subs, id);
                // A null substitution still produces the attribute, with empty text and no time.
                if (value.Type == ValueNull)
                {
                    return (string.Empty, null);
                }

                var rendered = RenderValue(value, depth);
                return (rendered.Text, rendered.Time);
            }
            case TokenCharRef:
                return (((char)ReadUInt16(ref pos, end)).ToString(), null);
            case TokenEntityRef:
                return (ExpandEntity(ReadName(ref pos, end)), null);
            default:
                throw new EvtxFormatException(
                    string.Create(CultureInfo.InvariantCulture,
                        $"unexpected token 0x{token:x2} as attribute value"));
        }
    }

    /// <summary>
    /// Processes one element-content substitution: null values insert nothing, BinXml-typed
    /// values decode as nested fragments added as children, everything else renders into the
    /// element's text (and the first rendered timestamp becomes the element's time).
    /// </summary>
    private void AppendSubstitution(
        BinXmlElement element,
        ref StringBuilder? text,
        IReadOnlyList<SubstitutionValue>? subs,
        ushort id,
        byte declaredType,
        bool optional,
        int depth)
    {
        var value = ResolveSubstitution(subs, id);
        if (value.Type == ValueNull)
        {
            return;
        }

        // A BinXml-typed value decodes with no substitution table, so any substitution token
        // inside it throws from ResolveSubstitution. Depth rises by one, which bounds
        // self-referencing chains.
        if ((value.Type & ~ValueArrayFlag) == ValueBinXml)
        {
            int nestedPos = value.Offset;
            var nested = DecodeFragment(ref nestedPos, value.Offset + value.Length, subs: null,
                insideTemplate: false, depth + 1);
            if (nested is not null)
            {
                element.Children.Add(nested);
            }

            return;
        }

        var rendered = RenderValue(value, depth);
        if (rendered.Time is { } time)
        {
            // Only the first timestamp wins. Later ones still render into the text.
            element.Time ??= time;
        }

        (text ??= new StringBuilder()).Append(rendered.Text);
    }

    private static SubstitutionValue ResolveSubstitution(IReadOnlyList<SubstitutionValue>? subs, ushort id)
    {
        // Outside a template the table is null, so a substitution token in a plain record fragment
        // always throws.
        if (subs is null || id >= subs.Count)
        {
            throw new EvtxFormatException(
                string.Create(CultureInfo.InvariantCulture, $"substitution index {id} out of range"));
        }

        return subs[id];
    }

    /// <summary>Renders one substitution value bytes (array-flagged values join elements with ',').</summary>
    private RenderedValue RenderValue(SubstitutionValue value, int depth)
    {
        // Offset and length were checked against the record end when the table was built, and that
        // end lies within the chunk.
        var data = _chunk.AsSpan(value.Offset, value.Length);
        byte baseType = (byte)(value.Type & ~ValueArrayFlag);

        if ((value.Type & ValueArrayFlag) != 0)
        {
            return new RenderedValue(RenderArray(baseType, data), null);
        }

        return RenderScalar(baseType, data);
    }

    /// <summary>
    /// Renders an array-typed value: UTF-16 string arrays are NUL-separated and come out
    /// comma-separated; fixed-size element types render each element as a scalar, joined with
    /// ','; anything else, or data not a whole number of elements, renders as hex.
    /// </summary>
    private static string RenderArray(byte baseType, ReadOnlySpan<byte> data)
    {
        if (baseType == ValueString)
        {
            string raw = DecodeUtf16(data);
            // Example: "a\0b\0" becomes "a\0b" after the trim, then "a,b".
            return raw.TrimEnd('\0').Replace('\0', ',');
        }

        // These are element sizes in bytes. Bool elements are 4 bytes, and GUID and SysTime
        // elements are 16. Types not listed render as hex.
        int element = baseType switch
        {
            ValueInt8 or ValueUInt8 => 1,
            ValueInt16 or ValueUInt16 => 2,
            ValueInt32 or ValueUInt32 or ValueReal32 or ValueBool or ValueHexInt32 => 4,
            ValueInt64 or ValueUInt64 or ValueReal64 or ValueFileTime or ValueHexInt64 => 8,
            ValueGuid => 16,
            ValueSysTime => 16,
            _ => 0,
        };

        // Example: a 10-byte Int32 array is not a whole number of 4-byte elements, so it renders
        // as hex.
        if (element == 0 || data.Length % element != 0)
        {
            return Convert.ToHexString(data);
        }

        var sb = new StringBuilder();
        for (int offset = 0; offset < data.Length; offset += element)
        {
            if (sb.Length > 0)
            {
                sb.Append(',');
            }

            sb.Append(RenderScalar(baseType, data.Slice(offset, element)).Text);
        }

        return sb.ToString();
    }

    private static string RenderSid(ReadOnlySpan<byte> data)
    {
        if (data.Length < 8)
        {
            return Convert.ToHexString(data);
        }

        // Layout: revision, sub-authority count, 6-byte big-endian authority, then little-endian
        // u32 sub-authorities. Example: 01 01 00 00 00 00 00 05 12 00 00 00 renders as "S-1-5-18".
        byte revision = data[0];
        byte subAuthorityCount = data[1];
        // Too short for the declared sub-authority count, so it falls back to hex rather than
        // reading past the data.
        if (data.Length < 8 + subAuthorityCount * 4)
        {
            return Convert.ToHexString(data);
        }

        ulong authority = 0;
        for (int i = 2; i < 8; i++)
        {
            authority = (authority << 8) | data[i];
        }

        var sb = new StringBuilder();
        sb.Append(CultureInfo.InvariantCulture, $"S-{revision}-{authority}");
        for (int i = 0; i < subAuthorityCount; i++)
        {
            uint subAuthority = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(8 + i * 4));
            sb.Append(CultureInfo.InvariantCulture, $"-{subAuthority}");
        }

        return sb.ToString();
    }

    private static string RenderHex(ReadOnlySpan<byte> data)
    {
        // Four- and eight-byte values render as lowercase hex without leading zeros. Example: 10
        // 00 00 00 gives "0x10". Other lengths render as uppercase hex of every byte.
        if (data.Length == 4)
        {
            return string.Create(CultureInfo.InvariantCulture,
                $"0x{BinaryPrimitives.ReadUInt32LittleEndian(data):x}");
        }

        if (data.Length == 8)
        {
            return string.Create(CultureInfo.InvariantCulture,
                $"0x{BinaryPrimitives.ReadUInt64LittleEndian(data):x}");
        }

        return data.IsEmpty ? string.Empty : "0x" + Convert.ToHexString(data);
    }

    /// <summary>
    /// This uses the round-trip "o" format in UTC. A null instant gives an empty string.
    /// </summary>
    private static string FormatInstant(Instant? instant) =>
        instant?.ToDateTimeUtc().ToString("o", CultureInfo.InvariantCulture) ?? string.Empty;

    /// <summary>Decodes UTF-16LE bytes, dropping trailing NUL characters.</summary>
    private static string DecodeUtf16(ReadOnlySpan<byte> data)
    {
        // odd trailing byte: drop it before converting so the string is still emitted
        if (data.Length >= 2 && (data.Length & 1) == 1)
        {
            data = data[..^1];
        }

        string raw = Encoding.Unicode.GetString(data);
        return raw.TrimEnd('\0');
    }

    private static string ExpandEntity(string name)
    {
        return name switch
        {
            "lt" => "<",
            "gt" => ">",
            "amp" => "&",
            "quot" => "\"",
            "apos" => "'",
            _ => string.Create(CultureInfo.InvariantCulture, $"&{name};"),
        };
    }

    /// <summary>
    /// Reads a 4-byte name offset and yields the name: when the offset is exactly where the
    /// reader stands the name is stored inline and the reader moves past it; otherwise it refers
    /// to a name elsewhere in the chunk.
    /// </summary>
    private string ReadName(ref int pos, int end)
    {
        int offset = checked((int)ReadUInt32(ref pos, end));
        if (offset == pos)
        {
            string inline = ParseNameAt(offset);
            // ParseNameAt must run first: it range-checks the 8-byte header that NameSizeAt reads
            // without a check (a cached name was checked when first parsed).
            pos = offset + NameSizeAt(offset);
            return inline;
        }

        return ParseNameAt(offset);
    }

    private string ParseNameAt(int offset)
    {
        // Inline and referenced names share one cache keyed by chunk offset, so a name defined
        // inline once resolves by reference later.
        if (_names.TryGetValue(offset, out string? cached))
        {
            return cached;
        }

        if (offset < 0 || offset + 8 > _chunk.Length)
        {
            throw new EvtxFormatException(
                string.Create(CultureInfo.InvariantCulture, $"name offset {offset} out of range"));
        }

        int charCount = BinaryPrimitives.ReadUInt16LittleEndian(_chunk.AsSpan(offset + 6));
        int charsStart = offset + 8;
        // charCount is a u16, so this sum cannot overflow.
        if (charsStart + charCount * 2 > _chunk.Length)
        {
            throw new EvtxFormatException(
                string.Create(CultureInfo.InvariantCulture, $"name at offset {offset} runs past the chunk"));
        }

        string name = Encoding.Unicode.GetString(_chunk.AsSpan(charsStart, charCount * 2));
        _names[offset] = name;
        return name;
    }

    /// <summary>Total bytes a name layout at <paramref name="offset"/> occupies (8-byte header, UTF-16 data and NUL terminator).</summary>
    private int NameSizeAt(int offset)
    {
        int charCount = BinaryPrimitives.ReadUInt16LittleEndian(_chunk.AsSpan(offset + 6));
        return 8 + charCount * 2 + 2;
    }

    private string ReadTokenString(ref int pos, int end, byte type)
    {
        if (type != ValueString)
        {
            throw new EvtxFormatException(
                string.Create(CultureInfo.InvariantCulture, $"value token with non-string type 0x{type:x2}"));
        }

        return ReadLengthPrefixedUtf16(ref pos, end);
    }

    /// <summary>UTF-16 data with a u16 character-count prefix.</summary>
    private string ReadLengthPrefixedUtf16(ref int pos, int end)
    {
        // The prefix counts UTF-16 units, so at most 131070 bytes are read.
        int count = ReadUInt16(ref pos, end) * 2;
        if (pos + count > end)
        {
            throw new EvtxFormatException("string data runs past the record end");
        }

        string value = Encoding.Unicode.GetString(_chunk.AsSpan(pos, count));
        pos += count;
        return value;
    }

    private byte ReadByte(ref int pos, int end)
    {
        if (pos + 1 > end)
        {
            throw new EvtxFormatException("BinXml stream truncated");
        }

        return _chunk[pos++];
    }

    private ushort ReadUInt16(ref int pos, int end)
    {
        if (pos + 2 > end)
        {
            throw new EvtxFormatException("BinXml stream truncated");
        }

        ushort value = BinaryPrimitives.ReadUInt16LittleEndian(_chunk.AsSpan(pos));
        pos += 2;
        return value;
    }

    private uint ReadUInt32(ref int pos, int end)
    {
        if (pos + 4 > end)
        {
            throw new EvtxFormatException("BinXml stream truncated");
        }

        uint value = BinaryPrimitives.ReadUInt32LittleEndian(_chunk.AsSpan(pos));
        pos += 4;
        return value;
    }

    private static void Skip(ref int pos, int end, int count)
    {
        if (pos + count > end)
        {
            throw new EvtxFormatException("BinXml stream truncated");
        }

        pos += count;
    }

    private readonly record struct SubstitutionValue(byte Type, int Offset, int Length);

    private readonly record struct RenderedValue(string Text, Instant? Time);
}
