/*
 * Holds one row of the command palette list, which is either a group header or a command row with
 * its text and optional icon, gesture and disabled reason.
 */
namespace Garneno.App.ViewModels;

public sealed class CommandPaletteItemViewModel
{
    public required string Title { get; init; }

    public bool IsHeader { get; init; }

    /// <summary>
    /// Header rows cannot be selected.
    /// </summary>
    public bool IsSelectable => !IsHeader;

    /// <summary>
    /// Keeps the value "palette.group" unless an initializer sets another one.
    /// </summary>
    public string AutomationId { get; init; } = "palette.group";

    public string? Subtitle { get; init; }

    public bool HasSubtitle => !string.IsNullOrEmpty(Subtitle);

    public string? IconGlyph { get; init; }

    public bool HasIconGlyph => !string.IsNullOrEmpty(IconGlyph);

    public string? GestureText { get; init; }

    public bool HasGesture => !string.IsNullOrEmpty(GestureText);

    public string? DisabledReason { get; init; }

    public bool HasDisabledReason => !string.IsNullOrEmpty(DisabledReason);

    public bool IsEnabled { get; init; } = true;

    /// <summary>
    /// Disabled rows show their title at half opacity.
    /// </summary>
    public double TitleOpacity => IsEnabled ? 1.0 : 0.5;

    public CommandPaletteCandidate? Candidate { get; init; }
}
