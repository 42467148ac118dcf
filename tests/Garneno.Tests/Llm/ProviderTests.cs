using System.Text.Json;
using System.Text.Json.Nodes;
using Garneno.Llm;
using Garneno.Llm.Anthropic;
using Garneno.Llm.Gemini;
using Garneno.Llm.OpenAiCompatible;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Garneno.Tests.Llm;

/// <summary>
/// Each provider against its service's request/response shapes, served on a local listener: a
/// completion, a streamed completion, a tool-call round trip and the model listing.
/// </summary>
public sealed class ProviderTests
{
    /// <summary>
    /// The schema requires "query". EchoTool reads that property and would throw without it.
    /// </summary>
    private static readonly ToolDefinition Search = new("search", "Search the log lines",
        JsonDocument.Parse("""{"type":"object","properties":{"query":{"type":"string"}},"required":["query"]}""").RootElement);

    /// <summary>
    /// The fake servers echo this string as the final answer, so seeing it in the reply proves the
    /// tool result went back to the model.
    /// </summary>
    private static Task<string> EchoTool(string name, JsonElement input, CancellationToken _) =>
        Task.FromResult($"{name} found 3 lines for {input.GetProperty("query").GetString()}");

    private static async Task<string> StreamedText(IAsyncEnumerable<LlmDelta> stream)
    {
        var text = "";
        LlmDelta? last = null;
        await foreach (var delta in stream)
        {
            text += delta.Text;
            last = delta;
        }
        // The stream must end with a final delta that carries usage. Its output tokens are
        // appended after "|", as in "Hello|4".
        Assert.True(last!.IsFinal);
        return text + "|" + last.Usage!.OutputTokens;
    }

    // ----- Anthropic Messages API -----

    private static LocalLlmServer.Reply AnthropicReply(string method, string path, JsonNode? body)
    {
        // StartsWith because the listing request may carry a query string after the path.
        if (path.StartsWith("/v1/models", StringComparison.Ordinal))
        {
            return new(200, """{"data":[{"id":"claude-sonnet-5","display_name":"Claude Sonnet 5"}]}""");
        }
        // A missing "stream" field reads as null and is answered as a plain completion.
        if (body!["stream"]?.GetValue<bool>() == true)
        {
            return LocalLlmServer.Sse(
                """{"type":"message_start","message":{"model":"claude-sonnet-5","usage":{"input_tokens":12,"output_tokens":1}}}""",
                """{"type":"content_block_start","index":0,"content_block":{"type":"text","text":""}}""",
                """{"type":"content_block_delta","index":0,"delta":{"type":"text_delta","text":"Hel"}}""",
                """{"type":"content_block_delta","index":0,"delta":{"type":"text_delta","text":"lo"}}""",
                """{"type":"content_block_stop","index":0}""",
                """{"type":"message_delta","delta":{"stop_reason":"end_turn"},"usage":{"output_tokens":4}}""",
                """{"type":"message_stop"}""");
        }
        var last = body["messages"]!.AsArray()[^1]!["content"]!.AsArray()[0]!;
        // The first tool turn has no tool_result yet and gets a tool_use. The second turn carries
        // the result, and its text is echoed back.
        if (body["tools"] is not null && last["type"]!.GetValue<string>() != "tool_result")
        {
            return new(200, """{"model":"claude-sonnet-5","stop_reason":"tool_use","usage":{"input_tokens":20,"output_tokens":5},"content":[{"type":"tool_use","id":"tu_1","name":"search","input":{"query":"timeout"}}]}""");
        }
        var text = last["type"]!.GetValue<string>() == "tool_result" ? last["content"]!.GetValue<string>() : "Hello";
        // $$ raw literal: single braces stay literal JSON, and {{text}} is the interpolation.
        return new(200, $$"""{"model":"claude-sonnet-5","stop_reason":"end_turn","usage":{"input_tokens":10,"output_tokens":2,"cache_read_input_tokens":7},"content":[{"type":"text","text":"{{text}}"}]}""");
    }

