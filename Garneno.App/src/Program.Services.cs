/*
 * Builds the whole dependency-injection graph on a HostApplicationBuilder and returns the builder,
 * so Main can chain Build() onto it for the GUI run and for each headless command. It first
 * resolves the diagnostics capture policy from settings. It then sets up the logging providers,
 * and some of these instances are also published through Program's static fields (DebugLogRing,
 * TempDebugLog and the banner scrub fields) for the crash writer and the startup banner. Most
 * registrations are factories, so their services are built only on first resolution, and a factory
 * may request a type registered further down. Several concrete singletons are registered once and
 * re-exposed under extra interfaces through forwarding factories, so every interface shares one
 * instance. The LLM stack is a singleton ReresolvingLlmProvider that builds its chain through
 * BuildLlmChain, while analyzers, the chat agent and most view models are transient.
 */
using Garneno.Agent;
using Garneno.Agent.Analysis;
using Garneno.Agent.Tools;
using Garneno.App.Commands;
using Garneno.App.Diagnostics;
using Garneno.App.Logging;
using Garneno.App.Operations;
using Garneno.App.Services;
using Garneno.App.Services.Catalog;
using Garneno.App.Services.Diagnostics;
using Garneno.App.Services.Recovery;
using Garneno.App.UpdateCheck;
using Garneno.App.UpdateCheck.Install;
using Garneno.App.ViewModels;
using Garneno.Analytics;
using Garneno.Config;
using Garneno.Core.Analysis;
using Garneno.Core.IO;
using Garneno.Core.Network;
using Garneno.Core.Parsing;
using Garneno.Core.Sessions;
using Garneno.Core.Time;
using Garneno.Core.Timeline;
using Garneno.Correlation;
using Garneno.Export;
using Garneno.Llm;
using Garneno.Llm.Anthropic;
using Garneno.Llm.Gemini;
using Garneno.Llm.Knobs;
using Garneno.Llm.ModelCatalog;
using Garneno.Llm.ModelCatalog.OutOfBand;
using Garneno.Llm.Models;
using Garneno.Llm.OpenAiCompatible;
using Garneno.Llm.Pricing;
using Garneno.Privacy;
using Garneno.Privacy.Llm;
using Garneno.Projects;
using Garneno.Storage.Credentials;
using Garneno.Storage.Memory;
using Garneno.Storage.Settings;
using Garneno.Time;
using Garneno.WindowsDump;
using Garneno.Workflows;
using Garneno.Workflows.GlobalProtect;
using Garneno.Workflows.Veeam;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Console;
using NordeRix.Argus;

namespace Garneno.App;

