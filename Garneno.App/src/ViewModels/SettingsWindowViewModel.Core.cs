using System.Collections.ObjectModel;
using System.Globalization;
using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garneno.Agent.Analysis;
using Garneno.App.Diagnostics;
using Garneno.App.Services;
using Garneno.Core.Diagnostics;
using Garneno.App.ViewModels.Settings;
using Garneno.Core.Audit;
using Garneno.Export;
using Garneno.Llm;
using Garneno.Llm.ModelCatalog;
using Garneno.Llm.Models;
using Garneno.Privacy;
using Garneno.Storage.Credentials;
using Garneno.Storage.Settings;
using Microsoft.Extensions.Logging;

namespace Garneno.App.ViewModels;

/// <summary>
/// The Settings view model's constructor, fields and derived properties: the pieces the
/// other parts of this class read but none of them declares.
/// </summary>
public sealed partial class SettingsWindowViewModel : ObservableObject
{
    private const string WebSearchAutoDisplay = "Automatic (browser default)";
    private const string WebSearchCustomDisplay = "Custom template";
    private const string DefaultEffortChoice = "(provider default)";
    private const string ReasoningEffortOff = "Off";
    private static readonly string AnthropicKeyName = LlmKeySlots.ForProvider("Anthropic");

    private readonly ISettingsStore _settingsStore;
    private readonly ICredentialStore _credentials;
    private readonly IAuditLog _auditLog;
    private readonly IApiKeyValidator _keyValidator;
    private readonly ModelCacheStore _modelCatalogCache;
    private readonly IDefaultSearchProviderResolver? _searchProviderResolver;
    private readonly ILogger _logger;
    private readonly IDetectionLabelCache? _detectionCache;
    private readonly ITempDebugLogController? _tempDebugLog;
    private readonly IInstanceIdentity? _instanceIdentity;
    private readonly IProviderFlowConfirmer? _flowConfirmer;
    private readonly ILlmProviderRefresher? _llmRefresher;
    private readonly IAiAvailabilityService? _aiAvailability;
    private AppSettings? _loadedSettings;
    /// <summary>
    /// Keys are compared by exact value. The map is copied, not shared, when it is saved.
    /// </summary>
    private Dictionary<string, KnobOverrides> _workingKnobOverrides = new(StringComparer.Ordinal);
    private bool _isLoadingSettings;
    private bool _isRebindingKnobs;
    private bool _skipSaveKeyValidation;
    private bool _isObservingEndpointListings;

    public SettingsWindowViewModel(
        ISettingsStore settingsStore,
        ICredentialStore credentials,
        IAuditLog auditLog,
        IModelRegistry modelRegistry,
        ModelCacheStore modelCatalogCache,
        IApiKeyValidator keyValidator,
        IEnumerable<IModelCatalogProvider> catalogProviders,
        ILogger<SettingsWindowViewModel> logger,
        IDefaultSearchProviderResolver? searchProviderResolver = null,
        ILlmReachabilityTracker? reachability = null,
        ZoomController? zoom = null,
        IDetectionLabelCache? detectionCache = null,
        ITempDebugLogController? tempDebugLog = null,
        IInstanceIdentity? instanceIdentity = null,
        IProviderFlowConfirmer? flowConfirmer = null,
        ILlmProviderRefresher? llmRefresher = null,
        IAiAvailabilityService? aiAvailability = null)
    {
        _llmRefresher = llmRefresher;
        _aiAvailability = aiAvailability;
        _flowConfirmer = flowConfirmer;
        _tempDebugLog = tempDebugLog;
        _instanceIdentity = instanceIdentity;
        Zoom = zoom;
        _detectionCache = detectionCache;
        _settingsStore = settingsStore;
        _credentials = credentials;
        _auditLog = auditLog;
        ModelRegistryForTests = modelRegistry;
        _modelCatalogCache = modelCatalogCache;
        _logger = logger;
        _searchProviderResolver = searchProviderResolver;
        // The providers are listed once, because they are searched again for every descriptor
        // below.
        var catalogs = catalogProviders.ToList();
        _keyValidator = keyValidator;
        LlmSettings = new LlmSettingsViewModel(
            LlmSettingsViewModel.Descriptors.Select(d => new ProviderConfigViewModel(
                d,
                catalogs.FirstOrDefault(c => string.Equals(c.ProviderId, ProviderTypeToProviderName(d.ProviderType), StringComparison.Ordinal)),
                modelCatalogCache,
                reachability,
                logger)),
            credentials);
        // These starting values match entries of the lists below: "DOCX" is the display name for
        // "docx".
        _selectedPageKey = "General";
        _selectedTheme = "system";
        _selectedDefaultExportFormat = "DOCX";
        _selectedWebSearchProvider = WebSearchAutoDisplay;
        _webSearchCustomTemplate = string.Empty;
        _memoryBudgetSummary = string.Empty;
    }

    /// <summary>Raised when the window should close: after a save, or on Cancel.</summary>
    public event EventHandler? CloseRequested;

    /// <summary>Raised after the settings have been written, with the saved value.</summary>
    public event EventHandler<AppSettings>? SettingsSaved;

