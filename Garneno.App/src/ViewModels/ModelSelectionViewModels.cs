using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garneno.Llm;
using Garneno.Llm.ModelCatalog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.IO;

namespace Garneno.App.ViewModels;

/// <summary>
/// Event args raised when the main window should show its Save Project
/// As file dialog on behalf of the Projects Setup modal.
/// </summary>
public sealed class ProjectSaveAsRequestedEventArgs : EventArgs
{
    public ProjectSaveAsRequestedEventArgs(string path)
    {
        Path = path;
    }

    public string Path { get; }
}

/// <summary>
/// Per-purpose row in the Projects Setup modal's model picker. Carries
/// the user's current selection for one <see cref="LlmPurpose"/>, the
/// model choices available in the running provider, and the catalog
/// default for that purpose so "Reset to default" can restore it.
/// </summary>
public sealed partial class PurposePickerItem : ObservableObject
{
    /// <summary>
    /// Suffix appended to the display name of a saved model id that the
    /// provider no longer advertises.
    /// </summary>
    public const string UnavailableSuffix = " (unavailable offline)";
    public const string SameAsMainModelId = "__same_as_main__";

    public const string InheritEffortChoice = "(inherit)";
    public const string OffEffortChoice = "Off";
    public PurposePickerItem(
        LlmPurpose purpose,
        string label,
        string description,
        string catalogDefaultModelId,
        int catalogDefaultThinkingBudget,
        IReadOnlyList<ModelEntry> availableModels,
        string initialModelId,
        int initialBudget,
        string initialEffort, bool isPrimaryPurpose, string mainModelId, string mainModelDisplayName)
    {
        ArgumentNullException.ThrowIfNull(label);
        ArgumentNullException.ThrowIfNull(description);
        ArgumentNullException.ThrowIfNull(catalogDefaultModelId);
        ArgumentNullException.ThrowIfNull(availableModels);
        ArgumentNullException.ThrowIfNull(initialModelId);
        ArgumentNullException.ThrowIfNull(initialEffort);
        ArgumentNullException.ThrowIfNull(mainModelId);
        ArgumentNullException.ThrowIfNull(mainModelDisplayName);

        Purpose = purpose;
        Label = label;
        Description = description;
        CatalogDefaultModelId = catalogDefaultModelId;
        CatalogDefaultThinkingBudget = catalogDefaultThinkingBudget;
        IsPrimaryPurpose = isPrimaryPurpose;
        MainModelId = mainModelId;
        MainModelDisplayName = mainModelDisplayName;

        // The "Same as main model" entry always leads the list, followed
        // by the models the provider advertises. When the saved id is no
        // longer advertised, EnsureSelectedModelPresent appends a
        // placeholder tagged with " (unavailable offline)" so the user
        // can see what was saved and decide whether to switch back.
        var withSentinel = new ObservableCollection<ModelEntry>
        {
            BuildSameAsMainEntry(mainModelDisplayName)
        };
        foreach (var entry in availableModels) withSentinel.Add(entry);
        AvailableModels = withSentinel;

        // Assigning through the generated property runs OnSelectedModelIdChanged, which already
        // adds a placeholder; the explicit call below repeats the check and finds the row present.
        SelectedModelId = initialModelId;
        ThinkingBudgetTokens = initialBudget;
        SelectedEffort = initialEffort;

        EnsureSelectedModelPresent();
    }

    public LlmPurpose Purpose { get; }
    public string Label { get; }
    public string Description { get; }
    /// <summary>
    /// Returns a new array on each read; the first two entries are the constants compared
    /// elsewhere, and the rest are passed through as plain text.
    /// </summary>
    public IReadOnlyList<string> EffortChoices => new[]
    {
        InheritEffortChoice, OffEffortChoice, "Low", "Medium", "High", "XHigh", "Max"
    };
    public string CatalogDefaultModelId { get; }
    public int CatalogDefaultThinkingBudget { get; }
    public bool IsPrimaryPurpose { get; }
    public string MainModelId { get; private set; }
    public string MainModelDisplayName { get; private set; }

    /// <summary>
    /// Models offered in the dropdown. When a fresh probe lands, the host
    /// calls <see cref="MergeAvailableModels"/> to fold the new entries in
    /// (and replace placeholders whose id now resolves).
    /// </summary>
    public ObservableCollection<ModelEntry> AvailableModels { get; }

