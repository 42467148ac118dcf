/*
 * Confirms replacing a session, given the counts of its sources, findings and chat messages. One
 * overload also names the SessionReplaceAction.
 */
namespace Garneno.App.Services;

public interface ISessionReplaceConfirmer
{
    Task<bool> ConfirmReplaceAsync(int sourceCount, int findingCount, int chatMessageCount, CancellationToken ct = default);
    Task<bool> ConfirmReplaceAsync(SessionReplaceAction action, int sourceCount, int findingCount, int chatMessageCount, CancellationToken ct = default);
}
