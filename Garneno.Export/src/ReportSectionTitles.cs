/*
 * Fixed section heading strings shared across the export code. Headings can differ from their
 * constant names, so AnalysisWarnings renders as "Issues during analysis". Conversation and
 * ActivityLog carry an "Appendix:" prefix. Changing a value changes every heading that uses that
 * constant.
 */
namespace Garneno.Export;

internal static class ReportSectionTitles
{
    internal const string ExecutiveSummary = "Executive Summary";
    internal const string SessionSummary = "Session Summary";
    internal const string ObjectiveAndVerdict = "Objective & Verdict";
    internal const string ResultingFindings = "Resulting Findings";
    internal const string InitialFindings = "Initial Findings";
    internal const string ExpandedFindings = "Expanded Findings";
    internal const string AnalysisWarnings = "Issues during analysis";
    internal const string SourcesAnalyzed = "Sources Analyzed";
    internal const string Timeline = "Timeline";
    internal const string AnalysisLens = "Analysis Lens";
    internal const string TokenUsage = "Token Usage";
    internal const string Conversation = "Appendix: Conversation";
    internal const string ActivityLog = "Appendix: Activity Log";
}