    /// <summary>The model registry the pickers read; a property so tests can seed it.</summary>
    internal IModelRegistry ModelRegistryForTests { get; }

    private ILogger _log => _logger;

    private ICredentialStore _apiKeyStore => _credentials;

    /// <summary>The window zoom the General page adjusts; null when none is registered.</summary>
    public ZoomController? Zoom { get; }

    /// <summary>The per-provider cards of the LLM providers page.</summary>
    public LlmSettingsViewModel LlmSettings { get; }

    /// <summary>The Updates page's card; the shell hands in its own.</summary>
    public UpdateNotificationsViewModel? UpdateNotifications { get; set; }

    public string AppVersion { get; } =
        typeof(SettingsWindowViewModel).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    public IReadOnlyList<string> ProviderTypes { get; } =
        LlmSettingsViewModel.Descriptors.Select(d => d.ProviderType).ToList();

    public IReadOnlyList<string> Themes { get; } = ["system", "light", "dark"];

    public IReadOnlyList<string> EffortChoices { get; } = [DefaultEffortChoice, "Low", "Medium", "High", "Max"];

    public IReadOnlyList<string> DefaultExportFormats { get; } = ExportFormatDisplayByToken.Values.ToList();

    public IReadOnlyList<string> WebSearchProviders { get; } = WebSearchDisplayByToken.Values.ToList();

    /// <summary>The collection dialog's time windows, in its order: the setting stores the dialog's index.</summary>
    public IReadOnlyList<string> VeeamTimeWindowOptions { get; } = ["Last 1 hour", "Last 8 hours", "Last 24 hours", "Last 7 days"];

    public IReadOnlyList<string> DiagnosticsProfiles { get; } = DiagnosticsProfileTokens;

    public IReadOnlyList<string> MemoryBudgetModes { get; } = MemoryBudgetModeTokens;

    public IReadOnlyList<TypeAction> TypeActions { get; } = Enum.GetValues<TypeAction>();

    public IReadOnlyList<MaskingAction> MaskingActions { get; } = Enum.GetValues<MaskingAction>();

    /// <summary>The fixed web-search allow-list of the OS event analysis, shown read-only.</summary>
    public IReadOnlyList<string> AllowedWebSearchDomains => OsEventAnalyzer.AllowedWebSearchDomains;

    public ObservableCollection<ModelEntry> Models { get; } = [];

    public ObservableCollection<PurposePickerItem> PurposePickers { get; } = [];

    public ObservableCollection<FallbackChainRow> FallbackChains { get; } = [];

    public ObservableCollection<CustomHeaderRow> CustomHeaders { get; } = [];

    public ProviderConfigViewModel? ActiveProviderConfig => LlmSettings.Providers.FirstOrDefault(
        p => string.Equals(p.Descriptor.ProviderType, SelectedProviderType, StringComparison.Ordinal));

    public bool IsModelFreeForm => ModelOwnership.IsFreeFormProvider(SelectedProviderType);

    public string ModelHelpText => IsModelFreeForm
        ? $"{SelectedProviderType} serves whatever models its endpoint lists; the id is sent as typed."
        : string.Empty;

    /// <summary>The active provider card's key status, shown under the provider picker.</summary>
    public string ActiveKeyLifecycleText => ActiveProviderConfig?.StatusMessage ?? string.Empty;

    public bool HasActiveKeyLifecycleText => ActiveKeyLifecycleText.Length > 0;

    public string ModelFieldHint => IsModelFreeForm
        ? "Type the model id the endpoint serves."
        : "Pick a model, or refresh the list from the provider.";

    /// <summary>
    /// Each of these derived properties depends on the provider, so each is raised when the
    /// provider changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ActiveProviderConfig))]
    [NotifyPropertyChangedFor(nameof(IsModelFreeForm))]
    [NotifyPropertyChangedFor(nameof(ModelFieldHint))]
    [NotifyPropertyChangedFor(nameof(ModelHelpText))]
    [NotifyPropertyChangedFor(nameof(ActiveKeyLifecycleText))]
    [NotifyPropertyChangedFor(nameof(HasActiveKeyLifecycleText))]
    [NotifyPropertyChangedFor(nameof(CurrentKnobScopeLabel))]
    private string _selectedProviderType = "Anthropic";

