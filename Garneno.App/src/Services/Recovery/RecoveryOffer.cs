namespace Garneno.App.Services.Recovery;

/// <summary>
/// A session that ended without a clean close, as found at startup: when it was last saved,
/// what it held, which of its source files are gone, and its snapshot when that could be read.
/// The main window offers to restore it.
/// </summary>
public sealed record RecoveryOffer(
    string SessionId,
    DateTimeOffset LastSavedUtc,
    int SourceCount,
    int FindingCount,
    int ChatTurnCount,
    IReadOnlyList<string> MissingSourcePaths,
    RecoverySnapshot? Snapshot);

/// <summary>One chat turn as the recovery journal keeps it.</summary>
public sealed record RecoveryChatTurn(DateTimeOffset TimestampUtc, string Role, string Content);

/// <summary>A recovered session: its snapshot and the chat turns journaled with it.</summary>
public sealed record RecoveredSession(RecoveryOffer Offer, RecoverySnapshot Snapshot, IReadOnlyList<RecoveryChatTurn> ChatTurns);
