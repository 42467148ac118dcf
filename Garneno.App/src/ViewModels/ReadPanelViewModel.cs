using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garneno.App.Services;
using Garneno.App.Viewer.Search;

namespace Garneno.App.ViewModels;

/// <summary>
/// The reader half of the merged Viewer panel: file chips → raw line reader → find-in-files.
/// Owns the <see cref="RawFileReaderViewModel"/> and its <see cref="FindInFilesViewModel"/>; it
/// deliberately does NOT know the tab collection or activate tabs — the shell handles
/// <see cref="PopOutRequested"/> / <see cref="OpenFilesRequested"/> so this view model stays
/// testable without the main window.
/// </summary>
public sealed partial class ReadPanelViewModel : ObservableObject, IDisposable
{
    private readonly TimeProvider _clock;
    private readonly IClipboardService? _clipboard;
    private readonly Func<string, bool> _fileExists;

    private CancellationTokenSource? _readerCts;
    private bool _hintShownThisSession;
    private bool _disposed;

    /// <summary>No files loaded at all: nothing to read, nothing to explain.</summary>
    public static string NothingLoadedText
        => "Nothing to read yet — open some log files and they'll show up here.";

    /// <summary>Where <c>Files</c> chips rebind when the workspace changes.</summary>
    public ObservableCollection<ReadFileItem> Files { get; } = new();

    /// <summary>DataGrid ItemsSource for the unreadable <see cref="Files"/> — built once per rebuild.</summary>
    public ObservableCollection<string> SkipRows { get; } = new();

    /// <summary>Whether opening the reader also kicks off its initial index build. Start-up-time
    /// auto-navigation turns this off for passive opens, so reopening a big file quietly doesn't
    /// rebuild its scrim and line-number caches.</summary>
    internal bool StartIndexingOnOpen { get; set; } = true;

    /// <summary>Set when the reader for the current file is built; a caller that needs to preload
    /// matches or act on the reader's built state can await it without racing the UI.</summary>
    internal Task ReaderInitialization { get; private set; } = Task.CompletedTask;

    public ReadPanelViewModel(
        LogExplorerPanelViewModel logExplorer,
        TimeProvider? clock = null,
        IClipboardService? clipboard = null,
        Func<string, bool>? fileExists = null,
        Func<FileSearchTarget, CancellationToken, Task<IScannableFile>>? opener = null)
    {
        ArgumentNullException.ThrowIfNull(logExplorer);
        LogExplorer = logExplorer;
        _clock = clock ?? TimeProvider.System;
        _clipboard = clipboard;
        // File.Exists is the default check. A test can inject its own so that missing files can be
        // simulated.
        _fileExists = fileExists ?? File.Exists;

        // A per-search opener (rather than one shared instance) keeps two concurrent searches —
        // possible, because handing off to FindInAllFilesAsync marks the panel non-busy — from
        // trampling each other's position.
        var searchOpener = opener
            ?? (static (t, ct) => ScannableRawFile.OpenAsync(t.AbsolutePath, ct));
        FindInFiles = new FindInFilesViewModel(new MultiFileSearchCoordinator(searchOpener));
        FindInFiles.ReadFileRequested += OnReadFileLineRequested;
    }

    /// <summary>The shell adds a <c>Viewer</c> tab for this request.</summary>
    public event EventHandler<PopOutRequestedEventArgs>? PopOutRequested;

    /// <summary>The user asked to open more files — the shell runs its existing file picker. The
    /// file set itself lands back as a <see cref="RebuildFiles"/> call, so the panel never picks.</summary>
    public event EventHandler? OpenFilesRequested;

    /// <summary>The table head, shared with the merged tab's <c>LogExplorerPanel</c> control (the
    /// shell binds that control's DataContext to this same instance).</summary>
    public LogExplorerPanelViewModel LogExplorer { get; }

    /// <summary>Panel-wide find-in-files over this panel's files; each reader opened here shares
    /// this same instance.</summary>
    public FindInFilesViewModel FindInFiles { get; }

    public bool HasReader => Reader is not null;

    /// <summary>True while the table browse or the interleaved timeline mode is shown; both keep
    /// the reader's attachment and show an explorer table instead of it.</summary>
    public bool IsExplorerMode => IsTableMode || IsMergedMode;

    public bool IsLandingHintVisible => LandingHintText.Length > 0;

