/*
 * Declares one asynchronous lookup yielding a DebuggerAvailability; callers may omit the
 * cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Garneno.WindowsDump;

public interface IDebuggerLocator
{
    Task<DebuggerAvailability> LocateAsync(CancellationToken ct = default);
}
