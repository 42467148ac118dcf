using System.Globalization;
using System.Text.Json;
using Garneno.App.ViewModels;
using Garneno.Export.Diagnostics;

namespace Garneno.App.Services.Diagnostics;

/// <summary>
/// Writes a diagnostics bundle: gathers the session's diagnostics at the chosen tier, has the
/// export part build the scrubbed zip, and, when asked, writes the token-map sidecar (each
/// stand-in with the value it replaced) beside it.
/// </summary>
public sealed class DiagnosticsExportService(
    DiagnosticsSnapshotGatherer gatherer,
    DiagnosticsBundleBuilder builder) : IDiagnosticsService
{
    public Task<DiagnosticsExportOutcome> ExportSessionAsync(
        string bundlePath,
        string? sidecarPath = null,
        CancellationToken cancellationToken = default)
        => ExportAsync(DiagnosticsBundleTier.Support, loadInFlight: false, bundlePath, sidecarPath, cancellationToken: cancellationToken);

    /// <summary>
    /// Exports with the session's chat transcript and findings when their flags are set; the
    /// builder scrubs them as it scrubs every other section.
    /// </summary>
    public Task<DiagnosticsExportOutcome> ExportAsync(
        DiagnosticsBundleTier tier,
        string bundlePath,
        string? sidecarPath,
        bool includeChatTranscript,
        IEnumerable<ChatMessageItem> chat,
        bool includeFindings,
        IEnumerable<FindingCardViewModel> findings,
        CancellationToken cancellationToken = default)
        => ExportAsync(tier, loadInFlight: false, bundlePath, sidecarPath,
            includeChatTranscript,
            includeChatTranscript ? [.. ChatTranscriptBuilder.Build(chat).Select(t => string.Create(CultureInfo.InvariantCulture, $"[{t.TimestampUtc:O} {t.Role}] {t.Content}"))] : null,
            includeFindings,
            includeFindings ? [.. findings.Select(f => new DiagnosticsFindingText(f.Title, string.Join(", ", f.Citations.Select(c => $"{c.SourceName}:{c.LineNumber}")), f.Detail))] : null,
            cancellationToken);

    public async Task<DiagnosticsExportOutcome> ExportAsync(
        DiagnosticsBundleTier tier,
        bool loadInFlight,
        string bundlePath,
        string? sidecarPath,
        bool includeChatTranscript = false,
        IReadOnlyList<string>? chatTranscriptLines = null,
        bool includeFindings = false,
        IReadOnlyList<DiagnosticsFindingText>? findings = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(bundlePath);
        var request = await gatherer.GatherAsync(
            tier, loadInFlight, includeChatTranscript, chatTranscriptLines, includeFindings, findings, cancellationToken).ConfigureAwait(false);
        DiagnosticsBundleResult result;
        await using (var stream = new FileStream(bundlePath, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            result = await builder.BuildAsync(request, stream, cancellationToken).ConfigureAwait(false);
        }

        if (sidecarPath is not null)
        {
            var map = result.TokenMap.AllFakeToOriginal().ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            await File.WriteAllTextAsync(
                sidecarPath, JsonSerializer.Serialize(map, new JsonSerializerOptions { WriteIndented = true }), cancellationToken).ConfigureAwait(false);
        }

        return new DiagnosticsExportOutcome(bundlePath, new FileInfo(bundlePath).Length, sidecarPath ?? string.Empty, result);
    }
}
