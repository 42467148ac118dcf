/*
 * File and folder pickers behind one interface. The multi-select pickers return lists of paths,
 * while the save and folder pickers return a nullable path. The filtered overloads take Avalonia
 * FilePickerFileType lists.
 */
using Avalonia.Platform.Storage;

namespace Garneno.App.Services;

public interface IFileDialogService
{
    Task<IReadOnlyList<string>> OpenFilesAsync(CancellationToken ct = default);
    Task<IReadOnlyList<string>> PickFilesAsync(string title, IReadOnlyList<FilePickerFileType> filters, CancellationToken ct = default);
    Task<string?> SaveFileAsync(string title, string suggestedName, CancellationToken ct = default);
    Task<string?> SaveFileAsync(string title, string suggestedName, IReadOnlyList<FilePickerFileType> filters, CancellationToken ct = default);
    Task<string?> PickFolderAsync(string title, CancellationToken ct = default);
    /// <summary>
    /// A separate picker for TSF archives that returns a list of paths, while
    /// ITsfImporter.ImportAsync takes one path per call.
    /// </summary>
    Task<IReadOnlyList<string>> PickTsfArchivesAsync(string title, CancellationToken ct = default);
}
