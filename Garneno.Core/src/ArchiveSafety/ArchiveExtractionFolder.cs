using System.Globalization;

namespace Garneno.Core.ArchiveSafety;

/// <summary>Why one entry was not written, with the path it collided with and the failure behind it.</summary>
public sealed record ArchiveEntryRefusal(
    TsfExtractionDropReason Reason,
    string? Detail = null,
    string? RelatedPath = null,
    Exception? Failure = null);

/// <summary>Where an entry goes under the extraction folder, or why it may not go anywhere.</summary>
public sealed record ArchiveEntryPlacement(string RelativePath, string FullPath, ArchiveEntryRefusal? Refusal);

/// <summary>Writing an entry's data failed part-way; the rest of the archive goes on.</summary>
public sealed class ArchiveEntryWriteException(string relativePath, IOException inner)
    : IOException(string.Create(CultureInfo.InvariantCulture, $"Writing '{relativePath}' failed: {inner.Message}"), inner)
{
    public string RelativePath { get; } = relativePath;
}

/// <summary>
/// The folder one archive is extracted into. Every entry is placed before it is written: names
/// that are rooted, climb out with <c>..</c>, or land outside the folder are refused (zip-slip
/// defence), as are names this file system cannot hold and names that collide with an entry
/// already placed (case-insensitively) or with a file or folder already on disk.
/// </summary>
public sealed class ArchiveExtractionFolder
{
    private readonly string _root;
    private readonly Dictionary<string, string> _placed = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>How many placed entries sit under each folder path.</summary>
    private readonly Dictionary<string, int> _folderUse = new(StringComparer.OrdinalIgnoreCase);

