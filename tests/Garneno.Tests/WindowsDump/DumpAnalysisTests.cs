/*
 * End-to-end tests of Windows crash-dump handling: finding dump files in folders, classifying them
 * by their header bytes, locating the cdb debugger, running it with a timeout, and parsing its
 * analysis output. A hand-built minidump passes through discovery, then DumpAnalyzer, which uses
 * the locator, the process runner and a temporary symbol store. The other tests check the skip
 * path when no debugger is found and that a hung debugger process is killed at the timeout.
 */
using System.Text;
using Garneno.WindowsDump;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Garneno.Tests.WindowsDump;

/// <summary>Discovery, the debugger runner and the analyzer, run end to end on the stand-in cdb in stubs/.</summary>
public class DumpAnalysisTests
{
    /// <summary>
    /// Walks up from the test binary folder until a parent holds a "stubs" folder, so such a folder
    /// must exist in some ancestor.
    /// </summary>
    internal static string Stubs()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir!.FullName, "stubs")))
        {
            dir = dir.Parent;
        }

        return Path.Combine(dir.FullName, "stubs");
    }

    /// <summary>A user-mode minidump: header, stream directory, exception stream and a two-module list.</summary>
    internal static byte[] Minidump(uint code, ulong address)
    {
        // Offsets in the file: the 32-byte header is followed by two 12-byte directory entries (32
        // + 24 = 56), then the 168-byte exception stream, then a 4-byte module count with two
        // 108-byte module records, and last the module names.
        const int directory = 32, exception = 56, modules = exception + 168, names = modules + 4 + 2 * 108;
        var app = Encoding.Unicode.GetBytes(@"C:\app\app.exe");
        var faulty = Encoding.Unicode.GetBytes(@"C:\app\faulty.dll");
        using var stream = new MemoryStream();
        using var w = new BinaryWriter(stream);
        // The header is four uints, two zero uints and a zero ulong, 32 bytes in all. Its third
        // and fourth values give the two directory entries and the directory offset.
        w.Write(0x504D444Du); w.Write(0xA793u); w.Write(2u); w.Write((uint)directory); w.Write(0u); w.Write(0u); w.Write(0UL);
        // Each directory entry is three uints: a kind, a size and an offset. The second entry's
        // size, 4 + 2 * 108, covers the count and both module records.
        w.Write(6u); w.Write(168u); w.Write((uint)exception);
        w.Write(4u); w.Write(4u + 2 * 108); w.Write((uint)modules);
        // Thread id 0x1a2b is reported later as "00001a2b". The fields written here fill 32 bytes,
        // and zero padding brings the stream to its 168-byte size.
        w.Write(0x1a2bu); w.Write(0u); w.Write(code); w.Write(0u); w.Write(0UL); w.Write(address); w.Write(new byte[168 - 32]);
        w.Write(2u);
        // Each module record gives the base address, the size, two zero fields and the offset of
        // the name, then pads to 108 bytes.
        void Module(ulong baseAddress, uint size, int nameRva)
        {
            w.Write(baseAddress); w.Write(size); w.Write(0u); w.Write(0u); w.Write((uint)nameRva); w.Write(new byte[108 - 24]);
        }

        Module(0x400000, 0x10000, names);
        // The second name starts after the first name's 4-byte length prefix and its UTF-16 bytes.
        // The fault address 0x7ff01234 lies inside this module's range 0x7ff00000 to 0x7ff20000,
        // at offset 0x1234, which gives "faulty+0x1234".
        Module(0x7ff00000, 0x20000, names + 4 + app.Length);
        // Each name is written as its byte length followed by its UTF-16 bytes, at the offsets the
        // module records point to.
        w.Write((uint)app.Length); w.Write(app); w.Write((uint)faulty.Length); w.Write(faulty);
        w.Flush();
        return stream.ToArray();
    }

    [Fact]
    public async Task Discovered_minidump_is_analyzed_through_the_runner_and_parsed()
    {
        var folder = Directory.CreateTempSubdirectory("dumps-").FullName;
        // The "<process>.<pid>.dmp" file name is what the test expects discovery to classify as an
        // application crash dump.
        File.WriteAllBytes(Path.Combine(folder, "app.exe.1234.dmp"), Minidump(0xC0000005, 0x7ff01234));

        // The predicate keeps only dumps under this test's temporary folder.
        var dump = Assert.Single(await new WindowsDumpDiscoveryService([folder]).DiscoverAsync(),
            d => d.FilePath.StartsWith(folder, StringComparison.Ordinal));
        Assert.Equal(DumpKind.AppCrashDump, dump.Kind);

        // The locator searches only the stubs folder, so the cdb found there is the one that runs.
        var analyzer = new DumpAnalyzer(
            new WindowsDebuggerLocator([Stubs()]), new CdbProcessRunner(), new TempSymbolStoreFactory(NullLoggerFactory.Instance));
        var result = await analyzer.AnalyzeAsync(dump, SymbolStoreOptions.Default);

        Assert.Null(result.SkipReason);
        Assert.Equal(("0xc0000005", "Access violation"), (result.ExceptionCode, result.ExceptionName));
        Assert.Equal(("app.exe", "faulty.dll", "faulty+0x1234"), (result.ProcessName, result.FaultingModule, result.SymbolName));
        Assert.Equal("00001a2b", result.FaultingThreadId);
        Assert.Equal(["000000007ff01234 faulty+0x1234"], result.StackFrames);
        // The raw analysis text must show a "srv*" symbol search path, which comes from the
        // temporary symbol store.
        Assert.Contains("Symbol search path is: srv*", result.RawAnalyzeText);
        Assert.Empty(result.Warnings);
    }

    [Fact]
    public async Task No_debugger_gives_the_install_hints_and_a_skip()
    {
        // A new empty folder gives the locator nowhere to find a debugger.
        var empty = Directory.CreateTempSubdirectory("no-cdb-").FullName;
        var locator = new WindowsDebuggerLocator([empty]);
        var availability = await locator.LocateAsync();

        Assert.False(availability.IsInstalled);
        Assert.Null(availability.Location);
        // The platform flag follows the operating system, whether or not a debugger was found.
        Assert.Equal(OperatingSystem.IsWindows(), availability.IsSupportedPlatform);
        Assert.False(string.IsNullOrWhiteSpace(availability.WinGetCommand) || string.IsNullOrWhiteSpace(availability.DownloadUrl));

        // This dump file is never created, because the test only checks the skip reason, which
        // must include the winget install command.
        var dump = new DumpFileInfo(Path.Combine(empty, "x.dmp"), DumpKind.AppCrashDump, 0, DateTimeOffset.UtcNow);
        var result = await new DumpAnalyzer(locator, new CdbProcessRunner(), new TempSymbolStoreFactory(NullLoggerFactory.Instance))
            .AnalyzeAsync(dump, SymbolStoreOptions.Default);
        Assert.Contains(availability.WinGetCommand, result.SkipReason);
    }

    [Fact]
    public async Task A_debugger_that_hangs_is_killed_at_the_timeout()
    {
        // The fake debugger is a shell script, so this test only runs on Unix-like systems.
        if (OperatingSystem.IsWindows()) return;
        var hanging = Path.Combine(Directory.CreateTempSubdirectory("hang-").FullName, "cdb");
        File.WriteAllText(hanging, "#!/bin/sh\nsleep 30\n");
        // The script needs the owner execute bit, or the runner cannot start it.
        File.SetUnixFileMode(hanging, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        var started = DateTime.UtcNow;
        // A 300 ms timeout against a script that sleeps for 30 seconds.
        var run = await new CdbProcessRunner().RunAsync(new DebuggerRunRequest(hanging, "x.dmp", "!analyze -v", "", TimeSpan.FromMilliseconds(300)));

        Assert.True(run.TimedOut);
        // Returning well under 10 seconds proves the runner killed the process instead of waiting
        // for it to exit.
        Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// Only the first bytes decide the kind. An unrelated 8-byte header and a header that is too
    /// short both give Unknown.
    /// </summary>
    [Theory]
    [InlineData("MDMP\x93\xa7\0\0", DumpKind.UserModeMinidump)]
    [InlineData("PAGEDU64", DumpKind.WindowsKernelDump)]
    [InlineData("PAGEDUMP", DumpKind.WindowsKernelDump)]
    [InlineData("PAGEFILE", DumpKind.Unknown)]
    [InlineData("MD", DumpKind.Unknown)]
    public void Header_classifies_user_and_kernel_dumps(string header, DumpKind expected) =>
        Assert.Equal(expected, DumpFileProbe.ClassifyHeader(Encoding.Latin1.GetBytes(header)));
}
