/*
 * Part of MainWindow that builds, in code, a button whose command, automation id and three text
 * columns are all bound to whatever item becomes its DataContext.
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
    /// Builds the entry button used by the main window's list template: a centred button whose
    /// content is a three-column grid (label, trimmed detail, dimmed hint), all bound to the item.
    /// </summary>
    private static Button BuildEntryButton()
    {
        var button = new Button();
        // Each binding path resolves against the button's DataContext, which the grid and text
        // blocks inherit, so one item object feeds every binding here.
        button.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));
        button.Bind(Button.CommandProperty, new Binding("Command"));
        button.Bind(Button.CommandParameterProperty, new Binding("CommandParameter"));
        button.FontSize = 12;
        button.Padding = new Thickness(10, 4, 10, 4);
        button.Margin = new Thickness(0, 2, 0, 0);
        // With Center alignment, short entries stay at least 320 wide, while longer ones can grow
        // wider.
        button.MinWidth = 320;
        button.HorizontalAlignment = HorizontalAlignment.Center;
        button.HorizontalContentAlignment = HorizontalAlignment.Stretch;

        // Auto columns take their natural width; the star column gets the rest, e.g. 320 minus 20
        // padding minus 16 spacing leaves 284, less label and hint widths.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 8,
        };
        button.Content = grid;

        var label = new TextBlock();
        Grid.SetColumn(label, 0);
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.FontSize = 12;
        label.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(label);

        var detail = new TextBlock();
        Grid.SetColumn(detail, 1);
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        detail.FontSize = 12;
        detail.VerticalAlignment = VerticalAlignment.Center;
        // The ellipsis appears only because the star column caps this width.
        detail.TextTrimming = TextTrimming.CharacterEllipsis;
        grid.Children.Add(detail);

        var hint = new TextBlock();
        Grid.SetColumn(hint, 2);
        hint.Bind(TextBlock.TextProperty, new Binding("Hint"));
        hint.FontSize = 11;
        hint.Opacity = 0.55;
        hint.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(hint);

        // Each call returns a new control tree.
        return button;
    }
}
