using System.Globalization;
using System.Text;
using Avalonia;
using Garneno.App.Diagnostics;
using Garneno.App.Services;
using Garneno.Llm;
using Garneno.Llm.Anthropic;
using Garneno.Llm.ModelCatalog;
using Garneno.Llm.Models;
using Garneno.Privacy;
using Garneno.Privacy.Llm;
using Garneno.Storage.Credentials;
using Garneno.Storage.Memory;
using Garneno.Storage.Settings;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Garneno.App;

/// <summary>
/// Application entry point. Configures DI + host + Avalonia and runs the GUI.
/// Avalonia's <see cref="ClassicDesktopStyleApplicationLifetimeExtensions.StartWithClassicDesktopLifetime"/> blocks the
/// calling thread until the app exits.
/// </summary>
internal static partial class Program
{
    /// <summary>
    /// Set only by ConfigureGarnenoServices when both --logFolder and --scrub are given. Otherwise
    /// they stay null and the banner is built without them.
    /// </summary>
    private static Garneno.Privacy.ITokenizationService? bannerScrubTokens;
    private static Garneno.Privacy.TokenizationPolicy? bannerScrubPolicy;
    private static Garneno.Privacy.TokenMap? bannerScrubMap;
    /// <summary>
    /// Written by ResolveDiagnosticsCapturePolicy and read right after it in
    /// ConfigureGarnenoServices.
    /// </summary>
    private static bool tempFileLoggingEnabledAtStartup;

    /// <summary>The built host, exposed for the UI MVVM bootstrap and tests to resolve services from.</summary>
    public static IHost? AppHost { get; private set; }

    /// <summary>Root <see cref="IServiceProvider"/> for DI scopes (analysis services per tab, etc.). Set next to <see cref="AppHost"/>.</summary>
    public static IServiceProvider? Services { get; private set; } = null;

    /// <summary>Optional folder for persistent file logging; null = no file log.</summary>
    public static string? LogFolder { get; private set; }

    internal static void SetLogFolderForSelfTest(string? value)
    {
        LogFolder = value;
    }

    /// <summary>When true, file log lines and audit entries are tokenized by the privacy
    /// scrubber before they reach disk.</summary>
    public static bool ScrubSensitive { get; private set; }

    /// <summary>Parsed startup arguments for the GUI run.</summary>
    public static StartupArguments StartupArgs { get; private set; } = null!;

    /// <summary>Bounded ring-buffer logger provider. Null when capture is disabled or the policy has no positive line cap.</summary>
    internal static RingBufferLoggerProvider? DebugLogRing { get; private set; }

    /// <summary>The whole-session temp debug log provider; the crash writer references
    /// its active log file.</summary>
    internal static TempFileDebugLoggerProvider? TempDebugLog { get; private set; }

    /// <summary>Per-instance stamp + identity, built once from
    /// <see cref="TimeProvider.System"/> and <see cref="Environment.ProcessId"/>; the crash log,
    /// audit segments and recovery state are stamped from it.</summary>
    internal static Core.Diagnostics.IInstanceIdentity Identity => IdentityLazy.Value;

    /// <summary>Diagnostics capture policy resolved from settings before the host's logging
    /// providers are registered.</summary>
    internal static DiagnosticsCapturePolicy CapturePolicy { get; private set; }
        = DiagnosticsCapturePolicy.Standard;

