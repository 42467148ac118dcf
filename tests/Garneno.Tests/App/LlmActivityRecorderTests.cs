/*
 * Sends one chat completion through the activity recorder and checks where it ends up. The
 * recorder wraps a fallback-chain executor over a scripted model that replies "ok". The call must
 * leave exactly one "llm" audit entry and one ledger call with the token counts asserted below.
 * The audit log is then rendered in the Activity panel on the shared headless Avalonia session,
 * and the model name, the status text and the input-token text must all appear among the panel's
 * text blocks.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.VisualTree;
using Garneno.App.Services;
using Garneno.App.ViewModels;
using Garneno.App.Views;
using Garneno.Core.Audit;
using Garneno.Core.Diagnostics;
using Garneno.Llm;
using Garneno.Tests.Agent;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Garneno.Tests.App;

[Collection(nameof(MainWindowStartTests))]
public class LlmActivityRecorderTests
{
    [Fact]
    public async Task EachCallReachesTheActivityPanelAndTheTokenLedger()
    {
        var dir = Directory.CreateTempSubdirectory("garneno-activity-");
        using var audit = new AuditLog(null, dir.FullName, null, null, null, null, null);
        var ledger = new SessionTokenLedger(TimeProvider.System);
        var executor = new FallbackChainExecutor(ScriptedLlm.Replying("ok"),
            new Dictionary<string, IReadOnlyList<string>>(), NullLogger<FallbackChainExecutor>.Instance);
        // The same executor instance fills two of the recorder's constructor parameters.
        var recorder = new LlmActivityRecorder(executor, audit, NullLogger<LlmActivityRecorder>.Instance, executor, ledger);

        var reply = await recorder.CompleteAsync(LlmPurpose.ChatAgent, "system", [ChatMessage.User("hi")]);

        Assert.Equal("ok", reply.Content);
        // Exactly one audit entry in the "llm" category may exist; the row view model turns it
        // into the fields compared next.
        var row = new ActivityRowViewModel(Assert.Single(audit.Entries, e => e.Category == "llm"));
        Assert.Equal(("call", "scripted", "ChatAgent", "scripted-1", 40L, 20L), (row.Action, row.Provider, row.Purpose, row.Model, row.InputTokens, row.OutputTokens));
        // The ledger must agree with the audit row: one call with 40 input and 20 output tokens.
        Assert.Equal((1L, 40L, 20L), (ledger.Totals.Calls, ledger.Totals.InputTokens, ledger.Totals.OutputTokens));

        // The Activity tab shows the call's model, tokens and status in its row and footer.
        var session = HeadlessUnitTestSession.GetOrStartForAssembly(typeof(MainWindowStartTests).Assembly);
        // Dispatch runs the window work on the headless session's UI thread and hands the
        // collected texts back, so the assertions run after the window has closed.
        var shown = await session.Dispatch(() =>
        {
            var window = new Window { Width = 1400, Height = 600 };
            window.Content = new ActivityPanel
            {
                DataContext = new ActivityPanelViewModel(audit,
                    new AvaloniaClipboardService(() => window, NullLogger<AvaloniaClipboardService>.Instance)),
            };
            window.Show();
            window.UpdateLayout();
            // UpdateLayout first builds the templated rows, so their TextBlocks appear in the
            // visual tree before the texts are read.
            var texts = window.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
            window.Close();
            return texts;
        }, CancellationToken.None);
        Assert.Contains("scripted-1", shown);
        Assert.Contains(row.StatusDisplay, shown);
        // The input-token count of 40 appears in the panel as "↑ 40".
        Assert.Contains("↑ 40", shown);
    }
}