    [Fact]
    public async Task Anthropic_completes_streams_runs_tools_and_lists_models()
    {
        using var server = new LocalLlmServer(AnthropicReply);
        var provider = new AnthropicProvider(server.Client(), model: "claude-sonnet-5");

        var reply = await provider.CompleteAsync("Be brief.", [ChatMessage.User("hi")]);
        // Anthropic's input_tokens is reported unchanged (10), with cache reads kept apart (7).
        Assert.Equal(("Hello", 10, 2, 7), (reply.Content, reply.Usage.InputTokens, reply.Usage.OutputTokens, reply.Usage.CachedInputTokens));
        var sent = server.Requests.First()!;
        // The system prompt goes as a block array whose first block is marked for ephemeral
        // caching.
        Assert.Equal("ephemeral", sent["system"]![0]!["cache_control"]!["type"]!.GetValue<string>());

        // Output tokens come from message_delta's 4, not message_start's 1.
        Assert.Equal("Hello|4", await StreamedText(provider.CompleteStreamingAsync("s", [ChatMessage.User("hi")])));

        var withTools = await provider.CompleteWithToolsAsync("s", [ChatMessage.User("find timeouts")], [Search], EchoTool);
        Assert.Equal("search found 3 lines for timeout", withTools.Content);
        Assert.Equal("search", Assert.Single(withTools.ToolCalls!).Name);
        // Usage adds up over both tool turns: 20 input tokens on the first plus 10 on the second
        // gives 30.
        Assert.Equal(30, withTools.Usage.InputTokens);

        var models = await AnthropicProvider.ListModelsAsync(server.Client(), default);
        Assert.Equal("claude-sonnet-5", Assert.Single(models).Id);
    }

    // ----- OpenAI-compatible chat/completions (and HuggingFace, which speaks it) -----

    private static LocalLlmServer.Reply OpenAiReply(string method, string path, JsonNode? body)
    {
        // EndsWith because the base URL includes "/v1", so the listing path is "/v1/models".
        if (path.EndsWith("/models", StringComparison.Ordinal))
        {
            return new(200, """{"object":"list","data":[{"id":"llama3"},{"id":"qwen2"}]}""");
        }
        if (body!["stream"]?.GetValue<bool>() == true)
        {
            return LocalLlmServer.Sse(
                """{"choices":[{"index":0,"delta":{"role":"assistant","content":"Hel"}}]}""",
                """{"choices":[{"index":0,"delta":{"content":"lo"},"finish_reason":"stop"}]}""",
                """{"choices":[],"usage":{"prompt_tokens":9,"completion_tokens":4}}""",
                "[DONE]");
        }
        var last = body["messages"]!.AsArray()[^1]!;
        if (body["tools"] is not null && last["role"]!.GetValue<string>() != "tool")
        {
            return new(200, """{"model":"llama3","choices":[{"message":{"role":"assistant","content":null,"tool_calls":[{"id":"call_1","type":"function","function":{"name":"search","arguments":"{\"query\":\"timeout\"}"}}]},"finish_reason":"tool_calls"}],"usage":{"prompt_tokens":20,"completion_tokens":5}}""");
        }
        var text = last["role"]!.GetValue<string>() == "tool" ? last["content"]!.GetValue<string>() : "Hello";
        // Replace is used instead of interpolation because this raw literal is not interpolated
        // and its JSON braces would clash.
        return new(200, """{"model":"llama3","choices":[{"message":{"role":"assistant","content":"TEXT"},"finish_reason":"stop"}],"usage":{"prompt_tokens":10,"completion_tokens":2,"prompt_tokens_details":{"cached_tokens":4}}}""".Replace("TEXT", text, StringComparison.Ordinal));
    }

