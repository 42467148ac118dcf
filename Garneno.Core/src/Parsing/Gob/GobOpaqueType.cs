namespace Garneno.Core.Parsing.Gob;

/// <summary>
/// A wire type this codebase declines to model: gob arrays, custom GobEncode types, or a
/// builtin we have no scalar decoding for.
/// </summary>
public sealed record GobOpaqueType(string Name) : GobWireType(Name);
