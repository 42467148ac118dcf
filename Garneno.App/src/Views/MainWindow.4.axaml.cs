/*
 * Handles the session-source list in the main window: it builds each source row in code and wires
 * that row's double-tap, context menu, checkbox and convert-button events to the view model. Menu
 * and flyout handlers act only when GetMenuMenuItemViewModel returns a source view model. The
 * timezone flow always selects the source first and then calls ShowTimezoneWindowAsync, which
 * reads ViewModel.SelectedSource. That method copies the sources and clock anchors into plain
 * dialog inputs, shows TimezoneDialog modally, and then either assigns the chosen segment's
 * timezone or clears the source's segment rules. The row template binds by property name, so every
 * binding resolves against whichever SessionSourceViewModel becomes the row's DataContext.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Garneno.App.Converters;
using Garneno.App.ViewModels;
using Garneno.Config;
using Garneno.Core;
using Garneno.Llm;
using Garneno.Privacy;
using Microsoft.Extensions.Logging.Abstractions;

namespace Garneno.App.Views;

public partial class MainWindow : Window
{
    private async void OnDeleteFromSourcesClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // When no view model is returned, the click does nothing.
        if (this.GetMenuMenuItemViewModel() is { } vm)
        {
            await ViewModel.DeleteFromSourcesAsync(vm);
        }
    }

    private async void OnOpenLogFileClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (this.GetMenuMenuItemViewModel() is { } vm)
        {
            await ViewModel.OpenSessionLogFileAsync(vm);
        }
    }

    private async void OnAssignTimezoneClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (this.GetMenuMenuItemViewModel() is not { } vm)
        {
            return;
        }

        // The selection is awaited first because ShowTimezoneWindowAsync works on
        // ViewModel.SelectedSource; otherwise the dialog could open for the previously selected
        // source.
        await ViewModel.SelectSourceViewAsync(vm);
        await ShowTimezoneWindowAsync();
    }

    /// <summary>
    /// Shows the TimezoneDialog with the current source's settings pre-loaded,
    /// then applies the result back to the source (assign timezone, update
    /// segment config, or clear both).
    /// </summary>
    private async Task ShowTimezoneWindowAsync()
    {
        // Without a selected source there is nothing to edit, so no dialog is shown.
        if (ViewModel.SelectedSource == null) return;

        // Every loaded source is copied into a SessionTimestampSource with its id, display name
        // and native timezone, so the dialog works on these snapshots rather than on the view
        // models.
        var allSources = ViewModel.Sources.Select(v => new SessionTimestampSource
        {
            Id = v.Id,
            DisplayName = v.DisplayName,
            NativeTimeZoneId = v.NativeTimeZoneId,
        }).ToList();

        var current = new SessionTimestampSource
        {
            Id = ViewModel.SelectedSource.Id,
            DisplayName = ViewModel.SelectedSource.DisplayName,
            NativeTimeZoneId = ViewModel.SelectedSource.NativeTimeZoneId,
        };

        // A null CurrentClockAnchors gives the dialog an empty list; otherwise ToList hands it a
        // new list holding the same anchors.
        var segConfig = new SegmentedSourceConfig
        {
            ClockAnchors = ViewModel.CurrentClockAnchors?.ToList()
                           ?? new List<ClockAnchor>(),
        };

        var dialog = new TimezoneDialog(allSources, current, segConfig);
        // ShowDialog waits until the dialog closes; a false result, such as a cancel, skips every
        // change below.
        var result = await dialog.ShowDialog<bool>(this);

        if (result)
        {
            // vm is read once here, so the assignment or clearing below targets the source that
            // was selected when the dialog closed.
            var vm = ViewModel.SelectedSource;

            // Clock anchors (edits + deletes) — persisted via SegmentedSourceConfig notify.
            ViewModel.SegmentedConfigControl?.Notify();

            // A selected segment means a mapping was chosen; without one, the source is treated as
            // uniform and its segment rules are cleared.
            if (dialog.SelectedSegment != null)
            {
                // User applied a timezone mapping to the selected segment
                var seg = dialog.SelectedSegment;
                // A segment with no TimeZoneId assigns and logs nothing; only the config notify
                // below runs for it.
                if (seg.TimeZoneId != null)
                {
                    await ViewModel.AssignTimezoneAsync(vm, seg.TimeZoneId);
                    ViewModel.LogSegmentTimezonePersisted(seg);
                }
                ViewModel.SegmentedConfigControl?.Notify();
            }
            else
            {
                // No specific mapping: the source is uniform, so clear any segment rules for it.
                await ViewModel.ClearSourceSegmentRulesAsync(vm);
            }
        }
    }

    private async void OnAddFilesClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // GetTopLevel returns null for a control outside a visual tree, and in that case the
        // handler ends before any picker opens.
        var storage = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (storage is null)
        {
            return;
        }

        // The log/capture filter is listed first, so it is the default, while the All entry still
        // lets any file be picked.
        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            AllowMultiple = true,
            Title = "Add log files",
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Log and capture files")
                {
                    Patterns = new[]
                    {
                        "*.log", "*.txt", "*.gz", "*.xz", "*.bz2",
                        "*.mcap",
                        "*.pcapng", "*.pcap", "*.cap",
                    },
                },
                FilePickerFileTypes.All,
            },
        });

        // TryGetLocalPath yields null for non-local items; those and blank paths are dropped, and
        // a cancelled picker leaves an empty array.
        var paths = files
            .Select(f => f.TryGetLocalPath())
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .ToArray();

        // The null-forgiving operator is sound here because the Where above removed null paths.
        await ViewModel.LoadPathsAsync(paths!);
        // Visibility is refreshed after loading because the set of sources has changed.
        UpdateDataGridVisibility();
    }

    private async void OnLoadMoreClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        await ViewModel.LoadMoreAsync();
    }

    private void OnNextBundleCheckChanged(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is CheckBox cb && cb.DataContext is SessionSourceViewModel vm)
        {
            // An indeterminate checkbox (IsChecked null) counts as not included.
            vm.IsIncludedInNextBundle = cb.IsChecked ?? false;
            // The output preview and grid visibility are recomputed after each toggle so they
            // follow the new inclusion state.
            ViewModel.UpdateIncludedOutputPreview();
            UpdateDataGridVisibility();
        }
    }

    private void OnContextMenuOpened(object? sender, System.EventArgs e)
    {
        // The lookup runs only while the flyout is actually open, and its result is discarded.
        if (sender is Control { ContextFlyout: { } flyout } && flyout.IsOpen)
            this.GetMenuMenuItemViewModel();
    }

    private async void OnSourceRowDoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        // Double-click a source row to edit its timezone
        if (sender is Border border && border.DataContext is SessionSourceViewModel vm)
        {
            // The selection is awaited first, so the dialog opens on the double-tapped row.
            await ViewModel.SelectSourceViewAsync(vm);
            await ShowTimezoneWindowAsync();
        }
    }

    private void OnSourceRowFlyoutOpening(object? sender, System.EventArgs e)
    {
        if (this.GetMenuMenuItemViewModel() is not { } vm)
        {
            return;
        }

        // The selection is started but not awaited, so the flyout opens without waiting for it to
        // finish.
        _ = ViewModel.SelectSourceViewAsync(vm);
    }

    /// <summary>
    /// Builds one row of the session source list: name, stage chips, editcap
    /// conversion, timestamp drift badge, format and confidence lines.
    /// </summary>
    private Control BuildSourceRowTemplate()
    {
        // Alpha is 0, so the fill is transparent, but a set background still makes the padded area
        // hit-testable for double-tap and right-click, unlike a null background.
        var row = new Border
        {
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            Padding = new Thickness(8, 6, 8, 6),
            Margin = new Thickness(0, 0, 0, 4),
            CornerRadius = new CornerRadius(6),
        };
        // Direct plus Bubble lets the handler receive taps raised on the border itself and taps
        // bubbling up from its text children.
        row.AddHandler(InputElement.DoubleTappedEvent, OnSourceRowDoubleTapped, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        row.Bind(ToolTip.TipProperty, new Binding("FilePath"));

        // Each row gets its own flyout, and its Opening handler selects that row's source before a
        // menu item is chosen.
        var flyout = new MenuFlyout();
        flyout.Opening += OnSourceRowFlyoutOpening;

        // The underscore marks the access key letter in the header.
        var openLogFileItem = new MenuItem { Header = "_Read this file" };
        AutomationProperties.SetAutomationId(openLogFileItem, "session.openLogFile");
        // Enabled state and tooltip come from the row's view model, so the item greys out when the
        // file cannot be opened.
        openLogFileItem.Bind(InputElement.IsEnabledProperty, new Binding("CanOpenLogFile"));
        openLogFileItem.Bind(ToolTip.TipProperty, new Binding("OpenLogFileToolTip"));
        openLogFileItem.Click += OnOpenLogFileClick;
        flyout.Items.Add(openLogFileItem);

        var assignTimezoneItem = new MenuItem { Header = "Assign _Timezone…" };
        AutomationProperties.SetAutomationId(assignTimezoneItem, "session.assignTimezone");
        assignTimezoneItem.Click += OnAssignTimezoneClick;
        flyout.Items.Add(assignTimezoneItem);

        row.ContextFlyout = flyout;

        var content = new StackPanel { Spacing = 3 };
        row.Child = content;

        var nameText = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        content.Children.Add(nameText);

        var stages = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        stages.Bind(Visual.IsVisibleProperty, new Binding("ShowStagePipeline"));
        // The first argument is the visible label and the second is the property prefix; for
        // example, "Ai" binds AiStageActive, AiStageComplete, AiStageSkipped, AiStageFailed and
        // AiStageToolTip.
        stages.Children.Add(BuildStageChip("Read", "Read"));
        stages.Children.Add(BuildStageChip("Type", "Type"));
        stages.Children.Add(BuildStageChip("AI", "Ai"));
        content.Children.Add(stages);

        var convertButton = new Button
        {
            Content = "Convert with Wireshark's editcap",
            FontSize = 10,
            Padding = new Thickness(8, 3, 8, 3),
            CornerRadius = new CornerRadius(4),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        AutomationProperties.SetAutomationId(convertButton, "session.convertNetScalerTrace");
        // The button shows only while CanConvertNetScalerTrace is true, so it appears only for
        // sources where conversion applies.
        convertButton.Bind(Visual.IsVisibleProperty, new Binding("CanConvertNetScalerTrace"));
        convertButton.Click += OnConvertNetScalerEditcapClick;
        // DynamicResourceExtension keeps these brushes in step with resource changes, such as a
        // theme switch, instead of fixing them at build time.
        convertButton.Bind(Button.ForegroundProperty, new DynamicResourceExtension("GarnenoCtaForegroundBrush"));
        convertButton.Bind(Button.BackgroundProperty, new DynamicResourceExtension("GarnenoCtaBrush"));
        ToolTip.SetTip(convertButton, "Runs your Wireshark install's editcap locally to convert this native NetScaler trace to pcap, then loads the result.");
        content.Children.Add(convertButton);

        // The indeterminate bar and caption show while IsConvertingNetScalerTrace is true.
        var converting = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        converting.Bind(Visual.IsVisibleProperty, new Binding("IsConvertingNetScalerTrace"));
        converting.Children.Add(new ProgressBar
        {
            IsIndeterminate = true,
            Width = 70,
            Height = 4,
            VerticalAlignment = VerticalAlignment.Center,
        });
        converting.Children.Add(new TextBlock
        {
            Text = "Converting with editcap…",
            FontSize = 9,
            Opacity = 0.75,
            VerticalAlignment = VerticalAlignment.Center,
        });
        content.Children.Add(converting);

        var driftBadge = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(5, 1, 5, 1),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // The badge is hidden unless HasTimestampDrift is true, and it uses the error badge
        // brushes.
        driftBadge.Bind(Visual.IsVisibleProperty, new Binding("HasTimestampDrift"));
        driftBadge.Bind(Border.BackgroundProperty, new DynamicResourceExtension("GarnenoErrorBadgeBrush"));
        ToolTip.SetTip(driftBadge, "Timestamps are out of sync with the session window. Verify clock configuration before correlating.");
        var driftText = new TextBlock
        {
            Text = "⚠ Timestamp drift",
            FontSize = 9,
            FontWeight = FontWeight.SemiBold,
        };
        driftText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("GarnenoErrorBadgeForegroundBrush"));
        driftBadge.Child = driftText;
        content.Children.Add(driftBadge);

        var formatText = new TextBlock
        {
            FontSize = 10,
            Opacity = 0.85,
            TextWrapping = TextWrapping.Wrap,
        };
        formatText.Bind(TextBlock.TextProperty, new Binding("DetectedFormatText"));
        // The text colour follows DetectedFormatConfidenceTier through the converter, so the
        // format line is tinted by how sure the detection was.
        formatText.Bind(TextBlock.ForegroundProperty, new Binding("DetectedFormatConfidenceTier")
        {
            Converter = ConfidenceTierToBrushConverter.Instance,
        });
        content.Children.Add(formatText);

        var lineCountRun = new Run();
        lineCountRun.Bind(Run.TextProperty, new Binding("LineCountText"));
        var fileSizeRun = new Run();
        fileSizeRun.Bind(Run.TextProperty, new Binding("FileSizeText"));
        // The inlines render the line count, then the fixed " lines · " run, then the file size,
        // and both counts update through their Run bindings.
        var sizeText = new TextBlock
        {
            FontSize = 10,
            Opacity = 0.45,
            Inlines = new InlineCollection
            {
                lineCountRun,
                " ",
                new Run { Text = " lines · " },
                " ",
                fileSizeRun,
            },
        };
        content.Children.Add(sizeText);

        var confidence = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3 };
        // One tooltip covers the whole confidence line, both the bold tier-coloured label and the
        // faint detail text.
        confidence.Bind(ToolTip.TipProperty, new Binding("ConfidenceToolTip"));
        var confidenceLabel = new TextBlock
        {
            FontSize = 10,
            Opacity = 0.95,
            FontWeight = FontWeight.Bold,
        };
        confidenceLabel.Bind(TextBlock.TextProperty, new Binding("ConfidenceLabel"));
        confidenceLabel.Bind(TextBlock.ForegroundProperty, new Binding("ConfidenceTier")
        {
            Converter = ConfidenceTierToBrushConverter.Instance,
        });
        confidence.Children.Add(confidenceLabel);
        var confidenceDetail = new TextBlock
        {
            FontSize = 10,
            Opacity = 0.4,
            TextWrapping = TextWrapping.Wrap,
        };
        confidenceDetail.Bind(TextBlock.TextProperty, new Binding("ConfidenceDetail"));
        confidence.Children.Add(confidenceDetail);
        content.Children.Add(confidence);

        // Only the root border is returned; its bindings resolve once the list assigns a source
        // view model as DataContext.
        return row;
    }

    /// <summary>
    /// Each binding toggles a style class on the chip from a boolean on the view model, so styles
    /// can target active, complete, skipped and failed chips separately.
    /// </summary>
    private static Border BuildStageChip(string label, string stage)
    {
        var chip = new Border();
        chip.Classes.Add("stage-chip");
        chip.BindClass("active", new Binding($"{stage}StageActive"), null!);
        chip.BindClass("complete", new Binding($"{stage}StageComplete"), null!);
        chip.BindClass("stage-skipped", new Binding($"{stage}StageSkipped"), null!);
        chip.BindClass("stage-failed", new Binding($"{stage}StageFailed"), null!);
        chip.Bind(ToolTip.TipProperty, new Binding($"{stage}StageToolTip"));

        var parts = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        // Each mark is bound to its own flag; for stage "Read", the check mark shows only while
        // ReadStageComplete is true.
        parts.Children.Add(BuildStageMark("✓", $"{stage}StageComplete"));
        parts.Children.Add(BuildStageMark("⚠", $"{stage}StageSkipped"));
        parts.Children.Add(BuildStageMark("✗", $"{stage}StageFailed"));
        parts.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 9,
            FontWeight = FontWeight.SemiBold,
        });
        chip.Child = parts;
        return chip;
    }

    private static TextBlock BuildStageMark(string mark, string visibleWhen)
    {
        var text = new TextBlock
        {
            Text = mark,
            FontSize = 9,
            FontWeight = FontWeight.Bold,
        };
        // Visibility is bound to the property named by visibleWhen, resolved against the row's
        // DataContext.
        text.Bind(Visual.IsVisibleProperty, new Binding(visibleWhen));
        return text;
    }
}
