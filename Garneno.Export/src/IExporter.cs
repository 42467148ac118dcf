/*
 * Writes a SessionReport to a stream for one format token, which has its own file extension.
 */
using SysStream = System.IO.Stream;
using SysCt = System.Threading.CancellationToken;
using Garneno.Core.Models;

namespace Garneno.Export;

public interface IExporter
{
    string FormatToken { get; }
    string FileExtension { get; }
    Task ExportAsync(SessionReport report, SysStream destination, SysCt ct = default);
}
