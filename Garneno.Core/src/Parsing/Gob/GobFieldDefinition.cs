namespace Garneno.Core.Parsing.Gob;

/// <summary>One field of a gob struct type as declared on the wire (type.go
/// fieldType): the field name and the gob wire type id of its value.</summary>
public sealed record GobFieldDefinition(string Name, int TypeId);
