/*
 * Declares one asynchronous call that takes a DumpFileInfo and SymbolStoreOptions and yields a
 * DumpAnalysisResult.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Garneno.WindowsDump;

public interface IDumpAnalyzer
{
    Task<DumpAnalysisResult> AnalyzeAsync(DumpFileInfo dump, SymbolStoreOptions symbolOptions, CancellationToken ct = default);
}
