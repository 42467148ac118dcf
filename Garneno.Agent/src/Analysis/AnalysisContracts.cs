using Garneno.Core.Analysis;

namespace Garneno.Agent.Analysis;

/// <summary>How one playbook synthesis call ended.</summary>
public enum SynthesisDisposition
{
    Succeeded,
    Insufficient,
    Unparseable,
    GuardRejected,
    Failed,
}

/// <summary>Whether a cached synthesis failure still stands for the current model and prompt.</summary>
public enum SynthesizedNegativeStatus
{
    None,
    Durable,
    Inconclusive,
}

/// <summary>Whether a served synthesized playbook may be refreshed in the background.</summary>
public enum SynthesisRefreshEligibility
{
    None,
}

/// <summary>The search strategies of a finding-broadening ladder, narrowest first.</summary>
public enum BroadeningStrategy
{
    Targeted,
    SeverityRelaxed,
    TimeRelaxed,
    BreadthRelaxed,
    FindAnything,
}

/// <summary>The redacted evidence a playbook is synthesized from.</summary>
public sealed record PlaybookSynthesisRequest(
    string DetectorLabel,
    string? DetectorDescription,
    IReadOnlyList<string> TemplateSamples,
    IReadOnlyList<string> ExampleLines,
    IReadOnlyList<long>? TemplateOccurrences = null,
    long? TotalLineCount = null,
    DateTimeOffset? SessionStartUtc = null,
    DateTimeOffset? SessionEndUtc = null,
    IReadOnlyList<string>? SourceFileNames = null,
    IReadOnlyDictionary<string, long>? SeverityDistribution = null,
    IReadOnlyDictionary<string, long>? EntityTypeCounts = null);

/// <summary>One remembered detection: the label a file shape was given, and when.</summary>
public sealed record DetectionLabelCacheEntry(string ShapeKey, string Label, double Confidence, int SchemaVersion, DateTimeOffset CreatedUtc);

/// <summary>Names the log type of a file from a sample of its lines.</summary>
public interface ILogTypeDetector
{
    Task<LogTypeResult> DetectAsync(string filePath, string baseFormat, CancellationToken ct = default);

    Task<LogTypeResult> DetectAsync(string filePath, string baseFormat, IReadOnlyList<string>? preReadSample, CancellationToken ct = default);

    Task<IReadOnlyList<string>> ReadInitialSampleAsync(string filePath, CancellationToken ct = default);
}

/// <summary>Remembers detection labels by file shape across sessions.</summary>
public interface IDetectionLabelCache
{
    string CacheFilePath { get; }

    ValueTask<DetectionLabelCacheEntry?> GetAsync(string shapeKey, CancellationToken ct = default);

    ValueTask PutAsync(string shapeKey, string label, double confidence, CancellationToken ct = default);

    ValueTask<int> ClearAsync(CancellationToken ct = default);

    ValueTask<int> CountAsync(CancellationToken ct = default);
}

/// <summary>Writes a type-specific playbook for a label no shipped playbook covers.</summary>
public interface IPlaybookSynthesizer
{
    int PromptVersion { get; }

    Task<SynthesisAttempt> SynthesizeAsync(PlaybookSynthesisRequest request, CancellationToken ct);
}

/// <summary>Keeps synthesized playbooks, and synthesis failures, by cache key.</summary>
public interface ISynthesizedPlaybookCache
{
    string CacheDirectory { get; }

    bool TryGet(string cacheKey, [System.Diagnostics.CodeAnalysis.MaybeNullWhen(false)] out AnalysisPlaybook playbook);

    bool HasNegative(string cacheKey);

    ValueTask<AnalysisPlaybook?> GetAsync(string cacheKey, CancellationToken ct = default);

    ValueTask<SynthesizedPlaybookCacheHit?> GetPositiveAsync(string cacheKey, CancellationToken ct = default);

    ValueTask<string?> PutAsync(string cacheKey, AnalysisPlaybook playbook, SynthesisProvenance? provenance = null, CancellationToken ct = default);

    ValueTask PutNegativeAsync(string cacheKey, string detectorLabel, SynthesizedNegativeClass negativeClass, SynthesisNegativeContext context, CancellationToken ct = default);

    ValueTask<bool> HasNegativeAsync(string cacheKey, SynthesisNegativeContext current, CancellationToken ct = default);

    ValueTask<SynthesizedNegativeStatus> GetNegativeStatusAsync(string cacheKey, SynthesisNegativeContext current, CancellationToken ct = default);

    ValueTask RecordRefreshFailureAsync(string cacheKey, SynthesisNegativeContext target, CancellationToken ct = default);

    string ArtifactPathFor(string playbookKey, string cacheKey);
}

/// <summary>Writes the AI narrative of an exported report.</summary>
public interface IReportSynthesizer
{
    Task<ReportSynthesisResult> SynthesizeAsync(ReportSynthesisInput input, CancellationToken cancellationToken = default);
}

/// <summary>Turns a debugger's dump summary into troubleshooting findings.</summary>
public interface IDumpTroubleshootingAnalyzer
{
    Task<FirstPassResult> AnalyzeAsync(DumpTroubleshootingInput dump, CancellationToken ct);
}
