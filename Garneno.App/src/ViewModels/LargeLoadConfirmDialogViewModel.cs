using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garneno.Privacy;
using Garneno.Storage.Memory;

namespace Garneno.App.ViewModels;

/// <summary>
/// Modal-style view model for the "this is going to be a chunky load"
/// dialog. Gives the user one clear "we're about to read a lot from your
/// disk and make a few network calls" moment before the work commits.
/// </summary>
public sealed partial class LargeLoadConfirmDialogViewModel : ObservableObject
{
    public string Title { get; }
    public string Headline { get; }
    public string BodyText { get; }

    /// <summary>
    /// Memory estimate + budget advisory shown above the Load/Cancel
    /// buttons. Empty string = nothing to show; <see cref="HasMemoryRecommendation"/>
    /// below is the XAML bind for collapsing the whole block.
    /// </summary>
    public string MemoryRecommendation { get; }

    /// <summary>
    /// True when <see cref="MemoryRecommendation"/> has content; the XAML
    /// collapses its size-indicator block when this is false.
    /// </summary>
    public bool HasMemoryRecommendation => !string.IsNullOrEmpty(MemoryRecommendation);

    /// <summary>
    /// The toolkit generates a public DontAskAgain property from this field. Nothing in this type
    /// reads the flag; the owner reads it after close.
    /// </summary>
    [ObservableProperty]
    private bool _dontAskAgain;

    /// <summary>
    /// Result of the modal. Owner reads after <see cref="CloseRequested"/> fires:
    /// true = proceed, false / null = cancelled.
    /// </summary>
    public bool? Result { get; private set; }

    /// <summary>
    /// Raised when the user has made a choice and either dialog host
    /// should close. The host inspects <see cref="Result"/> for the
    /// outcome.
    /// </summary>
    public event EventHandler? CloseRequested;

    public LargeLoadConfirmDialogViewModel(int fileCount, long totalBytes, MemoryBudget? budget = null)
    {
        Title = "Heads up — large load";
        // Invariant culture keeps the count grouping stable across locales, so 1234 files renders
        // as "1,234 files" everywhere. Exactly one file drops the plural "s".
        Headline = string.Create(CultureInfo.InvariantCulture, $"{fileCount:N0} file{(fileCount == 1 ? string.Empty : "s")} · {FormatBytes(totalBytes)}");
        BodyText =
            "Garneno will detect each file's log type with a quick LLM call, " +
            "then run a single first-pass analysis across the whole bundle. " +
            "Detection runs concurrently — a few at a time, not all at once — " +
            "so token spend climbs steadily as the load progresses. The status " +
            "bar shows live token + cost totals. You can disable this prompt " +
            "in Settings → General.";
        MemoryRecommendation = BuildMemoryRecommendation(totalBytes, budget);
    }

    /// <summary>
    /// When a memory budget and the load's aggregate bytes are available,
    /// compares the estimated session footprint with the budget and
    /// describes how comfortably the load fits.
    /// </summary>
    private static string BuildMemoryRecommendation(long totalBytes, MemoryBudget? budget)
    {
        // No budget → nothing honest to show.
        if (budget is null || budget.BudgetBytes <= 0)
        {
            // A zero or negative budget is treated like no budget, which also keeps the ratio
            // below free of division by zero.
            return string.Empty;
        }

        // The estimate is of the in-memory session footprint for this many raw bytes. The ratio
        // compares that estimate, not totalBytes, against the budget.
        var estimated = SessionFootprintEstimator.Estimate(totalBytes);
        var estimatedLabel = FormatBytes(estimated);
        var budgetLabel = FormatBytes(budget.BudgetBytes);
        // Computed in double so the integer division doesn't truncate. For example, 3 GB estimated
        // against an 8 GB budget gives 0.375, which lands in the comfortable tier.
        var ratio = (double)estimated / budget.BudgetBytes;

        // The tiers are half-open: below 0.5 is comfortable, 0.5 up to below 0.9 is heavy, and 0.9
        // or more (including over budget) gets the warning.
        if (ratio < 0.5)
        {
            return $"💾 Needs roughly {estimatedLabel} in memory — comfortably within " +
                   $"your {budgetLabel} budget. Garneno will keep it all in RAM for the " +
                   "fastest analysis.";
        }
        if (ratio < 0.9)
        {
            return $"💾 Needs roughly {estimatedLabel} in memory — most of your {budgetLabel} " +
                   "budget. It will load in RAM, but expect noticeably higher memory use while " +
                   "you work.";
        }
        return $"⚠️ Needs roughly {estimatedLabel} in memory — at or beyond your {budgetLabel} " +
               "budget. Consider a smaller subset or a tighter time window. (A disk-backed " +
               "mode for over-budget loads is planned for a future update.)";
    }

    [RelayCommand]
    private void Confirm()
    {
        // Result must be set before CloseRequested fires, because the host reads it from inside
        // the handler.
        Result = true;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void Cancel()
    {
        // Cancel stores an explicit false. Result only stays null if the dialog closes without
        // going through either command.
        Result = false;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    // All size strings in this dialog route through here. Binary (1024^n)
    // units: sub-KB as B, sub-MB as KB, sub-GB as MB, everything else as GB.
    private static string FormatBytes(long bytes)
    {
        const long KB = 1024L;
        const long MB = KB * 1024;
        const long GB = MB * 1024;

        if (bytes < KB)
            return string.Create(CultureInfo.InvariantCulture, $"{bytes} B");
        if (bytes < MB)
            return string.Create(CultureInfo.InvariantCulture, $"{bytes / (double)KB:F1} KB");
        if (bytes < GB)
            return string.Create(CultureInfo.InvariantCulture, $"{bytes / (double)MB:F0} MB");
        return string.Create(CultureInfo.InvariantCulture, $"{bytes / (double)GB:F2} GB");
    }
}
