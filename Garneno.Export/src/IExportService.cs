/*
 * Prepares masked report previews and writes a SessionReport to a stream in a format picked by
 * token. The token also supplies the file extension, and SupportedFormats lists the tokens the
 * service accepts.
 */
using SysStream = System.IO.Stream;
using SysCt = System.Threading.CancellationToken;
using Garneno.Core.Models;

namespace Garneno.Export;

public interface IExportService
{
    IReadOnlyCollection<string> SupportedFormats { get; }

    ReportPreview PrepareReportPreview(
        IReadOnlyList<FindingCard> cards,
        IReadOnlyList<string> transcriptMessages,
        ReportMaskingPolicy policy);

    string GetFileExtension(string formatToken);
    Task ExportAsync(string formatToken, SessionReport report, SysStream destination, SysCt ct = default);
    /// <summary>
    /// This overload takes an explicit masking policy, while the other writes without one.
    /// </summary>
    Task ExportAsync(string formatToken, SessionReport report, SysStream destination, ReportMaskingPolicy policy, SysCt ct = default);
}
