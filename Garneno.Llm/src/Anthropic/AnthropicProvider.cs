using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garneno.Core.Audit;
using Garneno.Llm.Attachments;
using Garneno.Llm.ModelCatalog;
using Garneno.Llm.Models;
using Microsoft.Extensions.Logging;

namespace Garneno.Llm.Anthropic;

/// <summary>
/// Client of the Anthropic Messages API (<c>v1/messages</c>), plain and streamed: client tools,
/// server tools such as web search, prompt caching (the system prompt and the tool list are cache
/// breakpoints) and extended thinking with a token budget.
/// </summary>
public sealed partial class AnthropicProvider : HttpLlmProvider
{
    public const string ApiBaseUrl = "https://api.anthropic.com/";
    public const string ApiVersion = "2023-06-01";

    private readonly ModelCatalogLoader? _catalogLoader;
    private readonly IModelRegistry? _registry;
    private readonly ILogger? _logger;
    private readonly IAuditLog? _auditLog;

    public AnthropicProvider(string apiKey)
        : this(BuildDefaultClient(apiKey))
    {
    }

    public AnthropicProvider(
        HttpClient client,
        ModelCatalogLoader? catalogLoader = null,
        PurposeOverrides? overrides = null,
        string? model = null,
        ILogger? logger = null,
        IModelRegistry? registry = null,
        IAuditLog? auditLog = null)
        : base(client, string.IsNullOrWhiteSpace(model) ? LanguageModelCatalog.DefaultModelName : model, overrides)
    {
        _catalogLoader = catalogLoader;
        _registry = registry;
        _logger = logger;
        _auditLog = auditLog;
    }

    public override string ProviderName => "anthropic";

    public override bool SupportsServerTools => true;

    protected override IReadOnlySet<string> RefusalStopReasons { get; } = new HashSet<string>(StringComparer.Ordinal) { "refusal" };

    /// <summary>The beta flag a "[1m]" display id (the one-million-token context) asks for.</summary>
    public const string LongContextBeta = "context-1m-2025-08-07";

    /// <summary>A client for the API with the key and version headers set.</summary>
    public static HttpClient BuildDefaultClient(string apiKey)
    {
        var client = NewClient(new Uri(ApiBaseUrl));
        client.DefaultRequestHeaders.TryAddWithoutValidation("x-api-key", apiKey ?? string.Empty);
        client.DefaultRequestHeaders.TryAddWithoutValidation("anthropic-version", ApiVersion);
        return client;
    }

    /// <summary>The models the key can use (<c>GET v1/models</c>).</summary>
    public static async Task<IReadOnlyList<ModelEntry>> ListModelsAsync(HttpClient client, CancellationToken cancellationToken)
    {
        // One request with limit=1000; no further pages are asked for.
        var body = await GetListingAsync(client, "v1/models?limit=1000", "anthropic", null, cancellationToken).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(body);
        return doc.RootElement.GetProperty("data").EnumerateArray()
            .Select(m => new ModelEntry
            {
                Id = m.GetProperty("id").GetString()!,
                DisplayName = m.TryGetProperty("display_name", out var name) ? name.GetString() ?? string.Empty : string.Empty,
            })
            .ToList();
    }

