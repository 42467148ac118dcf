namespace Garneno.Core.Diagnostics;

/// <summary>One finished LLM call: its purpose, the model that answered, its token counts and whether it failed.</summary>
public sealed record LlmCallRecord(
    DateTimeOffset AtUtc,
    string Purpose,
    string ResolvedModel,
    long InputTokens,
    long OutputTokens,
    long CachedInputTokens,
    int WebSearchRequests,
    bool IsError);

/// <summary>Accumulated calls and tokens, for one purpose and model or (as the totals) for the whole session.</summary>
public sealed record TokenLedgerBucket(
    string Purpose,
    string ResolvedModel,
    long Calls,
    long Errors,
    long InputTokens,
    long OutputTokens,
    long CachedInputTokens,
    long WebSearchRequests)
{
    internal TokenLedgerBucket Add(LlmCallRecord call) => this with
    {
        Calls = Calls + 1,
        Errors = Errors + (call.IsError ? 1 : 0),
        InputTokens = InputTokens + call.InputTokens,
        OutputTokens = OutputTokens + call.OutputTokens,
        CachedInputTokens = CachedInputTokens + call.CachedInputTokens,
        WebSearchRequests = WebSearchRequests + call.WebSearchRequests,
    };
}

/// <summary>Where the LLM activity recorder reports each finished call.</summary>
public interface ILlmCallSink
{
    void Record(LlmCallRecord call);
}

/// <summary>The session's LLM usage: totals, per purpose and model, and the most recent calls.</summary>
public interface ITokenLedger
{
    /// <summary>Raised after each recorded call and after a reset, on the recording thread.</summary>
    event EventHandler? Changed;

    TokenLedgerBucket Totals { get; }

    IReadOnlyList<TokenLedgerBucket> SnapshotBuckets();

    /// <summary>The most recent calls, oldest first.</summary>
    IReadOnlyList<LlmCallRecord> SnapshotRecentCalls();

    void Reset();
}

/// <summary>The in-memory token ledger of the running session. Thread-safe.</summary>
public sealed class SessionTokenLedger(TimeProvider timeProvider) : ITokenLedger, ILlmCallSink
{
    /// <summary>How many recent calls are kept.</summary>
    public const int RecentCallCapacity = 200;

    private static readonly TokenLedgerBucket Empty = new(string.Empty, string.Empty, 0, 0, 0, 0, 0, 0);

    private readonly Lock _gate = new();
    private readonly Dictionary<(string Purpose, string Model), TokenLedgerBucket> _buckets = new();
    private readonly Queue<LlmCallRecord> _recent = new();
    private TokenLedgerBucket _totals = Empty;

    public event EventHandler? Changed;

    /// <summary>When the ledger was created or last reset.</summary>
    public DateTimeOffset SinceUtc { get; private set; } = timeProvider.GetUtcNow();

    public TokenLedgerBucket Totals
    {
        get { lock (_gate) return _totals; }
    }

    public void Record(LlmCallRecord call)
    {
        ArgumentNullException.ThrowIfNull(call);
        lock (_gate)
        {
            var key = (call.Purpose, call.ResolvedModel);
            _buckets[key] = (_buckets.TryGetValue(key, out var bucket) ? bucket : Empty with { Purpose = call.Purpose, ResolvedModel = call.ResolvedModel }).Add(call);
            _totals = _totals.Add(call);
            _recent.Enqueue(call);
            if (_recent.Count > RecentCallCapacity)
                _recent.Dequeue();
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    public IReadOnlyList<TokenLedgerBucket> SnapshotBuckets()
    {
        lock (_gate)
            return [.. _buckets.Values];
    }

    public IReadOnlyList<LlmCallRecord> SnapshotRecentCalls()
    {
        lock (_gate)
            return [.. _recent];
    }

    public void Reset()
    {
        lock (_gate)
        {
            _buckets.Clear();
            _recent.Clear();
            _totals = Empty;
            SinceUtc = timeProvider.GetUtcNow();
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }
}
