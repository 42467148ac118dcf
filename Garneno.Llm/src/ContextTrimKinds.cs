namespace Garneno.Llm;

/// <summary>
/// Kinds of context content that were trimmed to fit a model's context window.
/// </summary>
[Flags]
public enum ContextTrimKinds
{
    None = 0,
    /// <summary>
    /// Each value is a separate bit, so kinds combine; ToolResults | Images is 9.
    /// </summary>
    ToolResults = 1,
    EarlierTurns = 2,
    SessionSummary = 4,
    Images = 8
}
