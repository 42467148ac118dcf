using System.Collections;
using System.Collections.Generic;
using System.IO;
using Garneno.App.Services;
using Garneno.App.ViewModels;
using Garneno.Llm;
using Garneno.Llm.Attachments;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;

namespace Garneno.App.Views;

/// <summary>
/// Advisor Chat — messages list + input composer. Messages stream in as
/// the LLM replies; the panel scrolls to bottom on every new message.
/// Tool calls render as expandable cards.
/// </summary>
public partial class ChatPanel : UserControl
{
    private bool _scrollToBottomPending;

    public ChatPanel()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;

        // Enter sends; Shift+Enter is left to the TextBox itself (AcceptsReturn
        // is true in the XAML) so it still adds a newline.
        InputBox.AddHandler(KeyDownEvent, OnInputKeyDown, RoutingStrategies.Tunnel, handledEventsToo: false);

        // Ctrl+V (or Cmd+V) over an image attaches it — handled here (Tunnel, so
        // we get first crack before the TextBox's own Paste).
        // ViewModel.PasteIntoComposerAsync reports what (if anything) it pasted;
        // if it found nothing image-shaped, we fall back to the TextBox's own
        // Paste so plain-text clipboards keep working.
        InputBox.AddHandler(KeyDownEvent, OnInputPasteKeyDown, RoutingStrategies.Tunnel, handledEventsToo: false);

        // Drag-and-drop attach — listened for on the whole composer row (the
        // attach button, the TextBox, and Send), since a desktop user's instinct
        // when dropping a screenshot is "onto the chat box". Handled = true in
        // the handlers keeps the rest of the panel from double-handling the
        // same drop.
        ComposerRow.AddHandler(DragDrop.DragOverEvent, OnComposerDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);
        // Direct | Bubble so drops landing on the child TextBox or buttons reach the row. The
        // row's Transparent background keeps the gaps between them hit-testable.
        ComposerRow.AddHandler(DragDrop.DropEvent, OnComposerDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);