    [ObservableProperty] private string _saveValidationMessage = string.Empty;
    [ObservableProperty] private bool _showSaveAnywayAction;
    [ObservableProperty] private string _foreignPurposePinWarning = string.Empty;
    [ObservableProperty] private decimal? _currentTemperature;
    [ObservableProperty] private decimal? _currentTopP;
    [ObservableProperty] private decimal? _currentTopK;
    [ObservableProperty] private string _currentThinkingEffort = DefaultEffortChoice;
    [ObservableProperty] private bool _samplingKnobsEnabled = true;
    [ObservableProperty] private string _samplingKnobsHint = string.Empty;
    [ObservableProperty] private string _modelRefreshStatus = string.Empty;
    [ObservableProperty] private bool _isRefreshingModels;
    [ObservableProperty] private string _credentialBackendName = string.Empty;
    [ObservableProperty] private string _huggingFaceApiKey = string.Empty;
    [ObservableProperty] private string _browserDefaultSearchProviderText = "the browser's default search engine";
    [ObservableProperty] private string _settingsFilePath = string.Empty;
    [ObservableProperty] private string _auditsFolderPath = string.Empty;
    [ObservableProperty] private string _tempDebugLogFolderPath = string.Empty;
    [ObservableProperty] private string _sessionIdentityText = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AuditSessionFileName), nameof(HasAuditSessionFile))]
    private string _auditSessionFilePath = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ActiveDebugLogFileName), nameof(HasActiveDebugLogFile))]
    private string _activeDebugLogFilePath = string.Empty;
    [ObservableProperty] private TypeAction _cryptoWalletAction = TypeAction.Tokenize;
    [ObservableProperty] private TypeAction _windowsSidAction = TypeAction.Tokenize;
    [ObservableProperty] private TypeAction _usernameAction = TypeAction.Tokenize;
    [ObservableProperty] private bool _imageAttachmentsEnabled = true;
    [ObservableProperty] private MaskingAction _ipv4ReportMask;
    [ObservableProperty] private MaskingAction _ipv6ReportMask;
    [ObservableProperty] private MaskingAction _fqdnReportMask;
    [ObservableProperty] private MaskingAction _hostnameReportMask;
    [ObservableProperty] private MaskingAction _emailReportMask;
    [ObservableProperty] private string _veeamDefaultHostname = string.Empty;
    /// <summary>
    /// Index 1 of VeeamTimeWindowOptions is "Last 8 hours".
    /// </summary>
    [ObservableProperty] private int _veeamDefaultWindowIndex = 1;
    [ObservableProperty] private bool _veeamDefaultIncludeServer = true;
    [ObservableProperty] private bool _veeamDefaultIncludeProxy = true;
    [ObservableProperty] private bool _veeamDefaultIncludeRepository = true;
    [ObservableProperty] private bool _veeamSshExperimentalEnabled;
    [ObservableProperty] private bool _syslogEnabled;
    /// <summary>
    /// 514 is the standard syslog port and serves as the default for both UDP and TCP.
    /// </summary>
    [ObservableProperty] private int _syslogUdpPort = 514;
    [ObservableProperty] private int _syslogTcpPort = 514;
    [ObservableProperty] private bool _syslogSpoolEnabled = true;
    [ObservableProperty] private int _syslogSpoolCapMib = 2048;
    [ObservableProperty] private int _syslogRamCapMib = 64;
    [ObservableProperty] private int _osEventMinFindings = 2;
    [ObservableProperty] private int _osEventMaxOutputTokens = 8192;
    [ObservableProperty] private bool _osEventWebSearchEnabledByDefault;
    [ObservableProperty] private int _osEventMaxWebSearches = 5;
    [ObservableProperty] private bool _chatWebSearchEnabled;
    [ObservableProperty] private int _chatMaxWebSearches = 5;
    [ObservableProperty] private bool _dumpSymbolsUseMicrosoftServer = true;
    [ObservableProperty] private string _dumpSymbolPathsText = string.Empty;

    private static readonly string[] DiagnosticsProfileTokens = ["Off", "Low", "Standard", "High", "Extreme", "Auto"];

    private static readonly string[] MemoryBudgetModeTokens = ["auto", "percent", "absolute"];

    private static readonly IReadOnlyDictionary<string, string> ExportFormatDisplayByToken =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["docx"] = "DOCX",
            ["markdown"] = "Markdown",
            ["html"] = "HTML",
            ["csv"] = "CSV",
        };

    private static readonly IReadOnlyDictionary<string, string> WebSearchDisplayByToken =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [KnownSearchProviders.AutoToken] = WebSearchAutoDisplay,
            [KnownSearchProviders.DuckDuckGoToken] = "DuckDuckGo",
            [KnownSearchProviders.GoogleToken] = "Google",
            [KnownSearchProviders.BingToken] = "Bing",
            [KnownSearchProviders.CustomToken] = WebSearchCustomDisplay,
        };

    private static readonly (LlmPurpose Purpose, string Label)[] PurposeLabels =
        Enum.GetValues<LlmPurpose>().Select(p => (p, p.ToString())).ToArray();

    private static readonly IReadOnlyDictionary<LlmPurpose, string> PurposeDescriptions =
        new Dictionary<LlmPurpose, string>();

    private static int DiagnosticsProfileIndexFromToken(string? token)
    {
        var index = Array.FindIndex(DiagnosticsProfileTokens, t => string.Equals(t, token, StringComparison.OrdinalIgnoreCase));
        // An unknown or null token selects the last entry, "Auto", not "Off". The match ignores
        // case: "standard" gives 2 and "bogus" gives 5.
        return index < 0 ? DiagnosticsProfileTokens.Length - 1 : index;
    }

    /// <summary>"auto", "percent", "absolute" as Storage reads them; anything else is Auto.</summary>
    private static int MemoryBudgetModeIndexFromString(string? mode)
        => Math.Max(0, Array.FindIndex(MemoryBudgetModeTokens, t => string.Equals(t, mode, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// The files this running instance writes, for the Diagnostics page: the audit session file
    /// and its folder, the temp debug log and its folder, and the instance stamp naming them.
    /// </summary>
    private void RefreshInstanceFileProperties()
    {
        SettingsFilePath = _settingsStore.FilePath;
        AuditSessionFilePath = _auditLog.CurrentSessionFilePath ?? string.Empty;
        // If there is no session file, or its directory is empty, the folder falls back to
        // "audits" under the production local data root.
        AuditsFolderPath = Path.GetDirectoryName(AuditSessionFilePath) is { Length: > 0 } auditDir
            ? auditDir
            : Path.Combine(GarnenoDataRoots.ProductionDefaults().LocalRoot, "audits");
        ActiveDebugLogFilePath = _tempDebugLog?.CurrentLogFilePath ?? string.Empty;
        // The logger's own directory is preferred; otherwise the active file's directory is used,
        // and failing that, empty.
        TempDebugLogFolderPath = (_tempDebugLog as TempFileDebugLoggerProvider)?.LogDirectory
            ?? Path.GetDirectoryName(ActiveDebugLogFilePath) ?? string.Empty;
        // The start time is shown in local time, formatted with the invariant culture, so it reads
        // the same in any locale.
        SessionIdentityText = _instanceIdentity is null
            ? string.Empty
            : string.Create(CultureInfo.InvariantCulture, $"This window: started {_instanceIdentity.StartedUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss}, PID {_instanceIdentity.ProcessId} ({_instanceIdentity.Stamp})");
    }

    public string AuditSessionFileName => Path.GetFileName(AuditSessionFilePath);

    public bool HasAuditSessionFile => AuditSessionFilePath.Length > 0;

    public string ActiveDebugLogFileName => Path.GetFileName(ActiveDebugLogFilePath);

    public bool HasActiveDebugLogFile => ActiveDebugLogFilePath.Length > 0;

    private async Task RefreshBrowserDefaultSearchProviderAsync(CancellationToken ct)
    {
        if (_searchProviderResolver is null)
        {
            return;
        }

        try
        {
            // The continuation resumes on the captured context because the result sets a bound
            // property. A null probe keeps the current text.
            var probed = await _searchProviderResolver.ProbeBrowserDefaultAsync(ct).ConfigureAwait(true);
            if (probed is not null)
            {
                BrowserDefaultSearchProviderText = probed.Name;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            LogBrowserSearchProbeFailed(_logger, ex);
        }
    }

    /// <summary>
    /// With the defaults of 70 and 4.0, percent mode reads "70% of physical memory, keeping 4 GiB
    /// free". Any index other than 1 or 2 reads as automatic.
    /// </summary>
    private void RecomputeMemoryBudgetSummary()
        => MemoryBudgetSummary = SelectedMemoryBudgetModeIndex switch
        {
            1 => string.Create(CultureInfo.InvariantCulture, $"{MemoryBudgetPercent}% of physical memory, keeping {MemoryReserveFloorGib} GiB free"),
            2 => string.Create(CultureInfo.InvariantCulture, $"{MemoryBudgetAbsoluteGb} GiB, keeping {MemoryReserveFloorGib} GiB free"),
            _ => string.Create(CultureInfo.InvariantCulture, $"Automatic, keeping {MemoryReserveFloorGib} GiB free"),
        };

    partial void OnSelectedMemoryBudgetModeIndexChanged(int value) => RecomputeMemoryBudgetSummary();

    partial void OnMemoryBudgetPercentChanged(int value) => RecomputeMemoryBudgetSummary();

    partial void OnMemoryBudgetAbsoluteGbChanged(double value) => RecomputeMemoryBudgetSummary();

    partial void OnMemoryReserveFloorGibChanged(double value) => RecomputeMemoryBudgetSummary();

    partial void OnSelectedModelChanged(string value)
    {
        // While loading, the stored model is being restored, so neither the purpose pickers nor
        // the knobs are rebound from it.
        if (_isLoadingSettings)
        {
            return;
        }

        // The purpose pickers follow the new main model before the knobs are rebound for it.
        CouplePurposePickersToMainModel(value);
        RebindKnobs();
    }

    partial void OnCurrentTemperatureChanged(decimal? value) => SaveCurrentKnobs();

    partial void OnCurrentTopPChanged(decimal? value) => SaveCurrentKnobs();

    partial void OnCurrentTopKChanged(decimal? value) => SaveCurrentKnobs();

    partial void OnCurrentThinkingEffortChanged(string value) => SaveCurrentKnobs();

    partial void OnSelectedProviderTypeChanged(string? oldValue, string newValue)
    {
        // A null old value is the first assignment. While settings are loading, the provider is
        // only being restored, so no switch flow should run.
        if (_isLoadingSettings || oldValue is null)
        {
            return;
        }

        // The handler does not wait for the flow; the task is kept so it can be awaited from
        // outside.
        ProviderSwitchFlowForTesting = RunProviderSwitchFlowAsync(oldValue, newValue);
    }

    /// <summary>
    /// A model the new provider cannot serve is confirmed first: declining puts the previous
    /// provider back; accepting clears the model so one of the new provider's is picked.
    /// </summary>
    private async Task RunProviderSwitchFlowAsync(string oldProviderType, string newProviderType)
    {
        try
        {
            var previousModel = SelectedModel;
            var carried = CarriedModelForSwitch(oldProviderType, newProviderType, previousModel);
            // An empty carried id means the previous model cannot move to the new provider, so the
            // switch is confirmed first. A null one leaves SelectedModel as it is. With no
            // confirmer registered, the switch goes ahead without asking.
            if (carried is { Length: 0 }
                && _flowConfirmer is not null
                && !await _flowConfirmer.ConfirmProviderSwitchAsync(oldProviderType, newProviderType, previousModel).ConfigureAwait(true))
            {
                // Assigning the old provider back raises the change handler again, which starts
                // another switch flow in the reverse direction.
                SelectedProviderType = oldProviderType;
                return;
            }

            if (carried is not null)
            {
                // Accepting the switch with an empty carried id clears the model, so one of the
                // new provider's models has to be picked.
                SelectedModel = carried;
            }

            // Before any settings have loaded, the repopulation works from the defaults.
            await RepopulateForProviderAsync(_loadedSettings ?? AppSettings.CreateDefault()).ConfigureAwait(true);
            RebindKnobs();
        }
        catch (Exception ex)
        {
            LogProviderSwitchFlowFailed(_logger, ex);
        }
    }

    /// <summary>Fills the main model picker and keeps the saved id in it.</summary>
    private void SeedSimpleModelList(IReadOnlyList<ModelEntry> models, string selectedModelId)
    {
        ApplyModels(models);
        SelectedModel = selectedModelId;
        // PickerSelectedModel is computed from Models and SelectedModel, so the picker is told to
        // read it again.
        OnPropertyChanged(nameof(PickerSelectedModel));
    }

    /// <summary>
    /// SelectedModel is read before Models is cleared and put back after: the free-form box
    /// empties its text, and so SelectedModel, when its selected item goes.
    /// </summary>
    private void ApplyModels(IReadOnlyList<ModelEntry> models)
    {
        var selectedModel = SelectedModel;
        Models.Clear();
        foreach (var model in models)
        {
            Models.Add(model);
        }

        ModelSelectionGuard.EnsureSavedIdPresent(Models, selectedModel);
        SelectedModel = selectedModel;
        // Models has changed under the picker, so its computed selection is raised again.
        OnPropertyChanged(nameof(PickerSelectedModel));
    }

    [RelayCommand]
    private Task RefreshModelsAsync(CancellationToken ct) => RefreshModelsCoreAsync(true, ct);

    /// <summary>
    /// Shows the cached list for the active provider; with <paramref name="live"/> (the AI page's
    /// ↻), first has the provider card list the models as its own ↻ does, keyless endpoints too.
    /// </summary>
    private async Task RefreshModelsCoreAsync(bool live, CancellationToken ct)
    {
        var providerId = ProviderTypeToProviderName(SelectedProviderType);
        IsRefreshingModels = true;
        try
        {
            if (live && ActiveProviderConfig is { } card)
            {
                try
                {
                    // The card's own connection test lists the models. A failure is only logged,
                    // and the cached list below is still shown.
                    await card.TestConnectionAsync(ct).ConfigureAwait(true);
                    // The status is cleared only when the test succeeds; after a failure the
                    // previous text stays.
                    ModelRefreshStatus = string.Empty;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    LogLiveCatalogRefreshFailed(_logger, ex, providerId);
                }
            }

            // The cache is read after the live listing so that a list fetched just now is the one
            // shown.
            await LoadCachedModelsAsync(providerId, ct).ConfigureAwait(true);
            await RefreshPurposePickerModelsAsync(ct).ConfigureAwait(true);
        }
        finally
        {
            // This runs on success, failure and cancellation alike, so the busy flag never stays
            // set.
            IsRefreshingModels = false;
        }
    }

    /// <summary>
    /// This is fire-and-forget with no cancellation. The task is discarded, so its exceptions are
    /// not observed here.
    /// </summary>
    private void OnEndpointModelsListed(object? sender, EndpointModelsListedEventArgs e)
        => _ = RefreshModelsCoreAsync(false, CancellationToken.None);

    /// <summary>
    /// Deletes the provider's key from the credential store at once (not at Save) and clears
    /// its card; a provider that needs a key then runs without AI until one is added.
    /// </summary>
    [RelayCommand]
    private async Task RemoveApiKeyAsync(ProviderConfigViewModel? card, CancellationToken ct)
    {
        // A null card, or a declined confirmation, deletes nothing. With no confirmer registered,
        // the key is removed without asking.
        if (card is null
            || (_flowConfirmer is not null
                && !await _flowConfirmer.ConfirmRemoveKeyAsync(card.DisplayName, ct).ConfigureAwait(true)))
        {
            return;
        }

        // The key is removed from the store here, so Cancel on the window does not bring it back.
        _credentials.DeleteSecret(card.Descriptor.CredentialKey);
        card.ApiKey = string.Empty;
        // The card is told whether it is the active one, which decides how its status is shown.
        card.InitializeStatusFromKey(ReferenceEquals(card, ActiveProviderConfig));
        // The active key text is read from the card's status, which this view model does not
        // observe, so both properties are raised by hand.
        OnPropertyChanged(nameof(ActiveKeyLifecycleText));
        OnPropertyChanged(nameof(HasActiveKeyLifecycleText));
        // The chain is rebuilt at once so the next AI call no longer uses the removed key.
        await RebuildLlmChainAsync().ConfigureAwait(true);
        LogApiKeyRemoved(_logger, card.Descriptor.ProviderType);
    }

    /// <summary>
    /// Rebuilds the live provider chain from the stored settings and keys, so the next AI call
    /// uses them without a restart, then refreshes the AI availability in the background.
    /// A failed rebuild is logged and the previous chain stays.
    /// </summary>
    private async Task RebuildLlmChainAsync()
    {
        if (_llmRefresher is not null)
        {
            try
            {
                // A cancellation propagates to the caller; every other failure is logged and the
                // previous chain stays.
                await _llmRefresher.InvalidateAndRebuildAsync().ConfigureAwait(true);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                LogLlmRebuildFailed(_logger, ex);
            }
        }

        // The refresh is not awaited. The continuation runs only on a fault, which is why
        // t.Exception is never null there. It runs on the default scheduler, so logging does not
        // need the UI thread.
        _aiAvailability?.RefreshAsync().ContinueWith(
            t => LogAvailabilityRefreshFailed(_logger, t.Exception!.GetBaseException()),
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted,
            TaskScheduler.Default);
    }

    /// <summary>Forgets every remembered log-type classification on this machine.</summary>
    [RelayCommand]
    private async Task ClearDetectionCacheAsync(CancellationToken ct)
    {
        if (_detectionCache is null)
        {
            DetectionCacheStatus = "No detection cache on this machine.";
            return;
        }

        var removed = await _detectionCache.ClearAsync(ct).ConfigureAwait(true);
        DetectionCacheStatus = string.Create(CultureInfo.InvariantCulture, $"Cleared {removed} remembered classification(s).");
    }

    /// <summary>
    /// Verifies the edited keys, writes the keys and the settings, records the audit rows and
    /// asks the window to close. Nothing is written when a key check stops the save.
    /// </summary>
    [RelayCommand]
    private async Task SaveAsync(CancellationToken ct)
    {
        // Any message and "save anyway" offer left from an earlier attempt are cleared before a
        // new check.
        SaveValidationMessage = string.Empty;
        ShowSaveAnywayAction = false;
        // A true result from the check stops the save. _skipSaveKeyValidation bypasses the check
        // entirely.
        if (!_skipSaveKeyValidation && await ValidateEditedApiKeysForSaveAsync(ct).ConfigureAwait(true))
        {
            return;
        }

        // Built on the settings as stored now, so a value written meanwhile outside the window
        // (the zoom buttons' UiZoom) is not undone by the copy loaded when the window opened.
        var before = await _settingsStore.LoadAsync(ct).ConfigureAwait(true);
        var providerName = ProviderTypeToProviderName(SelectedProviderType);
        // The headers of every other provider are copied unchanged; only the active provider's
        // entry is replaced. Rows with a blank name are dropped, names are trimmed, and values are
        // kept as typed.
        var headers = new Dictionary<string, IReadOnlyList<CustomHeader>>(before.CustomHeadersByProvider, StringComparer.Ordinal)
        {
            [providerName] = CustomHeaders
                .Where(h => !string.IsNullOrWhiteSpace(h.Name))
                .Select(h => new CustomHeader(h.Name.Trim(), h.Value, h.IsSensitive))
                .ToList(),
        };
        // These maps are rebuilt from the rows alone, so a purpose reset to its default loses its
        // stored override.
        var purposeModels = new Dictionary<string, string>(StringComparer.Ordinal);
        var purposeBudgets = new Dictionary<string, int>(StringComparer.Ordinal);
        var purposeEfforts = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var row in PurposePickers)
        {
            var key = row.Purpose.ToString();
            // Only overrides are stored. A row left at its default keeps following the catalog
            // default instead of being pinned to today's value.
            if (!row.IsModelSelectionAtDefault)
            {
                purposeModels[key] = row.SelectedModelId;
            }

            // A budget equal to the catalog default is not stored. For example, 8000 against a
            // default of 8000 is skipped, while 12000 is written.
            if (row.ThinkingBudgetTokens != row.CatalogDefaultThinkingBudget)
            {
                purposeBudgets[key] = row.ThinkingBudgetTokens;
            }

            // The inherit choice writes nothing, so the purpose takes the global reasoning effort.
            if (!string.Equals(row.SelectedEffort, PurposePickerItem.InheritEffortChoice, StringComparison.Ordinal))
            {
                purposeEfforts[key] = row.SelectedEffort;
            }
        }

        // Note in the copy below: TsfAutoExtractConfirmed is the inverse of ConfirmArchiveImports.
        // Out-of-range picker indices are clamped, so -1 saves "Off" and 9 saves "Auto". An
        // unmatched display name keeps the stored token. Symbol paths are split on line breaks,
        // with blank lines removed. The knob overrides are copied so later edits do not reach the
        // saved value.
        var after = before with
        {
            Theme = SelectedTheme,
            LlmModel = SelectedModel,
            MemoryTier = SelectedMemoryTier,
            LlmProviderType = SelectedProviderType,
            LlmBaseUrl = ActiveProviderConfig?.BaseUrl ?? before.LlmBaseUrl,
            TsfAutoExtractConfirmed = !ConfirmArchiveImports,
            ConfirmLargeLoads = ConfirmLargeLoads,
            ConfirmOnExit = ConfirmOnExit,
            DiagnosticsCaptureEnabled = DiagnosticsCaptureEnabled,
            DiagnosticsBufferProfile = DiagnosticsProfileTokens[Math.Clamp(SelectedDiagnosticsProfileIndex, 0, DiagnosticsProfileTokens.Length - 1)],
            AuditRetentionSessions = AuditRetentionSessions,
            DiagnosticsTempFileLoggingEnabled = DiagnosticsTempFileLoggingEnabled,
            SessionRecoveryEnabled = SessionRecoveryEnabled,
            SessionRecoveryKeepCount = SessionRecoveryKeepCount,
            DefaultExportFormat = TokenFor(ExportFormatDisplayByToken, SelectedDefaultExportFormat, before.DefaultExportFormat),
            WebSearchProvider = TokenFor(WebSearchDisplayByToken, SelectedWebSearchProvider, before.WebSearchProvider),
            WebSearchCustomTemplate = WebSearchCustomTemplate,
            TypeAwareAnalysisEnabled = TypeAwareAnalysisEnabled,
            AnalyzeImmediatelyOnLoad = AnalyzeImmediatelyOnLoad,
            LogTypeDetectionDedupeEnabled = LogTypeDetectionDedupeEnabled,
            MemoryBudgetMode = MemoryBudgetModeTokens[Math.Clamp(SelectedMemoryBudgetModeIndex, 0, MemoryBudgetModeTokens.Length - 1)],
            MemoryBudgetPercent = MemoryBudgetPercent,
            MemoryBudgetAbsoluteGb = MemoryBudgetAbsoluteGb,
            MemoryReserveFloorGib = MemoryReserveFloorGib,
            Ipv4Action = Ipv4Action.ToString(),
            Ipv6Action = Ipv6Action.ToString(),
            FqdnAction = FqdnAction.ToString(),
            ApiKeyAction = ApiKeyAction.ToString(),
            JwtAction = JwtAction.ToString(),
            ConnectionStringAction = ConnectionStringAction.ToString(),
            PrivateKeyBlockAction = PrivateKeyBlockAction.ToString(),
            MacAddressAction = MacAddressAction.ToString(),
            UrlCredentialsAction = UrlCredentialsAction.ToString(),
            IbanAction = IbanAction.ToString(),
            CryptoWalletAction = CryptoWalletAction.ToString(),
            WindowsSidAction = WindowsSidAction.ToString(),
            UsernameAction = UsernameAction.ToString(),
            ImageAttachmentsEnabled = ImageAttachmentsEnabled,
            Ipv4ReportMask = Ipv4ReportMask.ToString(),
            Ipv6ReportMask = Ipv6ReportMask.ToString(),
            FqdnReportMask = FqdnReportMask.ToString(),
            HostnameReportMask = HostnameReportMask.ToString(),
            EmailReportMask = EmailReportMask.ToString(),
            ExtendedThinkingEnabled = ExtendedThinkingEnabled,
            LlmReasoningEffort = LlmGlobalReasoningEffort,
            MaxOutputTokens = MaxOutputTokens,
            LogTypeInitialSampleCount = LogTypeInitialSampleCount,
            LogTypeExtendedSampleCount = LogTypeExtendedSampleCount,
            LogTypeConfidenceThreshold = LogTypeConfidenceThreshold,
            BestEffortTextAdmissionCapMib = BestEffortTextAdmissionCapMib,
            VeeamDefaultHostname = VeeamDefaultHostname,
            VeeamDefaultWindowIndex = VeeamDefaultWindowIndex,
            VeeamDefaultIncludeServer = VeeamDefaultIncludeServer,
            VeeamDefaultIncludeProxy = VeeamDefaultIncludeProxy,
            VeeamDefaultIncludeRepository = VeeamDefaultIncludeRepository,
            VeeamSshExperimentalEnabled = VeeamSshExperimentalEnabled,
            SyslogEnabled = SyslogEnabled,
            SyslogUdpPort = SyslogUdpPort,
            SyslogTcpPort = SyslogTcpPort,
            SyslogSpoolEnabled = SyslogSpoolEnabled,
            SyslogSpoolCapMib = SyslogSpoolCapMib,
            SyslogRamCapMib = SyslogRamCapMib,
            OsEventMinFindings = OsEventMinFindings,
            OsEventMaxOutputTokens = OsEventMaxOutputTokens,
            OsEventWebSearchEnabledByDefault = OsEventWebSearchEnabledByDefault,
            OsEventMaxWebSearches = OsEventMaxWebSearches,
            ChatWebSearchEnabled = ChatWebSearchEnabled,
            ChatMaxWebSearches = ChatMaxWebSearches,
            DumpSymbolsUseMicrosoftServer = DumpSymbolsUseMicrosoftServer,
            DumpSymbolPaths = DumpSymbolPathsText
                .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            UpdateCheck = before.UpdateCheck with
            {
                CheckForUpdatesEnabled = CheckForUpdatesEnabled,
                CrashReportsEnabled = CrashReportsEnabled,
                FeatureUsageEnabled = FeatureUsageEnabled,
            },
            KnobOverridesPerModel = new Dictionary<string, KnobOverrides>(_workingKnobOverrides, StringComparer.Ordinal),
            CustomHeadersByProvider = headers,
            PurposeModelOverrides = purposeModels,
            PurposeThinkingBudgetOverrides = purposeBudgets,
            PurposeReasoningEffortOverrides = purposeEfforts,
        };

        // Keys are written before the settings. If the settings write then fails, the keys are
        // already stored.
        LlmSettings.PersistKeys();
        // A blank Hugging Face key leaves any stored key in place; it never deletes one.
        if (!string.IsNullOrWhiteSpace(HuggingFaceApiKey))
        {
            _credentials.SetSecret("huggingface-api-key", HuggingFaceApiKey);
        }

        await _settingsStore.SaveAsync(after, ct).ConfigureAwait(true);
        // Later provider switches in this window repopulate from what was just saved.
        _loadedSettings = after;
        // The audit compares the settings as stored before this save with what was written.
        await AppendSettingsAuditAsync(before, after, ct).ConfigureAwait(true);
        // The chain is rebuilt only after both the keys and the settings are stored, so it reads
        // the new values.
        await RebuildLlmChainAsync().ConfigureAwait(true);
        SettingsSaved?.Invoke(this, after);
        // Close comes last, after listeners have received the saved settings.
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    private static string TokenFor(IReadOnlyDictionary<string, string> displayByToken, string display, string fallback)
        => displayByToken.FirstOrDefault(p => string.Equals(p.Value, display, StringComparison.Ordinal)).Key ?? fallback;

    /// <summary>Defaults of the storage tier and memory budget pickers, as Storage stores them.</summary>
    private static class MemoryTierCatalog
    {
        public const string DefaultTier = "auto";
    }

    private static class MemoryBudgetCatalog
    {
        public const int DefaultPercent = 70;
        public const double DefaultAbsoluteGb = 0d;
        public const double DefaultReserveFloorGib = 4.0;
    }

    private static class LogTypeDetectionCache
    {
        public const bool IsEnabled = true;
    }

    public bool IsWebSearchCustomTemplateVisible
        => string.Equals(SelectedWebSearchProvider, WebSearchCustomDisplay, StringComparison.Ordinal);

    public string EffectiveWebSearchProviderText
    {
        get
        {
            if (IsWebSearchCustomTemplateVisible)
            {
                // An invalid template falls back to the browser default, and the text says so.
                return SearchTemplateNormalizer.TryNormalize(WebSearchCustomTemplate, out var normalized)
                    ? "Web searches use: " + normalized
                    : "Web searches use the browser default until the template is valid.";
            }

            // "Automatic" shows the probed browser engine's name, or the generic wording when no
            // probe succeeded.
            return string.Equals(SelectedWebSearchProvider, WebSearchAutoDisplay, StringComparison.Ordinal)
                ? "Web searches use: " + BrowserDefaultSearchProviderText
                : "Web searches use: " + SelectedWebSearchProvider;
        }
    }

    public string WebSearchCustomTemplateError
        => IsWebSearchCustomTemplateVisible
           && !SearchTemplateNormalizer.TryNormalize(WebSearchCustomTemplate, out _)
            ? "Enter a web address containing {searchTerms}, or a known engine's name."
            : string.Empty;

    public bool HasWebSearchCustomTemplateError => WebSearchCustomTemplateError.Length > 0;

    public string CurrentKnobScopeLabel => $"Applies to {SelectedProviderType} · {SelectedModel}";

    /// <summary>The picker's view of <see cref="SelectedModel"/>; null when the id is not listed.</summary>
    public ModelEntry? PickerSelectedModel
    {
        get => Models.FirstOrDefault(m => string.Equals(m.Id, SelectedModel, StringComparison.Ordinal));
        set
        {
            // A null selection is ignored, so a picker cleared while Models is rebuilt does not
            // wipe SelectedModel.
            if (value is not null)
            {
                SelectedModel = value.Id;
            }
        }
    }

    /// <summary>The free-form text box's view of <see cref="SelectedModel"/>.</summary>
    public string TypedModel
    {
        get => SelectedModel;
        // Null becomes empty, and surrounding spaces are trimmed before the id is stored.
        set => SelectedModel = value?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// The warning applies only to free-form providers with a model typed in.
    /// </summary>
    public string FreeFormModelWarning
        => IsModelFreeForm
           && !string.IsNullOrWhiteSpace(SelectedModel)
           && ClassifyModelForProvider(SelectedModel, SelectedProviderType) == ModelOwnershipVerdict.Foreign
            ? $"{SelectedModel} belongs to another provider; {SelectedProviderType} may not serve it."
            : string.Empty;

    /// <summary>
    /// Indices follow MemoryBudgetModeTokens: 1 is "percent" and 2 is "absolute".
    /// </summary>
    public bool IsPercentBudgetMode => SelectedMemoryBudgetModeIndex == 1;

    public bool IsAbsoluteBudgetMode => SelectedMemoryBudgetModeIndex == 2;
}