    [Theory]
    [InlineData("openai-compatible")]
    [InlineData("huggingface")]
    public async Task OpenAiCompatible_and_HuggingFace_complete_stream_run_tools_and_list_models(string providerName)
    {
        using var server = new LocalLlmServer(OpenAiReply);
        // The base URL is given with "/v1" and no trailing slash.
        var baseUrl = server.BaseUrl + "v1";
        OpenAiCompatibleProvider provider = providerName == "huggingface"
            ? new HuggingFaceProvider("hf_key", "llama3", baseUrl)
            : new OpenAiCompatibleProvider(baseUrl, "", "llama3");
        // HuggingFaceProvider is used through the OpenAiCompatibleProvider type and differs here
        // only in the name it reports.
        Assert.Equal(providerName, provider.ProviderName);

        var reply = await provider.CompleteAsync("Be brief.", [ChatMessage.User("hi")]);
        // Unlike Anthropic, prompt_tokens includes cached tokens, so input is reported net of
        // them: 10 − 4 = 6.
        Assert.Equal(("Hello", 6, 2, 4), (reply.Content, reply.Usage.InputTokens, reply.Usage.OutputTokens, reply.Usage.CachedInputTokens));
        // The system prompt is sent as the first message with role "system".
        Assert.Equal("system", server.Requests.First()!["messages"]![0]!["role"]!.GetValue<string>());

        Assert.Equal("Hello|4", await StreamedText(provider.CompleteStreamingAsync(LlmPurpose.ChatAgent, "s", [ChatMessage.User("hi")])));

        var withTools = await provider.CompleteWithToolsAsync("s", [ChatMessage.User("find timeouts")], [Search], EchoTool);
        Assert.Equal("search found 3 lines for timeout", withTools.Content);
        var toolTurn = server.Requests.Last()!["messages"]!.AsArray();
        // The tool result message must carry the id of the call it answers, call_1.
        Assert.Equal("call_1", toolTurn[^1]!["tool_call_id"]!.GetValue<string>());

        using var client = OpenAiCompatibleProvider.BuildClient(baseUrl, "key");
        var models = await OpenAiCompatibleProvider.ListModelsAsync(client, default);
        Assert.Equal(["llama3", "qwen2"], models.Select(m => m.Id));
    }

    // ----- Gemini generateContent -----

    private static LocalLlmServer.Reply GeminiReply(string method, string path, JsonNode? body)
    {
        // Only the model listing uses GET, and generation requests are POSTs.
        if (method == "GET")
        {
            // The embedding model lacks generateContent and must be left out. The "models/" prefix
            // must be removed from ids.
            return new(200, """{"models":[{"name":"models/gemini-2.5-flash","displayName":"Gemini 2.5 Flash","supportedGenerationMethods":["generateContent"]},{"name":"models/embedding-001","supportedGenerationMethods":["embedContent"]}]}""");
        }
        if (path.Contains(":streamGenerateContent", StringComparison.Ordinal))
        {
            // Gemini streams end without [DONE]. The last chunk carries finishReason and
            // usageMetadata.
            return LocalLlmServer.Sse(
                """{"candidates":[{"content":{"role":"model","parts":[{"text":"Hel"}]}}]}""",
                """{"candidates":[{"content":{"role":"model","parts":[{"text":"lo"}]},"finishReason":"STOP"}],"usageMetadata":{"promptTokenCount":9,"candidatesTokenCount":4}}""");
        }
        var last = body!["contents"]!.AsArray()[^1]!["parts"]![0]!;
        if (body["tools"] is not null && last["functionResponse"] is null)
        {
            return new(200, """{"candidates":[{"content":{"role":"model","parts":[{"functionCall":{"name":"search","args":{"query":"timeout"}}}]},"finishReason":"STOP"}],"usageMetadata":{"promptTokenCount":20,"candidatesTokenCount":5}}""");
        }
        // The tool output is read back from functionResponse.response.result.
        var text = last["functionResponse"]?["response"]!["result"]!.GetValue<string>() ?? "Hello";
        return new(200, $$"""{"candidates":[{"content":{"role":"model","parts":[{"text":"{{text}}"}]},"finishReason":"STOP"}],"usageMetadata":{"promptTokenCount":10,"candidatesTokenCount":2},"modelVersion":"gemini-2.5-flash"}""");
    }

