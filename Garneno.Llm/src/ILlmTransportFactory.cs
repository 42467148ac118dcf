using Garneno.Core.Audit;
using Garneno.Llm.Models;
using Microsoft.Extensions.Logging;

namespace Garneno.Llm;

/// <summary>Builds the transport (the provider client) at the bottom of the LLM chain from the settings.</summary>
public interface ILlmTransportFactory
{
    ILLMProvider Create(
        string providerType,
        string apiKey,
        string model,
        string baseUrl,
        PurposeOverrides? purposeOverrides = null,
        IReadOnlyList<KeyValuePair<string, string>>? customHeaders = null,
        ILogger? logger = null,
        IModelRegistry? modelRegistry = null,
        IAuditLog? auditLog = null);
}
