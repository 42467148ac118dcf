using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garneno.App.Services;
using Garneno.App.UpdateCheck;
using Garneno.Core;
using Garneno.Core.Analysis;
using Garneno.Core.Audit;
using Garneno.Core.Models;
using Garneno.WindowsDump;
using Microsoft.Extensions.Logging;

namespace Garneno.App.ViewModels;

/// <summary>The Windows-crash-dump dialog: discovers dumps, defaults to the newest, analyzes the
/// selected one and shows the result. An unsupported platform or a missing debugger stops it
/// before discovery.</summary>
public sealed partial class DumpAnalysisDialogViewModel : ObservableObject
{
    // Shown until the search provider has been resolved.
    private const string ResolvingProviderNotice = "Working out which search engine to open… nothing is sent until you click.";

    private readonly IDumpDiscoveryService _discovery;
    private readonly IDebuggerLocator _locator;
    private readonly IDumpAnalyzer _analyzer;
    private readonly IClipboardService _clipboard;
    private readonly ILogger<DumpAnalysisDialogViewModel> _logger;
    /// <summary>
    /// Null means analysis always uses SymbolStoreOptions.Default.
    /// </summary>
    private readonly Garneno.Storage.Settings.ISettingsStore? _settingsStore;
    /// <summary>
    /// Null turns the AI pass off. The result then carries only the deterministic card, with no
    /// troubleshooting warning.
    /// </summary>
    private readonly Garneno.Agent.Analysis.IDumpTroubleshootingAnalyzer? _troubleshooter;
    private readonly Garneno.Core.Audit.IAuditLog _audit;
    private readonly System.TimeProvider _clock;
    /// <summary>
    /// Null makes every search use the neutral fallback, with a reason naming the missing resolver.
    /// </summary>
    private readonly IDefaultSearchProviderResolver? _searchProviders;
    private readonly SearchFallbackNoticeGate _fallbackNoticeGate;
    // Set whenever the provider is resolved; reused when building result cards.
    private ResolvedSearchProvider? _searchProvider;

    public DumpAnalysisDialogViewModel(
        IDumpDiscoveryService discovery,
        IDebuggerLocator locator,
        IDumpAnalyzer analyzer,
        IClipboardService clipboard,
        ILogger<DumpAnalysisDialogViewModel> logger,
        Garneno.Storage.Settings.ISettingsStore? settingsStore = null,
        Garneno.Agent.Analysis.IDumpTroubleshootingAnalyzer? troubleshooter = null,
        Garneno.Core.Audit.IAuditLog? auditLog = null,
        System.TimeProvider? clock = null,
        IDefaultSearchProviderResolver? searchProviders = null,
        SearchFallbackNoticeGate? fallbackNoticeGate = null)
    {
        _discovery = discovery;
        _locator = locator;
        _analyzer = analyzer;
        _clipboard = clipboard;
        _logger = logger;
        _settingsStore = settingsStore;
        _troubleshooter = troubleshooter;
        // Falling back to a no-op log means a web search can always append without a null check.
        _audit = auditLog ?? NoOpAuditLog.Instance;
        // The injectable clock lets tests fix the timestamps written to audit entries.
        _clock = clock ?? System.TimeProvider.System;
        _searchProviders = searchProviders;
        // Each dialog gets its own gate unless one is shared in, so a new instance may show the
        // fallback notice again.
        _fallbackNoticeGate = fallbackNoticeGate ?? new SearchFallbackNoticeGate();
        _winGetCommand = string.Empty;
        _downloadUrl = string.Empty;
        Dumps = new ObservableCollection<DumpListItem>();
        InitialDumpPaths = [];
        _resultBugCheck = string.Empty;
        _resultFaultingModule = string.Empty;
        _resultProbableCause = string.Empty;
        // Placeholder until InitializeAsync() resolves the actual provider.
        _searchProviderName = "DuckDuckGo";
        _searchProviderTooltip = ResolvingProviderNotice;
        _searchProviderCaption = ResolvingProviderNotice;
        ResultWarnings = new ObservableCollection<string>();
        ResultCards = [];
    }

    /// <summary>The audit log a web search records its query in. Exposed for tests.</summary>
    internal Garneno.Core.Audit.IAuditLog AuditLogForGuards => _audit;

    /// <summary>The resolver behind <see cref="SearchProviderName"/>. Exposed for tests.</summary>
    internal IDefaultSearchProviderResolver? SearchProviderResolverForGuards => _searchProviders;

