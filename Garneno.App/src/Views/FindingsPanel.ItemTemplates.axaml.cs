/*
 * Builds, in code, the controls used as item templates in the findings panel: a warning-detail row
 * and the severity facet buttons with their wrapping row. Each builder returns a new control tree
 * whose bindings resolve against whatever item becomes its DataContext, so one builder can serve
 * every item.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Garneno.App.Views;

public partial class FindingsPanel : UserControl
{
    /// <summary>
    /// Each method builds fresh controls on every call, so no control instance is shared between
    /// items.
    /// </summary>
    private static class ItemTemplates
    {
        // A finding's warning line, plus a button that opens the whole list.
        public static Control BuildWarningDetail()
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Margin = new Thickness(20, 2, 0, 2),
            };

            var text = new SelectableTextBlock();
            panel.Children.Add(text);
            text.Bind(TextBlock.TextProperty, new Binding("Text"));
            text.Classes.Add("warningRow");
            // The "incomplete" style class is added or removed as the item's IsIncomplete value
            // changes.
            text.BindClass("incomplete", new Binding("IsIncomplete"), null);
            text.FontSize = 11;
            text.TextWrapping = TextWrapping.Wrap;

            var showAll = new Button();
            panel.Children.Add(showAll);
            showAll.Bind(ContentControl.ContentProperty, new Binding("ShowAllLabel"));
            // The button appears only while the item reports HasMore as true.
            showAll.Bind(Visual.IsVisibleProperty, new Binding("HasMore"));
            AutomationProperties.SetAutomationId(showAll, "findings.showAllWarningDetail");
            // The button's own DataContext is the warning item, so the command is looked up on the
            // DataContext of the nearest enclosing ItemsControl.
            showAll.Bind(Button.CommandProperty, new Binding("DataContext.ShowAllWarningDetailCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl),
                },
            });
            // A path-less Binding passes the whole warning item as the parameter, telling the
            // shared command which item to show.
            showAll.Bind(Button.CommandParameterProperty, new Binding());
            showAll.FontSize = 11;
            showAll.Padding = new Thickness(8, 2, 8, 2);
            showAll.Margin = new Thickness(0, 2, 0, 0);
            showAll.HorizontalAlignment = HorizontalAlignment.Left;
            // The alpha byte is zero, so the brush is fully transparent.
            showAll.Background = new ImmutableSolidColorBrush(0x00FFFFFFu);
            ToolTip.SetTip(showAll, "Show the full list in a scrollable window");

            return panel;
        }

        // Items panel of the severity facet row.
        public static Panel BuildSeverityFacetPanel()
        {
            return new WrapPanel { Orientation = Orientation.Horizontal };
        }

        // One severity facet: shows only findings of that severity when clicked.
        public static Control BuildSeverityFacet()
        {
            var facet = new Button();
            facet.Classes.Add("severityFacet");
            facet.BindClass("active", new Binding("IsActive"), null);
            AutomationProperties.SetAutomationId(facet, "findings.severityFacet");
            // Unlike the show-all button, the command comes from the facet item itself.
            facet.Bind(Button.CommandProperty, new Binding("ToggleCommand"));
            facet.Bind(ContentControl.ContentProperty, new Binding("Label"));
            ToolTip.SetTip(facet, "Show only findings of this severity — copy/export always cover the full set");
            return facet;
        }
    }
}
