using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Garneno.Llm.ModelCatalog;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Garneno.App.ViewModels;

/// <summary>
/// ViewModel for the small modal that lets the human pick an exhaustive-pass model before the
/// sweep starts, and shows an estimated-cost ballpark for the corpus about to be swept. The
/// estimate is clearly labelled approximate — it uses a flat assumed-tokens figure per template
/// rather than the real rendered size of each one.
/// </summary>
public sealed partial class ExhaustiveModelPickerDialogViewModel : ObservableObject
{
    /// <summary>
    /// A flat assumed-tokens-per-template figure used only for the cost-estimate ballpark.
    /// </summary>
    private const int AssumedInputTokensPerTemplate = 150;

    /// <summary>
    /// Assumed output tokens per batch (one findings response back per batch) — same
    /// approximation as <see cref="AssumedInputTokensPerTemplate"/>.
    /// </summary>
    private const int AssumedOutputTokensPerBatch = 600;

    /// <summary>
    /// Per-1M-input-token price assumed for a model id that has no price in the catalog.
    /// </summary>
    private const decimal FlagshipInputPer1M = 15.0m;

    /// <summary>
    /// Per-1M-output-token price assumed for a model id that has no price in the catalog.
    /// </summary>
    private const decimal FlagshipOutputPer1M = 75.0m;

    /// <summary>
    /// Clamped to zero or more in the constructor.
    /// </summary>
    private readonly int _templateCount;

    /// <summary>
    /// At least 1 by the constructor's guard, so EstimatedBatchCount never divides by zero.
    /// </summary>
    private readonly int _batchSize;

    /// <summary>
    /// Initializes a new instance of the <see cref="ExhaustiveModelPickerDialogViewModel"/> class.
    /// </summary>
    /// <param name="availableModels">The models to offer, in catalog order.</param>
    /// <param name="initialModelId">The currently-configured model id — pre-selected when present
    /// in <paramref name="availableModels"/> (or when that list is empty), and otherwise the first
    /// entry is selected.</param>
    /// <param name="templateCount">How many distinct templates the corpus holds.</param>
    /// <param name="batchSize">How many templates go into each batch; must be at least 1.</param>
    public ExhaustiveModelPickerDialogViewModel(IReadOnlyList<ModelEntry> availableModels, string initialModelId, int templateCount, int batchSize)
    {
        ArgumentNullException.ThrowIfNull(availableModels);
        ArgumentNullException.ThrowIfNull(initialModelId);
        // Checked before anything else because the batch-count ceiling division uses it as the
        // divisor.
        ArgumentOutOfRangeException.ThrowIfLessThan(batchSize, 1);

        // A negative count is treated as an empty corpus, which gives zero batches and a "~$0.00
        // (approx)" estimate.
        _templateCount = Math.Max(0, templateCount);
        _batchSize = batchSize;

        foreach (ModelEntry model in availableModels)
        {
            // Copied into the observable collection the picker binds to. RateFor also looks prices
            // up here.
            AvailableModels.Add(model);
        }

        // Ordinal match, so ids differing only in case count as different models.
        bool initialIsListed = AvailableModels.Any(m => string.Equals(m.Id, initialModelId, StringComparison.Ordinal));
        // An unlisted id falls back to the first entry. With an empty list the configured id is
        // kept, so Run is enabled exactly when that id is non-blank.
        SelectedModelId = initialIsListed || AvailableModels.Count == 0 ? initialModelId : AvailableModels[0].Id;

        // InvariantCulture fixes the N0 grouping, e.g. 12345 templates shows as "12,345".
        BodyText = string.Create(
            CultureInfo.InvariantCulture,
            $"LILA will sweep the entire mined-template corpus ({_templateCount:N0} templates) in batches of {_batchSize:N0}, accumulating findings across the whole session. Pick the model for this run:");
    }

    /// <summary>
    /// Gets the dialog's title text.
    /// </summary>
    public string Title { get; } = "Run exhaustive analysis";

    /// <summary>
    /// Gets the dialog's body-message text.
    /// </summary>
    public string BodyText { get; }

    /// <summary>
    /// Gets the dialog outcome: <c>true</c> for run, <c>false</c> for cancel, <c>null</c> until
    /// a button is pressed.
    /// </summary>
    public bool? Result { get; private set; }

    /// <summary>
    /// Raised when the dialog should close.
    /// </summary>
    public event EventHandler? CloseRequested;

