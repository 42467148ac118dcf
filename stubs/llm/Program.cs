// STAND-IN, not a language model: a small local server that speaks the OpenAI-compatible
// chat/completions (plain and streamed) and models routes, so Garneno's OpenAiCompatible provider
// can run every AI job on this machine. Each reply is built from the request it answers: a tool
// call on the data the prompt names when tools are offered, the JSON shape the prompt or its
// response_format asks for filled from the prompt's own lines, otherwise a short text drawn from
// the last user message.
//
//   dotnet run --project stubs/llm -- [--port 11435]
//   Garneno: Settings → AI → provider "OpenAiCompatible", base URL http://127.0.0.1:11435/v1/, model "stub-model".
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

// Serves chat completions on the loopback address only, handing each request to a thread-pool task
// that routes it, builds one Reply from the messages and writes it either as one JSON body or as a
// server-sent event stream. No Authorization header is read, so any key or none is accepted,
// whereas the OpenAI API answers a request without a valid key with 401.
var port = 11435;
for (var i = 0; i < args.Length - 1; i++)
{
    if (args[i] == "--port")
    {
        port = int.Parse(args[i + 1], System.Globalization.CultureInfo.InvariantCulture);
    }
}

using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"garneno-llm-stub listening on http://127.0.0.1:{port}/v1/ (model \"{Stub.ModelId}\")");
while (true)
{
    var context = await listener.GetContextAsync();
    _ = Task.Run(() => Stub.HandleAsync(context));
}

internal static partial class Stub
{
    public const string ModelId = "stub-model";

    public static async Task HandleAsync(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            var path = context.Request.Url!.AbsolutePath.TrimEnd('/');
            if (context.Request.HttpMethod == "GET" && path.EndsWith("/models", StringComparison.Ordinal))
            {
                // The model entry has no "created" field, which the OpenAI models list gives for
                // every model.
                await WriteJsonAsync(response, new JsonObject
                {
                    ["object"] = "list",
                    ["data"] = new JsonArray(new JsonObject { ["id"] = ModelId, ["object"] = "model", ["owned_by"] = "garneno-stub" }),
                });
                return;
            }
            if (context.Request.HttpMethod != "POST" || !path.EndsWith("/chat/completions", StringComparison.Ordinal))
            {
                response.StatusCode = 404;
                await WriteJsonAsync(response, new JsonObject { ["error"] = new JsonObject { ["message"] = $"no route {path}" } });
                return;
            }
            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            var request = JsonNode.Parse(await reader.ReadToEndAsync())!.AsObject();
            var reply = Answer(request);
            if (request["stream"]?.GetValue<bool>() == true)
            {
                await StreamAsync(response, request, reply);
            }
            else
            {
                await WriteJsonAsync(response, Completion(request, reply));
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            response.StatusCode = 400;
            await WriteJsonAsync(response, new JsonObject { ["error"] = new JsonObject { ["message"] = ex.Message } });
        }
        finally
        {
            response.Close();
        }
    }

    /// <summary>The reply: text, or tool calls (name, JSON arguments).</summary>
    private sealed record Reply(string Text, IReadOnlyList<(string Name, string Arguments)> ToolCalls, int PromptTokens);

