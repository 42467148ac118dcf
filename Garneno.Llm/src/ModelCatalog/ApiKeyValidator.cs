using Garneno.Llm.Models;
using Microsoft.Extensions.Logging;

namespace Garneno.Llm.ModelCatalog;

/// <summary>
/// Validates an API key by listing the provider's models through its <see cref="IModelCatalogProvider"/>:
/// a listing is Valid (and its models are handed to the registry), a 401/403 is InvalidKey, a 429
/// is Valid but rate-limited, a network failure is Unreachable, a provider without an adapter is
/// NotVerifiable.
/// </summary>
public sealed partial class ApiKeyValidator : IApiKeyValidator
{
    private readonly IReadOnlyList<IModelCatalogProvider> _adapters;
    private readonly ILogger _logger;
    private readonly IModelRegistry? _registry;

    public ApiKeyValidator(IEnumerable<IModelCatalogProvider> adapters, ILogger logger, IModelRegistry? registry = null)
    {
        ArgumentNullException.ThrowIfNull(adapters);
        ArgumentNullException.ThrowIfNull(logger);
        _adapters = [.. adapters];
        _logger = logger;
        _registry = registry;
    }

    public async Task<ApiKeyValidationResult> ValidateAsync(
        string providerType,
        string apiKey,
        string? baseUrl,
        CancellationToken cancellationToken = default)
    {
        var adapter = _adapters.FirstOrDefault(a => string.Equals(a.ProviderId, ModelOwnership.ProviderKey(providerType), StringComparison.Ordinal));
        if (adapter is null)
        {
            return ApiKeyValidationResult.NotVerifiable();
        }
        try
        {
            var models = await adapter.ListModelsAsync(apiKey, baseUrl, cancellationToken).ConfigureAwait(false);
            _registry?.IngestEnumeration(adapter.ProviderId, models);
            return ApiKeyValidationResult.Valid() with { Models = models };
        }
        catch (LlmAuthException ex)
        {
            LogRejected(_logger, providerType, ex.Message);
            return ApiKeyValidationResult.InvalidKey(ex.Message);
        }
        catch (LlmRateLimitedException)
        {
            return ApiKeyValidationResult.Valid() with { RateLimited = true };
        }
        catch (Exception ex) when (ex is LlmException or HttpRequestException or IOException
                                       or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            LogUnreachable(_logger, providerType, ex.Message);
            return ApiKeyValidationResult.Unreachable(ex.Message);
        }
    }

    [LoggerMessage(EventId = 1, Level = LogLevel.Information, Message = "API key for {Provider} rejected: {Detail}")]
    private static partial void LogRejected(ILogger logger, string provider, string detail);

    [LoggerMessage(EventId = 2, Level = LogLevel.Information, Message = "API key check for {Provider} could not reach the provider: {Detail}")]
    private static partial void LogUnreachable(ILogger logger, string provider, string detail);
}
