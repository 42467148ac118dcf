/*
 * Builds, in code, the visual tree for one project row: a header with a folder glyph and the bold
 * name, then dimmer path and status lines. All text and the tooltip come from bindings by property
 * name, so the row shows data only once its DataContext has those properties.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Garneno.App.Views;

public partial class MainWindow : Window
{
    // Row template for a project entry: icon and name on one line, then two
    // smaller lines beneath, with a tooltip over the whole row.
    private static Control BuildProjectRow()
    {
        var row = new StackPanel
        {
            Spacing = 1,
        };
        // Bound on the outer panel so hovering anywhere in the row shows the tooltip.
        row.Bind(ToolTip.TipProperty, new Binding("Tooltip"));

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
        };
        row.Children.Add(header);

        header.Children.Add(new TextBlock
        {
            Text = "🗂",
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
        });

        var name = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        // Binding paths are plain strings, so renaming a data property leaves this text blank
        // without a compile error.
        name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        header.Children.Add(name);

        var path = new TextBlock
        {
            FontSize = 10,
            Opacity = 0.7,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        path.Bind(TextBlock.TextProperty, new Binding("RepositoryPath"));
        row.Children.Add(path);

        // Lower opacity than the path line, and no trimming, so long status text is not cut.
        var status = new TextBlock
        {
            FontSize = 10,
            Opacity = 0.55,
        };
        status.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        row.Children.Add(status);

        return row;
    }

    /// <summary>
    /// Returns a panel with no children and no bindings.
    /// </summary>
    private static Control BuildEmptyPanel()
    {
        return new StackPanel();
    }
}
