using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Garneno.App.ViewModels;
using Garneno.App.Views;
using Garneno.Core.Analysis;
using Garneno.Llm.Models;
using Garneno.Storage.Settings;
using Microsoft.Extensions.Logging;

namespace Garneno.App.Services;

/// <summary>
/// Per-run modal presenter for exhaustive analysis.
/// Mirrors the shape of <see cref="AvaloniaArchiveImportConfirmer"/>: when no
/// app window is available (headless tests) we return a sentinel rather than
/// hanging — model null (= decline the run), ceiling-ack false.
/// </summary>
/// <remarks>
/// <para>The model list comes from the Anthropic models of the live
/// <see cref="IModelRegistry"/>. Free-form endpoint providers show only their
/// own configured model — never an Anthropic catalog presented as a per-run
/// option.</para>
/// </remarks>
internal sealed partial class AvaloniaExhaustiveRunConfirmer : IExhaustiveRunConfirmer
{
    private const string ExhaustivePurposeKey = "ExhaustiveAnalysisBatch";
    private const string DefaultExhaustiveModelId = "claude-sonnet-5";

    private readonly ISettingsStore _settingsStore;
    private readonly ILogger<AvaloniaExhaustiveRunConfirmer> _logger;

    public AvaloniaExhaustiveRunConfirmer(
        ISettingsStore settingsStore,
        IModelRegistry modelRegistry,
        ILogger<AvaloniaExhaustiveRunConfirmer> logger)
    {
        ArgumentNullException.ThrowIfNull(settingsStore);
        ArgumentNullException.ThrowIfNull(modelRegistry);
        ArgumentNullException.ThrowIfNull(logger);
        _settingsStore = settingsStore;
        ModelRegistryForTests = modelRegistry;
        _logger = logger;
    }

    internal IModelRegistry ModelRegistryForTests { get; }

    public async Task<string?> PickModelAsync(
        SessionContext context,
        ExhaustiveAnalysisSettings settings,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(settings);

        if (Application.Current?.ApplicationLifetime
            is not IClassicDesktopStyleApplicationLifetime { MainWindow: { } owner })
        {
            // Headless / no window: the conservative answer is "don't"
            // (decline the picker) rather than guess a model.
            return null;
        }

        // The template count and batch size are passed through to the picker view model.
        var vm = await CreatePickerAsync(context.Templates.Count, settings.BatchSize, ct)
            .ConfigureAwait(true);
        var dialog = new ExhaustiveModelPickerDialog(vm);

        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => dialog.ShowDialog(owner))
            .ConfigureAwait(true);

        // The selection counts only when the dialog was accepted; closing or cancelling returns
        // null, which declines the run.
        return vm.Result == true ? vm.SelectedModelId : null;
    }

    internal async Task<ExhaustiveModelPickerDialogViewModel> CreatePickerAsync(
        int templateCount,
        int batchSize,
        CancellationToken ct)
    {
        var settings = await _settingsStore.LoadAsync(ct).ConfigureAwait(true);
        // Free-form providers are checked before the purpose override is read, so an override
        // never applies to them.
        if (Garneno.Llm.ModelCatalog.ModelOwnership.IsFreeFormProvider(settings.LlmProviderType))
        {
            return CreateEndpointPicker(settings.LlmModel, templateCount, batchSize);
        }

        // GetValueOrDefault covers a missing key only; a key that is present but empty still
        // arrives here and is caught below.
        var initialModelId = settings.PurposeModelOverrides
            .GetValueOrDefault(ExhaustivePurposeKey, DefaultExhaustiveModelId);
        if (string.IsNullOrEmpty(initialModelId))
        {
            initialModelId = DefaultExhaustiveModelId; // explicit empty override → default
        }

        var models = await LoadAnthropicModelsAsync(ct).ConfigureAwait(true);
        return new ExhaustiveModelPickerDialogViewModel(
            models, initialModelId, templateCount, batchSize);
    }

    private static ExhaustiveModelPickerDialogViewModel CreateEndpointPicker(
        string configuredModel,
        int templateCount,
        int batchSize)
    {
        // Free-form endpoint providers never get Anthropic's catalog.
        if (string.IsNullOrWhiteSpace(configuredModel))
        {
            // With no configured model the picker gets an empty list and an empty initial id, so
            // no Anthropic id is ever shown as a substitute.
            return new ExhaustiveModelPickerDialogViewModel(
                Array.Empty<Garneno.Llm.ModelCatalog.ModelEntry>(),
                string.Empty,
                templateCount,
                batchSize);
        }

        // The picker only presents the configured value; it does not fetch a
        // model list.
        return new ExhaustiveModelPickerDialogViewModel(
            [new Garneno.Llm.ModelCatalog.ModelEntry
            {
                Id = configuredModel,
                DisplayName = configuredModel,
            }],
            configuredModel,
            templateCount,
            batchSize);
    }

    public async Task<bool> ConfirmRunWithoutCeilingAsync(
        string modelId,
        CancellationToken ct = default)
    {
        // Checked before the window lookup, so a blank model id throws even in headless runs.
        ArgumentException.ThrowIfNullOrWhiteSpace(modelId);
        ct.ThrowIfCancellationRequested();

        if (Application.Current?.ApplicationLifetime
            is not IClassicDesktopStyleApplicationLifetime { MainWindow: { } owner })
        {
            // No window — declining is the only safe default: the run won't
            // start.
            return false;
        }

        var vm = new ExhaustiveNoCeilingConfirmDialogViewModel(modelId);
        var dialog = new ExhaustiveNoCeilingConfirmDialog(vm);

        await Avalonia.Threading.Dispatcher.UIThread
            .InvokeAsync(() => dialog.ShowDialog(owner))
            .ConfigureAwait(true);

        // Any outcome other than an explicit accept, including closing the window, declines the
        // run.
        return vm.Result == true;
    }

    /// <summary>
    /// Registry Anthropic models as picker entries; an empty list when the
    /// registry serves nothing — logged, so the operator's report of a stale
    /// list has a breadcrumb.
    /// </summary>
    private async Task<IReadOnlyList<Garneno.Llm.ModelCatalog.ModelEntry>> LoadAnthropicModelsAsync(
        CancellationToken ct)
    {
        // The cache is refreshed before reading, so ModelsFor sees whatever the refresh loaded.
        await ModelRegistryForTests.RefreshFromCacheAsync(ct).ConfigureAwait(false);
        var registered = ModelRegistryForTests.ModelsFor("anthropic");
        if (registered.Count == 0)
        {
            LogModelRegistryEmpty();
            return Array.Empty<Garneno.Llm.ModelCatalog.ModelEntry>();
        }

        // The list is copied so that the result does not alias the registry's collection.
        var entries = new List<Garneno.Llm.ModelCatalog.ModelEntry>();
        entries.AddRange(registered.Select(m => m.Entry));
        return entries;
    }

    [LoggerMessage(
        EventId = 7320,
        Level = LogLevel.Warning,
        Message = "[exhaustive] model registry served no Anthropic models — per-run picker falls back to the configured model only")]
    private partial void LogModelRegistryEmpty();
}
