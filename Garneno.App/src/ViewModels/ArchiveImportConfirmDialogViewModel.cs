using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Garneno.App.ViewModels;

/// <summary>
/// The confirmation before archives are extracted and analysed: which archives, how large they
/// are on disk, and "don't ask again". <see cref="Result"/> is true on confirm and false on
/// cancel; it stays null when the window is closed another way.
/// </summary>
public sealed partial class ArchiveImportConfirmDialogViewModel : ObservableObject
{
    public ArchiveImportConfirmDialogViewModel(IReadOnlyList<string> archivePaths)
    {
        ArgumentNullException.ThrowIfNull(archivePaths);
        long total = 0;
        var lines = new List<string>(archivePaths.Count);
        foreach (var path in archivePaths)
        {
            var size = File.Exists(path) ? new FileInfo(path).Length : 0;
            total += size;
            lines.Add(string.Create(CultureInfo.InvariantCulture, $"{Path.GetFileName(path)} ({FormatSize(size)})"));
        }

        Title = archivePaths.Count == 1 ? "Extract this archive?" : "Extract these archives?";
        Summary = string.Create(CultureInfo.InvariantCulture,
            $"Garneno will extract {archivePaths.Count} archive(s) to a temporary folder and load the logs inside.");
        EntryDetails = string.Join(Environment.NewLine, lines);
        TotalCompressedSizeText = FormatSize(total);
    }

    public string Title { get; }

    public string Summary { get; }

    public string EntryDetails { get; }

    public string TotalCompressedSizeText { get; }

    /// <summary>The "don't ask again" box.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DontAskAgain))]
    private bool _suppressFutureForArchives;

    /// <summary>The confirmer's name for the "don't ask again" box.</summary>
    public bool DontAskAgain => SuppressFutureForArchives;

    public bool? Result { get; private set; }

    public event EventHandler? CloseRequested;

    [RelayCommand]
    private void Confirm()
    {
        Result = true;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void Cancel()
    {
        Result = false;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    private static string FormatSize(long bytes) => bytes switch
    {
        >= 1L << 30 => string.Create(CultureInfo.InvariantCulture, $"{bytes / (double)(1L << 30):0.0} GB"),
        >= 1L << 20 => string.Create(CultureInfo.InvariantCulture, $"{bytes / (double)(1L << 20):0.0} MB"),
        >= 1L << 10 => string.Create(CultureInfo.InvariantCulture, $"{bytes / 1024.0:0.0} KB"),
        _ => string.Create(CultureInfo.InvariantCulture, $"{bytes} B"),
    };
}
