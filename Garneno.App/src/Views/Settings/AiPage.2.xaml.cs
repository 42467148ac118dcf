/*
 * Builds in code the row used for editing custom AI request headers. It is a four-column grid
 * whose controls bind to the row's header item, plus a remove button that runs a command from the
 * enclosing list's view model.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Garneno.App.ViewModels;
using Garneno.Llm;
using Garneno.Projects;

namespace Garneno.App.Views.Settings;

public partial class AiPage : UserControl
{
    /// <summary>Builds one row of the custom header list: name, value, secret flag and remove button.</summary>
    private static Control BuildHeaderRow()
    {
        // The two star columns split the free width equally between name and value, while the Auto
        // columns size to the checkbox and the button.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*,Auto,Auto"),
            Margin = new Thickness(0, 0, 0, 6),
            ColumnSpacing = 6,
        };

        var nameBox = new TextBox
        {
            Watermark = "Header name",
            FontSize = 12,
        };
        Grid.SetColumn(nameBox, 0);
        // The binding has no explicit source, so it resolves against the row's DataContext, which
        // is expected to be an AiHeader.
        nameBox.Bind(TextBox.TextProperty, new Binding(nameof(AiHeader.Name)));
        grid.Children.Add(nameBox);

        var valueBox = new TextBox
        {
            Watermark = "Header value",
            FontSize = 12,
        };
        Grid.SetColumn(valueBox, 1);
        valueBox.Bind(TextBox.TextProperty, new Binding(nameof(AiHeader.Value)));
        // The "sensitive" style class is present only while IsSensitive is true. The checkbox in
        // column 2 toggles that same property.
        valueBox.BindClass("sensitive", new Binding(nameof(AiHeader.IsSensitive)), null);
        grid.Children.Add(valueBox);

        var secretBox = new CheckBox
        {
            Content = "Secret",
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(secretBox, 2);
        secretBox.Bind(CheckBox.IsCheckedProperty, new Binding(nameof(AiHeader.IsSensitive)));
        ToolTip.SetTip(secretBox, "Mask this value in the UI like an API key");
        grid.Children.Add(secretBox);

        var removeButton = new Button
        {
            Content = "✕",
            Padding = new Thickness(8, 4, 8, 4),
            FontSize = 11,
        };
        Grid.SetColumn(removeButton, 3);
        // The row's DataContext is the header itself, so the binding climbs to the nearest
        // ItemsControl and reads RemoveHeaderCommand from that control's DataContext.
        removeButton.Bind(Button.CommandProperty, new Binding($"DataContext.{nameof(SettingsWindowViewModel.RemoveHeaderCommand)}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl),
            },
        });
        // An empty binding passes the row's own header item as the command parameter, which tells
        // the command which header to remove.
        removeButton.Bind(Button.CommandParameterProperty, new Binding());
        ToolTip.SetTip(removeButton, "Remove this header");
        grid.Children.Add(removeButton);

        return grid;
    }
}
