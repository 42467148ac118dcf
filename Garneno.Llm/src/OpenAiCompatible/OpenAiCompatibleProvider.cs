/*
 * Speaks the OpenAI chat-completions wire format to a configurable endpoint. BuildClient fixes the
 * base address and bearer header, and every request path is relative to it. ToNative and
 * ToolResults turn conversation turns into JSON messages, and BuildRequest wraps them with model,
 * limits, options and tools. ReadReply reads a whole response and ReadStreamAsync reads
 * server-sent chunks; both fill the same Step with text, tool calls, stop reason, usage and model
 * id, then rebuild the assistant message from that Step. HuggingFaceProvider only changes the
 * default address and name, and OpenAiCompatibleModelCatalog uses the static listing helpers
 * without a provider instance.
 */
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garneno.Llm.Attachments;
using Garneno.Llm.ModelCatalog;

namespace Garneno.Llm.OpenAiCompatible;

/// <summary>
/// Client of an OpenAI-compatible endpoint (Ollama, vLLM, LM Studio, llama.cpp server, a hosted
/// gateway…): <c>{baseUrl}chat/completions</c>, plain and streamed, with function tools, and
/// <c>{baseUrl}models</c>. The key is sent as a bearer token when one is set; a local server may need none.
/// </summary>
public class OpenAiCompatibleProvider : HttpLlmProvider
{
    public OpenAiCompatibleProvider(string baseUrl, string apiKey, string model)
        : this(BuildClient(baseUrl, apiKey), model)
    {
    }

    protected OpenAiCompatibleProvider(HttpClient http, string model)
        : base(http, model, null)
    {
    }

    public override string ProviderName => "openai-compatible";

    /// <summary>
    /// Only content_filter is in the set, compared ordinally, so a finish reason spelled in another
    /// case would not match it.
    /// </summary>
    protected override IReadOnlySet<string> RefusalStopReasons { get; } = new HashSet<string>(StringComparer.Ordinal) { "content_filter" };

    /// <summary>True for an absolute http:// or https:// address with a host.</summary>
    public static bool IsSupportedBaseUrl(string? baseUrl) =>
        Uri.TryCreate(baseUrl?.Trim(), UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
        && !string.IsNullOrEmpty(uri.Host);

    /// <summary>A client for the endpoint: the base URL with a trailing slash, and the bearer key when set.</summary>
    public static HttpClient BuildClient(string baseUrl, string? apiKey)
    {
        if (!IsSupportedBaseUrl(baseUrl))
        {
            throw new ArgumentException($"'{baseUrl}' is not an http(s) address.", nameof(baseUrl));
        }
        var trimmed = baseUrl.Trim();
        var client = NewClient(new Uri(trimmed.EndsWith('/') ? trimmed : trimmed + "/"));
        // A null, empty or whitespace key sends no Authorization header, which suits servers that
        // need no key.
        if (!string.IsNullOrWhiteSpace(apiKey))
        {
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiKey.Trim());
        }
        return client;
    }

    /// <summary>The endpoint's models (<c>GET {baseUrl}models</c>).</summary>
    public static async Task<IReadOnlyList<ModelEntry>> ListModelsAsync(HttpClient client, CancellationToken cancellationToken)
    {
        var body = await GetListingAsync(client, "models", "openai-compatible", null, cancellationToken).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(body);
        // The array is taken from "data" first, then from "models"; if neither exists or neither
        // is an array, the listing is empty rather than an error.
        var list = doc.RootElement.TryGetProperty("data", out var data) ? data
            : doc.RootElement.TryGetProperty("models", out var models) ? models : default;
        if (list.ValueKind != JsonValueKind.Array)
        {
            return [];
        }
        // Each item's id is taken from "id", else from "name"; items with neither, or with an
        // empty value, are dropped, and the id doubles as the display name.
        return list.EnumerateArray()
            .Select(m => m.TryGetProperty("id", out var id) ? id.GetString() : m.TryGetProperty("name", out var n) ? n.GetString() : null)
            .Where(id => !string.IsNullOrEmpty(id))
            .Select(id => new ModelEntry { Id = id!, DisplayName = id! })
            .ToList();
    }

