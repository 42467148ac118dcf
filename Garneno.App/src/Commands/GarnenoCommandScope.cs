namespace Garneno.App.Commands;

/// <summary>Who owns a <see cref="GarnenoCommandEntry"/>: the main shell (the default), a view
/// inside it, or one item of a list. Only shell commands reach the command palette, and each of
/// them must resolve its command.</summary>
public enum GarnenoCommandScope
{
    /// <summary>The main window's shell.</summary>
    Main = 0,

    /// <summary>The palette's name for the shell scope.</summary>
    Global = Main,

    /// <summary>A view (panel or tab) of the shell.</summary>
    View,

    /// <summary>One item of a list, such as a recent project.</summary>
    Item,
}
