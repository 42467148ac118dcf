using Garneno.Core.Analysis;
using Garneno.Llm;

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
