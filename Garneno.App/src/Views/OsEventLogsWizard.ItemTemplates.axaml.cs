/*
 * Defines three code-built item templates for the wizard, shared as static properties: a title
 * label, a small dimmed text line, and a log-source row with a checkbox. Each template builds new
 * controls for every item and binds them by property name to that item's data context, so any item
 * type shown through them needs matching property names.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Garneno.App.Views;

public partial class OsEventLogsWizard : Window
{
    internal static IDataTemplate TitleItemTemplate { get; } = new FuncDataTemplate<object>((_, _) =>
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("Title"));
        return text;
    });

    internal static IDataTemplate PlainTextItemTemplate { get; } = new FuncDataTemplate<object>((_, _) =>
    {
        var text = new TextBlock();
        // An empty binding path binds to the data context itself, so the item is displayed
        // directly.
        text.Bind(TextBlock.TextProperty, new Binding());
        text.FontSize = 11;
        text.Opacity = 0.75;
        return text;
    });

    internal static IDataTemplate LogSourceItemTemplate { get; } = new FuncDataTemplate<object>((_, _) =>
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(0, 2, 0, 2),
        };

        var check = new CheckBox();
        Grid.SetColumn(check, 0);
        check.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));
        // Unavailable sources get a disabled checkbox, so their IsSelected value cannot be changed
        // from the row.
        check.Bind(InputElement.IsEnabledProperty, new Binding("IsAvailable"));
        check.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(check);

        var details = new StackPanel
        {
            Spacing = 0,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(details, 1);
        grid.Children.Add(details);

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
        };
        details.Children.Add(header);

        var name = new TextBlock();
        name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        name.Bind(Visual.OpacityProperty, new Binding("LabelOpacity"));
        header.Children.Add(name);

        var detail = new TextBlock();
        detail.Bind(TextBlock.TextProperty, new Binding("DetailText"));
        detail.FontSize = 11;
        detail.Opacity = 0.5;
        // Hidden elements take no layout space, so items without detail or warning text leave no
        // gap.
        detail.Bind(Visual.IsVisibleProperty, new Binding("HasDetail"));
        detail.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(detail);

        // The warning goes below the header line and wraps, while the name and detail share one
        // horizontal line.
        var warning = new TextBlock();
        warning.Bind(TextBlock.TextProperty, new Binding("WarningText"));
        warning.FontSize = 11;
        warning.Opacity = 0.6;
        // A resource observable is used, so the brush updates if the resource changes, such as on
        // a theme switch.
        warning.Bind(TextBlock.ForegroundProperty, warning.GetResourceObservable("GarnenoWarnForegroundBrush"));
        warning.Bind(Visual.IsVisibleProperty, new Binding("HasWarning"));
        warning.TextWrapping = TextWrapping.Wrap;
        details.Children.Add(warning);

        return grid;
    });
}
