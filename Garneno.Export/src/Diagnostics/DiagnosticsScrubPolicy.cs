/*
 * Holds the diagnostics scrub rules as static data, plus two helpers: one builds a backstop
 * tokenization policy and one replaces Support-tier subjects. ApplySupportTierSubjectPolicy walks
 * SupportTierFreeTextSubjects in order, so the order of the rules decides which placeholder
 * applies. The string lists only describe the pipeline and its limits and run no logic.
 */
using Garneno.Privacy;

namespace Garneno.Export.Diagnostics;

/// <summary>
/// Positional record of playbook file details; SynthesizedUtc is nullable, so a record can carry no
/// synthesis time.
/// </summary>
public sealed record DiagnosticsPlaybookMetadata(
    string FileName,
    string CacheKey,
    string DetectorLabel,
    DateTimeOffset? SynthesizedUtc,
    string SynthesisModelId,
    bool Negative,
    long FileSizeBytes);

public sealed record DiagnosticsFindingText(
    string Title,
    string WhenDisplay,
    string Interpretation);

/// <summary>
/// A null Action matches every action within Category; both fields are compared ordinally, so case
/// matters.
/// </summary>
public sealed record FreeTextSubjectRule(
    string Category,
    string? Action,
    string PlaceholderLabel);

public static class DiagnosticsScrubPolicy
{
    /// <summary>
    /// Descriptions of the steps in numbered order; nothing in this list enforces or runs them.
    /// </summary>
    public static readonly IReadOnlyList<string> PipelineSteps = new[]
    {
        "1: structural per-category field policy (Support tier replaces free-text Subjects with metadata placeholders)",
        "2: audit-entry scrub (tokenizer over Subject + payload values, all categories — superset of WideCategories)",
        "3: full tokenizer pass over every free-text member",
        "4: identity scrub (username / machine-name substitution over path-bearing text)",
        "5: secret backstop (ApiKey / Jwt / PrivateKeyBlock / ConnectionString / UrlCredentials Redact) over every text section at every tier",
    };

    /// <summary>
    /// Checked from top to bottom and the first match wins; the "receive" and "empty-response"
    /// rules share one label.
    /// </summary>
    public static readonly IReadOnlyList<FreeTextSubjectRule> SupportTierFreeTextSubjects = new[]
    {
        new FreeTextSubjectRule("chat", "send", "chat message"),
        new FreeTextSubjectRule("chat", "receive", "model response"),
        new FreeTextSubjectRule("chat", "empty-response", "model response"),
        new FreeTextSubjectRule("chat", "error", "chat error"),
        new FreeTextSubjectRule("llm", "web-search", "web-search query"),
        new FreeTextSubjectRule("finding", null, "finding text"),
    };

    /// <summary>
    /// Builds a new policy on each call that maps only the five secret token types to Redact.
    /// </summary>
    public static TokenizationPolicy CreateBackstopPolicy() =>
        new(
            new Dictionary<TokenType, TypeAction>
            {
                [TokenType.ApiKey] = TypeAction.Redact,
                [TokenType.Jwt] = TypeAction.Redact,
                [TokenType.PrivateKeyBlock] = TypeAction.Redact,
                [TokenType.ConnectionString] = TypeAction.Redact,
                [TokenType.UrlCredentials] = TypeAction.Redact,
            },
            0,
            null,
            false);

    public static readonly IReadOnlyList<string> ResidualExposures = new[]
    {
        "Log TEMPLATE shapes (field names, message formats) remain visible at every tier — only values are tokenized.",
        "Path segments other than the OS username and machine name (e.g. a client-named folder) are only masked when a detector recognizes their shape.",
        "Audit payload KEYS are stable identifiers and are never scrubbed.",
        "Timestamps and counts are preserved verbatim — activity patterns are visible.",
    };

    /// <summary>
    /// Ordinal sets, so a key that differs only in case does not match.
    /// </summary>
    public static readonly IReadOnlySet<string> HostnameValuedSettingKeys =
        new HashSet<string>(StringComparer.Ordinal) { "veeamDefaultHostname" };

    public static readonly IReadOnlySet<string> UrlValuedSettingKeys =
        new HashSet<string>(StringComparer.Ordinal) { "llmBaseUrl" };

    /// <summary>
    /// Null arguments throw before the tier is checked, even for Verbose. On Support, a matching
    /// rule swaps the subject for its label and UTF-16 length: "chat", "send", "hello world" gives
    /// "(chat message, 11 chars)". An unmatched subject is returned unchanged.
    /// </summary>
    public static string ApplySupportTierSubjectPolicy(DiagnosticsBundleTier tier, string category, string action, string subject)
    {
        ArgumentNullException.ThrowIfNull(category);
        ArgumentNullException.ThrowIfNull(action);
        ArgumentNullException.ThrowIfNull(subject);

        if (tier != DiagnosticsBundleTier.Support)
            return subject;

        foreach (var rule in SupportTierFreeTextSubjects)
        {
            var matchesCategory = string.Equals(rule.Category, category, StringComparison.Ordinal);
            var matchesAction = rule.Action is null || string.Equals(rule.Action, action, StringComparison.Ordinal);
            if (matchesCategory && matchesAction)
                return FormattableString.Invariant($"({rule.PlaceholderLabel}, {subject.Length} chars)");
        }

        return subject;
    }

    public static readonly IReadOnlyList<string> KnownDeferredSections = new[]
    {
        "session.json",
        "timings.jsonl",
        "synthesis-runs.jsonl",
        "llm-calls.jsonl",
        "log-ring.txt",
        "metrics.jsonl",
    };
}
