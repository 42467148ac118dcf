/*
 * Hydrates the Settings window from persisted settings and rebuilds the per-purpose model pickers,
 * fallback-chain rows and custom-header rows for the active LLM provider. LoadAsync drives the
 * flow: it reads the store, raises the _isLoadingSettings gate, copies every stored value into
 * bindable properties, loads the merged model list once and hands it to each picker builder, then
 * lowers the gate and rebinds the sampling knobs. RepopulateForProviderAsync reruns the picker
 * builders from a settings snapshot after the provider changes, and CarriedModelForSwitch decides
 * what model value follows that switch. Model catalog loads are reread on each use; when one
 * throws InvalidOperationException, the failure is logged and the caller degrades to empty pickers
 * or a null catalog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garneno.App.ViewModels.Settings;
using Garneno.Core.Audit;
using Garneno.Export;
using Garneno.Llm;
using Garneno.Llm.ModelCatalog;
using Garneno.Privacy;
using Garneno.Storage.Settings;

namespace Garneno.App.ViewModels;

/// <summary>
/// ViewModel for the Settings window. Loads from / saves to
/// <see cref="AppSettings"/> via <see cref="AppSettingsStore"/>. No
/// Avalonia dependency lives here — the window shell is responsible
/// only for binding visuals.
/// </summary>
public sealed partial class SettingsWindowViewModel : ObservableObject
{
    /// <summary>
    /// Loads the persisted <see cref="AppSettings"/> into the ViewModel
    /// and populates the model / fallback-chain pickers.
    /// </summary>
    public async Task LoadAsync(CancellationToken ct = default)
    {
        // ConfigureAwait(true) resumes on the captured context, so the bound property assignments
        // below run on the same context that started the load.
        var s = await _settingsStore.LoadAsync(ct).ConfigureAwait(true);
        // Kept so CarriedModelForSwitch can recover the model that was saved for a provider when
        // the user switches back to it.
        _loadedSettings = s;
        // Raised before any Selected* property is assigned and lowered only once hydration is
        // complete.
        _isLoadingSettings = true;
        // Working copy with ordinal, case-sensitive keys, so adding or removing overrides here
        // never changes the loaded settings' own dictionary.
        _workingKnobOverrides = new Dictionary<string, KnobOverrides>(
            s.KnobOverridesPerModel,
            StringComparer.Ordinal);
        SelectedTheme = s.Theme;
        // Inverted from the persisted bool: the "Confirm" checkbox
        // means "ASK me", while the storage flag
        // (`TsfAutoExtractConfirmed`) means "DON'T ask".
        ConfirmArchiveImports = !s.TsfAutoExtractConfirmed;
        ConfirmLargeLoads = s.ConfirmLargeLoads;
        ConfirmOnExit = s.ConfirmOnExit;
        DiagnosticsCaptureEnabled = s.DiagnosticsCaptureEnabled;
        SelectedDiagnosticsProfileIndex = DiagnosticsProfileIndexFromToken(s.DiagnosticsBufferProfile);
        // Out-of-range stored values are pulled into 1..100; for example, 0 becomes 1 and 250
        // becomes 100.
        AuditRetentionSessions = Math.Clamp(s.AuditRetentionSessions, 1, 100);
        DiagnosticsTempFileLoggingEnabled = s.DiagnosticsTempFileLoggingEnabled;
        SessionRecoveryEnabled = s.SessionRecoveryEnabled;
        // Clamped to 1..20; for example, a hand-edited 0 becomes 1.
        SessionRecoveryKeepCount = Math.Clamp(s.SessionRecoveryKeepCount, 1, 20);
        RefreshInstanceFileProperties();
        // A token missing from the lookup shows the "DOCX" entry instead of leaving the picker
        // blank.
        SelectedDefaultExportFormat = ExportFormatDisplayByToken.GetValueOrDefault(s.DefaultExportFormat, "DOCX");
        // An unrecognised provider token falls back to the automatic choice.
        SelectedWebSearchProvider = WebSearchDisplayByToken.GetValueOrDefault(s.WebSearchProvider, WebSearchAutoDisplay);
        WebSearchCustomTemplate = s.WebSearchCustomTemplate;
        await RefreshBrowserDefaultSearchProviderAsync(ct).ConfigureAwait(true);
        TypeAwareAnalysisEnabled = s.TypeAwareAnalysisEnabled;
        AnalyzeImmediatelyOnLoad = s.AnalyzeImmediatelyOnLoad;
        LogTypeDetectionDedupeEnabled = s.LogTypeDetectionDedupeEnabled;
        SelectedModel = s.LlmModel;
        SelectedMemoryTier = s.MemoryTier;
        // Memory budget knobs — hydrate mode + percent + absolute.
        SelectedMemoryBudgetModeIndex = MemoryBudgetModeIndexFromString(s.MemoryBudgetMode);
        MemoryBudgetPercent = s.MemoryBudgetPercent;
        MemoryBudgetAbsoluteGb = s.MemoryBudgetAbsoluteGb;
        MemoryReserveFloorGib = s.MemoryReserveFloorGib;
        // Run after mode, percent, absolute size and reserve floor are all set, so the summary
        // reflects the loaded combination.
        RecomputeMemoryBudgetSummary();
        // Each policy uses TryParse, so a stored string that does not name a TypeAction, including
        // an empty one, leaves the property at its current value instead of throwing.
        if (Enum.TryParse<TypeAction>(s.Ipv4Action, out var ipv4))
        {
            Ipv4Action = ipv4;
        }
        if (Enum.TryParse<TypeAction>(s.Ipv6Action, out var ipv6))
        {
            Ipv6Action = ipv6;
        }
        if (Enum.TryParse<TypeAction>(s.FqdnAction, out var fqdn))
        {
            FqdnAction = fqdn;
        }
        if (Enum.TryParse<TypeAction>(s.ApiKeyAction, out var api))
        {
            ApiKeyAction = api;
        }
        if (Enum.TryParse<TypeAction>(s.JwtAction, out var jwt))
        {
            JwtAction = jwt;
        }
        if (Enum.TryParse<TypeAction>(s.ConnectionStringAction, out var conn))
        {
            ConnectionStringAction = conn;
        }
        if (Enum.TryParse<TypeAction>(s.PrivateKeyBlockAction, out var priv))
        {
            PrivateKeyBlockAction = priv;
        }
        if (Enum.TryParse<TypeAction>(s.MacAddressAction, out var mac))
        {
            MacAddressAction = mac;
        }
        if (Enum.TryParse<TypeAction>(s.UrlCredentialsAction, out var url))
        {
            UrlCredentialsAction = url;
        }
        if (Enum.TryParse<TypeAction>(s.IbanAction, out var iban))
        {
            IbanAction = iban;
        }
        if (Enum.TryParse<TypeAction>(s.CryptoWalletAction, out var crypto))
        {
            CryptoWalletAction = crypto;
        }
        if (Enum.TryParse<TypeAction>(s.WindowsSidAction, out var sid))
        {
            WindowsSidAction = sid;
        }
        if (Enum.TryParse<TypeAction>(s.UsernameAction, out var user))
        {
            UsernameAction = user;
        }
        ImageAttachmentsEnabled = s.ImageAttachmentsEnabled;
        // Same keep-current-on-failure pattern for the report masks, parsed as MaskingAction.
        if (Enum.TryParse<MaskingAction>(s.Ipv4ReportMask, out var ipv4Report))
        {
            Ipv4ReportMask = ipv4Report;
        }
        if (Enum.TryParse<MaskingAction>(s.Ipv6ReportMask, out var ipv6Report))
        {
            Ipv6ReportMask = ipv6Report;
        }
        if (Enum.TryParse<MaskingAction>(s.FqdnReportMask, out var fqdnReport))
        {
            FqdnReportMask = fqdnReport;
        }
        if (Enum.TryParse<MaskingAction>(s.HostnameReportMask, out var hostnameReport))
        {
            HostnameReportMask = hostnameReport;
        }
        if (Enum.TryParse<MaskingAction>(s.EmailReportMask, out var emailReport))
        {
            EmailReportMask = emailReport;
        }
        CredentialBackendName = _apiKeyStore.BackendName;
        // Load the API key from the keyring.
        ApiKeyEntry = _apiKeyStore.GetSecret(AnthropicKeyName) ?? string.Empty;
        ExtendedThinkingEnabled = s.ExtendedThinkingEnabled;
        // A null or empty stored effort is shown as the explicit "off" choice.
        LlmGlobalReasoningEffort = string.IsNullOrEmpty(s.LlmReasoningEffort) ? ReasoningEffortOff : s.LlmReasoningEffort;
        MaxOutputTokens = s.MaxOutputTokens;
        LogTypeInitialSampleCount = s.LogTypeInitialSampleCount;
        LogTypeExtendedSampleCount = s.LogTypeExtendedSampleCount;
        LogTypeConfidenceThreshold = s.LogTypeConfidenceThreshold;
        // Negative caps are raised to 0; positive values pass through unchanged.
        BestEffortTextAdmissionCapMib = Math.Max(0, s.BestEffortTextAdmissionCapMib);
        VeeamDefaultHostname = s.VeeamDefaultHostname;
        // Keeps the index inside the option list; with 4 options, a stored 9 becomes 3. Math.Clamp
        // needs the list to have at least one option, because with none the maximum (-1) falls
        // below the minimum.
        VeeamDefaultWindowIndex = Math.Clamp(
            s.VeeamDefaultWindowIndex, 0, VeeamTimeWindowOptions.Count - 1);
        VeeamDefaultIncludeServer = s.VeeamDefaultIncludeServer;
        VeeamDefaultIncludeProxy = s.VeeamDefaultIncludeProxy;
        VeeamDefaultIncludeRepository = s.VeeamDefaultIncludeRepository;
        VeeamSshExperimentalEnabled = s.VeeamSshExperimentalEnabled;
        SyslogEnabled = s.SyslogEnabled;
        SyslogUdpPort = s.SyslogUdpPort;
        SyslogTcpPort = s.SyslogTcpPort;
        SyslogSpoolEnabled = s.SyslogSpoolEnabled;
        // A negative spool cap is raised to 0.
        SyslogSpoolCapMib = Math.Max(0, s.SyslogSpoolCapMib);
        // RAM-buffer cap. Clamped to the same
        // 8 MiB floor the receiver enforces so a hand-edited
        // settings.json carrying a smaller value doesn't make the
        // listener reject every incoming datagram.
        SyslogRamCapMib = Math.Max(8, s.SyslogRamCapMib);
        OsEventMinFindings = s.OsEventMinFindings;
        OsEventMaxOutputTokens = s.OsEventMaxOutputTokens;
        OsEventWebSearchEnabledByDefault = s.OsEventWebSearchEnabledByDefault;
        OsEventMaxWebSearches = s.OsEventMaxWebSearches;
        // Chat-mode web_search defaults (Anthropic's own).
        ChatWebSearchEnabled = s.ChatWebSearchEnabled;
        ChatMaxWebSearches = s.ChatMaxWebSearches;
        DumpSymbolsUseMicrosoftServer = s.DumpSymbolsUseMicrosoftServer;
        // Paths are shown one per line in a multi-line text field.
        DumpSymbolPathsText = string.Join(Environment.NewLine, s.DumpSymbolPaths);
        // Updates tab — privacy-preserving toggles + cached update state.
        CheckForUpdatesEnabled = s.UpdateCheck.CheckForUpdatesEnabled;
        CrashReportsEnabled = s.UpdateCheck.CrashReportsEnabled;
        FeatureUsageEnabled = s.UpdateCheck.FeatureUsageEnabled;
        // Skipped entirely when no update-notification object is attached.
        UpdateNotifications?.ApplyPersistedUpdateState(s.UpdateCheck);

        // Provider-type picker first so the model lists below are
        // loaded for the saved provider.
        SelectedProviderType = s.LlmProviderType;

        // HuggingFace token.
        HuggingFaceApiKey = _apiKeyStore.GetSecret("huggingface-api-key") ?? string.Empty;

        // Build the model list AFTER the provider type has been set so
        // the merged list filters correctly. Load the merged list ONCE
        // and thread it through every picker-population path so
        // PopulatePurposePickers and SeedSimpleModelList see the same
        // entries.
        var mergedModels = await LoadMergedModelsForActiveProviderAsync(ct).ConfigureAwait(true);
        // Every picker builder receives the same list, so each one sees an identical set of
        // models.
        PopulatePurposePickers(s, mergedModels);
        SeedSimpleModelList(mergedModels, s.LlmModel);
        // Reads SelectedProviderType, so it must follow the provider assignment above.
        PopulateFallbackChains(s);
        // Headers are looked up by provider name, which also depends on the provider set earlier.
        PopulateCustomHeaders(s);
        // Hydrate the LLM Settings tab partial.
        LlmSettings.HydrateFrom(s);
        // Subscribe to each provider row's EndpointModelsListed once.
        if (!_isObservingEndpointListings)
        {
            // Set before subscribing so a later LoadAsync does not attach the handler again, which
            // would make each listing event run the handler once per load.
            _isObservingEndpointListings = true;
            foreach (var row in LlmSettings.Providers)
            {
                row.EndpointModelsListed += OnEndpointModelsListed;
            }
        }
        // Default-expand the row matching the active provider so the
        // user lands on their configured endpoint instead of having
        // to click to expand on every open.
        ActiveProviderConfig?.IsExpanded = true;
        // Hydration complete — flip the gate so subsequent Selected{X}
        // setter calls actually run their side effects (picker
        // repopulate, provider switch flow, etc.).
        _isLoadingSettings = false;
        // Runs after the gate is lowered and after SelectedModel and the provider are final, since
        // the knob key is built from both.
        RebindKnobs();
    }

    /// <summary>
    /// Builds one row per PurposeLabels entry. The model id comes from a non-empty saved override
    /// if one exists; otherwise primary purposes get the "__same_as_main__" marker and the rest get
    /// the catalog default, or an empty string when the catalog has none. If the catalog cannot
    /// load, the list stays empty.
    /// </summary>
    private void PopulatePurposePickers(
        AppSettings s,
        IReadOnlyList<ModelEntry> mergedActiveProviderModels)
    {
        // One picker row per LlmPurpose, populated from the
        // model_catalog.json's default for that purpose.
        PurposePickers.Clear();
        // Cleared first so a failed catalog load leaves no stale warning from an earlier provider.
        ForeignPurposePinWarning = string.Empty;

        ModelCatalog loadedCatalog;
        try
        {
            // The catalog is read from disk on each call rather than cached.
            loadedCatalog = new ModelCatalogLoader(startingDirectory: null).Load();
        }
        catch (InvalidOperationException ex)
        {
            // Logs the swallowed exception so a missing or stale
            // model_catalog.json is actionable next time.
            LogModelCatalogUnavailable(_logger, ex);
            // Leaves PurposePickers empty, and the Count == 0 guards in the refresh and coupling
            // helpers then turn those helpers into no-ops.
            return;
        }
        ForeignPurposePinWarning = BuildForeignPurposePinWarning(s, loadedCatalog);
        // Use the merged-cache model list for the picker dropdowns
        // instead of just the catalog entries, so a Refresh widens the
        // option set everywhere simultaneously.
        var mergedModels = mergedActiveProviderModels;
        var mainModel = SelectedModel;
        // Falls back to the raw id when the merged list has no entry for the main model.
        var mainModelDisplay = DisplayNameForModel(mergedModels, SelectedModel);
        foreach (var (purpose, label) in PurposeLabels)
        {
            var catalogDefault = loadedCatalog.GetDefault(purpose);
            var catalogModelId = catalogDefault?.ModelId ?? string.Empty;
            // A purpose with no catalog default gets a budget of 0.
            var catalogBudget = catalogDefault?.ThinkingBudgetTokens ?? 0;

            // Primary purposes without a saved override track the main
            // model; the others fall back to the catalog default.
            var isPrimaryPurpose = LlmPurposeClassifier.IsPrimaryPurpose(purpose);

            var key = purpose.ToString();
            var defaultModelId = isPrimaryPurpose ? "__same_as_main__" : catalogModelId;
            // An override stored as an empty string counts as no override.
            var modelId = s.PurposeModelOverrides.TryGetValue(key, out var existing) && !string.IsNullOrEmpty(existing)
                ? existing
                : defaultModelId;

            // Unlike the model and effort lookups, there is no emptiness check, so any stored
            // budget value wins over the catalog budget.
            var effectiveBudget = s.PurposeThinkingBudgetOverrides.TryGetValue(key, out var eb)
                ? eb
                : catalogBudget;
            // Without a non-empty override, the row shows the "(inherit)" placeholder.
            var effectiveEffort = s.PurposeReasoningEffortOverrides.TryGetValue(key, out var ef) && !string.IsNullOrEmpty(ef)
                ? ef
                : "(inherit)";

            var description = PurposeDescriptions.TryGetValue(purpose, out var d) ? d : string.Empty;

            PurposePickers.Add(new PurposePickerItem(
                purpose,
                label,
                description,
                catalogModelId,
                catalogBudget,
                mergedModels,
                modelId,
                effectiveBudget,
                effectiveEffort,
                isPrimaryPurpose,
                mainModel,
                mainModelDisplay));
        }
    }

    /// <summary>
    /// Collects each non-empty purpose pin that the catalog classifies as Foreign for the selected
    /// provider. No foreign pins yield an empty string; two foreign pins produce a message
    /// beginning "⚠ 2 job pins belong to another provider". Verdicts other than Foreign are not
    /// reported.
    /// </summary>
    private string BuildForeignPurposePinWarning(
        AppSettings s,
        ModelCatalog catalog)
    {
        var foreign = new List<string>();
        foreach (var (purpose, label) in PurposeLabels)
        {
            var key = purpose.ToString();
            if (!s.PurposeModelOverrides.TryGetValue(key, out var pinned) || string.IsNullOrEmpty(pinned))
            {
                continue;
            }

            if (ModelOwnership.Classify(catalog, SelectedProviderType, pinned) == ModelOwnershipVerdict.Foreign)
            {
                foreign.Add($"{label} → {pinned}");
            }
        }

        if (foreign.Count == 0)
        {
            return string.Empty;
        }

        // Singular and plural forms: one pin reads "1 job pin belongs".
        var noun = foreign.Count == 1 ? "pin belongs" : "pins belong";
        return $"⚠ {foreign.Count} job {noun} to another provider and will run unpinned on {SelectedProviderType}: {string.Join("; ", foreign)}. Re-pick below, or switch back to that provider to revive them.";
    }

    /// <summary>
    /// Takes the display name of the first entry whose id matches ordinally, and returns the id
    /// itself when there is no match or the display name is null.
    /// </summary>
    private static string DisplayNameForModel(
        IReadOnlyList<ModelEntry> mergedModels,
        string modelId)
        => mergedModels.FirstOrDefault(
               m => string.Equals(m.Id, modelId, StringComparison.Ordinal))
               ?.DisplayName
            ?? modelId;

    /// <summary>
    /// Adds one row per purpose. The chain reads "a → b → c" when present, and "(no fallback)" when
    /// the purpose has no entry or an empty chain.
    /// </summary>
    private void PopulateFallbackChains(AppSettings s)
    {
        // Catalog defaults are not user chain pins; see
        // ModelOwnership.FallbackChainsFor.
        FallbackChains.Clear();
        // The ownership catalog is loaded only for free-form providers; first-class providers pass
        // null.
        var chainById = ModelOwnership.FallbackChainsFor(
            ModelOwnership.IsFreeFormProvider(SelectedProviderType)
                ? LoadOwnershipCatalog()
                : null,
            SelectedProviderType,
            s.PurposeModelFallbackChain);
        foreach (var (purpose, label) in PurposeLabels)
        {
            var key = purpose.ToString();
            var chainText = chainById.TryGetValue(key, out var chain) && chain.Count > 0
                ? string.Join(" → ", chain)
                : "(no fallback)";
            FallbackChains.Add(new FallbackChainRow(label, chainText));
        }
    }

    /// <summary>
    /// Rebuilds the header rows from the active provider's saved list. A provider with no saved
    /// list leaves the collection empty.
    /// </summary>
    private void PopulateCustomHeaders(AppSettings s)
    {
        CustomHeaders.Clear();
        var providerKey = ProviderTypeToProviderName(SelectedProviderType);
        if (!s.CustomHeadersByProvider.TryGetValue(providerKey, out var headers))
        {
            return;
        }

        foreach (var h in headers)
        {
            // New row objects are created, so editing a row never touches the header objects
            // stored in the settings.
            CustomHeaders.Add(new CustomHeaderRow
            {
                Name = h.Name,
                Value = h.Value,
                IsSensitive = h.IsSensitive,
            });
        }
    }

    /// <summary>
    /// Merged-cache load for the Purpose-Models / Fallback pickers:
    /// refreshes the model registry from its cache and returns the
    /// active provider's entries.
    /// </summary>
    private async Task<IReadOnlyList<ModelEntry>> LoadMergedModelsForActiveProviderAsync(
        CancellationToken ct)
    {
        // First refreshes the registry from its cache, then returns the active provider's entries
        // as a fresh list.
        try
        {
            await ModelRegistryForTests.RefreshFromCacheAsync(ct).ConfigureAwait(true);
            var merged = new List<ModelEntry>();
            merged.AddRange(
                ModelRegistryForTests.ModelsFor(SelectedProviderType)
                    .Select(m => m.Entry));
            return merged;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cache file could be corrupt / partially written /
            // unreadable; fall back to the registry's current entries
            // so the picker still has SOMETHING, but log the failure.
            LogPurposePickerCacheReadFailed(_logger, ex);
        }

        // Reached only after a non-cancellation failure. It reads whatever the registry holds
        // without refreshing, so the result may be empty.
        var fallback = new List<ModelEntry>();
        fallback.AddRange(
            ModelRegistryForTests.ModelsFor(SelectedProviderType)
                .Select(m => m.Entry));
        return fallback;
    }

    /// <summary>
    /// Refreshes per-row <see cref="PurposePickerItem.AvailableModels"/>
    /// using the merged catalog + cache list for the active provider.
    /// </summary>
    private async Task RefreshPurposePickerModelsAsync(CancellationToken ct)
    {
        // Nothing to merge when the pickers were never built, for example after a catalog load
        // failure.
        if (PurposePickers.Count == 0)
        {
            return;
        }

        var merged = await LoadMergedModelsForActiveProviderAsync(ct).ConfigureAwait(true);
        // An empty merged list leaves every row's existing options untouched rather than wiping
        // them.
        if (merged.Count == 0)
        {
            return;
        }

        foreach (var row in PurposePickers)
        {
            row.MergeAvailableModels(merged);
        }
    }

    /// <summary>
    /// Resets only the in-memory rows; persisted settings change only when a save runs.
    /// </summary>
    [RelayCommand]
    private void ResetPurposePickersToDefaults()
    {
        foreach (var row in PurposePickers)
        {
            row.ResetToCatalogDefault();
        }
    }

    [RelayCommand]
    private void AddCustomHeader()
        => CustomHeaders.Add(new CustomHeaderRow());

    /// <summary>
    /// A null command parameter is ignored.
    /// </summary>
    [RelayCommand]
    private void RemoveCustomHeader(CustomHeaderRow? row)
    {
        if (row is not null)
        {
            CustomHeaders.Remove(row);
        }
    }

    /// <summary>
    /// Raises the skip flag before awaiting SaveAsync. The finally block clears it even when the
    /// save throws or is cancelled, so the next normal save validates the key again.
    /// </summary>
    [RelayCommand]
    private async Task SaveAnywayAsync(CancellationToken ct)
    {
        _skipSaveKeyValidation = true;
        try
        {
            LogSaveAnywayChosen(_logger);
            await SaveAsync(ct).ConfigureAwait(true);
        }
        finally
        {
            _skipSaveKeyValidation = false;
        }
    }

    /// <summary>
    /// Writes an audit entry only when the ordinal comparison differs. Null and empty count as
    /// different: before null and after "" still writes an entry, recorded as from "" to "".
    /// </summary>
    private async Task EmitPrivacyPolicyChangeAsync(
        string typeToken,
        string? before,
        string? after,
        CancellationToken ct)
    {
        if (string.Equals(before, after, StringComparison.Ordinal))
        {
            return;
        }

        var entry = new AuditEntry(
            DateTimeOffset.UtcNow,
            "privacy",
            "policy-changed",
            typeToken,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["type"] = typeToken,
                ["from"] = before ?? string.Empty,
                ["to"] = after ?? string.Empty,
            });
        await _auditLog.AppendAsync(entry, ct).ConfigureAwait(true);
    }

    /// <summary>
    /// Records the new value, with null stored as "", only when it differs ordinally from the old
    /// one. Adding the same field twice overwrites the earlier value.
    /// </summary>
    private static void AddIfChanged(
        Dictionary<string, string> changed,
        string field,
        string? before,
        string? after)
    {
        if (!string.Equals(before, after, StringComparison.Ordinal))
        {
            changed[field] = after ?? string.Empty;
        }
    }

    /// <summary>
    /// Only raises CloseRequested; nothing is saved, and nothing happens if no handler is attached.
    /// </summary>
    [RelayCommand]
    private void Cancel()
        => CloseRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Holds the task of the latest provider-switch flow so it can be awaited. Only this class
    /// assigns it.
    /// </summary>
    internal Task? ProviderSwitchFlowForTesting { get; private set; }

    /// <summary>
    /// Returns null when both providers are first-class. It returns the saved model when the loaded
    /// settings already used the new provider with a non-blank model, and null when the current
    /// model is blank. Otherwise it consults the catalog, and null and "" are distinct results.
    /// </summary>
    private string? CarriedModelForSwitch(
        string previousProviderType,
        string newProviderType,
        string? currentModel)
    {
        var newIsFreeForm = ModelOwnership.IsFreeFormProvider(newProviderType);
        var previousIsFreeForm = ModelOwnership.IsFreeFormProvider(previousProviderType);
        if (newIsFreeForm == previousIsFreeForm && !newIsFreeForm)
        {
            return null;
        }

        var loaded = _loadedSettings;
        if (loaded is not null
            && string.Equals(loaded.LlmProviderType, newProviderType, StringComparison.Ordinal)
            && !string.IsNullOrWhiteSpace(loaded.LlmModel))
        {
            return loaded.LlmModel;
        }

        if (string.IsNullOrWhiteSpace(currentModel))
        {
            return null;
        }

        var catalog = LoadOwnershipCatalog();
        // Moving to a free-form provider yields "" when the current model belongs to a first-class
        // provider, and null otherwise.
        if (newIsFreeForm)
        {
            if (!ModelOwnership.IsOwnedByFirstClassProvider(catalog, currentModel))
            {
                return null;
            }

            return string.Empty;
        }

        // Moving from free-form to first-class yields "" unless the new provider's catalog
        // classifies the model as Owned, in which case it yields null.
        if (ModelOwnership.Classify(catalog, newProviderType, currentModel) != ModelOwnershipVerdict.Owned)
        {
            return string.Empty;
        }

        return null;
    }

    /// <summary>
    /// Reloads the catalog on each call.
    /// </summary>
    private ModelOwnershipVerdict ClassifyModelForProvider(string modelId, string providerType)
        => ModelOwnership.Classify(LoadOwnershipCatalog(), providerType, modelId);

    /// <summary>
    /// Only InvalidOperationException is caught and turned into null after logging; any other
    /// exception type propagates.
    /// </summary>
    private ModelCatalog? LoadOwnershipCatalog()
    {
        try
        {
            return new ModelCatalogLoader(startingDirectory: null).Load();
        }
        catch (InvalidOperationException ex)
        {
            LogModelCatalogUnavailable(_logger, ex);
            return null;
        }
    }

    /// <summary>
    /// Uses CancellationToken.None, so this rebuild cannot be cancelled. Unlike LoadAsync, it seeds
    /// the simple list from the current SelectedModel instead of the snapshot's saved model.
    /// </summary>
    private async Task RepopulateForProviderAsync(AppSettings snapshot)
    {
        var mergedModels = await LoadMergedModelsForActiveProviderAsync(CancellationToken.None)
            .ConfigureAwait(true);
        PopulatePurposePickers(snapshot, mergedModels);
        SeedSimpleModelList(mergedModels, SelectedModel);
        PopulateFallbackChains(snapshot);
        PopulateCustomHeaders(snapshot);
        await RefreshModelsCoreAsync(false, CancellationToken.None).ConfigureAwait(true);
    }

    private void CouplePurposePickersToMainModel(string newMainModelId)
    {
        if (PurposePickers.Count == 0)
        {
            return;
        }

        // The first row's options are used for the lookup because PopulatePurposePickers gives
        // every row the same list. An unknown id is shown as itself.
        var mainModelDisplay = PurposePickers[0].AvailableModels
            .Where(m => string.Equals(m.Id, newMainModelId, StringComparison.Ordinal))
            .Select(m => m.DisplayName)
            .FirstOrDefault()
            ?? newMainModelId;
        foreach (var row in PurposePickers)
        {
            row.UpdateMainModel(newMainModelId, mainModelDisplay);
        }
    }

    /// <summary>
    /// Looks up the knob overrides for the current provider name and model, using
    /// KnobOverrides.Empty when there is no entry.
    /// </summary>
    private void RebindKnobs()
    {
        var key = KnobOverrides.KeyFor(ProviderTypeToProviderName(SelectedProviderType), SelectedModel);
        var knobs = _workingKnobOverrides.TryGetValue(key, out var found)
            ? found
            : KnobOverrides.Empty;
        // Raised only while the Current* properties are assigned from stored values, and lowered
        // in finally even if an assignment throws.
        _isRebindingKnobs = true;
        try
        {
            CurrentTemperature = ToDecimal(knobs.Temperature);
            CurrentTopP = ToDecimal(knobs.TopP);
            CurrentTopK = knobs.TopK;
            // An empty stored effort shows the default effort choice.
            CurrentThinkingEffort = string.IsNullOrEmpty(knobs.ThinkingEffort)
                ? DefaultEffortChoice
                : knobs.ThinkingEffort;
        }
        finally
        {
            _isRebindingKnobs = false;
        }

        // Runs after the rebind flag is cleared, once all four knob values are in place.
        UpdateSamplingKnobGate();
    }
}
