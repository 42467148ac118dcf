/*
 * Writes a minimal exported Windows event log by hand and reads it back through FormatDetector,
 * EvtxParser, EvtxChannelProbe and ExportedEvtxEventLogSource, with no Windows API involved.
 * BuildEventLog lays out a file header, one chunk and one record. ChunkWriter emits the record
 * body by advancing one shared position through the chunk buffer, so the order of its calls is the
 * order of the bytes.
 */
using System.Text;
using Garneno.Core.EventLogs;
using Garneno.Core.Models;
using Garneno.Core.Parsing;
using Garneno.Core.Parsing.Evtx;
using Xunit;

namespace Garneno.Tests.Parsing;

public class EvtxTests
{
    [Fact]
    public async Task ExportedEventLogIsReadWithoutTheWindowsApi()
    {
        using var dir = new LogFormatTests.TempDir();
        var written = new DateTimeOffset(2024, 3, 5, 10, 20, 30, TimeSpan.Zero);
        var path = Path.Combine(dir.Path, "Security.evtx");
        await File.WriteAllBytesAsync(path, BuildEventLog(written));

        Assert.Equal("evtx", await new FormatDetector().DetectAsync(path));
        var warnings = new ParseWarningCollector();
        var lines = new List<LogLine>();
        await foreach (var line in new EvtxParser().ParseAsync(path, Guid.NewGuid(), warnings))
            lines.Add(line);

        var ev = Assert.Single(lines);
        Assert.Equal(written, ev.TimestampUtc);
        // Level 2 in the record maps both to Severity.Error and to the Level=Error text.
        Assert.Equal(Severity.Error, ev.Severity);
        Assert.Contains("EventID=4625 Provider=Microsoft-Windows-Security-Auditing Level=Error", ev.Text);
        Assert.Contains("bob", ev.Text);
        Assert.Empty(warnings.Warnings);
        var probe = await EvtxChannelProbe.ProbeAsync(path);
        Assert.Equal("Security", probe!.DominantChannel);
        Assert.Equal(["Microsoft-Windows-Security-Auditing"], probe.Providers);

        // The OS event logs wizard reads a picked export through the event-log source, inside its window only.
        var source = new ExportedEvtxEventLogSource(new LinuxEventLogSource(new ProcessRunner()));
        var descriptor = ExportedEvtxEventLogSource.CreateDescriptor(path);
        Assert.True(source.Owns(descriptor));
        async Task<int> CountAsync(EventTimeWindow window)
        {
            var count = 0;
            await foreach (var _ in source.ReadAsync(descriptor, window, Guid.NewGuid()))
                count++;
            return count;
        }

        // The record's written time lies inside the first window and an hour before the second, so
        // the counts are 1 and 0.
        Assert.Equal(1, await CountAsync(EventTimeWindow.Custom(written.AddHours(-1), written.AddHours(1))));
        Assert.Equal(0, await CountAsync(EventTimeWindow.Custom(written.AddHours(1), written.AddHours(2))));
    }

    /// <summary>One 64 KiB chunk holding one record: Event/System(Provider, EventID, Level, Channel)/EventData(Data).</summary>
    private static byte[] BuildEventLog(DateTimeOffset written)
    {
        var chunk = new byte[65536];
        "ElfChnk\0"u8.CopyTo(chunk);
        // The record starts at chunk offset 512, and its first 24 bytes are the header filled in
        // below, so the body begins at 536.
        var w = new ChunkWriter(chunk, 512 + 24);
        w.Bytes(0x0F, 0x01, 0x01, 0x00);
        w.Open("Event");
        w.Open("System");
        w.Open("Provider", ("Name", "Microsoft-Windows-Security-Auditing"), empty: true);
        w.Leaf("EventID", "4625");
        w.Leaf("Level", "2");
        w.Leaf("Channel", "Security");
        w.Bytes(0x04);
        w.Open("EventData");
        w.Open("Data", ("Name", "TargetUserName"));
        w.Bytes(0x05, 0x01); w.Utf16("bob"); w.Bytes(0x04);
        // Closes EventData and then Event, each with 0x04 as Leaf uses for its own element, then
        // writes a final 0x00.
        w.Bytes(0x04, 0x04, 0x00);

        // The record size spans from its start at 512 to the current position, plus the 4-byte
        // size copy written after the body.
        var size = w.Position - 512 + 4;
        BitConverter.TryWriteBytes(chunk.AsSpan(512), 0x00002A2Au);
        BitConverter.TryWriteBytes(chunk.AsSpan(516), (uint)size);
        BitConverter.TryWriteBytes(chunk.AsSpan(520), 1L);
        BitConverter.TryWriteBytes(chunk.AsSpan(528), written.UtcDateTime.ToFileTimeUtc());
        BitConverter.TryWriteBytes(chunk.AsSpan(w.Position), (uint)size);
        // The chunk header field at 48 gets the offset just past the only record.
        BitConverter.TryWriteBytes(chunk.AsSpan(48), (uint)(512 + size));

        // The chunk is placed after a 4096-byte file header that holds only its signature.
        var file = new byte[4096 + chunk.Length];
        "ElfFile\0"u8.CopyTo(file);
        chunk.CopyTo(file, 4096);
        return file;
    }

    private sealed class ChunkWriter(byte[] chunk, int position)
    {
        /// <summary>
        /// Position counts from the chunk start, so the offsets that Name writes are
        /// chunk-relative.
        /// </summary>
        public int Position { get; private set; } = position;

        public void Bytes(params byte[] bytes)
        {
            bytes.CopyTo(chunk, Position);
            Position += bytes.Length;
        }

        public void Utf16(string text)
        {
            // Writes a 16-bit character count and then UTF-16LE characters, with no terminator.
            Bytes(BitConverter.GetBytes((ushort)text.Length));
            Bytes(Encoding.Unicode.GetBytes(text));
        }

        /// <summary>An inline name: its own offset, then next-offset, hash, char count, chars and a NUL.</summary>
        private void Name(string name)
        {
            // Position + 4 is the first byte after this offset field, so the offset points at the
            // name bytes that follow it.
            Bytes(BitConverter.GetBytes(Position + 4));
            Bytes(new byte[6]);
            Bytes(BitConverter.GetBytes((ushort)name.Length));
            Bytes(Encoding.Unicode.GetBytes(name));
            Bytes(0, 0);
        }

        public void Open(string name, (string Name, string Value)? attribute = null, bool empty = false)
        {
            // The code writes 0x41 instead of 0x01 when an attribute follows the element name.
            Bytes(attribute is null ? (byte)0x01 : (byte)0x41);
            Bytes(new byte[4]);
            Name(name);
            if (attribute is { } a)
            {
                Bytes(new byte[4]);
                Bytes(0x06);
                Name(a.Name);
                Bytes(0x05, 0x01);
                Utf16(a.Value);
            }
            // An empty element ends with 0x03 and needs no later 0x04; any other element stays
            // open until Leaf or an explicit 0x04 closes it.
            Bytes(empty ? (byte)0x03 : (byte)0x02);
        }

        public void Leaf(string name, string value)
        {
            Open(name);
            Bytes(0x05, 0x01);
            Utf16(value);
            Bytes(0x04);
        }
    }
}