internal static partial class Program
{
    /// <summary>
    /// Production DI graph shared by the GUI host and the headless commands. Resolves the
    /// diagnostics capture policy first, then wires logging (console, debug-log ring, temp
    /// session log, optional file log), storage, LLM chain, update checks, analyzers and view models.
    /// </summary>
    internal static HostApplicationBuilder ConfigureGarnenoServices(this HostApplicationBuilder builder, GarnenoDataRoots? dataRoots = null)
    {
        // Returns null when there is no Avalonia application, its lifetime is not a classic
        // desktop lifetime, or it has no main window yet, as in the headless commands. The
        // clipboard and redaction services get this as a delegate, so they look up the window each
        // time they need it rather than once when they are constructed.
        static Avalonia.Controls.TopLevel? MainWindowTopLevel() =>
            Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime { MainWindow: { } window }
                ? Avalonia.Controls.TopLevel.GetTopLevel(window)
                : null;

        // With no roots passed in, the production defaults are used. Both roots set every file
        // location below: roaming for settings and user lists, local for caches, audits, recovery
        // and the spool.
        var roots = dataRoots ?? GarnenoDataRoots.ProductionDefaults();
        // This has to run before AddLogging, because the ring's line and byte caps come from the
        // policy. As a side effect it also sets tempFileLoggingEnabledAtStartup, which is read a
        // few lines down. Any failure while reading settings yields
        // DiagnosticsCapturePolicy.Standard.
        CapturePolicy = ResolveDiagnosticsCapturePolicy(roots.RoamingRoot);
        // Stays null unless the ring is created inside the AddLogging callback. The
        // buffer-accounting factory captures this variable, so it registers the ring only if the
        // ring exists.
        RingBufferLoggerProvider? hostDebugLogRing = null;
        // Identity is a lazily built, thread-safe singleton. Every call to this method therefore
        // registers the same identity instance, and its stamp is shared by the audit log, recovery
        // and the crash log.
        var instanceIdentity = Identity;
        builder.Services.AddSingleton<Core.Diagnostics.IInstanceIdentity>(instanceIdentity);
        // The provider is created outside the logging callback so that the same instance can serve
        // as a logging provider, as the ITempDebugLogController registered below, and as
        // Program.TempDebugLog, which the crash writer uses to report the active log path.
        var tempDebugLog = new TempFileDebugLoggerProvider(null, null, instanceIdentity);
        TempDebugLog = tempDebugLog;
        // The temp file log starts enabled only when settings said so at startup. Otherwise it is
        // registered but stays off until something enables it through ITempDebugLogController.
        if (tempFileLoggingEnabledAtStartup)
        {
            tempDebugLog.SetEnabled(true);
        }

        // AddLogging runs this callback during the call itself, so DebugLogRing and
        // hostDebugLogRing are already assigned when the code after it executes.
        builder.Services.AddLogging(logging =>
        {
            logging.AddSimpleConsole();
            // The console shows only Information and above, whatever the other providers receive.
            logging.AddFilter<ConsoleLoggerProvider>(null, LogLevel.Information);
            // The ring exists only when capture is enabled and the policy allows at least one
            // line. With a zero or negative line cap no ring is created, and the crash writer
            // skips the ring tail.
            if (CapturePolicy.CaptureEnabled && CapturePolicy.LogRingMaxLines > 0)
            {
                var ring = new RingBufferLoggerProvider(CapturePolicy.LogRingMaxLines, CapturePolicy.LogRingMaxBytes, null);
                DebugLogRing = ring;
                hostDebugLogRing = ring;
                logging.AddProvider(ring);
                logging.AddFilter<RingBufferLoggerProvider>(null, LogLevel.Debug);
                // The most specific category prefix wins, so loggers under Garneno.Core.EventLogs
                // reach the ring at Information only, while every other category reaches it at
                // Debug.
                logging.AddFilter<RingBufferLoggerProvider>("Garneno.Core.EventLogs", LogLevel.Information);
            }
            else
            {
                // Resetting the static keeps DebugLogRing matching this configuration, so the
                // crash writer never tails a ring this graph does not own.
                DebugLogRing = null;
            }

            logging.AddProvider(tempDebugLog);
            logging.AddFilter<TempFileDebugLoggerProvider>(null, LogLevel.Debug);

            // A persistent file log is added only when --logFolder was passed. Main sets LogFolder
            // before calling this method.
            if (LogFolder is not null)
            {
                // With scrubbing on, file log lines are tokenized. The tokenization service, the
                // policy and the provider's shared map are kept in static fields so that the
                // banner and the crash entries tokenize values with the same mapping as the file
                // log.
                if (ScrubSensitive)
                {
                    ITokenizationService tokens = new TokenizationService();
                    var policy = TokenizationPolicy.CreateDefault();
                    var fileProvider = new ScrubbingFileLoggerProvider(LogFolder, tokens, policy, null);
                    logging.AddProvider(fileProvider);
                    bannerScrubTokens = tokens;
                    bannerScrubPolicy = policy;
                    bannerScrubMap = fileProvider.SharedMap;
                }
                else
                {
                    logging.AddProvider(new FileLoggerProvider(LogFolder));
                }
                // The global minimum is lowered to Trace only when a file log exists. This applies
                // to providers that have no filter of their own, such as the file provider, while
                // the console, ring and temp providers keep the filters set above.
                logging.SetMinimumLevel(LogLevel.Trace);
            }
        });

        builder.Services.AddSingleton<ITempDebugLogController>(tempDebugLog);
        builder.Services.AddSingleton<DiagnosticsCapturePolicy>(CapturePolicy);
        // The byte counters are registered as lambdas, so the current sizes are read each time
        // accounting is queried rather than at construction. The audit mirror is counted only if
        // the resolved IAuditLog implements IAuditCaptureDiagnostics. When ScrubSensitive is true,
        // that check is made against the scrubbing wrapper.
        builder.Services.AddSingleton<IDiagnosticsBufferAccounting>(sp =>
        {
            var accounting = new DiagnosticsBufferAccounting();
            var audit = sp.GetRequiredService<Core.Audit.IAuditLog>();
            if (audit is Core.Audit.IAuditCaptureDiagnostics auditDiagnostics)
            {
                accounting.Register("audit-mirror", () => auditDiagnostics.ApproximateMirrorBytes);
            }
            if (hostDebugLogRing is { } ring)
            {
                accounting.Register("debug-log-ring", () => ring.ApproximateBytes);
            }
            return accounting;
        });
        builder.Services.AddSingleton<GarnenoDataRoots>(roots);
        var roamingRoot = roots.RoamingRoot;
        var localRoot = roots.LocalRoot;

        // settings.json under the roaming root is the same file ResolveDiagnosticsCapturePolicy
        // reads before this point.
        builder.Services.AddSingleton<ISettingsStore>(sp =>
            new JsonFileSettingsStore(Path.Combine(roamingRoot, "settings.json"),
                sp.GetRequiredService<ILogger<JsonFileSettingsStore>>()));
        builder.Services.AddSingleton<IProjectManager>(sp =>
            new ProjectManager(sp.GetRequiredService<TimeProvider>(), sp.GetRequiredService<Core.Diagnostics.IInstanceIdentity>()));
        builder.Services.AddSingleton<ICredentialStore>(_ => CredentialStoreFactory.Create("GarnenoForVeeam:"));
        builder.Services.AddSingleton<TimezoneService>();
        // TimezoneService is registered once as a concrete type, and both interfaces forward to
        // it, so they resolve to a single shared instance.
        builder.Services.AddSingleton<ITimezoneService>(sp => sp.GetRequiredService<TimezoneService>());
        builder.Services.AddSingleton<ISourceTimezoneInferer>(sp => sp.GetRequiredService<TimezoneService>());
        builder.Services.AddSingleton<IFormatDetector, FormatDetector>();
        builder.Services.AddSingleton<IParserRegistry>(_ => new ParserRegistry());
        builder.Services.AddSingleton<ITimelineBuilder, TimelineBuilder>();
        // The session's cross-source clusters come from the correlation service (Core cannot reference it).
        builder.Services.AddSingleton<ISessionManager>(sp => new SessionManager(sp.GetRequiredService<IFormatDetector>(),
            sp.GetRequiredService<IParserRegistry>(), sp.GetRequiredService<ITimelineBuilder>(),
            sp.GetRequiredService<Core.Audit.IAuditLog>(), sp.GetRequiredService<ISourceTimezoneInferer>())
        {
            CrossSourceClusterFinder = sp.GetRequiredService<ICorrelationService>().FindCrossSourceClusters,
        });

        // Model catalog adapters — one registration per provider.
        builder.Services.AddSingleton<IModelCatalogProvider, AnthropicModelCatalog>();
        builder.Services.AddSingleton<IModelCatalogProvider, GeminiModelCatalog>();
        builder.Services.AddSingleton<IModelCatalogProvider, OpenAiCompatibleModelCatalog>();
        // The model cache lives under the local root with its default TTL. It takes
        // TimeProvider.System directly, not the TimeProvider registered below.
        builder.Services.AddSingleton<ModelCacheStore>(_ =>
            new ModelCacheStore(Path.Combine(localRoot, "model-cache.json"), TimeProvider.System, ModelCacheStore.DefaultTtl));
        // ModelCatalogLoader is registered further down. This works because the factory runs only
        // when IModelRegistry is first resolved, after every registration is in place.
        builder.Services.AddSingleton<IModelRegistry>(sp =>
            new ModelRegistry(sp.GetRequiredService<ModelCatalogLoader>(), sp.GetRequiredService<ModelCacheStore>()));
        builder.Services.AddSingleton<IKeyValidationStampStore>(sp =>
            new JsonFileKeyValidationStampStore(Path.Combine(localRoot, "key-validation.json"),
                sp.GetRequiredService<ILogger<JsonFileKeyValidationStampStore>>(), null));
        builder.Services.AddSingleton<IAiAvailabilityService, AiAvailabilityService>();
        // The validator receives every IModelCatalogProvider registration above. GetServices
        // returns an empty sequence rather than throwing when none exist, so the explicit length
        // check is what makes resolution throw instead of building a validator with no adapters.
        builder.Services.AddSingleton<IApiKeyValidator>(sp =>
        {
            var adapters = sp.GetServices<IModelCatalogProvider>().ToArray();
            if (adapters.Length == 0)
            {
                throw new InvalidOperationException("No IModelCatalogProvider adapters resolved for IApiKeyValidator — the multi-registration above was lost (#408/#440 empty-IEnumerable trap). Failing loudly here: an empty adapter set would fail OPEN, accepting every API key unvalidated as NotVerifiable.");
            }
            return new ApiKeyValidator(adapters, sp.GetRequiredService<ILogger<ApiKeyValidator>>(), null);
        });
        builder.Services.AddSingleton<FirstRunGate>();
        builder.Services.AddSingleton<ILlmReachabilityTracker, LlmReachabilityTracker>();

        // UI services.
        builder.Services.AddSingleton<IFileDialogService, AvaloniaFileDialogService>();
        builder.Services.AddSingleton<IProcessLauncher, ProcessLauncher>();
        // The clipboard reader, image reader and redaction editor below are built the same way,
        // each with the MainWindowTopLevel delegate.
        builder.Services.AddSingleton<IClipboardService>(sp =>
            new AvaloniaClipboardService(MainWindowTopLevel, sp.GetRequiredService<ILogger<AvaloniaClipboardService>>()));
        builder.Services.AddSingleton<IClipboardReader>(sp =>
            new AvaloniaClipboardReader(MainWindowTopLevel, sp.GetRequiredService<ILogger<AvaloniaClipboardReader>>()));
        builder.Services.AddSingleton<IClipboardImageReader>(sp =>
            new AvaloniaClipboardImageReader(MainWindowTopLevel, sp.GetRequiredService<ILogger<AvaloniaClipboardImageReader>>()));
        builder.Services.AddSingleton<IImageRedactionEditor>(_ => new AvaloniaImageRedactionEditor(MainWindowTopLevel));
        builder.Services.AddSingleton<IVeeamAuthProvider, AvaloniaVeeamAuthProvider>();

        // Syslog capture: 100k-line / 64 MiB ring, 256 MiB disk spool.
        builder.Services.AddSingleton<Core.Syslog.ISyslogListener, Core.Syslog.SyslogListener>();
        // 100_000 lines and 64L * 1024 * 1024 = 67,108,864 bytes are the ring's sizes. The capture
        // buffer, the source tracker and the disk spooler all read from the one ISyslogListener
        // singleton.
        builder.Services.AddSingleton<Core.Syslog.ISyslogCaptureBuffer>(sp =>
            new Core.Syslog.SyslogCaptureBuffer(sp.GetRequiredService<Core.Syslog.ISyslogListener>(),
                sp.GetRequiredService<TimeProvider>(), 100_000, 64L * 1024 * 1024));
        builder.Services.AddSingleton<Core.Syslog.ISyslogSourceTracker>(sp =>
            new Core.Syslog.SyslogSourceTracker(sp.GetRequiredService<Core.Syslog.ISyslogListener>(),
                sp.GetRequiredService<TimeProvider>()));
        // 256L * 1024 * 1024 = 268,435,456 bytes. The L suffix makes the multiplication run in
        // long arithmetic.
        builder.Services.AddSingleton<Core.Syslog.ISyslogDiskSpooler>(sp =>
            new Core.Syslog.SyslogDiskSpooler(sp.GetRequiredService<Core.Syslog.ISyslogListener>(),
                sp.GetRequiredService<ILogger<Core.Syslog.SyslogDiskSpooler>>(), 64 * 1024, 256L * 1024 * 1024, null, null));
        // TempMaterialSweeper reads this spool root when it is constructed.
        builder.Services.AddSingleton<SyslogSpoolOptions>(new SyslogSpoolOptions(Path.Combine(localRoot, "syslog-spool")));
        builder.Services.AddSingleton<SyslogRingGovernor>(sp =>
            new SyslogRingGovernor(sp.GetRequiredService<Core.Syslog.ISyslogCaptureBuffer>(),
                sp.GetRequiredService<ISettingsStore>(),
                sp.GetRequiredService<IPhysicalMemoryProbe>(),
                sp.GetRequiredService<ILogger<SyslogRingGovernor>>(), null, null));
        // Both forwarding registrations return the same governor, so the instance the host starts
        // as a hosted service is the one callers reach through ISyslogRingGovernor.
        builder.Services.AddSingleton<ISyslogRingGovernor>(sp => sp.GetRequiredService<SyslogRingGovernor>());
        builder.Services.AddSingleton<IHostedService>(sp => sp.GetRequiredService<SyslogRingGovernor>());

        // Audit log, optionally wrapped by the privacy scrubber.
        builder.Services.AddSingleton<Core.Audit.IAuditLog>(sp =>
        {
            // The mirror size and session retention come from the capture policy resolved at the
            // top. This is the same instance registered as DiagnosticsCapturePolicy.
            var policy = sp.GetRequiredService<DiagnosticsCapturePolicy>();
            // Segments are written under localRoot/audits, the same folder DiagnosticsPathsConfig
            // later names for export. Mutations go through MarshalAuditMutationToUiThread, which
            // posts them to the Avalonia UI thread, or runs them inline when no Avalonia
            // application exists, as in headless commands.
            Core.Audit.IAuditLog audit = new Core.Audit.AuditLog(
                sp.GetService<ILogger<Core.Audit.AuditLog>>(),
                Path.Combine(localRoot, "audits"),
                "Garneno for Veeam",
                MarshalAuditMutationToUiThread,
                new Core.Audit.AuditMemoryPolicy(policy.AuditMirrorMaxEntries, policy.AuditRetentionSessions, 30),
                TimeProvider.System,
                instanceIdentity.Stamp);
            // ScrubSensitive is read when the factory runs, and Main set it before the host was
            // built. The wrapper gets its own new TokenizationService, not the file logger's and
            // not the one registered as ITokenizationService.
            if (ScrubSensitive)
            {
                ITokenizationService tokens = new TokenizationService();
                var tokenPolicy = TokenizationPolicy.CreateDefault();
                return new ScrubbingAuditLog(audit, tokens, tokenPolicy, ScrubbingAuditLog.WideCategories,
                    sp.GetService<ILogger<ScrubbingAuditLog>>());
            }
            return audit;
        });
        builder.Services.AddSingleton<ISessionRecoveryService>(sp =>
            new SessionRecoveryService(TimeProvider.System,
                sp.GetRequiredService<Core.Diagnostics.IInstanceIdentity>(),
                Path.Combine(localRoot, "recovery"),
                sp.GetService<ILogger<SessionRecoveryService>>(), null));
        builder.Services.AddSingleton<INetworkInterfaceSource, SystemNetworkInterfaceSource>();
        builder.Services.AddSingleton<INetworkBindingsService, NetworkBindingsService>();

        // Update checks and installer pipeline.
        var updateConfig = new UpdateCheckConfig(
            "garneno-for-veeam",
            SemVer.StripBuildMetadata(AppVersionInfo.Display.TrimStart('v')),
            PlatformRid.Detect(),
            builder.Configuration["UpdateCheck:EndpointBase"] ?? "https://updates.vendor.example");
        // The version given here is the displayed version with any leading 'v' and any SemVer '+'
        // build metadata removed. The feed address is the setting UpdateCheck:EndpointBase
        // of the host's configuration (e.g. the environment variable UpdateCheck__EndpointBase) when set.
        builder.Services.AddGarnenoUpdateCheck(updateConfig);
        // These installer collaborators take no other services. Their parameterless factories just
        // fix the concrete type each interface resolves to.
        builder.Services.AddSingleton<IInstallerSignatureVerifier>(_ => new WindowsAuthenticodeVerifier());
        builder.Services.AddSingleton<IInstallerLauncher>(_ => new InnoSetupInstallerLauncher());
        builder.Services.AddSingleton<IInstallProvenanceProbe>(_ => new WinGetProvenanceProbe("NordeRixNetworks.GarnenoForVeeam", null));
        builder.Services.AddSingleton<IFileRevealer>(_ => new OsFileRevealer());
        builder.Services.AddSingleton<IUpgradeShutdownCoordinator>(_ => new AvaloniaUpgradeShutdownCoordinator(null));
        // Automatic redirects are off, so the handler does not follow them. The infinite timeout
        // removes HttpClient's default 100-second overall limit, so a long download is not cut off
        // by the client itself.
        builder.Services.AddSingleton<IInstallerDownloader>(_ =>
        {
            var handler = new SocketsHttpHandler
            {
                AllowAutoRedirect = false,
            };
            return new HttpInstallerDownloader(new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan }, null, null);
        });
        // Gathers the downloader, signature verifier, launcher, shutdown coordinator, provenance
        // probe and revealer registered just above, along with the audit log.
        builder.Services.AddSingleton<IUpgradeService>(sp =>
            new UpgradeService(
                sp.GetRequiredService<IInstallerDownloader>(),
                sp.GetRequiredService<IInstallerSignatureVerifier>(),
                sp.GetRequiredService<IInstallerLauncher>(),
                sp.GetRequiredService<IUpgradeShutdownCoordinator>(),
                sp.GetRequiredService<IInstallProvenanceProbe>(),
                sp.GetRequiredService<IFileRevealer>(),
                sp.GetRequiredService<Core.Audit.IAuditLog>(),
                sp.GetRequiredService<TimeProvider>(),
                "Garneno for Veeam",
                "NordeRixNetworks.GarnenoForVeeam",
                sp.GetRequiredService<ILogger<UpgradeService>>(),
                null,
                null));
        // GetService returns null instead of throwing when UpdateCheckService is not registered,
        // and that null is passed on to the view model.
        builder.Services.AddSingleton<UpdateNotificationsViewModel>(sp =>
            new UpdateNotificationsViewModel(
                sp.GetRequiredService<ISettingsStore>(),
                sp.GetService<UpdateCheckService>(),
                sp.GetRequiredService<ILogger<UpdateNotificationsViewModel>>(),
                sp.GetRequiredService<TimeProvider>(),
                sp.GetRequiredService<IUpgradeService>(),
                sp.GetRequiredService<IClipboardService>()));

