using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Garneno.Privacy.Ner;

/// <summary>
/// Owns the on-disk NER BERT model and runs PERSON detection.
/// </summary>
public sealed partial class NerModelService : INerRunner, IDisposable
{
    private const string RepoBase           = "https://huggingface.co/onnx-community/bert-base-NER-onnx/resolve/main";
    private const string ModelSha256Hex     = "8c7333b3c8345c86535d8739470fb65011aea09943375ea8a89e008c6463c018";
    /// <summary>
    /// This is only the progress denominator when a response carries no Content-Length.
    /// </summary>
    private const long   ModelByteSize      = 431_214_198L;
    /// <summary>
    /// This counts attempts in total, so there are at most three backoff waits.
    /// </summary>
    private const int    MaxDownloadAttempts = 4;
    private static readonly TimeSpan BaseRetryDelay = TimeSpan.FromSeconds(1);
    /// <summary>
    /// This caps both a server's Retry-After and the exponential delay.
    /// </summary>
    private static readonly TimeSpan MaxRetryDelay  = TimeSpan.FromSeconds(30);
    private readonly Lock _lock = new();
    private readonly Func<HttpMessageHandler>? _handlerFactory;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<NerModelService> _logger;
    private BertNerRunner? _runner;
    private NerModelState _state;
    private bool _disposed;

    public NerModelService(NerDownloadOptions? options = null)
        : this(options, null, null, null) { }

    /// <summary>
    /// The handler factory, time provider and logger are injectable so retries and backoff can be
    /// driven without a real network or clock.
    /// </summary>
    internal NerModelService(NerDownloadOptions? options, Func<HttpMessageHandler>? handlerFactory, TimeProvider? timeProvider = null,
        ILogger<NerModelService>? logger = null)
    {
        Options          = options ?? CreateDefaultOptions();
        _handlerFactory  = handlerFactory;
        _timeProvider    = timeProvider ?? TimeProvider.System;
        _logger          = logger ?? NullLogger<NerModelService>.Instance;
        _state           = NerModelState.NotDownloaded;
        // Both files must exist for a startup load. A failed load leaves State Failed with
        // LastError set instead of throwing from the constructor.
        if (File.Exists(Options.LocalModelPath) && File.Exists(Options.LocalVocabPath))
            TryLoadFromDisk();
    }

    public NerModelState State { get { lock (_lock) return _state; } }
    public string?       LastError { get; private set; }
    public NerDownloadOptions Options { get; }
    /// <summary>
    /// This reflects the runner's own readiness, which can differ from State.
    /// </summary>
    public bool IsReady { get { lock (_lock) return _runner?.IsReady ?? false; } }

    public IReadOnlyList<NerSpan> FindPersonSpans(string text)
    {
        BertNerRunner? runner;
        // The runner is read under the lock but inference runs outside it, so long texts don't
        // block State or IsReady.
        lock (_lock) runner = _runner;
        // Before a model is loaded this returns an empty list instead of throwing.
        return runner is null ? Array.Empty<NerSpan>() : runner.FindPersonSpans(text);
    }

