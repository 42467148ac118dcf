/*
 * Decodes a Go gob byte stream into records. It keeps a type table that grows from definition
 * messages and is kept across calls on the same instance, so a type must be defined before any
 * value that uses it. DecodeAll splits the stream into length-prefixed messages. A negative type
 * id stores a definition through ReadWireType, and a value whose type is a struct is decoded by
 * ReadValue. ReadValue recurses through nested values and refuses nesting deeper than MaxDepth.
 */
using System.Text;

namespace Garneno.Core.Parsing.Gob;

/// <summary>
/// Decodes a Go <c>encoding/gob</c> stream (a run of length-prefixed messages) into the
/// <see cref="GobRecord"/>s of its top-level struct values. Type-definition messages (negative type
/// id) fill the type table as they come; a value message is decoded against it. Builtin scalars,
/// strings, byte slices, nested structs, slices, arrays and maps decode to the .NET forms
/// <see cref="GobRecord"/> names; values of GobEncoder/BinaryMarshaler/TextMarshaler types stay as
/// their raw bytes; an interface value keeps only its concrete type name.
/// </summary>
internal sealed class GobStreamDecoder
{
    /// <summary>
    /// These are gob's predeclared type ids; ReadValue handles them before looking anything up in
    /// the type table.
    /// </summary>
    private const int BoolId = 1, IntId = 2, UintId = 3, FloatId = 4, BytesId = 5, StringId = 6, ComplexId = 7, InterfaceId = 8;
    private const int MaxDepth = 32;

    private readonly Dictionary<int, GobWireType> _types = new();

    /// <summary>Decodes every message of <paramref name="data"/>; a damaged message ends the read and is described in <paramref name="error"/>.</summary>
    public List<GobRecord> DecodeAll(byte[] data, out string? error)
    {
        var records = new List<GobRecord>();
        error = null;
        var position = 0;
        try
        {
            while (position < data.Length)
            {
                var header = new GobBufferReader(data.AsSpan(position));
                var length = header.ReadCount("message length");
                // Position moves past the whole message before decoding, so a value message whose
                // type is not a struct is skipped cleanly.
                var message = new GobBufferReader(data.AsSpan(position + header.Position, length));
                position += header.Position + length;

                var typeId = (int)message.ReadSigned();
                if (typeId < 0)
                {
                    // A later definition with the same id replaces the earlier one.
                    _types[-typeId] = ReadWireType(ref message);
                }
                else if (_types.GetValueOrDefault(typeId) is GobStructType)
                {
                    records.Add((GobRecord)ReadValue(ref message, typeId, 0)!);
                }
            }
        }
        catch (GobDecodeException ex)
        {
            error = ex.Message;
        }
        return records;
    }

    private object? ReadValue(ref GobBufferReader r, int typeId, int depth)
    {
        // Depth grows by one per struct field, list element or map entry, which caps recursion on
        // hostile nesting.
        if (depth > MaxDepth) throw new GobDecodeException("gob value nesting too deep");
        switch (typeId)
        {
            case BoolId: return r.ReadUnsigned() != 0;
            case IntId: return r.ReadSigned();
            case UintId: return r.ReadUnsigned();
            case FloatId: return r.ReadFloat();
            case BytesId: return r.ReadByteString("byte slice");
            case StringId: return Encoding.UTF8.GetString(r.ReadByteString("string"));
            case ComplexId: return new List<object?> { r.ReadFloat(), r.ReadFloat() };
            // An interface value is its concrete type name, then a type id and a length-prefixed
            // payload, both skipped; an empty name means nil and decodes to null.
            case InterfaceId:
                var name = Encoding.UTF8.GetString(r.ReadByteString("interface name"));
                if (name.Length > 0)
                {
                    r.ReadSigned();
                    r.Slice(r.ReadCount("interface value"));
                }
                return name.Length > 0 ? name : null;
        }

