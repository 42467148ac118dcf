/*
 * Builds the log explorer panel's visual tree in code and binds every control by property path to
 * the inherited DataContext. A scrollable header holds the toolbar, source filters, presets, a
 * filter summary and message lines. Row 1 stacks three list boxes and a data grid, each bound to
 * DisplayedLines and a two-way SelectedLine, with visibility bound to a per-mode flag. Row 2 holds
 * a note editor for the selected line. Named controls are registered as they are created, and the
 * scope is attached and completed last.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Garneno.App.ViewModels;
using Garneno.Workflows;

namespace Garneno.App.Views;

public partial class LogExplorerPanel : UserControl
{
    /// <summary>
    /// Each field is assigned in InitializeComponent and registered in the name scope under the
    /// same name, so name lookups and field access reach the same control.
    /// </summary>
    internal TextBox SearchBox = null!;
    internal ListBox RawLinesList = null!;
    internal ListBox FilteredLinesList = null!;
    internal DataGrid TabularLinesGrid = null!;
    internal ListBox InterleavedLinesList = null!;

    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        Resources.Add("LineActionsFlyout", BuildLineActionsFlyout());

        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        Content = root;

        var header = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Margin = new Thickness(0, 0, 0, 8),
        };
        Grid.SetRow(header, 0);
        root.Children.Add(header);

        var headerStack = new StackPanel();
        header.Content = headerStack;

        var toolbar = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 4),
        };
        headerStack.Children.Add(toolbar);

        var sourceCombo = new ComboBox
        {
            MinWidth = 150,
            Margin = new Thickness(0, 0, 8, 4),
            VerticalAlignment = VerticalAlignment.Center,
        };
        sourceCombo.Bind(ItemsControl.ItemsSourceProperty, new Binding("SourceFiles"));
        sourceCombo.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("SelectedSourceFileIndex"));
        toolbar.Children.Add(sourceCombo);

        SearchBox = new TextBox
        {
            Name = "SearchBox",
            Watermark = "Search…",
            Width = 200,
            Margin = new Thickness(0, 0, 4, 4),
            VerticalAlignment = VerticalAlignment.Center,
        };
        SearchBox.Bind(TextBox.TextProperty, new Binding("SearchText"));
        nameScope.Register("SearchBox", SearchBox);
        toolbar.Children.Add(SearchBox);

        var regexToggle = new CheckBox
        {
            Content = "Regex",
            Margin = new Thickness(0, 0, 4, 4),
            VerticalAlignment = VerticalAlignment.Center,
        };
        regexToggle.Bind(ToggleButton.IsCheckedProperty, new Binding("UseRegex"));
        toolbar.Children.Add(regexToggle);

        toolbar.Children.Add(CreateCommandButton("Apply", "explorer.applyFilter", "ApplyFilterCommand",
            new Thickness(10, 4, 10, 4), new Thickness(0, 0, 4, 4)));

        var resetButton = CreateCommandButton("Reset", "explorer.resetFilters", "ResetFiltersCommand",
            new Thickness(10, 4, 10, 4), new Thickness(0, 0, 12, 4));
        ToolTip.SetTip(resetButton, "Clear search, restore all severity toggles, and reset the source filter — one click back to 'show everything'");
        toolbar.Children.Add(resetButton);

        toolbar.Children.Add(CreateViewModeButton("Raw", "explorer.viewMode.raw", LogViewMode.Raw, new Thickness(0, 0, 2, 4)));
        toolbar.Children.Add(CreateViewModeButton("Filtered", "explorer.viewMode.filtered", LogViewMode.Filtered, new Thickness(0, 0, 2, 4)));
        toolbar.Children.Add(CreateViewModeButton("Tabular", "explorer.viewMode.tabular", LogViewMode.Tabular, new Thickness(0, 0, 2, 4)));
        toolbar.Children.Add(CreateViewModeButton("Interleaved", "explorer.viewMode.interleaved", LogViewMode.Interleaved, new Thickness(0, 0, 12, 4)));

        var jumpBox = new TextBox
        {
            Watermark = "Jump to time (UTC)…",
            Width = 170,
            Margin = new Thickness(0, 0, 4, 4),
            VerticalAlignment = VerticalAlignment.Center,
        };
        jumpBox.Bind(TextBox.TextProperty, new Binding("SearchTimeText"));
        jumpBox.Bind(IsVisibleProperty, new Binding("IsInterleavedMode"));
        jumpBox.AddHandler(KeyDownEvent, OnJumpToTimeKeyDown, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        toolbar.Children.Add(jumpBox);

        var goButton = CreateCommandButton("Go", "explorer.jumpToTime", "JumpToSearchTimeCommand",
            new Thickness(8, 4, 8, 4), new Thickness(0, 0, 12, 4));
        goButton.Bind(IsVisibleProperty, new Binding("IsInterleavedMode"));
        ToolTip.SetTip(goButton, "Jump to the first line at or after this UTC time.");
        toolbar.Children.Add(goButton);

        toolbar.Children.Add(CreateLevelToggle("Err", "ShowErrors", "Show Error / Critical", new Thickness(0, 0, 4, 4)));
        toolbar.Children.Add(CreateLevelToggle("Warn", "ShowWarnings", "Show Warn", new Thickness(0, 0, 4, 4)));
        toolbar.Children.Add(CreateLevelToggle("Info", "ShowInfo", "Show Info", new Thickness(0, 0, 4, 4)));
        toolbar.Children.Add(CreateLevelToggle("Dbg", "ShowDebug", "Show Debug", new Thickness(0, 0, 4, 4)));
        toolbar.Children.Add(CreateLevelToggle("Trc", "ShowTrace", "Show Trace", new Thickness(0, 0, 4, 4)));
        toolbar.Children.Add(CreateLevelToggle("?", "ShowUnknown", "Show lines with no detected severity", new Thickness(0, 0, 12, 4)));

        toolbar.Children.Add(CreateCommandButton("Export CSV…", "explorer.exportCsv", "ExportCsvCommand",
            new Thickness(10, 4, 10, 4), new Thickness(0, 0, 8, 4)));

        var countText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 4),
            FontSize = 11,
            Opacity = 0.6,
        };
        var visibleCountRun = new Run();
        visibleCountRun.Bind(Run.TextProperty, new Binding("VisibleLineCount"));
        countText.Inlines!.Add(visibleCountRun);
        countText.Inlines.Add(" ");
        countText.Inlines.Add(new Run { Text = " / " });
        countText.Inlines.Add(" ");
        var totalCountRun = new Run();
        totalCountRun.Bind(Run.TextProperty, new Binding("TotalLineCount"));
        countText.Inlines.Add(totalCountRun);
        countText.Inlines.Add(" ");
        countText.Inlines.Add(new Run { Text = " lines" });
        toolbar.Children.Add(countText);

        var sourceFilters = new ItemsControl
        {
            Margin = new Thickness(0, 0, 0, 4),
            ItemsPanel = new FuncTemplate<Panel?>(BuildSourceFiltersPanel),
            ItemTemplate = new FuncDataTemplate<SourceFilterItem>(BuildSourceFilterItem),
        };
        sourceFilters.Bind(ItemsControl.ItemsSourceProperty, new Binding("SourceFilters"));
        sourceFilters.Bind(IsVisibleProperty, new Binding("HasMultipleSources"));
        headerStack.Children.Add(sourceFilters);

        var presets = new ItemsControl
        {
            Margin = new Thickness(0, 0, 0, 4),
            ItemsPanel = new FuncTemplate<Panel?>(BuildPresetsPanel),
            ItemTemplate = new FuncDataTemplate<FilterPreset>(BuildPresetItem),
        };
        presets.Bind(ItemsControl.ItemsSourceProperty, new Binding("FilterPresets"));
        presets.Bind(IsVisibleProperty, new Binding("HasFilterPresets"));
        headerStack.Children.Add(presets);

        var summaryText = new TextBlock
        {
            FontSize = 11,
            Opacity = 0.75,
            Margin = new Thickness(0, 2, 0, 4),
        };
        summaryText.Bind(TextBlock.TextProperty, new Binding("FilterSummary"));
        summaryText.Bind(IsVisibleProperty, new Binding("HasFilterSummary"));
        headerStack.Children.Add(summaryText);

        headerStack.Children.Add(CreateStatusText("StatusMessage", new Binding("HasStatusMessage")));

        var errorText = CreateStatusText("ErrorMessage", new Binding("HasError"));
        errorText.Bind(TextBlock.ForegroundProperty, errorText.GetResourceObservable("GarnenoErrorForegroundBrush"));
        headerStack.Children.Add(errorText);

        headerStack.Children.Add(CreateStatusText("InfoMessage",
            new Binding("InfoMessage") { Converter = StringConverters.IsNotNullOrEmpty }));
        headerStack.Children.Add(CreateStatusText("HintMessage",
            new Binding("HintMessage") { Converter = StringConverters.IsNotNullOrEmpty }));

        RawLinesList = CreateLinesList("RawLinesList", "IsRawMode", BuildRawLineItem);
        nameScope.Register("RawLinesList", RawLinesList);
        root.Children.Add(RawLinesList);

        FilteredLinesList = CreateLinesList("FilteredLinesList", "IsFilteredMode", BuildFilteredLineItem);
        nameScope.Register("FilteredLinesList", FilteredLinesList);
        root.Children.Add(FilteredLinesList);

        TabularLinesGrid = new DataGrid
        {
            Name = "TabularLinesGrid",
            IsReadOnly = true,
            CanUserResizeColumns = true,
            CanUserSortColumns = true,
            CanUserReorderColumns = true,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            AutoGenerateColumns = false,
            SelectionMode = DataGridSelectionMode.Single,
        };
        Grid.SetRow(TabularLinesGrid, 1);
        TabularLinesGrid.Bind(IsVisibleProperty, new Binding("IsTabularMode"));
        TabularLinesGrid.Bind(DataGrid.ItemsSourceProperty, new Binding("DisplayedLines"));
        TabularLinesGrid.Bind(DataGrid.SelectedItemProperty, new Binding("SelectedLine") { Mode = BindingMode.TwoWay });

        var lineActions = new MenuFlyout();
        lineActions.Items.Add(CreateLineActionItem("✨ Tell me more about this event", "explorer.explainLine", "ExplainLineCommand"));
        var investigateItem = CreateLineActionItem("💬 Investigate in chat", "explorer.investigateLine", "InvestigateLineCommand");
        ToolTip.SetTip(investigateItem, "Continue this line in LILA chat — the surrounding lines ride along as context");
        lineActions.Items.Add(investigateItem);
        lineActions.Items.Add(CreateLineActionItem("📋 Copy line", "explorer.copyLine", "CopyLineCommand"));
        TabularLinesGrid.ContextFlyout = lineActions;

        TabularLinesGrid.Columns.Add(CreateTextColumn("Line#", "LineNumber", new DataGridLength(60)));
        TabularLinesGrid.Columns.Add(CreateTextColumn("Timestamp", "Timestamp", new DataGridLength(175)));
        TabularLinesGrid.Columns.Add(CreateTextColumn("Level", "Level", new DataGridLength(65)));
        TabularLinesGrid.Columns.Add(CreateTextColumn("Source", "Source", new DataGridLength(130)));
        TabularLinesGrid.Columns.Add(CreateTextColumn("Template", "Template", new DataGridLength(80)));
        TabularLinesGrid.Columns.Add(CreateTextColumn("Message", "Message", new DataGridLength(1, DataGridLengthUnitType.Star)));
        TabularLinesGrid.Columns.Add(CreateTextColumn("Note", "Note", new DataGridLength(160)));

        nameScope.Register("TabularLinesGrid", TabularLinesGrid);
        root.Children.Add(TabularLinesGrid);

        InterleavedLinesList = CreateLinesList("InterleavedLinesList", "IsInterleavedMode", BuildInterleavedLineItem);
        nameScope.Register("InterleavedLinesList", InterleavedLinesList);
        root.Children.Add(InterleavedLinesList);

        var notePanel = new Border
        {
            Margin = new Thickness(0, 6, 0, 0),
            Padding = new Thickness(8, 6, 8, 6),
            CornerRadius = new CornerRadius(6),
        };
        Grid.SetRow(notePanel, 2);
        notePanel.Bind(IsVisibleProperty, new Binding("HasSelectedLine"));
        root.Children.Add(notePanel);

        var noteGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto") };
        notePanel.Child = noteGrid;

        var noteTitle = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            Opacity = 0.7,
            Margin = new Thickness(0, 0, 0, 4),
        };
        Grid.SetRow(noteTitle, 0);
        noteTitle.Inlines!.Add(new Run { Text = "Note for line " });
        noteTitle.Inlines.Add(" ");
        var lineNumberRun = new Run();
        lineNumberRun.Bind(Run.TextProperty, new Binding("SelectedLine.LineNumber"));
        noteTitle.Inlines.Add(lineNumberRun);
        noteGrid.Children.Add(noteTitle);

        var noteBox = new TextBox
        {
            Watermark = "Add a note about this line…",
            AcceptsReturn = true,
            MaxLines = 4,
            MinHeight = 60,
            Padding = new Thickness(8, 6, 8, 6),
        };
        Grid.SetRow(noteBox, 1);
        noteBox.Bind(TextBox.TextProperty, new Binding("SelectedLineNote"));
        noteGrid.Children.Add(noteBox);

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    private static Button CreateCommandButton(string text, string automationId, string commandPath, Thickness padding, Thickness margin)
    {
        var button = new Button
        {
            Content = text,
            Padding = padding,
            Margin = margin,
            VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetAutomationId(button, automationId);
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        return button;
    }

    /// <summary>
    /// All four view-mode buttons share SetViewModeCommand and differ only in the parameter; for
    /// example, the Tabular button executes it with LogViewMode.Tabular.
    /// </summary>
    private static Button CreateViewModeButton(string text, string automationId, LogViewMode mode, Thickness margin)
    {
        var button = CreateCommandButton(text, automationId, "SetViewModeCommand", new Thickness(8, 4, 8, 4), margin);
        button.CommandParameter = mode;
        return button;
    }

    private static CheckBox CreateLevelToggle(string text, string path, string tip, Thickness margin)
    {
        var toggle = new CheckBox
        {
            Content = text,
            Margin = margin,
            VerticalAlignment = VerticalAlignment.Center,
        };
        toggle.Bind(ToggleButton.IsCheckedProperty, new Binding(path));
        ToolTip.SetTip(toggle, tip);
        return toggle;
    }

    /// <summary>
    /// The caller supplies the visibility binding, so it can be a plain flag path or a string path
    /// run through IsNotNullOrEmpty.
    /// </summary>
    private static TextBlock CreateStatusText(string textPath, Binding visibility)
    {
        var text = new TextBlock
        {
            FontSize = 12,
            Margin = new Thickness(0, 2, 0, 4),
            TextWrapping = TextWrapping.Wrap,
        };
        text.Bind(TextBlock.TextProperty, new Binding(textPath));
        text.Bind(IsVisibleProperty, visibility);
        return text;
    }

    /// <summary>
    /// Every list shares DisplayedLines and the two-way SelectedLine with the grid, so a selection
    /// made in one view drives the note panel and the line actions.
    /// </summary>
    private static ListBox CreateLinesList(string name, string visiblePath, Func<LogLineRow, INameScope, Control?> buildItem)
    {
        var list = new ListBox
        {
            Name = name,
            SelectionMode = SelectionMode.Single,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            ItemTemplate = new FuncDataTemplate<LogLineRow>(buildItem),
        };
        Grid.SetRow(list, 1);
        list.Bind(IsVisibleProperty, new Binding(visiblePath));
        list.Bind(ItemsControl.ItemsSourceProperty, new Binding("DisplayedLines"));
        list.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedLine") { Mode = BindingMode.TwoWay });
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Auto);
        ScrollViewer.SetVerticalScrollBarVisibility(list, ScrollBarVisibility.Auto);
        return list;
    }

    /// <summary>
    /// The command parameter is bound to SelectedLine, so the command receives the row selected
    /// when the item is invoked.
    /// </summary>
    private static MenuItem CreateLineActionItem(string header, string automationId, string commandPath)
    {
        var item = new MenuItem { Header = header };
        AutomationProperties.SetAutomationId(item, automationId);
        item.Bind(MenuItem.CommandProperty, new Binding(commandPath));
        item.Bind(MenuItem.CommandParameterProperty, new Binding("SelectedLine"));
        return item;
    }

    private static DataGridTextColumn CreateTextColumn(string header, string path, DataGridLength width)
    {
        return new DataGridTextColumn
        {
            Header = header,
            Binding = new Binding(path),
            Width = width,
            IsReadOnly = true,
        };
    }

    /// <summary>
    /// Enter runs the same command as the Go button, with a null parameter. Enter is marked handled
    /// even when DataContext is not the view model; other keys pass through.
    /// </summary>
    private void OnJumpToTimeKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        if (DataContext is LogExplorerViewModel vm)
            vm.JumpToSearchTimeCommand.Execute(null);
        e.Handled = true;
    }
}
