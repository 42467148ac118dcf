using System.Net.Http.Headers;
using Garneno.Core.Audit;
using Garneno.Llm.Anthropic;
using Garneno.Llm.Gemini;
using Garneno.Llm.Models;
using Garneno.Llm.ModelCatalog;
using Garneno.Llm.OpenAiCompatible;
using Microsoft.Extensions.Logging;

namespace Garneno.Llm;

/// <summary>
/// Builds an <see cref="ILLMProvider"/> by provider type. The shipped providers are Anthropic (the
/// default for any unrecognised type), Gemini, OpenAi-compatible (the local-model provider),
/// HuggingFace (a hosted OpenAi-speaking endpoint), and NoApiKey (a transport that fails every
/// request — what the factory resolves to when no API key is configured, so an unconfigured key never
/// opens a connection that cannot succeed).
/// </summary>
public static class LlmProviderFactory
{
    private const string OpenAiCompatibleProviderType = "OpenAiCompatible";
    private const string HuggingFaceProviderType = "HuggingFace";

    /// <summary>
    /// Why an endpoint-configured provider cannot serve a request — a non-null result means the factory
    /// resolves to <see cref="UnusableEndpointProvider"/> instead of a real provider, because a thrown
    /// construction exception would bypass the health dashboard's <c>IsConfigured</c> gate and land as
    /// a 400 carrying a mapper diagnostic. Null when the type has no endpoint requirement or
    /// the settings would build a working provider.
    /// </summary>
    public static string? DescribeUnusableEndpoint(string providerType, string model, string baseUrl)
    {
        ArgumentNullException.ThrowIfNull(providerType);
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(baseUrl);

        // Ordinal comparison means "openaicompatible" in another case does not match and falls
        // through to the Anthropic default in Create.
        var isOpenAiCompatible = string.Equals(providerType, OpenAiCompatibleProviderType, StringComparison.Ordinal);
        if (!isOpenAiCompatible && !string.Equals(providerType, HuggingFaceProviderType, StringComparison.Ordinal))
        {
            return null;
        }

        // A blank base URL is allowed here because Create substitutes a default for it; only a
        // non-blank but unsupported address is rejected.
        if (!string.IsNullOrWhiteSpace(baseUrl)
            && !OpenAiCompatibleProvider.IsSupportedBaseUrl(baseUrl))
        {
            return isOpenAiCompatible
                ? "The OpenAI-compatible base URL is not a full web address. In Settings → AI, enter it "
                    + "starting with http:// or https:// — for a local Ollama server, "
                    + "http://localhost:11434/v1/."
                : "The HuggingFace base URL is not a full web address. In Settings → AI, enter it "
                    + "starting with https://, or leave it blank for the serverless Inference API.";
        }

        // The model check comes after the URL check, so when both are wrong the operator sees the
        // URL message first.
        return string.IsNullOrWhiteSpace(model)
            ? isOpenAiCompatible
                ? "No model is set for the OpenAI-compatible endpoint. In Settings → AI, type the name of a "
                    + "model the endpoint serves (for Ollama, a name `ollama list` shows)."
                : "No model is set for the HuggingFace endpoint. In Settings → AI, type the model id the "
                    + "endpoint serves."
            : null;
    }

    /// <summary>
    /// Whether a provider type authenticates with a hosted API key. The OpenAi-compatible type does not —
    /// a local Ollama server needs none — so when no key is configured the task runner keeps the selected
    /// provider instead of falling back to Anthropic, whose missing key would then shadow a working local
    /// endpoint. Every other type, including anything unrecognised, is treated as a keyed provider.
    /// </summary>
    public static bool RequiresApiKey(string providerType)
    {
        ArgumentNullException.ThrowIfNull(providerType);

        // Only the exact OpenAiCompatible string is exempt; HuggingFace and unrecognised types
        // still need a key.
        return !string.Equals(providerType, OpenAiCompatibleProviderType, StringComparison.Ordinal);
    }