    /// <summary>"12 files loaded" / "3 of 12 files" — shown on the panel's last overlay row, not the
    /// chip strip above it.</summary>
    public string FileCountText
    {
        get
        {
            var total = Files.Count;
            if (total == 0)
            {
                return string.Empty;
            }
            if (SelectedFile is null)
            {
                // The invariant culture keeps the digit grouping and words the same on every
                // machine locale.
                return string.Create(CultureInfo.InvariantCulture, $"{total:N0} {(total == 1 ? "file" : "files")} loaded");
            }
            // The selection can be a row missing from Files, for example after a stand-alone open.
            // Then IndexOf gives -1, so the position shows as 0.
            var position = Files.IndexOf(SelectedFile) + 1;
            return string.Create(CultureInfo.InvariantCulture, $"{position:N0} of {total:N0} {(total == 1 ? "file" : "files")}");
        }
    }

    public bool HasAnyFiles => Files.Count > 0;

    public bool HasReadableFiles => Files.Any(f => f.IsReadable);

    public bool ShowNothingLoadedState => Files.Count == 0;

    public bool ShowNothingReadableState => Files.Count > 0 && !HasReadableFiles;

    private static string NothingReadableLead(int total)
        => total == 1
            ? "The 1 loaded source can't be read as text:"
            : string.Create(CultureInfo.InvariantCulture, $"None of the {total:N0} loaded sources can be read as text:");

    private static string BinaryClause(int count)
        => count == 1
            ? "1 is a binary format"
            : string.Create(CultureInfo.InvariantCulture, $"{count:N0} are binary formats");