        // Out-of-band model catalog refresh, gated on AI availability.
        builder.Services.AddSingleton<IOutOfBandCatalogPolicy>(sp =>
            new AiGatedOutOfBandCatalogPolicy(sp.GetRequiredService<IAiAvailabilityService>()));
        // Catalog refresh results go to a sink that takes only a logger.
        builder.Services.AddSingleton<IOutOfBandCatalogSink>(sp =>
            new NullOutOfBandCatalogSink(sp.GetRequiredService<ILogger<NullOutOfBandCatalogSink>>()));
        // This refresher builds its own HttpClient with a 30-second timeout, separate from the
        // installer downloader's client, and stores the refreshed catalog in oob-catalog.json
        // under the roaming root.
        builder.Services.AddSingleton<IOutOfBandCatalogRefresher>(sp =>
            new OutOfBandCatalogRefreshService(
                new HttpClient { Timeout = TimeSpan.FromSeconds(30) },
                Path.Combine(roamingRoot, "oob-catalog.json"),
                sp.GetRequiredService<IOutOfBandCatalogPolicy>(),
                sp.GetRequiredService<IOutOfBandCatalogSink>(),
                sp.GetRequiredService<TimeProvider>(),
                sp.GetRequiredService<ILogger<OutOfBandCatalogRefreshService>>(),
                null));
        builder.Services.AddSingleton<OutOfBandCatalogRunner>(sp =>
            new OutOfBandCatalogRunner(
                sp.GetRequiredService<IOutOfBandCatalogRefresher>(),
                sp.GetRequiredService<TimeProvider>(),
                sp.GetRequiredService<ILogger<OutOfBandCatalogRunner>>(),
                null,
                null));

