/*
 * Holds the state for a test runner window: a fixed tree of test-namespace categories, the
 * selected category, result rows, pass/fail/skip counts and a text log. Static helpers find
 * compiled test assemblies relative to the app's base directory, preferring Debug to Release for
 * each one. They also decide whether an assembly should run for a given namespace filter, which
 * sends Veeam namespaces to their own assembly. The run commands currently reset the counters,
 * results and log, then write a notice. Changing the selected category clears the results and log.
 */
using System.Collections.ObjectModel;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Garneno.App.ViewModels;

public sealed partial class TestRunnerWindowViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Built once when the type is first used. BuildTree keeps the order of its flat table, so
    /// index 0 is the "All" node with a null prefix.
    /// </summary>
    public static IReadOnlyList<TestCategoryNavItem> CategoryTree { get; } = BuildTree();
    /// <summary>
    /// The Veeam category's prefix, and also the namespace that ShouldRunAssembly uses to keep
    /// Veeam filters away from Garneno.Tests.dll.
    /// </summary>
    private const string VeeamTestNamespaceRoot = "Garneno.Tests.Workflows.Veeam";
    /// <summary>
    /// When an assembly is named Garneno.Tests.Veeam.dll, ShouldRunAssembly tests the filter
    /// against these roots in both prefix directions.
    /// </summary>
    internal static readonly IReadOnlyList<string> VeeamAssemblyNamespaceRoots =
    [
        VeeamTestNamespaceRoot,
        "Garneno.Tests.App",
        "Garneno.Tests.SkuSplit",
        "Garneno.Tests.WireShape",
        "Garneno.Tests.Agent",
    ];
    /// <summary>
    /// Used only when the base directory's folder name does not start with "net".
    /// </summary>
    private const string CompiledTargetFrameworkFolder = "net10.0";

    /// <summary>
    /// Yields nodes depth-first with each parent before its children: Core, Parsing through
    /// Templates, then Agent.
    /// </summary>
    public static IEnumerable<TestCategoryNavItem> AllNodes => Flatten(CategoryTree);

    private static List<TestCategoryNavItem> BuildTree()
    {
        (string Id, string Label, string? NamespacePrefix, string? ParentId)[] flat =
        [
            ("All",                           "All Tests",   null,                               null),
            ("Core",                          "Core",        "Garneno.Tests.Core",              null),
            ("Core.Parsing",                  "Parsing",     "Garneno.Tests.Core.Parsing",      "Core"),
            ("Core.Entities",                 "Entities",    "Garneno.Tests.Core.Entities",     "Core"),
            ("Core.Sessions",                 "Sessions",    "Garneno.Tests.Core.Sessions",     "Core"),
            ("Core.Timeline",                 "Timeline",    "Garneno.Tests.Core.Timeline",     "Core"),
            ("Core.Templates",                "Templates",   "Garneno.Tests.Core.Templates",    "Core"),
            ("Agent",                         "Agent",       "Garneno.Tests.Agent",             null),
            ("Privacy",                       "Privacy",     "Garneno.Tests.Privacy",           null),
            ("Storage",                       "Storage",     "Garneno.Tests.Storage",           null),
            ("Export",                        "Export",      "Garneno.Tests.Export",            null),
            ("App",                           "App / UI",    "Garneno.Tests.App",               null),
            ("Workflows",                     "Workflows",   "Garneno.Tests.Workflows",         null),
            ("Workflows.GlobalProtect",       "GlobalProtect","Garneno.Tests.Workflows.GlobalProtect", "Workflows"),
            ("Workflows.Veeam",               "Veeam",       VeeamTestNamespaceRoot,             "Workflows"),
            ("Correlation",                   "Correlation", "Garneno.Tests.Correlation",       null),
            ("Integration",                   "Integration", "Garneno.Tests.Integration",       null),
        ];

        // Groups the rows by ParentId, with null as the key for roots. A key with no rows returns
        // an empty sequence, so leaves get an empty Children list and the recursion stops there.
        var byParent = flat.ToLookup(t => t.ParentId, StringComparer.Ordinal);
        // Each node's Children are the rows whose ParentId equals its Id, kept in table order.
        List<TestCategoryNavItem> Build(string? parentId)
            => byParent[parentId]
                .Select(t => new TestCategoryNavItem(t.Id, t.Label, t.NamespacePrefix, t.ParentId)
                {
                    Children = Build(t.Id),
                })
                .ToList();
        // The roots in order are All, Core, Agent, Privacy, Storage, Export, App, Workflows,
        // Correlation and Integration.
        return Build(null);
    }

    private static IEnumerable<TestCategoryNavItem> Flatten(IReadOnlyList<TestCategoryNavItem> nodes)
    {
        foreach (var n in nodes) { yield return n; foreach (var c in Flatten(n.Children)) yield return c; }
    }

    private readonly StringBuilder _outputBuilder = new();

    public ObservableCollection<TestResultRow> Results { get; } = [];

    /// <summary>
    /// Writes the notice at construction so the log is not blank when the window opens.
    /// </summary>
    public TestRunnerWindowViewModel()
    {
        AppendOutput(
            "Test Runner is a developer-mode feature; not available in Release builds.\n" +
            "Rebuild Garneno in Debug configuration to enable in-app test execution.\n");
    }

    /// <summary>
    /// Each path climbs five levels from the base directory, then descends into
    /// tests/&lt;project&gt;/bin/&lt;configuration&gt;/&lt;framework&gt;. Debug is listed before
    /// Release for each assembly, and FindTestAssemblyPaths relies on that order.
    /// </summary>
    internal static IReadOnlyList<string> TestAssemblyCandidatePaths()
    {
        string baseDir = AppContext.BaseDirectory;
        string targetFrameworkFolder = CurrentTargetFrameworkFolder();

        List<string> candidates =
        [
            Path.Combine(baseDir, "..", "..", "..", "..", "..", "tests", "Garneno.Tests", "bin", "Debug", targetFrameworkFolder, "Garneno.Tests.dll"),
            Path.Combine(baseDir, "..", "..", "..", "..", "..", "tests", "Garneno.Tests", "bin", "Release", targetFrameworkFolder, "Garneno.Tests.dll"),
            Path.Combine(baseDir, "..", "..", "..", "..", "..", "tests", "Garneno.Tests.Veeam", "bin", "Debug", targetFrameworkFolder, "Garneno.Tests.Veeam.dll"),
            Path.Combine(baseDir, "..", "..", "..", "..", "..", "tests", "Garneno.Tests.Veeam", "bin", "Release", targetFrameworkFolder, "Garneno.Tests.Veeam.dll"),
        ];
        // GetFullPath collapses the ".." segments, so File.Exists and the log see normal absolute
        // paths.
        return candidates
            .Select(Path.GetFullPath)
            .ToList();
    }

    private static string CurrentTargetFrameworkFolder()
    {
        // Without trimming, a base directory that ends in a separator would make GetFileName
        // return an empty string. For example, ".../bin/Debug/net10.0/" gives "net10.0".
        string folder = Path.GetFileName(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory));
        // A base directory ending in "publish" does not start with "net", so the compiled
        // "net10.0" folder is used instead.
        return folder.StartsWith("net", StringComparison.OrdinalIgnoreCase)
            ? folder
            : CompiledTargetFrameworkFolder;
    }

    /// <summary>
    /// The four candidates form two groups by file name. Each group keeps its first existing path,
    /// Debug before Release, and a group with neither file is dropped, so the result holds zero to
    /// two paths.
    /// </summary>
    internal static IReadOnlyList<string> FindTestAssemblyPaths()
    {
        // Prefer Debug over Release for each test assembly independently.
        return TestAssemblyCandidatePaths()
            .GroupBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.FirstOrDefault(File.Exists))
            .Where(path => path is not null)
            .Select(path => path!)
            .ToList();
    }

    internal static bool ShouldRunAssembly(string assemblyPath, string? namespaceFilter)
    {
        // A null filter means run everything, so every assembly qualifies.
        if (namespaceFilter is null)
            return true;

        string fileName = Path.GetFileName(assemblyPath);
        if (string.Equals(fileName, "Garneno.Tests.Veeam.dll", StringComparison.OrdinalIgnoreCase))
        {
            // A root matches when the filter lies beneath it or above it.
            // "Garneno.Tests.Workflows.Veeam.X" falls under the Veeam root, and
            // "Garneno.Tests.Workflows" is a prefix of it, so the Veeam assembly runs in both
            // cases. "Garneno.Tests.Core" matches no root and skips it.
            return VeeamAssemblyNamespaceRoots.Any(root =>
                namespaceFilter.StartsWith(root, StringComparison.Ordinal) ||
                root.StartsWith(namespaceFilter, StringComparison.Ordinal));
        }

        // Other assemblies run unless the filter is the Veeam root or lies beneath it.
        // "Garneno.Tests.Workflows" still runs Garneno.Tests.dll, but
        // "Garneno.Tests.Workflows.Veeam.X" skips it.
        return !namespaceFilter.StartsWith(VeeamTestNamespaceRoot, StringComparison.Ordinal);
    }

    /// <summary>
    /// The window starts on the "All Tests" node.
    /// </summary>
    private TestCategoryNavItem? _selectedCategory = CategoryTree[0];
    public TestCategoryNavItem? SelectedCategory
    {
        get => _selectedCategory;
        set
        {
            // SetProperty returns false when the value is unchanged, so choosing the same category
            // again keeps the current results and log.
            if (SetProperty(ref _selectedCategory, value))
            {
                Results.Clear();
                ClearOutput();
            }
        }
    }

    /// <summary>
    /// Rebuilt from the buffer on every read. AppendOutput and ClearOutput raise its change notice.
    /// </summary>
    public string OutputLog => _outputBuilder.ToString();
    public int TotalCount => Results.Count;

    /// <summary>
    /// A change re-evaluates all three commands, so the Run commands are disabled while Cancel is
    /// enabled and the reverse.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RunCategoryCommand))]
    [NotifyCanExecuteChangedFor(nameof(RunAllCommand))]
    [NotifyCanExecuteChangedFor(nameof(CancelCommand))]
    private bool _isRunning;

    [ObservableProperty] private int _passCount;
    [ObservableProperty] private int _failCount;
    [ObservableProperty] private int _skipCount;

    // ---- commands ------------------------------------------------------

    private bool CanRun() => !IsRunning;
    private bool CanCancel() => IsRunning;

    /// <summary>
    /// Passes the selected node's prefix. The "All" node's prefix is null, so running it behaves
    /// the same as RunAll.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task RunCategoryAsync() => await RunAsync(_selectedCategory?.NamespacePrefix).ConfigureAwait(false);

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task RunAllAsync() => await RunAsync(null).ConfigureAwait(false);

    [RelayCommand(CanExecute = nameof(CanCancel))]
    private void Cancel()
    {
        if (IsRunning)
            return;
    }

    // ---- execution -----------------------------------------------------

    private async Task RunAsync(string? namespaceFilter)
    {
        // The flag is raised first so both Run commands disable before the counters, results and
        // log are reset.
        IsRunning = true;
        // A chained assignment that sets all three counters to zero.
        PassCount = FailCount = SkipCount = 0;
        Results.Clear();
        ClearOutput();

        AppendOutput(
            "Test Runner is a developer-mode feature; not available in Release builds.\n" +
            "Rebuild Garneno in Debug configuration to enable in-app test execution.\n");
        IsRunning = false;

        // Awaits a task that has already completed, so the method finishes synchronously.
        await Task.CompletedTask.ConfigureAwait(false);
    }

    // ---- output log ----------------------------------------------------

    private void AppendOutput(string text)
    {
        _outputBuilder.Append(text);
        OnPropertyChanged(nameof(OutputLog));
    }

    private void ClearOutput()
    {
        // Clears the buffer and notifies OutputLog, so a bound view blanks at once.
        _outputBuilder.Clear();
        OnPropertyChanged(nameof(OutputLog));
    }

    public void Dispose() { }
}
