using System.Globalization;
using System.Text;

namespace Garneno.App.Bench;

/// <summary>
/// Writes a corpus of plain-text log files for bench analytics.
/// Pure ASCII lines, bounded columns, deterministic by seed — never
/// adversarial (huge token width, non-ASCII, invalid timestamps).
/// </summary>
internal static class BenchCorpusGenerator
{
    private static readonly string[] MonthNames =
    [
        "Jan", "Feb", "Mar", "Apr", "May", "Jun",
        "Jul", "Aug", "Sep", "Oct", "Nov", "Dec",
    ];

    /// <summary>
    /// Throws before touching the disk when any count is below its minimum; an existing directory
    /// is reused and same-named files are overwritten.
    /// </summary>
    public static BenchCorpus Generate(string directory, BenchCorpusOptions options)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentOutOfRangeException.ThrowIfLessThan(options.Files, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(options.Shapes, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(options.BytesPerFile, 64L);

        Directory.CreateDirectory(directory);

        var filePaths = new List<string>(options.Files);
        var searchTexts = new List<string>();
        var colors = new List<string>();

        // Search texts are ordered ip, user, fqdn per shape, so shape s owns indices 3s to 3s+2;
        // colors hold one marker per shape.
        for (var shape = 0; shape < options.Shapes; shape++)
        {
            searchTexts.Add(ShapeIp(shape));
            searchTexts.Add(ShapeUser(shape));
            searchTexts.Add(ShapeFqdn(shape));
            colors.Add(ShapeMarker(shape));
        }

        for (var fileIndex = 0; fileIndex < options.Files; fileIndex++)
        {
            // Files cycle through shapes, e.g. 5 files over 2 shapes give shapes 0,1,0,1,0.
            var shape = fileIndex % options.Shapes;
            var file = Path.Combine(directory,
                string.Create(CultureInfo.InvariantCulture, $"bench-{fileIndex:D4}-shape{shape}.log"));

            WriteFile(file, fileIndex, shape, options);
            filePaths.Add(file);
        }

        return new BenchCorpus(filePaths, searchTexts, colors);
    }

    internal static string ShapeMarker(int shape) =>
        string.Create(CultureInfo.InvariantCulture, $"bench_shape_{ShapeToken(shape)}");

    /// <summary>Per-shape base-26 letter token (a … z, aa …) — never a colliding modulus.</summary>
    internal static string ShapeToken(int shape)
    {
        // Bijective base-26: 0 is "a", 25 is "z", 26 is "aa", 27 is "ab", so distinct shapes never
        // share a token; eight chars cover every non-negative int.
        ArgumentOutOfRangeException.ThrowIfNegative(shape);
        Span<char> buffer = stackalloc char[8];
        var offset = buffer.Length;
        var current = shape;
        do
        {
            buffer[--offset] = (char)('a' + current % 26);
            // The minus one makes "aa" follow "z" instead of a second "a" with a leading zero
            // digit.
            current = current / 26 - 1;
        }
        while (current >= 0);
        return new string(buffer[offset..]);
    }

    internal static string ShapeIp(int shape) =>
        string.Create(CultureInfo.InvariantCulture, $"81.204.{shape % 250}.{1 + shape % 250}");

    internal static string ShapeUser(int shape) =>
        string.Create(CultureInfo.InvariantCulture, $"benchuser{shape}");

    internal static string ShapeFqdn(int shape) =>
        string.Create(CultureInfo.InvariantCulture, $"bench-host-{shape}.corp.local");

    private static void WriteFile(string path, int fileIndex, int shape,
        BenchCorpusOptions options)
    {
        // The seed is part of the data, not just the file order — a different
        // seed must produce a genuinely different corpus. The entropy draws the
        // timestamp gaps, the pids and the ports, while the byte budget stays
        // the binding constraint. Per-file streams keep the corpus stable under
        // file-count changes.
        var entropy = new XorShift(Mix(options.Seed, fileIndex));
        var host = string.Create(CultureInfo.InvariantCulture, $"bench-host-{shape}");
        var marker = ShapeMarker(shape);
        var ip = ShapeIp(shape);
        var user = ShapeUser(shape);
        var fqdn = ShapeFqdn(shape);

        // The extra 512 covers the last line, which may overshoot the budget; the Min keeps a huge
        // budget within int range.
        var builder = new StringBuilder(checked((int)Math.Min(
            options.BytesPerFile + 512, int.MaxValue)));
        // Files start an hour apart, e.g. file 2 starts at 1,780,007,200.
        var epochSeconds = 1_780_000_000L + fileIndex * 3600L;
        long written = 0;
        var line = 0;
        // At least one full line is always written, so each file ends up at or slightly above
        // BytesPerFile.
        while (written < options.BytesPerFile)
        {
            // Monotonic timestamps: 1-3s gaps keep timelines and rates non-degenerate.
            epochSeconds += 1 + (int)(entropy.Next() % 3);
            var stamp = DateTimeOffset.FromUnixTimeSeconds(epochSeconds);
            var pid = 100 + (int)(entropy.Next() % 900);
            var port = 1024 + (int)(entropy.Next() % 60000);
            // Every third line, from line 0 on, fails, giving a fixed 1:2 failed to accepted
            // ratio.
            var status = line % 3 == 0 ? "Failed" : "Accepted";

            var content = string.Create(CultureInfo.InvariantCulture,
                $"{MonthNames[stamp.Month - 1]} {stamp.Day,2} {stamp:HH:mm:ss} {host} {marker}[{pid}]: {status} password for {user} from {ip} port {port} ssh2 (gateway {fqdn}) seq={line}\n");
            builder.Append(content);
            // Byte count rather than char count, though lines are ASCII so both match.
            written += Encoding.UTF8.GetByteCount(content);
            line++;
        }

        // No BOM, so the file's first bytes are the first log line.
        File.WriteAllText(path, builder.ToString(), new UTF8Encoding(false));
    }

    /// <summary>
    /// splitmix64 finalizer over (seed, fileIndex). The
    /// result is forced non-zero — xorshift degenerates otherwise.
    /// </summary>
    private static ulong Mix(int seed, int fileIndex)
    {
        // Seed fills the high 32 bits and file index the low 32, so each (seed, file) pair maps to
        // a distinct input.
        var value = ((ulong)(uint)seed << 32) | (uint)fileIndex;
        value += 0x9E37_79B9_7F4A_7C15UL;
        value = (value ^ (value >> 30)) * 0xBF58_476D_1CE4_E5B9UL;
        value = (value ^ (value >> 27)) * 0x94D0_49BB_1331_11EBUL;
        value ^= value >> 31;
        return value == 0UL ? 1UL : value;
    }

    private struct XorShift(ulong state)
    {
        public ulong Next()
        {
            var x = state;
            x ^= x >> 12;
            x ^= x << 25;
            x ^= x >> 27;
            state = x;
            // The multiply scrambles the output only; the stored state stays the raw xorshift
            // value.
            return x * 2685821657736338717UL;
        }
    }
}
