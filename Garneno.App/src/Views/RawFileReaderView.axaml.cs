using System;
using System.Collections.Generic;
using System.ComponentModel;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.Controls;
using Avalonia.Data;
using Garneno.App.Behaviors;
using Garneno.App.Viewer;
using Garneno.App.ViewModels;

namespace Garneno.App.Views;

// Code-behind for the Raw File Reader. Three concerns, all wiring rather
// than logic:
//
//   1. Focus — the Go To box and the search box take focus on request,
//      and the search box takes focus the moment the Find bar opens,
//      without waiting for a click.
//   2. Jump-to-line scrolling — the view-model raises JumpToLineRequested
//      when the user jumps to a line; the ListBox isn't bound to that
//      directly, so the code-behind scrolls the matching item into view.
//   3. Enter / Ctrl+Enter / Shift+Enter / Up / Down / Esc — keyboard
//      handling in the search box that is easier to express here than in
//      a binding gesture.
public partial class RawFileReaderView : UserControl
{
    private RawFileReaderViewModel? _vm;

    public RawFileReaderView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Moves keyboard focus into the search box. The focus call is posted
    /// to the UI dispatcher at input priority.
    /// </summary>
    public void FocusSearchBox()
    {
        // Posting rather than focusing at once lets the current handler finish first. By then the
        // IsSearchOpen binding can have made the Find bar visible, and focusing a control that is
        // still hidden has no effect.
        Dispatcher.UIThread.Post(() => SearchBox.Focus(), DispatcherPriority.Input);
    }

    /// <summary>
    /// Moves keyboard focus to the Go To line box.
    /// </summary>
    public void FocusGoToLineBox()
    {
        Dispatcher.UIThread.Post(() => GoToLineBox.Focus(), DispatcherPriority.Input);
    }

    /// <summary>
    /// Scrolls the line list so <paramref name="segmentIndex"/> is visible
    /// — used when the view-model requests a jump to a line.
    /// </summary>
    public void ScrollToOrdinal(long segmentIndex)
    {
        // ScrollIntoView takes an int index, so an ordinal that is negative or past int.MaxValue
        // is ignored and the list stays where it is.
        if (segmentIndex >= 0 && segmentIndex <= int.MaxValue)
        {
            LinesList.ScrollIntoView((int)segmentIndex);
        }
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);

        // Unhook the previous view-model before taking the new one. Otherwise a replaced
        // view-model would keep scrolling and focusing this view, and its events would keep this
        // view alive.
        if (_vm is not null)
        {
            _vm.JumpToLineRequested -= OnJumpToLineRequested;
            _vm.SearchBar.PropertyChanged -= OnSearchBarPropertyChanged;
        }

        // Any other DataContext type gives null here, which leaves the view with no subscriptions
        // and makes every handler below return early.
        _vm = DataContext as RawFileReaderViewModel;

        if (_vm is not null)
        {
            _vm.JumpToLineRequested += OnJumpToLineRequested;
            _vm.SearchBar.PropertyChanged += OnSearchBarPropertyChanged;
        }
    }

    private void OnJumpToLineRequested(object? sender, ViewerJumpRequestedEventArgs e) =>
        ScrollToOrdinal(e.SegmentIndex);

    private void OnSearchBarPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Focus the search box the moment the Find bar opens — the user
        // is meant to be able to start typing immediately.
        if (_vm is not null
            && string.Equals(e.PropertyName, nameof(ViewerSearchBarViewModel.IsSearchOpen), StringComparison.Ordinal)
            && _vm.SearchBar.IsSearchOpen)
        {
            FocusSearchBox();
        }
    }

    private void OnSearchBoxKeyDown(object? sender, KeyEventArgs e)
    {
        if (_vm is null)
        {
            return;
        }

        ViewerSearchBarViewModel search = _vm.SearchBar;
        switch (e.Key)
        {
            case Key.Escape:
                search.CloseSearch();
                e.Handled = true;
                return;

            // Ctrl+Enter lists every occurrence in the current file in the
            // Matches pane; plain Enter moves on to the next single match
            // (Shift+Enter goes back).
            case Key.Enter when e.KeyModifiers == KeyModifiers.Control:
                if (search.FindAllCommand.CanExecute(null))
                {
                    search.FindAllCommand.Execute(null);
                }

                e.Handled = true;
                return;

            // Case order matters: the first matching case wins. Ctrl+Enter is tested by exact
            // equality, so Ctrl+Shift+Enter falls through to here and goes to the previous match.
            case Key.Enter when e.KeyModifiers.HasFlag(KeyModifiers.Shift):
                if (search.FindPreviousCommand.CanExecute(null))
                {
                    search.FindPreviousCommand.Execute(null);
                }

                e.Handled = true;
                return;

            // This is reached only when neither of the modifier cases above matched, such as plain
            // Enter or Alt+Enter.
            case Key.Enter:
                if (search.FindNextCommand.CanExecute(null))
                {
                    search.FindNextCommand.Execute(null);
                }

                e.Handled = true;
                return;

            // Up/Down recall the session's recent searches, but only while
            // the box is empty. Anything the user has typed is left alone.
            case Key.Up when search.SearchText.Length == 0:
                // The key counts as handled only when a history entry was recalled. Otherwise
                // Up/Down keep their default caret behaviour in the TextBox.
                e.Handled = search.RecallHistory(1);
                return;

            case Key.Down when search.SearchText.Length == 0:
                e.Handled = search.RecallHistory(-1);
                return;
        }
    }

    private void OnGoToLineKeyDown(object? sender, KeyEventArgs e)
    {
        if (_vm is not null && e.Key == Key.Enter)
        {
            _vm.GoToLineCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void OnExpandRowClick(object? sender, RoutedEventArgs e)
    {
        // Each row's Button inherits that row's ViewerLineSlot as its DataContext, which is how
        // the clicked line is found without an index.
        if (_vm is null || sender is not Control control || control.DataContext is not ViewerLineSlot slot)
        {
            return;
        }

        slot.Expand();
    }

    private void OnLinesSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_vm is null)
        {
            return;
        }

        List<long> ordinals = new();
        // SelectedItems can be null. An empty selection still sends an empty list, which replaces
        // the previous selection.
        foreach (object? item in LinesList.SelectedItems ?? System.Array.Empty<object>())
        {
            if (item is ViewerLineSlot slot)
            {
                ordinals.Add(slot.SegmentIndex);
            }
        }

        _vm.SetSelection(ordinals);
    }

    private void OnHistorySelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_vm is null)
        {
            return;
        }

        // Picking a recent search just fills the box — it does not also
        // run it.
        if (HistoryList.SelectedItem is string text)
        {
            // Filling the box makes SearchText non-empty, so Up/Down history recall stops until
            // the box is cleared again.
            _vm.SearchBar.SearchText = text;
        }
    }
}
