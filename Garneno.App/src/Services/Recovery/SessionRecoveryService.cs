using Garneno.Core.Analysis;
using Garneno.Llm;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Garneno.App.Services.Recovery;

/// <summary>Appends chat turns to the recovery journal.</summary>
public interface IChatTranscriptJournal
{
    /// <summary>
    /// Each turn is appended on its own, so a crash loses at most the turn still being written.
    /// </summary>
    Task AppendTurnAsync(RecoveryChatTurn turn, CancellationToken ct = default);
}

/// <summary>
/// App-owned service for session recovery: snapshots, detection of
/// abandoned sessions, restoration and retention.
/// </summary>
public interface ISessionRecoveryService : IChatTranscriptJournal
{
    /// <summary>Configure the recovery service from settings (enabled flag + limits).</summary>
    void Configure(bool enabled, int keepCount);

    /// <summary>
    /// Save a workspace snapshot (called after AI pass, manual save, or green batch).
    /// Respects the enabled flag.
    /// </summary>
    Task SnapshotAsync(RecoverySnapshot snapshot, bool force, CancellationToken ct = default);

    /// <summary>Mark the current session as cleanly closed.</summary>
    void MarkCleanClose();

    /// <summary>Reset the session-opened flag (for new session).</summary>
    void ResetSession();

    /// <summary>Check for an abandoned session (for recover banner). Returns the most recent one, or null.</summary>
    Task<RecoveryOffer?> DetectAbandonedSessionAsync(CancellationToken ct = default);

    /// <summary>
    /// Load the abandoned session snapshot for <paramref name="offer"/>. Returns null on failure.
    /// </summary>
    Task<RecoveredSession?> LoadAsync(RecoveryOffer offer, CancellationToken ct = default);

    /// <summary>Archive the offered session.</summary>
    Task ArchiveAsync(RecoveryOffer offer, CancellationToken ct = default);

    /// <summary>Apply retention policy (keep last N archives).</summary>
    Task PruneAsync(CancellationToken ct = default);
}

/// <summary>
/// Session recovery on disk. Each session of this instance has a folder under
/// <c>sessions/</c> holding a sentinel (written when the session's first snapshot is saved and
/// deleted on a clean close), the latest snapshot and the chat journal (one JSON turn a line).
/// A folder whose sentinel is still there and whose process is gone is an abandoned session:
/// it is offered at the next start, and restoring or discarding it moves it to
/// <c>archive/</c>, where the newest <c>keepCount</c> are kept.
/// </summary>
public sealed class SessionRecoveryService : ISessionRecoveryService
{
    private const string SentinelFile = "sentinel.json";
    private const string SnapshotFile = "snapshot.json";
    private const string ChatFile = "chat.jsonl";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly TimeProvider _time;
    private readonly Garneno.Core.Diagnostics.IInstanceIdentity _identity;
    private readonly string _sessionsRoot;
    private readonly string _archiveRoot;
    private readonly ILogger<SessionRecoveryService>? _logger;
    private readonly Func<int, bool> _isProcessAlive;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private bool _enabled = true;
    private int _keepCount = 5;
    private Guid _sessionId = Guid.NewGuid();
    private DateTimeOffset _sessionStartedUtc;
    private bool _sessionOpened;

    public SessionRecoveryService(
        TimeProvider time,
        Garneno.Core.Diagnostics.IInstanceIdentity identity,
        string root,
        ILogger<SessionRecoveryService>? logger,
        Func<int, bool>? isProcessAlive = null)
    {
        ArgumentNullException.ThrowIfNull(time);
        ArgumentNullException.ThrowIfNull(identity);
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        _time = time;
        _identity = identity;
        _sessionsRoot = Path.Combine(root, "sessions");
        _archiveRoot = Path.Combine(root, "archive");
        _logger = logger;
        _isProcessAlive = isProcessAlive ?? IsProcessAlive;
        _sessionStartedUtc = time.GetUtcNow();
    }

    private string CurrentFolder => Path.Combine(_sessionsRoot, $"{_identity.Stamp}-{_sessionId:N}");

    public void Configure(bool enabled, int keepCount)
    {
        _enabled = enabled;
        _keepCount = Math.Max(0, keepCount);
    }

