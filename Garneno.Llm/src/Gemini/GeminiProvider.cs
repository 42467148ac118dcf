/*
 * Translates the shared chat model into Gemini's generateContent wire format and reads replies
 * back into the base class's Step. The base loop calls ToNative once per turn, then BuildRequest
 * each round. ReadReply (a whole body) and ReadStreamAsync (one JSON chunk per server-sent event)
 * both go through ReadChunk, which fills the Step and, when streaming, also collects deltas. Each
 * reader ends by storing every received part as the assistant turn, which the loop replays ahead
 * of the ToolResults entry on the next round. GeminiModelCatalog reuses the static client builder
 * and the listing call to list the models for a key.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garneno.Llm.Attachments;
using Garneno.Llm.ModelCatalog;

namespace Garneno.Llm.Gemini;

/// <summary>
/// Client of the Gemini API (<c>v1beta/models/{model}:generateContent</c>, streamed through
/// <c>:streamGenerateContent?alt=sse</c>): function tools, Google Search grounding as the web-search
/// server tool, and the thinking budget.
/// </summary>
public sealed class GeminiProvider : HttpLlmProvider
{
    public const string ApiBaseUrl = "https://generativelanguage.googleapis.com/";
    public const string DefaultModelId = "gemini-2.5-flash";

    /// <summary>
    /// A null, empty or whitespace model falls back to DefaultModelId, and the override set is
    /// passed through as given.
    /// </summary>
    public GeminiProvider(HttpClient client, string? model = null, PurposeOverrides? overrides = null)
        : base(client, string.IsNullOrWhiteSpace(model) ? DefaultModelId : model, overrides)
    {
    }

    public override string ProviderName => "gemini";

    /// <summary>
    /// Returning true lets the base class forward server tools, but BuildRequest maps only the
    /// web-search one, to a google_search tool.
    /// </summary>
    public override bool SupportsServerTools => true;

    /// <summary>
    /// The base ThrowIfRefused turns these finishReason values into a content-policy exception.
    /// Matching is ordinal, so case must agree exactly.
    /// </summary>
    protected override IReadOnlySet<string> RefusalStopReasons { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "SAFETY", "PROHIBITED_CONTENT", "BLOCKLIST", "SPII",
    };

    /// <summary>A client for the API with the key header set.</summary>
    public static HttpClient BuildDefaultClient(string apiKey)
    {
        var client = NewClient(new Uri(ApiBaseUrl));
        // A null key becomes an empty header value, and TryAddWithoutValidation adds the header
        // without the client checking its format.
        client.DefaultRequestHeaders.TryAddWithoutValidation("x-goog-api-key", apiKey ?? string.Empty);
        return client;
    }

    /// <summary>The models that can generate content (<c>GET v1beta/models</c>).</summary>
    public static async Task<IReadOnlyList<ModelEntry>> ListModelsAsync(HttpClient client, CancellationToken cancellationToken)
    {
        // Sends one request with a page size of 1000, and only that response body is read.
        var body = await GetListingAsync(client, "v1beta/models?pageSize=1000", "gemini", MapGeminiError, cancellationToken)
            .ConfigureAwait(false);
        using var doc = JsonDocument.Parse(body);
        // A listing without a models array yields an empty list rather than an error.
        if (!doc.RootElement.TryGetProperty("models", out var models))
        {
            return [];
        }
        // Keeps only the models whose supportedGenerationMethods include generateContent. The
        // models/ prefix is stripped from each name, so models/foo becomes foo. A missing
        // displayName becomes empty, and a missing token limit becomes 0.
        return models.EnumerateArray()
            .Where(m => m.TryGetProperty("supportedGenerationMethods", out var methods)
                        && methods.EnumerateArray().Any(x => x.GetString() == "generateContent"))
            .Select(m => new ModelEntry
            {
                Id = m.GetProperty("name").GetString()!.Replace("models/", string.Empty, StringComparison.Ordinal),
                DisplayName = m.TryGetProperty("displayName", out var name) ? name.GetString() ?? string.Empty : string.Empty,
                ContextWindowTokens = m.TryGetProperty("inputTokenLimit", out var input) ? input.GetInt32() : 0,
                MaxOutputTokens = m.TryGetProperty("outputTokenLimit", out var output) ? output.GetInt32() : 0,
            })
            .ToList();
    }

    /// <summary>Gemini answers a bad key with a 400; it is an auth failure all the same.</summary>
    private static LlmException MapGeminiError(HttpStatusCode status, string message, HttpResponseHeaders headers) =>
        status == HttpStatusCode.BadRequest && message.Contains("API key", StringComparison.OrdinalIgnoreCase)
            ? new LlmAuthException($"gemini (400): {message}", 400)
            : MapHttpError("gemini", status, message, headers);

    /// <summary>
    /// Routing the override through MapGeminiError gives request failures and in-stream error
    /// events the same 400-as-auth rule as the model listing.
    /// </summary>
    protected override LlmException MapError(HttpStatusCode status, string message, HttpResponseHeaders headers) =>
        MapGeminiError(status, message, headers);

    protected override IEnumerable<JsonNode> ToNative(ChatMessage message)
    {
        // The text part always comes first, even when the turn's content is empty, and it already
        // carries any text attachments that TextWithAttachments appended.
        var parts = new JsonArray { new JsonObject { ["text"] = TextWithAttachments(message) } };
        foreach (var attachment in message.Attachments ?? [])
        {
            // Only image and PDF attachments become inlineData parts holding base64 bytes; text
            // attachments went into the first part, and other kinds are skipped.
            if (attachment.Kind is AttachmentKind.Image or AttachmentKind.Pdf)
            {
                parts.Add(new JsonObject
                {
                    ["inlineData"] = new JsonObject
                    {
                        ["mimeType"] = attachment.MediaType,
                        ["data"] = Convert.ToBase64String(attachment.Bytes.Span),
                    },
                });
            }
        }
        // Each turn yields one content entry. The assistant role maps to model, and every other
        // role, whatever its name, maps to user.
        yield return new JsonObject { ["role"] = message.Role == ChatMessage.AssistantRole ? "model" : "user", ["parts"] = parts };
    }

    protected override IEnumerable<JsonNode> ToolResults(IReadOnlyList<(ToolCall Call, string Result)> results)
    {
        // All results of a step go back in one user entry, with one functionResponse part per
        // call, in the order given.
        yield return new JsonObject
        {
            ["role"] = "user",
            ["parts"] = new JsonArray(results.Select(r => (JsonNode)new JsonObject
            {
                // The response is tied to its call by name only, since no call id is sent, and the
                // tool's string result is wrapped as an object under result.
                ["functionResponse"] = new JsonObject
                {
                    ["name"] = r.Call.Name,
                    ["response"] = new JsonObject { ["result"] = r.Result },
                },
            }).ToArray()),
        };
    }

    protected override HttpRequestMessage BuildRequest(Request request, bool stream)
    {
        // Sampling settings are added only when the options carry them, so unset ones are absent
        // from the body.
        var config = new JsonObject { ["maxOutputTokens"] = request.MaxTokens };
        if (request.Options.Temperature is { } temperature)
        {
            config["temperature"] = temperature;
        }
        if (request.Options.TopP is { } topP)
        {
            config["topP"] = topP;
        }
        if (request.Options.TopK is { } topK)
        {
            config["topK"] = topK;
        }
        // Only a positive budget, whether explicit or derived from the effort by ThinkingBudget,
        // adds thinkingConfig; 0 or less sends none.
        if (ThinkingBudget(request.Options) is > 0 and var budget)
        {
            config["thinkingConfig"] = new JsonObject { ["thinkingBudget"] = budget };
        }
        var system = request.System ?? string.Empty;
        if (request.Options.OutputFormatSchema is { } schema)
        {
            config["responseMimeType"] = "application/json";
            // Structured output is requested twice: JSON is set as the response type, and the
            // schema text is appended to the system instruction. With no system prompt, the
            // instruction then begins with the two newlines.
            system += "\n\nReply with one JSON value that follows this JSON schema:\n" + schema.ToJsonString();
        }
        var body = new JsonObject
        {
            ["contents"] = new JsonArray(request.Messages.Select(m => m.DeepClone()).ToArray()),
            ["generationConfig"] = config,
        };
        // If the system text is still empty after the schema step, systemInstruction is left out
        // entirely.
        if (system.Length > 0)
        {
            body["systemInstruction"] = new JsonObject { ["parts"] = new JsonArray(new JsonObject { ["text"] = system }) };
        }
        var tools = new JsonArray();
        if (request.Tools.Count > 0)
        {
            tools.Add(new JsonObject
            {
                ["functionDeclarations"] = new JsonArray(request.Tools.Select(t => (JsonNode)new JsonObject
                {
                    ["name"] = t.Name,
                    ["description"] = t.Description,
                    ["parameters"] = ToNode(t.InputSchema),
                }).ToArray()),
            });
        }
        // Only web search among the server tools is mapped; any other name is dropped.
        if (request.ServerTools.Any(t => t.Name == ServerToolDefinition.WebSearchName))
        {
            tools.Add(new JsonObject { ["google_search"] = new JsonObject() });
        }
        // The tools key is sent only when at least one function or search tool was added.
        if (tools.Count > 0)
        {
            body["tools"] = tools;
        }
        // The wire id from ModelIdConventions is URL-escaped because it becomes a path segment.
        // alt=sse asks the streaming endpoint for server-sent events.
        var model = Uri.EscapeDataString(ModelIdConventions.ToWireId(request.Model));
        var path = stream
            ? $"v1beta/models/{model}:streamGenerateContent?alt=sse"
            : $"v1beta/models/{model}:generateContent";
        return new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonBody(body) };
    }

    protected override void ReadReply(JsonElement root, Step step, StreamContext context)
    {
        var parts = new JsonArray();
        // A whole reply goes through the same chunk reader with no delta list. The step and parts
        // fill the same way, but no deltas are collected.
        ReadChunk(root, step, context, parts, null);
        // Every part, including thought and functionCall parts, is kept as the model turn that the
        // loop replays if tools are answered.
        step.AssistantMessage = new JsonObject { ["role"] = "model", ["parts"] = parts };
    }

    protected override async IAsyncEnumerable<LlmDelta> ReadStreamAsync(
        IAsyncEnumerable<(string? Event, string Data)> events, Step step, StreamContext context,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Parts accumulate across all chunks of one stream, so the replayed turn holds the whole
        // reply.
        var parts = new JsonArray();
        await foreach (var (_, data) in events.WithCancellation(cancellationToken).ConfigureAwait(false))
        {
            using var doc = JsonDocument.Parse(data);
            // An error object inside an event is mapped as a 500 with empty headers through the
            // Gemini mapping. It becomes a server error unless its text matches the overflow or
            // credit phrases.
            if (doc.RootElement.TryGetProperty("error", out _))
            {
                throw MapError(HttpStatusCode.InternalServerError, ErrorMessage(data), new HttpResponseMessage().Headers);
            }
            // ReadChunk is synchronous and shared with ReadReply, so it gathers the chunk's deltas
            // into a list, and the list is then yielded.
            var deltas = new List<LlmDelta>();
            ReadChunk(doc.RootElement, step, context, parts, deltas);
            foreach (var delta in deltas)
            {
                yield return delta;
            }
        }
        step.AssistantMessage = new JsonObject { ["role"] = "model", ["parts"] = parts };
    }

    /// <summary>Reads one reply (or stream chunk) into the step, keeping its parts for replay.</summary>
    private static void ReadChunk(JsonElement root, Step step, StreamContext context, JsonArray parts, List<LlmDelta>? deltas)
    {
        // Later chunks overwrite the model id, the usage and the stop reason, so the last chunk
        // carrying each value wins.
        if (root.TryGetProperty("modelVersion", out var version))
        {
            step.ModelId = version.GetString();
        }
        if (root.TryGetProperty("usageMetadata", out var usage))
        {
            int Read(string name) => usage.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;
            var cached = Read("cachedContentTokenCount");
            // Input excludes cached prompt tokens, and output includes thought tokens; a missing
            // or non-numeric count reads as 0. Example: prompt 1200, cached 1000, candidates 50
            // and thoughts 30 give input 200, output 80 and cached 1000.
            step.Usage = new TokenUsage(Read("promptTokenCount") - cached, Read("candidatesTokenCount") + Read("thoughtsTokenCount"), cached);
        }
        // A chunk with no candidates, such as one carrying only usage, stops here after its
        // metadata is recorded.
        if (!root.TryGetProperty("candidates", out var candidates) || candidates.GetArrayLength() == 0)
        {
            return;
        }
        // Only the first candidate is read.
        var candidate = candidates[0];
        if (candidate.TryGetProperty("finishReason", out var finish))
        {
            step.StopReason = finish.GetString();
        }
        if (candidate.TryGetProperty("content", out var content) && content.TryGetProperty("parts", out var replyParts))
        {
            foreach (var part in replyParts.EnumerateArray())
            {
                // The raw part is stored before it is interpreted, so the replay sends it
                // unchanged.
                parts.Add(ToNode(part));
                var isThought = part.TryGetProperty("thought", out var thought) && thought.ValueKind == JsonValueKind.True;
                // Empty text is ignored. Thought text becomes a Thinking delta only and never
                // enters step.Text, so the final answer holds only visible text.
                if (part.TryGetProperty("text", out var text) && text.GetString() is { Length: > 0 } piece)
                {
                    if (isThought)
                    {
                        deltas?.Add(new LlmDelta(Thinking: piece));
                    }
                    else
                    {
                        step.Text.Append(piece);
                        deltas?.Add(new LlmDelta(Text: piece));
                    }
                }
                if (part.TryGetProperty("functionCall", out var call))
                {
                    var name = call.GetProperty("name").GetString()!;
                    var id = call.TryGetProperty("id", out var callId) ? callId.GetString() : null;
                    // Without an id, a call is named after its tool and its position in the step:
                    // two unnamed calls to search become search-1 and search-2. Missing args
                    // become an empty object through ParseArguments.
                    step.ToolCalls.Add(new ToolCall(id ?? $"{name}-{step.ToolCalls.Count + 1}", name,
                        call.TryGetProperty("args", out var args) ? args.Clone() : ParseArguments(null)));
                }
            }
        }
        if (candidate.TryGetProperty("groundingMetadata", out var grounding))
        {
            if (grounding.TryGetProperty("webSearchQueries", out var queries))
            {
                foreach (var query in queries.EnumerateArray().Select(q => q.GetString()).OfType<string>())
                {
                    // Each search query is scrubbed and reported through the context, and the
                    // delta carries the scrubbed text.
                    deltas?.Add(new LlmDelta(ServerToolQuery: context.Observe(ServerToolDefinition.WebSearchName, query)));
                    // A whole reply has no delta list, so the query is still observed here, but
                    // nothing is emitted.
                    if (deltas is null)
                    {
                        context.Observe(ServerToolDefinition.WebSearchName, query);
                    }
                }
            }
            if (grounding.TryGetProperty("groundingChunks", out var chunks))
            {
                // Only chunks with a web entry count. Their uri is required, and a missing title
                // becomes empty.
                var found = chunks.EnumerateArray()
                    .Where(c => c.TryGetProperty("web", out _))
                    .Select(c => c.GetProperty("web"))
                    .Select(w => new WebSearchCitation(w.GetProperty("uri").GetString()!,
                        w.TryGetProperty("title", out var t) ? t.GetString() ?? string.Empty : string.Empty))
                    .ToList();
                step.Citations.AddRange(found);
                // The step keeps every batch of citations, but a citation delta is emitted only
                // for a non-empty batch.
                if (found.Count > 0)
                {
                    deltas?.Add(new LlmDelta(Citations: found));
                }
            }
        }
    }
}

/// <summary>The Gemini model listing, which also validates a Gemini key.</summary>
public sealed class GeminiModelCatalog : IModelCatalogProvider
{
    public string ProviderId => "gemini";

    public bool IsEndpointScoped => false;

    public async Task<IReadOnlyList<ModelEntry>> ListModelsAsync(string apiKey, string? baseUrl, CancellationToken cancellationToken = default)
    {
        // The client is built for each call and disposed once the listing completes.
        using var client = GeminiProvider.BuildDefaultClient(apiKey);
        return await GeminiProvider.ListModelsAsync(client, cancellationToken).ConfigureAwait(false);
    }
}
