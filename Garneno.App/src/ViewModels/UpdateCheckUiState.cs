namespace Garneno.App.ViewModels;

public enum UpdateCheckUiState
{
    /// <summary>
    /// Idle is the state before any check has started.
    /// </summary>
    Idle,
    Checking,
    UpToDate,
    /// <summary>A newer, supported version is verifiably available and
    /// allowed for this install.</summary>
    UpdateAvailable,
    /// <summary>Update metadata could not be verified; retryable.</summary>
    Failed,
    /// <summary>Checking is not enabled for this install.</summary>
    Disabled,
}
