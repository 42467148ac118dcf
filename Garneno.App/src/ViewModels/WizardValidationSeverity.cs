namespace Garneno.App.ViewModels;

/// <summary>
/// Inline validation result for a wizard text box's input, so the
/// live-checking strip can show the user a per-keystroke preview while they
/// type instead of learning the value was rejected only on Verify.
/// </summary>
public enum WizardValidationSeverity
{
    /// <summary>Empty field, or no notion of "invalid".</summary>
    None,

    /// <summary>A live probe is in flight.</summary>
    Checking,

    /// <summary>Valid.</summary>
    Success,

    /// <summary>Invalid.</summary>
    Error,

    /// <summary>Advisory, not blocking.</summary>
    Warning,
}