        // LLM plumbing.
        builder.Services.AddSingleton<LlmConcurrencyGate>(sp =>
            new LlmConcurrencyGate(sp.GetRequiredService<ISettingsStore>().LoadAsync(default).GetAwaiter().GetResult().LlmLoadParallelism));
        // This is the tokenization service and policy provider that BuildLlmChain passes to
        // TokenizingLlmProvider, together with the shared ContextClaimedValues.
        builder.Services.AddSingleton<ITokenizationService, TokenizationService>();
        builder.Services.AddSingleton<ITokenizationPolicyProvider, AppSettingsTokenizationPolicyProvider>();
        builder.Services.AddSingleton<ContextClaimedValues>();
        builder.Services.AddSingleton<ConfigTokenizationAdapter>();
        // One ledger instance backs both ITokenLedger and ILlmCallSink. Calls recorded through the
        // sink in the LLM chain are therefore visible through the ledger.
        builder.Services.AddSingleton<Core.Diagnostics.SessionTokenLedger>(sp =>
            new Core.Diagnostics.SessionTokenLedger(sp.GetRequiredService<TimeProvider>()));
        builder.Services.AddSingleton<Core.Diagnostics.ITokenLedger>(sp => sp.GetRequiredService<Core.Diagnostics.SessionTokenLedger>());
        builder.Services.AddSingleton<Core.Diagnostics.ILlmCallSink>(sp => sp.GetRequiredService<Core.Diagnostics.SessionTokenLedger>());
        builder.Services.AddSingleton<ModelCatalogLoader>(_ => new ModelCatalogLoader());
        builder.Services.AddSingleton<IModelPricingResolver>(sp =>
            new CatalogPricingResolver(sp.GetRequiredService<ModelCatalogLoader>()));
        builder.Services.AddSingleton<ILlmTransportFactory, ProductionLlmTransportFactory>();
        builder.Services.AddSingleton<ILlmConfigurationEpoch, LlmConfigurationEpoch>();
        // The provider receives a delegate that calls BuildLlmChain, plus the configuration epoch.
        // BuildLlmChain reloads settings and credentials on each call, and layers the transport,
        // the fallback executor, tokenization, activity recording, the concurrency gate and
        // reachability tracking.
        builder.Services.AddSingleton<ReresolvingLlmProvider>(sp =>
            new ReresolvingLlmProvider(() => BuildLlmChain(sp), sp.GetRequiredService<ILlmConfigurationEpoch>()));
        builder.Services.AddSingleton<ILlmProviderRefresher>(sp => sp.GetRequiredService<ReresolvingLlmProvider>());
        builder.Services.AddSingleton<ILLMProvider>(sp => sp.GetRequiredService<ReresolvingLlmProvider>());