    /// <summary>
    /// ExecutionAndPublication: crash handlers on other threads may read Identity first, and only
    /// one instance may ever be created. This keeps the same stamp on the crash log, audit segments
    /// and recovery state.
    /// </summary>
    private static readonly Lazy<Core.Diagnostics.InstanceIdentity> IdentityLazy =
        new(() => new Core.Diagnostics.InstanceIdentity(TimeProvider.System, Environment.ProcessId),
            LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>
    /// On Windows, Avalonia's UI thread needs a single-threaded apartment for COM-based features
    /// such as the clipboard and drag-and-drop.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        // Synchronous parse only — CLI flags need to be in static fields BEFORE host
        // build so any service constructor that reads them (e.g. file-sink directory
        // path) sees the right value.
        LogFolder = ParseLogFolder(args);
        ScrubSensitive = ParseScrubSensitive(args);

        // One-shot edition-move migration — before ANY storage class is
        // constructed below.
        EditionMigration.MigrateIfNeeded();

        // Headless self-test: exits before Avalonia starts.
        if (Array.Exists(args, a => string.Equals(a, "--selftest", StringComparison.OrdinalIgnoreCase)))
        {
            // Sync Main: drive the async self-test synchronously on the calling thread.
            Environment.Exit(SelfTest.RunAsync(LogFolder, ScrubSensitive).GetAwaiter().GetResult());
            return;
        }

        // Headless update probe: runs one update check against the production DI graph.
        if (Array.Exists(args, a => string.Equals(a, "--check-updates-now", StringComparison.OrdinalIgnoreCase)))
        {
            // Each headless command builds its own host from the production graph but never starts
            // it. Hosted services such as the syslog ring governor, metrics collector and watchdog
            // therefore do not run; only resolved services are used. The command's result becomes
            // the process exit code.
            Environment.Exit(Garneno.App.UpdateCheck.CheckUpdatesNowCommand.RunAsync(
                Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder(args)
                    .ConfigureGarnenoServices()
                    .Build().Services,
                default).GetAwaiter().GetResult());
            return;
        }

        // Headless: analyze one file.
        var analyzeIdx = Array.FindIndex(args, a => string.Equals(a, "--analyze", StringComparison.OrdinalIgnoreCase));
        // Branches are checked in source order and each one exits, so when several command flags
        // are given the earliest branch wins. --selftest beats all of them.
        if (analyzeIdx >= 0)
        {
            // The path is the token right after the flag, taken as is even if it starts with "--".
            // When there is no such token, the exit code is 2.
            if (analyzeIdx + 1 >= args.Length)
            {
                Console.Error.WriteLine("--analyze requires a file path: --analyze <file>");
                Environment.Exit(2);
                return;
            }
            Environment.Exit(AnalyzeCommand.RunAsync(
                Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder(args)
                    .ConfigureGarnenoServices()
                    .Build().Services,
                args[analyzeIdx + 1]).GetAwaiter().GetResult());
            return;
        }

        // Headless: Windows event-log diagnostics.
        if (Array.Exists(args, a => string.Equals(a, "--diagnose-eventlogs", StringComparison.OrdinalIgnoreCase)))
        {
            Environment.Exit(DiagnoseEventLogsCommand.RunAsync(
                Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder(args)
                    .ConfigureGarnenoServices()
                    .Build().Services).GetAwaiter().GetResult());
            return;
        }

        // Headless: load diagnostics for the files following the flag.
        var loadIdx = Array.FindIndex(args, a => string.Equals(a, "--diagnose-load", StringComparison.OrdinalIgnoreCase));
        if (loadIdx >= 0)
        {
            // Files are the tokens after the flag, up to the next token starting with "--". For
            // "--diagnose-load a.log b.log --logFolder x" that is a.log and b.log. The array is
            // empty when the flag comes last or is followed directly by another option.
            var loadFiles = args.Skip(loadIdx + 1).TakeWhile(a => !a.StartsWith("--", StringComparison.Ordinal)).ToArray();
            Environment.Exit(DiagnoseLoadCommand.RunAsync(
                Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder(args)
                    .ConfigureGarnenoServices()
                    .Build().Services,
                loadFiles).GetAwaiter().GetResult());
            return;
        }

        // Headless: memory budget benchmark.
        if (Array.FindIndex(args, a => string.Equals(a, "--membench", StringComparison.OrdinalIgnoreCase)) >= 0)
        {
            Environment.Exit(MemoryBudgetBenchCommand.RunAsync(
                Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder(args)
                    .ConfigureGarnenoServices()
                    .Build().Services, args).GetAwaiter().GetResult());
            return;
        }

        // Headless load benchmark; exits before any Avalonia/host startup.
        if (Array.Exists(args, a => string.Equals(a, "--loadbench", StringComparison.OrdinalIgnoreCase)))
        {
            // Unlike the commands above, it builds no host here and receives only the raw
            // arguments.
            Environment.Exit(Garneno.App.Bench.LoadBenchCommand.RunAsync(args).GetAwaiter().GetResult());
            return;
        }

        // Parse the full set of startup arguments before Avalonia's own arg parser
        // sees them — `StartWithClassicDesktopLifetime(args)` consumes whatever it
        // doesn't recognise as Avalonia flags, so we can't lean on that to pass our
        // own positionals through.
        StartupArgs = StartupArguments.Parse(args);

        // Record crashes and unobserved task faults in the crash log, prune old crash
        // logs, then build the DI host before Avalonia starts.
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        // Registered before the host is built so faults during DI construction and host start are
        // recorded. Until ConfigureGarnenoServices runs, DebugLogRing and TempDebugLog are null,
        // and an entry holds only the header, banner and exception. Headless commands exit above
        // and never get these handlers.
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

        // The fallback folder must match the one WriteCrashEntry uses, or pruning looks somewhere
        // other than where crash logs are written. Pruning happens before this run writes any
        // crash entry.
        Garneno.App.Diagnostics.CrashLogFiles.PruneOldCrashLogs(LogFolder ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarnenoForVeeam"));

        // ConfigureGarnenoServices reads LogFolder and ScrubSensitive, which were set at the top
        // of Main.
        var host = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder(args)
            .ConfigureGarnenoServices()
            .Build();
        // Populate the public root IServiceProvider and the static AppHost accessor in lockstep.
        Services = host.Services;
        AppHost = host;
        // Resolving a logger creates the logger factory with every registered provider, including
        // the ring, temp and file providers.
        var logger = host.Services.GetRequiredService<ILogger<App>>();
        LogStarting(logger, "Garneno for Veeam",
            LogFolder ?? "(none)");
        // Runs after Build and before StartAsync. The scrub fields were filled while the logging
        // builder ran, so with --scrub the banner is tokenized with the file log's policy and map.
        DiagnosticBanner.EmitAndFlush(logger, host.Services,
            bannerScrubTokens, bannerScrubPolicy, bannerScrubMap, LogFolder);

        // Start the hosted services and wait for them before the UI comes up.
        var hostStart = host.StartAsync();
        // A hosted service that fails to start throws here, before any window exists, and reaches
        // the UnhandledException handler registered above.
        hostStart.GetAwaiter().GetResult();
        // Sweeps temp material (extracted archives, pasted logs, old spool segments) left by earlier
        // runs, in the background; it logs its own failures.
        _ = host.Services.GetRequiredService<Garneno.App.Operations.TempMaterialSweeper>().SweepAsync();

        // Hand off to Avalonia. Blocks until the user closes the last window.
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    [LoggerMessage(EventId = 1, Level = LogLevel.Information, Message = "{Product} starting — logFolder={LogFolder}")]
    private static partial void LogStarting(ILogger logger, string product, string logFolder);

    [LoggerMessage(EventId = 2, Level = LogLevel.Warning, Message = "Chain build: static model catalog unavailable; foreign-model classification degrades to id-family heuristics")]
    private static partial void LogChainOwnershipCatalogUnavailable(ILogger logger, Exception ex);

    [LoggerMessage(EventId = 3, Level = LogLevel.Information, Message = "Chain build: dropped {DroppedLinks} fallback-chain link(s) naming Anthropic or Gemini models; {Provider} is a free-form endpoint and runs only the model it was set up with")]
    private static partial void LogFreeFormChainLinksDropped(ILogger logger, int droppedLinks, string provider);

    /// <summary>Builds the Avalonia app configuration the desktop entry point runs.</summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UsePlatformDetect()
        .WithInterFont()
        .LogToTrace();

    /// <summary>Runs an audit-log mutation on the Avalonia UI thread, posting it there when
    /// called from another thread. Runs inline when no Avalonia application exists.</summary>
    internal static void MarshalAuditMutationToUiThread(Action mutation)
    {
        // Headless commands and tests have no Avalonia application, so the mutation runs on the
        // caller's thread.
        if (Avalonia.Application.Current is null)
        {
            mutation();
            return;
        }
        var dispatcher = Avalonia.Threading.Dispatcher.UIThread;
        // Already on the UI thread, so it runs inline and the change is applied before this call
        // returns.
        if (dispatcher.CheckAccess())
        {
            mutation();
            return;
        }
        // Post queues the mutation and returns at once. The mutation runs later on the UI thread,
        // and any exception from it surfaces there, not to this caller.
        dispatcher.Post(mutation);
    }

    /// <summary>
    /// Builds the per-call LLM chain from the current settings: the transport for the
    /// configured provider and model, wrapped by the fallback-chain executor, tokenization,
    /// activity recording, the app-wide concurrency gate and reachability tracking.
    /// </summary>
    private static ILLMProvider BuildLlmChain(IServiceProvider sp)
    {
        var credentialStore = sp.GetRequiredService<ICredentialStore>();
        // Runs inside the ReresolvingLlmProvider factory, so every rebuild loads settings fresh
        // and blocks on the load.
        var settings = sp.GetRequiredService<ISettingsStore>().LoadAsync(default).GetAwaiter().GetResult();
        // Resolve the credential by the provider's key slot.
        var apiKeyForProvider = LlmKeySlots.ForProvider(settings.LlmProviderType);
        // A missing secret becomes an empty key, and the transport is still built with it.
        var primaryApiKey = credentialStore.GetSecret(apiKeyForProvider) ?? string.Empty;

        // Provider↔model ownership guard: an adapter must never run a model it does not own.
        // Static-catalog unavailability is logged before falling back to id-family heuristics.
        ModelCatalog? ownershipCatalog = null;
        // Only InvalidOperationException is caught; any other loader failure propagates out of the
        // chain build. With a null catalog, ownership is classified by model-id family.
        try
        {
            ownershipCatalog = new ModelCatalogLoader().Load();
        }
        catch (InvalidOperationException ex)
        {
            LogChainOwnershipCatalogUnavailable(
                sp.GetRequiredService<ILoggerFactory>().CreateLogger("Garneno.App.Program"), ex);
        }

        var audit = sp.GetRequiredService<Core.Audit.IAuditLog>();
        var primaryModel = settings.LlmModel;
        // A blank model is never classified, since it already means the provider's default.
        if (!string.IsNullOrWhiteSpace(primaryModel)
            && ModelOwnership.Classify(ownershipCatalog, settings.LlmProviderType, primaryModel)
               == ModelOwnershipVerdict.Foreign)
        {
            // The audit append is not awaited, so the chain build does not wait for the write.
            _ = audit.AppendAsync(new Core.Audit.AuditEntry(
                DateTimeOffset.UtcNow, Category: "llm",
                Action: "foreign-model-unpinned",
                Subject: FormattableString.Invariant($"Configured model '{primaryModel}' belongs to another provider; using {settings.LlmProviderType}'s default"),
                Payload: new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["provider"] = settings.LlmProviderType,
                    ["model_id"] = primaryModel,
                    ["scope"] = "main-model",
                }), default);
            // A foreign id must not reach a request body; clearing it falls back to the
            // provider's default model.
            primaryModel = string.Empty;
        }
        // Per-job pins get the same guard independently of the main-model verdict above;
        // dropped pins are audited once here.
        var droppedForeignPins = new List<KeyValuePair<string, string>>();
        var purposeOverrides = BuildPurposeOverrides(settings, ownershipCatalog, settings.LlmProviderType, droppedForeignPins);
        foreach (var (pinName, pinnedModel) in droppedForeignPins)
        {
            _ = audit.AppendAsync(new Core.Audit.AuditEntry(
                DateTimeOffset.UtcNow, Category: "llm",
                Action: "foreign-model-unpinned",
                Subject: FormattableString.Invariant($"Job pin '{pinName}' → '{pinnedModel}' belongs to another provider; running unpinned on {settings.LlmProviderType}"),
                Payload: new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["provider"] = settings.LlmProviderType,
                    ["model_id"] = pinnedModel,
                    ["scope"] = pinName,
                }), default);
        }
        // Custom headers are looked up by the lower-cased provider type. An entry with no headers
        // counts as none, and customHeaders stays null.
        var key = settings.LlmProviderType.ToLowerInvariant();
        IReadOnlyList<KeyValuePair<string, string>>? customHeaders = null;
        if (settings.CustomHeadersByProvider.TryGetValue(key, out var headers) && headers.Count > 0)
        {
            customHeaders = headers.Select(h => new KeyValuePair<string, string>(h.Name, h.Value)).ToList();
        }
        // The same typed logger category is used whichever provider type is configured.
        ILLMProvider llm = sp.GetRequiredService<ILlmTransportFactory>()
            .Create(
                providerType: settings.LlmProviderType,
                apiKey: primaryApiKey,
                model: primaryModel,
                baseUrl: settings.LlmBaseUrl,
                purposeOverrides: purposeOverrides,
                customHeaders: customHeaders,
                logger: sp.GetRequiredService<ILoggerFactory>().CreateLogger<AnthropicProvider>(),
                modelRegistry: sp.GetRequiredService<IModelRegistry>(),
                auditLog: audit);

        // Per-purpose fallback chains: links naming a model the active provider does not
        // own are removed, and the count of dropped links is logged.
        var fallbackChains = ModelOwnership.FallbackChainsFor(
            ownershipCatalog, settings.LlmProviderType, settings.PurposeModelFallbackChain);
        // Configured links minus kept links. With chains of 3 and 1 links configured and 2 and 1
        // kept, droppedLinks is 1 and one line is logged.
        var droppedLinks = settings.PurposeModelFallbackChain.Values.Sum(chain => chain.Count)
                           - fallbackChains.Values.Sum(chain => chain.Count);
        if (droppedLinks > 0)
        {
            LogFreeFormChainLinksDropped(
                sp.GetRequiredService<ILoggerFactory>().CreateLogger("Garneno.App.Program"),
                droppedLinks,
                settings.LlmProviderType);
        }
        var fallbackLogger = sp.GetRequiredService<ILogger<FallbackChainExecutor>>();
        var executor = new FallbackChainExecutor(llm, fallbackChains, fallbackLogger);

        // Content-level privacy enforcement outside the executor — hops included — but
        // inside the activity recorder.
        var tokenizingProvider = new TokenizingLlmProvider(
            executor,
            sp.GetRequiredService<Garneno.Privacy.ITokenizationService>(),
            sp.GetRequiredService<Garneno.Privacy.ITokenizationPolicyProvider>(),
            sp.GetRequiredService<ILogger<TokenizingLlmProvider>>(),
            sp.GetRequiredService<ContextClaimedValues>());

        // Resulting nesting, outermost first: reachability probe, concurrency gate, activity
        // recorder, tokenizer, fallback executor, transport. The recorder also receives the
        // executor itself, not only its inner provider.
        var logging = new LlmActivityRecorder(
            tokenizingProvider,
            sp.GetRequiredService<Core.Audit.IAuditLog>(),
            sp.GetRequiredService<ILogger<LlmActivityRecorder>>(),
            executor,
            sp.GetRequiredService<Core.Diagnostics.ILlmCallSink>());

        // App-wide concurrency bound, OUTSIDE the whole per-call chain (tokenize → fallback
        // executor → activity logging), so a queued call's work all happens inside its slot.
        //
        // Reachability tracking is OUTSIDE even the gate: it observes the final outcome of
        // each call, never a call still queued for a slot.
        return new LlmReachabilityProbe(
            new BoundedLlmProvider(logging, sp.GetRequiredService<LlmConcurrencyGate>()),
            sp.GetRequiredService<ILlmReachabilityTracker>());
    }

