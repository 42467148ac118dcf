using Garneno.Core.Analysis;

namespace Garneno.Storage.Settings;

/// <summary>
/// Builds the Core analysis settings view from user-facing application settings.
/// Keeps the preference vocabulary out of the analysis loop's public contract.
/// </summary>
public static class ExhaustiveAnalysisSettingsFactory
{
    public static ExhaustiveAnalysisSettings FromAppSettings(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Values pass through unchanged, with no clamping or defaults, so any range checks on
        // batch size or the cost ceiling belong to whoever consumes these settings.
        return new ExhaustiveAnalysisSettings(
            Enabled: settings.ExhaustiveAnalysisEnabled,
            PreferredBatchSize: settings.ExhaustiveBatchSize,
            CostCeilingUsd: settings.ExhaustiveCostCeilingUsd);
    }
}