    /// <param name="customHeaders">
    /// Order-preserving name→value headers added to the HTTP client every Anthropic and Gemini request
    /// rides on — the same transport seam as authentication, for proxy routing, gateway keys and
    /// observability labels. The OpenAi-compatible transport is not given them: it deliberately builds a
    /// fresh client per request and disposes it, so there is no longer-lived client to carry them.
    /// </param>
    /// <param name="providerLogger">
    /// Handed to the Anthropic provider. Gemini, OpenAi-compatible and HuggingFace construction takes no
    /// logger.
    /// </param>
    /// <param name="registry">
    /// The live model registry the Anthropic provider stamps the pinned tier models onto. Optional — no
    /// registry leaves the compiled-in defaults untouched.
    /// </param>
    public static ILLMProvider Create(
        string providerType,
        string apiKey,
        string model,
        string baseUrl,
        PurposeOverrides? overrides = null,
        IReadOnlyList<KeyValuePair<string, string>>? customHeaders = null,
        ILogger? providerLogger = null,
        IModelRegistry? registry = null,
        IAuditLog? auditLog = null)
    {
        ArgumentNullException.ThrowIfNull(providerType);
        ArgumentNullException.ThrowIfNull(apiKey);
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(baseUrl);

        // A keyed provider with no key cannot succeed, so it resolves to NoApiKeyProvider rather than
        // opening a connection that is refused with a 401. The OpenAi-compatible type is exempt: a
        // local server may legitimately be open.
        if (string.IsNullOrWhiteSpace(apiKey) && RequiresApiKey(providerType))
        {
            return new NoApiKeyProvider();
        }

        // An endpoint-configured provider whose settings cannot serve a request — see
        // DescribeUnusableEndpoint.
        var unusable = DescribeUnusableEndpoint(providerType, model, baseUrl);
        if (unusable is not null)
        {
            return new UnusableEndpointProvider(unusable);
        }

        // Reached only with a usable endpoint, so the OpenAi-compatible and HuggingFace branches
        // can assume a non-blank model.
        return providerType switch
        {
            "Gemini" => new GeminiProvider(
                ApplyCustomHeaders(GeminiProvider.BuildDefaultClient(apiKey), customHeaders),
                string.IsNullOrWhiteSpace(model) ? null : model),
            // The OpenAi-compatible transport is not handed the headers — by design it builds a fresh
            // client per request and disposes it, so there is no longer-lived client to carry them.
            OpenAiCompatibleProviderType => new OpenAiCompatibleProvider(
                string.IsNullOrWhiteSpace(baseUrl) ? "http://localhost:11434/v1/" : baseUrl,
                apiKey,
                model),
            HuggingFaceProviderType => new HuggingFaceProvider(
                apiKey,
                model,
                string.IsNullOrWhiteSpace(baseUrl) ? null : baseUrl),

            // Default (and "Anthropic" sentinel) is the Anthropic provider.
            _ => new AnthropicProvider(
                ApplyCustomHeaders(Anthropic.AnthropicProvider.BuildDefaultClient(apiKey), customHeaders),
                new ModelCatalogLoader(null),
                overrides,
                model,
                providerLogger,
                registry,
                auditLog),
        };
    }

    private static HttpClient ApplyCustomHeaders(HttpClient client, IReadOnlyList<KeyValuePair<string, string>>? headers)
    {
        // Custom headers go through the validation-free Add path — the token grammar rejects the
        // bracketed and quoted W3C baggage members that keep real propagation paths distinguishable in
        // the trace backend.
        if (headers is null)
        {
            // No headers leaves the client exactly as built, including its authentication.
            return client;
        }

        foreach (var header in headers)
        {
            // A header the client refuses is silently skipped, since the Try result is ignored; a
            // repeated name adds another value rather than replacing the first.
            client.DefaultRequestHeaders.TryAddWithoutValidation(header.Key, header.Value);
        }

        return client;
    }
}