    private static Reply Answer(JsonObject request)
    {
        var messages = request["messages"]!.AsArray().Select(m => m!.AsObject()).ToList();
        var system = string.Join("\n", messages.Where(m => Role(m) == "system").Select(Text));
        var lastUser = messages.LastOrDefault(m => Role(m) == "user") is { } u ? Text(u) : string.Empty;
        // Token counts are estimated as total characters divided by four plus one, not counted
        // with a tokenizer as the OpenAI API does; for example, messages of 400 characters in all
        // report 101 prompt tokens.
        var promptTokens = messages.Sum(m => Text(m).Length) / 4 + 1;
        var last = messages.LastOrDefault();

        if (last is not null && Role(last) == "tool")
        {
            var callName = FindToolName(messages, last["tool_call_id"]?.GetValue<string>());
            return new Reply($"The {callName} tool returned: {Shorten(Text(last), 400)}", [], promptTokens);
        }
        // Any non-empty tools array gets a tool call, whatever tool_choice says; the OpenAI API
        // replies with text when tool_choice is "none", and may do so under "auto".
        if (request["tools"] is JsonArray { Count: > 0 } tools)
        {
            var tool = PickTool(tools, lastUser);
            return new Reply(string.Empty, [(tool.Name, FillArguments(tool.Parameters, lastUser).ToJsonString())], promptTokens);
        }
        if (request["response_format"]?["json_schema"]?["schema"] is JsonNode schema)
        {
            return new Reply(Fill(schema, "reply", lastUser).ToJsonString(), [], promptTokens);
        }
        if (system.Contains("identify its specific type", StringComparison.OrdinalIgnoreCase))
        {
            return new Reply(Detection(lastUser).ToJsonString(), [], promptTokens);
        }
        if (system.Contains("playbook", StringComparison.OrdinalIgnoreCase) && system.Contains("JSON", StringComparison.OrdinalIgnoreCase))
        {
            return new Reply(Playbook(lastUser).ToJsonString(), [], promptTokens);
        }
        if (system.Contains("operating-system event logs", StringComparison.OrdinalIgnoreCase))
        {
            return new Reply(OsEvents(lastUser).ToJsonString(), [], promptTokens);
        }
        if (system.Contains("finding", StringComparison.OrdinalIgnoreCase)
            && (system.Contains("JSON", StringComparison.OrdinalIgnoreCase) || system.Contains("card", StringComparison.OrdinalIgnoreCase))
            && SampleLines(lastUser).Count > 1)
        {
            return new Reply(FirstPass(lastUser).ToJsonString(), [], promptTokens);
        }
        return new Reply(Summary(lastUser), [], promptTokens);
    }

    // ----- the shapes -----

    private static JsonObject Detection(string prompt)
    {
        var format = Match(prompt, @"Detected format:\s*(.+)") ?? "text";
        var sample = SampleLines(prompt).FirstOrDefault() ?? string.Empty;
        var label = Slug(format + " " + FirstWord(sample));
        return new JsonObject
        {
            ["logType"] = label,
            ["description"] = $"{format.Trim()} log whose lines read like: {Shorten(sample, 120)}",
            ["confidence"] = sample.Length == 0 ? 0.3 : 0.8,
        };
    }

    private static JsonObject Playbook(string prompt)
    {
        var lines = SampleLines(prompt);
        var label = Slug(Match(prompt, @"(?i)label\s*[:=]\s*(\S+)") ?? FirstWord(lines.FirstOrDefault() ?? "log"));
        return new JsonObject
        {
            ["insufficient"] = lines.Count == 0,
            ["key"] = label,
            ["displayName"] = label.Replace('-', ' '),
            ["aliases"] = new JsonArray(),
            ["promptAddendum"] = "Look first at the lines that mention " + string.Join(", ", TopTerms(lines, 3)) + ".",
            ["knownIssues"] = new JsonArray(),
            ["correlationHints"] = new JsonArray(),
            ["severityPriors"] = new JsonArray(),
            ["suggestedFollowUps"] = new JsonArray(),
        };
    }

