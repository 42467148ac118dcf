using Garneno.Llm;
using Garneno.Llm.ModelCatalog;
using Garneno.Llm.Models;
using Garneno.Llm.OpenAiCompatible;
using Garneno.Llm.Pricing;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Garneno.Tests.Llm;

/// <summary>
/// The shipped model catalog and what rests on it (pricing, ownership, the registry), how the
/// factory picks a transport, key validation, and the streamed fallback.
/// </summary>
public sealed class CatalogAndChainTests
{
    /// <summary>
    /// The pricing lookups here depend on the model catalog that ships with the program, so a
    /// catalog edit can move these expectations.
    /// </summary>
    [Fact]
    public void Shipped_catalog_prices_models_and_decides_ownership()
    {
        var loader = new ModelCatalogLoader();
        var catalog = loader.Load();
        var pricing = new CatalogPricingResolver(loader);

        // Pricing takes the bare model id. The bracketed "[1m]" form is rejected with
        // ArgumentException rather than stripped, even though the registry stores that form as the
        // entry's Id.
        var rates = pricing.Resolve("claude-opus-4-8");
        Assert.NotNull(rates);
        // In this catalog, cached input costs one tenth of fresh input: an input rate of 5 per 1M
        // would give a cached rate of 0.5.
        Assert.Equal(rates.InputUsdPer1M / 10, rates.CachedInputUsdPer1M);
        Assert.Null(pricing.Resolve("no-such-model"));
        Assert.NotNull(pricing.ConservativeCeilingRates);
        Assert.Throws<ArgumentException>(() => pricing.Resolve("claude-opus-4-8[1m]"));
        Assert.Equal("claude-haiku-4-5-20251001", catalog.GetDefault(LlmPurpose.Classify)?.ModelId);

        // Ownership depends on the pair of provider and model id. The same claude id is owned
        // under Anthropic and foreign under Gemini.
        Assert.Equal(ModelOwnershipVerdict.Owned, ModelOwnership.Classify(catalog, "Anthropic", "claude-sonnet-5"));
        Assert.Equal(ModelOwnershipVerdict.Foreign, ModelOwnership.Classify(catalog, "Gemini", "claude-sonnet-5"));
        // The generic endpoint does not own a Gemini id, but it does own a local-style id such as
        // llama3:8b.
        Assert.Equal(ModelOwnershipVerdict.Foreign, ModelOwnership.Classify(catalog, "OpenAiCompatible", "gemini-2.5-pro"));
        Assert.Equal(ModelOwnershipVerdict.Owned, ModelOwnership.Classify(catalog, "OpenAiCompatible", "llama3:8b"));
        // A chain keeps only the models the named provider owns, in their original order. Here the
        // claude entry is dropped and only gemini-2.5-flash is left.
        var chains = ModelOwnership.FallbackChainsFor(catalog, "Gemini",
            new Dictionary<string, IReadOnlyList<string>> { ["ChatAgent"] = ["claude-sonnet-5", "gemini-2.5-flash"] });
        Assert.Equal(["gemini-2.5-flash"], chains["ChatAgent"]);
    }

    [Fact]
    public void Registry_merges_the_catalog_with_an_enumeration()
    {
        var registry = new ModelRegistry(new ModelCatalogLoader());
        var changed = 0;
        // Counts Changed events. The ingest below must raise exactly one.
        registry.Changed += (_, _) => changed++;

        var curated = registry.Find("Anthropic", "claude-opus-4-8");
        Assert.Equal(ModelProvenance.Curated, curated!.Provenance);
        // The entry is found under the bare id, but its stored Id carries the "[1m]" suffix.
        Assert.Equal("claude-opus-4-8[1m]", curated.Entry.Id);

        registry.IngestEnumeration("Anthropic", [new ModelEntry { Id = "claude-opus-6", DisplayName = "Opus 6" }]);
        // The provider name matches whatever its case: the id was ingested under "Anthropic" and
        // is found under "anthropic".
        var enumerated = registry.Find("anthropic", "claude-opus-6");
        Assert.Equal((ModelProvenance.Enumerated, 1), (enumerated!.Provenance, changed));
        // The newly enumerated opus-6 becomes the latest in its family, and the curated opus-5
        // loses that flag while remaining findable.
        Assert.True(enumerated.IsLatestInFamily);
        Assert.False(registry.Find("Anthropic", "claude-opus-5")!.IsLatestInFamily);
    }

