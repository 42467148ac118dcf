namespace Garneno.Core.Parsing.Gob;

/// <summary>A map wire type (type.go mapType wireType case).</summary>
public sealed record GobMapType(string Name, int KeyTypeId, int ElemTypeId) : GobWireType(Name);
