using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Garneno.Core.Analysis;
using Garneno.Core.Models;
using Garneno.Core.Audit;
using Garneno.Privacy;
using Microsoft.Extensions.Logging;

namespace Garneno.Export;

/// <summary>
/// Central dispatcher that produces <see cref="ReportPreview"/> instances
/// and delegates write-out to the exporter registered for a format token.
/// </summary>
public sealed partial class ExportService : IExportService
{
    /// <summary>
    /// Preview size estimate is the UTF-8 byte count of the scanned text times 2.5, so 1,000 bytes
    /// of card and transcript text is reported as 2,500 bytes.
    /// </summary>
    private const double OverheadMultiplier = 2.5;
    private const string RedactedPathMarker = "[REDACTED-PATH]";
    private const string ArchiveNamespaceSeparator = " / ";
    private const string EventStreamScheme = "events://";
    private static readonly char[] PathSeparators = { '\\', '/' };
    private readonly IReadOnlyList<IDetector> _detectors;
    private readonly IReadOnlyDictionary<string, IExporter> _exporters;
    private readonly ILogger<ExportService> _logger;
    private readonly IAuditLog _auditLog;
    private readonly IReportMasker _masker;

    /// <summary>
    /// Creates a new instance. <paramref name="detectors"/> is used to
    /// scan FindingCard content for residual PII before the user
    /// commits to exporting. <paramref name="exporters"/> lets the
    /// design plug in PDF / HTML / CSV implementations later without
    /// touching this class.
    /// </summary>
    public ExportService(
        IEnumerable<IDetector> detectors,
        IEnumerable<IExporter> exporters,
        ILogger<ExportService> logger,
        IAuditLog? auditLog = null,
        IReportMasker? masker = null)
    {
        ArgumentNullException.ThrowIfNull(detectors);
        ArgumentNullException.ThrowIfNull(exporters);
        ArgumentNullException.ThrowIfNull(logger);

        var detectorList = new List<IDetector>();
        detectorList.AddRange(detectors);
        _detectors = detectorList.AsReadOnly();
        // Format tokens are matched case-insensitively, so "PDF" and "pdf" reach the same
        // exporter. ToDictionary throws if two exporters share a token differing only by case.
        _exporters = exporters.ToDictionary(e => e.FormatToken, StringComparer.OrdinalIgnoreCase);
        _logger = logger;
        // With no audit log supplied, audit entries go to a no-op sink, so export never has to
        // check for a missing log.
        _auditLog = auditLog ?? Garneno.Core.Audit.NoOpAuditLog.Instance;
        // The default masker shares the same detector list used for residual scanning, so preview
        // counts and export masking rely on the same detectors.
        _masker = masker ?? new ReportMasker(_detectors);
    }

    /// <summary>
    /// Gets the format tokens for which an exporter has been registered.
    /// </summary>
    public IReadOnlyCollection<string> SupportedFormats =>
        _exporters.Keys.ToList().AsReadOnly();

    /// <summary>
    /// Builds a preview from the current session state. This is cheap
    /// and does not touch the output file.
    /// </summary>
    public ReportPreview PrepareReportPreview(
        IReadOnlyList<FindingCard> cards,
        IReadOnlyList<string> transcriptMessages,
        ReportMaskingPolicy policy)
    {
        ArgumentNullException.ThrowIfNull(cards);
        ArgumentNullException.ThrowIfNull(transcriptMessages);
        ArgumentNullException.ThrowIfNull(policy);

        // The transcript section is always listed but marked as not included when there are no
        // messages; the other sections are always included.
        var hasTranscript = transcriptMessages.Count > 0;
        IReadOnlyList<PreviewSection> sections = new PreviewSection[]
        {
            new("Executive summary", true, 0),
            new("All findings", true, cards.Count),
            new("Chat transcript", hasTranscript, transcriptMessages.Count),
            new("Activity log", true, 0),
            new("Timeline chart", true, 0),
        };

        // Only card titles, card bodies and transcript messages feed both the size estimate and
        // the residual scan; other report fields are not counted here.
        var content = BuildScanContent(cards, transcriptMessages);
        // The cast to int truncates the fractional part of the scaled count.
        var estimatedBytes = (int)(Encoding.UTF8.GetByteCount(content) * OverheadMultiplier);
        // Residual counts come from unmasked content, so they show what would leak without
        // masking, regardless of the policy passed in.
        var residualCounts = ScanContent(content);
        return new ReportPreview(estimatedBytes, sections, residualCounts);
    }

