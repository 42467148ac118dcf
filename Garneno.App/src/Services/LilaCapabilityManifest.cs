using Garneno.Agent;
using Garneno.Agent.Tools;
using Garneno.Core.Parsing;
using Garneno.Correlation;

namespace Garneno.App.Services;

/// <summary>
/// Process-wide surface for the assembled Lila manifest.
/// </summary>
internal static class LilaCapabilityManifest
{
    /// <summary>Opening delimiter of the capabilities block.</summary>
    public const string SectionOpenMarker = "--- CAPABILITIES";
    /// <summary>
    /// Paired with SectionOpenMarker; the open marker has no closing dashes, so searches for either
    /// should match the exact text.
    /// </summary>
    public const string SectionCloseMarker = "--- END CAPABILITIES ---";

    /// <summary>
    /// Shared with the tool catalog built below, so the tools and the manifest read the same
    /// source.
    /// </summary>
    internal static readonly LilaCapabilityManifestSource SharedSource = new();

    /// <summary>
    /// Built once on first use; the catalog and parser registry created here exist only to derive
    /// the sections.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<CapabilityManifestSection>> GeneratedSections =
        new(() => LilaCapabilityManifestBuilder.BuildSections(
            AgentToolCatalog.CreateAll(SharedSource, new CorrelationService()),
            new ParserRegistry()));

    // The composed prompt block for the web-search-off state.
    private static readonly Lazy<string> GeneratedOffText =
        new(() => LilaCapabilityManifestBuilder.ComposePrompt(SectionsFor(WebSearchStatus.TurnedOff)));

    /// <summary>The generated capability sections.</summary>
    public static IReadOnlyList<CapabilityManifestSection> Sections => GeneratedSections.Value;

    /// <summary>
    /// Always the web-search-off text, cached; use ComposeSection for any other status.
    /// </summary>
    public static string Section => GeneratedOffText.Value;

    /// <summary>The generated sections with the web-search section for the given status
    /// inserted before the limits section.</summary>
    public static IReadOnlyList<CapabilityManifestSection> SectionsFor(WebSearchStatus status)
    {
        // Throws on null, so callers needing a default must supply one, as ComposeSection does.
        ArgumentNullException.ThrowIfNull(status);
        var baseSections = Sections;
        var sections = new List<CapabilityManifestSection>(baseSections.Count + 1);
        foreach (var section in baseSections)
        {
            // The web-search section goes in just before each "limits" section; with no such topic
            // it is never added.
            if (string.Equals(section.Topic, "limits", StringComparison.Ordinal))
            {
                sections.Add(LilaCapabilityManifestBuilder.BuildWebSearchSection(status));
            }
            sections.Add(section);
        }
        // A new list each call, so callers may change it without touching the cached sections.
        return sections;
    }

    /// <summary>
    /// The manifest section for a composer request: the composed block when tools are
    /// available this turn, otherwise nothing.
    /// </summary>
    public static string ComposeSection(bool toolsAvailable, WebSearchStatus? webSearch = null)
    {
        // Empty string, not null, so callers can append the result unconditionally.
        if (!toolsAvailable) return string.Empty;
        return LilaCapabilityManifestBuilder.ComposePrompt(SectionsFor(webSearch ?? WebSearchStatus.TurnedOff));
    }
}
