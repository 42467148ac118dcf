namespace Garneno.App.Viewer.Search;

/// <summary>
/// Runs one search over several files in turn: each searchable target is opened through the
/// opener, scanned with a <see cref="LineSearchEngine"/> and closed again, so only one file is
/// open at a time. A skipped or unreadable file becomes a group with its reason instead of
/// "0 matches".
/// </summary>
public sealed class MultiFileSearchCoordinator
{
    private readonly Func<FileSearchTarget, CancellationToken, Task<IScannableFile>> _opener;

    public MultiFileSearchCoordinator(Func<FileSearchTarget, CancellationToken, Task<IScannableFile>> opener)
    {
        ArgumentNullException.ThrowIfNull(opener);
        _opener = opener;
    }

    /// <summary>Searches the targets in order, handing each file's group to
    /// <paramref name="onFile"/> as soon as it is done; cancellation keeps the groups already
    /// handed on.</summary>
    public async Task<IReadOnlyList<FileHitGroup>> SearchAsync(
        SearchQuery query,
        IReadOnlyList<FileSearchTarget> targets,
        Action<FileHitGroup>? onFile,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(targets);
        var groups = new List<FileHitGroup>(targets.Count);
        foreach (var target in targets)
        {
            ct.ThrowIfCancellationRequested();
            var group = await SearchOneAsync(query, target, ct);
            groups.Add(group);
            onFile?.Invoke(group);
        }
        return groups;
    }

    private async Task<FileHitGroup> SearchOneAsync(SearchQuery query, FileSearchTarget target, CancellationToken ct)
    {
        if (!target.IsSearchable)
        {
            return new FileHitGroup(target, [], 0, false, 0, null, target.SkipReason);
        }

        IScannableFile file;
        try
        {
            file = await _opener(target, ct);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new FileHitGroup(target, [], 0, false, 0, null, "could not be opened — " + ex.Message);
        }

        using (file)
        {
            if (file.ReadFailureReason is { } failure)
            {
                return new FileHitGroup(target, [], 0, false, 0, null, failure);
            }

            var result = await new LineSearchEngine(file.Source).FindAllAsync(query, null, ct);
            // A file that stopped being readable mid-scan keeps what was found before that.
            var error = result.Error
                ?? (file.ReadFailureReason is { } vanished ? new SearchError(vanished) : null);
            return new FileHitGroup(target, result.Lines, result.TotalHits, result.Stopped, result.StoppedAtLine, error, null);
        }
    }
}
