/*
 * Builds one finding card entirely in code for the Findings tab. It sets no DataContext, so every
 * binding here resolves by name against whatever finding object the card inherits as its context.
 * Header, detail text, citation badges and suggested questions are stacked in one vertical panel.
 * The Ask button and the citation and question lists reach back into that finding through
 * bindings, while the Copy button goes to a click handler in this class.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Garneno.App.ViewModels;

namespace Garneno.App.Views;

/// <summary>
/// The Findings tab: one card per finding.
/// </summary>
public partial class FindingsPanel : UserControl
{
    /// <summary>
    /// Returns the card's outer Border. Binding paths are plain strings, so renaming a view-model
    /// property means updating them here too.
    /// </summary>
    private Control BuildFindingCard()
    {
        var card = new Border
        {
            Margin = new Thickness(0, 0, 0, 10),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(14, 10, 14, 10),
        };

        var body = new StackPanel { Spacing = 6 };
        card.Child = body;

        // The star column lets the title take whatever width the two Auto-sized buttons leave.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        body.Children.Add(header);

        var titleRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 8,
        };
        Grid.SetColumn(titleRow, 0);
        header.Children.Add(titleRow);

        var icon = new TextBlock
        {
            FontSize = 18,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(icon, 0);
        icon.Bind(TextBlock.TextProperty, new Binding("Icon"));
        titleRow.Children.Add(icon);

        // A WrapPanel lets the cross-source tag drop below a long title instead of being clipped.
        var titleWrap = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(titleWrap, 1);
        titleRow.Children.Add(titleWrap);

        var title = new SelectableTextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        titleWrap.Children.Add(title);

        var crossSourceTag = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(5, 2, 5, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = "cross-source",
                FontSize = 10,
                FontWeight = FontWeight.SemiBold,
            },
        };
        // The tag is hidden unless the finding's IsCrossSource value is true.
        crossSourceTag.Bind(Visual.IsVisibleProperty, new Binding("IsCrossSource"));
        titleWrap.Children.Add(crossSourceTag);

        // The right margin keeps a 4-pixel gap before the Copy button in column 2.
        var askButton = new Button
        {
            Content = "💬 Ask LILA",
            FontSize = 11,
            Padding = new Thickness(8, 3, 8, 3),
            Margin = new Thickness(0, 0, 4, 0),
            Background = Brushes.Transparent,
            VerticalAlignment = VerticalAlignment.Top,
        };
        Grid.SetColumn(askButton, 1);
        // Automation ids give each card's buttons a stable name that does not depend on the
        // visible labels.
        AutomationProperties.SetAutomationId(askButton, "findings.askLila");
        askButton.Bind(Button.CommandProperty, new Binding("AskLilaCommand"));
        ToolTip.SetTip(askButton, "Continue this finding in LILA chat — its evidence and session context ride along");
        header.Children.Add(askButton);

        var copyButton = new Button
        {
            Content = "📋 Copy",
            FontSize = 11,
            Padding = new Thickness(8, 3, 8, 3),
            Background = Brushes.Transparent,
            VerticalAlignment = VerticalAlignment.Top,
        };
        Grid.SetColumn(copyButton, 2);
        AutomationProperties.SetAutomationId(copyButton, "findings.copyCard");
        // A Click handler is used instead of a command binding, so copying is handled by this view
        // rather than by the finding.
        copyButton.Click += OnCopyFindingClick;
        ToolTip.SetTip(copyButton, "Copy this finding — title and details — to the clipboard");
        header.Children.Add(copyButton);

        var detail = new SelectableTextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.85,
            Margin = new Thickness(0, 2, 0, 0),
        };
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        body.Children.Add(detail);

        var citations = new ItemsControl
        {
            Margin = new Thickness(0, 2, 0, 0),
            ItemsPanel = new FuncTemplate<Panel?>(BuildCitationBadgesPanel),
            ItemTemplate = new FuncDataTemplate<CitationBadgeItem>((_, _) => BuildCitationBadge()),
        };
        citations.Bind(ItemsControl.ItemsSourceProperty, new Binding("Citations"));
        // Binding visibility to Count relies on the number being converted to a boolean: 0 becomes
        // false and hides the row, and any positive count shows it.
        citations.Bind(Visual.IsVisibleProperty, new Binding("Citations.Count"));
        body.Children.Add(citations);

        var suggestedQuestions = new ItemsControl
        {
            Margin = new Thickness(0, 4, 0, 0),
            ItemsPanel = new FuncTemplate<Panel?>(BuildSuggestedQuestionsPanel),
            ItemTemplate = new FuncDataTemplate<SuggestedQuestionItem>((_, _) => BuildSuggestedQuestion()),
        };
        suggestedQuestions.Bind(ItemsControl.ItemsSourceProperty, new Binding("SuggestedQuestions"));
        // Same Count-to-visibility rule as the citations, so a finding with no suggested questions
        // adds no empty space.
        suggestedQuestions.Bind(Visual.IsVisibleProperty, new Binding("SuggestedQuestions.Count"));
        body.Children.Add(suggestedQuestions);

        return card;
    }
}