        // It is registered after many factories that request it. Because resolution is lazy, the
        // order does not matter, since no factory above has run by this point.
        builder.Services.AddSingleton<TimeProvider>(TimeProvider.System);
        builder.Services.AddSingleton<IPhysicalMemoryProbe, PhysicalMemoryProbe>();
        // Settings are loaded synchronously and the budget is refreshed once at first resolution.
        // Any later refresh is up to the budget's consumers.
        builder.Services.AddSingleton<IMemoryBudgetProvider>(sp =>
        {
            var budget = new MemoryBudgetProvider(sp.GetRequiredService<IPhysicalMemoryProbe>());
            var settings = sp.GetRequiredService<ISettingsStore>().LoadAsync(default).GetAwaiter().GetResult();
            budget.Refresh(settings);
            return budget;
        });

        // Resource metrics and the UI-thread watchdog.
        builder.Services.AddOptions<ResourceMetricsOptions>();
        // Hosted services run when the host starts. Main awaits host.StartAsync before Avalonia
        // starts.
        builder.Services.AddHostedService<ResourceMetricsCollector>();
        builder.Services.AddOptions<DispatcherWatchdogOptions>();
        builder.Services.AddSingleton<IUiThreadHeartbeat, AvaloniaUiThreadHeartbeat>();
        builder.Services.AddHostedService<DispatcherWatchdog>();