    [Fact]
    public async Task Gemini_completes_streams_runs_tools_and_lists_models()
    {
        using var server = new LocalLlmServer(GeminiReply);
        var provider = new GeminiProvider(server.Client(), "gemini-2.5-flash");

        var reply = await provider.CompleteAsync("Be brief.", [ChatMessage.User("hi")]);
        Assert.Equal(("Hello", 10, 2), (reply.Content, reply.Usage.InputTokens, reply.Usage.OutputTokens));
        // The system prompt goes to systemInstruction, not into contents.
        Assert.Equal("Be brief.", server.Requests.First()!["systemInstruction"]!["parts"]![0]!["text"]!.GetValue<string>());

        Assert.Equal("Hello|4", await StreamedText(provider.CompleteStreamingAsync("s", [ChatMessage.User("hi")])));

        var withTools = await provider.CompleteWithToolsAsync("s", [ChatMessage.User("find timeouts")], [Search], EchoTool);
        Assert.Equal("search found 3 lines for timeout", withTools.Content);

        var models = await GeminiProvider.ListModelsAsync(server.Client(), default);
        Assert.Equal("gemini-2.5-flash", Assert.Single(models).Id);
    }

    // ----- error mapping and the fallback chain -----

    [Theory]
    [InlineData(429, """{"error":{"message":"Rate limit reached"}}""", typeof(LlmRateLimitedException))]
    [InlineData(401, """{"error":{"message":"Incorrect API key provided"}}""", typeof(LlmAuthException))]
    [InlineData(400, """{"error":{"message":"This model's maximum context length is 8192 tokens"}}""", typeof(LlmContextOverflowException))]
    public async Task Http_failures_map_to_their_exceptions(int status, string body, Type expected)
    {
        // Retry-After is sent only with the 429 reply.
        using var server = new LocalLlmServer((_, _, _) => new(status, body, RetryAfter: status == 429 ? "7" : null));
        var provider = new OpenAiCompatibleProvider(server.BaseUrl, "key", "llama3");

        // ThrowsAnyAsync accepts subclasses. IsType below then pins the exact mapped type.
        var ex = await Assert.ThrowsAnyAsync<LlmException>(() => provider.CompleteAsync("s", [ChatMessage.User("hi")]));

        // This 400 body, which names the maximum context length, must map to the overflow
        // exception and not to a generic failure.
        Assert.IsType(expected, ex);
        Assert.Equal(status, ex.StatusCode);
        if (ex is LlmRateLimitedException limited)
        {
            // The Retry-After header value "7" must come through as seven seconds.
            Assert.Equal(TimeSpan.FromSeconds(7), limited.RetryAfter);
        }
    }

    [Fact]
    public async Task Fallback_chain_moves_to_the_next_model_when_the_first_fails()
    {
        // "big" answers 503, which counts as a failure the chain moves past.
        using var server = new LocalLlmServer((_, _, body) => body!["model"]!.GetValue<string>() == "big"
            ? new(503, """{"error":{"message":"overloaded"}}""")
            : new(200, """{"choices":[{"message":{"content":"from small"},"finish_reason":"stop"}],"usage":{"prompt_tokens":1,"completion_tokens":1}}"""));
        var transport = new OpenAiCompatibleProvider(server.BaseUrl, "", "big");
        var chains = new Dictionary<string, IReadOnlyList<string>> { ["ChatAgent"] = ["small"] };
        var executor = new FallbackChainExecutor(transport, chains, NullLogger<FallbackChainExecutor>.Instance);

        var reply = await executor.CompleteAsync(LlmPurpose.ChatAgent, "s", [ChatMessage.User("hi")]);

        Assert.Equal("from small", reply.Content);
        // The primary model is always tried first and the chain's models afterwards, each with one
        // request.
        Assert.Equal(["big", "small"], server.Requests.Select(r => r!["model"]!.GetValue<string>()));
        // Triage has no chain, so the primary's server error reaches the caller unchanged.
        await Assert.ThrowsAsync<LlmServerException>(() => executor.CompleteAsync(LlmPurpose.Triage, "s", [ChatMessage.User("hi")]));
    }
}
