namespace Garneno.Llm;

/// <summary>A counter ticked for every change to the LLM configuration. Downstream surfaces (embeddings, indexes) compare it with their last-applied stamp to decide whether to rebuild.</summary>
public interface ILlmConfigurationEpoch
{
    /// <summary>Change counter; callers stamp it and rebuild/mark-stale only when the read value differs from their last-applied stamp.</summary>
    int Epoch { get; }

    /// <summary>Tick the epoch — the LLM configuration surface was (possibly) rewritten.</summary>
    void Invalidate();
}
