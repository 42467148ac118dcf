using Garneno.Agent.Analysis;
using Garneno.Core.Analysis;
using Garneno.Core.Models;
using Garneno.Llm;
using Xunit;

namespace Garneno.Tests.Agent;

public class FirstPassAnalyzerTests
{
    /// <summary>
    /// One id is shared by the session's source, the template's line reference and the reply's
    /// citation, so the citation resolves to LineRef(Source, 42).
    /// </summary>
    private static readonly Guid Source = Guid.NewGuid();

    private static SessionContext Session() => new(
        Guid.NewGuid(),
        [new LogSource(Source, "/logs/fw.log", "fw.log", "syslog", 100, 10, null!, null, null)],
        [new Template(1, "link <*> down", 7, [new LineRef(Source, 42)], Severity.Error, new HashSet<Guid> { Source })],
        [], [], [], null, null, null, null, "VPN drops at noon");

    [Fact]
    public async Task CardsAreParsedWithTheirCitationsFromTheDigestPrompt()
    {
        // The citation writes the id in D format, the same form the digest prompt uses for a line
        // reference ("id#42").
        var model = new ScriptedLlm(() => new LlmResponse(
            $$"""[{"id":"c1","title":"Link flaps","severity":"error","markdown":"Link went down 7 times.","citations":[{"sourceId":"{{Source:D}}","line":42}],"scope":"File"}]""",
            "end_turn", new TokenUsage(100, 20)));

        var result = await new FirstPassAnalyzer(model, null, 4096, null).AnalyzeAsync(Session());

        var card = Assert.Single(result.Cards);
        Assert.Equal("Link flaps", card.Title);
        Assert.Equal(new LineRef(Source, 42), Assert.Single(card.Citations));
        Assert.Empty(result.Warnings);
        Assert.Contains("findings cards", model.SystemPrompt);
        Assert.Contains($"{Source:D}#42", model.LastTurn);
        Assert.Contains("VPN drops at noon", model.LastTurn);
    }

    [Fact]
    public async Task TruncatedOrProseReplyWarnsAndFailedCallSkips()
    {
        // The reply ends mid-object with stop reason "max_tokens". The complete first card is
        // kept, the partial second is dropped, and a truncation warning is added.
        var truncated = new ScriptedLlm(() => new LlmResponse(
            """[{"id":"c1","title":"One","markdown":"done"},{"id":"c2","title":"Tw""", "max_tokens", new TokenUsage(100, 4096)));
        var cut = await new FirstPassAnalyzer(truncated, null, 4096, null).AnalyzeAsync(Session());
        Assert.Equal("One", Assert.Single(cut.Cards).Title);
        Assert.Contains("truncated", cut.Warnings[0]);

        // A reply without a JSON array gives no cards and exactly one warning, not an exception.
        var prose = new ScriptedLlm(() => new LlmResponse("I could not find anything.", "end_turn", new TokenUsage(100, 9)));
        var none = await new FirstPassAnalyzer(prose, null, 4096, null).AnalyzeAsync(Session());
        Assert.Empty(none.Cards);
        Assert.Equal("LLM reply did not contain a JSON array.", Assert.Single(none.Warnings));

        // A thrown LlmException is not rethrown. Its message becomes SkipReason, and a single
        // warning is added.
        var failing = new ScriptedLlm(() => throw new LlmException("rate limited", 429));
        var skipped = await new FirstPassAnalyzer(failing, null, 4096, null).AnalyzeAsync(Session());
        Assert.Empty(skipped.Cards);
        Assert.Equal("rate limited", skipped.SkipReason);
        Assert.StartsWith("LLM request failed", Assert.Single(skipped.Warnings));
    }
}
