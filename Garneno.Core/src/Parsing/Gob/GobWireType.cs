namespace Garneno.Core.Parsing.Gob;

/// <summary>A type a gob stream declares on the wire (type.go wireType), known by its name.</summary>
public abstract record GobWireType(string Name);

/// <summary>A struct wire type (type.go structType): its fields in wire order.</summary>
public sealed record GobStructType(string Name, IReadOnlyList<GobFieldDefinition> Fields) : GobWireType(Name);

/// <summary>A slice wire type (type.go sliceType).</summary>
public sealed record GobSliceType(string Name, int ElemTypeId) : GobWireType(Name);

/// <summary>An array wire type (type.go arrayType).</summary>
public sealed record GobArrayType(string Name, int ElemTypeId) : GobWireType(Name);
