/*
 * Declares the platform hook that checks one provider's API key and reports an
 * ApiKeyValidationResult.
 */
namespace Garneno.Llm;

/// <summary>Platform-side dialog key validation.</summary>
public interface IApiKeyValidator
{
    Task<ApiKeyValidationResult> ValidateAsync(
        string providerType,
        string apiKey,
        string? baseUrl,
        CancellationToken cancellationToken = default);
}