    /// <summary>The gate that lets the fallback notice be shown only once. Exposed for tests.</summary>
    internal SearchFallbackNoticeGate FallbackNoticeGateForGuards => _fallbackNoticeGate;

    /// <summary>
    /// Idle means no other screen is showing, whether that is probing, analyzing, unsupported,
    /// missing debugger or a result.
    /// </summary>
    public bool IsIdle => !IsProbing && !IsAnalyzing && !IsUnsupportedPlatform && !IsDebuggerMissing && !HasResult;

    public ObservableCollection<DumpListItem> Dumps { get; }
    public bool HasDumps => Dumps.Count > 0;

    /// <summary>Distinguishes "discovery hasn't run yet" from "discovery ran and found nothing" —
    /// only the latter shows the empty-state hint.</summary>
    public bool ShowEmptyState => DiscoveryRan && !HasDumps;

    public IReadOnlyList<string> InitialDumpPaths { get; set; }

    [ObservableProperty]
    private string _winGetCommand;

    [ObservableProperty]
    private string _downloadUrl;

    [ObservableProperty]
    private bool _winGetCommandCopied;

    /// <summary>The dump Analyze uses — the newest by default, or the user's pick.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AnalyzeCommand))]
    private DumpListItem? _selectedDump;

    /// <summary>True once discovery has finished (or failed) at least once.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowEmptyState))]
    private bool _discoveryRan;

    /// <summary>Shown when a dump the user browsed for can't be read. Cleared once a readable dump is
    /// chosen (selected if already listed, inserted at the top if not).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasBrowseError))]
    private string? _browseError;