        builder.Services.AddGarnenoAnalytics();
        builder.Services.AddSingleton<IDriveSpaceProbe, DriveSpaceProbe>();
        builder.Services.AddSingleton<TsfExtractor>();
        builder.Services.AddSingleton<ITsfImporter, TsfImporter>();
        builder.Services.AddSingleton<IPanConfigParser, PanConfigParser>();
        builder.Services.AddSingleton<ConfigSessionStore>();
        builder.Services.AddSingleton<IConfigSessionStore>(sp => sp.GetRequiredService<ConfigSessionStore>());
        builder.Services.AddSingleton<IConfigMemoryAccounting>(sp => sp.GetRequiredService<ConfigSessionStore>());
        builder.Services.AddSingleton<IConfigImporter, ConfigImporter>();
        builder.Services.AddSingleton<IConfigLoadService, ConfigLoadService>();
        builder.Services.AddSingleton<IConfigChatAccessor, ConfigStoreChatAccessor>();
        // The active spool directory is passed as a delegate, so it is read when the sweeper asks
        // for it rather than at construction. This also keeps the spooler from being resolved
        // until then.
        builder.Services.AddSingleton<TempMaterialSweeper>(sp =>
        {
            var time = sp.GetRequiredService<TimeProvider>();
            var logger = sp.GetRequiredService<ILogger<TempMaterialSweeper>>();
            var spoolRoot = sp.GetRequiredService<SyslogSpoolOptions>().RootDirectory;
            return new TempMaterialSweeper(time, logger, null, null, spoolRoot,
                () => sp.GetRequiredService<Core.Syslog.ISyslogDiskSpooler>().ActiveDirectory, null);
        });
        builder.Services.AddSingleton<IWiresharkEditcapLocator, WiresharkEditcapLocator>();
        builder.Services.AddSingleton<ISearchProviderProbe>(sp =>
            new SystemSearchProviderProbe(sp.GetRequiredService<ILogger<SystemSearchProviderProbe>>(),
                sp.GetRequiredService<TimeProvider>()));
        builder.Services.AddSingleton<IDefaultSearchProviderResolver>(sp =>
            new DefaultSearchProviderResolver(
                sp.GetRequiredService<ILogger<DefaultSearchProviderResolver>>(),
                sp.GetRequiredService<ISettingsStore>(),
                sp.GetRequiredService<ISearchProviderProbe>(),
                sp.GetRequiredService<TimeProvider>()));
        builder.Services.AddSingleton<SearchFallbackNoticeGate>();
        builder.Services.AddSingleton<INetScalerTraceConverter>(sp =>
            new NetScalerTraceConverter(
                sp.GetRequiredService<IFormatDetector>(),
                sp.GetRequiredService<ILogger<NetScalerTraceConverter>>(),
                sp.GetRequiredService<TimeProvider>(),
                null,
                null));
        builder.Services.AddSingleton<IArchiveImportConfirmer, AvaloniaArchiveImportConfirmer>();
        builder.Services.AddSingleton<ILargeLoadConfirmer, AvaloniaLargeLoadConfirmer>();
        builder.Services.AddSingleton<IExhaustiveRunConfirmer, AvaloniaExhaustiveRunConfirmer>();
        builder.Services.AddSingleton<ILongOperationPresenter, AvaloniaLongOperationPresenter>();
        builder.Services.AddSingleton<IProviderFlowConfirmer, AvaloniaProviderFlowConfirmer>();
        builder.Services.AddSingleton<ISessionReplaceConfirmer, AvaloniaSessionReplaceConfirmer>();
        builder.Services.AddGarnenoExport();

        // Diagnostics export.
        builder.Services.AddSingleton<DiagnosticsPathsConfig>(new DiagnosticsPathsConfig(
            LogFolder,
            CrashLogFiles.SearchPattern,
            "garneno-for-veeam-crash.log",
            Path.Combine(localRoot, "synthesized-playbooks"),
            Path.Combine(localRoot, "audits")));
        // The gatherer and export service read paths from the DiagnosticsPathsConfig built above.
        // That config captured LogFolder when this method ran, and its audits path matches the
        // AuditLog's folder.
        builder.Services.AddSingleton<DiagnosticsSnapshotGatherer>();
        builder.Services.AddSingleton<DiagnosticsExportService>();