    public ArchiveExtractionFolder(string destinationDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationDirectory);
        _root = Path.GetFullPath(destinationDirectory);
    }

    public ArchiveEntryPlacement PlaceEntry(string entryName)
    {
        ArgumentNullException.ThrowIfNull(entryName);
        var relative = entryName.Replace('\\', '/');
        while (relative.StartsWith("./", StringComparison.Ordinal))
            relative = relative[2..];
        var segments = relative.Split('/', StringSplitOptions.RemoveEmptyEntries);

        if (segments.Length == 0 || relative.StartsWith('/') || Path.IsPathRooted(relative)
            || (relative.Length >= 2 && relative[1] == ':')
            || segments.Any(s => s.Trim('.', ' ').Length == 0))
        {
            return Refused(relative, new ArchiveEntryRefusal(TsfExtractionDropReason.UnsafePath));
        }

        var invalid = Path.GetInvalidFileNameChars();
        if (segments.FirstOrDefault(s => s.IndexOfAny(invalid) >= 0) is { } unusable)
        {
            return Refused(relative, new ArchiveEntryRefusal(TsfExtractionDropReason.NameUnusableHere,
                string.Create(CultureInfo.InvariantCulture, $"'{unusable}' holds a character file names may not contain")));
        }

        relative = string.Join('/', segments);
        var full = Path.GetFullPath(Path.Combine([_root, .. segments]));
        if (!full.StartsWith(_root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            return Refused(relative, new ArchiveEntryRefusal(TsfExtractionDropReason.UnsafePath));

        if (_placed.TryGetValue(relative, out var existing))
            return Refused(relative, new ArchiveEntryRefusal(TsfExtractionDropReason.NameCaseCollision, RelatedPath: existing));

        if (Directory.Exists(full) || _folderUse.ContainsKey(relative))
            return Refused(relative, new ArchiveEntryRefusal(TsfExtractionDropReason.FileNamedLikeAFolder));

        for (int i = 1; i < segments.Length; i++)
        {
            var ancestor = string.Join('/', segments[..i]);
            if (_placed.TryGetValue(ancestor, out var file) || File.Exists(Path.Combine([_root, .. segments[..i]])))
                return Refused(relative, new ArchiveEntryRefusal(TsfExtractionDropReason.FolderNamedLikeAFile, RelatedPath: file ?? ancestor));
        }

        Claim(relative, +1);
        return new ArchiveEntryPlacement(relative, full, null);
    }

    /// <summary>
    /// Creates the placed file (and its folders); null with the refusal when it cannot be created.
    /// A write failure on the returned stream surfaces as <see cref="ArchiveEntryWriteException"/>.
    /// </summary>
    public Stream? TryCreate(ArchiveEntryPlacement placement, out ArchiveEntryRefusal refusal)
    {
        ArgumentNullException.ThrowIfNull(placement);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(placement.FullPath)!);
            var stream = new FileStream(placement.FullPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true);
            refusal = null!;
            return new GuardedWriteStream(stream, placement.RelativePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Forget(placement);
            refusal = new ArchiveEntryRefusal(TsfExtractionDropReason.EntryWriteFailed, ex.Message, Failure: ex);
            return null;
        }
    }

    /// <summary>Releases a placement whose entry was not kept, so a later entry may use the name.</summary>
    public void Forget(ArchiveEntryPlacement placement)
    {
        if (placement.Refusal is null && _placed.ContainsKey(placement.RelativePath))
            Claim(placement.RelativePath, -1);
    }

    /// <summary>Keeps a placement whose entry was fully written (placing already holds the name).</summary>
    public void Commit(ArchiveEntryPlacement placement)
    {
        if (placement.Refusal is null && !_placed.ContainsKey(placement.RelativePath))
            Claim(placement.RelativePath, +1);
    }

    /// <summary>Takes (+1) or releases (-1) a file name and its folders.</summary>
    private void Claim(string relative, int delta)
    {
        if (delta > 0)
            _placed[relative] = relative;
        else
            _placed.Remove(relative);
        for (int cut = relative.IndexOf('/'); cut > 0; cut = relative.IndexOf('/', cut + 1))
        {
            var folder = relative[..cut];
            int use = _folderUse.GetValueOrDefault(folder) + delta;
            if (use > 0)
                _folderUse[folder] = use;
            else
                _folderUse.Remove(folder);
        }
    }

    public static ArchiveEntryRefusal DescribeWriteFailure(ArchiveEntryWriteException ex) =>
        new(TsfExtractionDropReason.EntryWriteFailed, ex.InnerException?.Message ?? ex.Message, Failure: ex);

    private static ArchiveEntryPlacement Refused(string relative, ArchiveEntryRefusal refusal) => new(relative, string.Empty, refusal);

    /// <summary>Turns an I/O failure while writing into <see cref="ArchiveEntryWriteException"/>.</summary>
    private sealed class GuardedWriteStream(FileStream inner, string relativePath) : Stream
    {
        public override bool CanRead => false;

        public override bool CanSeek => false;

        public override bool CanWrite => true;

        public override long Length => inner.Length;

        public override long Position
        {
            get => inner.Position;
            set => throw new NotSupportedException();
        }

        public override void Flush() => Guard(inner.Flush);

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count) => Guard(() => inner.Write(buffer, offset, count));

        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            try
            {
                await inner.WriteAsync(buffer, cancellationToken).ConfigureAwait(false);
            }
            catch (IOException ex)
            {
                throw new ArchiveEntryWriteException(relativePath, ex);
            }
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        public override async ValueTask DisposeAsync()
        {
            try
            {
                await inner.DisposeAsync().ConfigureAwait(false);
            }
            catch (IOException ex)
            {
                throw new ArchiveEntryWriteException(relativePath, ex);
            }

            await base.DisposeAsync().ConfigureAwait(false);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Guard(inner.Dispose);
            base.Dispose(disposing);
        }

        private void Guard(Action write)
        {
            try
            {
                write();
            }
            catch (IOException ex)
            {
                throw new ArchiveEntryWriteException(relativePath, ex);
            }
        }
    }
}
