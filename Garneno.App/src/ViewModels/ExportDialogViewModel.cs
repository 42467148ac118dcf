using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garneno.Export;
using Garneno.Privacy;

namespace Garneno.App.ViewModels;

/// <summary>
/// Backs the export dialog: format and template pickers, the preview's section toggles, the
/// per-type masking review and the optional AI synthesis. Generate hands the choices to the main
/// window (<see cref="GenerateRequested"/>), which writes the report through the export service.
/// </summary>
public sealed partial class ExportDialogViewModel : ObservableObject
{
    [ObservableProperty]
    private string _selectedFormat = "DOCX";

    [ObservableProperty]
    private string _selectedTemplate = "Generic";

    [ObservableProperty]
    private bool _synthesizeWithAi;

    public ExportDialogViewModel(
        ReportPreview preview,
        ReportMaskingPolicy masking,
        ReportBuilderDialogViewModel? reportBuilder,
        bool aiAvailable,
        int estimatedInputTokens)
    {
        ArgumentNullException.ThrowIfNull(preview);
        ArgumentNullException.ThrowIfNull(masking);
        ReportBuilder = reportBuilder;
        IsAiSynthesisAvailable = aiAvailable;
        AiSynthesisModel = string.Create(CultureInfo.InvariantCulture, $"about {estimatedInputTokens:N0} input tokens");
        Sections = new ObservableCollection<PreviewSectionItem>(preview.Sections.Select(s => new PreviewSectionItem(s)));
        // A row per detected type; the settings-derived policy seeds each "Will mask?" box.
        MaskingRows = new ObservableCollection<MaskingRowItem>(preview.MaskingCounts
            .Where(p => p.Value > 0)
            .Select(p => new MaskingRowItem(p.Key, p.Value, masking.MaskedTypes.GetValueOrDefault(p.Key))));
        EstimatedSize = FormatSize(preview.EstimatedSizeBytes);
    }

    /// <summary>The format names the main window maps back to exporter tokens.</summary>
    public IReadOnlyList<string> Formats { get; } = ["DOCX", "HTML", "Markdown", "CSV", "Garneno bundle"];

    /// <summary>The template names the main window maps to report template keys.</summary>
    public IReadOnlyList<string> Templates { get; } =
        ["Generic", "Incident postmortem", "Security incident", "Compliance audit", "Customer deliverable"];

    public ObservableCollection<PreviewSectionItem> Sections { get; }

    public ObservableCollection<MaskingRowItem> MaskingRows { get; }

    public bool HasNoMaskingRows => MaskingRows.Count == 0;

    public string EstimatedSize { get; }

    public bool IsAiSynthesisAvailable { get; }

    public string AiSynthesisModel { get; }

    /// <summary>The title/identity/engagement editor behind "Report Details…"; null hides it.</summary>
    public ReportBuilderDialogViewModel? ReportBuilder { get; }

    public bool CanEditReportDetails => ReportBuilder is not null;

    public event EventHandler<ExportConfirmedEventArgs>? GenerateRequested;

    public event EventHandler? CloseRequested;

    public event EventHandler? ReportDetailsRequested;

    [RelayCommand]
    private void OpenReportDetails() => ReportDetailsRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private void Generate()
    {
        var maskingOverrides = MaskingRows.ToDictionary(r => r.Type, r => r.WillMask);
        var includedSections = Sections.Where(s => s.IsIncluded).Select(s => s.Title).ToList();
        GenerateRequested?.Invoke(this, new ExportConfirmedEventArgs(
            SelectedFormat,
            SelectedTemplate,
            maskingOverrides,
            includedSections,
            IsAiSynthesisAvailable && SynthesizeWithAi));
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    private static string FormatSize(int bytes) => bytes switch
    {
        < 1024 => string.Create(CultureInfo.InvariantCulture, $"{bytes} B"),
        < 1024 * 1024 => string.Create(CultureInfo.InvariantCulture, $"{bytes / 1024.0:0.#} KB"),
        _ => string.Create(CultureInfo.InvariantCulture, $"{bytes / (1024.0 * 1024.0):0.#} MB"),
    };
}