        // Panel-level keyboard shortcuts — Ctrl+F anywhere in the panel opens
        // search; F3 / Shift+F3 / Escape act on an open search. Keys the search
        // box already handled (OnChatSearchBoxKeyDown) don't reach here.
        AddHandler(KeyDownEvent, OnPanelKeyDown, RoutingStrategies.Bubble, handledEventsToo: false);
    }

    /// <summary>
    /// Opens the "Search this conversation" bar, focuses the search box,
    /// and selects any existing text.
    /// </summary>
    internal void OpenSearch()
    {
        if (DataContext is not ChatPanelViewModel vm) return;
        vm.OpenSearch();
        // Focus is deferred to Loaded priority so the bar, just made visible through IsSearchOpen,
        // has been laid out before it takes focus.
        Dispatcher.UIThread.Post(() =>
        {
            ChatSearchBox.Focus();
            ChatSearchBox.SelectAll();
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Panel-level keyboard handler:
    /// Ctrl+F = open search; while search is open, F3 / Shift+F3 = next/prev
    /// match and Escape = close. Enter / Shift+Enter / Escape typed into the
    /// search box are handled by OnChatSearchBoxKeyDown first.
    /// </summary>
    private void OnPanelKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not ChatPanelViewModel vm) return;

        // Exactly Control only; Ctrl+Shift+F doesn't open search.
        if (e.Key == Key.F && e.KeyModifiers == KeyModifiers.Control)
        {
            OpenSearch();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.F3 && vm.IsSearchOpen)
        {
            if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
                vm.PreviousSearchMatch();
            else
                vm.NextSearchMatch();
            e.Handled = true;
            return;
        }

        // Left unhandled while search is closed, so Escape keeps bubbling to outer handlers.
        if (e.Key == Key.Escape && vm.IsSearchOpen)
        {
            vm.CloseSearch();
            e.Handled = true;
        }
    }

    /// <summary>
    /// KeyDown on the search box itself:
    /// Enter = next match, Shift+Enter = previous, Escape = close.
    /// Attached via XAML (<c>OnChatSearchBoxKeyDown</c>).
    /// </summary>
    private void OnChatSearchBoxKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not ChatPanelViewModel vm) return;

        // Handling Enter here stops it from reaching OnPanelKeyDown, which registers with
        // handledEventsToo false.
        if (e.Key == Key.Enter)
        {
            if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
                vm.PreviousSearchMatch();
            else
                vm.NextSearchMatch();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape)
        {
            vm.CloseSearch();
            e.Handled = true;
        }
    }

    private void OnSearchPreviousClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is ChatPanelViewModel vm)
            vm.PreviousSearchMatch();
    }

    private void OnSearchNextClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is ChatPanelViewModel vm)
            vm.NextSearchMatch();
    }

    private void OnSearchCloseClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is ChatPanelViewModel vm)
            vm.CloseSearch();
    }

    private void OnScrollToMessageRequested(object? sender, ScrollToMessageRequestedEventArgs e)
    {
        // Posted at Background priority so pending layout runs before ScrollIntoView.
        Dispatcher.UIThread.Post(
            () =>
            {
                // Scrolling only happens when ItemsSource is an IList that contains the message.
                // Otherwise the request does nothing.
                int idx = MessagesList.ItemsSource is IList ilist
                    ? ilist.IndexOf(e.Message)
                    : -1;
                if (idx >= 0)
                    MessagesList.ScrollIntoView(idx);
            },
            DispatcherPriority.Background);
    }

    private void OnInputKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || e.KeyModifiers.HasFlag(KeyModifiers.Shift))
            return;
        if (DataContext is ChatPanelViewModel vm && vm.SendCommand is { } cmd && cmd.CanExecute(null))
            cmd.Execute(null);
        // Handled even when Send can't execute, so a bare Enter never inserts a newline. Only
        // Shift is tested, so Ctrl+Enter or Alt+Enter also send.
        e.Handled = true;
    }

    /// <summary>
    /// Ctrl+V over an image = attach it; over plain text of 2000 characters or
    /// more (long log output), attach it as a text file artifact instead of
    /// dumping thousands of lines into the composer; smaller text = the
    /// TextBox's own Paste, unchanged. Tunnel routing (set in the constructor)
    /// so this runs before TextBox's own KeyDown handling.
    /// </summary>
    private async void OnInputPasteKeyDown(object? sender, KeyEventArgs e)
    {
        // Ctrl+V or Cmd+V only. With Shift held the key falls through to the TextBox's default
        // handling.
        if (e.Key != Key.V ||
            (!e.KeyModifiers.HasFlag(KeyModifiers.Control) && !e.KeyModifiers.HasFlag(KeyModifiers.Meta)) ||
            e.KeyModifiers.HasFlag(KeyModifiers.Shift) ||
            DataContext is not ChatPanelViewModel vm)
        {
            return;
        }

        // Mark the key handled before the first await. Once the handler yields, routing has
        // finished, so setting it later would let the TextBox run its own Paste as well.
        e.Handled = true;

        ComposerPasteOutcome outcome;
        try
        {
            outcome = await vm.PasteIntoComposerAsync();
        }
        catch (Exception ex) when (ex is not System.StackOverflowException and not System.OutOfMemoryException)
        {
            // View-model failures become a notice rather than escaping an async void handler.
            vm.AttachmentNotice = $"Paste failed — {ex.Message}";
            return;
        }

        // If an image (or too many) got pasted, ViewModel already handled it.
        if (outcome != ComposerPasteOutcome.PasteTextIntoComposer)
        {
            return;
        }

        // Otherwise, ordinary text: big blobs are most likely logs/transcripts
        // that'd bloat/freeze the composer — hand them off as an attached text
        // artifact; short text (a sentence, an error message, a URL) pastes
        // inline like it always has.
        string? text = await ReadClipboardTextAsync();
        // The cut-off is inclusive: 1999 characters paste inline and 2000 become an artifact. If
        // the view model refuses the artifact, the text still pastes inline below.
        if (text is not null && text.Length >= 2000 &&
            vm.TryQueueTextArtifact(text))
        {
            return;
        }

        // Paste reads the clipboard again itself; the text read above is only used for the length
        // check.
        InputBox.Paste();
    }

    /// <summary>
    /// Pulls plain clipboard text, or <c>null</c> when there's nothing there
    /// (nothing copied, a non-text clipboard, a failed clipboard call — all
    /// treated identically: nothing to fall back on).
    /// </summary>
    private async Task<string?> ReadClipboardTextAsync()
    {
        try
        {
            // Returns null when the panel isn't attached to a TopLevel or the TopLevel has no
            // clipboard.
            if (TopLevel.GetTopLevel(this)?.Clipboard is not { } clipboard)
            {
                return null;
            }

            using var transfer = await clipboard.TryGetDataAsync();
            // A null transfer means nothing was copied; the using disposes it once the text is
            // read.
            return transfer is null ? null : await transfer.TryGetTextAsync();
        }
        catch (Exception ex) when (ex is not System.StackOverflowException and not System.OutOfMemoryException)
        {
            return null;
        }
    }

    /// <summary>
    /// Advertises drop support only when the drag actually carries files —
    /// text drags over the composer stay "no drop" visually, matching what
    /// will actually happen on release.
    /// </summary>
    private static void OnComposerDragOver(object? sender, DragEventArgs e)
    {
        // Only file drags advertise Copy, so the cursor shows "no drop" for text, matching what
        // OnComposerDrop accepts.
        e.DragEffects = e.DataTransfer.Contains(DataFormat.File)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// Reads each dropped file fully into memory, then hands the batch to
    /// <see cref="ChatPanelViewModel.AddComposerDropAsync"/>. Non-file items
    /// in the drop (a folder) and read failures are reported as
    /// <see cref="ChatPanelViewModel.AttachmentNotice"/>, not thrown.
    /// </summary>
    private async void OnComposerDrop(object? sender, DragEventArgs e)
    {
        if (DataContext is not ChatPanelViewModel vm)
        {
            return;
        }

        // Set before the awaits below, for the same reason as in the paste handler: routing ends
        // at the first await.
        e.Handled = true;

        var items = e.DataTransfer.TryGetFiles();
        // Covers both a drag with no file list (null) and one with zero entries.
        if (items is null || items.Length == 0)
        {
            vm.AttachmentNotice = "That drop didn't carry any files. Drag an image onto the composer to attach it, or drop log files anywhere else on the window to load them as a session source.";
            return;
        }

        var dropped = new List<ComposerDropFile>();
        var unreadable = new List<string>();

        foreach (var item in items)
        {
            // Any storage item that isn't a file is reported as a folder.
            if (item is not IStorageFile file)
            {
                unreadable.Add($"{item.Name} is a folder — drop it on the window to load it as sources");
                continue;
            }

            try
            {
                await using var stream = await file.OpenReadAsync();
                await using var buffer = new MemoryStream();
                await stream.CopyToAsync(buffer);
                // TryGetLocalPath can be null for files that have no local path; the bytes are
                // always read.
                dropped.Add(new ComposerDropFile(file.Name, file.TryGetLocalPath(), buffer.ToArray()));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                unreadable.Add($"{file.Name} couldn't be read — {ex.Message}");
            }
        }

        try
        {
            // Runs even when every item was unreadable, in which case the batch is empty.
            await vm.AddComposerDropAsync(dropped);
        }
        catch (Exception ex) when (ex is not System.StackOverflowException and not System.OutOfMemoryException)
        {
            vm.AttachmentNotice = $"Drop failed — {ex.Message}";
            // Returning here shows only the failure, not the per-file list.
            return;
        }

        if (unreadable.Count > 0)
        {
            // Merges with any notice AddComposerDropAsync just set. The existing notice comes
            // first, and empty strings are dropped so there is no leading blank line. A notice
            // plus two failures gives three lines.
            vm.AttachmentNotice = string.Join(System.Environment.NewLine, unreadable
                .Prepend(vm.AttachmentNotice ?? string.Empty)
                .Where(s => s.Length > 0));
        }
    }

    private static void OnPendingThumbnailPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Border { DataContext: PendingAttachmentItem item })
        {
            return;
        }

        // A left-click on the thumbnail opens the annotate dialog — the pill
        // is too narrow for a visible button of its own.
        if (e.GetCurrentPoint(sender as Visual).Properties.IsLeftButtonPressed &&
            item.RedactCommand.CanExecute(null))
        {
            item.RedactCommand.Execute(null);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Opens a sent image attachment in the annotate dialog for review only —
    /// no redaction boxes are passed in and nothing is changed.
    /// </summary>
    private async void OnSentAttachmentPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only image attachments open a preview; other kinds leave the press unhandled.
        if (sender is not Border { DataContext: ChatAttachment { Kind: AttachmentKind.Image } attachment })
        {
            return;
        }

        var properties = e.GetCurrentPoint(sender as Visual).Properties;
        // The dialog needs a Window owner; inside any other TopLevel nothing opens.
        if (!properties.IsLeftButtonPressed ||
            TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }

        // Set before awaiting the dialog, which outlives the event's routing.
        e.Handled = true;
        // The empty box list together with IsReadOnly means the dialog only shows the image.
        var request = new RedactionEditRequest(
            attachment.FileName,
            attachment.Bytes,
            attachment.PixelWidth,
            attachment.PixelHeight,
            attachment.OriginalPixelWidth,
            attachment.OriginalPixelHeight,
            [],
            IsReadOnly: true);

        try
        {
            await new Garneno.App.Views.RedactImageDialog(new Garneno.App.ViewModels.RedactImageDialogViewModel(request))
                .ShowDialog(owner);
        }
        catch (Exception ex) when (ex is not System.StackOverflowException and not System.OutOfMemoryException)
        {
            // Rechecked after the await because DataContext may have changed while the dialog was
            // open.
            if (DataContext is ChatPanelViewModel vm)
            {
                vm.AttachmentNotice = $"Couldn't open the sent image — {ex.Message}";
            }
        }
    }

    private void OnDataContextChanged(object? sender, System.EventArgs e)
    {
        if (DataContext is ChatPanelViewModel vm)
        {
            // This is a plain assignment, so it replaces whatever callback the view model held.
            vm.MessageAddedCallback = ScrollToBottom;
            // Remove before add so a view model assigned again still ends up with exactly one
            // subscription.
            vm.ScrollToMessageRequested -= OnScrollToMessageRequested;
            vm.ScrollToMessageRequested += OnScrollToMessageRequested;
        }
    }

    private void ScrollToBottom()
    {
        // Coalesces bursts of added messages into one posted scroll. Five messages arriving before
        // the dispatcher runs still give a single ScrollToEnd.
        if (_scrollToBottomPending) return;
        _scrollToBottomPending = true;

        // Defer so layout has settled after the ItemsSource changed before we
        // ask the ScrollViewer to jump to the end.
        Dispatcher.UIThread.Post(() =>
        {
            // The flag is cleared before scrolling, so a message added from here on posts a fresh
            // scroll instead of being swallowed.
            _scrollToBottomPending = false;
            MessageScroller.ScrollToEnd();
        }, DispatcherPriority.Background);
    }

    private static void OnToolCardHeaderPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Border { DataContext: ToolCallItem item })
        {
            return;
        }

        // Only left-button presses toggle the card; right-click shouldn't.
        if (!e.GetCurrentPoint(sender as Visual).Properties.IsLeftButtonPressed)
        {
            return;
        }

        item.IsExpanded = !item.IsExpanded;
    }

    private static void OnReasoningHeaderPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Border { DataContext: ChatMessageItem item })
        {
            return;
        }

        if (!e.GetCurrentPoint(sender as Visual).Properties.IsLeftButtonPressed)
        {
            return;
        }

        item.IsExpanded = !item.IsExpanded;
    }

    /// <summary>
    /// File types offered by the attach picker: text and image formats, plus
    /// "All files" so a user whose platform picker file-type matching is
    /// finicky isn't stuck.
    /// </summary>
    private static readonly IReadOnlyList<FilePickerFileType> SupportedAttachmentTypes =
    [
        new("All supported")
        {
            Patterns =
            [
                "*.txt", "*.log", "*.md", "*.json", "*.csv", "*.tsv", "*.yaml", "*.yml",
                "*.ini", "*.conf", "*.xml", "*.html", "*.htm",
                "*.png", "*.jpg", "*.jpeg", "*.gif", "*.webp",
            ],
        },
        new("Text")
        {
            Patterns =
            [
                "*.txt", "*.log", "*.md", "*.json", "*.csv", "*.tsv", "*.yaml", "*.yml",
                "*.ini", "*.conf", "*.xml", "*.html", "*.htm",
            ],
        },
        new("Images")
        {
            Patterns = ["*.png", "*.jpg", "*.jpeg", "*.gif", "*.webp"],
        },
        new("All files") { Patterns = ["*"] },
    ];

    /// <summary>
    /// Opens the platform file picker (multi-select, filtered to
    /// <see cref="SupportedAttachmentTypes"/>), reads each picked file fully,
    /// and merges the batch into the composer via
    /// <see cref="ChatPanelViewModel.AddComposerDropAsync"/> — the same path
    /// drag-and-drop uses. Read failures are reported as
    /// <see cref="ChatPanelViewModel.AttachmentNotice"/>, not thrown, matching
    /// the drop handler.
    /// </summary>
    private async void OnAttachClick(object? sender, RoutedEventArgs e)
    {
        // Nothing happens without a view model or a storage provider.
        if (DataContext is not ChatPanelViewModel vm
            || TopLevel.GetTopLevel(this) is not { StorageProvider: { } storageProvider })
        {
            return;
        }

        IReadOnlyList<IStorageFile> picked;
        try
        {
            picked = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Attach files to chat",
                AllowMultiple = true,
                FileTypeFilter = SupportedAttachmentTypes,
            });
        }
        catch (IOException)
        {
            return;
        }

        // The picker returns an empty list on cancel, not null.
        if (picked.Count == 0)
        {
            // Cancelled — leave any already-staged attachments untouched.
            return;
        }

        var dropped = new List<ComposerDropFile>(picked.Count);
        var unreadable = new List<string>();

        foreach (var file in picked)
        {
            try
            {
                await using var stream = await file.OpenReadAsync();
                await using var buffer = new MemoryStream();
                await stream.CopyToAsync(buffer);
                dropped.Add(new ComposerDropFile(file.Name, file.TryGetLocalPath(), buffer.ToArray()));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                unreadable.Add($"{file.Name} couldn't be read — {ex.Message}");
            }
        }

        try
        {
            await vm.AddComposerDropAsync(dropped);
        }
        catch (Exception ex) when (ex is not System.StackOverflowException and not System.OutOfMemoryException)
        {
            vm.AttachmentNotice = $"Attach failed — {ex.Message}";
            return;
        }

        if (unreadable.Count > 0)
        {
            vm.AttachmentNotice = string.Join(System.Environment.NewLine, unreadable
                .Prepend(vm.AttachmentNotice ?? string.Empty)
                .Where(s => s.Length > 0));
        }
    }
}
