using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using Garneno.Core.Audit;
using Garneno.Core.Diagnostics;

namespace Garneno.Projects;

/// <summary>
/// The <c>.lila</c> file: a ZIP holding <c>project.json</c> (name, version, sources), the session
/// parts under <c>session/</c> (findings, chat, audit, manifest) and, when embedded, each source's
/// log under <c>logs/&lt;n&gt;/</c>. Embedded logs are extracted on open into a folder of this
/// program instance, which <see cref="ReclaimExtractedMaterial"/> deletes.
/// </summary>
public sealed class ProjectManager : IProjectManager
{
    private const string ProjectEntry = "project.json";
    private const string FindingsPart = "session/findings.json";
    private const string ChatPart = "session/chat.json";
    private const string AuditPart = "session/audit.json";
    private const string ManifestPart = "session/manifest.json";
    private const string LogsFolder = "logs/";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly TimeProvider _timeProvider;
    private readonly string _extractionRoot;
    private readonly HashSet<string> _extracted = new(StringComparer.Ordinal);
    private readonly Lock _gate = new();

    public ProjectManager(TimeProvider timeProvider, IInstanceIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(identity);
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        _extractionRoot = Path.Combine(Path.GetTempPath(), "garneno-projects", identity.Stamp);
    }

    /// <summary>What <c>project.json</c> holds.</summary>
    private sealed record ProjectHeader(int Version, string Name, DateTimeOffset? SavedUtc, IReadOnlyList<ProjectSource> Sources);