    /// <summary>
    /// Returns the file extension associated with the registered exporter
    /// for <paramref name="formatToken"/> (e.g. "pdf" -> ".pdf"), or
    /// <see langword="null"/> if no exporter is registered for that token.
    /// Used by the file-save UI so the chosen extension always matches the
    /// format—otherwise an HTML export with a ".pdf" name would be possible.
    /// </summary>
    public string? GetFileExtension(string formatToken)
    {
        return _exporters.TryGetValue(formatToken, out var exporter) ? exporter.FileExtension : null;
    }

    /// <summary>
    /// Dispatches to the exporter matching <paramref name="formatToken"/>.
    /// </summary>
    public Task ExportAsync(string formatToken, SessionReport report, Stream destination, CancellationToken ct = default)
        => ExportAsync(formatToken, report, destination, ReportMaskingPolicy.None, ct);

    /// <summary>
    /// Dispatches to the exporter matching <paramref name="formatToken"/>,
    /// applying <paramref name="policy"/> masking to the report first.
    /// </summary>
    public async Task ExportAsync(string formatToken, SessionReport report, Stream destination, ReportMaskingPolicy policy, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(formatToken);
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentNullException.ThrowIfNull(policy);

        // The token lookup happens before any masking so an unknown format fails fast without
        // doing masking work.
        if (!_exporters.TryGetValue(formatToken, out var exporter))
        {
            throw new NotSupportedException($"No exporter registered for format '{formatToken}'.");
        }

        // Logging, export and the audit entry all use the masked report, so the session id and
        // card count come from it rather than the input.
        var effectiveReport = ApplyMasking(report, policy);

        LogExporting(effectiveReport.SessionId, formatToken);
        await exporter.ExportAsync(effectiveReport, destination, ct).ConfigureAwait(false);
        // Position is read after the exporter returns; it equals bytes written only when the
        // stream started at position zero. Non-seekable streams report -1.
        var bytesWritten = destination.CanSeek ? destination.Position : -1L;
        LogExportComplete(formatToken, bytesWritten);
        // The audit entry is written only after a successful export; if the exporter throws, no
        // entry is recorded.
        await EmitReportGeneratedAsync(formatToken, effectiveReport, bytesWritten, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Applies <paramref name="policy"/> masking to a report before exporting.
    /// Text fields are passed through the masker so the structure of the
    /// document is preserved while sensitive entities are hidden.
    /// Returns the original instance if the policy masks nothing (no work done).
    /// </summary>
    internal SessionReport ApplyMasking(SessionReport report, ReportMaskingPolicy policy)
    {
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(policy);

        // Short-circuit only when no type is masked and no custom pattern exists.
        if (!policy.MaskedTypes.Any(kv => kv.Value) && !(policy.CustomPatterns?.Count > 0))
        {
            return report;
        }

        string Mask(string value) => _masker.Mask(value, policy);

        // FindingCard is a record — rebuild via 'with'
        IReadOnlyList<FindingCard> MaskCards(IReadOnlyList<FindingCard> cards)
        {
            var maskedCards = new List<FindingCard>();
            maskedCards.AddRange(cards.Select(card => card with
            {
                Title = Mask(card.Title),
                MarkdownBody = Mask(card.MarkdownBody),
                SuggestedQuestions = [.. card.SuggestedQuestions.Select(Mask)],
            }));
            return maskedCards.AsReadOnly();
        }

        // ReportIdentity text fields
        string? Opt(string? value) => value is null ? null : Mask(value);

        ReportIdentity? MaskIdentity(ReportIdentity? identity)
        {
            if (identity is null) return null;
            return identity with
            {
                Name = Opt(identity.Name),
                Title = Opt(identity.Title),
                Phone = Opt(identity.Phone),
                Email = Opt(identity.Email),
                Company = Opt(identity.Company),
                // LogoPath is a filesystem path — the directory part is replaced with
                // [REDACTED-PATH] and the file name is masked.
                LogoPath = identity.LogoPath is null ? null : MaskSourceFilePath(identity.LogoPath)
            };
        }

        ReportEngagement? MaskEngagement(ReportEngagement? engagement)
        {
            if (engagement is null) return null;
            return engagement with
            {
                Customer = Opt(engagement.Customer),
                Reference = Opt(engagement.Reference),
                Description = Opt(engagement.Description),
            };
        }

        // ReportedIssue text fields: Title, RawExcerpt, Interpretation
        ReportedIssue MaskIssue(ReportedIssue issue) => issue with
        {
            Title = Mask(issue.Title),
            RawExcerpt = Mask(issue.RawExcerpt),
            Interpretation = Mask(issue.Interpretation),
        };

        // LogSource: mask FilePath and DisplayName so workstation paths captured during
        // packaging do not leak identifying information into exported reports.
        LogSource MaskSource(LogSource src) => src with
        {
            FilePath = MaskSourceFilePath(src.FilePath),
            DisplayName = MaskSourceDisplayName(src.DisplayName, src.FilePath),
        };

        // Masks the path component of a filesystem or archive-entry spec.
        // Synthetic event-stream sources (events://...) and names without a
        // separator are masked whole. For all other sources, everything before the
        // last separator is replaced with [REDACTED-PATH] and the last segment is masked.
        string MaskSourceFilePath(string filePath)
        {
            if (filePath.StartsWith(EventStreamScheme, StringComparison.Ordinal))
            {
                // Event-stream specs have no filesystem directories, so the whole string goes
                // through the masker rather than getting a redaction marker.
                return Mask(filePath);
            }

            var lastSep = filePath.LastIndexOfAny(PathSeparators);
            if (lastSep < 0)
            {
                return Mask(filePath);
            }

            // The original separator character is kept, so "C:\logs\app.log" becomes
            // "[REDACTED-PATH]\" plus the masked "app.log", and a forward-slash path keeps its
            // slash.
            var separator = filePath[lastSep];
            return $"{RedactedPathMarker}{separator}{Mask(filePath[(lastSep + 1)..])}";
        }

        // Masks a display name that may embed a full path.
        // Archive-entry names use the form "archive.zip / path\to\entry.log" — the
        // archive label is masked as text and the entry part is treated as a path.
        // For synthetic event-stream sources the displayName is masked in full.
        // Plain filesystem paths have all directory components replaced.
        string MaskSourceDisplayName(string displayName, string filePath)
        {
            // The decision uses filePath, not displayName, so an event-stream source is masked
            // whole even if its display name contains separators.
            if (filePath.StartsWith(EventStreamScheme, StringComparison.Ordinal))
            {
                return Mask(displayName);
            }

            // Only the first " / " splits the name; any later occurrence stays in the entry part
            // and is handled as a path.
            var sepIdx = displayName.IndexOf(ArchiveNamespaceSeparator, StringComparison.Ordinal);
            if (sepIdx >= 0)
            {
                // Archive-entry: mask the archive label as text and the entry part as a path.
                var archivePart = displayName[..sepIdx];
                var entryPart = displayName[(sepIdx + ArchiveNamespaceSeparator.Length)..];
                // For "logs.zip / dir\a.log" the result is the masked "logs.zip", then " / ", then
                // "[REDACTED-PATH]\" with the masked "a.log".
                return Mask(archivePart) + ArchiveNamespaceSeparator + MaskSourceFilePath(entryPart);
            }

            // Plain filesystem path or simple label — check if it looks like a path first.
            if (displayName.IndexOfAny(PathSeparators) < 0)
            {
                return Mask(displayName);
            }

            return MaskSourceFilePath(displayName);
        }

        // AuditEntry: mask free-form Subject and Payload values.
        // Type and Action are controlled taxonomy strings — never identifying.
        // Payload wording varies (custom key names), so mask all values conservatively.
        AuditEntry MaskAuditEntry(AuditEntry entry)
        {
            // Payload keys are kept as they are and only values are masked; a null payload stays
            // null.
            var payload = entry.Payload?.ToDictionary(kv => kv.Key, kv => Mask(kv.Value), StringComparer.Ordinal);
            return entry with
            {
                Subject = Mask(entry.Subject),
                Payload = payload,
            };
        }

        // IssueAlignment: Headline and Statement are the prose fields.
        IssueAlignment? MaskAlignment(IssueAlignment? alignment)
        {
            if (alignment is null) return null;
            return alignment with
            {
                Headline = Mask(alignment.Headline),
                Statement = Mask(alignment.Statement),
            };
        }

        SessionDigest? MaskDigest(SessionDigest? digest)
        {
            if (digest is null) return null;
            return digest with
            {
                Blockers = [.. digest.Blockers.Select(blocker => blocker with
                {
                    DisplayName = Mask(blocker.DisplayName),
                    Reason = Mask(blocker.Reason),
                })],
            };
        }

        ReportSessionSummary? MaskSessionSummary(ReportSessionSummary? sessionSummary)
        {
            if (sessionSummary is null) return null;
            return sessionSummary with
            {
                Summary = sessionSummary.Summary with
                {
                    NarrativeParagraphs = [.. sessionSummary.Summary.NarrativeParagraphs.Select(Mask)],
                    Highlights = [.. sessionSummary.Summary.Highlights.Select(highlight => highlight with
                    {
                        What = Mask(highlight.What),
                        WhyInteresting = Mask(highlight.WhyInteresting),
                    })],
                    CoverageNote = Opt(sessionSummary.Summary.CoverageNote),
                },
            };
        }

        var selectedCards = MaskCards(report.SelectedCards);
        IReadOnlyList<FindingCard>? initialCards = report.InitialCards is null ? null : MaskCards(report.InitialCards);
        IReadOnlyList<FindingCard>? resultingCards = report.ResultingCards is null ? null : MaskCards(report.ResultingCards);
        var transcript = new List<ChatTranscriptEntry>();
        transcript.AddRange(report.ChatTranscript.Select(turn => turn with { Content = Mask(turn.Content) }));
        IReadOnlyList<ChatTranscriptEntry> masked_transcript = transcript.AsReadOnly();
        var auditEntries = new List<AuditEntry>();
        auditEntries.AddRange(report.AuditEntries.Select(MaskAuditEntry));
        IReadOnlyList<AuditEntry> masked_auditEntries = auditEntries.AsReadOnly();
        var sources = new List<LogSource>();
        sources.AddRange(report.Sources.Select(MaskSource));
        IReadOnlyList<LogSource> masked_sources = sources.AsReadOnly();
        var issues = new List<ReportedIssue>();
        issues.AddRange(report.Issues.Select(MaskIssue));
        IReadOnlyList<ReportedIssue> masked_issues = issues.AsReadOnly();

        IssueAlignment? masked_alignment = MaskAlignment(report.Alignment);

        // Masking is done in two `with` steps; the fields set in each do not overlap, so the split
        // does not change the result.
        var result = report with
        {
            Title = Opt(report.Title),
            ExecutiveSummary = Opt(report.ExecutiveSummary),
            Identity = MaskIdentity(report.Identity),
            Engagement = MaskEngagement(report.Engagement),
            Sources = masked_sources,
            SelectedCards = selectedCards,
            InitialCards = initialCards,
            ResultingCards = resultingCards,
            Issues = masked_issues,
            Alignment = masked_alignment,
        };

        // AnalysisWarnings may contain PII; mask each entry.
        IReadOnlyList<string> masked_warnings = [.. report.AnalysisWarnings.Select(Mask)];

        // Fields not listed in either step, such as SessionId and the timestamps, are copied
        // unmasked from the input report.
        return result with
        {
            ChatTranscript = masked_transcript,
            AuditEntries = masked_auditEntries,
            Digest = MaskDigest(report.Digest),
            SessionSummary = MaskSessionSummary(report.SessionSummary),
            AnalysisWarnings = masked_warnings,
        };
    }

    private async Task EmitReportGeneratedAsync(
        string formatToken,
        SessionReport report,
        long bytesWritten,
        CancellationToken ct)
    {
        try
        {
            // The session id uses the "N" format, 32 hex digits with no hyphens, and all numbers
            // use invariant culture so audit values parse the same on every machine.
            var payload = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["format"] = formatToken,
                ["session_id"] = report.SessionId.ToString("N", CultureInfo.InvariantCulture),
                ["card_count"] = report.SelectedCards.Count.ToString(CultureInfo.InvariantCulture),
            };
            // The byte count is left out rather than recorded as -1 when the destination could not
            // report a position.
            if (bytesWritten >= 0)
            {
                payload["bytes"] = bytesWritten.ToString(CultureInfo.InvariantCulture);
            }

            var entry = new AuditEntry(
                TimestampUtc: DateTimeOffset.UtcNow,
                Category: "export",
                Action: "report-generated",
                Subject: formatToken,
                Payload: payload);
            await _auditLog.AppendAsync(entry, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            LogAuditRecordFailed(ex);
        }
    }

    // Counts high-confidence (>= 0.6) PII detections per registered detector type in
    // the given content.
    private Dictionary<TokenType, int> ScanContent(string content)
    {
        // Detector types with zero high-confidence matches are left out, so an empty dictionary
        // means nothing was found.
        var counts = new Dictionary<TokenType, int>();
        foreach (var detector in _detectors)
        {
            var highConfidence = 0;
            foreach (var match in detector.Detect(content))
            {
                // Matches below 0.6 confidence are ignored, and 0.6 itself counts.
                if (match.Confidence >= 0.6f) highConfidence++;
            }
            if (highConfidence > 0)
            {
                // If two detectors share a Type, the later one's count replaces the earlier one
                // instead of being added to it.
                counts[detector.Type] = highConfidence;
            }
        }
        return counts;
    }

    [LoggerMessage(EventId = 1, Level = LogLevel.Information, Message = "Exporting report {SessionId} as {Format}")]
    private partial void LogExporting(Guid sessionId, string format);

    [LoggerMessage(EventId = 2, Level = LogLevel.Information, Message = "Export complete: {Format}, {Bytes} bytes written")]
    private partial void LogExportComplete(string format, long bytes);

    [LoggerMessage(EventId = 3, Level = LogLevel.Warning, Message = "Failed to record export audit entry")]
    private partial void LogAuditRecordFailed(Exception ex);

    private static string BuildScanContent(
        IReadOnlyList<FindingCard> cards,
        IReadOnlyList<string> transcriptMessages)
    {
        var sb = new StringBuilder();
        foreach (var card in cards)
        {
            // Each title and body is placed on its own line so that detector matches cannot run
            // across field boundaries.
            sb.AppendLine(card.Title)
              .AppendLine(card.MarkdownBody);
        }

        foreach (var message in transcriptMessages)
        {
            sb.AppendLine(message);
        }

        return sb.ToString();
    }
}
