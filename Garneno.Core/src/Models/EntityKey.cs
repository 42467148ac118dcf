namespace Garneno.Core.Models;

/// <summary>
/// Stable identity for an entity in the aggregate store: (Type, Value) pair.
/// </summary>
public sealed record EntityKey(string Type, string Value);
