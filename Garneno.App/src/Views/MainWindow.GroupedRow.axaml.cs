/*
 * Builds one grouped-list row as a control tree whose content comes only from bindings, so each
 * path named in a Binding resolves against the data context the row is given. Every row holds both
 * a header line and an item line, and the bound IsHeader and IsItem flags decide which one shows.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Garneno.App.Views;

public partial class MainWindow : Window
{
    // Grouped list row: an optional group header line, then the item line.
    // The item line has a leading badge, a title / subtitle / note stack and
    // a trailing label.
    private static Control BuildGroupedRow()
    {
        var root = new StackPanel { Spacing = 0 };

        var header = new TextBlock
        {
            FontSize   = 11,
            FontWeight = FontWeight.SemiBold,
            Opacity    = 0.55,
            Margin     = new Thickness(0, 4, 0, 0),
        };
        // The header and the item title both bind Title, so a header row takes its caption from
        // the same property as an item's title.
        header.Bind(TextBlock.TextProperty, new Binding("Title"));
        header.Bind(Visual.IsVisibleProperty, new Binding("IsHeader"));
        root.Children.Add(header);

        // Badge and trailing columns size to their content, and the star column takes the
        // remaining width, which lets a long title trim with an ellipsis instead of pushing the
        // trailing label away.
        var item = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        item.Bind(Visual.IsVisibleProperty, new Binding("IsItem"));
        root.Children.Add(item);

        var badge = new TextBlock
        {
            FontSize          = 12,
            Margin            = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(badge, 0);
        badge.Bind(TextBlock.TextProperty, new Binding("Icon"));
        // Visibility comes from HasIcon rather than from the text itself, so an item without an
        // icon collapses the Auto column to zero width.
        badge.Bind(Visual.IsVisibleProperty, new Binding("HasIcon"));
        item.Children.Add(badge);

        var body = new StackPanel
        {
            Spacing           = 0,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(body, 1);
        item.Children.Add(body);

        var title = new TextBlock
        {
            FontSize     = 13,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        // ItemOpacity dims only the title; the subtitle and note keep their own fixed opacity.
        title.Bind(Visual.OpacityProperty, new Binding("ItemOpacity"));
        body.Children.Add(title);

        var subtitle = new TextBlock
        {
            FontSize     = 10,
            Opacity      = 0.55,
            TextWrapping = TextWrapping.Wrap,
        };
        // The subtitle and note wrap instead of trimming, so long text adds height to the row.
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        subtitle.Bind(Visual.IsVisibleProperty, new Binding("HasSubtitle"));
        body.Children.Add(subtitle);

        var note = new TextBlock
        {
            FontSize     = 10,
            FontStyle    = FontStyle.Italic,
            Opacity      = 0.6,
            TextWrapping = TextWrapping.Wrap,
        };
        note.Bind(TextBlock.TextProperty, new Binding("Note"));
        note.Bind(Visual.IsVisibleProperty, new Binding("HasNote"));
        body.Children.Add(note);

        var trailing = new TextBlock
        {
            FontSize          = 11,
            Opacity           = 0.55,
            VerticalAlignment = VerticalAlignment.Center,
            Margin            = new Thickness(8, 0, 0, 0),
        };
        Grid.SetColumn(trailing, 2);
        trailing.Bind(TextBlock.TextProperty, new Binding("Trailing"));
        // When hidden, the trailing label's left margin takes no space either.
        trailing.Bind(Visual.IsVisibleProperty, new Binding("HasTrailing"));
        item.Children.Add(trailing);

        return root;
    }
}