    private static string MissingClause(int count)
        => count == 1
            ? "1 is no longer on disk"
            : string.Create(CultureInfo.InvariantCulture, $"{count:N0} are no longer on disk");

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasReader))]
    private RawFileReaderViewModel? _reader;

    /// <summary>True while the read panel is showing the raw-line reader (the default); false in
    /// either of the two explorer modes (<see cref="IsTableMode"/> / <see cref="IsMergedMode"/>) —
    /// see <see cref="IsExplorerMode"/>. The three modes are mutually exclusive; the reader keeps
    /// its attachment across both explorer modes.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsExplorerMode))]
    private bool _isFileMode = true;

    /// <summary>"Log explorer" — the filterable, column-configurable table over the selected file
    /// or source (the mockup's *Table* tab of the Read surface).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsExplorerMode))]
    private bool _isTableMode;

    /// <summary>"Merged timeline" — the same explorer table in interleaved mode, ordered by
    /// normalized timestamp across every selected file or source (the mockup's *Merged*
    /// tab).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsExplorerMode))]
    private bool _isMergedMode;

    /// <summary>The file currently bound to the reader. Selecting a readable file opens its
    /// reader; selecting an unreadable one switches to the table view.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FileCountText))]
    private ReadFileItem? _selectedFile;

    /// <summary>One-time "what to do with this" text shown on landing — "Reading x.log. Ctrl+F
    /// searches this file · Ctrl+Shift+F searches all 12 files · nothing leaves this machine." —
    /// or a specific notice from <see cref="ShowNotice"/>. Empty string is how the host
    /// shows/hides its info row.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLandingHintVisible))]
    private string _landingHintText = string.Empty;

    /// <summary>The reason banner shown only when every loaded file is unreadable — a listed file
    /// can't be read as text. Empty string hides the host's reason banner.</summary>
    [ObservableProperty]
    private string _nothingReadableText = string.Empty;

    /// <summary>Rebuild <see cref="Files"/> from the source rows — carries over the current
    /// selection (or, past a readable one, the open reader) where the path survived, clears
    /// <see cref="SelectedFile"/> when it didn't.</summary>
    public void RebuildFiles(System.Collections.Generic.IReadOnlyList<SourceDisplayItem> sources)
    {
        ArgumentNullException.ThrowIfNull(sources);
        // A readable selection stands for the open reader, except after a stand-alone ReadFile
        // opened another path, so the reader's path is the one carried over.
        var previousPath = SelectedFile is { IsReadable: true } && Reader is { } open ? open.FilePath : SelectedFile?.AbsolutePath;

        Files.Clear();
        var binaryCount = 0;
        var missingCount = 0;
        foreach (var source in sources)
        {
            string? reason = null;
            var binary = source.HasBinaryContent;
            // Binary is checked first, so a binary file that is also gone from disk counts only as
            // binary. That is why the two counts never cover the same file.
            if (binary)
            {
                reason = "Binary content — read it in the Table view instead.";
                binaryCount++;
            }
            else if (!_fileExists(source.FilePath))
            {
                reason = "The file is no longer on disk (extracted archive contents are temporary).";
                missingCount++;
            }
            Files.Add(new ReadFileItem(
                source.DisplayName,
                source.FilePath,
                source.SourceId == Guid.Empty ? null : source.SourceId,
                source.ByteLength,
                binary,
                reason));
        }

        // The all-unreadable reason bar needs per-file skip-row objects to rebind a DataGrid to.
        SkipRows.Clear();
        foreach (var file in Files.Where(f => !f.IsReadable))
        {
            SkipRows.Add(file.SkipRow);
        }
        // The clauses are always joined, so a count of zero still reads "0 are binary formats".
        // This text is built whenever any file is loaded, but the host shows it only under
        // ShowNothingReadableState.
        NothingReadableText = Files.Count == 0
            ? string.Empty
            : NothingReadableLead(Files.Count)
              + " " + BinaryClause(binaryCount)
              + " and " + MissingClause(missingCount)
              + ". Switch to Table to see what the parser produced.";

        // Files was changed in place, so the derived properties that read it have no other change
        // notification. This must run before the selection below, because setting the selection
        // can switch modes and open a reader.
        NotifyFileSetChanged();

        // Selection is matched by path, case-insensitively, because every rebuild replaces the row
        // objects, so the old item is never reference-equal to a new one. A surviving path
        // re-selects its new row: an equal row raises no change, and the reader's own path keeps
        // its reader.
        if (!string.IsNullOrEmpty(previousPath)
            && Files.FirstOrDefault(f => string.Equals(f.AbsolutePath, previousPath, StringComparison.OrdinalIgnoreCase)) is { } survivor)
        {
            SelectedFile = survivor;
            return;
        }

        // Once no path survived, a non-null selection is stale unless a row equal to it came back
        // (a stand-alone ReadFile carried the reader's path instead). Setting a stale one to null
        // keeps the reader that is open rather than disposing it.
        if (SelectedFile is not null && !Files.Contains(SelectedFile))
        {
            SelectedFile = null;
        }
    }

    /// <summary>One deliberate headline, one balanced supporting line — this is the one place to
    /// read the whole evidence set from, so the landing state says what it is for, not just
    /// leaves a blank panel open.</summary>
    public void LandForReading()
    {
        ShowFile();
        // The current selection is kept. Only when nothing is selected does it fall back to the
        // first readable file, and it stays null when none is readable.
        SelectedFile ??= Files.FirstOrDefault(f => f.IsReadable);
        // The welcome hint is shown at most once per instance. Later landings keep whatever hint
        // or notice is already there, even one that was dismissed.
        if (SelectedFile is not null && !_hintShownThisSession)
        {
            _hintShownThisSession = true;
            // The count here is every loaded file, readable or not.
            LandingHintText = Files.Count == 1
                ? string.Create(CultureInfo.InvariantCulture, $"Reading {SelectedFile.DisplayName}. Ctrl+F searches it · nothing leaves this machine.")
                : string.Create(CultureInfo.InvariantCulture, $"Reading {SelectedFile.DisplayName}. Ctrl+F searches this file · Ctrl+Shift+F searches all {Files.Count:N0} files · nothing leaves this machine.");
        }
    }

    /// <summary>Direct-populate for activation auto-navigation (ADR-0101): binds a just-opened file
    /// — the matching row of <see cref="Files"/> when there is one, otherwise a stand-alone item —
    /// without waiting on a parse. A path match against the current rows stands in for the full
    /// <see cref="RebuildFiles(System.Collections.Generic.IReadOnlyList{SourceDisplayItem})"/>
    /// episode (no whole-workspace rescan round trip that could wait on another tab's pending
    /// parse).</summary>
    /// <remarks>
    /// <see cref="StartIndexingOnOpen"/> controls whether this also kicks off the reader's initial
    /// index build (<see cref="RawFileReaderViewModel.InitializeAsync"/>). True for a genuine
    /// user-driven selection; start-up auto-navigation sets it false for a passive, non-visible
    /// open, so merely reopening a large file at app launch doesn't rebuild its scrim and
    /// line-number caches.
    /// </remarks>
    public void ReadFile(string absolutePath, string displayName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(absolutePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(displayName);
        ShowFile();
        if (Files.FirstOrDefault(f => string.Equals(f.AbsolutePath, absolutePath, StringComparison.OrdinalIgnoreCase)) is { } existing)
        {
            // Match by path, case-insensitively — pin the surviving row, not a new one built
            // from what the caller passed in.
            SelectedFile = existing;
            ApplySelection(existing);
            return;
        }
        // A path that is not in Files gets a stand-alone item with no SourceId, a length of 0 and
        // readable status. It is opened directly, so SelectedFile keeps its current value.
        OpenReader(new ReadFileItem(displayName, absolutePath, null, 0, IsBinary: false, SkipReason: null));
    }

    /// <summary>Switches the panel back to the raw-line reader. The three modes are mutually
    /// exclusive; <see cref="IsExplorerMode"/> (<see cref="IsTableMode"/> OR
    /// <see cref="IsMergedMode"/>) is what decides whether the reader is hidden.</summary>
    [RelayCommand]
    public void ShowFile()
    {
        IsFileMode = true;
        IsTableMode = false;
        IsMergedMode = false;
    }

    /// <summary>The browse table over the current read file or source.</summary>
    [RelayCommand]
    public void ShowTable()
    {
        IsFileMode = false;
        IsTableMode = true;
        IsMergedMode = false;
        // "Table" is browsing the file, so the explorer lands in plain file mode — the mockup's
        // iteration pivot (interleaved by normalized timestamp) is the *Merged* toggle's job.
        LogExplorer.ViewMode = LogViewMode.Tabular;
    }

    /// <summary>The interleaved "merge timeline" mode: the explorer table ordered by normalized
    /// timestamp.</summary>
    [RelayCommand]
    public void ShowMerged()
    {
        IsFileMode = false;
        IsTableMode = false;
        IsMergedMode = true;
        LogExplorer.ViewMode = LogViewMode.Interleaved;
    }

    /// <summary>Replaces <see cref="LandingHintText"/> with an explicit, specific message (a known
    /// constraint, a honest summary of what just happened) rather than the generic welcome — e.g.
    /// "Found 7 matches for error across 3 of 4 files. 190MB.log isn't searchable yet — open that
    /// one and search it on its own."</summary>
    public void ShowNotice(string text)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(text);
        LandingHintText = text;
    }

    [RelayCommand]
    public void DismissLandingHint()
        => LandingHintText = string.Empty;

    /// <summary>Seeds the current reader's query into the shared find context and kicks off a
    /// multi-file scan over every file in the panel.</summary>
    public Task FindInAllFilesAsync()
    {
        var current = Reader;
        if (current is null)
        {
            ShowNotice("There is no readable file open, so there is nothing to search across.");
            return Task.CompletedTask;
        }
        // An empty query returns a notice instead of running a scan over every file.
        if (current.SearchBar.SearchText.Length == 0)
        {
            ShowNotice("Type something to search for first — Ctrl+F opens the search bar.");
            return Task.CompletedTask;
        }
        // The explorer table could be the active read-panel mode too — the browse table or the
        // interleaved merged timeline — snap back to the file's own raw-line reader either way.
        ShowFile();
        // Open the reader's results and, where the reader has one, its find-in-files tab.
        current.SearchBar.IsResultsOpen = true;
        if (current.HasFindInFiles)
        {
            current.SelectedDockTab = ReadDockTab.FindInFiles;
        }
        // Unreadable files are passed on with their SkipReason rather than being filtered out, so
        // the search coordinator can report them.
        var targets = Files
            .Select(f => new FileSearchTarget(f.AbsolutePath, f.DisplayName, SourceId: f.SourceId, ByteLength: f.ByteLength, SkipReason: f.SkipReason))
            .ToList();
        return FindInFiles.RunAsync(current.SearchBar.BuildQuery(), targets);
    }

    [RelayCommand]
    public void OpenFiles()
        => OpenFilesRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    public void PopOut()
    {
        if (Reader is not { } current)
        {
            return;
        }
        // The path and display name come from the reader, but SourceId and length come from the
        // selection. A stand-alone open from ReadFile leaves the selection unchanged, so these can
        // belong to a different file. With no selection the length is 0.
        var selected = SelectedFile;
        PopOutRequested?.Invoke(this, new PopOutRequestedEventArgs(
            new OpenLogFileRequest(
                current.FilePath,
                current.DisplayName,
                selected?.SourceId,
                selected?.ByteLength ?? 0)));
    }

    /// <summary>Ctrl+F's routing entry: opens the attached reader's search when the panel is in
    /// file mode and a reader exists; returns false otherwise.</summary>
    public bool OpenFindForCurrentMode()
    {
        // Ctrl+F is declined in either explorer mode, so the caller can route it elsewhere.
        if (IsFileMode && Reader is { } current)
        {
            current.OpenSearch();
            return true;
        }
        return false;
    }

    public void Dispose()
    {
        // A second call returns at once, so the reader and find-in-files are never disposed twice.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _readerCts?.Cancel();
        _readerCts?.Dispose();
        _readerCts = null;
        // The handler is detached before FindInFiles is disposed, so a late request cannot open a
        // reader on a disposed panel.
        FindInFiles.ReadFileRequested -= OnReadFileLineRequested;
        FindInFiles.Dispose();
        Reader?.Dispose();
        Reader = null;
    }

    partial void OnSelectedFileChanged(ReadFileItem? value)
    {
        // This is also raised when the new value is null, because the text changes between "N of M
        // files" and "M files loaded".
        OnPropertyChanged(nameof(FileCountText));
        if (value is not null)
        {
            ApplySelection(value);
        }
    }

    private void ApplySelection(ReadFileItem value)
    {
        // An unreadable file never gets a reader, so the current reader stays attached while the
        // table view is shown.
        if (!value.IsReadable)
        {
            ShowTable();
            return;
        }
        OpenReader(value);
    }

    private void OnReadFileLineRequested(object? sender, ReadFileLineRequestedEventArgs e)
    {
        ReadFile(e.AbsolutePath, e.DisplayName);
        // ReadFile has just opened or kept the reader for this path. RevealOrdinal then runs on
        // that reader right away, while its index build may still be running.
        Reader?.RevealOrdinal(e.Ordinal);
        // A reader opened for another file keeps the Find in Files list in view, so the next hit
        // is still one click (or F4) away.
        if (Reader is { } reader)
        {
            reader.SearchBar.IsResultsOpen = true;
            reader.SelectedDockTab = ReadDockTab.FindInFiles;
        }
    }

    private void OpenReader(ReadFileItem item)
    {
        // A path already open, matched case-insensitively, keeps its reader and its index build.
        // Otherwise re-selecting the same file, for example after a rebuild, would dispose the
        // reader and start the build again.
        if (Reader is not null
            && string.Equals(Reader.FilePath, item.AbsolutePath, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        // The old index build is cancelled and the old reader disposed before the new reader is
        // assigned, so a build still running cannot write into the reader that replaces it.
        _readerCts?.Cancel();
        _readerCts?.Dispose();
        Reader?.Dispose();
        var reader = new RawFileReaderViewModel(item.AbsolutePath, item.DisplayName, _clock, _clipboard)
        {
            // Panel-shared: every reader opened here drives the panel's one find-in-files
            // instance, so results are not rebuilt per reader.
            FindInFiles = FindInFiles,
        };
        Reader = reader;
        // For a passive open there is no token to cancel, so the field is cleared here. The old
        // source was disposed above but not set to null. ReaderInitialization is reset so that
        // awaiting it does not wait on the previous reader's build.
        if (!StartIndexingOnOpen)
        {
            _readerCts = null;
            ReaderInitialization = Task.CompletedTask;
            return;
        }
        _readerCts = new CancellationTokenSource();
        // The token is held in _readerCts so that switching to another file, or disposing, can
        // cancel this build.
        ReaderInitialization = reader.InitializeAsync(_readerCts.Token);
    }

    private void NotifyFileSetChanged()
    {
        OnPropertyChanged(nameof(HasAnyFiles));
        OnPropertyChanged(nameof(HasReadableFiles));
        OnPropertyChanged(nameof(ShowNothingLoadedState));
        OnPropertyChanged(nameof(ShowNothingReadableState));
        OnPropertyChanged(nameof(FileCountText));
    }
}