        // Workflows and analysis.
        builder.Services.AddVeeamFleet();
        builder.Services.AddGlobalProtect();
        builder.Services.AddGarnenoWorkflows();
        builder.Services.AddOsEventLogs();
        builder.Services.AddWindowsDumpAnalysis();
        // The SessionManager factory above reads FindCrossSourceClusters from this singleton. It
        // is registered here, which works because that factory resolves it only when
        // ISessionManager is first requested.
        builder.Services.AddSingleton<ICorrelationService, CorrelationService>();
        // The shared source instance is registered as is, so the container hands out that exact
        // object.
        builder.Services.AddSingleton<ICapabilityManifestSource>(LilaCapabilityManifest.SharedSource);
        // The tool catalog is built once from the manifest source and the correlation service, and
        // the singleton registry holds the resulting tools.
        builder.Services.AddSingleton<IAgentToolRegistry>(sp =>
            new AgentToolRegistry(AgentToolCatalog.CreateAll(
                sp.GetRequiredService<ICapabilityManifestSource>(),
                sp.GetRequiredService<ICorrelationService>())));
        builder.Services.AddSingleton<IModelKnobsResolver, AppSettingsKnobsResolver>();
        builder.Services.AddSingleton<IAgentSettingsSnapshotProvider, AppSettingsAgentSnapshotProvider>();
        // Transient, so every resolution builds a new agent on top of the shared ILLMProvider
        // chain. The tool registry and knobs resolver come from GetService and may be null.
        builder.Services.AddTransient<IChatAgent>(sp =>
            new ChatAgent(
                sp.GetRequiredService<ILLMProvider>(),
                sp.GetService<IAgentToolRegistry>(),
                sp.GetService<IModelKnobsResolver>(),
                4096,
                null,
                sp.GetRequiredService<IAgentSettingsSnapshotProvider>(),
                sp.GetRequiredService<Core.Audit.IAuditLog>(),
                sp.GetRequiredService<TimeProvider>(),
                sp.GetRequiredService<IOutboundQueryObserver>(),
                sp.GetRequiredService<IOutboundQueryScrubber>()));
        // Each analyzer here takes the LlmPurpose it reports under. That purpose lets per-purpose
        // overrides and fallback chains built in BuildLlmChain apply to its calls.
        builder.Services.AddTransient<IFirstPassAnalyzer>(sp =>
            new FirstPassAnalyzer(
                sp.GetRequiredService<ILLMProvider>(),
                null,
                4096,
                sp.GetRequiredService<Core.Audit.IAuditLog>(),
                sp.GetService<IModelKnobsResolver>(),
                null,
                sp.GetRequiredService<ILogger<FirstPassAnalyzer>>(),
                LlmPurpose.FirstPass));
        builder.Services.AddTransient<IReportSynthesizer>(sp =>
            new ReportSynthesizer(
                sp.GetRequiredService<ILLMProvider>(),
                null,
                4096,
                sp.GetRequiredService<Core.Audit.IAuditLog>(),
                sp.GetService<IModelKnobsResolver>(),
                LlmPurpose.ReportSynthesis));
        builder.Services.AddTransient<IFindingsSummarySynthesizer>(sp =>
            new FindingsSummarySynthesizer(
                sp.GetRequiredService<ILLMProvider>(),
                null,
                2048,
                sp.GetRequiredService<Core.Audit.IAuditLog>(),
                sp.GetService<IModelKnobsResolver>(),
                sp.GetRequiredService<TimeProvider>(),
                LlmPurpose.FindingsSummary));
        // The coordinator is a singleton, but it gets a factory delegate. Each call to the
        // delegate resolves a new transient synthesizer rather than reusing one.
        builder.Services.AddSingleton<FindingsSummaryCoordinator>(sp =>
            new FindingsSummaryCoordinator(
                () => sp.GetRequiredService<IFindingsSummarySynthesizer>(),
                sp.GetRequiredService<IAiAvailabilityService>(),
                sp.GetRequiredService<Core.Audit.IAuditLog>(),
                sp.GetRequiredService<TimeProvider>()));
        builder.Services.AddSingleton<IFindingsSummaryCoordinator>(sp => sp.GetRequiredService<FindingsSummaryCoordinator>());
        builder.Services.AddTransient<ILogTypeDetector>(sp =>
            new LogTypeDetector(
                sp.GetRequiredService<ILLMProvider>(),
                10,
                100,
                0.8,
                sp.GetService<IModelKnobsResolver>(),
                sp.GetRequiredService<IAgentSettingsSnapshotProvider>()));
        // The label cache and synthesized playbook cache store their files under the local root
        // and use TimeProvider.System directly.
        builder.Services.AddSingleton<IDetectionLabelCache>(sp =>
            new DetectionLabelCache(localRoot, TimeProvider.System,
                sp.GetRequiredService<ILogger<DetectionLabelCache>>(),
                sp.GetRequiredService<ITokenizationService>()));
        builder.Services.AddSingleton<IRecentSourcesStore>(_ =>
            new RecentSourcesStore(Path.Combine(roamingRoot, "recent-sources.json")));
        builder.Services.AddSingleton<IAnalysisPlaybookRegistry>(_ => new EmbeddedAnalysisPlaybookRegistry());
        builder.Services.AddSingleton<ISynthesizedPlaybookCache>(sp =>
            new SynthesizedPlaybookCache(localRoot, TimeProvider.System,
                sp.GetRequiredService<ILogger<SynthesizedPlaybookCache>>()));
        builder.Services.AddSingleton<IPlaybookSynthesizer>(sp =>
            new PlaybookSynthesizer(
                sp.GetRequiredService<ILLMProvider>(),
                sp.GetRequiredService<ILogger<PlaybookSynthesizer>>(),
                null,
                TimeProvider.System));
        // Combines the embedded playbook registry, the synthesized cache and the synthesizer. It
        // is registered only under its concrete type.
        builder.Services.AddSingleton<SynthesizingPlaybookRegistry>(sp =>
            new SynthesizingPlaybookRegistry(
                sp.GetRequiredService<IAnalysisPlaybookRegistry>(),
                sp.GetRequiredService<ISynthesizedPlaybookCache>(),
                sp.GetRequiredService<IPlaybookSynthesizer>(),
                TimeProvider.System));
        builder.Services.AddTransient<IOsEventAnalyzer>(sp =>
            new OsEventAnalyzer(
                sp.GetRequiredService<ILLMProvider>(),
                null,
                4096,
                sp.GetRequiredService<Core.Audit.IAuditLog>(),
                sp.GetService<IOutboundQueryObserver>(),
                2,
                5,
                sp.GetRequiredService<IAgentSettingsSnapshotProvider>(),
                sp.GetRequiredService<IAnalysisPlaybookRegistry>()));
        builder.Services.AddTransient<IDumpTroubleshootingAnalyzer>(sp =>
            new DumpTroubleshootingAnalyzer(
                sp.GetRequiredService<ILLMProvider>(),
                sp.GetRequiredService<IAnalysisPlaybookRegistry>(),
                null,
                4096,
                sp.GetRequiredService<Core.Audit.IAuditLog>()));
        // Settings are read synchronously each time, because the analyzer is transient.
        builder.Services.AddTransient<IExhaustiveAnalyzer>(sp =>
        {
            // The batch model is picked in this order: the user's ExhaustiveAnalysisBatch pin,
            // then the catalog's default model id for that purpose, then the fixed literal. For
            // example, an empty pin map with a catalog default uses the catalog id.
            var batchModel = sp.GetRequiredService<ISettingsStore>().LoadAsync(default).GetAwaiter().GetResult()
                                 .PurposeModelOverrides.GetValueOrDefault("ExhaustiveAnalysisBatch")
                             ?? sp.GetRequiredService<ModelCatalogLoader>().Load()
                                 .GetDefault(LlmPurpose.ExhaustiveAnalysisBatch)?.ModelId
                             ?? "claude-sonnet-5";
            // The inner FirstPassAnalyzer is constructed directly, not resolved through
            // IFirstPassAnalyzer, so its calls run under LlmPurpose.ExhaustiveAnalysisBatch rather
            // than FirstPass.
            return new ExhaustiveAnalyzer(
                new FirstPassAnalyzer(
                    sp.GetRequiredService<ILLMProvider>(),
                    null,
                    4096,
                    sp.GetRequiredService<Core.Audit.IAuditLog>(),
                    sp.GetService<IModelKnobsResolver>(),
                    null,
                    sp.GetRequiredService<ILogger<FirstPassAnalyzer>>(),
                    LlmPurpose.ExhaustiveAnalysisBatch),
                sp.GetRequiredService<IModelPricingResolver>(),
                batchModel,
                sp.GetRequiredService<Core.Audit.IAuditLog>(),
                sp.GetRequiredService<ILogger<ExhaustiveAnalyzer>>());
        });

