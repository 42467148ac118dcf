using Garneno.Llm.ModelCatalog;

namespace Garneno.Llm;

/// <summary>
/// Outcome kinds of an API key check.
/// </summary>
public enum ApiKeyValidationOutcome
{
    Valid,
    InvalidKey,
    Unreachable,
    NotVerifiable,

    /// <summary>Other name of <see cref="Valid"/>.</summary>
    Validated = Valid,

    /// <summary>Other name of <see cref="InvalidKey"/>.</summary>
    AuthFailed = InvalidKey,

    /// <summary>Other name of <see cref="InvalidKey"/>.</summary>
    Invalid = InvalidKey,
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

    /// <summary>A valid key the provider is rate-limiting right now.</summary>
    public bool RateLimited { get; init; }

    /// <summary>The models the check listed (empty unless Valid).</summary>
    public IReadOnlyList<ModelEntry> Models { get; init; } = [];

    public int ModelCount => Models.Count;

    /// <summary>The failure detail (same as <see cref="ErrorMessage"/>).</summary>
    public string Detail => ErrorMessage;
}
