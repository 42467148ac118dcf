/*
 * Builds, in code, the visual row for one event-log source, and closes the wizard window when a
 * keep-updated signal arrives with true. The row binds its parts by name to whatever item is its
 * data context: selection, availability, display name, description and an optional warning. Its
 * remove button gets its command from the enclosing ItemsControl's data context and passes the
 * item itself as the parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Garneno.App.ViewModels;

namespace Garneno.App.Views;

public partial class OsEventLogsWizard : Window
{
    public OsEventLogsWizard()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Only a true value closes the window; false leaves it open.
    /// </summary>
    private void OnKeepUpdated(object? sender, bool keep)
    {
        if (keep)
        {
            Close();
        }
    }

    private static Control CreateSourceRow()
    {
        // The checkbox and button columns size to their content, while the middle text stack takes
        // the remaining width.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(0, 2, 0, 2)
        };

        var include = new CheckBox();
        Grid.SetColumn(include, 0);
        include.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));
        // When the source is not available the checkbox is disabled, so its selection cannot be
        // changed from this row.
        include.Bind(InputElement.IsEnabledProperty, new Binding("IsAvailable"));
        include.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(include);

        var texts = new StackPanel
        {
            Spacing = 0,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(texts, 1);

        var name = new TextBlock();
        name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        name.Bind(Visual.OpacityProperty, new Binding("NameOpacity"));
        texts.Children.Add(name);

        var details = new TextBlock
        {
            FontSize = 11,
            Opacity = 0.5,
            TextWrapping = TextWrapping.Wrap
        };
        details.Bind(TextBlock.TextProperty, new Binding("Description"));
        texts.Children.Add(details);

        var warning = new TextBlock
        {
            FontSize = 11,
            Opacity = 0.6,
            TextWrapping = TextWrapping.Wrap
        };
        warning.Bind(TextBlock.TextProperty, new Binding("Warning"));
        // The brush is looked up as a dynamic resource, so it updates if the resource changes.
        warning.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("GarnenoWarnForegroundBrush"));
        warning.Bind(Visual.IsVisibleProperty, new Binding("HasWarning"));
        texts.Children.Add(warning);

        row.Children.Add(texts);

        var remove = new Button
        {
            Content = "Remove",
            FontSize = 11,
            Padding = new Thickness(8, 3, 8, 3),
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(remove, 2);
        // The row's own data context is the source item, so the command is looked up on the
        // nearest ItemsControl ancestor's data context.
        remove.Bind(Button.CommandProperty, new Binding("DataContext.RemoveSourceCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });
        // A binding with no path gives the row's data context, so the parameter is the source item
        // being removed.
        remove.Bind(Button.CommandParameterProperty, new Binding());
        row.Children.Add(remove);

        return row;
    }
}
