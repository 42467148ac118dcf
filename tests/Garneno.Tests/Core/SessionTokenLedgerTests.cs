using Garneno.Core.Diagnostics;
using Xunit;

namespace Garneno.Tests.Core;

public class SessionTokenLedgerTests
{
    [Fact]
    public void AddsCallsPerPurposeAndModelAndResets()
    {
        var ledger = new SessionTokenLedger(TimeProvider.System);
        var changes = 0;
        ledger.Changed += (_, _) => changes++;
        LlmCallRecord Call(string purpose, long input, bool error = false) =>
            new(DateTimeOffset.UtcNow, purpose, "claude-x", input, 10, 5, 1, error);

        ledger.Record(Call("ChatAgent", 100));
        ledger.Record(Call("ChatAgent", 50, error: true));
        ledger.Record(Call("FirstPass", 7));

        Assert.Equal((3L, 1L, 157L, 30L, 15L, 3L), (ledger.Totals.Calls, ledger.Totals.Errors, ledger.Totals.InputTokens,
            ledger.Totals.OutputTokens, ledger.Totals.CachedInputTokens, ledger.Totals.WebSearchRequests));
        var chat = Assert.Single(ledger.SnapshotBuckets(), b => b.Purpose == "ChatAgent");
        Assert.Equal((2L, 150L, "claude-x"), (chat.Calls, chat.InputTokens, chat.ResolvedModel));
        Assert.Equal(["ChatAgent", "ChatAgent", "FirstPass"], ledger.SnapshotRecentCalls().Select(c => c.Purpose));

        for (int i = 0; i < SessionTokenLedger.RecentCallCapacity; i++)
            ledger.Record(Call("Bulk", 1));
        Assert.Equal(SessionTokenLedger.RecentCallCapacity, ledger.SnapshotRecentCalls().Count);

        ledger.Reset();
        Assert.Equal(0, ledger.Totals.Calls);
        Assert.Empty(ledger.SnapshotBuckets());
        Assert.Equal(3 + SessionTokenLedger.RecentCallCapacity + 1, changes);
    }
}
