using Garneno.Core.Analysis;

namespace Garneno.Agent.Analysis;

/// <summary>
/// The shipped playbooks, and for a label none of them covers, a playbook the model synthesized
/// from the session's redacted evidence. Synthesized playbooks and synthesis failures are kept in
/// the cache by the normalized label and the synthesis prompt's version, so a type is synthesized
/// once per prompt version.
/// </summary>
public sealed class SynthesizingPlaybookRegistry : IAnalysisPlaybookRegistry
{
    private readonly IAnalysisPlaybookRegistry _embedded;
    private readonly ISynthesizedPlaybookCache _cache;
    private readonly IPlaybookSynthesizer _synthesizer;
    private readonly TimeProvider _time;

    public SynthesizingPlaybookRegistry(
        IAnalysisPlaybookRegistry embedded,
        ISynthesizedPlaybookCache cache,
        IPlaybookSynthesizer synthesizer,
        TimeProvider? time = null)
    {
        ArgumentNullException.ThrowIfNull(embedded);
        ArgumentNullException.ThrowIfNull(cache);
        ArgumentNullException.ThrowIfNull(synthesizer);
        _embedded = embedded;
        _cache = cache;
        _synthesizer = synthesizer;
        _time = time ?? TimeProvider.System;
    }

    public IReadOnlyCollection<string> RegisteredKeys => _embedded.RegisteredKeys;

    public AnalysisPlaybook? GetByKey(string key) => _embedded.GetByKey(key);

    public PlaybookResolution Resolve(string detectorLabel, double confidence, double confidenceThreshold = 0.80)
    {
        var embedded = _embedded.Resolve(detectorLabel, confidence, confidenceThreshold);
        if (embedded.Playbook is not null || confidence < confidenceThreshold)
        {
            return embedded;
        }

        return _cache.TryGet(CacheKeyFor(detectorLabel), out var synthesized)
            ? new PlaybookResolution(synthesized, "synthesized: cached", PlaybookLayerKind.Synthesized)
            : embedded;
    }

    /// <summary>The cache key of a label: its normalized form and the synthesis prompt's version.</summary>
    public string CacheKeyFor(string detectorLabel)
        => $"{EmbeddedAnalysisPlaybookRegistry.Normalize(detectorLabel)}|p{_synthesizer.PromptVersion}";

    /// <summary>
    /// Serves the cached playbook for the request's label, or synthesizes one and caches the
    /// outcome: the playbook on success, the negative class otherwise.
    /// </summary>
    public async Task<SynthesisResolution> ResolveOrSynthesizeAsync(
        PlaybookSynthesisRequest request, string resolvedModelId, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var started = _time.GetTimestamp();
        var key = CacheKeyFor(request.DetectorLabel);
        if (await _cache.GetAsync(key, ct).ConfigureAwait(false) is { } cached)
        {
            return new SynthesisResolution(SynthesisDisposition.Succeeded, key, _time.GetElapsedTime(started), null, cached);
        }

        var negativeContext = new SynthesisNegativeContext(_synthesizer.PromptVersion, resolvedModelId);
        if (await _cache.HasNegativeAsync(key, negativeContext, ct).ConfigureAwait(false))
        {
            return new SynthesisResolution(SynthesisDisposition.Insufficient, key, _time.GetElapsedTime(started), null, null);
        }

        var attempt = await _synthesizer.SynthesizeAsync(request, ct).ConfigureAwait(false);
        string? artifact = null;
        if (attempt.Verdict == SynthesisDisposition.Succeeded)
        {
            artifact = await _cache.PutAsync(key, attempt.Playbook, null, ct).ConfigureAwait(false);
        }
        else
        {
            var negativeClass = attempt.Verdict switch
            {
                SynthesisDisposition.Insufficient => SynthesizedNegativeClass.Insufficient,
                SynthesisDisposition.Unparseable => SynthesizedNegativeClass.Unparseable,
                SynthesisDisposition.GuardRejected => SynthesizedNegativeClass.GuardRejected,
                _ => SynthesizedNegativeClass.CallFailed,
            };
            await _cache.PutNegativeAsync(key, request.DetectorLabel, negativeClass, negativeContext, ct).ConfigureAwait(false);
        }

        return new SynthesisResolution(
            attempt.Verdict, key, _time.GetElapsedTime(started), attempt.SynthesisCallId,
            attempt.Verdict == SynthesisDisposition.Succeeded ? attempt.Playbook : null, attempt, artifact);
    }
}