    [Fact]
    public async Task Factory_refuses_without_a_key_or_a_usable_endpoint()
    {
        // An empty key does not throw at creation. It yields a placeholder named "no-api-key", and
        // the refusal comes when a call is made.
        var noKey = LlmProviderFactory.Create("Anthropic", "", "claude-sonnet-5", "");
        Assert.Equal("no-api-key", noKey.ProviderName);
        await Assert.ThrowsAsync<LlmNotConfiguredException>(() => noKey.CompleteAsync("s", [ChatMessage.User("hi")]));

        var badUrl = LlmProviderFactory.Create("OpenAiCompatible", "", "llama3", "localhost:11434");
        var refusal = await Assert.ThrowsAsync<LlmNotConfiguredException>(
            () => badUrl.CompleteAsync(LlmPurpose.ChatAgent, "s", [ChatMessage.User("hi")]));
        Assert.Contains("http://", refusal.Message, StringComparison.Ordinal);

        // A well-formed URL is enough to build the real provider, with no key and a port nothing
        // listens on, because creating it sends no request.
        Assert.IsType<OpenAiCompatibleProvider>(LlmProviderFactory.Create("OpenAiCompatible", "", "llama3", "http://127.0.0.1:1/v1/"));
    }

    [Fact]
    public async Task Key_validation_lists_models_or_rejects_the_key()
    {
        using var server = new LocalLlmServer((_, _, _) => new(200, """{"data":[{"id":"llama3"}]}"""));
        using var refusing = new LocalLlmServer((_, _, _) => new(401, """{"error":{"message":"bad key"}}"""));
        var validator = new ApiKeyValidator([new OpenAiCompatibleModelCatalog()], NullLogger.Instance);

        var valid = await validator.ValidateAsync("OpenAiCompatible", "key", server.BaseUrl);
        var rejected = await validator.ValidateAsync("OpenAiCompatible", "key", refusing.BaseUrl);
        // Gemini has no catalog in this validator, so its key is reported as NotVerifiable rather
        // than as failed.
        var unknown = await validator.ValidateAsync("Gemini", "key", null);

        Assert.Equal((ApiKeyValidationOutcome.Validated, 1), (valid.Outcome, valid.ModelCount));
        Assert.Equal(ApiKeyValidationOutcome.AuthFailed, rejected.Outcome);
        Assert.Equal(ApiKeyValidationOutcome.NotVerifiable, unknown.Outcome);
    }

    [Fact]
    public async Task Stream_moves_to_the_next_model_only_before_its_first_delta()
    {
        // "big" always answers 429 before sending any delta, so the stream may still move on to
        // "small" from the Interactive chain.
        using var server = new LocalLlmServer((_, _, body) => body!["model"]!.GetValue<string>() == "big"
            ? new(429, """{"error":{"message":"slow down"}}""")
            : LocalLlmServer.Sse("""{"choices":[{"delta":{"content":"small"},"finish_reason":"stop"}]}""", "[DONE]"));
        var executor = new FallbackChainExecutor(new OpenAiCompatibleProvider(server.BaseUrl, "", "big"),
            new Dictionary<string, IReadOnlyList<string>> { ["Interactive"] = ["small"] }, NullLogger<FallbackChainExecutor>.Instance);

        var text = "";
        await foreach (var delta in executor.CompleteStreamingAsync(LlmPurpose.Interactive, "s", [ChatMessage.User("hi")]))
        {
            text += delta.Text;
        }

        Assert.Equal("small", text);
    }

    [Fact]
    public async Task Rebuild_after_a_configuration_change_reroutes_the_held_provider()
    {
        using var server = new LocalLlmServer((_, _, _) =>
            new(200, """{"choices":[{"message":{"content":"ok"},"finish_reason":"stop"}],"usage":{"prompt_tokens":1,"completion_tokens":1}}"""));
        var key = "";
        // The lambda captures the variable key, so each rebuild reads its value at that moment
        // rather than at construction.
        var held = new ReresolvingLlmProvider(
            () => LlmProviderFactory.Create(key.Length == 0 ? "Anthropic" : "OpenAiCompatible", key, "llama3", server.BaseUrl),
            new LlmConfigurationEpoch());

        Assert.Equal("no-api-key", held.ProviderName);
        await Assert.ThrowsAsync<LlmNotConfiguredException>(() => held.CompleteAsync(LlmPurpose.Triage, null, [ChatMessage.User("hi")]));

        key = "restored";
        // The factory runs again here, and the same held wrapper now routes to the
        // OpenAI-compatible transport.
        await held.InvalidateAndRebuildAsync();

        Assert.Equal("openai-compatible", held.ProviderName);
        Assert.Equal("ok", (await held.CompleteAsync(LlmPurpose.Triage, null, [ChatMessage.User("hi")])).Content);
    }
}
