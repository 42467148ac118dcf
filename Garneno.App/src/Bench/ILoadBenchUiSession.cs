namespace Garneno.App.Bench;

/// <summary>
/// The UI thread the load bench drives the main view-model on; disposing it tears the UI
/// session down (which may fault after the measured load completed).
/// </summary>
internal interface ILoadBenchUiSession : IDisposable
{
    Task<TResult> DispatchAsync<TResult>(Func<Task<TResult>> action, CancellationToken cancellationToken = default);
}
