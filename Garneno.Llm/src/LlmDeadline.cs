using System.Globalization;

namespace Garneno.Llm;

internal static class LlmDeadline
{
    // Baseline per-attempt timeout in seconds — the floor for every LLM call.
    internal const int BaselineAttemptTimeoutSeconds = 120;
    // Threshold above which the per-attempt timeout grows with the requested max output tokens.
    internal const int LargeOutputThresholdTokens = 8000;
    // Per output-token allowance in milliseconds (15 ms/token → a 10k-token call earns 270 s).
    internal const int MillisPerOutputToken = 15;
    // Hard cap on the per-attempt timeout in seconds — the absolute per-attempt ceiling.
    internal const int MaxAttemptTimeoutSeconds = 600;
    // Absolute total-call deadline (attempt + every retry + backoff) in seconds.
    internal const int AbsoluteCallBudgetSeconds = 900;

    /// <summary>
    /// Computes the per-attempt HTTP timeout for a generate call given the requested max
    /// output tokens. Floors at <see cref="BaselineAttemptTimeoutSeconds"/>; above
    /// <see cref="LargeOutputThresholdTokens"/> grows by
    /// <c>MillisPerOutputToken × tokens</c>; caps at <see cref="MaxAttemptTimeoutSeconds"/>.
    /// </summary>
    internal static TimeSpan ComputeAttemptTimeout(int maxTokens)
    {
        // Zero, negative and threshold values all take the baseline, so 8000 tokens gets 120 s. At
        // 8001 the timeout jumps to 240.015 s, because the growth covers all tokens, not just
        // those above the threshold.
        if (maxTokens <= LargeOutputThresholdTokens)
        {
            return TimeSpan.FromSeconds(BaselineAttemptTimeoutSeconds);
        }

        // The long arithmetic keeps a large maxTokens from overflowing int. Example: 10000 tokens
        // gives 120000 + 150000 = 270000 ms.
        var milliseconds = BaselineAttemptTimeoutSeconds * 1000L + (long)maxTokens * MillisPerOutputToken;
        // The cap is reached at 32000 tokens (120000 + 480000 = 600000 ms). Any larger request
        // gets 600 s.
        var cappedMilliseconds = Math.Min(milliseconds, MaxAttemptTimeoutSeconds * 1000L);

        return TimeSpan.FromMilliseconds(cappedMilliseconds);
    }

    /// <summary>
    /// Invariant culture keeps the seconds value free of locale-specific digit formatting.
    /// </summary>
    internal static string TimeoutMessage(string providerName, int seconds)
        => string.Create(CultureInfo.InvariantCulture, $"{providerName} request timed out after {seconds}s — the model did not respond within the deadline.");
}