    private static JsonArray FirstPass(string prompt)
    {
        var lines = SampleLines(prompt);
        var cited = lines.Where(l => LineRefRegex().IsMatch(l)).ToList();
        var pool = cited.Count > 0 ? cited : lines;
        var notable = pool.Where(l => NotableRegex().IsMatch(l)).ToList();
        var cards = new JsonArray();
        foreach (var (line, index) in (notable.Count > 0 ? notable : pool).Take(3).Select((l, i) => (l, i)))
        {
            cards.Add(new JsonObject
            {
                ["id"] = $"stub{index + 1:D4}",
                ["title"] = Shorten(LineRefRegex().Replace(line, string.Empty).TrimStart('-', ' ').Trim(), 60),
                ["severity"] = NotableRegex().IsMatch(line) ? "warning" : "info",
                ["icon"] = NotableRegex().IsMatch(line) ? "!" : "i",
                ["markdown"] = $"This line stands out in the log:\n\n`{Shorten(line, 300)}`",
                ["citations"] = new JsonArray(LineRefRegex().Matches(line).Take(3).Select(m => (JsonNode)new JsonObject
                {
                    ["sourceId"] = m.Groups[1].Value,
                    ["line"] = long.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture),
                }).ToArray()),
                ["suggestedQuestions"] = new JsonArray("What happened just before this line?"),
                ["scope"] = "File",
            });
        }
        return cards;
    }

    /// <summary>The OS event-log analysis: cards on the digest's event lines (those citing sourceId#line),
    /// and, for a described issue, how many of those lines share its words.</summary>
    private static JsonObject OsEvents(string prompt)
    {
        var events = SampleLines(prompt).Where(l => LineRefRegex().IsMatch(l)).ToList();
        var reply = new JsonObject { ["cards"] = events.Count > 0 ? FirstPass(string.Join('\n', events)) : new JsonArray() };
        if (Match(prompt, @"USER-DESCRIBED ISSUE[^\n]*?: ""(.*)""") is { } issue)
        {
            var terms = Words(issue).Where(w => w.Length > 3).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var matching = events.Where(l => Words(LineRefRegex().Replace(l, string.Empty)).Any(terms.Contains)).ToList();
            reply["alignment"] = new JsonObject
            {
                ["icon"] = matching.Count > 0 ? "✅" : events.Count > 0 ? "⚠" : "❓",
                ["headline"] = matching.Count > 0
                    ? $"{matching.Count} of {events.Count} event patterns mention the issue"
                    : events.Count > 0 ? "No event pattern mentions the issue" : "No events to test the issue against",
                ["statement"] = matching.Count > 0
                    ? $"The events share words with \"{Shorten(issue, 80)}\", e.g. {Shorten(LineRefRegex().Replace(matching[0], string.Empty), 160)}"
                    : $"None of the {events.Count} event patterns in the window shares a word with \"{Shorten(issue, 80)}\".",
            };
        }
        return reply;
    }

    private static string Summary(string prompt)
    {
        var lines = SampleLines(prompt);
        var notable = lines.Count(l => NotableRegex().IsMatch(l));
        var first = lines.FirstOrDefault() ?? prompt.Trim();
        return notable > 0
            ? $"{notable} of the {lines.Count} lines you sent report an error, a warning or a failure. The first one: \"{Shorten(lines.First(l => NotableRegex().IsMatch(l)), 200)}\"."
            : $"You wrote: \"{Shorten(first, 200)}\". Its main terms are {string.Join(", ", TopTerms(lines.Count > 0 ? lines : [prompt], 3))}.";
    }

    /// <summary>An instance of a JSON schema, its strings drawn from the prompt's lines.</summary>
    private static JsonNode Fill(JsonNode schema, string name, string prompt)
    {
        if (schema["enum"] is JsonArray { Count: > 0 } options)
        {
            return options[0]!.DeepClone();
        }
        switch (schema["type"]?.GetValue<string>())
        {
            case "object":
                var result = new JsonObject();
                if (schema["properties"] is JsonObject properties)
                {
                    foreach (var (key, child) in properties)
                    {
                        result[key] = Fill(child!, key, prompt);
                    }
                }
                return result;
            case "array":
                var items = schema["items"];
                if (items is null)
                {
                    return new JsonArray();
                }
                if (name.EndsWith("Ids", StringComparison.Ordinal))
                {
                    return new JsonArray(Ids(prompt).Take(2).Select(id => (JsonNode)JsonValue.Create(id)!).ToArray());
                }
                return new JsonArray(Fill(items, name, prompt));
            case "integer":
                return JsonValue.Create(int.TryParse(Match(prompt, @"\b(\d{1,6})\b"), out var n) ? n : 1)!;
            case "number":
                return JsonValue.Create(0.5)!;
            case "boolean":
                return JsonValue.Create(false)!;
            default:
                var lines = SampleLines(prompt);
                return JsonValue.Create(name.Contains("id", StringComparison.OrdinalIgnoreCase) && name.Length <= 3
                    ? Ids(prompt).FirstOrDefault() ?? "1"
                    : $"{name}: {Shorten(lines.FirstOrDefault(l => NotableRegex().IsMatch(l)) ?? lines.FirstOrDefault() ?? prompt, 200)}")!;
        }
    }

    // ----- tools -----

    private static (string Name, JsonNode? Parameters) PickTool(JsonArray tools, string prompt)
    {
        var words = Words(prompt).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var best = tools.Select(t => t!["function"]!)
            .OrderByDescending(f => Words(f["name"]!.GetValue<string>().Replace('_', ' ') + " " + f["description"]?.GetValue<string>())
                .Count(words.Contains))
            .First();
        return (best["name"]!.GetValue<string>(), best["parameters"]);
    }

    private static JsonObject FillArguments(JsonNode? parameters, string prompt)
    {
        var args = new JsonObject();
        if (parameters?["properties"] is not JsonObject properties)
        {
            return args;
        }
        var required = (parameters["required"] as JsonArray)?.Select(r => r!.GetValue<string>()).ToHashSet() ?? [];
        foreach (var (key, schema) in properties)
        {
            if (required.Contains(key) || required.Count == 0)
            {
                args[key] = schema?["type"]?.GetValue<string>() == "string" && schema["enum"] is null
                    ? JsonValue.Create(Quoted(prompt) ?? TopTerms([prompt], 1).FirstOrDefault() ?? prompt.Trim())
                    : Fill(schema!, key, prompt);
            }
        }
        return args;
    }

    private static string FindToolName(List<JsonObject> messages, string? callId) =>
        messages.Where(m => m["tool_calls"] is JsonArray)
            .SelectMany(m => m["tool_calls"]!.AsArray())
            .FirstOrDefault(c => c!["id"]?.GetValue<string>() == callId)?["function"]?["name"]?.GetValue<string>() ?? "tool";

    // ----- wire -----

    private static JsonObject Completion(JsonObject request, Reply reply)
    {
        var message = new JsonObject { ["role"] = "assistant", ["content"] = reply.ToolCalls.Count > 0 ? null : reply.Text };
        if (reply.ToolCalls.Count > 0)
        {
            message["tool_calls"] = ToolCallsJson(reply, withIndex: false);
        }
        // Every completion carries the same id "chatcmpl-stub" and no "created" time, while the
        // OpenAI API gives each completion its own id and a creation timestamp.
        return new JsonObject
        {
            ["id"] = "chatcmpl-stub",
            ["object"] = "chat.completion",
            ["model"] = request["model"]?.GetValue<string>() ?? ModelId,
            ["choices"] = new JsonArray(new JsonObject
            {
                ["index"] = 0,
                ["message"] = message,
                ["finish_reason"] = reply.ToolCalls.Count > 0 ? "tool_calls" : "stop",
            }),
            ["usage"] = Usage(reply),
        };
    }

    private static async Task StreamAsync(HttpListenerResponse response, JsonObject request, Reply reply)
    {
        response.ContentType = "text/event-stream";
        response.SendChunked = true;
        var model = request["model"]?.GetValue<string>() ?? ModelId;
        var output = response.OutputStream;

        async Task SendAsync(JsonObject delta, string? finish, JsonObject? usage = null)
        {
            var chunk = new JsonObject
            {
                ["id"] = "chatcmpl-stub",
                ["object"] = "chat.completion.chunk",
                ["model"] = model,
                ["choices"] = usage is null
                    ? new JsonArray(new JsonObject { ["index"] = 0, ["delta"] = delta, ["finish_reason"] = finish })
                    : new JsonArray(),
            };
            if (usage is not null)
            {
                chunk["usage"] = usage;
            }
            await output.WriteAsync(Encoding.UTF8.GetBytes($"data: {chunk.ToJsonString()}\n\n"));
            await output.FlushAsync();
        }

        await SendAsync(new JsonObject { ["role"] = "assistant" }, null);
        if (reply.ToolCalls.Count > 0)
        {
            await SendAsync(new JsonObject { ["tool_calls"] = ToolCallsJson(reply, withIndex: true) }, null);
        }
        foreach (Match piece in PieceRegex().Matches(reply.Text))
        {
            await SendAsync(new JsonObject { ["content"] = piece.Value }, null);
        }
        await SendAsync(new JsonObject(), reply.ToolCalls.Count > 0 ? "tool_calls" : "stop");
        // The closing chunk with usage and empty choices is sent on every stream; the OpenAI API
        // sends it only when the request sets stream_options.include_usage to true.
        await SendAsync(new JsonObject(), null, Usage(reply));
        await output.WriteAsync("data: [DONE]\n\n"u8.ToArray());
    }

    private static JsonArray ToolCallsJson(Reply reply, bool withIndex) =>
        new(reply.ToolCalls.Select((c, i) =>
        {
            var call = new JsonObject
            {
                ["id"] = $"call_{i + 1}",
                ["type"] = "function",
                ["function"] = new JsonObject { ["name"] = c.Name, ["arguments"] = c.Arguments },
            };
            if (withIndex)
            {
                call["index"] = i;
            }
            return (JsonNode)call;
        }).ToArray());

    private static JsonObject Usage(Reply reply)
    {
        var completion = (reply.Text.Length + reply.ToolCalls.Sum(c => c.Arguments.Length)) / 4 + 1;
        return new JsonObject
        {
            ["prompt_tokens"] = reply.PromptTokens,
            ["completion_tokens"] = completion,
            ["total_tokens"] = reply.PromptTokens + completion,
        };
    }

    private static async Task WriteJsonAsync(HttpListenerResponse response, JsonNode body)
    {
        response.ContentType = "application/json";
        var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
    }

    // ----- text helpers -----

    private static string Role(JsonObject message) => message["role"]?.GetValue<string>() ?? string.Empty;

    private static string Text(JsonObject message) => message["content"] switch
    {
        JsonValue value when value.TryGetValue<string>(out var s) => s,
        JsonArray parts => string.Join("\n", parts.Select(p => p?["text"]?.GetValue<string>()).OfType<string>()),
        _ => string.Empty,
    };

    /// <summary>The prompt's non-empty lines, the header lines ("File:", "Sample (n lines):"…) left out.</summary>
    private static List<string> SampleLines(string prompt) =>
        prompt.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !HeaderRegex().IsMatch(l)).ToList();

    private static IEnumerable<string> Words(string? text) =>
        WordRegex().Matches(text ?? string.Empty).Select(m => m.Value.ToLowerInvariant());

    private static IEnumerable<string> TopTerms(IEnumerable<string> lines, int count) =>
        lines.SelectMany(Words).Where(w => w.Length > 3 && !char.IsDigit(w[0]))
            .GroupBy(w => w).OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal)
            .Take(count).Select(g => g.Key);

    private static IEnumerable<string> Ids(string prompt) =>
        IdRegex().Matches(prompt).Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).Distinct();

    private static string? Quoted(string prompt) => Match(prompt, "[\"“']([^\"”']{2,80})[\"”']");

    private static string? Match(string text, string pattern) =>
        Regex.Match(text, pattern) is { Success: true } m ? m.Groups[1].Value.Trim() : null;

    private static string FirstWord(string line) => Words(line).FirstOrDefault(w => !char.IsDigit(w[0])) ?? "log";

    private static string Slug(string text) =>
        string.Join('-', Words(text).Where(w => !char.IsDigit(w[0])).Take(4)) is { Length: > 0 } s ? s : "log";

    private static string Shorten(string text, int max) => text.Length <= max ? text : text[..max] + "…";

    [GeneratedRegex(@"\b(error|err|warn|warning|fail|failed|failure|denied|timeout|refused|critical|fatal)\b", RegexOptions.IgnoreCase)]
    private static partial Regex NotableRegex();

    [GeneratedRegex(@"^(File|Detected format|Sample \(\d+ lines\)):")]
    private static partial Regex HeaderRegex();

    [GeneratedRegex(@"[A-Za-z0-9][A-Za-z0-9._-]*")]
    private static partial Regex WordRegex();

    [GeneratedRegex(@"""id""\s*:\s*""([^""]+)""|\bid[=:]\s*([A-Za-z0-9_-]+)")]
    private static partial Regex IdRegex();

    [GeneratedRegex(@"([0-9A-Za-z-]{8,})#(\d{1,12})\b")]
    private static partial Regex LineRefRegex();

    [GeneratedRegex(@"\S+\s*")]
    private static partial Regex PieceRegex();
}
