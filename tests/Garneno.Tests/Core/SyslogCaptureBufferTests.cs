using System.Net;
using Garneno.Core.Models;
using Garneno.Core.Syslog;
using Xunit;

namespace Garneno.Tests.Core;

public class SyslogCaptureBufferTests
{
    internal sealed class FakeListener : ISyslogListener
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

public class SyslogDiskSpoolerTests
{
    [Fact]
    public async Task SpoolsReceivedLinesToSegmentsUpToTheCap()
    {
        var dir = Directory.CreateTempSubdirectory("garneno-spool-").FullName;
        try
        {
            var listener = new SyslogCaptureBufferTests.FakeListener();
            await using var spooler = new SyslogDiskSpooler(listener, Microsoft.Extensions.Logging.Abstractions.NullLogger<SyslogDiskSpooler>.Instance);
            var capHit = 0;
            spooler.SessionCapReached += (_, _) => capHit++;
            spooler.BeginSession(dir, capBytes: 20);
            listener.Send("host: one", 1);
            listener.Send("host: two", 2);
            listener.Send("host: three", 3);
            await spooler.FlushAsync();

            var segment = Assert.Single(spooler.SnapshotSegments());
            Assert.Equal("host: one\nhost: two\n", await File.ReadAllTextAsync(segment.Path));
            Assert.True(spooler.CapReached);
            Assert.Equal(1, spooler.DroppedLineCount);
            await spooler.EndSessionAsync();
            Assert.Equal(1, capHit);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public async Task FlushWithAFullChannelWaitsForEveryQueuedLine()
    {
        var dir = Directory.CreateTempSubdirectory("garneno-spool-").FullName;
        try
        {
            var listener = new SyslogCaptureBufferTests.FakeListener();
            var segment = new FlushedCopyStream();
            using var opening = new ManualResetEventSlim();
            using var open = new ManualResetEventSlim();
            await using var spooler = new SyslogDiskSpooler(listener, Microsoft.Extensions.Logging.Abstractions.NullLogger<SyslogDiskSpooler>.Instance,
                channelCapacity: 2, segmentStreamFactory: _ => { opening.Set(); open.Wait(); return segment; }, idleFlushInterval: TimeSpan.FromMinutes(5));
            spooler.BeginSession(dir, capBytes: 0);
            listener.Send("one", 1);
            opening.Wait();
            // The writer holds "one" while its segment opens; the next two lines fill the channel.
            listener.Send("two", 2);
            listener.Send("three", 3);
            var flush = spooler.FlushAsync();
            open.Set();
            await flush;

            Assert.Equal("one\ntwo\nthree\n", segment.Flushed);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    /// <summary>A segment that keeps a copy of what it held at its last flush.</summary>
    private sealed class FlushedCopyStream : MemoryStream
    {
        public string Flushed { get; private set; } = "";

        public override Task FlushAsync(CancellationToken cancellationToken)
        {
            Flushed = System.Text.Encoding.UTF8.GetString(ToArray());
            return Task.CompletedTask;
        }
    }
}
