/*
 * Writes a one-event Process Monitor PML file by hand and checks that FormatDetector recognizes it
 * and that ProcmonPmlParser turns its single Process Profiling event into one line. The byte
 * offsets written into the header and the event must match what the parser reads, so any layout
 * change here means updating both sides.
 */
using Garneno.Core.Models;
using Garneno.Core.Parsing;
using Xunit;

namespace Garneno.Tests.Parsing;

public class ProcmonPmlTests
{
    [Fact]
    public async Task NativeProcessMonitorLogIsDetectedAndDecoded()
    {
        using var dir = new LogFormatTests.TempDir();
        var time = new DateTimeOffset(2024, 3, 5, 10, 20, 30, TimeSpan.Zero);
        // The event is a 52-byte fixed part followed by 32 detail bytes, the size written at event
        // offset 44.
        const int header = 936, eventSize = 52 + 32;
        // The bytes after the event hold the 4-byte index entry that points back at the event.
        var file = new byte[header + eventSize + 5];
        "PML_"u8.CopyTo(file);
        BitConverter.TryWriteBytes(file.AsSpan(4), 9u);               // format version
        BitConverter.TryWriteBytes(file.AsSpan(8), 1u);               // 64-bit capture
        BitConverter.TryWriteBytes(file.AsSpan(564), 1u);             // event count
        BitConverter.TryWriteBytes(file.AsSpan(576), (ulong)header);  // events
        BitConverter.TryWriteBytes(file.AsSpan(584), (ulong)(header + eventSize)); // event index
        BitConverter.TryWriteBytes(file.AsSpan(616), 0x7FFFFFFEFFFFUL);
        BitConverter.TryWriteBytes(file.AsSpan(920), (ulong)header);
        // One Process Profiling event (class 4, operation 1) with its four counters.
        var ev = file.AsSpan(header);
        BitConverter.TryWriteBytes(ev[4..], 4321u);
        BitConverter.TryWriteBytes(ev[8..], 4u);
        BitConverter.TryWriteBytes(ev[12..], (ushort)1);
        // The event time is stored as a FILETIME, so the parsed line must equal time exactly.
        BitConverter.TryWriteBytes(ev[28..], time.UtcDateTime.ToFileTimeUtc());
        BitConverter.TryWriteBytes(ev[44..], 32u);
        // The working set of 4096 × 1024 = 4,194,304 bytes is what the text must show, with group
        // separators.
        BitConverter.TryWriteBytes(ev[(52 + 16)..], 4096UL * 1024);   // working set
        BitConverter.TryWriteBytes(file.AsSpan(header + eventSize), (uint)header);
        var path = Path.Combine(dir.Path, "boot.PML");
        await File.WriteAllBytesAsync(path, file);

        Assert.Equal("procmon-pml", await new FormatDetector().DetectAsync(path));
        var warnings = new ParseWarningCollector();
        var lines = new List<LogLine>();
        await foreach (var line in new ProcmonPmlParser().ParseAsync(path, Guid.NewGuid(), warnings))
            lines.Add(line);

        var profiling = Assert.Single(lines);
        Assert.Equal(time, profiling.TimestampUtc);
        Assert.Contains("Process Profiling", profiling.Text);
        Assert.Contains("4,194,304", profiling.Text);
        Assert.Contains("TID: 4321", profiling.Text);
        // The capture has no process or string table, which the load reports instead of failing.
        Assert.Contains(warnings.Warnings, w => w.Contains("process table"));
    }
}
