using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garneno.App.Services;
using Garneno.App.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace Garneno.App.Views;

/// <summary>
/// Code-behind for the Log Explorer body panel: the line, filter and preset templates with
/// the per-line right-click "Explain" flyout, and the explain dialog opened as an owned
/// window with its explanation filled in asynchronously (never blocking the menu click).
/// </summary>
public partial class LogExplorerPanel : UserControl
{
    /// <summary>
    /// async void because it is an event handler; nothing awaits it, so exceptions thrown here
    /// would not reach the caller.
    /// </summary>
    private async void OnExplainRequested(object? sender, ExplainRequestedEventArgs e)
    {
        // The dialog needs an owning Window; when the panel is not hosted in one, the request is
        // dropped without showing anything.
        if (!(TopLevel.GetTopLevel(this) is Window owner))
        {
            return;
        }

        var context = e.Context;
        var target = context.Target;
        // Invariant culture keeps the line number and other values in the title from picking up
        // the user's locale formatting.
        var title = string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{target.SourceName} · line {target.LineNumber} · {target.LevelDisplay} · {target.TimestampDisplay} UTC");
        var dialogVm = new ExplainEventDialogViewModel(target.Text, title);

        var dialog = new ExplainEventDialog(dialogVm);
        // Started before ShowDialog and not awaited: ShowDialog only completes when the dialog
        // closes, so awaiting the fill first would keep the menu click waiting and leave the
        // dialog unopened until the explainer returns.
        _ = FillExplanationAsync(Program.Services.GetRequiredService<ILogLineExplainer>(), context, dialogVm);

        // ConfigureAwait(true) keeps the continuation on the UI thread, which owns the window and
        // view model.
        await dialog.ShowDialog(owner).ConfigureAwait(true);
    }

    private static async Task FillExplanationAsync(
        ILogLineExplainer explainer,
        EventExplainContext context,
        ExplainEventDialogViewModel dialogVm)
    {
        try
        {
            // ConfigureAwait(true) resumes on the captured UI context, so Complete updates the
            // bound view model from the UI thread.
            var explanation = await explainer.ExplainAsync(context).ConfigureAwait(true);
            dialogVm.Complete(explanation);
        }
        catch (Exception ex) when (ex is not (System.StackOverflowException or System.OutOfMemoryException))
        {
            dialogVm.Complete(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"_LILA couldn't explain this line — {ex.Message}_"));
        }
    }

    /// <summary>The row-level right-click flyout, shared by every line. Explain and
    /// investigate bind against the flyout's own data context; copy resolves through the
    /// UserControl DataContext. The bound item is the command parameter.</summary>
    private static MenuFlyout BuildLineFlyout()
    {
        var flyout = new MenuFlyout();
        flyout.Items.Add(new MenuItem
        {
            Header = "✨ Tell me more about this event",
            [AutomationProperties.AutomationIdProperty] = "explorer.explainLine",
            [!MenuItem.CommandProperty] = new Avalonia.Data.Binding("ExplainLineCommand"),
            [!MenuItem.CommandParameterProperty] = new Avalonia.Data.Binding("."),
        });
        flyout.Items.Add(new MenuItem
        {
            Header = "💬 Investigate in chat",
            [AutomationProperties.AutomationIdProperty] = "explorer.investigateLine",
            [!MenuItem.CommandProperty] = new Avalonia.Data.Binding("InvestigateLineCommand"),
            [!MenuItem.CommandParameterProperty] = new Avalonia.Data.Binding("."),
            [ToolTip.TipProperty] = "Continue this line in LILA chat — the surrounding lines ride along as context",
        });
        flyout.Items.Add(new MenuItem
        {
            Header = "📋 Copy line",
            [AutomationProperties.AutomationIdProperty] = "explorer.copyLine",
            [!MenuItem.CommandProperty] = new Avalonia.Data.Binding("DataContext.CopyLineCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
            },
            [!MenuItem.CommandParameterProperty] = new Avalonia.Data.Binding("."),
        });
        return flyout;
    }

    /// <summary>Horizontal wrapping items panel used by the filter toggles and the preset buttons.</summary>
    private static WrapPanel BuildWrapItemsPanel() => new WrapPanel
    {
        Orientation = Orientation.Horizontal,
    };

    /// <summary>One filter toggle; its label and checked state bind to the item.</summary>
    private static CheckBox BuildFilterToggle() => new CheckBox
    {
        [!ContentControl.ContentProperty] = new Avalonia.Data.Binding("Label"),
        [!ToggleButton.IsCheckedProperty] = new Avalonia.Data.Binding("IsSelected"),
        Margin = new Thickness(0, 0, 8, 2),
        FontSize = 11,
    };

    /// <summary>One preset button; the command comes from the panel VM, the preset is the parameter.</summary>
    private static Button BuildPresetButton() => new Button
    {
        [!ContentControl.ContentProperty] = new Avalonia.Data.Binding("Label"),
        [AutomationProperties.AutomationIdProperty] = "explorer.applyPreset",
        [!Button.CommandProperty] = new Avalonia.Data.Binding("DataContext.ApplyPresetCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
        },
        [!Button.CommandParameterProperty] = new Avalonia.Data.Binding("."),
        Padding = new Thickness(8, 2, 8, 2),
        Margin = new Thickness(0, 0, 4, 2),
        FontSize = 11,
    };

    /// <summary>The shared line template: selectable monospace text with the line flyout attached.</summary>
    private static SelectableTextBlock BuildLineText(MenuFlyout lineFlyout) => new SelectableTextBlock
    {
        [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Text"),
        FontFamily = new FontFamily("Cascadia Code,Courier New,monospace"),
        FontSize = 12,
        TextWrapping = TextWrapping.NoWrap,
        Padding = new Thickness(2, 1, 2, 1),
        ContextFlyout = lineFlyout,
    };
}