    [ObservableProperty] private string _selectedModelId = string.Empty;
    [ObservableProperty] private int _thinkingBudgetTokens;
    [ObservableProperty] private string _selectedEffort = InheritEffortChoice;

    /// <summary>
    /// True when the dropdown still selects the "same as main model"
    /// sentinel. The entry label carries the concrete display name, but
    /// project state persists only <see cref="SameAsMainModelId"/>.
    /// </summary>
    public bool IsOnSameAsMain => string.Equals(
        SelectedModelId,
        SameAsMainModelId,
        StringComparison.Ordinal);

    /// <summary>
    /// True when the selection is at its default. For primary route
    /// purposes, that means "same as the current main model"; otherwise
    /// the catalog default. This intentionally diverges from
    /// DiffersFromCatalog for primary route rows.
    /// </summary>
    public bool IsModelSelectionAtDefault =>
        IsPrimaryPurpose
            ? IsOnSameAsMain
            : string.Equals(SelectedModelId, CatalogDefaultModelId, StringComparison.Ordinal);

    /// <summary>
    /// The concrete model id an LlmClient router should build. The
    /// "same as main model" sentinel resolves to the main model at this
    /// boundary rather than being persisted as a resolved id.
    /// </summary>
    public string EffectiveModelId => IsOnSameAsMain
        ? MainModelId
        : SelectedModelId;


    /// <summary>
    /// Unlike IsModelSelectionAtDefault, this compares against the catalog id even for primary
    /// rows, so a primary row on the sentinel reports a difference; effort is not part of the
    /// comparison.
    /// </summary>
    public bool DiffersFromCatalog =>
        !string.Equals(SelectedModelId, CatalogDefaultModelId, StringComparison.Ordinal) ||
        ThinkingBudgetTokens != CatalogDefaultThinkingBudget;

    /// <summary>
    /// True when the selected model supports an extended-thinking budget.
    /// </summary>
    public bool ThinkingSupported =>
        AvailableModels.FirstOrDefault(m => string.Equals(m.Id, EffectiveModelId, StringComparison.Ordinal))
            ?.SupportsExtendedThinking ?? false;

    /// <summary>
    /// Folds a fresh catalog snapshot into the picker, replacing any
    /// placeholder whose id the snapshot now resolves. Rerunning is
    /// idempotent.
    /// </summary>
    public void MergeAvailableModels(IEnumerable<ModelEntry> freshModels)
    {
        ArgumentNullException.ThrowIfNull(freshModels);

        // Build the set of ids already present (placeholders excluded)
        // so we can append only the new additions.
        var existing = new HashSet<string>(
            AvailableModels.Where(m => !IsSupersedablePlaceholder(m)).Select(m => m.Id),
            StringComparer.Ordinal);

        foreach (var candidate in freshModels)
        {
            // Add returns false for ids already seen, which also drops duplicates inside
            // freshModels itself; only the first entry for an id is kept.
            if (existing.Add(candidate.Id))
            {
                // If the candidate's id matches a placeholder already in
                // the collection, replace the placeholder rather than
                // appending a duplicate row.
                var stale = AvailableModels.FirstOrDefault(
                    m => IsSupersedablePlaceholder(m) && string.Equals(m.Id, candidate.Id, StringComparison.Ordinal));
                if (stale is not null)
                {
                    // The placeholder is removed and the live entry appended at the end, so the
                    // row moves position; SelectedModelId is an id, so the selection still
                    // resolves.
                    AvailableModels.Remove(stale);
                }

                AvailableModels.Add(candidate);
            }
        }

        // Merging can turn a placeholder into a model that supports thinking without
        // SelectedModelId changing, so the notification is raised here explicitly.
        OnPropertyChanged(nameof(ThinkingSupported));
    }

    /// <summary>
    /// Reverts the model selection to its default (the "same as main
    /// model" sentinel for primary purposes, otherwise the catalog
    /// default), restores the catalog budget and inherits the effort.
    /// </summary>
    public void ResetToCatalogDefault()
    {
        // Primary rows reset to the sentinel rather than the catalog id, which keeps
        // IsModelSelectionAtDefault true after a reset.
        SelectedModelId = IsPrimaryPurpose ? SameAsMainModelId : CatalogDefaultModelId;
        ThinkingBudgetTokens = CatalogDefaultThinkingBudget;
        SelectedEffort = InheritEffortChoice;
    }

