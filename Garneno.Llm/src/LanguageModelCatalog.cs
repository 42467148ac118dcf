namespace Garneno.Llm;

/// <summary>The model and reasoning effort a fresh install starts with.</summary>
public static class LanguageModelCatalog
{
    public const string DefaultModelName = "claude-opus-5";

    public const string DefaultReasoningEffort = "Max";
}
