/*
 * Sends one clicked log line, with neighbouring lines from the same source, to the LLM provider as
 * a single interactive completion and returns the model's Markdown explanation. ExplainAsync turns
 * the context into one user message through BuildPrompt, which writes a header, the preceding
 * lines, the marked target line and the following lines in that order. It sends that message with
 * a fixed system prompt and an output-token cap. A blank reply is replaced with a fixed fallback
 * note.
 */
using System.Globalization;
using System.Text;
using Garneno.Llm;

namespace Garneno.App.Services;

/// <summary>
/// Default <see cref="ILogLineExplainer"/> — a single <see cref="LlmPurpose.Interactive"/>
/// LLM call framing the clicked line plus its source neighbours and asking for
/// a plain-English impact explanation.
/// </summary>
public sealed class LogLineExplainer : ILogLineExplainer
{
    /// <summary>
    /// Sent unchanged as the system prompt on every call, while the user message carries only the
    /// line and its context.
    /// </summary>
    private const string SystemPrompt =
        "You are LILA, an expert log analyst built into Garneno. The user right-clicked a " +
        "single log line and asked you to explain it. Be sharp, direct, and specific — no " +
        "hedging, no filler. Use the surrounding lines for context. Answer in concise " +
        "Markdown using these sections:\n\n" +
        "**What it means** — a plain-English reading of the message.\n" +
        "**Why it's here** — the most likely cause or what produced it.\n" +
        "**Impact** — benign noise, noteworthy, or a real problem — and why.\n" +
        "**What to check next** — 1–3 concrete follow-ups, only if warranted.\n\n" +
        "If the line is routine noise, say so plainly and keep it to a sentence or two.";

    /// <summary>
    /// Passed to the provider as maxTokens, bounding the length of each explanation.
    /// </summary>
    private const int MaxOutputTokens = 1400;

    private readonly ILLMProvider _provider;

    public LogLineExplainer(ILLMProvider provider)
    {
        _provider = provider ?? throw new ArgumentNullException(nameof(provider));
    }

    /// <inheritdoc />
    public async Task<string> ExplainAsync(EventExplainContext context, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);

        // The conversation is a single user turn with no earlier exchange, so each explanation
        // stands on its own.
        IReadOnlyList<ChatMessage> messages = [new("user", BuildPrompt(context))];

        LlmResponse response = await _provider.CompleteAsync(
            LlmPurpose.Interactive,
            SystemPrompt,
            messages,
            maxTokens: MaxOutputTokens,
            options: null,
            cancellationToken).ConfigureAwait(false);

        // A null, empty or whitespace-only reply is swapped for the italic fallback text, so a
        // completed call returns a non-blank string; exceptions from CompleteAsync still propagate
        // to the caller.
        return string.IsNullOrWhiteSpace(response.Content)
            ? "_LILA couldn't produce an explanation for this line._"
            : response.Content;
    }

    /// <summary>
    /// Frame the clicked line against its source neighbours. The target line
    /// is fenced with <c>▶</c> markers and an explicit "explain this one"
    /// instruction so the model can't conflate it with the surrounding
    /// context lines.
    /// </summary>
    private static string BuildPrompt(EventExplainContext context)
    {
        var target = context.Target;
        var sb = new StringBuilder();

        sb.Append(CultureInfo.InvariantCulture, $"Source: {target.SourceName}").AppendLine();
        sb.Append(CultureInfo.InvariantCulture, $"Target line {target.LineNumber} · level {target.LevelDisplay} · {target.TimestampDisplay} UTC").AppendLine();
        sb.AppendLine();

        // A context section is left out entirely when its list has zero rows, so no empty heading
        // reaches the model.
        if (context.Preceding.Count > 0)
        {
            sb.AppendLine("Preceding lines (same source):");
            AppendLines(sb, context.Preceding);
            sb.AppendLine();
        }

        sb.AppendLine("▶ THE LINE TO EXPLAIN:");
        // The target uses the same two-space, number-colon form as the context rows, so the line
        // numbers read as one continuous sequence.
        sb.Append(CultureInfo.InvariantCulture, $"  {target.LineNumber}: {target.Text}").AppendLine();
        sb.AppendLine();

        if (context.Following.Count > 0)
        {
            sb.AppendLine("Following lines (same source):");
            AppendLines(sb, context.Following);
            sb.AppendLine();
        }

        sb.Append("Explain the marked line.");
        return sb.ToString();
    }

    private static void AppendLines(StringBuilder sb, IReadOnlyList<Garneno.App.ViewModels.LogLineRow> rows)
    {
        foreach (var row in rows)
        {
            // Each row becomes an indented, numbered line; for example, row 41 with text "x" is
            // written as "  41: x".
            sb.Append(CultureInfo.InvariantCulture, $"  {row.LineNumber}: {row.Text}").AppendLine();
        }
    }
}
