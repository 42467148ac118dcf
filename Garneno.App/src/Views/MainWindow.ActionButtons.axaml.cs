/*
 * Builds Avalonia action controls in code: a toolbar button with an optional glyph, a flat chip
 * button, a centred wrap panel for chips, and a centred suggestion button. Each call returns a new
 * control whose bindings have no source, so they resolve by path against whatever DataContext the
 * control receives.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Garneno.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Toolbar action button: an optional glyph followed by the action label.
    /// </summary>
    private static Control BuildToolbarActionButton()
    {
        // Left and right padding of 8 and a right margin of 4 put a 4-pixel gap between
        // neighbouring toolbar buttons.
        var button = new Button
        {
            FontSize = 12,
            Padding = new Thickness(8, 4, 8, 4),
            Margin = new Thickness(0, 1, 4, 1),
        };
        // These paths name members of the bound action item, not of the window.
        button.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));
        button.Bind(Button.CommandProperty, new Binding("Command"));
        button.Bind(Button.CommandParameterProperty, new Binding("CommandParameter"));
        button.Bind(ToolTip.TipProperty, new Binding("ToolTip"));

        // Lays the glyph and the label out side by side with 4 pixels between them.
        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
        };

        var glyph = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
        };
        glyph.Bind(TextBlock.TextProperty, new Binding("Glyph"));
        // Hides the glyph when HasGlyph is false, so a label-only action shows just its label.
        glyph.Bind(Visual.IsVisibleProperty, new Binding("HasGlyph"));
        content.Children.Add(glyph);

        var label = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
        };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        content.Children.Add(label);

        button.Content = content;
        return button;
    }

    /// <summary>
    /// Centred wrapping panel that hosts the action chips.
    /// </summary>
    private static Control BuildActionChipsPanel()
    {
        var panel = new WrapPanel();
        // Template priority sits below a local value and style triggers, so either of those can
        // still override this centring, which a plain property assignment would not allow.
        panel.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
        return panel;
    }

    /// <summary>
    /// Flat, borderless chip button showing the action label.
    /// </summary>
    private static Control BuildActionChipButton()
    {
        // The transparent background and zero border make the chip flat, and the 2-pixel side
        // margins give a 4-pixel gap between chips.
        var button = new Button
        {
            FontSize = 12,
            Padding = new Thickness(8, 3, 8, 3),
            Margin = new Thickness(2, 0, 2, 0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
        };
        button.Bind(ContentControl.ContentProperty, new Binding("Label"));
        button.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));
        button.Bind(Button.CommandProperty, new Binding("Command"));
        button.Bind(Button.CommandParameterProperty, new Binding("CommandParameter"));
        button.Bind(ToolTip.TipProperty, new Binding("ToolTip"));
        return button;
    }

    /// <summary>
    /// Centred suggestion button showing the action label.
    /// </summary>
    private static Control BuildSuggestionButton()
    {
        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(16, 6, 16, 6),
            Margin = new Thickness(0, 4, 0, 0),
        };
        button.Bind(ContentControl.ContentProperty, new Binding("Label"));
        button.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));
        // No CommandParameter is bound here, so the command is invoked with a null parameter.
        button.Bind(Button.CommandProperty, new Binding("Command"));
        button.Bind(ToolTip.TipProperty, new Binding("ToolTip"));
        return button;
    }
}
