/*
 * Declares the observable state of the settings view model. The CommunityToolkit generator turns
 * each [ObservableProperty] field into a public property, named without the underscore and
 * capitalized, that raises PropertyChanged when its value changes so window bindings refresh.
 * Initial values come from catalog constants, the detection cache flag or literals, and are
 * evaluated once per instance when the view model is constructed.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garneno.Agent;
using Garneno.App.Services;
using Garneno.Config;
using Garneno.Llm;
using Garneno.Privacy;
using Garneno.Storage;

namespace Garneno.App.ViewModels;

/// <summary>
/// Settings window backing VM. Holds the API key entry
/// buffer, telemetry toggles, privacy action state, memory budget
/// controls, and LLM defaults.
/// </summary>
public sealed partial class SettingsWindowViewModel : ObservableObject
{
    /// <summary>
    /// Seeded from LogTypeDetectionCache.IsEnabled when the view model is built, so later changes
    /// to that flag do not update this field by themselves.
    /// </summary>
    [ObservableProperty]
    private bool _logTypeDetectionDedupeEnabled = LogTypeDetectionCache.IsEnabled;

    /// <summary>
    /// Placeholder text shown until a cache status is assigned.
    /// </summary>
    [ObservableProperty]
    private string _detectionCacheStatus = "(not loaded)";

    [ObservableProperty]
    private bool _checkForUpdatesEnabled = false;

    [ObservableProperty]
    private bool _crashReportsEnabled;

    [ObservableProperty]
    private bool _featureUsageEnabled;

    [ObservableProperty]
    private string _apiKeyEntry = string.Empty;

    /// <summary>
    /// Changing the model also raises notifications for the four listed derived properties, so the
    /// scope label, picker selection, typed entry and free-form warning all refresh together. It
    /// starts at the catalog's default model name.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentKnobScopeLabel))]
    [NotifyPropertyChangedFor(nameof(PickerSelectedModel))]
    [NotifyPropertyChangedFor(nameof(TypedModel))]
    [NotifyPropertyChangedFor(nameof(FreeFormModelWarning))]
    private string _selectedModel = LanguageModelCatalog.DefaultModelName;

    [ObservableProperty]
    private string _testConnectionStatus = "Not tested yet.";

    [ObservableProperty]
    private bool _isTestingConnection;

    [ObservableProperty]
    private string _selectedMemoryTier = MemoryTierCatalog.DefaultTier;

    /// <summary>
    /// Both mode flags are derived from this index, so each change re-notifies them. As an int it
    /// starts at 0.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPercentBudgetMode))]
    [NotifyPropertyChangedFor(nameof(IsAbsoluteBudgetMode))]
    private int _selectedMemoryBudgetModeIndex;

    [ObservableProperty]
    private int _memoryBudgetPercent = MemoryBudgetCatalog.DefaultPercent;

    [ObservableProperty]
    private double _memoryBudgetAbsoluteGb = MemoryBudgetCatalog.DefaultAbsoluteGb;

    [ObservableProperty]
    private double _memoryReserveFloorGib = MemoryBudgetCatalog.DefaultReserveFloorGib;

    [ObservableProperty]
    private string _memoryBudgetSummary;

    [ObservableProperty]
    private string _llmGlobalReasoningEffort = LanguageModelCatalog.DefaultReasoningEffort;

    [ObservableProperty]
    private bool _extendedThinkingEnabled;

    /// <summary>
    /// Literal default of 4096, not taken from a catalog like the model and reasoning-effort
    /// defaults above.
    /// </summary>
    [ObservableProperty]
    private int _maxOutputTokens = 4096;

    /// <summary>
    /// Form fields for the log-type detection knobs: initial / extended
    /// sample counts and confidence threshold.
    /// </summary>
    [ObservableProperty]
    private int _logTypeInitialSampleCount = 100;

    [ObservableProperty]
    private int _logTypeExtendedSampleCount = 1_000;

    [ObservableProperty]
    private double _logTypeConfidenceThreshold = 0.7d;

    // Best-effort text admission cap, in MiB.
    [ObservableProperty]
    private int _bestEffortTextAdmissionCapMib = 64;

    // Action per privacy-pipeline pattern type.
    [ObservableProperty]
    private TypeAction _ipv4Action = TypeAction.Tokenize;

    /// <summary>
    /// Like IPv4 above, every pattern type starts as Tokenize.
    /// </summary>
    [ObservableProperty]
    private TypeAction _ipv6Action = TypeAction.Tokenize;

    /// <summary>
    /// Each pattern type has its own observable field, so changing one action leaves the others
    /// unchanged.
    /// </summary>
    [ObservableProperty]
    private TypeAction _fqdnAction = TypeAction.Tokenize;

    [ObservableProperty]
    private TypeAction _apiKeyAction = TypeAction.Tokenize;

    [ObservableProperty]
    private TypeAction _jwtAction = TypeAction.Tokenize;

    [ObservableProperty]
    private TypeAction _connectionStringAction = TypeAction.Tokenize;

    [ObservableProperty]
    private TypeAction _privateKeyBlockAction = TypeAction.Tokenize;

    [ObservableProperty]
    private TypeAction _macAddressAction = TypeAction.Tokenize;

    [ObservableProperty]
    private TypeAction _urlCredentialsAction = TypeAction.Tokenize;

    [ObservableProperty]
    private TypeAction _ibanAction = TypeAction.Tokenize;
}