    private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject need not be an Exception. In that case null is passed, and the entry
        // still records the kind and the terminating flag.
        WriteCrashEntry("UnhandledException", e.ExceptionObject as Exception, $"terminating={e.IsTerminating}");
    }

    /// <summary>Records an unobserved task fault in the crash log, then marks it observed.</summary>
    private static void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        WriteCrashEntry("UnobservedTaskException", e.Exception, null);
        // Marking the fault observed after the entry is written keeps the runtime from escalating
        // it when ThrowUnobservedTaskExceptions is on.
        e.SetObserved();
    }

    /// <summary>
    /// Appends one crash entry to the instance's crash log: timestamp, kind and detail, the
    /// diagnostic banner lines, the exception, the scrubbed debug-log ring tail and the active
    /// temp debug log path, then flushes the banner providers. Never throws — it is the last
    /// durability path and must not destabilize the crash it records.
    /// </summary>
    private static void WriteCrashEntry(string kind, Exception? ex, string? detail)
    {
        var folder = LogFolder ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarnenoForVeeam");
        try
        {
            Directory.CreateDirectory(folder);
            // Named from this instance's stamp, which is fixed for the process lifetime, so every
            // entry from one run goes to the same file.
            var path = Path.Combine(folder, CrashLogFiles.FileNameFor(Identity.Stamp));
            var sb = new StringBuilder();
            // UTC with a literal Z and invariant culture, so the timestamp format does not follow
            // the user's locale.
            sb.Append(DateTimeOffset.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture))
              .Append("Z [CRIT] ").Append(kind);
            if (detail is not null) sb.Append(" (").Append(detail).Append(')');
            sb.AppendLine();
            // Stamped banner lines — best-effort: a banner provider that
            // throws must not cost the exception text below.
            try
            {
                foreach (var line in DiagnosticBanner.Build(bannerScrubTokens, bannerScrubPolicy, bannerScrubMap, LogFolder))
                    sb.Append("  ").AppendLine(line);
            }
            // CA1031-allowed: banner is best-effort context.
            catch (Exception bannerFault) when (bannerFault is not OperationCanceledException)
            {
            }
            if (ex is not null) sb.AppendLine(ex.ToString());
            // Ring-buffer tail (bounded, scrubbed). StackOverflow/OOM are rethrown; any other
            // scrub failure degrades to a visible redaction marker.
            try
            {
                // Read once into a local, so the null check and the use see the same ring.
                var ring = DebugLogRing;
                if (ring is not null && ring.LineCount > 0)
                {
                    sb.AppendLine("  ── debug-log ring tail (scrubbed) ──");
                    // At most the last 200 ring lines, each passed through the scrubber before it
                    // is appended.
                    foreach (var l in CrashRingScrubber.ScrubTail(ring.Tail(200))) sb.Append("  ").AppendLine(l);
                }
            }
            catch (Exception scrubEx)
                when (scrubEx is not StackOverflowException && scrubEx is not OutOfMemoryException)
            {
                // Raw ring lines are never appended. A scrub failure leaves only this marker.
                sb.Append("  ").AppendLine("[REDACTED-scrub-error]");
            }
            // Session temp log reference: where the active whole-session log sits.
            try
            {
                var temp = TempDebugLog;
                if (temp is not null && temp.IsActive)
                {
                    var activePath = temp.CurrentLogFilePath;
                    if (activePath is not null)
                        sb.Append("  active temp debug log: ").AppendLine(activePath);
                }
            }
            catch (Exception tempEx)
                when (tempEx is not StackOverflowException && tempEx is not OutOfMemoryException) { }
            // The entry is built in memory and written in one append, so a failure in an optional
            // section above still keeps the header and exception.
            File.AppendAllText(path, sb.ToString(), Encoding.UTF8);
            // Flush the providers, not only the OS write.
            try { DiagnosticBanner.FlushAllProviders(Services); }
            // CA1031-allowed: best-effort flush at the last durability path.
            catch (Exception flushEx) when (flushEx is not OperationCanceledException) { }
        }
        // CA1031-allowed: THIS is the last durability path; it MUST NOT itself destabilize
        // the crash it records.
        catch (Exception persistEx) when (persistEx is not OperationCanceledException) { }
    }

    /// <summary>
    /// Resolves the diagnostics capture policy from settings.json under
    /// <paramref name="roamingRoot"/> before the logging providers are registered, and records
    /// whether the temp file log was enabled at startup. The memory budget is resolved through
    /// <see cref="MemoryBudgetProvider"/>. Any failure (no settings file yet, malformed JSON)
    /// yields <see cref="DiagnosticsCapturePolicy.Standard"/>.
    /// </summary>
    private static DiagnosticsCapturePolicy ResolveDiagnosticsCapturePolicy(string roamingRoot)
    {
        // Reset first, so any failure below leaves the temp file log off rather than keeping a
        // value from an earlier call.
        tempFileLoggingEnabledAtStartup = false;
        try
        {
            // Runs before DI and logging exist, so the store and the memory budget are built
            // directly, without loggers.
            var settings = new JsonFileSettingsStore(Path.Combine(roamingRoot, "settings.json"))
                .LoadAsync(default).GetAwaiter().GetResult();
            tempFileLoggingEnabledAtStartup = settings.DiagnosticsTempFileLoggingEnabled;
            var budget = new MemoryBudgetProvider(new PhysicalMemoryProbe());
            budget.Refresh(settings);
            return DiagnosticsCapturePolicy.Resolve(
                settings.DiagnosticsCaptureEnabled, settings.DiagnosticsBufferProfile,
                settings.AuditRetentionSessions, budget.Current.BudgetBytes);
        }
        catch (Exception ex)
            when (ex is not StackOverflowException and not OutOfMemoryException)
        {
            return DiagnosticsCapturePolicy.Standard;
        }
    }

    /// <summary>Returns the value following <c>--logFolder</c>, or null.</summary>
    private static string? ParseLogFolder(string[] args)
    {
        // Stops one short of the end, so a trailing --logFolder without a value returns null
        // instead of reading past the array. The first occurrence wins, and its value is taken
        // verbatim; for "--logFolder D:\logs --scrub" this returns D:\logs.
        for (var i = 0; i < args.Length - 1; i++)
        {
            if (args[i].Equals("--logFolder", StringComparison.OrdinalIgnoreCase))
                return args[i + 1];
        }
        return null;
    }

    /// <summary>True when any of <c>--scrubSensitive</c>, <c>--scrub-sensitive</c> or <c>--scrub</c> is present.</summary>
    internal static bool ParseScrubSensitive(string[] args)
    {
        foreach (var arg in args)
        {
            // Exact matches only, ignoring case; "--scrub=true" is not recognised.
            if (arg.Equals("--scrubSensitive", StringComparison.OrdinalIgnoreCase)
                || arg.Equals("--scrub-sensitive", StringComparison.OrdinalIgnoreCase)
                || arg.Equals("--scrub", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the per-purpose overrides: thinking budgets and efforts resolved through the
    /// shared <see cref="LlmEffortResolver"/>, plus the per-job model pins from settings.
    /// </summary>
    internal static PurposeOverrides BuildPurposeOverrides(AppSettings s)
        => BuildPurposeOverrides(s, catalog: null, activeProviderType: null, droppedForeignPins: null);

    /// <summary>
    /// Full build (see <see cref="BuildPurposeOverrides(AppSettings)"/>) with optional provider↔model
    /// ownership filtering: when <paramref name="activeProviderType"/> is set, per-job
    /// purpose pins naming a model the ACTIVE provider does not own are dropped, and each drop
    /// is returned as a (scope, modelId) pair — never stripped silently.
    /// </summary>
    internal static PurposeOverrides BuildPurposeOverrides(
        AppSettings s,
        ModelCatalog? catalog,
        string? activeProviderType,
        ICollection<KeyValuePair<string, string>>? droppedForeignPins)
    {
        ArgumentNullException.ThrowIfNull(s);
        var effort = LlmEffortResolver.ParseEffort(s.LlmReasoningEffort);
        // At "Max" (any case), only purposes with an explicit override are resolved. With an
        // override for a single purpose, only that purpose gets a budget and an effort entry. Any
        // other global value resolves every LlmPurpose.
        var resolveAllPurposes = !string.Equals(s.LlmReasoningEffort, "Max",
            StringComparison.OrdinalIgnoreCase);
        // At "Max" only purposes with an explicit override are pinned; otherwise every
        // LlmPurpose is resolved.
        var budgets = new Dictionary<string, int>(StringComparer.Ordinal);
        var thinkingEfforts = new Dictionary<string, LlmEffort>(StringComparer.Ordinal);
        foreach (var purpose in Enum.GetValues<LlmPurpose>())
        {
            // Overrides are looked up by enum member name, which is also the key for budgets and
            // efforts below.
            if (resolveAllPurposes || s.PurposeReasoningEffortOverrides.ContainsKey(purpose.ToString()))
            {
                var resolved = LlmEffortResolver.Resolve(purpose, effort, s.PurposeReasoningEffortOverrides);
                // A purpose that resolves to no effort gets budget 0 and no ThinkingEfforts entry.
                budgets[purpose.ToString()] = resolved is { } concrete
                    ? LlmEffortResolver.ToBudgetTokens(concrete)
                    : 0;
                if (resolved is { } resolvedEffort)
                    thinkingEfforts[purpose.ToString()] = resolvedEffort;
            }
        }

        // Per-job model pins the user set in Settings. Pins naming another provider's
        // model are dropped when an active provider is given.
        IReadOnlyDictionary<string, string> purposeModels = s.PurposeModelOverrides;
        // Without an active provider, the settings dictionary is passed on as is, with no
        // filtering.
        if (activeProviderType is not null)
        {
            var kept = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var kvp in s.PurposeModelOverrides)
            {
                // Empty pin values are never classified and are kept unchanged.
                if (!string.IsNullOrEmpty(kvp.Value)
                    && ModelOwnership.Classify(catalog, activeProviderType, kvp.Value)
                       == ModelOwnershipVerdict.Foreign)
                {
                    // Callers may pass a null collection to skip reporting drops.
                    droppedForeignPins?.Add(new KeyValuePair<string, string>(kvp.Key, kvp.Value));
                    continue;
                }
                kept[kvp.Key] = kvp.Value;
            }
            purposeModels = kept;
        }
        return new PurposeOverrides(purposeModels, budgets) { ThinkingEfforts = thinkingEfforts };
    }
}
