namespace Garneno.App.Services;

/// <summary>
/// Reads single lines of a file through its <see cref="RawFileLineIndex"/>: seeks to a segment's
/// bytes and decodes them with the file's encoding, keeping the last <c>cacheLines</c> lines in
/// memory. A file that can no longer be read (deleted, locked, truncated) makes every later read
/// fail and sets <see cref="HasFileVanished"/>.
/// </summary>
public sealed class RawFileLineReader : IDisposable
{
    private readonly RawFileLineIndex _index;
    private readonly int _cacheLines;
    private readonly Dictionary<long, string> _cache = [];
    private readonly Queue<long> _cacheOrder = new();
    private readonly Lock _lock = new();
    private FileStream? _stream;

    public RawFileLineReader(RawFileLineIndex index, int cacheLines)
    {
        ArgumentNullException.ThrowIfNull(index);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(cacheLines);
        _index = index;
        _cacheLines = cacheLines;
    }

    public bool HasFileVanished { get; private set; }

    /// <summary>Reads segment <paramref name="index"/> (0-based); false when it is out of range or
    /// the file cannot be read.</summary>
    public bool TryReadLine(long index, out string text)
    {
        text = string.Empty;
        if (index < 0 || index >= _index.Count) return false;
        using (_lock.EnterScope())
        {
            if (_cache.TryGetValue(index, out var cached))
            {
                text = cached;
                return true;
            }

            if (HasFileVanished) return false;
            var segment = _index.GetSegment(index);
            try
            {
                _stream ??= new FileStream(_index.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                var bytes = new byte[segment.Length];
                _stream.Seek(segment.Offset, SeekOrigin.Begin);
                _stream.ReadExactly(bytes);
                text = _index.Encoding.GetString(bytes);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                HasFileVanished = true;
                return false;
            }

            _cache[index] = text;
            _cacheOrder.Enqueue(index);
            if (_cacheOrder.Count > _cacheLines) _cache.Remove(_cacheOrder.Dequeue());
            return true;
        }
    }

    /// <summary>Shows control characters (other than tab) as their Unicode control pictures, so
    /// they are visible and cannot upset the layout.</summary>
    public static string MapControlCharsForDisplay(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (!text.Any(c => (c < ' ' && c != '\t') || c == '\u007f')) return text;
        return string.Create(text.Length, text, static (span, source) =>
        {
            for (var i = 0; i < source.Length; i++)
            {
                var c = source[i];
                span[i] = c == '\u007f' ? '\u2421' : c < ' ' && c != '\t' ? (char)('\u2400' + c) : c;
            }
        });
    }

    public void Dispose()
    {
        using (_lock.EnterScope())
        {
            _stream?.Dispose();
            _stream = null;
        }
    }
}
