using System.Globalization;
using System.Text.Json;
using Garneno.App.ViewModels;
using Garneno.Core.Models;
using Garneno.Export.Diagnostics;

namespace Garneno.App.Services.Diagnostics;

/// <summary>
/// Writes a diagnostics bundle: gathers the session's diagnostics at the chosen tier, has the
/// export part build the scrubbed zip, and, when asked, writes the token-map sidecar (each
/// stand-in with the value it replaced) where the caller names (the flow: the audits folder).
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
    /// builder scrubs them as it scrubs every other section. A finding's time is that of its first
    /// cited line among the session's <paramref name="lines"/>, else empty.
    /// </summary>
    public Task<DiagnosticsExportOutcome> ExportAsync(
        DiagnosticsBundleTier tier,
        string bundlePath,
        string? sidecarPath,
        bool includeChatTranscript,
        IEnumerable<ChatMessageItem> chat,
        bool includeFindings,
        IEnumerable<FindingCardViewModel> findings,
        IEnumerable<LogLine> lines,
        CancellationToken cancellationToken = default)
        => ExportAsync(tier, loadInFlight: false, bundlePath, sidecarPath,
            includeChatTranscript,
            includeChatTranscript ? [.. ChatTranscriptBuilder.Build(chat).Select(t => string.Create(CultureInfo.InvariantCulture, $"[{t.TimestampUtc:O} {t.Role}] {t.Content}"))] : null,
            includeFindings,
            includeFindings ? FindingTexts([.. findings], lines) : null,
            cancellationToken);

    private static List<DiagnosticsFindingText> FindingTexts(IReadOnlyList<FindingCardViewModel> findings, IEnumerable<LogLine> lines)
    {
        var firsts = findings.Select(f => f.Card.Citations.FirstOrDefault()).OfType<LineRef>().ToHashSet();
        var times = lines.Where(l => l.TimestampUtc is not null && firsts.Contains(l.Ref)).DistinctBy(l => l.Ref).ToDictionary(l => l.Ref, l => l.TimestampUtc!.Value);

        return [.. findings.Select(f => new DiagnosticsFindingText(f.Title,
            f.Card.Citations.FirstOrDefault() is { } first && times.TryGetValue(first, out var when) ? string.Create(CultureInfo.InvariantCulture, $"{when:O}") : string.Empty,
            f.Detail))];
    }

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
