namespace Garneno.Config;

/// <summary>Caller-side limits for one <see cref="IPanConfigParser.ParseAsync"/> call.</summary>
public sealed record PanConfigParserOptions
{
    /// <summary>
    /// Most bytes the parser reads before it refuses the input with
    /// <see cref="PanConfigParseErrorKind.InputTooLarge"/>; null reads without a byte bound.
    /// </summary>
    public long? MaxInputBytes { get; init; }
}