    protected override IEnumerable<JsonNode> ToNative(ChatMessage message)
    {
        var text = TextWithAttachments(message);
        var images = message.Attachments?.Where(a => a.Kind == AttachmentKind.Image).ToList() ?? [];
        // Without images the content is a plain string; only image attachments become separate
        // parts, each sent inline as a base64 data URL after the text part.
        if (images.Count == 0)
        {
            yield return new JsonObject { ["role"] = message.Role, ["content"] = text };
            yield break;
        }
        var parts = new JsonArray { new JsonObject { ["type"] = "text", ["text"] = text } };
        foreach (var image in images)
        {
            parts.Add(new JsonObject
            {
                ["type"] = "image_url",
                ["image_url"] = new JsonObject
                {
                    ["url"] = $"data:{image.MediaType};base64,{Convert.ToBase64String(image.Bytes.Span)}",
                },
            });
        }
        yield return new JsonObject { ["role"] = message.Role, ["content"] = parts };
    }

    /// <summary>
    /// One "tool" message is produced per result, tied to its call by tool_call_id, so each result
    /// must carry the Id the model gave the call.
    /// </summary>
    protected override IEnumerable<JsonNode> ToolResults(IReadOnlyList<(ToolCall Call, string Result)> results) =>
        results.Select(r => (JsonNode)new JsonObject { ["role"] = "tool", ["tool_call_id"] = r.Call.Id, ["content"] = r.Result });

    protected override HttpRequestMessage BuildRequest(Request request, bool stream)
    {
        var messages = new JsonArray();
        // The system prompt goes first, as a system-role message, ahead of the conversation.
        if (request.System is { } system)
        {
            messages.Add(new JsonObject { ["role"] = "system", ["content"] = system });
        }
        foreach (var message in request.Messages)
        {
            // A JsonNode can have only one parent. Cloning lets the request's own nodes stay where
            // they are and be used again in a later request.
            messages.Add(message.DeepClone());
        }
        var body = new JsonObject
        {
            ["model"] = request.Model,
            ["messages"] = messages,
            ["max_tokens"] = request.MaxTokens,
            ["stream"] = stream,
        };
        if (stream)
        {
            // This asks the server to send token usage in a final streamed chunk; without it
            // ReadStreamAsync would have no usage to record.
            body["stream_options"] = new JsonObject { ["include_usage"] = true };
        }
        if (request.Options.Temperature is { } temperature)
        {
            body["temperature"] = temperature;
        }
        if (request.Options.TopP is { } topP)
        {
            body["top_p"] = topP;
        }
        if (request.Options.OutputFormatSchema is { } schema)
        {
            // The schema is cloned for the same single-parent reason, and the schema name is
            // always "reply".
            body["response_format"] = new JsonObject
            {
                ["type"] = "json_schema",
                ["json_schema"] = new JsonObject { ["name"] = "reply", ["schema"] = schema.DeepClone() },
            };
        }
        if (request.Tools.Count > 0)
        {
            body["tools"] = new JsonArray(request.Tools.Select(t => (JsonNode)new JsonObject
            {
                ["type"] = "function",
                ["function"] = new JsonObject
                {
                    ["name"] = t.Name,
                    ["description"] = t.Description,
                    ["parameters"] = ToNode(t.InputSchema),
                },
            }).ToArray());
        }
        // The relative path is resolved against the client's base address, which BuildClient ends
        // with a slash.
        return new HttpRequestMessage(HttpMethod.Post, "chat/completions") { Content = JsonBody(body) };
    }

