namespace Garneno.App.ViewModels;

/// <summary>
/// Kinds of chat log rows; no member has an explicit number, so inserting one shifts the value of
/// every member after it.
/// </summary>
public enum ChatItemKind
{
    User,
    Lila,
    ToolSection,
    Typing,
    /// <summary>An inline <see cref="LiveChartsCore.SkiaSharpView.Avalonia.CartesianChart"/> drawn between Lila messages.</summary>
    Chart,
    /// <summary>The model's own reasoning — rendered distinctly from the answer, never mixed into it.</summary>
    Reasoning,
    /// <summary>A created file — a download card where the operator is looking.</summary>
    Artifact,
    /// <summary>A failure the operator sees — provider class and HTTP status, the stubs left behind.</summary>
    ErrorCard,
    /// <summary>A workflow handoff as one artifact: what changed, what the model will see, what did not move.</summary>
    HandoffContext,
    /// <summary>A compact verification attempt — one stage line and one contract summary.</summary>
    Verification
}
