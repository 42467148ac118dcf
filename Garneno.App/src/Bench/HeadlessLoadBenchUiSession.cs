/*
 * Runs bench work inside an Avalonia headless test session built on LoadBenchApp.
 */
using Avalonia.Headless;

namespace Garneno.App.Bench;

internal sealed class HeadlessLoadBenchUiSession : ILoadBenchUiSession
{
    private readonly HeadlessUnitTestSession _session;

    private HeadlessLoadBenchUiSession(HeadlessUnitTestSession session)
    {
        _session = session;
    }

    /// <summary>
    /// The private constructor makes this the only way to get an instance.
    /// </summary>
    public static ILoadBenchUiSession Start() =>
        new HeadlessLoadBenchUiSession(HeadlessUnitTestSession.StartNew(typeof(LoadBenchApp)));

    /// <summary>
    /// Passes the action and token straight to the headless session's Dispatch.
    /// </summary>
    public Task<TResult> DispatchAsync<TResult>(
        Func<Task<TResult>> action,
        CancellationToken cancellationToken) =>
        _session.Dispatch(action, cancellationToken);

    public void Dispose() => _session.Dispose();
}