    public async Task SnapshotAsync(RecoverySnapshot snapshot, bool force, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        if (!_enabled && !force) return;
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(CurrentFolder);
            if (!_sessionOpened)
            {
                var sentinel = new RecoverySentinel(_identity.ProcessId, _identity.Stamp, _sessionId, _sessionStartedUtc);
                await File.WriteAllTextAsync(Path.Combine(CurrentFolder, SentinelFile), JsonSerializer.Serialize(sentinel, Json), ct).ConfigureAwait(false);
                _sessionOpened = true;
            }

            // Written beside and then moved over, so a crash mid-write leaves the previous snapshot.
            var target = Path.Combine(CurrentFolder, SnapshotFile);
            await File.WriteAllTextAsync(target + ".tmp", JsonSerializer.Serialize(snapshot, Json), ct).ConfigureAwait(false);
            File.Move(target + ".tmp", target, overwrite: true);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task AppendTurnAsync(RecoveryChatTurn turn, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(turn);
        if (!_enabled || !_sessionOpened) return;
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await File.AppendAllTextAsync(Path.Combine(CurrentFolder, ChatFile), JsonSerializer.Serialize(turn, Json) + "\n", ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public void MarkCleanClose()
    {
        // A session that never saved a snapshot has no folder, and nothing to mark.
        var sentinel = Path.Combine(CurrentFolder, SentinelFile);
        if (!File.Exists(sentinel)) return;
        try
        {
            File.Delete(sentinel);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger?.LogWarning(ex, "Could not mark the session closed");
        }
    }

    public void ResetSession()
    {
        MarkCleanClose();
        _sessionId = Guid.NewGuid();
        _sessionStartedUtc = _time.GetUtcNow();
        _sessionOpened = false;
    }

    public async Task<RecoveryOffer?> DetectAbandonedSessionAsync(CancellationToken ct = default)
    {
        if (!Directory.Exists(_sessionsRoot)) return null;
        RecoveryOffer? newest = null;
        foreach (var folder in Directory.EnumerateDirectories(_sessionsRoot))
        {
            var offer = await TryReadOfferAsync(folder, ct).ConfigureAwait(false);
            if (offer is not null && (newest is null || offer.LastSavedUtc > newest.LastSavedUtc)) newest = offer;
        }

        return newest;
    }

    public async Task<RecoveredSession?> LoadAsync(RecoveryOffer offer, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(offer);
        var folder = Path.Combine(_sessionsRoot, offer.SessionId);
        var snapshot = offer.Snapshot ?? await ReadSnapshotAsync(folder, ct).ConfigureAwait(false);
        return snapshot is null ? null : new RecoveredSession(offer, snapshot, await ReadTurnsAsync(folder, ct).ConfigureAwait(false));
    }

    public async Task ArchiveAsync(RecoveryOffer offer, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(offer);
        var folder = Path.Combine(_sessionsRoot, offer.SessionId);
        if (!Directory.Exists(folder)) return;
        Directory.CreateDirectory(_archiveRoot);
        Directory.Move(folder, Path.Combine(_archiveRoot, offer.SessionId));
        await PruneAsync(ct).ConfigureAwait(false);
    }

    public Task PruneAsync(CancellationToken ct = default)
    {
        if (!Directory.Exists(_archiveRoot)) return Task.CompletedTask;
        foreach (var stale in new DirectoryInfo(_archiveRoot).GetDirectories()
                     .OrderByDescending(d => d.LastWriteTimeUtc).Skip(_keepCount))
        {
            ct.ThrowIfCancellationRequested();
            try { stale.Delete(recursive: true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger?.LogWarning(ex, "Could not prune recovery archive {Folder}", stale.FullName);
            }
        }

        return Task.CompletedTask;
    }

    private async Task<RecoveryOffer?> TryReadOfferAsync(string folder, CancellationToken ct)
    {
        try
        {
            var sentinelPath = Path.Combine(folder, SentinelFile);
            if (!File.Exists(sentinelPath)) return null;
            var sentinel = JsonSerializer.Deserialize<RecoverySentinel>(await File.ReadAllTextAsync(sentinelPath, ct).ConfigureAwait(false), Json);
            // This instance's own sessions, and those of a process still running, are not abandoned.
            if (sentinel is null || sentinel.Stamp == _identity.Stamp || _isProcessAlive(sentinel.ProcessId)) return null;
            var snapshot = await ReadSnapshotAsync(folder, ct).ConfigureAwait(false);
            if (snapshot is null) return null;
            var turns = await ReadTurnsAsync(folder, ct).ConfigureAwait(false);
            return new RecoveryOffer(
                Path.GetFileName(folder),
                snapshot.SavedUtc,
                snapshot.Sources.Count,
                snapshot.Findings.Count,
                turns.Count,
                [.. snapshot.Sources.Select(s => s.OriginalPath).Where(p => !File.Exists(p))],
                snapshot);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            _logger?.LogWarning(ex, "Unreadable recovery folder {Folder}", folder);
            return null;
        }
    }

    private static async Task<RecoverySnapshot?> ReadSnapshotAsync(string folder, CancellationToken ct)
    {
        var path = Path.Combine(folder, SnapshotFile);
        if (!File.Exists(path)) return null;
        var snapshot = JsonSerializer.Deserialize<RecoverySnapshot>(await File.ReadAllTextAsync(path, ct).ConfigureAwait(false), Json);
        return snapshot is { Version: RecoverySnapshot.CurrentVersion } ? snapshot : null;
    }

    private static async Task<IReadOnlyList<RecoveryChatTurn>> ReadTurnsAsync(string folder, CancellationToken ct)
    {
        var path = Path.Combine(folder, ChatFile);
        if (!File.Exists(path)) return [];
        var turns = new List<RecoveryChatTurn>();
        foreach (var line in await File.ReadAllLinesAsync(path, ct).ConfigureAwait(false))
        {
            // A turn cut off by the crash is the last line; it is left out.
            try
            {
                if (line.Length > 0 && JsonSerializer.Deserialize<RecoveryChatTurn>(line, Json) is { } turn) turns.Add(turn);
            }
            catch (JsonException)
            {
            }
        }

        return turns;
    }

    private static bool IsProcessAlive(int processId)
    {
        try
        {
            using var process = System.Diagnostics.Process.GetProcessById(processId);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }
}
