namespace Garneno.Core.Models;

/// <summary>What a chat tool asked the app to build as a downloadable artifact.</summary>
public enum ArtifactKind
{
    Report,
    Chart,
    Csv,
}

/// <summary>
/// A queued artifact: the app builds the file after the agent turn, from the findings (report,
/// CSV) or from the chart whose title is named (chart PNG).
/// </summary>
public sealed record ArtifactSpec(ArtifactKind Kind, string Title, string Format, string? ChartTitle = null);
