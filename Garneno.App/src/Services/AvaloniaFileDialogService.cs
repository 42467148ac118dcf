using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;

namespace Garneno.App.Services;

/// <summary>
/// File picker shared across every producer surface (File &gt; Open, Analyze Log, PCAP Viewer,
/// Import CSV, the evidence import dialog, the export targets). Every picker is anchored to the
/// main window, because a modal dialog's own storage provider can vend hwnds that Win32 rejects.
/// When no main window is available, the pickers return an empty result.
/// </summary>
internal sealed class AvaloniaFileDialogService : IFileDialogService
{
    /// <summary>
    /// Multi-select picker over the unified intake filters. An empty list comes back both when no
    /// main window exists and when the user cancels.
    /// </summary>
    public async Task<IReadOnlyList<string>> OpenFilesAsync(CancellationToken ct = default)
    {
        // Anchors to the main window rather than whatever window is active, so pickers opened from
        // modal dialogs still get an owner the OS accepts.
        var window = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        if (window is null)
        {
            return [];
        }

        var provider = window.StorageProvider;
        // The cancellation token only stops the wait. WaitAsync abandons the await, but the native
        // picker stays open until the user dismisses it.
        var results = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open logs, captures, or an archive",
            AllowMultiple = true,
            FileTypeFilter = [.. UnifiedIntakeFilters],
        }).WaitAsync(ct).ConfigureAwait(true);
        // LocalPath turns file URIs into file-system paths. Files that are not backed by a local
        // path would produce URI-derived strings here.
        return results.Select(static f => f.Path.LocalPath).ToList();
    }

    /// <summary>A single-file open picker with caller-supplied filters, anchored to the main window
    /// like every other picker here.</summary>
    public async Task<IReadOnlyList<string>> PickFilesAsync(
        string title,
        IReadOnlyList<FilePickerFileType> filters,
        CancellationToken ct = default)
    {
        var window = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        if (window is null)
        {
            return [];
        }

        // AllowMultiple is false, but the return type stays a list so callers share one shape with
        // OpenFilesAsync. It holds zero or one entry.
        var results = await window.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = [.. filters],
        }).WaitAsync(ct).ConfigureAwait(true);
        return results.Select(static f => f.Path.LocalPath).ToList();
    }

    /// <summary>Save a CSV export. Parent-window variant (main window always works).</summary>
    public async Task<string?> SaveFileAsync(string title, string suggestedName, CancellationToken ct = default)
    {
        var window = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        if (window is null)
        {
            return null;
        }

        // The filter list is fixed to CSV plus "All files"; the caller's name and title are the
        // only inputs. A null result means either no window or a cancelled dialog.
        var result = await window.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggestedName,
            FileTypeChoices = [new FilePickerFileType("CSV files") { Patterns = ["*.csv"] }, new FilePickerFileType("All files") { Patterns = ["*"] }],
        }).WaitAsync(ct).ConfigureAwait(true);
        return result?.Path.LocalPath;
    }

    /// <summary>Save an export anchored to the main window, with the export's own filters.</summary>
    public async Task<string?> SaveFileAsync(
        string title,
        string suggestedName,
        IReadOnlyList<FilePickerFileType> filters,
        CancellationToken ct = default)
    {
        var window = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        if (window is null)
        {
            return null;
        }

        var result = await window.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggestedName,
            FileTypeChoices = [.. filters],
        }).WaitAsync(ct).ConfigureAwait(true);
        return result?.Path.LocalPath;
    }

    /// <summary>
    /// Folder picker hosted on the main window. Producers inside modal dialogs ask here.
    /// </summary>
    public async Task<string?> PickFolderAsync(string title, CancellationToken ct = default)
    {
        var window = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        if (window is null)
        {
            return null;
        }

        var results = await window.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
        }).WaitAsync(ct).ConfigureAwait(true);
        // The picker can return an empty list on cancel. That case maps to null, the same as
        // having no window.
        return results.Count > 0 ? results[0].Path.LocalPath : null;
    }

    /// <summary>
    /// Archive-only picker anchored to the main window. It is used by the Veeam Extract TSF add row
    /// inside the unified Add evidence dialog. It also includes an "All files" choice.
    /// </summary>
    public async Task<IReadOnlyList<string>> PickTsfArchivesAsync(string title, CancellationToken ct = default)
    {
        var window = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        if (window is null)
        {
            return [];
        }

        var results = await window.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = true,
            FileTypeFilter = [.. ArchiveOnlyFilters, new FilePickerFileType("All files") { Patterns = ["*"] }],
        }).WaitAsync(ct).ConfigureAwait(true);
        return results.Select(static f => f.Path.LocalPath).ToList();
    }

    // Archive-only filters, shared by the Open-files picker and the Veeam Extract TSF intake.
    // PAN-OS tech-support bundles are `.tgz` files, which are plain gzip tars.
    internal static IReadOnlyList<FilePickerFileType> ArchiveOnlyFilters { get; } =
    [
        new("Log archives (.tgz, .tar.gz, .tar, .zip)") { Patterns = ["*.tgz", "*.tar.gz", "*.tar", "*.zip"] },
        new("PAN Tech Support Files (.tgz)") { Patterns = ["*.tgz", "*.tar.gz"] },
        new("Zip archives (.zip)") { Patterns = ["*.zip"] },
    ];

    // The single open picker's filter set: everything any importer or automatic intake supports.
    internal static IReadOnlyList<FilePickerFileType> UnifiedIntakeFilters { get; } =
    [
        new("All supported logs and archives")
        {
            // The first entry is the default filter, so this union must list every pattern from
            // the narrower sets below. Adding a new importer extension means adding it here too.
            Patterns =
            [
                "*.log",
                "*.txt",
                "*.out",
                "*.err",
                "*.trace",
                "*.json",
                "*.jsonl",
                "*.ndjson",
                "*.csv",
                "*.tsv",
                "*.evtx",
                "*.pcap",
                "*.pcapng",
                "*.cap",
                "*.pml",
                "*.gz",
                "*.bz2",
                "*.zst",
                "*.tgz",
                "*.tar",
                "*.tar.gz",
                "*.zip",
                "*.xml",
                "*.conf"
            ],
        },
        .. ArchiveOnlyFilters,
        new("Packet captures (.pcap, .pcapng, .cap)") { Patterns = ["*.pcap", "*.pcapng", "*.cap"] },
        new("Device configurations (.xml, .conf)") { Patterns = ["*.xml", "*.conf"] },
        new("All files") { Patterns = ["*"] },
    ];
}