        switch (_types.GetValueOrDefault(typeId))
        {
            case GobStructType structType:
                var fields = new Dictionary<string, object?>(StringComparer.Ordinal);
                // Field numbers are sent as deltas from -1, so deltas 1, 2 decode fields 0 and 2,
                // and a delta of 0 ends the struct.
                var field = -1;
                for (var delta = (int)r.ReadUnsigned(); delta != 0; delta = (int)r.ReadUnsigned())
                {
                    field += delta;
                    if (field >= structType.Fields.Count) throw new GobDecodeException("gob field number out of range");
                    var definition = structType.Fields[field];
                    fields[definition.Name] = ReadValue(ref r, definition.TypeId, depth + 1);
                }
                return new GobRecord(structType.Name, fields);
            case GobSliceType slice:
                return ReadList(ref r, slice.ElemTypeId, depth);
            case GobMapType map:
                var count = r.ReadCount("map", 2);
                // Keys and values are stored one after the other in a flat list: key0, value0,
                // key1, value1.
                var pairs = new List<object?>(count * 2);
                for (var i = 0; i < count; i++)
                {
                    pairs.Add(ReadValue(ref r, map.KeyTypeId, depth + 1));
                    pairs.Add(ReadValue(ref r, map.ElemTypeId, depth + 1));
                }
                return pairs;
            case GobArrayType array:
                return ReadList(ref r, array.ElemTypeId, depth);
            case GobOpaqueType:
                return r.ReadByteString("encoded value");
            default:
                throw new GobDecodeException($"gob value of undeclared type id {typeId}");
        }
    }

    private List<object?> ReadList(ref GobBufferReader r, int elemTypeId, int depth)
    {
        var count = r.ReadCount("slice");
        var items = new List<object?>(count);
        for (var i = 0; i < count; i++) items.Add(ReadValue(ref r, elemTypeId, depth + 1));
        return items;
    }

    /// <summary>type.go wireType: one of its struct-typed fields is set (array, slice, struct, map, or a marshaler kind).</summary>
    private static GobWireType ReadWireType(ref GobBufferReader r)
    {
        // The wireType field number chooses the kind (1 array, 2 slice, 3 struct, 4 map, any other
        // opaque); if more than one is set, the last one wins.
        GobWireType? result = null;
        var field = 0;
        for (var delta = (int)r.ReadUnsigned(); delta != 0; delta = (int)r.ReadUnsigned())
        {
            field += delta;
            var parts = new Dictionary<int, object>();
            var name = string.Empty;
            var inner = 0;
            for (var d = (int)r.ReadUnsigned(); d != 0; d = (int)r.ReadUnsigned())
            {
                inner += d;
                // Inner field 1 is the CommonType holding the name. For structs, field 2 is the
                // field list. Otherwise the fields are type ids: the element at 2 and, for maps,
                // the value at 3.
                if (inner == 1)
                {
                    name = ReadCommonType(ref r);
                }
                else if (field == 3 && inner == 2)
                {
                    parts[2] = ReadFieldList(ref r);
                }
                else
                {
                    parts[inner] = (int)r.ReadSigned();
                }
            }
            result = field switch
            {
                1 => new GobArrayType(name, (int)parts.GetValueOrDefault(2, 0)),
                2 => new GobSliceType(name, (int)parts.GetValueOrDefault(2, 0)),
                3 => new GobStructType(name, (IReadOnlyList<GobFieldDefinition>)parts.GetValueOrDefault(2, Array.Empty<GobFieldDefinition>())),
                4 => new GobMapType(name, (int)parts.GetValueOrDefault(2, 0), (int)parts.GetValueOrDefault(3, 0)),
                _ => new GobOpaqueType(name),
            };
        }
        // A definition with no fields set has no kind and is rejected.
        return result ?? throw new GobDecodeException("gob type definition names no type");
    }

    /// <summary>type.go CommonType {Name string; Id typeId}: returns the name.</summary>
    private static string ReadCommonType(ref GobBufferReader r)
    {
        var name = string.Empty;
        var field = 0;
        for (var delta = (int)r.ReadUnsigned(); delta != 0; delta = (int)r.ReadUnsigned())
        {
            field += delta;
            // Every field of CommonType other than its name is read as a signed integer and thrown
            // away.
            if (field == 1) name = Encoding.UTF8.GetString(r.ReadByteString("type name"));
            else r.ReadSigned();
        }
        return name;
    }

    /// <summary>structType.Field: a slice of fieldType {Name string; Id typeId}.</summary>
    private static List<GobFieldDefinition> ReadFieldList(ref GobBufferReader r)
    {
        var count = r.ReadCount("struct field");
        var fields = new List<GobFieldDefinition>(count);
        for (var i = 0; i < count; i++)
        {
            var name = string.Empty;
            var id = 0;
            var field = 0;
            for (var delta = (int)r.ReadUnsigned(); delta != 0; delta = (int)r.ReadUnsigned())
            {
                field += delta;
                // Field 1 is the name and any other field is taken as the type id, so when an id
                // is sent more than once the last one wins.
                if (field == 1) name = Encoding.UTF8.GetString(r.ReadByteString("field name"));
                else id = (int)r.ReadSigned();
            }
            fields.Add(new GobFieldDefinition(name, id));
        }
        return fields;
    }
}
