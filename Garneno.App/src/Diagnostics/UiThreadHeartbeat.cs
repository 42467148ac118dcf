using Avalonia.Threading;

namespace Garneno.App.Diagnostics;

/// <summary>The gateway the dispatcher watchdog posts its pings through.</summary>
public interface IUiThreadHeartbeat
{
    /// <summary>Queues <paramref name="ping"/> to run on the UI thread.</summary>
    void Post(Action ping);
}

/// <summary>Posts the watchdog's pings to Avalonia's UI dispatcher.</summary>
public sealed class AvaloniaUiThreadHeartbeat : IUiThreadHeartbeat
{
    public void Post(Action ping) => Dispatcher.UIThread.Post(ping);
}
