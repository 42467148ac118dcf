using System.Net;
using Garneno.Core.Models;
using Garneno.Core.Syslog;
using Xunit;

namespace Garneno.Tests.Core;

public class SyslogCaptureBufferTests
{
    private sealed class FakeListener : ISyslogListener
    {
        public bool IsListening => true;

        public SyslogBindState BindState => SyslogBindState.Listening;

        public IReadOnlyList<SyslogBindFailure> BindFailures => [];

        public event EventHandler<SyslogLineEventArgs>? LineReceived;

        public void Send(string text, long n) => LineReceived?.Invoke(this,
            new SyslogLineEventArgs(new LogLine(new LineRef(Guid.Empty, n), text, null, null), IPAddress.Loopback, SyslogTransport.Udp));

        public Task StartAsync(int udpPort, int tcpPort, Guid sourceId, int yearHint, CancellationToken ct) => Task.CompletedTask;

        public Task StopAsync() => Task.CompletedTask;

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    [Fact]
    public void KeepsTheNewestLinesWithinBothCaps()
    {
        var listener = new FakeListener();
        var buffer = new SyslogCaptureBuffer(listener, TimeProvider.System, maxLines: 3, maxBytes: 1 << 20);
        for (int i = 1; i <= 5; i++)
            listener.Send($"line {i}", i);

        Assert.Equal(5, buffer.TotalReceived);
        Assert.True(buffer.HasWrapped);
        Assert.Equal(["line 3", "line 4", "line 5"], buffer.Snapshot().Select(l => l.Line.Text));

        // A byte cap below two lines leaves only the newest one.
        buffer.UpdateCaps(buffer.MaxLines, buffer.BufferedBytes / 3 + 1);
        Assert.Equal("line 5", Assert.Single(buffer.Snapshot()).Line.Text);
    }
}
