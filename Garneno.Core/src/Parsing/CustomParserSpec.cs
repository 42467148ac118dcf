namespace Garneno.Core.Parsing;

/// <summary>
/// A user-defined line format for <see cref="DynamicParser"/>: its name (the format token is
/// <c>custom/&lt;Name&gt;</c>) and how a line is matched.
/// </summary>
public sealed record CustomParserSpec(string Name, CustomLineFormat LineFormat);

/// <summary>The line regex (named groups) and the role of each named group.</summary>
public sealed record CustomLineFormat(string Regex, IReadOnlyList<CustomFieldSpec> Fields);

/// <summary>A named group of the line regex; <see cref="Type"/> <c>datetime</c> or <c>severity</c> gives it a role.</summary>
public sealed record CustomFieldSpec(string Name, string Type);