    /// <summary>
    /// Refreshes the primary route row's "Same as main model" entry
    /// display name when the user changes their main model selection.
    /// </summary>
    public void UpdateMainModel(string modelId, string displayName)
    {
        ArgumentNullException.ThrowIfNull(modelId);
        ArgumentNullException.ThrowIfNull(displayName);

        MainModelId = modelId;
        MainModelDisplayName = displayName;

        var index = IndexOfSameAsMain();
        // Replacing the item rather than mutating it raises a collection change, so the dropdown
        // redraws the new label; the id stays the sentinel, so a row already on "same as main"
        // keeps its selection.
        if (index >= 0) AvailableModels[index] = BuildSameAsMainEntry(displayName);
        OnPropertyChanged(nameof(MainModelId));
        OnPropertyChanged(nameof(MainModelDisplayName));
        // EffectiveModelId reads MainModelId whenever the sentinel is selected, so it changes here
        // even though the selection does not.
        OnPropertyChanged(nameof(EffectiveModelId));
        OnPropertyChanged(nameof(ThinkingSupported));
    }

    private static ModelEntry BuildSameAsMainEntry(string mainModelDisplayName) => new()
    {
        Id = SameAsMainModelId,
        DisplayName = string.IsNullOrWhiteSpace(mainModelDisplayName)
            ? "(Same as main model)"
            : "(Same as main model: " + mainModelDisplayName + ")",
        ContextWindowTokens = 0,
        MaxOutputTokens = 0,
        SupportsExtendedThinking = false,
        Tier = "same-as-main"
    };

    private int IndexOfSameAsMain()
    {
        for (var i = 0; i < AvailableModels.Count; i++)
        {
            if (string.Equals(AvailableModels[i].Id, SameAsMainModelId, StringComparison.Ordinal))
                return i;
        }

        return -1;
    }
    private void EnsureSelectedModelPresent()
    {
        // An empty id gets no placeholder row, so a row with no saved model shows no selection
        // rather than a blank entry.
        if (string.IsNullOrEmpty(SelectedModelId))
            return;
        // The sentinel is always the first row, so it never needs a placeholder.
        if (string.Equals(SelectedModelId, SameAsMainModelId, StringComparison.Ordinal))
            return;

        var present = AvailableModels.Any(m =>
            string.Equals(m.Id, SelectedModelId, StringComparison.Ordinal));
        if (present) return;

        // The placeholder claims no thinking support, so ThinkingSupported is false until a live
        // entry with the same id replaces it through MergeAvailableModels.
        AvailableModels.Add(new ModelEntry
        {
            Id = SelectedModelId,
            DisplayName = SelectedModelId + UnavailableSuffix,
            ContextWindowTokens = 200_000,
            MaxOutputTokens = 4_096,
            SupportsExtendedThinking = false,
            Tier = "unknown"
        });
    }

    // The offline placeholder from EnsureSelectedModelPresent carries
    // the unavailable suffix. Catalog entries flagged as placeholders are
    // treated the same way: MergeAvailableModels prefers the live entry
    // over either.
    private static bool IsOfflinePlaceholder(ModelEntry entry) =>
        entry.DisplayName.EndsWith(UnavailableSuffix, StringComparison.Ordinal);

    /// <summary>
    /// Either kind of placeholder counts as replaceable; matching on the display suffix means a
    /// live entry whose name happened to end with the suffix would also be treated as replaceable.
    /// </summary>
    private static bool IsSupersedablePlaceholder(ModelEntry entry) =>
        IsOfflinePlaceholder(entry) || entry.IsPlaceholder;

    partial void OnSelectedModelIdChanged(string value)
    {
        // Keep the selected id represented as a row in the collection so
        // the ComboBox never loses its bound selection.
        EnsureSelectedModelPresent();

        // Budget availability and the default indicators derive from the
        // selected model, so cascade the UI update on every selection
        // change.
        OnPropertyChanged(nameof(ThinkingSupported));
        // Raised on every selection change because these getters read SelectedModelId and carry no
        // notifications of their own.
        OnPropertyChanged(nameof(DiffersFromCatalog));
        OnPropertyChanged(nameof(IsOnSameAsMain));
        OnPropertyChanged(nameof(IsModelSelectionAtDefault));
        OnPropertyChanged(nameof(EffectiveModelId));
    }

    partial void OnThinkingBudgetTokensChanged(int value)
    {
        // DiffersFromCatalog compares the budget against the catalog
        // default, so keep the indicator in sync.
        OnPropertyChanged(nameof(DiffersFromCatalog));
    }
}
