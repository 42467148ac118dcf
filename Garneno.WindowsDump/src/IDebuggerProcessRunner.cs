/*
 * Declares one asynchronous call that turns a DebuggerRunRequest into a DebuggerRunResult,
 * optionally cancellable.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Garneno.WindowsDump;

public interface IDebuggerProcessRunner
{
    Task<DebuggerRunResult> RunAsync(DebuggerRunRequest request, CancellationToken ct = default);
}
