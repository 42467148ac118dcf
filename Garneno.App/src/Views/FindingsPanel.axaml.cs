using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.VisualTree;
using Garneno.App.ViewModels;
using Garneno.App.Services;
using Avalonia.Threading;

namespace Garneno.App.Views;

/// <summary>
/// Findings panel view — stacked finding cards with expand/collapse,
/// collapsible warnings strip, auto-scroll on inbox click.
/// The page scrolls inside the PageScrollHost ScrollViewer, whose realised
/// finding containers and narrative card are registered as anchor candidates.
/// Ctrl+F opens an inline panel search; search state and match navigation
/// live on the view-model so the XAML stays trivial.
/// </summary>
public partial class FindingsPanel : UserControl
{
    private double? _lastMeasuredWidth;
    private double? _lastArrangedWidth;
    private bool _widthMovedSinceArrange;

    public FindingsPanel()
    {
        InitializeComponent();

        // Ctrl+F is a window-global intent while the findings page is realised.
        // The view owns FocusManager; the view-model owns the testable search state.
        AddHandler(InputElement.KeyDownEvent, OnPanelKeyDown, RoutingStrategies.Tunnel);

        // Finding containers are registered as scroll anchor candidates while they
        // are realised and unregistered when they are recycled.
        FindingsList.ContainerPrepared += OnFindingContainerPrepared;
        FindingsList.ContainerClearing += OnFindingContainerClearing;
    }

