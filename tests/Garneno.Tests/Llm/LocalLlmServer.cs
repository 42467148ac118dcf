using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Garneno.Tests.Llm;

/// <summary>
/// A local HTTP listener on 127.0.0.1 that answers each request with what the test's function
/// returns for it (method, path and query, JSON body) and keeps the bodies it received.
/// </summary>
internal sealed class LocalLlmServer : IDisposable
{
    public sealed record Reply(int Status, string Body, string ContentType = "application/json", string? RetryAfter = null);

    private readonly HttpListener _listener = new();
    private readonly Func<string, string, JsonNode?, Reply> _answer;

    public LocalLlmServer(Func<string, string, JsonNode?, Reply> answer)
    {
        _answer = answer;
        // HttpListener needs a concrete port in its prefix. Binding a TcpListener to port 0 lets
        // the OS choose a free one, which is released before the HttpListener takes it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // HttpListener prefixes must end in "/". Tests build paths such as "v1" directly onto this
        // value.
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        // The loop serves requests one at a time, in arrival order, on the thread pool.
        _ = Task.Run(LoopAsync);
    }

    public string BaseUrl { get; }

    public ConcurrentQueue<JsonNode?> Requests { get; } = new();

    public HttpClient Client() => new() { BaseAddress = new Uri(BaseUrl) };

    /// <summary>Server-sent events: one "data:" line per payload.</summary>
    public static Reply Sse(params string[] events) =>
        new(200, string.Concat(events.Select(e => $"data: {e}\n\n")), "text/event-stream");

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException)
            {
                return;
            }
            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            var text = await reader.ReadToEndAsync();
            // An empty body becomes null, so answer functions see null for GET requests.
            var body = text.Length == 0 ? null : JsonNode.Parse(text);
            // The body is queued before the answer runs, so Requests holds it even if the answer
            // function throws.
            Requests.Enqueue(body);
            var reply = _answer(context.Request.HttpMethod, context.Request.Url!.PathAndQuery, body);
            context.Response.StatusCode = reply.Status;
            context.Response.ContentType = reply.ContentType;
            if (reply.RetryAfter is not null)
            {
                context.Response.Headers["Retry-After"] = reply.RetryAfter;
            }
            // The whole reply is written at once and the response is then closed, so an SSE reply
            // reaches the client as a single complete body.
            var bytes = Encoding.UTF8.GetBytes(reply.Body);
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