    protected override void ReadReply(JsonElement root, Step step, StreamContext context)
    {
        // Only the first choice is read. Usage and model are still read when choices are missing
        // or empty.
        if (root.TryGetProperty("choices", out var choices) && choices.GetArrayLength() > 0)
        {
            var choice = choices[0];
            var message = choice.GetProperty("message");
            // Content that is null or not a string, as when the reply holds only tool calls, adds
            // no text.
            if (message.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.String)
            {
                step.Text.Append(content.GetString());
            }
            if (message.TryGetProperty("tool_calls", out var calls) && calls.ValueKind == JsonValueKind.Array)
            {
                foreach (var call in calls.EnumerateArray())
                {
                    var function = call.GetProperty("function");
                    // A missing call id becomes an empty string, and missing arguments go to
                    // ParseArguments as null.
                    step.ToolCalls.Add(new ToolCall(
                        call.TryGetProperty("id", out var id) ? id.GetString() ?? string.Empty : string.Empty,
                        function.GetProperty("name").GetString() ?? string.Empty,
                        ParseArguments(function.TryGetProperty("arguments", out var args) ? args.GetString() : null)));
                }
            }
            step.StopReason = StopReason(choice);
        }
        ReadUsageAndModel(root, step);
        step.AssistantMessage = AssistantMessage(step);
    }

    protected override async IAsyncEnumerable<LlmDelta> ReadStreamAsync(
        IAsyncEnumerable<(string? Event, string Data)> events, Step step, StreamContext context,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var calls = new SortedDictionary<int, (string Id, string Name, System.Text.StringBuilder Args)>();
        await foreach (var (_, data) in events.WithCancellation(cancellationToken).ConfigureAwait(false))
        {
            using var doc = JsonDocument.Parse(data);
            var root = doc.RootElement;
            // An error object inside the stream is raised as if the server had answered 500, with
            // an empty header set.
            if (root.TryGetProperty("error", out _))
            {
                throw MapError(System.Net.HttpStatusCode.InternalServerError, ErrorMessage(data), new HttpResponseMessage().Headers);
            }
            // Usage and model are read from every chunk, so each later chunk that carries them
            // overwrites earlier values. The usage-only final chunk has no choices and is skipped
            // right after this.
            ReadUsageAndModel(root, step);
            if (!root.TryGetProperty("choices", out var choices) || choices.GetArrayLength() == 0)
            {
                continue;
            }
            var choice = choices[0];
            // A null finish_reason in a later chunk does not clear a stop reason already seen.
            if (StopReason(choice) is { } stop)
            {
                step.StopReason = stop;
            }
            if (!choice.TryGetProperty("delta", out var delta))
            {
                continue;
            }
            if (delta.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.String
                && content.GetString() is { Length: > 0 } piece)
            {
                step.Text.Append(piece);
                yield return new LlmDelta(Text: piece);
            }
            if (delta.TryGetProperty("reasoning_content", out var reasoning) && reasoning.ValueKind == JsonValueKind.String
                && reasoning.GetString() is { Length: > 0 } thought)
            {
                // Reasoning text is yielded to the caller but not appended to step.Text, so it
                // never enters the assistant message.
                yield return new LlmDelta(Thinking: thought);
            }
            if (delta.TryGetProperty("tool_calls", out var toolCalls) && toolCalls.ValueKind == JsonValueKind.Array)
            {
                foreach (var call in toolCalls.EnumerateArray())
                {
                    // Tool calls arrive in fragments keyed by index. For example, index 0 brings
                    // id "a", name "f" and arguments "{\"x\":", and a later index 0 brings "1}";
                    // the joined arguments are {"x":1}. A fragment with no index opens a new slot.
                    var index = call.TryGetProperty("index", out var i) ? i.GetInt32() : calls.Count;
                    var entry = calls.TryGetValue(index, out var existing) ? existing : (Id: string.Empty, Name: string.Empty, Args: new System.Text.StringBuilder());
                    if (call.TryGetProperty("id", out var id) && id.GetString() is { Length: > 0 } callId)
                    {
                        entry.Id = callId;
                    }
                    if (call.TryGetProperty("function", out var function))
                    {
                        if (function.TryGetProperty("name", out var name) && name.GetString() is { Length: > 0 } callName)
                        {
                            entry.Name = callName;
                        }
                        if (function.TryGetProperty("arguments", out var args) && args.ValueKind == JsonValueKind.String)
                        {
                            entry.Args.Append(args.GetString());
                        }
                    }
                    // The tuple is a value type, so the updated Id and Name are lost unless the
                    // entry is stored back; only Args is shared by reference.
                    calls[index] = entry;
                }
            }
        }
        // Calls are finished only after the stream ends, in index order because the dictionary is
        // sorted, whatever order their fragments arrived in.
        foreach (var (_, call) in calls)
        {
            step.ToolCalls.Add(new ToolCall(call.Id, call.Name, ParseArguments(call.Args.ToString())));
        }
        step.AssistantMessage = AssistantMessage(step);
    }

