namespace Garneno.Llm;

/// <summary>
/// Outcome kinds of an API key check.
/// </summary>
public enum ApiKeyValidationOutcome
{
    Valid,
    InvalidKey,
    Unreachable,
    NotVerifiable
}

/// <summary>
/// Outcome of a dialog-driven API key check.
/// </summary>
public sealed record ApiKeyValidationResult(ApiKeyValidationOutcome Outcome, string ErrorMessage = "")
{
    /// <summary>
    /// Valid and NotVerifiable leave ErrorMessage at its empty default; only InvalidKey and
    /// Unreachable carry a message.
    /// </summary>
    public static ApiKeyValidationResult Valid() => new(ApiKeyValidationOutcome.Valid);
    public static ApiKeyValidationResult InvalidKey(string message) => new(ApiKeyValidationOutcome.InvalidKey, message);
    public static ApiKeyValidationResult Unreachable(string message) => new(ApiKeyValidationOutcome.Unreachable, message);
    public static ApiKeyValidationResult NotVerifiable() => new(ApiKeyValidationOutcome.NotVerifiable);
}