    // Register the narrative card and every finding container that is already
    // realised when the view loads.
    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        RegisterPageAnchor(NarrativeCard);
        foreach (var container in FindingsList.GetRealizedContainers())
        {
            RegisterPageAnchor(container);
        }
    }

    private void OnFindingContainerPrepared(object? sender, ContainerPreparedEventArgs e)
    {
        RegisterPageAnchor(e.Container);
    }

    private void OnFindingContainerClearing(object? sender, ContainerClearingEventArgs e)
    {
        PageScrollHost.UnregisterAnchorCandidate(e.Container);
    }

    private void RegisterPageAnchor(Control candidate)
    {
        // Only candidates below the scroll host's presenter can act as anchors.
        var presenter = PageScrollHost.Presenter;
        // Containers prepared before the scroll host has its presenter are skipped here; OnLoaded
        // registers the ones already realised at load time.
        if (presenter is not null && presenter.IsVisualAncestorOf(candidate))
        {
            PageScrollHost.RegisterAnchorCandidate(candidate);
        }
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var measured = base.MeasureOverride(availableSize);
        // Records only that the available width changed between measures; the arrange pass decides
        // whether descendants need a forced re-arrange. The first measure has no previous width
        // and never sets the flag.
        if (_lastMeasuredWidth is { } previousWidth && !previousWidth.Equals(availableSize.Width))
        {
            _widthMovedSinceArrange = true;
            InvalidateArrange();
        }

        _lastMeasuredWidth = availableSize.Width;
        return measured;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // When the width moved during measure but the final arranged width equals the last one,
        // layout may skip re-arranging descendants; invalidating every visual descendant forces
        // them to lay out again against the settled width.
        if (_widthMovedSinceArrange
            && _lastArrangedWidth is { } lastWidth
            && lastWidth.Equals(finalSize.Width))
        {
            foreach (var layoutable in this.GetVisualDescendants().OfType<Layoutable>())
            {
                layoutable.InvalidateArrange();
            }
        }

        // The flag is cleared on every arrange so one width change triggers at most one forced
        // descendant pass.
        _widthMovedSinceArrange = false;
        _lastArrangedWidth = finalSize.Width;
        return base.ArrangeOverride(finalSize);
    }

    internal void OpenSearch()
    {
        if (DataContext is not FindingsPanelViewModel viewModel)
        {
            return;
        }

        viewModel.OpenSearch();
        // Posted at Loaded priority so the search box is focused only after the view-model's open
        // state has been applied and the box has been laid out; focusing synchronously could hit a
        // box that is not yet shown.
        Dispatcher.UIThread.Post(() =>
        {
            SearchBox.Focus();
            SearchBox.SelectAll();
        }, DispatcherPriority.Loaded);
    }

    private void OnPanelKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not FindingsPanelViewModel viewModel)
        {
            return;
        }

        // Requires exactly Control, so Ctrl+Shift+F or Ctrl+Alt+F fall through to other handlers.
        if (e.Key == Key.F && e.KeyModifiers == KeyModifiers.Control)
        {
            OpenSearch();
            e.Handled = true;
        } else if (e.Key == Key.Escape && viewModel.IsSearchOpen)
        {
            // Esc only intercepts while the search is open.
            viewModel.CloseSearch();
            e.Handled = true;
        } else if (e.KeyModifiers == KeyModifiers.None && TryScrollPage(e.Key, e.Source))
        {
            e.Handled = true;
        }
    }

    // PageUp/PageDown always page; Home/End additionally require focus outside a
    // TextBox so caret movement inside text boxes stays native. Tunnel
    // subscription guarantees the panel sees the event before the focused control.
    private bool TryScrollPage(Key key, object? source)
    {
        // The source may be an inner part of a TextBox's template, so ancestors are checked as
        // well as the source itself.
        var typingIntoTextBox = source is TextBox
            || (source is Visual visual
                && visual.FindAncestorOfType<TextBox>(includeSelf: false) is not null);

        switch (key)
        {
            case Key.PageDown:
                PageScrollHost.PageDown();
                return true;
            case Key.PageUp:
                PageScrollHost.PageUp();
                return true;
            case Key.Home when !typingIntoTextBox:
                PageScrollHost.ScrollToHome();
                return true;
            case Key.End when !typingIntoTextBox:
                PageScrollHost.ScrollToEnd();
                return true;
            default:
                return false;
        }
    }

    private void OnSearchBoxKeyDown(object? sender, KeyEventArgs e)
    {
        // Handles Esc from the search box itself, including when the tunnelling panel handler did
        // not close the search.
        if (e.Key == Key.Escape && DataContext is FindingsPanelViewModel viewModel)
        {
            viewModel.CloseSearch();
            e.Handled = true;
        }
    }

    private void OnSearchCloseClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is FindingsPanelViewModel viewModel)
        {
            viewModel.CloseSearch();
        }
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is FindingsPanelViewModel vm)
        {
            // Removing before adding keeps the handler from being attached twice when the same
            // view-model is set again. Handlers on a previous view-model are not removed here.
            vm.ScrollToFindingRequested -= OnScrollToFindingRequested;
            vm.ScrollToFindingRequested += OnScrollToFindingRequested;

            vm.WarningDetailRequested -= OnWarningDetailRequested;
            vm.WarningDetailRequested += OnWarningDetailRequested;

            vm.SummaryFocusRequested -= OnSummaryFocusRequested;
            vm.SummaryFocusRequested += OnSummaryFocusRequested;

            vm.SearchMatchesChanged -= OnSearchMatchesChanged;
            vm.SearchMatchesChanged += OnSearchMatchesChanged;
        }
    }

    private async void OnWarningDetailRequested(object? sender, WarningDetailRequestedEventArgs e)
    {
        // Returns without opening anything when the warning has no full detail or the view is not
        // hosted in a Window, since the dialog needs an owner window.
        if (e.Warning.FullDetail is not { } fullDetail || TopLevel.GetTopLevel(this) is not Window window)
        {
            return;
        }

        // The clipboard service may be null when the service provider is unavailable; the dialog
        // view-model receives it as is.
        var clipboardService = Program.Services?.GetService(typeof(IClipboardService)) as IClipboardService;
        var dialog = new WarningDetailDialog(new WarningDetailDialogViewModel(fullDetail, clipboardService, e.Warning.DetailRows));
        await dialog.ShowDialog(window).ConfigureAwait(true);
    }

    private void OnWarningsChipPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is Border chip && DataContext is FindingsPanelViewModel vm)
        {
            // Only a left press toggles the strip; right and middle presses are ignored.
            if (e.GetCurrentPoint(chip).Properties.IsLeftButtonPressed)
            {
                vm.IsWarningsStripExpanded = !vm.IsWarningsStripExpanded;
            }
        }
    }

    private void OnSummaryHeaderPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is Border header
            && DataContext is FindingsPanelViewModel vm
            && vm.SummaryStrip is { } summaryStrip
            && e.GetCurrentPoint(header).Properties.IsLeftButtonPressed)
        {
            summaryStrip.IsNarrativeExpanded = !summaryStrip.IsNarrativeExpanded;
        }
    }

    private void OnSummaryToggleClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is FindingsPanelViewModel vm
            && vm.SummaryStrip is { } summaryStrip)
        {
            summaryStrip.IsNarrativeExpanded = !summaryStrip.IsNarrativeExpanded;
        }
    }

    private void OnScrollToFindingRequested(object? sender, ScrollToFindingRequestedEventArgs e)
    {
        // Deferred so the list has realised containers for the current items; ContainerFromItem
        // returns null for a finding whose container is not realised, and then nothing scrolls.
        Dispatcher.UIThread.Post(() =>
        {
            // Resolve the finding's container after layout and bring its top into view.
            if (FindingsList.ContainerFromItem(e.Finding) is Control fromModel)
            {
                BringTopIntoView(fromModel);
            }
        }, DispatcherPriority.Loaded);
    }

    private void OnSummaryFocusRequested(object? sender, EventArgs e)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Bring the narrative header into view, extending the target down
            // the card by at most one viewport height. The narrative's
            // expanded state is left untouched.
            var headerOffset = NarrativeHeader
                .TranslatePoint(new Point(0, 0), NarrativeCard)?.Y ?? 0;
            // The target height is the card height below the header, capped at one viewport, but
            // never less than the header itself. For example, header offset 20, card 900, viewport
            // 600, header 40: max(40, min(880, 600)) = 600.
            var target = Math.Max(
                NarrativeHeader.Bounds.Height,
                Math.Min(NarrativeCard.Bounds.Height - headerOffset, PageScrollHost.Viewport.Height));

            NarrativeHeader.BringIntoView(new Rect(0, 0, NarrativeHeader.Bounds.Width, target));
        }, DispatcherPriority.Loaded);
    }

    private void OnSearchMatchesChanged(object? sender, EventArgs e)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // After the match set changes, bring the first finding card into
            // view; fall back to the status panel when the findings list is
            // hidden and only the status panel is shown.
            var anchor = FindingsList.IsVisible
                ? FindingsList.ContainerFromIndex(0)
                : null;
            // Used only when the list is hidden or has no realised first container.
            anchor ??= StatusPanel.IsVisible ? (Control)StatusPanel : null;
            if (anchor is not null)
            {
                BringTopIntoView(anchor);
            }
        }, DispatcherPriority.Loaded);
    }

    // Brings the top of the target into view: the rect spans the target's full
    // width and its height, clamped to the viewport height and at least 1.
    private void BringTopIntoView(Control target)
    {
        // Capping the height at the viewport makes BringIntoView align the target's top instead of
        // scrolling to show its bottom. Max(1, ...) keeps the rect non-empty for zero-height
        // targets or an unmeasured viewport.
        var height = Math.Min(target.Bounds.Height, PageScrollHost.Viewport.Height);
        target.BringIntoView(new Rect(0, 0, target.Bounds.Width, Math.Max(1, height)));
    }

    // Copy button puts the card's prepared copy text on the clipboard.
    private async void OnCopyFindingClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Button button
            && button.DataContext is FindingCardViewModel card
            && TopLevel.GetTopLevel(this) is { Clipboard: { } clipboard })
        {
            // The continuation does no UI work, so it need not return to the UI thread.
            await clipboard.SetTextAsync(card.CopyText).ConfigureAwait(false);
        }
    }

    // Badge button click hands the citation to the view-model to jump to its source.
    private async void OnCitationBadgeClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Button button
            && button.DataContext is CitationBadgeItem badge
            && DataContext is FindingsPanelViewModel vm)
        {
            // Resumes on the UI thread after the jump completes.
            await vm.JumpToCitationAsync(badge).ConfigureAwait(true);
        }
    }
}
