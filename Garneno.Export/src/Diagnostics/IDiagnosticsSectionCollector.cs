/*
 * Produces the lines of one named bundle entry, which can be limited to the Verbose tier.
 */
namespace Garneno.Export.Diagnostics;

public interface IDiagnosticsSectionCollector
{
    string EntryName { get; }
    bool VerboseOnly { get; }
    Task<IReadOnlyList<string>> CollectLinesAsync(CancellationToken cancellationToken);
}