    protected override string? CatalogDefaultFor(LlmPurpose purpose)
    {
        if (_catalogLoader is null)
        {
            return null;
        }
        // Only InvalidOperationException from loading the catalog means "no catalog default"; any
        // other failure reaches the caller.
        try
        {
            return _catalogLoader.Load().GetDefault(purpose)?.ModelId;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    protected override IEnumerable<JsonNode> ToNative(ChatMessage message)
    {
        var content = new JsonArray();
        // Only image and PDF attachments become content blocks here, and they go before the text.
        // Other kinds add no block in this loop.
        foreach (var attachment in message.Attachments ?? [])
        {
            if (attachment.Kind is AttachmentKind.Image or AttachmentKind.Pdf)
            {
                content.Add(new JsonObject
                {
                    ["type"] = attachment.Kind == AttachmentKind.Image ? "image" : "document",
                    ["source"] = new JsonObject
                    {
                        ["type"] = "base64",
                        ["media_type"] = attachment.MediaType,
                        ["data"] = Convert.ToBase64String(attachment.Bytes.Span),
                    },
                });
            }
        }
        // The text block is always added, even when the message has no text.
        content.Add(new JsonObject { ["type"] = "text", ["text"] = TextWithAttachments(message) });
        yield return new JsonObject { ["role"] = message.Role, ["content"] = content };
    }

    /// <summary>
    /// All results of one tool round go back together as a single user message, one tool_result
    /// block per call.
    /// </summary>
    protected override IEnumerable<JsonNode> ToolResults(IReadOnlyList<(ToolCall Call, string Result)> results)
    {
        yield return new JsonObject
        {
            ["role"] = "user",
            ["content"] = new JsonArray(results.Select(r => (JsonNode)new JsonObject
            {
                ["type"] = "tool_result",
                ["tool_use_id"] = r.Call.Id,
                ["content"] = r.Result,
            }).ToArray()),
        };
    }

    protected override HttpRequestMessage BuildRequest(Request request, bool stream)
    {
        var model = ModelIdConventions.ToWireId(request.Model);
        var budget = ThinkingBudget(request.Options);
        var maxTokens = request.MaxTokens;
        // A registry entry with a positive MaxOutputTokens caps the caller's max tokens. A missing
        // entry, or a zero or negative value, leaves the request's value as it is.
        if (_registry?.Find("anthropic", request.Model)?.Entry.MaxOutputTokens is > 0 and var ceiling)
        {
            maxTokens = Math.Min(maxTokens, ceiling);
        }
        var system = request.System ?? string.Empty;
        // The schema goes into the system text, so it is part of the cached system block and is
        // still sent when the caller gave no system prompt.
        if (request.Options.OutputFormatSchema is { } schema)
        {
            system += "\n\nReply with one JSON value only, no prose and no code fence, that follows this JSON schema:\n"
                      + schema.ToJsonString();
        }
        // With thinking on, max_tokens is the answer allowance plus the thinking budget, raised to
        // the same 1024 floor used for budget_tokens, so max_tokens always exceeds budget_tokens.
        // For example, 4096 with budget 2000 gives 6096, and 4096 with budget 500 gives 5120.
        var body = new JsonObject
        {
            ["model"] = model,
            ["max_tokens"] = budget > 0 ? maxTokens + Math.Max(1024, budget) : maxTokens,
            ["messages"] = new JsonArray(request.Messages.Select(m => m.DeepClone()).ToArray()),
        };
        // An empty system prompt sends no system block and so sets no cache breakpoint there.
        if (system.Length > 0)
        {
            body["system"] = new JsonArray(new JsonObject
            {
                ["type"] = "text",
                ["text"] = system,
                ["cache_control"] = new JsonObject { ["type"] = "ephemeral" },
            });
        }
        // While thinking is enabled, temperature, top_p and top_k are never sent, whatever the
        // options hold.
        if (budget > 0)
        {
            body["thinking"] = new JsonObject { ["type"] = "enabled", ["budget_tokens"] = Math.Max(1024, budget) };
        }
        else if (AnthropicSamplingCapability.IsSupported(_registry?.Find("anthropic", request.Model)?.Entry, model))
        {
            if (request.Options.Temperature is { } temperature)
            {
                // Only the upper end is clamped, so 1.5 goes out as 1.0 and a negative value is
                // passed through.
                body["temperature"] = Math.Min(1.0, temperature);
            }
            if (request.Options.TopP is { } topP)
            {
                body["top_p"] = topP;
            }
            if (request.Options.TopK is { } topK)
            {
                body["top_k"] = topK;
            }
        }
        var tools = new JsonArray();
        foreach (var tool in request.Tools)
        {
            tools.Add(new JsonObject
            {
                ["name"] = tool.Name,
                ["description"] = tool.Description,
                ["input_schema"] = ToNode(tool.InputSchema),
            });
        }
        foreach (var serverTool in request.ServerTools)
        {
            var node = new JsonObject { ["type"] = serverTool.Type, ["name"] = serverTool.Name };
            if (serverTool.MaxUses is { } maxUses)
            {
                node["max_uses"] = maxUses;
            }
            if (serverTool.AllowedDomains is { Count: > 0 } domains)
            {
                node["allowed_domains"] = new JsonArray(domains.Select(d => (JsonNode)JsonValue.Create(d)!).ToArray());
            }
            tools.Add(node);
        }
        if (tools.Count > 0)
        {
            // Only the last tool carries cache_control, which makes the whole tool list one cached
            // prefix. Server tools come after the client tools, so reordering either list changes
            // the prefix.
            tools[^1]!["cache_control"] = new JsonObject { ["type"] = "ephemeral" };
            body["tools"] = tools;
        }
        if (stream)
        {
            body["stream"] = true;
        }
        var message = new HttpRequestMessage(HttpMethod.Post, "v1/messages") { Content = JsonBody(body) };
        // The suffix is checked on the model id as the caller gave it, not on the wire id built
        // above.
        if (request.Model.EndsWith("[1m]", StringComparison.OrdinalIgnoreCase))
        {
            message.Headers.TryAddWithoutValidation("anthropic-beta", LongContextBeta);
        }
        return message;
    }

    protected override void ReadReply(JsonElement root, Step step, StreamContext context)
    {
        // Blocks of other types, such as thinking, add nothing to the step here but are kept in
        // AssistantMessage below.
        foreach (var block in root.GetProperty("content").EnumerateArray())
        {
            switch (block.GetProperty("type").GetString())
            {
                case "text":
                    step.Text.Append(block.GetProperty("text").GetString());
                    if (block.TryGetProperty("citations", out var citations) && citations.ValueKind == JsonValueKind.Array)
                    {
                        step.Citations.AddRange(citations.EnumerateArray().Select(ToCitation).OfType<WebSearchCitation>());
                    }
                    break;
                case "tool_use":
                    step.ToolCalls.Add(new ToolCall(block.GetProperty("id").GetString()!, block.GetProperty("name").GetString()!,
                        block.GetProperty("input").Clone()));
                    break;
                // A server tool use adds no ToolCall, because the API runs it itself; only its
                // query is reported.
                case "server_tool_use":
                    ObserveServerTool(block.GetProperty("name").GetString()!, block.GetProperty("input"), context);
                    break;
            }
        }
        step.StopReason = root.TryGetProperty("stop_reason", out var stop) ? stop.GetString() : null;
        step.ModelId = root.TryGetProperty("model", out var model) ? model.GetString() : null;
        if (root.TryGetProperty("usage", out var usage))
        {
            step.Usage = ReadUsage(usage, TokenUsage.Zero);
        }
        // The full content, including thinking and tool_use blocks, is kept so it can be sent back
        // as the assistant turn.
        step.AssistantMessage = new JsonObject { ["role"] = "assistant", ["content"] = ToNode(root.GetProperty("content")) };
    }

    protected override async IAsyncEnumerable<LlmDelta> ReadStreamAsync(
        IAsyncEnumerable<(string? Event, string Data)> events, Step step, StreamContext context,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Blocks are keyed by their stream index, and the sorted map rebuilds the assistant
        // content in API order whatever order the events come in.
        var blocks = new SortedDictionary<int, JsonObject>();
        // Only tool_use and server_tool_use blocks collect partial JSON. An input_json_delta for
        // any other index throws KeyNotFoundException.
        var partialJson = new Dictionary<int, StringBuilder>();
        await foreach (var (_, data) in events.WithCancellation(cancellationToken).ConfigureAwait(false))
        {
            using var doc = JsonDocument.Parse(data);
            var root = doc.RootElement;
            switch (root.GetProperty("type").GetString())
            {
                case "message_start":
                    var message = root.GetProperty("message");
                    step.ModelId = message.TryGetProperty("model", out var model) ? model.GetString() : null;
                    if (message.TryGetProperty("usage", out var startUsage))
                    {
                        step.Usage = ReadUsage(startUsage, step.Usage);
                    }
                    break;
                case "content_block_start":
                    var index = root.GetProperty("index").GetInt32();
                    var block = (JsonObject)ToNode(root.GetProperty("content_block"))!;
                    blocks[index] = block;
                    if (block["type"]?.GetValue<string>() is "tool_use" or "server_tool_use")
                    {
                        partialJson[index] = new StringBuilder();
                    }
                    break;
                case "content_block_delta":
                    var at = root.GetProperty("index").GetInt32();
                    var delta = root.GetProperty("delta");
                    // A delta for an index that had no content_block_start throws here.
                    var target = blocks[at];
                    switch (delta.GetProperty("type").GetString())
                    {
                        case "text_delta":
                            var text = delta.GetProperty("text").GetString() ?? string.Empty;
                            // Text is kept both on the block, for the resent assistant turn, and
                            // on step.Text, for the reply.
                            target["text"] = (target["text"]?.GetValue<string>() ?? string.Empty) + text;
                            step.Text.Append(text);
                            yield return new LlmDelta(Text: text);
                            break;
                        case "thinking_delta":
                            var thinking = delta.GetProperty("thinking").GetString() ?? string.Empty;
                            target["thinking"] = (target["thinking"]?.GetValue<string>() ?? string.Empty) + thinking;
                            yield return new LlmDelta(Thinking: thinking);
                            break;
                        case "signature_delta":
                            // The signature is replaced, not appended.
                            target["signature"] = delta.GetProperty("signature").GetString();
                            break;
                        case "input_json_delta":
                            partialJson[at].Append(delta.GetProperty("partial_json").GetString());
                            break;
                        case "citations_delta":
                            var citationNode = ToNode(delta.GetProperty("citation"))!;
                            // Every citation is stored on the block. Only those with a non-empty
                            // url are also added to the step and yielded.
                            if (target["citations"] is not JsonArray list)
                            {
                                target["citations"] = list = [];
                            }
                            list.Add(citationNode);
                            if (ToCitation(delta.GetProperty("citation")) is { } citation)
                            {
                                step.Citations.Add(citation);
                                yield return new LlmDelta(Citations: [citation]);
                            }
                            break;
                    }
                    break;
                case "content_block_stop":
                    var stopped = root.GetProperty("index").GetInt32();
                    // Text and thinking blocks need no work at stop; only blocks with collected
                    // JSON do.
                    if (partialJson.TryGetValue(stopped, out var json))
                    {
                        // The input is parsed only here, because the fragments are not valid JSON
                        // before the block ends.
                        var input = ParseArguments(json.ToString());
                        var done = blocks[stopped];
                        // The parsed input is written back so the rebuilt assistant turn carries
                        // it.
                        done["input"] = ToNode(input);
                        if (done["type"]!.GetValue<string>() == "tool_use")
                        {
                            step.ToolCalls.Add(new ToolCall(done["id"]!.GetValue<string>(), done["name"]!.GetValue<string>(), input));
                        }
                        else if (ObserveServerTool(done["name"]!.GetValue<string>(), input, context) is { } query)
                        {
                            yield return new LlmDelta(ServerToolQuery: query);
                        }
                    }
                    break;
                case "message_delta":
                    // message_delta may carry a null stop_reason, and only a string replaces the
                    // current value.
                    if (root.GetProperty("delta").TryGetProperty("stop_reason", out var reason) && reason.ValueKind == JsonValueKind.String)
                    {
                        step.StopReason = reason.GetString();
                    }
                    if (root.TryGetProperty("usage", out var endUsage))
                    {
                        // Fields missing here keep their message_start values. For example, a
                        // start of input 1200 and output 1, followed by a delta of output 350,
                        // gives input 1200 and output 350.
                        step.Usage = ReadUsage(endUsage, step.Usage);
                    }
                    break;
                case "error":
                    var error = root.GetProperty("error");
                    var kind = error.TryGetProperty("type", out var type) ? type.GetString() : null;
                    // A mid-stream error event is mapped to an HTTP status so it fails the same
                    // way as an HTTP error response. Unknown kinds become 500, and the empty
                    // headers carry no retry hint.
                    var status = kind switch
                    {
                        "overloaded_error" => 529,
                        "rate_limit_error" => 429,
                        "authentication_error" => 401,
                        "request_too_large" => 413,
                        "invalid_request_error" => 400,
                        _ => 500,
                    };
                    throw MapError((System.Net.HttpStatusCode)status, error.GetProperty("message").GetString() ?? kind ?? "error",
                        new HttpResponseMessage().Headers);
            }
        }
        // This runs only after the event stream ends without an error; a thrown error leaves
        // AssistantMessage unset.
        step.AssistantMessage = new JsonObject
        {
            ["role"] = "assistant",
            ["content"] = new JsonArray(blocks.Values.Select(b => (JsonNode)b).ToArray()),
        };
    }

    /// <summary>Reads usage; fields absent here keep their value from <paramref name="previous"/>.</summary>
    private static TokenUsage ReadUsage(JsonElement usage, TokenUsage previous)
    {
        // A field that is missing or not a number falls back to the previous value.
        int Read(string name, int fallback) =>
            usage.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number ? value.GetInt32() : fallback;

        return new TokenUsage(
            Read("input_tokens", previous.InputTokens),
            Read("output_tokens", previous.OutputTokens),
            Read("cache_read_input_tokens", previous.CachedInputTokens),
            Read("cache_creation_input_tokens", previous.CacheCreationInputTokens));
    }

    /// <summary>
    /// A citation without a non-empty url gives null. A missing or null title falls back to the
    /// url.
    /// </summary>
    private static WebSearchCitation? ToCitation(JsonElement citation) =>
        citation.TryGetProperty("url", out var url) && url.GetString() is { Length: > 0 } link
            ? new WebSearchCitation(link,
                citation.TryGetProperty("title", out var title) ? title.GetString() ?? link : link,
                citation.TryGetProperty("cited_text", out var cited) ? cited.GetString() : null)
            : null;

    /// <summary>Reports a server-tool query (scrubbed) to the observer, or to the audit log when
    /// there is none; returns the scrubbed query.</summary>
    private string? ObserveServerTool(string toolName, JsonElement input, StreamContext context)
    {
        // A missing or empty query reports nothing and returns null.
        if (!input.TryGetProperty("query", out var queryElement) || queryElement.GetString() is not { Length: > 0 } query)
        {
            return null;
        }
        var scrubbed = context.Observe(toolName, query);
        // The audit entry is written only when no observer is set. Its task is not awaited, so the
        // reply does not wait for the write.
        if (context.Observer is null && _auditLog is not null)
        {
            _ = _auditLog.AppendAsync(new AuditEntry(DateTimeOffset.UtcNow, "llm", "server-tool-query", scrubbed,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["tool"] = toolName }));
        }
        if (_logger is not null)
        {
            // Only the tool name is logged, never the query.
            LogServerToolQuery(_logger, toolName);
        }
        return scrubbed;
    }

    [LoggerMessage(EventId = 1, Level = LogLevel.Debug, Message = "Anthropic server tool {Tool} ran a query")]
    private static partial void LogServerToolQuery(ILogger logger, string tool);
}

/// <summary>The Anthropic model listing, which also validates an Anthropic key.</summary>
public sealed class AnthropicModelCatalog : IModelCatalogProvider
{
    public string ProviderId => "anthropic";

    public bool IsEndpointScoped => false;

    public async Task<IReadOnlyList<ModelEntry>> ListModelsAsync(string apiKey, string? baseUrl, CancellationToken cancellationToken = default)
    {
        // The client lives only for this one listing call.
        using var client = AnthropicProvider.BuildDefaultClient(apiKey);
        return await AnthropicProvider.ListModelsAsync(client, cancellationToken).ConfigureAwait(false);
    }
}