    /// <summary>Download the model + vocab to the configured local paths.
    /// Re-running while a download is in flight returns false without
    /// starting another. The download streams to a temp file and the digest
    /// it computes is verified against the pinned SHA256; on failure the temp
    /// file is deleted and the model is never loaded, surfacing a
    /// user-actionable "integrity verification failed" error.</summary>
    public async Task<bool> DownloadAsync(IProgress<double>? progress, CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            // A second caller gets false and leaves State and LastError untouched. The check and
            // the set share one lock so only one caller can win.
            if (_state == NerModelState.Downloading) return false;
            _state = NerModelState.Downloading;
        }
        try
        {
            var dir = Path.GetDirectoryName(Options.LocalModelPath)!;
            Directory.CreateDirectory(dir);
            // Sweep orphaned temp files from an interrupted prior download (e.g.
            // killed process). Only *.tmp files older than 24h, so we never
            // touch a concurrent instance's in-flight download.
            SweepOrphanedTempFiles(dir);
            // Because disposeHandler is true, the HttpClient disposes whatever the factory
            // returns, so the factory must hand out a new handler on each call.
            var handler = _handlerFactory?.Invoke() ?? new HttpClientHandler();
            using var http = new HttpClient(handler, disposeHandler: true);
            http.DefaultRequestHeaders.Add("User-Agent", "Garneno/1.0");

            // The model goes first; if it fails the vocab is never requested.
            await DownloadFileWithRetryAsync(http, Options.ModelUri, Options.LocalModelPath,
                Options.ExpectedModelBytes, Options.ModelSha256, progress, cancellationToken).ConfigureAwait(false);
            // The vocab is small — use the shared retry path for transient-error
            // resilience but pin no expected size or digest.
            progress?.Report(0.95);
            // With a zero size and no digest, the vocab gets no progress reports and no integrity
            // check. An existing vocab file is reused whenever it is present.
            await DownloadFileWithRetryAsync(http, Options.VocabUri, Options.LocalVocabPath,
                0L, null, null, cancellationToken).ConfigureAwait(false);
            progress?.Report(1.0);

            // The load runs only after both files are in place. On failure TryLoadFromDisk has
            // already set Failed, and the general catch then replaces LastError with this message.
            if (!TryLoadFromDisk())
                throw new InvalidOperationException("Model file downloaded but failed to load.");
            return true;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Cancellation also moves State to Failed so it never stays stuck at Downloading. A
            // cancellation not caused by the caller's token falls to the general catch instead.
            lock (_lock) { _state = NerModelState.Failed; LastError = "Download cancelled."; }
            throw;
        }
        catch (ModelIntegrityException ex)
        {
            // Tampered / corrupt artifact: never loaded. The temp file was
            // already deleted; surface a clearly actionable error.
            LogIntegrityFailure(ex);
            lock (_lock) { _state = NerModelState.Failed; LastError = ex.Message; }
            return false;
        }
        catch (Exception ex)
        {
            LogDownloadFailed(ex, Options.ModelUri);
            lock (_lock) { _state = NerModelState.Failed; LastError = ex.Message; }
            return false;
        }
    }

    /// <summary>Signals that a retryable failure occurred (5xx, 408/429, transport
    /// error or HttpClient timeout). Caught by
    /// <see cref="DownloadFileWithRetryAsync"/> so every transient failure mode
    /// routes through the same bounded-retry loop.</summary>
    private sealed class TransientDownloadException : Exception
    {
        /// <summary>
        /// This is null when the response carried no usable Retry-After delta.
        /// </summary>
        public TimeSpan? RetryAfter { get; }

        public TransientDownloadException(Exception inner, TimeSpan? retryAfter = null)
            : base(inner.Message, inner) => RetryAfter = retryAfter;
    }

    /// <summary>Download a single file to localPath, retrying transient
    /// failures up to <see cref="MaxDownloadAttempts"/> total attempts with
    /// exponential backoff (base <see cref="BaseRetryDelay"/>, doubling per
    /// attempt, plus up to one base delay of jitter, capped at
    /// <see cref="MaxRetryDelay"/>).
    /// <para>Resume behaviour: we do NOT resume from a partial file. Each
    /// attempt starts a new GET without a Range header; the partial temp file
    /// from a failed attempt is deleted.</para></summary>
    private async Task DownloadFileWithRetryAsync(HttpClient http, string uri, string localPath, long expectedBytes, string? expectedSha256, IProgress<double>? progress, CancellationToken ct)
    {
        // A file already on disk is reused if it matches the pinned SHA256;
        // files without an expected hash are reused whenever they exist.
        if (await ExistingFileSatisfiesAsync(localPath, expectedSha256, ct).ConfigureAwait(false))
        {
            // The 0.94 reported below is the share a finished model transfer reaches. The vocab
            // call passes no progress sink, so nothing is reported for it.
            LogSkippedExistingFile(uri, localPath);
            // Report the share of progress a completed transfer would have reached.
            progress?.Report(0.94);
            return;
        }

        Exception? lastTransient = null;
        for (var attempt = 1; attempt <= MaxDownloadAttempts; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                await DownloadFileOnceAsync(http, uri, localPath, expectedBytes, expectedSha256, progress, ct).ConfigureAwait(false);
                return;
            }
            catch (TransientDownloadException ex)
            {
                // The inner exception is unwrapped so the final message shows the underlying HTTP
                // or I/O error.
                lastTransient = ex.InnerException ?? ex;
                // No delay is taken after the final attempt; the loop exits and throws below.
                if (attempt >= MaxDownloadAttempts) break;
                var delay = ComputeBackoff(attempt, ex.RetryAfter);
                LogTransientRetry(lastTransient, uri, attempt, MaxDownloadAttempts, (int)delay.TotalMilliseconds);
                // Waiting through the TimeProvider lets tests advance time instead of sleeping.
                // Cancelling the token ends the wait with OperationCanceledException.
                await Task.Delay(delay, _timeProvider, ct).ConfigureAwait(false);
            }
        }
        // After exhausting the attempts this surfaces as HttpRequestException, and DownloadAsync
        // turns it into Failed with a false result.
        throw new HttpRequestException(
            $"NER model download failed after {MaxDownloadAttempts} attempts from {uri}: {lastTransient?.Message ?? "unknown transient error"}",
            lastTransient);
    }

    /// <summary>Single attempt: GET, then stream to a temp file, verify the
    /// SHA256 and move the temp into place. Request failures, timeouts and
    /// transient status codes are raised as <see cref="TransientDownloadException"/>;
    /// the response is always disposed.</summary>
    private async Task DownloadFileOnceAsync(HttpClient http, string uri, string localPath, long expectedBytes, string? expectedSha256, IProgress<double>? progress, CancellationToken ct)
    {
        HttpResponseMessage response;
        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the large model body is
            // streamed to disk rather than buffered in memory.
            response = await http.GetAsync(new Uri(uri), HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            throw new TransientDownloadException(ex);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // HttpClient raises TaskCanceledException on its own timeout (not on caller CT).
            throw new TransientDownloadException(ex);
        }
        try
        {
            // This check must come before EnsureSuccessStatusCode. Otherwise a 503 or 429 would
            // raise the unwrapped HttpRequestException and never be retried.
            if (IsTransientStatus(response.StatusCode))
            {
                throw new TransientDownloadException(
                    new HttpRequestException(
                        $"Transient HTTP {((int)response.StatusCode).ToString(System.Globalization.CultureInfo.InvariantCulture)} from {uri}.",
                        null, response.StatusCode),
                    response.Headers.RetryAfter?.Delta);
            }
            // Non-transient failures such as 401, 403 or 404 throw HttpRequestException here. It
            // is not wrapped, so the retry loop lets it through and the download fails at once.
            response.EnsureSuccessStatusCode();

            await StreamToFileAndVerifyAsync(response, uri, localPath, expectedBytes, expectedSha256, progress, ct).ConfigureAwait(false);
        }
        finally
        {
            response.Dispose();
        }
    }

    /// <summary>
    /// Stream the response body to a same-directory <c>*.tmp</c> file,
    /// verify SHA256 if <paramref name="expectedSha256"/> is set, then either
    /// move the temp into position or delete it and throw. Writing the temp
    /// next to the destination keeps the move on the same filesystem.
    /// </summary>
    private async Task StreamToFileAndVerifyAsync(HttpResponseMessage response, string uri, string localPath, long expectedBytes, string? expectedSha256, IProgress<double>? progress, CancellationToken ct)
    {
        // A Content-Length header takes precedence; the expected size is only the fallback
        // denominator for progress.
        var contentLength = response.Content.Headers.ContentLength ?? expectedBytes;
        long written = 0;
        // A fresh GUID per attempt keeps concurrent or retried downloads from sharing a temp file.
        // The .tmp suffix is what the orphan sweep matches.
        var tmpPath = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{localPath}.{Guid.NewGuid():N}.tmp");
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        try
        {
            await using (var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            {
                await using (var file = File.Create(tmpPath))
                {
                    var buf = new byte[81920];
                    int read;
                    while ((read = await stream.ReadAsync(buf.AsMemory(0, buf.Length), ct).ConfigureAwait(false)) > 0)
                    {
                        await file.WriteAsync(buf.AsMemory(0, read), ct).ConfigureAwait(false);
                        // The digest is built from the same bytes as they are written, so the temp
                        // file never has to be read back to verify it.
                        sha.AppendData(buf, 0, read);
                        written += read;
                        // The zero guard avoids dividing by zero when neither Content-Length nor
                        // an expected size is known. Example: 215,607,099 of 431,214,198 bytes
                        // reports 0.47.
                        if (progress is not null && contentLength > 0)
                            progress.Report(Math.Min(0.94, written / (double)contentLength * 0.94));
                    }
                }
            }
            if (expectedSha256 is not null)
            {
                var actual = Convert.ToHexStringLower(sha.GetHashAndReset());
                if (!string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase))
                    throw new ModelIntegrityException(
                        $"Downloaded model from {uri} failed integrity verification: " +
                        $"expected SHA256 {expectedSha256}, got {actual}. The file was not loaded; " +
                        $"please retry on a trusted network.",
                        expectedSha256, actual);
            }
        }
        catch (Exception ex)
        {
            TryDeleteTemp(tmpPath);
            // Do not wrap our own contract exceptions: cancellation and integrity
            // failures have specific handling downstream.
            if (ex is OperationCanceledException && ct.IsCancellationRequested) throw;
            if (ex is ModelIntegrityException) throw;
            // Transport-layer failures (dropped socket, IO truncation) can surface
            // as IOException as well as HttpRequestException, so match both types.
            // Also keep the HttpClient-timeout arm.
            if (ex is IOException or HttpRequestException || (ex is TaskCanceledException && !ct.IsCancellationRequested))
                throw new TransientDownloadException(ex);
            // Any other exception propagates unwrapped, so it is not retried and DownloadAsync's
            // general catch marks the download Failed.
            throw;
        }

        // Move only reached on the success path. If the move itself fails,
        // the verified temp is left in place.
        File.Move(tmpPath, localPath, overwrite: true);
    }

    /// <summary>Compute the sleep duration before the next attempt. Honours
    /// Retry-After when present (capping at <see cref="MaxRetryDelay"/> so a
    /// malicious server can't stall us); otherwise exponential
    /// (<see cref="BaseRetryDelay"/> × 2^(attempt-1)) plus random jitter of up
    /// to one base delay to avoid thundering-herd reconnects.</summary>
    private static TimeSpan ComputeBackoff(int attempt, TimeSpan? retryAfter)
    {
        // A zero or negative Retry-After is ignored and falls through to exponential backoff.
        if (retryAfter is { } ra && ra > TimeSpan.Zero)
            return ra <= MaxRetryDelay ? ra : MaxRetryDelay;
        // Attempt 1 waits 1–2 s, attempt 2 waits 2–3 s and attempt 3 waits 4–5 s once jitter is
        // added. With four attempts the 30 s cap is reached only through Retry-After.
        var baseMs = BaseRetryDelay.TotalMilliseconds * Math.Pow(2, attempt - 1);
        double jitter = Random.Shared.NextDouble() * BaseRetryDelay.TotalMilliseconds; // 0..1s
        return TimeSpan.FromMilliseconds(Math.Min(baseMs + jitter, MaxRetryDelay.TotalMilliseconds));
    }

    /// <summary>True when the path exists and (when pinned) its SHA256 matches
    /// the expected digest. No digest pinned (vocab files have none) means
    /// existence alone is enough.</summary>
    private async Task<bool> ExistingFileSatisfiesAsync(string localPath, string? expectedSha256, CancellationToken ct)
    {
        if (!File.Exists(localPath))
        {
            return false;
        }
        if (expectedSha256 is null) return true;
        // Hash the file as a stream rather than loading it into memory.
        try
        {
            // The Read and Delete share flags let other readers open the file, or a replacement
            // remove it, while it is being hashed.
            await using var stream = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, bufferSize: 81920, FileOptions.SequentialScan | FileOptions.Asynchronous);
            var hash = await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);
            // The comparison ignores case, so a pinned digest in upper-case hex still matches.
            return string.Equals(Convert.ToHexStringLower(hash), expectedSha256, StringComparison.OrdinalIgnoreCase);
        }
        catch (IOException ex)
        {
            // Antivirus lock, exotic permissions, transient I/O — falling
            // through to a re-download is correct (the temp-file handoff
            // overwrites whatever we couldn't read).
            LogExistingFileUnreadable(ex, localPath);
            return false;
        }
        catch (UnauthorizedAccessException ex)
        {
            LogExistingFileUnreadable(ex, localPath);
            return false;
        }
    }

    /// <summary>Best-effort delete of orphaned staging temps in <paramref name="directory"/>.
    /// Only removes *.tmp whose last-write is older than 24h — those cannot belong to a
    /// concurrent instance's in-flight download. Temps are moved into place on success and
    /// deleted on failure, so new orphans only come from a hard kill mid-download.</summary>
    private void SweepOrphanedTempFiles(string directory)
    {
        try
        {
            var cutoff = _timeProvider.GetUtcNow() - TimeSpan.FromDays(1);
            // Every *.tmp in the directory is a candidate, not only names this service produced.
            foreach (var tmp in Directory.EnumerateFiles(directory, "*.tmp"))
            {
                // Both sides are UTC. A failure on one file ends the sweep for the files that
                // remain.
                if (File.GetLastWriteTimeUtc(tmp) < cutoff.UtcDateTime)
                {
                    File.Delete(tmp);
                    LogSweptOrphanedTemp(tmp);
                }
            }
        }
        catch (IOException ex)
        {
            // Sweep is best-effort cleanup — losing it just means orphans
            // accumulate until the next sweep.
            LogTempCleanupFailed(ex, directory);
        }
        catch (UnauthorizedAccessException ex)
        {
            LogTempCleanupFailed(ex, directory);
        }
    }

    /// <summary>Best-effort cleanup of a staging file that never landed at its
    /// destination. Swallows I/O wrinkles so the original download exception
    /// is the one that surfaces to the caller.</summary>
    private void TryDeleteTemp(string tmpPath)
    {
        try
        {
            if (File.Exists(tmpPath)) File.Delete(tmpPath);
        }
        catch (IOException ex)
        {
            // Triggered from the stream-failure catch in StreamToFileAndVerifyAsync;
            // we still want the original stream failure to surface, so log here
            // rather than rethrow. The sweep at the next download catches anything left.
            LogTempCleanupFailed(ex, tmpPath);
        }
        catch (UnauthorizedAccessException ex)
        {
            LogTempCleanupFailed(ex, tmpPath);
        }
    }

    /// <summary>
    /// 5xx + 408 (client timeout) + 429 (rate limited) are the transient
    /// signals a CDN ships under load. 401/403 (auth) and 404 (gone) are
    /// hard failures we want to surface immediately, not retry into.
    /// </summary>
    private static bool IsTransientStatus(HttpStatusCode status) =>
        (int)status >= 500
        || status == HttpStatusCode.RequestTimeout
        || status == HttpStatusCode.TooManyRequests;

    private bool TryLoadFromDisk()
    {
        try
        {
            // The slow model load runs outside the lock so State and FindPersonSpans are not
            // blocked. Only the swap happens under the lock, and the previous runner is disposed
            // there.
            var next = BertNerRunner.Load(Options.LocalModelPath, Options.LocalVocabPath);
            lock (_lock)
            {
                _runner?.Dispose();
                _runner = next;
                _state  = NerModelState.Ready;
            }
            return true;
        }
        catch (Exception ex)
        {
            // On failure any previously loaded runner stays in place while State reports Failed.
            lock (_lock) { _state = NerModelState.Failed; LastError = ex.Message; }
            return false;
        }
    }

    public static NerDownloadOptions CreateDefaultOptions()
    {
        // The files live under the per-user local application data folder.
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Garneno", "models");
        return new NerDownloadOptions(
            ModelUri:         RepoBase + "/onnx/model.onnx",
            VocabUri:         RepoBase + "/vocab.txt",
            LocalModelPath:   Path.Combine(root, "bert-base-NER.onnx"),
            LocalVocabPath:   Path.Combine(root, "bert-base-NER-vocab.txt"),
            ExpectedModelBytes: ModelByteSize,
            ModelSha256:       ModelSha256Hex);
    }

    public void Dispose()
    {
        if (_disposed) return;
        lock (_lock)
        {
            _runner?.Dispose();
            _runner = null;
            _disposed = true;
        }
    }

    [LoggerMessage(
        EventId = 4250,
        Level = LogLevel.Warning,
        Message = "NER model download transient failure from {Uri} (attempt {Attempt}/{MaxAttempts}); retrying in {DelayMs} ms.")]
    private partial void LogTransientRetry(Exception ex, string uri, int attempt, int maxAttempts, int delayMs);

    [LoggerMessage(
        EventId = 4251,
        Level = LogLevel.Error,
        Message = "NER model download failed from {Uri}.")]
    private partial void LogDownloadFailed(Exception ex, string uri);

    [LoggerMessage(
        EventId = 4252,
        Level = LogLevel.Error,
        Message = "NER model integrity verification failed; the downloaded file was deleted and not loaded.")]
    private partial void LogIntegrityFailure(Exception ex);

    [LoggerMessage(
        EventId = 4253,
        Level = LogLevel.Warning,
        Message = "Failed to delete partial NER download temp file {TmpPath}.")]
    private partial void LogTempCleanupFailed(Exception ex, string tmpPath);

    [LoggerMessage(
        EventId = 4254,
        Level = LogLevel.Information,
        Message = "Skipped NER download from {Uri}: {LocalPath} already exists and satisfies the pinned integrity check.")]
    private partial void LogSkippedExistingFile(string uri, string localPath);

    [LoggerMessage(
        EventId = 4255,
        Level = LogLevel.Warning,
        Message = "Existing NER file {LocalPath} could not be read for the skip-if-exists check; re-downloading.")]
    private partial void LogExistingFileUnreadable(Exception ex, string localPath);

    [LoggerMessage(
        EventId = 4256,
        Level = LogLevel.Debug,
        Message = "Swept orphaned NER staging temp {TempPath}.")]
    private partial void LogSweptOrphanedTemp(string tempPath);
}