    /// <summary>
    /// Gets the bindable list of models <see cref="SelectedModelId"/> may be set to.
    /// </summary>
    public ObservableCollection<ModelEntry> AvailableModels { get; } = [];

    /// <summary>
    /// Gets or sets the model id the human picked. Changing it also refreshes
    /// <see cref="EstimatedCostText"/> and the run command's enabled state — a blank selection
    /// leaves the run button disabled rather than silently starting with no model.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EstimatedCostText))]
    [NotifyCanExecuteChangedFor(nameof(RunCommand))]
    private string _selectedModelId = string.Empty;

    /// <summary>
    /// Gets the cost-estimate ballpark text, computed from the batch count, the flat
    /// assumed-token figures, and the selected model's per-1M-token rates.
    /// </summary>
    public string EstimatedCostText
    {
        get
        {
            int batchCount = EstimatedBatchCount();
            // Cast to long before multiplying so large corpora cannot overflow int. Every batch is
            // costed as full: 1,001 templates at 50 per batch gives 21 batches, so 21 × 50 × 150 =
            // 157,500 input tokens.
            long assumedInputTokens = (long)batchCount * _batchSize * AssumedInputTokensPerTemplate;
            long assumedOutputTokens = (long)batchCount * AssumedOutputTokensPerBatch;

            (decimal inputRatePer1M, decimal outputRatePer1M) = RateFor(SelectedModelId);
            // Example: 1,000 templates at 50 per batch gives 20 batches. That is 150,000 input and
            // 12,000 output tokens. At the 15/75 fallback rates, (150,000 × 15 + 12,000 × 75) /
            // 1,000,000 = 3.15.
            decimal estimatedCost = (assumedInputTokens * inputRatePer1M + assumedOutputTokens * outputRatePer1M) / 1_000_000m;

            // F2 rounds to cents, and InvariantCulture keeps '.' as the decimal point, giving
            // "~$3.15 (approx)".
            return $"~${estimatedCost.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)} (approx)";
        }
    }

    /// <summary>
    /// Gets the <c>Result == true</c> command — fires <see cref="CloseRequested"/>.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRun))]
    private void Run()
    {
        // Result is set before the event so a handler that closes the window and reads it sees the
        // outcome.
        Result = true;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Gets the <c>Result == false</c> command — fires <see cref="CloseRequested"/>.
    /// </summary>
    [RelayCommand]
    private void Cancel()
    {
        Result = false;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Gets a value indicating whether the run button is enabled — requires a non-blank
    /// picked model.
    /// </summary>
    private bool CanRun => !string.IsNullOrEmpty(SelectedModelId);

    /// <summary>
    /// Returns the number of batches the corpus will be split into at <see cref="_batchSize"/> —
    /// ceiling division, never zero for a non-empty corpus (a partial final batch still costs a
    /// prompt round-trip).
    /// </summary>
    /// <returns>The estimated batch count.</returns>
    private int EstimatedBatchCount()
    {
        if (_templateCount == 0)
        {
            return 0;
        }

        // Ceiling division: 101 templates at 50 per batch gives (101 + 49) / 50 = 3 batches.
        return (_templateCount + _batchSize - 1) / _batchSize;
    }

    /// <summary>
    /// Looks up the per-1M-token rates for <paramref name="modelId"/> in
    /// <see cref="AvailableModels"/>.
    /// </summary>
    /// <param name="modelId">The model id to look up.</param>
    /// <returns>(inputPer1MTokens, outputPer1MTokens) for <paramref name="modelId"/>, or
    /// <see cref="FlagshipInputPer1M"/>/<see cref="FlagshipOutputPer1M"/> when the id is not
    /// listed or lacks either price.</returns>
    private (decimal InputPer1M, decimal OutputPer1M) RateFor(string modelId)
    {
        // Ordinal lookup, matching the selection check in the constructor. A blank or unlisted id
        // finds nothing and gets the fallback rates.
        ModelEntry? entry = AvailableModels.FirstOrDefault(m => string.Equals(m.Id, modelId, StringComparison.Ordinal));
        // Both prices must be present. A model priced on only one side gets both fallback rates,
        // never a mix of its own and fallback rates.
        if (entry?.InputPricePer1M is { } inputRate && entry.OutputPricePer1M is { } outputRate)
        {
            return (inputRate, outputRate);
        }

        return (FlagshipInputPer1M, FlagshipOutputPer1M);
    }
}
