using System.Text.Json.Serialization;

namespace Garneno.Projects;

/// <summary>A saved investigation: its sources and the session state captured with them.</summary>
public sealed record ProjectDocument(
    string Name,
    string? FilePath,
    IReadOnlyList<ProjectSource> Sources,
    ProjectSessionState Session)
{
    /// <summary>Version written by this build; a file with a higher one is refused.</summary>
    public const int CurrentVersion = 2;

    /// <summary>UTC time of the last save; null until saved.</summary>
    public DateTimeOffset? SavedUtc { get; init; }

    /// <summary>What opening the file could not bring back, for the caller to show.</summary>
    [JsonIgnore]
    public ProjectSessionRestore SessionRestore { get; init; } = ProjectSessionRestore.None;

    /// <summary>Folder the embedded logs were extracted to when the project was opened.</summary>
    [JsonIgnore]
    internal string? ExtractionDirectory { get; init; }

    public static ProjectDocument CreateNew() =>
        new("Untitled Project", null, Array.Empty<ProjectSource>(), ProjectSessionState.Empty);
}

/// <summary>
/// One log of a project. <see cref="EmbeddedPath"/> is its entry in the project file when the log
/// was embedded; <see cref="CitableSourceIds"/> are other sources its findings may cite.
/// </summary>
public sealed record ProjectSource(
    string DisplayName,
    string OriginalPath,
    string? EmbeddedPath,
    string Format,
    Guid? SourceId,
    IReadOnlyList<Guid>? CitableSourceIds)
{
    public IReadOnlyList<Guid> CitableSourceIds { get; init; } = CitableSourceIds ?? [];
}
