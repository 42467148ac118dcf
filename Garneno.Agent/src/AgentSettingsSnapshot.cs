/*
 * Holds agent settings in one immutable record, mainly output token caps and limits for OS events;
 * when omitted, chat web search is off with five searches, and log-type sampling uses 10 and 100
 * samples with a 0.8 threshold.
 */
namespace Garneno.Agent;

public sealed record AgentSettingsSnapshot(
    int MaxOutputTokens,
    bool ExtendedThinkingEnabled,
    int OsEventMaxOutputTokens,
    int OsEventMinFindings,
    int OsEventMaxWebSearches,
    bool ChatWebSearchEnabled = false,
    int ChatMaxWebSearches = 5,
    int LogTypeInitialSampleCount = 10,
    int LogTypeExtendedSampleCount = 100,
    double LogTypeConfidenceThreshold = 0.8);
