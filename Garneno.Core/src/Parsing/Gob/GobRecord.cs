namespace Garneno.Core.Parsing.Gob;

/// <summary>A decoded gob struct. Field values are .NET representations of the gob wire
/// types gob defines (type.go): bool, byte[], ulong, long, double, GobRecord (for a
/// nested struct), IReadOnlyList&lt;object?&gt; (for a slice), and null (for a
/// zero-length slice, whose message body gob omits entirely).</summary>
public sealed record GobRecord(string TypeName, IReadOnlyDictionary<string, object?> Fields);