    public Task<ProjectDocument> NewAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(ProjectDocument.CreateNew());
    }

    public async Task<ProjectDocument> SaveAsAsync(ProjectDocument document, string path, bool embedLogs, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        var fullPath = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        var now = _timeProvider.GetUtcNow();
        // Written beside the target and moved over it, so a failed save leaves the old file whole.
        var temporary = fullPath + ".saving";
        ProjectDocument saved;
        try
        {
            await using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                var sources = new List<ProjectSource>(document.Sources.Count);
                foreach (var source in document.Sources)
                {
                    if (!embedLogs || !File.Exists(source.OriginalPath))
                    {
                        sources.Add(source with { EmbeddedPath = null });
                        continue;
                    }

                    var entryName = string.Create(CultureInfo.InvariantCulture,
                        $"{LogsFolder}{sources.Count}/{Path.GetFileName(source.OriginalPath)}");
                    var entry = zip.CreateEntry(entryName, CompressionLevel.Optimal);
                    entry.LastWriteTime = now;
                    await using (var input = new FileStream(source.OriginalPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 81920, useAsync: true))
                    await using (var output = entry.Open())
                    {
                        await input.CopyToAsync(output, ct).ConfigureAwait(false);
                    }

                    sources.Add(source with { EmbeddedPath = entryName });
                }

                saved = document with
                {
                    Name = Path.GetFileNameWithoutExtension(fullPath),
                    FilePath = fullPath,
                    Sources = sources,
                    SavedUtc = now,
                };
                await WriteAsync(zip, ProjectEntry, new ProjectHeader(ProjectDocument.CurrentVersion, saved.Name, now, sources), now, ct).ConfigureAwait(false);

                var session = document.Session;
                if (!session.IsEmpty)
                {
                    await WriteAsync(zip, FindingsPart, new ProjectFindingsPart(session.Objective, session.Findings, session.Provenance, session.Summary), now, ct).ConfigureAwait(false);
                    await WriteAsync(zip, ChatPart, session.ChatTurns, now, ct).ConfigureAwait(false);
                    await WriteAsync(zip, AuditPart, session.AuditEntries, now, ct).ConfigureAwait(false);
                    await WriteAsync(zip, ManifestPart, session.ToManifest(), now, ct).ConfigureAwait(false);
                }
            }

            File.Move(temporary, fullPath, overwrite: true);
        }
        finally
        {
            File.Delete(temporary);
        }

        return saved;
    }

    public async Task<ProjectDocument> OpenAsync(string path, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var fullPath = Path.GetFullPath(path);

        ZipArchive zip;
        try
        {
            zip = ZipFile.OpenRead(fullPath);
        }
        catch (InvalidDataException ex)
        {
            throw NotAProject(fullPath, ex);
        }

        using (zip)
        {
            ProjectHeader? header;
            try
            {
                header = zip.GetEntry(ProjectEntry) is { } entry ? await ReadAsync<ProjectHeader>(entry, ct).ConfigureAwait(false) : null;
            }
            catch (JsonException ex)
            {
                throw NotAProject(fullPath, ex);
            }

            if (header?.Sources is null || header.Name is null)
            {
                throw NotAProject(fullPath, null);
            }

            if (header.Version > ProjectDocument.CurrentVersion)
            {
                throw new InvalidDataException(string.Create(CultureInfo.InvariantCulture,
                    $"'{Path.GetFileName(fullPath)}' was saved by a newer Garneno (project version {header.Version}); update Garneno to open it."));
            }

            var notes = new List<string>();
            string? extraction = null;
            var sources = new List<ProjectSource>(header.Sources.Count);
            foreach (var source in header.Sources)
            {
                if (source.EmbeddedPath is null)
                {
                    if (!File.Exists(source.OriginalPath))
                    {
                        notes.Add($"The log '{source.DisplayName}' is no longer at '{source.OriginalPath}'.");
                    }

                    sources.Add(source);
                    continue;
                }

                if (zip.GetEntry(source.EmbeddedPath) is not { } logEntry)
                {
                    notes.Add($"The embedded log '{source.DisplayName}' is missing from the project file.");
                    sources.Add(source);
                    continue;
                }

                extraction ??= CreateExtractionDirectory();
                // Only the entry's file name is used, so no entry name can place a file outside the folder.
                var target = Path.Combine(extraction, sources.Count.ToString(CultureInfo.InvariantCulture), Path.GetFileName(logEntry.FullName));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                await using (var input = logEntry.Open())
                await using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                {
                    await input.CopyToAsync(output, ct).ConfigureAwait(false);
                }

                sources.Add(source with { OriginalPath = target });
            }

            var findings = await ReadPartAsync<ProjectFindingsPart>(zip, FindingsPart, notes, ct).ConfigureAwait(false);
            var chat = await ReadPartAsync<List<ProjectChatTurn>>(zip, ChatPart, notes, ct).ConfigureAwait(false) ?? [];
            var audit = await ReadPartAsync<List<AuditEntry>>(zip, AuditPart, notes, ct).ConfigureAwait(false) ?? [];
            var manifest = await ReadPartAsync<ProjectSessionManifest>(zip, ManifestPart, notes, ct).ConfigureAwait(false);

            var session = findings is null && chat.Count == 0 && audit.Count == 0
                ? ProjectSessionState.Empty
                : new ProjectSessionState(findings?.Objective, findings?.Findings ?? [], findings?.Provenance, findings?.Summary, chat, audit);
            if (manifest is not null && manifest != session.ToManifest())
            {
                notes.Add(string.Create(CultureInfo.InvariantCulture,
                    $"The project's saved session is incomplete: {session.Findings.Count} of {manifest.Findings} finding(s), {session.ChatTurns.Count} of {manifest.ChatTurns} chat turn(s) and {session.AuditEntries.Count} of {manifest.AuditEntries} audit entries came back."));
            }

            return new ProjectDocument(header.Name, fullPath, sources, session)
            {
                SavedUtc = header.SavedUtc,
                SessionRestore = new ProjectSessionRestore(header.Version, notes),
                ExtractionDirectory = extraction,
            };
        }
    }

    public void ReclaimExtractedMaterial(ProjectDocument? keep = null)
    {
        lock (_gate)
        {
            foreach (var directory in _extracted.Where(d => d != keep?.ExtractionDirectory).ToList())
            {
                try
                {
                    if (Directory.Exists(directory))
                    {
                        Directory.Delete(directory, recursive: true);
                    }

                    _extracted.Remove(directory);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // A log still open elsewhere keeps its folder until the next reclaim.
                }
            }
        }
    }

    private string CreateExtractionDirectory()
    {
        var directory = Path.Combine(_extractionRoot, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        lock (_gate)
        {
            _extracted.Add(directory);
        }

        return directory;
    }

    private static InvalidDataException NotAProject(string path, Exception? inner) =>
        new($"'{Path.GetFileName(path)}' is not a Garneno project (.lila) file.", inner);

    private static async Task WriteAsync<T>(ZipArchive zip, string name, T value, DateTimeOffset now, CancellationToken ct)
    {
        var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
        entry.LastWriteTime = now;
        await using var stream = entry.Open();
        await JsonSerializer.SerializeAsync(stream, value, Json, ct).ConfigureAwait(false);
    }

    private static async Task<T?> ReadAsync<T>(ZipArchiveEntry entry, CancellationToken ct)
    {
        await using var stream = entry.Open();
        return await JsonSerializer.DeserializeAsync<T>(stream, Json, ct).ConfigureAwait(false);
    }

    /// <summary>A session part that is absent gives null; one that can't be read adds a note.</summary>
    private static async Task<T?> ReadPartAsync<T>(ZipArchive zip, string name, List<string> notes, CancellationToken ct)
        where T : class
    {
        if (zip.GetEntry(name) is not { } entry)
        {
            return null;
        }

        try
        {
            return await ReadAsync<T>(entry, ct).ConfigureAwait(false);
        }
        catch (JsonException ex)
        {
            notes.Add($"The project's {name} could not be read ({ex.Message}); that part of the session was not restored.");
            return null;
        }
    }
}
