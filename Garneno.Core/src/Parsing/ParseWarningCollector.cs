namespace Garneno.Core.Parsing;

/// <summary>
/// Accumulates warning strings produced during parsing without failing the
/// whole load.
/// </summary>
public sealed class ParseWarningCollector
{
    private readonly List<string> _warnings = new();

    /// <summary>
    /// This is a live view, not a snapshot.
    /// </summary>
    public IReadOnlyList<string> Warnings => _warnings;

    public void Add(string warning)
    {
        // Null, empty or whitespace warnings are rejected.
        ArgumentException.ThrowIfNullOrWhiteSpace(warning);
        _warnings.Add(warning);
    }
}
