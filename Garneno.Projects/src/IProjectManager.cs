namespace Garneno.Projects;

/// <summary>Creates, saves and opens <c>.lila</c> project files (a whole investigation in one ZIP).</summary>
public interface IProjectManager
{
    /// <summary>A new, unsaved, empty project.</summary>
    Task<ProjectDocument> NewAsync(CancellationToken ct = default);

    /// <summary>
    /// Writes <paramref name="document"/> to <paramref name="path"/>, copying each source's log
    /// into the file when <paramref name="embedLogs"/> is set. Returns the document as written.
    /// </summary>
    Task<ProjectDocument> SaveAsAsync(ProjectDocument document, string path, bool embedLogs, CancellationToken ct = default);

    /// <summary>
    /// Reads a project; embedded logs are extracted to a temporary folder and the sources point
    /// there. A file that is not a project throws <see cref="InvalidDataException"/>.
    /// </summary>
    Task<ProjectDocument> OpenAsync(string path, CancellationToken ct = default);

    /// <summary>Deletes the logs extracted for opened projects, except those of <paramref name="keep"/>.</summary>
    void ReclaimExtractedMaterial(ProjectDocument? keep = null);
}