    /// <summary>A dump already in the list just gets selected — opening the same dump twice
    /// doesn't duplicate it.</summary>
    public async Task AddBrowsedDumpAsync(string path, CancellationToken ct = default)
    {
        var probed = await DumpFileProbe.ProbeAsync(path, ct).ConfigureAwait(true);
        if (probed == null)
        {
            BrowseError = $"Couldn't read '{DumpListItem.FileNameOf(path)}' — check that the file exists and is accessible.";
            return;
        }
        BrowseError = null;
        // Paths are compared case-insensitively, as Windows file paths are, so "C:\Dumps\a.dmp"
        // and "c:\dumps\A.DMP" count as one entry.
        var existing = Dumps.FirstOrDefault(d => string.Equals(d.Dump.FilePath, probed.FilePath, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
        {
            SelectedDump = existing;
            return;
        }
        var item = new DumpListItem(probed);
        // A browsed dump goes to the top and becomes the selection, ahead of the discovered newest
        // one.
        Dumps.Insert(0, item);
        SelectedDump = item;
        // The list may just have stopped being empty.
        DiscoveryRan = true;
        OnPropertyChanged(nameof(HasDumps));
        OnPropertyChanged(nameof(ShowEmptyState));
    }

    /// <summary>True while <see cref="InitializeAsync"/> runs.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIdle))]
    private bool _isProbing;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIdle))]
    private bool _isUnsupportedPlatform;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIdle))]
    private bool _isDebuggerMissing;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIdle))]
    [NotifyCanExecuteChangedFor(nameof(AnalyzeCommand))]
    private bool _isAnalyzing;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIdle))]
    private bool _hasResult;

    public bool HasBrowseError => !string.IsNullOrEmpty(BrowseError);

    public ObservableCollection<string> ResultWarnings { get; }
    public bool HasResultWarnings => ResultWarnings.Count > 0;

    /// <summary>How many cards the AI troubleshooting analysis contributed to the last result.</summary>
    [ObservableProperty]
    private int _troubleshootingInsightCount;

    /// <summary>True when the last analysis was skipped with a reason.</summary>
    public bool HasSkipReason => !string.IsNullOrEmpty(SkipReason);

    /// <summary>Set by each analysis and cleared the moment a newer analysis starts — callers
    /// should check Completed, not this.</summary>
    public DumpAnalysisResult? LastResult { get; private set; }

    /// <summary>The result headlines, with a "Not identified" fallback.</summary>
    [ObservableProperty]
    private string _resultBugCheck;

    [ObservableProperty]
    private string _resultFaultingModule;

    [ObservableProperty]
    private string _resultProbableCause;

    /// <summary>Name of the provider a web search opens.</summary>
    [ObservableProperty]
    private string _searchProviderName;

    [ObservableProperty]
    private string _searchProviderTooltip;

    /// <summary>The same transparency text <see cref="SearchProviderTooltip"/> carries, as
    /// always-visible copy.</summary>
    [ObservableProperty]
    private string _searchProviderCaption;

    /// <summary>The analyzer's reason for skipping the last dump, if any.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSkipReason))]
    private string? _skipReason;

    public bool Completed { get; private set; }

    public IReadOnlyList<FindingCard> ResultCards { get; private set; }

    /// <summary>Resolves the search provider, probes for a debugger, then discovers dumps and adds
    /// any <see cref="InitialDumpPaths"/>. An unsupported platform or a missing debugger stops
    /// before discovery; any other failure shows the empty state.</summary>
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        IsProbing = true;
        try
        {
            // A failed provider resolution is absorbed inside ResolveSearchProviderAsync, so it
            // never hides the debugger or discovery screens.
            await ResolveSearchProviderAsync(ct).ConfigureAwait(true);
            // The debugger is located only after the provider is resolved, so the tooltip text is
            // already set when any of the screens appears.
            var debuggerTask = _locator.LocateAsync(ct);

            var debugger = await debuggerTask.ConfigureAwait(true);
            // The install hints are stored before the platform and install checks, so the
            // missing-debugger screen can show them.
            WinGetCommand = debugger.WinGetCommand;
            DownloadUrl = debugger.DownloadUrl;

            if (!debugger.IsSupportedPlatform)
            {
                IsUnsupportedPlatform = true;
                return;
            }
            if (!debugger.IsInstalled)
            {
                IsDebuggerMissing = true;
                return;
            }

            // Discovery runs before the initial paths are added, because clearing the list would
            // otherwise drop them. Browsed dumps then sit above the discovered ones.
            await DiscoverDumpsAsync(ct).ConfigureAwait(true);
            // Dumps handed in by the host; an unreadable one only sets BrowseError.
            foreach (var path in InitialDumpPaths)
            {
                await AddBrowsedDumpAsync(path, ct).ConfigureAwait(true);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Show the empty state rather than leaving the dialog stuck probing.
            LogInitializeFailed(_logger, ex);
            // The empty state is forced after a failure so the dialog shows the hint instead of an
            // unchanged blank list.
            DiscoveryRan = true;
            OnPropertyChanged(nameof(HasDumps));
            OnPropertyChanged(nameof(ShowEmptyState));
        }
        finally
        {
            IsProbing = false;
        }
    }

    private async Task DiscoverDumpsAsync(CancellationToken ct)
    {
        var items = await _discovery.DiscoverAsync(ct).ConfigureAwait(true);
        Dumps.Clear();
        foreach (var dump in items)
        {
            Dumps.Add(new DumpListItem(dump));
        }
        // The first discovered item is selected by default. An empty discovery clears the
        // selection, which disables Analyze.
        SelectedDump = Dumps.Count > 0 ? Dumps[0] : null;
        DiscoveryRan = true;
        // HasDumps depends on the collection, not on a property, so it is raised by hand.
        OnPropertyChanged(nameof(HasDumps));
        OnPropertyChanged(nameof(ShowEmptyState));
    }

    private bool CanAnalyze => SelectedDump != null && !IsAnalyzing;

    [RelayCommand(CanExecute = nameof(CanAnalyze))]
    private async Task AnalyzeAsync(CancellationToken ct)
    {
        var selected = SelectedDump;
        if (selected == null) return;

        IsAnalyzing = true;
        Completed = false;
        // LastResult is cleared here, not at the end, so a web search run during analysis never
        // uses the previous dump's codes. Completed goes false for the same reason.
        LastResult = null;
        SkipReason = null;

        try
        {
            DumpAnalysisResult result;
            try
            {
                // A broken settings store falls back to the default symbol store rather than failing
                // the analysis.
                var symbols = await ResolveSymbolStoreOptionsAsync(ct).ConfigureAwait(true);
                result = await _analyzer.AnalyzeAsync(selected.Dump, symbols, ct).ConfigureAwait(true);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                LogAnalyzeFailed(_logger, ex);
                // A thrown analysis becomes a skipped result, so the user sees the reason instead of
                // an error, and troubleshooting is not run.
                result = new DumpAnalysisResult { SkipReason = $"LILA couldn't read this dump — might be locked, corrupt, or moved since it was listed. Try opening it as a remote connection from WinDbg instead. ({ex.GetType().Name}: {ex.Message})" };
            }

            // Only a real analysis result gets the AI troubleshooting pass; a skip has nothing to
            // re-examine.
            FirstPassResult? troubleshooting = result.SkipReason == null
                ? await TroubleshootAsync(result, ct).ConfigureAwait(true)
                : null;

            // A cancelled analysis leaves the previous screen as it was and applies nothing, but
            // IsAnalyzing is still cleared so Analyze can run again.
            if (!ct.IsCancellationRequested)
            {
                ApplyResult(result, troubleshooting);
            }
        }
        finally
        {
            IsAnalyzing = false;
        }
    }

    private async Task<FirstPassResult?> TroubleshootAsync(DumpAnalysisResult result, CancellationToken ct)
    {
        if (_troubleshooter == null)
        {
            return null;
        }
        try
        {
            return await _troubleshooter.AnalyzeAsync(ToTroubleshootingInput(result), ct).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A troubleshooting failure never discards the deterministic parse.
            LogTroubleshootFailed(_logger, ex);
            return null;
        }
    }

    /// <summary>Maps the deterministic analysis result to the troubleshooting analyzer's input.</summary>
    private static Garneno.Agent.Analysis.DumpTroubleshootingInput ToTroubleshootingInput(DumpAnalysisResult result) => new(
        DescribeKind(result.Dump.Kind),
        result.BugCheckCode,
        result.FaultingModule,
        result.ProbablyCausedBy,
        result.ExceptionCode,
        result.ExceptionName,
        result.ProcessName,
        result.FaultingThreadId,
        result.SymbolName,
        result.FailureBucketId,
        result.StackFrames,
        result.HangSummary,
        result.RawAnalyzeText,
        result.Warnings);

    /// <summary>Never throws, bar cancellation — a settings read failure falls back to
    /// <see cref="SymbolStoreOptions.Default"/>.</summary>
    private async Task<SymbolStoreOptions> ResolveSymbolStoreOptionsAsync(CancellationToken ct)
    {
        if (_settingsStore == null)
        {
            return SymbolStoreOptions.Default;
        }
        try
        {
            var settings = await _settingsStore.LoadAsync(ct).ConfigureAwait(true);
            // A null composition means no custom symbol path, so the default store is used
            // unchanged.
            var composed = SymbolPathComposer.Compose(settings.DumpSymbolsUseMicrosoftServer, settings.DumpSymbolPaths);
            return composed == null
                ? SymbolStoreOptions.Default
                : SymbolStoreOptions.Default with { SymbolPathOverride = composed };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            LogSymbolSettingsLoadFailed(_logger, ex);
            return SymbolStoreOptions.Default;
        }
    }

    private void ApplyResult(DumpAnalysisResult result, FirstPassResult? troubleshooting)
    {
        LastResult = result;
        static string? UserModeInlineHeadline(DumpAnalysisResult r) =>
            r.HangSummary != null ? "Application hang" : ExceptionHeadline(r);
        // Headline precedence is hang, then exception, then bug check, then "Not identified". A
        // hang dump that also carries an exception code still reads "Application hang".
        ResultBugCheck = UserModeInlineHeadline(result) ?? result.BugCheckCode ?? "Not identified";
        ResultFaultingModule = result.FaultingModule ?? "Not identified";

        // Falls back from the probable cause to the faulting symbol, then the failure bucket, so a
        // user-mode dump without "probably caused by" still shows something useful.
        ResultProbableCause = result.ProbablyCausedBy ?? result.SymbolName ?? result.FailureBucketId
                              ?? "Not identified";
        ResultWarnings.Clear();
        foreach (var w in result.Warnings)
        {
            ResultWarnings.Add(w);
        }

        SkipReason = result.SkipReason;
        if (result.SkipReason == null)
        {
            var troubleshootingCards = troubleshooting?.Cards ?? System.Array.Empty<Garneno.Core.Models.FindingCard>();
            // When troubleshooting was off or failed, this is 0 and only the deterministic card is
            // shown.
            TroubleshootingInsightCount = troubleshootingCards.Count;
            var resultCards = troubleshootingCards.Concat(BuildCards(result, CurrentSearchProvider));
            // Troubleshooting cards come first, then the single deterministic card. With 2 AI
            // cards, ResultCards holds 3 entries and TroubleshootingInsightCount is 2.
            ResultCards = resultCards as Garneno.Core.Models.FindingCard[] ?? resultCards.ToArray();
            AppendTroubleshootingStatus(troubleshooting);
            Completed = true;
        }
        else
        {
            // A skipped dump shows no cards and reports Completed false, even though HasResult
            // becomes true so the skip reason is displayed.
            TroubleshootingInsightCount = 0;
            ResultCards = [];
            Completed = false;
        }

        OnPropertyChanged(nameof(HasResultWarnings));
        // HasResult is set last so the result screen appears only after every field it binds to
        // has been filled.
        HasResult = true;
    }

    /// <summary>Tells the user why AI troubleshooting added nothing — off, failed, or its own
    /// warnings — rather than always saying "the AI is off".</summary>
    private void AppendTroubleshootingStatus(FirstPassResult? troubleshooting)
    {
        if (troubleshooting == null)
        {
            return;
        }

        // This is an exact ordinal match on the troubleshooting analyzer's skip text. If that text
        // changes, the "AI is off" hint turns into the generic "couldn't run" warning.
        if (string.Equals(troubleshooting.SkipReason, "No LLM API key configured", StringComparison.Ordinal))
        {
            ResultWarnings.Add("LILA's AI troubleshooting is off — configure an AI provider in Settings to get root-cause analysis and fix suggestions for this crash.");
            return;
        }

        if (troubleshooting.SkipReason is { Length: > 0 } skipReason)
        {
            ResultWarnings.Add(string.Create(CultureInfo.InvariantCulture, $"LILA couldn't run AI troubleshooting ({skipReason}); showing the deterministic parse only."));
            return;
        }

        // Otherwise relay the analysis's own warnings.
        foreach (var warning in troubleshooting.Warnings)
        {
            ResultWarnings.Add(warning);
        }
    }

    [RelayCommand]
    private async Task SearchTheWebAsync(CancellationToken ct)
    {
        var provider = await ResolveSearchProviderAsync(ct).ConfigureAwait(true);
        // The notice goes into ResultWarnings and may be the first warning, so HasResultWarnings
        // is raised there as well.
        SurfaceFallbackNoticeOnce(provider);

        // Prefer the bug check code, else the failure bucket.
        var query = Garneno.WindowsDump.DumpSearchLinkBuilder.BuildSearchQuery(
            LastResult?.BugCheckCode ?? LastResult?.FailureBucketId, LastResult?.FaultingModule);

        // The exact query is recorded before the browser opens.
        await _audit.AppendAsync(new Garneno.Core.Audit.AuditEntry(
            _clock.GetUtcNow(), "dump", "web-search", query,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["provider"] = provider.Name,
                ["provider_host"] = ResolvedSearchProvider.DescribeHost(provider.UrlTemplate),
                ["origin"] = provider.Origin.ToString(),
            }), ct).ConfigureAwait(true);

        BrowserLauncher.TryOpen(provider.BuildUrl(query));
    }

    /// <summary>Resolves the provider a web search opens and updates its name, tooltip and caption.</summary>
    /// <remarks>Every failure bar cancellation is absorbed here and turned into the neutral fallback.</remarks>
    private async Task<ResolvedSearchProvider> ResolveSearchProviderAsync(CancellationToken ct)
    {
        if (_searchProviders == null)
        {
            return ResolvedSearchProvider.NeutralFallback(
                "no search-provider resolver is wired in this context, so Garneno used its neutral default");
        }

        ResolvedSearchProvider resolved;
        try
        {
            resolved = await _searchProviders.ResolveAsync(ct).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            LogSearchProviderResolveFailed(_logger, ex);
            resolved = ResolvedSearchProvider.NeutralFallback(
                "Garneno couldn't work out your preferred search engine, so it used its neutral default");
        }

        _searchProvider = resolved;
        SearchProviderName = resolved.Name;
        SearchProviderTooltip = $"Opens a web search at {resolved.Describe()}. The crash code and faulting module are sent to that provider; nothing else leaves this machine. Change this in Settings → General.";
        SearchProviderCaption = $"Opens {resolved.Describe()} — the crash code and faulting module are sent to that provider. Change it in Settings → General.";
        return resolved;
    }

    /// <summary>Tells the user, once per gate, that the search fell back to the neutral provider.</summary>
    private void SurfaceFallbackNoticeOnce(ResolvedSearchProvider provider)
    {
        // TryClaim sits after the origin check, so searches that resolved a real provider never
        // use up the one-time notice.
        if (provider.Origin != SearchProviderOrigin.Fallback || !_fallbackNoticeGate.TryClaim())
        {
            return;
        }

        const string pickHint = "Pick one explicitly in Settings → General.";
        var described = provider.Describe();
        // The pick hint is added only if Describe() doesn't already contain it, so it never
        // appears twice. TrimEnd avoids a double full stop: "neutral default." becomes "… neutral
        // default. Pick one …".
        ResultWarnings.Add(
            !described.Contains(pickHint, StringComparison.Ordinal)
                ? string.Create(CultureInfo.InvariantCulture, $"This search opened with {described.TrimEnd('.')}. {pickHint}")
                : string.Create(CultureInfo.InvariantCulture, $"This search opened with {described}"));
        OnPropertyChanged(nameof(HasResultWarnings));
    }

    /// <summary>
    /// If no resolution has happened yet, the neutral fallback is cached here. The next
    /// ResolveSearchProviderAsync overwrites it, so cards built later use the real provider.
    /// </summary>
    private ResolvedSearchProvider CurrentSearchProvider =>
        _searchProvider ??= ResolvedSearchProvider.NeutralFallback(
            "the search engine hadn't been resolved yet, so Garneno used its neutral default");

    [RelayCommand]
    private void OpenDownload() => BrowserLauncher.TryOpen(DownloadUrl);

    [RelayCommand]
    private async Task CopyWinGetCommandAsync(CancellationToken ct)
    {
        if (string.IsNullOrEmpty(WinGetCommand))
        {
            return;
        }
        // The copied flag reflects whether the clipboard write succeeded, not just that the button
        // was pressed.
        WinGetCommandCopied = await _clipboard.SetTextAsync(WinGetCommand, ct).ConfigureAwait(true);
    }

    /// <summary>Clears the debugger and platform states and runs <see cref="InitializeAsync"/>
    /// again — e.g. after the user installed the debugger.</summary>
    [RelayCommand]
    private async Task RecheckDebuggerAsync(CancellationToken ct)
    {
        // InitializeAsync never clears these flags itself. Without this reset, IsIdle would stay
        // false and the missing screen would remain even after a successful recheck.
        IsDebuggerMissing = false;
        IsUnsupportedPlatform = false;
        await InitializeAsync(ct).ConfigureAwait(true);
    }

    /// <summary>Raised when the user closes the dialog.</summary>
    public event EventHandler? CloseRequested;

    [RelayCommand]
    private void Close() => CloseRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>Analyzes the dump file at <paramref name="path"/> for a session load; an unreadable file gives a skipped result.</summary>
    internal async Task<DumpAnalysisResult> AnalyzeFileAsync(string path, CancellationToken ct)
    {
        var dump = await DumpFileProbe.ProbeAsync(path, ct).ConfigureAwait(true);
        return dump == null
            ? new DumpAnalysisResult { SkipReason = $"Couldn't read '{DumpListItem.FileNameOf(path)}' as a crash dump — check that the file exists and is accessible." }
            : await _analyzer.AnalyzeAsync(dump, await ResolveSymbolStoreOptionsAsync(ct).ConfigureAwait(true), ct).ConfigureAwait(true);
    }

    /// <summary>The finding cards the dialog shows for <paramref name="result"/>, with the resolved search provider.</summary>
    internal async Task<IReadOnlyList<FindingCard>> BuildCardsAsync(DumpAnalysisResult result, CancellationToken ct) =>
        BuildCards(result, await ResolveSearchProviderAsync(ct).ConfigureAwait(true));

    private static IReadOnlyList<FindingCard> BuildCards(DumpAnalysisResult result, ResolvedSearchProvider searchProvider)
    {
        if (!IsUserModeResult(result))
        {
            return [BuildKernelCard(result, searchProvider)];
        }
        return [BuildUserModeCard(result, searchProvider)];
    }

    /// <summary>
    /// Any one user-mode signal is enough: an exception code, a hang summary, a process name or at
    /// least one stack frame. Only when all are absent is the dump rendered as a kernel bug check.
    /// </summary>
    private static bool IsUserModeResult(DumpAnalysisResult result) =>
        result.ExceptionCode != null
        || result.HangSummary != null
        || result.ProcessName != null
        || (result.StackFrames is { Count: > 0 });

    private static string? ExceptionHeadline(DumpAnalysisResult result) =>
        result.ExceptionCode == null
            ? null
            : result.ExceptionName != null
                ? $"{result.ExceptionCode} — {result.ExceptionName}"
                : result.ExceptionCode;

    private static FindingCard BuildUserModeCard(DumpAnalysisResult result, ResolvedSearchProvider searchProvider)
    {
        var isHang = result.HangSummary != null;
        var fileName = DumpListItem.FileNameOf(result.Dump.FilePath);
        // The query prefers the bug check code and falls back to the failure bucket, matching
        // SearchTheWeb, so the card link and the button search the same thing.
        var searchQuery = Garneno.WindowsDump.DumpSearchLinkBuilder.BuildSearchQuery(
            result.BugCheckCode ?? result.FailureBucketId, result.FaultingModule);
        var searchUrl = searchProvider.BuildUrl(searchQuery);

        var body = new StringBuilder();
        // InvariantCulture keeps numbers and the capture date the same on every machine.
        body.Append(
            CultureInfo.InvariantCulture,
            $"Analyzed application {(isHang ? "hang" : "crash")} dump **{fileName}**.")
            .AppendLine().AppendLine();

        if (ExceptionHeadline(result) is { } exceptionHeadline)
        {
            body.Append(
                    CultureInfo.InvariantCulture,
                    $"**Exception:** `{exceptionHeadline}`")
                .AppendLine().AppendLine();
        }
        if (result.ProcessName is { Length: > 0 } processName)
        {
            body.Append(CultureInfo.InvariantCulture, $"**Process:** `{processName}`").AppendLine().AppendLine();
        }
        if (result.FaultingModule is { Length: > 0 } faultingModule)
        {
            body.Append(CultureInfo.InvariantCulture, $"**Faulting module:** `{faultingModule}`").AppendLine().AppendLine();
        }
        if (result.FaultingThreadId is { Length: > 0 } faultingThreadId)
        {
            body.Append(
                    CultureInfo.InvariantCulture,
                    $"**{(isHang ? "Blocked" : "Faulting")} thread:** `{faultingThreadId}`")
                .AppendLine().AppendLine();
        }
        if (result.SymbolName is { Length: > 0 } symbolName)
        {
            body.Append(CultureInfo.InvariantCulture, $"**Faulting function:** `{symbolName}`").AppendLine().AppendLine();
        }
        if (result.FailureBucketId is { Length: > 0 } failureBucket)
        {
            body.Append(CultureInfo.InvariantCulture, $"**Failure bucket:** `{failureBucket}`").AppendLine().AppendLine();
        }

        if (result.StackFrames is { Count: > 0 } stackFrames)
        {
            body.AppendLine("**Top stack frames:**").AppendLine();
            body.AppendLine("```");
            // Only the first 10 frames are shown. With 14 captured frames the card lists 10 and
            // then "… 4 more frames captured".
            foreach (var frame in stackFrames.Take(10))
            {
                body.AppendLine(frame);
            }
            if (stackFrames.Count > 10)
            {
                body.Append(CultureInfo.InvariantCulture, $"… {stackFrames.Count - 10} more frames captured").AppendLine();
            }
            body.AppendLine("```").AppendLine();
        }

        if (result.HangSummary is { Length: > 0 } hangSummary)
        {
            body.AppendLine("**Hang analysis:**").AppendLine();
            body.AppendLine("```");
            body.AppendLine(hangSummary);
            body.AppendLine("```").AppendLine();
        }

        body.Append(
                CultureInfo.InvariantCulture,
                $"Captured {result.Dump.LastWriteUtc:yyyy-MM-dd HH:mm:ss} UTC.")
            .AppendLine().AppendLine();
        body.Append(CultureInfo.InvariantCulture, $"[Search the web for this {(isHang ? "hang" : "crash")}]({searchUrl})");

        var title = isHang
            ? $"App hang: {result.ProcessName ?? fileName}"
            : $"App crash: {result.ExceptionName ?? result.ExceptionCode ?? "unknown exception"}";

        // The Id comes from the dump's write time in whole seconds, so two dumps written in the
        // same second get the same Id.
        return new FindingCard(
            Id: $"windows-dump-{result.Dump.LastWriteUtc.ToUnixTimeSeconds()}",
            Title: title,
            Icon: FindingSeverityDisplay.GlyphFor(isHang ? FindingSeverity.Warn : FindingSeverity.Error),
            MarkdownBody: body.ToString(),
            Citations: [],
            SuggestedQuestions: [],
            InlineChart: null,
            Scope: CardScope.File,
            Severity: isHang ? FindingSeverity.Warn : FindingSeverity.Error);
    }

    /// <summary>The card for a kernel (bug-check) dump.</summary>
    private static FindingCard BuildKernelCard(DumpAnalysisResult result, ResolvedSearchProvider searchProvider)
    {
        // The title falls back to "Unknown bug check", but the search query gets the raw code,
        // which may be null.
        var bugCheck = result.BugCheckCode ?? "Unknown bug check";
        var searchQuery = Garneno.WindowsDump.DumpSearchLinkBuilder.BuildSearchQuery(result.BugCheckCode, result.FaultingModule);
        var searchUrl = searchProvider.BuildUrl(searchQuery);
        var fileName = DumpListItem.FileNameOf(result.Dump.FilePath);

        var body = new StringBuilder();
        body.Append(
            CultureInfo.InvariantCulture,
            $"Analyzed Windows crash dump **{fileName}** ({DescribeKind(result.Dump.Kind)}).")
            .AppendLine().AppendLine();
        if (result.ProbablyCausedBy is { Length: > 0 } cause)
        {
            body.Append(CultureInfo.InvariantCulture, $"**Probably caused by:** `{cause}`").AppendLine().AppendLine();
        }
        if (result.FaultingModule is { Length: > 0 } module)
        {
            body.Append(CultureInfo.InvariantCulture, $"**Faulting module:** `{module}`").AppendLine().AppendLine();
        }
        // Invariant format, whatever the machine's culture.
        body.Append(
            CultureInfo.InvariantCulture,
            $"Captured {result.Dump.LastWriteUtc:yyyy-MM-dd HH:mm:ss} UTC.")
            .AppendLine().AppendLine();
        body.Append(CultureInfo.InvariantCulture, $"[Search the web for this crash]({searchUrl})");

        return new FindingCard(
            Id: $"windows-dump-{result.Dump.LastWriteUtc.ToUnixTimeSeconds()}",
            Title: string.Create(CultureInfo.InvariantCulture, $"Windows crash: {bugCheck}"),
            Icon: FindingSeverityDisplay.GlyphFor(FindingSeverity.Error),
            MarkdownBody: body.ToString(),
            Citations: [],
            SuggestedQuestions: [],
            InlineChart: null,
            Scope: CardScope.File,
            Severity: FindingSeverity.Error);
    }

    /// <summary>
    /// Any kind not listed here is described simply as "dump".
    /// </summary>
    private static string DescribeKind(DumpKind kind) => kind switch
    {
        DumpKind.Full => "complete-memory dump",
        DumpKind.Kernel => "kernel-memory dump",
        DumpKind.Mini => "minidump",
        DumpKind.Live => "live-kernel report",
        DumpKind.UserMiniAppCrash => "app-crash dump",
        DumpKind.UserMiniAppHang => "user-mode app dump",
        _ => "dump"
    };

    [LoggerMessage(EventId = 1, Level = LogLevel.Warning, Message = "Windows dump dialog: probe/discovery failed; showing empty state")]
    private static partial void LogInitializeFailed(ILogger logger, Exception ex);

    [LoggerMessage(EventId = 2, Level = LogLevel.Warning, Message = "Windows dump dialog: analysis threw unexpectedly")]
    private static partial void LogAnalyzeFailed(ILogger logger, Exception ex);

    [LoggerMessage(EventId = 3, Level = LogLevel.Warning, Message = "Windows dump dialog: failed to load symbol settings; analyzing with the default symbol store")]
    private static partial void LogSymbolSettingsLoadFailed(ILogger logger, Exception ex);

    [LoggerMessage(EventId = 4, Level = LogLevel.Warning, Message = "Windows dump dialog: LILA troubleshooting threw unexpectedly; showing the deterministic parse only")]
    private static partial void LogTroubleshootFailed(ILogger logger, Exception ex);

    [LoggerMessage(EventId = 5, Level = LogLevel.Warning, Message = "Windows dump dialog: resolving the web-search provider threw; using the neutral fallback")]
    private static partial void LogSearchProviderResolveFailed(ILogger logger, Exception ex);
}
