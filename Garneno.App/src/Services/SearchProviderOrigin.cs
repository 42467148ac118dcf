namespace Garneno.App.Services;

/// <summary>Which rule answered the question. A fallback answer gets its own
/// controlled wording — it never reads as a detected browser default.</summary>
public enum SearchProviderOrigin
{
    /// <summary>Explicit user setting.</summary>
    UserSetting,
    /// <summary>Actual current-user browser default, read from the registry /
    /// environment / profile directory.</summary>
    BrowserDefault,
    /// <summary>No reliable per-user default was readable.</summary>
    Fallback,
}
