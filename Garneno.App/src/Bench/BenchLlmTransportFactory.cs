/*
 * Stands in for the LLM transport factory: each Create call returns the one fake provider passed
 * to the constructor and ignores the key, model, URL and other arguments. Each requested provider
 * type is queued, so CreateRequests lists them in call order and CreateCalls counts them.
 */
using System.Collections.Concurrent;
using Garneno.Llm;
using Garneno.Llm.Models;

namespace Garneno.App.Bench;

/// <summary>Never-server <see cref="ILlmTransportFactory"/> for bench: hands back the wired <see cref="BenchFakeLlmProvider"/>.</summary>
internal sealed class BenchLlmTransportFactory : ILlmTransportFactory
{
    private readonly BenchFakeLlmProvider _fake;
    /// <summary>
    /// A concurrent queue lets parallel Create calls record without a lock.
    /// </summary>
    private readonly ConcurrentQueue<string> _createRequests = new();

    /// <summary>Exact provider-type strings passed to <see cref="Create"/>.</summary>
    public IReadOnlyList<string> CreateRequests => [.. _createRequests];

    /// <summary>Total <see cref="Create"/> invocations.</summary>
    public int CreateCalls => _createRequests.Count;

    public BenchLlmTransportFactory(BenchFakeLlmProvider fake)
    {
        ArgumentNullException.ThrowIfNull(fake);
        _fake = fake;
    }

    /// <inheritdoc />
    public ILLMProvider Create(
        string providerType,
        string apiKey,
        string model,
        string baseUrl,
        PurposeOverrides? overrides = null,
        IReadOnlyList<KeyValuePair<string, string>>? customHeaders = null,
        Microsoft.Extensions.Logging.ILogger? providerLogger = null,
        IModelRegistry? registry = null,
        Garneno.Core.Audit.IAuditLog? auditLog = null)
    {
        // Only the provider type is kept, and a repeated type is recorded once per call.
        _createRequests.Enqueue(providerType);
        return _fake;
    }
}
