using System.Text.RegularExpressions;

namespace Garneno.App.ViewModels;

/// <summary>How a line of the summary narrative reads: a top-level line, or an indented runnable
/// step / sub-bullet under the line before it.</summary>
internal enum FindingsSummaryNarrativeDisplayLineKind
{
    TopLevel,
    Runnable,
}

internal sealed record FindingsSummaryNarrativeDisplayLine(FindingsSummaryNarrativeDisplayLineKind Kind, string Text);

/// <summary>
/// Turns the summary's narrative paragraphs into display lines: blank lines go, top-level lines
/// stay as written, and indented bullets or numbered steps become runnable lines without their
/// marker (the reader adds its own).
/// </summary>
internal static partial class FindingsSummaryReadingProjection
{
    public static IReadOnlyList<FindingsSummaryNarrativeDisplayLine> BuildCleanNarrativeLines(IReadOnlyList<string> paragraphs)
    {
        ArgumentNullException.ThrowIfNull(paragraphs);
        var lines = new List<FindingsSummaryNarrativeDisplayLine>();
        foreach (var line in paragraphs.SelectMany(p => p.Split('\n')))
        {
            var text = line.TrimEnd('\r', ' ', '\t');
            if (text.Trim().Length == 0) continue;
            var step = IndentedStep().Match(text);
            lines.Add(step.Success
                ? new FindingsSummaryNarrativeDisplayLine(FindingsSummaryNarrativeDisplayLineKind.Runnable, step.Groups["text"].Value)
                : new FindingsSummaryNarrativeDisplayLine(FindingsSummaryNarrativeDisplayLineKind.TopLevel, text.Trim()));
        }

        return lines;
    }

    [GeneratedRegex(@"^[ \t]+(?:[-*•]|\d+[.)])\s+(?<text>.+)$")]
    private static partial Regex IndentedStep();
}
