using System.Globalization;

namespace Garneno.App.Bench;

/// <summary>
/// The load bench's deterministic defaults and CLI parsing. Every size is explicit so a
/// number is reproducible from the printed config; every field has a working default, so
/// <c>--loadbench</c> alone is a complete run. <c>--flag value</c> pairs only (no inline <c>--flag=value</c>
/// form; an unrecognized flag is a hard <see cref="FormatException"/>, because a typo'd flag
/// silently running with defaults would produce a number the reader trusts and should not).
/// "fake"/"real" lexemes select the real-vs-fake LLM.
/// </summary>
/// <param name="SynthFiles">Synthetic file count; default 60.</param>
/// <param name="SynthShapes">Distinct column shapes (headers); default 6.</param>
/// <param name="SynthBytesPerFile">Target size per synthetic file; default 256 KiB = 0.25 MiB (with 60 files, 15 MiB total).</param>
/// <param name="SynthSeed">Generation seed; default 42.</param>
/// <param name="Directory">The ONE directory everything runs over; <c>null</c> ⇒ a temp directory generated at run time.</param>
/// <param name="Latencies">The <c>--latency</c> flag (detection / synthesize / first-pass group seams; all default zero).</param>
/// <param name="Parallelism"><c>null</c> ⇒ the default; <c>--parallelism N</c> (N &gt;= 1) sets it explicitly.</param>
/// <param name="Warm">The <c>--warm</c> flag: adds the warm-restart arms.</param>
/// <param name="WarmExpectPrimed">The <c>--warm-expect-primed</c> flag: asserts the warm arms resolved primed. Requires <c>--warm</c>.</param>
/// <param name="JsonPath">When set, the machine record is written there, in addition to stdout.</param>
/// <param name="UseRealLlm"><c>--llm real</c> selects the real provider; <c>--llm fake</c> the injected fake.</param>
/// <param name="Objective">The <c>--objective</c> value; <c>null</c> ⇒ the default objective.</param>
internal sealed record LoadBenchOptions(
    int SynthFiles,
    int SynthShapes,
    long SynthBytesPerFile,
    int SynthSeed,
    string? Directory,
    BenchFakeLlmLatencies Latencies,
    int? Parallelism,
    bool Warm,
    bool WarmExpectPrimed,
    string? JsonPath,
    bool UseRealLlm,
    string? Objective = null)
{
    /// <summary>The shipped defaults — identical to what running <c>--loadbench</c> with no other args uses, so the printed reproduction line is always complete.</summary>
    public static LoadBenchOptions Defaults { get; } = new(
        SynthFiles: 60,
        SynthShapes: 6,
        SynthBytesPerFile: 262144,
        SynthSeed: 42,
        Directory: null,
        Latencies: BenchFakeLlmLatencies.None,
        Parallelism: null,
        Warm: false,
        WarmExpectPrimed: false,
        JsonPath: null,
        UseRealLlm: false,
        Objective: null);

    /// <summary>Parse the load bench's own arguments (everything after <c>--loadbench</c>).</summary>
    /// <exception cref="FormatException">An unrecognized flag or a malformed number.</exception>
    public static LoadBenchOptions Parse(string[] args)
    {
        ArgumentNullException.ThrowIfNull(args);
        // Each flag rebuilds the record from the current value, so a repeated flag wins by
        // position. For example, "--synth files=10 --synth files=20" ends with 20 files.
        var options = Defaults;
        for (var i = 0; i < args.Length; i++)
        {
            var token = args[i];
            // The sentinel is skipped wherever it appears, so callers can pass the full argument
            // list or just the tail.
            if (token.Equals("--loadbench", StringComparison.OrdinalIgnoreCase)) continue; // the entry-point sentinel
            if (token.Equals("--synth", StringComparison.OrdinalIgnoreCase))
                options = ParseSynth(options, TakeValue(args, ref i, "--synth"));
            else if (token.Equals("--dir", StringComparison.OrdinalIgnoreCase))
                options = options with { Directory = TakeValue(args, ref i, "--dir") };
            else if (token.Equals("--latency", StringComparison.OrdinalIgnoreCase))
                options = ParseLatency(options, TakeValue(args, ref i, "--latency"));
            else if (token.Equals("--parallelism", StringComparison.OrdinalIgnoreCase))
                options = options with { Parallelism = ParsePositiveInt(TakeValue(args, ref i, "--parallelism"), "--parallelism") };
            else if (token.Equals("--warm", StringComparison.OrdinalIgnoreCase))
                options = options with { Warm = true };
            else if (token.Equals("--warm-expect-primed", StringComparison.OrdinalIgnoreCase))
                options = options with { WarmExpectPrimed = true };
            else if (token.Equals("--json", StringComparison.OrdinalIgnoreCase))
                options = options with { JsonPath = TakeValue(args, ref i, "--json") };
            else if (token.Equals("--objective", StringComparison.OrdinalIgnoreCase))
                options = options with { Objective = TakeValue(args, ref i, "--objective") };
            else if (token.Equals("--llm", StringComparison.OrdinalIgnoreCase))
            {
                var llm = TakeValue(args, ref i, "--llm");
                // The lexeme is matched without regard to case, so "Real" and "REAL" both select
                // the real provider.
                options = llm.ToUpperInvariant() switch
                {
                    "REAL" => options with { UseRealLlm = true },
                    "FAKE" => options with { UseRealLlm = false },
                    _ => throw new FormatException($"--llm accepts 'fake' or 'real', got '{llm}'."),
                };
            }
            else
                throw new FormatException($"unrecognized argument '{token}' (flags: --synth, --dir, --latency, --parallelism, --warm, --warm-expect-primed, --json, --llm, --objective).");
        }
        // This check runs after the loop, so flag order does not matter: "--warm-expect-primed
        // --warm" is accepted.
        if (options.WarmExpectPrimed && !options.Warm)
            throw new FormatException("--warm-expect-primed requires --warm.");
        return options;
    }

    /// <summary>The next token after <paramref name="flag"/> — which must exist and must not itself look like a flag (<c>--dir --json x</c> is an error, not a directory named <c>--json</c>).</summary>
    private static string TakeValue(string[] args, ref int i, string flag)
    {
        // A following token that starts with "--" counts as the next flag, not a value. So a value
        // that really begins with two dashes can't be passed, and "--dir --json x" fails here
        // instead of making a directory named --json.
        if (i + 1 >= args.Length || args[i + 1].StartsWith("--", StringComparison.Ordinal))
            throw new FormatException($"{flag} requires a value.");
        i++;
        return args[i];
    }

    /// <summary>Comma-separated <c>files=N,shapes=N,seed=N,kib=K,mib=M</c>; unknown keys are a hard error (a typo must not silently run defaults).</summary>
    private static LoadBenchOptions ParseSynth(LoadBenchOptions options, string spec)
    {
        // Empty segments are dropped, so "files=10,,seed=3" and a trailing comma parse cleanly. A
        // spec of only commas leaves the options unchanged.
        foreach (var part in spec.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var (key, value) = SplitPair(part, "--synth");
            options = key.ToUpperInvariant() switch
            {
                "FILES" => options with { SynthFiles = ParsePositiveInt(value, "--synth files") },
                "SHAPES" => options with { SynthShapes = ParsePositiveInt(value, "--synth shapes") },
                "SEED" => options with { SynthSeed = ParseInt(value, "--synth seed") },
                "KIB" => options with { SynthBytesPerFile = ParseInt(value, "--synth kib") * 1024L },
                "MIB" => options with { SynthBytesPerFile = ParseInt(value, "--synth mib") * 1024L * 1024L },
                _ => throw new FormatException($"--synth: unknown key '{key}' (files/shapes/seed/kib/mib)."),
            };
        }
        return options;
    }

    /// <summary>Comma-separated <c>detect=MS,synth=MS,group=MS</c>.</summary>
    private static LoadBenchOptions ParseLatency(LoadBenchOptions options, string spec)
    {
        // The fold starts from the current latencies, not from zero. A later "--latency group=5"
        // keeps a detect value set by an earlier flag.
        var latencies = options.Latencies;
        foreach (var part in spec.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var (key, value) = SplitPair(part, "--latency");
            // Zero is allowed and means no added delay. For example, detect=1500 becomes a 1.5
            // second detection delay.
            var delay = TimeSpan.FromMilliseconds((long)ParseInt(value, "--latency"));
            latencies = key.ToUpperInvariant() switch
            {
                "DETECT" => latencies with { Detection = delay },
                "SYNTH" => latencies with { Synthesis = delay },
                "GROUP" => latencies with { FirstPass = delay },
                _ => throw new FormatException($"--latency: unknown key '{key}' (detect/synth/group)."),
            };
        }
        return options with { Latencies = latencies };
    }

    private static (string Key, string Value) SplitPair(string part, string flag)
    {
        var at = part.IndexOf('=', StringComparison.Ordinal);
        // The pair is rejected when the '=' is missing, comes first, or comes last, so both the
        // key and the value are non-empty. Only the first '=' splits the pair, so any later '='
        // stays in the value.
        if (at <= 0 || at == part.Length - 1) throw new FormatException($"{flag}: expected key=value, got '{part}'.");
        return (part[..at], part[(at + 1)..]);
    }

    /// <summary>
    /// A sign is accepted by the number style, but a negative result is rejected, as is anything
    /// outside the int range.
    /// </summary>
    private static int ParseInt(string value, string flag) =>
        int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n >= 0
            ? n
            : throw new FormatException($"{flag}: expected a non-negative integer, got '{value}'.");

    /// <summary>
    /// Zero is rejected here, unlike in ParseInt. The file count, shape count and parallelism must
    /// each be at least 1.
    /// </summary>
    private static int ParsePositiveInt(string value, string flag) =>
        int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n >= 1
            ? n
            : throw new FormatException($"{flag}: expected a positive integer (>= 1), got '{value}'.");
}
