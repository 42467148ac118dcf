/*
 * Builds, in code, the row controls for a log list in two layouts. One is a single-source layout
 * with line number, severity and message. The other is a merged layout with source name,
 * timestamp, severity and message. Each row is a Grid of text blocks whose content and colours
 * come from bindings resolved against the row's data context. Both layouts share helpers for the
 * grid, the severity cell and the message cell, so those parts look and behave the same in either
 * view.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Garneno.App.Converters;

namespace Garneno.App.Views;

public partial class LogExplorerPanel : UserControl
{
    /// <summary>
    /// A font fallback list applied to every cell, so characters share one width and columns line
    /// up from row to row.
    /// </summary>
    private const string MonoFont = "Cascadia Code,Courier New,monospace";

    /// <summary>
    /// Registered as a styled property with default false, so styles and bindings can target it.
    /// </summary>
    public static readonly StyledProperty<bool> IsSelectedProperty =
        AvaloniaProperty.Register<LogExplorerPanel, bool>(nameof(IsSelected));

    public bool IsSelected
    {
        get => GetValue(IsSelectedProperty);
        set => SetValue(IsSelectedProperty, value);
    }

    public LogExplorerPanel()
    {
        InitializeComponent();
    }

    /// <summary>Row of a single-source view: line number, severity, message.</summary>
    private Control BuildLineRow()
    {
        // The line-number and severity columns are fixed at 55 and 52 pixels, and the star column
        // gives the message all remaining width.
        var row = CreateRowGrid("55,52,*");

        // Right alignment keeps line numbers of different digit counts flush against the severity
        // column.
        var lineNumber = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("LineNumber"),
            FontFamily = new FontFamily(MonoFont),
            FontSize = 11,
            Opacity = 0.45,
            TextAlignment = TextAlignment.Right,
            Padding = new Thickness(0, 0, 6, 0),
        };
        Grid.SetColumn(lineNumber, 0);
        row.Children.Add(lineNumber);

        var severity = CreateSeverityText();
        Grid.SetColumn(severity, 1);
        row.Children.Add(severity);

        var message = CreateMessageText();
        Grid.SetColumn(message, 2);
        row.Children.Add(message);

        return row;
    }

    /// <summary>Row of a merged view: source, timestamp, severity, message.</summary>
    private Control BuildMergedLineRow()
    {
        // 100 + 145 + 52 pixels are fixed, and the message takes whatever width is left.
        var row = CreateRowGrid("100,145,52,*");

        // The converter colours each source name from the bound Source value, and the ellipsis
        // keeps long names inside the 100-pixel column.
        var source = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("SourceName"),
            [!TextBlock.ForegroundProperty] = new Binding("Source") { Converter = SourceAccentConverter.Instance },
            FontFamily = new FontFamily(MonoFont),
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Padding = new Thickness(0, 0, 6, 0),
        };
        Grid.SetColumn(source, 0);
        row.Children.Add(source);

        var timestamp = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("TimestampText"),
            FontFamily = new FontFamily(MonoFont),
            FontSize = 11,
            Opacity = 0.55,
            Padding = new Thickness(0, 0, 6, 0),
        };
        Grid.SetColumn(timestamp, 1);
        row.Children.Add(timestamp);

        var severity = CreateSeverityText();
        Grid.SetColumn(severity, 2);
        row.Children.Add(severity);

        var message = CreateMessageText();
        Grid.SetColumn(message, 3);
        row.Children.Add(message);

        return row;
    }

    private Grid CreateRowGrid(string columns)
    {
        // A transparent background, rather than none, makes the whole row hit-testable, so
        // right-clicking between cells still opens the flyout.
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions(columns),
            Margin = new Thickness(0, 1, 0, 1),
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            ContextFlyout = this.FindResource("LineActionsFlyout") as FlyoutBase,
        };
    }

    private static TextBlock CreateSeverityText()
    {
        return new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("LevelText"),
            [!TextBlock.ForegroundProperty] = new Binding("Level") { Converter = SeverityBrushConverter.Instance },
            FontFamily = new FontFamily(MonoFont),
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            Padding = new Thickness(0, 0, 6, 0),
        };
    }

    /// <summary>
    /// This cell is selectable so message text can be copied, and NoWrap keeps every entry on one
    /// line at a uniform row height.
    /// </summary>
    private static SelectableTextBlock CreateMessageText()
    {
        return new SelectableTextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Message"),
            FontFamily = new FontFamily(MonoFont),
            FontSize = 11,
            TextWrapping = TextWrapping.NoWrap,
        };
    }
}
