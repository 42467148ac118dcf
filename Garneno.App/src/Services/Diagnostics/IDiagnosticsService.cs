using Garneno.Export.Diagnostics;

namespace Garneno.App.Services.Diagnostics;

/// <summary>
/// Pulls the gathered <see cref="DiagnosticsBundle"/> out of <see cref="IDiagnosticsCollector"/>,
/// renders it via <see cref="IDiagnosticsBundleExporter"/>, and writes a paired (bundle, sidecar)
/// file the engineer can attach to a bug report.
/// </summary>
public interface IDiagnosticsService
{
    /// <summary>
    /// Writes the current session diagnostics bundle to <paramref name="bundlePath"/> +
    /// <paramref name="sidecarPath"/>. <paramref name="sidecarPath"/> defaults to
    /// <c>{bundlePath}.sidecar.json</c> when omitted.
    /// </summary>
    /// <param name="bundlePath">Absolute path for the diagnostics bundle file.</param>
    /// <param name="sidecarPath">Absolute path for the sidecar file. Defaults
    /// to <c>{bundlePath}.sidecar.json</c> when null.</param>
    /// <param name="cancellationToken">Cooperative cancellation.</param>
    Task<DiagnosticsExportOutcome> ExportSessionAsync(
        string bundlePath,
        string? sidecarPath = null,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Outcome of a single <see cref="IDiagnosticsService.ExportSessionAsync"/> call: the resolved
/// bundle / sidecar paths, the byte length of the bundle, and the underlying
/// <see cref="DiagnosticsBundleResult"/>.
/// </summary>
public sealed record DiagnosticsExportOutcome(
    string BundlePath,
    long BundleBytes,
    string SidecarPath,
    DiagnosticsBundleResult Result);