        // View models and shell services.
        builder.Services.AddSingleton<ChatArtifactBuilder>();
        // These panel and dialog view models are transient, so each resolution yields a new
        // instance. The singletons they depend on are shared.
        builder.Services.AddTransient<AnalyticsPanelViewModel>();
        builder.Services.AddTransient<FirstRunWizardViewModel>();
        builder.Services.AddTransient<OsEventLogsWizardViewModel>();
        builder.Services.AddTransient<FindingsPanelViewModel>();
        builder.Services.AddTransient<ChatPanelViewModel>();
        builder.Services.AddTransient<TimelinePanelViewModel>();
        builder.Services.AddTransient<TemplatePanelViewModel>();
        builder.Services.AddTransient<LogExplorerPanelViewModel>();
        builder.Services.AddTransient<ILogLineExplainer, LogLineExplainer>();
        builder.Services.AddSingleton<IInvestigationHandoffBroker, InvestigationHandoffBroker>();
        builder.Services.AddTransient<PcapFlowsPanelViewModel>();
        builder.Services.AddTransient<AuditLogPanelViewModel>();
        builder.Services.AddTransient<ActivityPanelViewModel>();
        // The syslog monitor panel is the one owned by the first resolved main window.
        MainWindowViewModel? selftestShellForMonitor = null;
        // The first request resolves a transient MainWindowViewModel and stores it in the captured
        // local. Every later request returns that same view model's SyslogMonitor rather than
        // building a new main window.
        builder.Services.AddTransient<SyslogMonitorPanelViewModel>(sp =>
            (selftestShellForMonitor ??= sp.GetRequiredService<MainWindowViewModel>()).SyslogMonitor);
        builder.Services.AddTransient<DumpAnalysisDialogViewModel>();
        builder.Services.AddTransient<VeeamCollectionDialogViewModel>();
        builder.Services.AddSingleton<ZoomController>(sp => new ZoomController(sp.GetRequiredService<ISettingsStore>()));
        builder.Services.AddSingleton<ReadTabNavigator>();
        // ReadTabNavigator is one instance that serves both as itself and as
        // IRawLogViewerLauncher.
        builder.Services.AddSingleton<IRawLogViewerLauncher>(sp => sp.GetRequiredService<ReadTabNavigator>());
        builder.Services.AddSingleton<GarnenoCommandRegistry>(_ => new GarnenoCommandRegistry());
        // Transient: every resolution builds a new main window view model, separate from the one
        // captured for the syslog monitor above unless that one was the first resolved.
        builder.Services.AddTransient<MainWindowViewModel>();
        builder.Services.AddTransient<SettingsWindowViewModel>();
        // Returning the builder lets Main chain .Build() directly after
        // ConfigureGarnenoServices().
        return builder;
    }
}