    private static string? StopReason(JsonElement choice) =>
        choice.TryGetProperty("finish_reason", out var reason) && reason.ValueKind == JsonValueKind.String
            ? reason.GetString()
            : null;

    private static void ReadUsageAndModel(JsonElement root, Step step)
    {
        if (root.TryGetProperty("model", out var model) && model.ValueKind == JsonValueKind.String)
        {
            step.ModelId = model.GetString();
        }
        if (!root.TryGetProperty("usage", out var usage) || usage.ValueKind != JsonValueKind.Object)
        {
            return;
        }
        // Missing counts read as 0.
        var prompt = usage.TryGetProperty("prompt_tokens", out var p) ? p.GetInt32() : 0;
        var completion = usage.TryGetProperty("completion_tokens", out var c) ? c.GetInt32() : 0;
        var cached = usage.TryGetProperty("prompt_tokens_details", out var details) && details.ValueKind == JsonValueKind.Object
                     && details.TryGetProperty("cached_tokens", out var ct) ? ct.GetInt32() : 0;
        // Cached tokens are taken out of prompt_tokens, so the first value is uncached input: 1200
        // prompt tokens with 1000 cached gives 200 and 1000.
        step.Usage = new TokenUsage(prompt - cached, completion, cached);
    }

    private static JsonObject AssistantMessage(Step step)
    {
        // Content is always a string, empty when the model only called tools. Each call's
        // arguments are written back as the raw JSON text of its parsed input.
        var message = new JsonObject { ["role"] = "assistant", ["content"] = step.Text.ToString() };
        if (step.ToolCalls.Count > 0)
        {
            message["tool_calls"] = new JsonArray(step.ToolCalls.Select(c => (JsonNode)new JsonObject
            {
                ["id"] = c.Id,
                ["type"] = "function",
                ["function"] = new JsonObject { ["name"] = c.Name, ["arguments"] = c.Input.GetRawText() },
            }).ToArray());
        }
        return message;
    }
}

/// <summary>A hosted OpenAI-speaking endpoint on Hugging Face (the inference router by default).</summary>
public sealed class HuggingFaceProvider : OpenAiCompatibleProvider
{
    /// <summary>
    /// The default already ends with a slash; BuildClient would add one otherwise.
    /// </summary>
    public const string DefaultBaseUrl = "https://router.huggingface.co/v1/";

    public HuggingFaceProvider(string apiKey, string model, string? baseUrl = null)
        : base(BuildClient(baseUrl ?? DefaultBaseUrl, apiKey), model)
    {
    }

    public override string ProviderName => "huggingface";
}

/// <summary>The model listing of a user-configured OpenAI-compatible endpoint.</summary>
public sealed class OpenAiCompatibleModelCatalog : IModelCatalogProvider
{
    public string ProviderId => "openai-compatible";

    /// <summary>
    /// True, because the listing depends on the base URL the user set, not only on the key.
    /// </summary>
    public bool IsEndpointScoped => true;

    public async Task<IReadOnlyList<ModelEntry>> ListModelsAsync(string apiKey, string? baseUrl, CancellationToken cancellationToken = default)
    {
        // An unusable URL is reported as a configuration problem here instead of the
        // ArgumentException that BuildClient would throw.
        if (!OpenAiCompatibleProvider.IsSupportedBaseUrl(baseUrl))
        {
            throw new LlmNotConfiguredException("The OpenAI-compatible base URL is not a full http(s) address.");
        }
        // The client is built only for this listing and is disposed when the method returns.
        using var client = OpenAiCompatibleProvider.BuildClient(baseUrl!, apiKey);
        return await OpenAiCompatibleProvider.ListModelsAsync(client, cancellationToken).ConfigureAwait(false);
    }
}
