/*
 * Turns a stream of text chunks back into resolved text by detokenizing against a token map, while
 * keeping the last holdback characters of each result buffered instead of emitting them. Push
 * appends a chunk, detokenizes the whole buffer and returns everything except that tail;
 * FlushSegment and Flush release the tail. The holdback length is re-read from the map whenever
 * its count changes. Any optional echoes observer sees each buffered string before it is
 * detokenized.
 */
namespace Garneno.Privacy.Llm;

internal sealed class StreamingDetokenizer
{
    private readonly ITokenizationService _tokenization;
    private readonly TokenMap _map;
    private readonly ContextClaimEchoes? _echoes;

    private readonly System.Text.StringBuilder _buffer = new();
    private int _holdback;
    private int _knownMapCount;
    private bool _flushed;

    public StreamingDetokenizer(
        TokenMap map,
        ITokenizationService tokenization,
        ContextClaimEchoes? echoes = null)
    {
        ArgumentNullException.ThrowIfNull(map);
        ArgumentNullException.ThrowIfNull(tokenization);
        _map = map;
        _tokenization = tokenization;
        _echoes = echoes;
        RefreshWindow();
    }

    public string Push(string chunk)
    {
        ArgumentNullException.ThrowIfNull(chunk);

        var currentCount = _map.Count;
        // With an empty map, chunks pass straight through without buffering or being observed.
        if (currentCount == 0)
        {
            return chunk;
        }

        if (currentCount != _knownMapCount)
        {
            RefreshWindow();
        }

        _buffer.Append(chunk);
        var combined = _buffer.ToString();
        _echoes?.Observe(combined);

        var resolved = _tokenization.Detokenize(combined, _map);
        // The buffer keeps resolved text, which is detokenized again on the next push. Example:
        // holdback 10 and 25 resolved characters gives 15 emitted and 10 kept.
        if (resolved.Length <= _holdback)
        {
            _buffer.Clear();
            _buffer.Append(resolved);
            return string.Empty;
        }

        var emit = resolved.Length - _holdback;
        var safe = resolved.Substring(0, emit);
        var remainder = resolved.Substring(emit);
        _buffer.Clear();
        _buffer.Append(remainder);
        return safe;
    }

    public string Flush()
    {
        // Only the first call releases the buffer.
        if (_flushed) return string.Empty;
        _flushed = true;

        if (_buffer.Length == 0) return string.Empty;
        var combined = _buffer.ToString();
        _buffer.Clear();
        _echoes?.Observe(combined);
        return _tokenization.Detokenize(combined, _map);
    }

    /// <summary>
    /// Force-detokenize whatever is held back in the buffer in the middle of the
    /// stream without finalising the instance. Returns the empty string if the
    /// buffer is empty.
    /// </summary>
    public string FlushSegment()
    {
        // Unlike Flush, this leaves the flushed flag unset, so a later Flush still drains the
        // buffer.
        if (_buffer.Length == 0) return string.Empty;
        var combined = _buffer.ToString();
        _buffer.Clear();
        _echoes?.Observe(combined);
        return _tokenization.Detokenize(combined, _map);
    }

    private void RefreshWindow()
    {
        var snapshot = _map.GetDetokenizerSnapshot();
        _holdback = snapshot.HoldbackLength;
        _knownMapCount = snapshot.Count;
    }
}
