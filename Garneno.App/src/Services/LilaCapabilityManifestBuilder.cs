/*
 * Builds the capabilities block of LILA's system prompt from live program state. BuildSections
 * turns the tool catalog and the registered parser formats into fixed "tools", "formats" and
 * "limits" sections, BuildWebSearchSection adds one section worded for the given search status,
 * and ComposePrompt renders whatever section list it is handed between the manifest's open and
 * close markers.
 */
using System.Text;
using Garneno.Agent;
using Garneno.Agent.Tools;
using Garneno.Core.Parsing;

namespace Garneno.App.Services;

/// <summary>
/// Derives LILA's capability manifest from what the program really holds: the agent's tool
/// catalog, the registered log formats, and the standing limits. The web-search section is built
/// per status, and <see cref="ComposePrompt"/> renders the sections as the system prompt's
/// capabilities block.
/// </summary>
internal static class LilaCapabilityManifestBuilder
{
    public static IReadOnlyList<CapabilityManifestSection> BuildSections(
        IReadOnlyList<IAgentTool> tools,
        IParserRegistry parsers)
    {
        ArgumentNullException.ThrowIfNull(tools);
        ArgumentNullException.ThrowIfNull(parsers);
        // One line per tool, in catalog order, each trimmed to the first sentence of its
        // description.
        var toolLines = string.Join("\n", tools.Select(t => $"- {t.Name}: {FirstSentence(t.Description)}"));
        // An ordinal sort makes the format list independent of registration order.
        var formats = string.Join(", ", parsers.RegisteredFormats.Order(StringComparer.Ordinal));
        return
        [
            new("tools", "Tools you can call on the loaded session:\n" + toolLines),
            new("formats", "Log formats Garneno loads and parses: " + formats +
                ". Other text files load as plain lines."),
            new("limits",
                "You see only the sessions the user has loaded and the files attached to a message; you cannot open " +
                "files, run commands or change settings yourself. Tool results are trimmed past a fixed size, so ask " +
                "for narrower ranges when a result says it was clipped. Identity values (addresses, user names, keys) " +
                "reach you tokenized."),
        ];
    }

    /// <summary>
    /// Any status other than Ready or Unavailable gets the "turned off" wording.
    /// </summary>
    public static CapabilityManifestSection BuildWebSearchSection(WebSearchStatus status) => new(
        "web-search",
        status switch
        {
            WebSearchStatus.Ready =>
                "Web search is on: you may search the public web for vendor documentation and known issues. " +
                "Queries are scrubbed of identity values before they leave; cite the pages you use.",
            WebSearchStatus.Unavailable =>
                "Web search is turned on in settings, but the current provider cannot run it; answer from the " +
                "session and general knowledge.",
            _ => "Web search is turned off; answer from the session and general knowledge.",
        });

    public static string ComposePrompt(IReadOnlyList<CapabilityManifestSection> sections)
    {
        ArgumentNullException.ThrowIfNull(sections);
        // The output is the open marker plus " ---\n", then "[topic]\ncontent\n\n" for each
        // section, then the close marker with no newline after it.
        var text = new StringBuilder(LilaCapabilityManifest.SectionOpenMarker).Append(" ---\n");
        foreach (var section in sections)
        {
            text.Append('[').Append(section.Topic).Append("]\n").Append(section.Content).Append("\n\n");
        }

        return text.Append(LilaCapabilityManifest.SectionCloseMarker).ToString();
    }

    private static string FirstSentence(string description)
    {
        // "Counts lines. Returns totals." becomes "Counts lines."; a description with no ". "
        // inside it, including one that ends in a bare period, is kept whole.
        var end = description.IndexOf(". ", StringComparison.Ordinal);
        return end < 0 ? description : description[..(end + 1)];
    }
}
