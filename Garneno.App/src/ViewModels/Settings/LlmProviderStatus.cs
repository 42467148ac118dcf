namespace Garneno.App.ViewModels.Settings;

/// <summary>
/// Status label on an LLM provider card. <see cref="Testing"/> is shown
/// while the live connectivity test runs.
/// </summary>
public enum LlmProviderStatus
{
    /// <summary>
    /// Testing is temporary and is replaced by Connected, AuthFailed or Unreachable when the test
    /// ends.
    /// </summary>
    Unconfigured,
    Configured,
    Connected,
    AuthFailed,
    Unreachable,
    Testing,
}
