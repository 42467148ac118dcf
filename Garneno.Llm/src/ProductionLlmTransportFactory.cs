namespace Garneno.Llm;

using Garneno.Core.Audit;
using Garneno.Llm.Models;
using Microsoft.Extensions.Logging;

/// <summary>
/// Production implementation of <see cref="ILlmTransportFactory"/>.
/// Delegates directly to <see cref="LlmProviderFactory.Create"/>, which constructs
/// real provider instances per operator config.
/// </summary>
public sealed class ProductionLlmTransportFactory : ILlmTransportFactory
{
    /// <inheritdoc />
    public ILLMProvider Create(
        string providerType,
        string apiKey,
        string model,
        string baseUrl,
        PurposeOverrides? overrides = null,
        IReadOnlyList<KeyValuePair<string, string>>? customHeaders = null,
        ILogger? providerLogger = null,
        IModelRegistry? registry = null,
        IAuditLog? auditLog = null)
        => LlmProviderFactory.Create(
            providerType, apiKey, model, baseUrl, overrides, customHeaders, providerLogger, registry, auditLog);
}
