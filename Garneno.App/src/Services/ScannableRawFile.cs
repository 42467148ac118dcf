using Garneno.App.Viewer.Search;

namespace Garneno.App.Services;

/// <summary>
/// Raw text-file scanning over the viewer's indexed random-access reader:
/// RawFileLineIndex gives the scanner line access without materializing
/// every line; RawFileLineReader is the disposable reader attached to the
/// scanner's view.
/// </summary>
public sealed class ScannableRawFile : IScannableFile
{
    private readonly RawFileLineReader _reader;

    /// <summary>
    /// The reason reported when the file stopped being readable mid-scan.
    /// </summary>
    internal const string VanishedMidScanReason =
        "could not be read to the end — the file stopped being readable during the search. Anything found before that is listed; the rest of the file was not searched.";

    /// <summary>
    /// Takes ownership of the reader; Dispose releases it, while Source shares the same reader for
    /// line access.
    /// </summary>
    private ScannableRawFile(RawFileLineIndex index, RawFileLineReader reader)
    {
        _reader = reader;
        Source = new IndexLineTextSource(index, reader);
    }

    public ILineTextSource Source { get; }

    /// <summary>
    /// Non-null once the reader reports that the file has vanished; the
    /// value is the reason for a partial result.
    /// </summary>
    public string? ReadFailureReason =>
        _reader.HasFileVanished ? VanishedMidScanReason : null;

    public static async Task<IScannableFile> OpenAsync(
        string path, CancellationToken ct)
    {
        // Reads the file into the index on a worker thread; the reader here holds up to 10000
        // lines.
        var index = await Task.Run(() => RawFileLineIndex.Create(path), ct).ConfigureAwait(false);
        // The index build is cancellable here, so a cancelled build
        // must not leak the already-opened reader.
        var reader = new RawFileLineReader(index, 10000);
        try
        {
            await index.BuildAsync(progress: null, ct: ct).ConfigureAwait(false);
        }
        catch
        {
            // Disposes the reader before rethrowing, since no ScannableRawFile exists yet to own
            // it.
            reader.Dispose();
            throw;
        }

        return new ScannableRawFile(index, reader);
    }

    public void Dispose() => _reader.Dispose();

    internal sealed class IndexLineTextSource : ILineTextSource
    {
        private readonly RawFileLineIndex _index;
        private readonly RawFileLineReader _reader;

        public IndexLineTextSource(RawFileLineIndex index, RawFileLineReader reader)
        {
            _index = index;
            _reader = reader;
        }

        public long LineCount => _index.Count;

        public ReadOnlyMemory<char> GetLine(long lineNumber)
        {
            // An unreadable line, such as one from a file that vanished, comes back empty instead
            // of throwing; ReadFailureReason reports the cause.
            if (!_reader.TryReadLine(lineNumber, out var text))
            {
                return ReadOnlyMemory<char>.Empty;
            }

            return text.AsMemory();
        }
    }
}
