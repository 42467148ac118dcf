/*
 * Builds, in code rather than markup, a flat clickable row for one summary highlight: an optional
 * rounded badge, then a wrapping paragraph of bold title, text and a muted citation. Every shown
 * value and the click command come from bindings against the DataContext the button inherits, so
 * the method itself holds no state.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Garneno.App.ViewModels;

namespace Garneno.App.Views;

public partial class FindingsPanel : UserControl
{
    private static Button BuildSummaryHighlightButton()
    {
        var button = new Button
        {
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            Margin = new Thickness(0, 0, 0, 4),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
        };
        // A click runs JumpToFindingCommand taken from the data context.
        button.Bind(Button.CommandProperty, new Binding("JumpToFindingCommand"));
        AutomationProperties.SetAutomationId(button, "findings.summaryHighlight");
        button.Bind(Visual.OpacityProperty, new Binding("Opacity"));
        ToolTip.SetTip(button, "Jump to the cited finding");

        // Auto then star: the badge column sizes to its text and the body gets all remaining
        // width, which is what lets it wrap.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
        };
        button.Content = grid;

        var badge = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(6, 1, 6, 1),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 1, 6, 0),
        };
        grid.Children.Add(badge);
        Grid.SetColumn(badge, 0);
        // When HasBadge is false the badge takes no space, so the Auto column shrinks to zero and
        // the body starts at the left edge.
        badge.Bind(Visual.IsVisibleProperty, new Binding("HasBadge"));
        // Dynamic resource lookups follow theme changes at run time instead of fixing the brush
        // when the row is built.
        badge.Bind(Border.BackgroundProperty, new DynamicResourceExtension("GarnenoScrimBrush"));
        badge.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("GarnenoCardBorderBrush"));

        var badgeText = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeight.SemiBold,
        };
        badgeText.Bind(TextBlock.TextProperty, new Binding("Badge"));
        badge.Child = badgeText;

        var body = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Top,
        };
        grid.Children.Add(body);
        Grid.SetColumn(body, 1);

        var titleRun = new Run { FontWeight = FontWeight.SemiBold };
        titleRun.Bind(Run.TextProperty, new Binding("Title"));
        // Runs go in as title, space, text, space, citation, so Title "A", Text "b" and Citation
        // "[1]" read as "A b [1]".
        body.Inlines!.Add(titleRun);
        body.Inlines.Add(" ");

        var textRun = new Run();
        textRun.Bind(Run.TextProperty, new Binding("Text"));
        body.Inlines.Add(textRun);
        body.Inlines.Add(" ");

        var citationRun = new Run();
        citationRun.Bind(Run.TextProperty, new Binding("Citation"));
        citationRun.Bind(TextElement.ForegroundProperty, new DynamicResourceExtension("GarnenoMutedTextBrush"));
        body.Inlines.Add(citationRun);

        // Only the button is returned; the grid, badge and runs hang from its Content.
        return button;
    }
}
