using System.Collections.Generic;
using System.IO;
using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;
using Garneno.App.Services;

namespace Garneno.App.ViewModels;

/// <summary>
/// ViewModel for the Help window. Exposes a navigation list of user guide chapters and
/// provides the Markdown content for the currently selected chapter.
/// </summary>
public sealed class HelpWindowViewModel : ObservableObject
{
    /// <summary>
    /// Help chapters are read from the assembly that holds this type, so the Markdown files must be
    /// embedded there.
    /// </summary>
    private static readonly Assembly HelpAssembly = typeof(HelpWindowViewModel).Assembly;

    /// <summary>
    /// The user guide chapters, in reading order. Each item maps to an embedded Markdown file.
    /// </summary>
    public static IReadOnlyList<SettingsNavItem> NavItems { get; } =
    [
        new SettingsNavItem("GettingStarted", "Getting Started"),
        new SettingsNavItem("OpeningFiles", "Opening Files"),
        new SettingsNavItem("Findings", "Findings & Analysis"),
        new SettingsNavItem("ChatLila", "Chat (LILA)"),
        new SettingsNavItem("Timeline", "Timeline"),
        new SettingsNavItem("ReadingMode", "Reading Your Logs"),
        new SettingsNavItem("LogExplorer", "Log Explorer"),
        new SettingsNavItem("OsEventLogs", "OS Event Logs Analysis"),
        new SettingsNavItem("NetworkFlows", "Network Flows"),
        new SettingsNavItem("WindowsDump", "Windows Dump Analysis"),
        new SettingsNavItem("Templates", "Templates"),
        new SettingsNavItem("Projects", "Projects (.lila)"),
        new SettingsNavItem("Settings", "Settings Reference"),
        new SettingsNavItem("Shortcuts", "Keyboard Shortcuts"),
        new SettingsNavItem("About", "About Garneno for Veeam")
    ];

    /// <summary>
    /// Maps each nav key to its embedded resource Markdown filename.
    /// </summary>
    private static readonly Dictionary<string, string> FileNames = new(StringComparer.Ordinal)
    {
        ["GettingStarted"] = "getting-started.md",
        ["OpeningFiles"] = "opening-files.md",
        ["Findings"] = "findings.md",
        ["ChatLila"] = "chat-lila.md",
        ["Timeline"] = "timeline.md",
        ["ReadingMode"] = "reading-mode.md",
        ["LogExplorer"] = "log-explorer.md",
        ["OsEventLogs"] = "os-event-logs.md",
        ["NetworkFlows"] = "network-flows.md",
        ["WindowsDump"] = "windows-dump.md",
        ["Templates"] = "templates.md",
        ["Projects"] = "projects.md",
        ["Settings"] = "settings-reference.md",
        ["Shortcuts"] = "shortcuts.md",
        ["About"] = "about.md"
    };

    /// <summary>
    /// Null means nothing is selected; SelectedMarkdown then shows the GettingStarted chapter.
    /// </summary>
    private SettingsNavItem? _selectedNavItem;

    /// <summary>
    /// Gets or sets the currently selected navigation item.
    /// </summary>
    public SettingsNavItem? SelectedNavItem
    {
        get => _selectedNavItem;
        set
        {
            SetProperty(ref _selectedNavItem, value);
            // SelectedMarkdown is computed, so its change must be raised by hand. It is raised
            // even when the value did not change, which reloads the same chapter.
            OnPropertyChanged(nameof(SelectedMarkdown));
        }
    }

    /// <summary>
    /// Gets the Markdown content for the currently selected help chapter.
    /// Returns a fallback message if the resource is not found.
    /// </summary>
    public string SelectedMarkdown => LoadMarkdown(_selectedNavItem?.Key ?? "GettingStarted");

    /// <summary>
    /// Gets the application zoom controller, resolved from the service provider when one is
    /// registered, otherwise a new instance.
    /// </summary>
    public ZoomController Zoom { get; } =
        Program.Services?.GetService(typeof(ZoomController)) as ZoomController ?? new ZoomController(null);

    /// <summary>
    /// Initializes a new instance of the <see cref="HelpWindowViewModel"/> class
    /// with the first navigation item selected.
    /// </summary>
    public HelpWindowViewModel()
    {
        // Set on the field directly, so construction raises no change notifications.
        _selectedNavItem = NavItems[0];
    }

    private static string LoadMarkdown(string key)
    {
        // A key missing from FileNames yields a readable Markdown page instead of an exception.
        // NavItems keys must stay in step with this map.
        if (!FileNames.TryGetValue(key, out var fileName))
            return $"# Not Found\n\nHelp topic '{key}' could not be found.";

        // For example "getting-started.md" becomes "Garneno.App.help.getting-started.md". The
        // embedded resource names must match this prefix exactly.
        var resourceName = $"Garneno.App.help.{fileName}";
        using var stream = HelpAssembly.GetManifestResourceStream(resourceName);
        if (stream is null)
            return $"# Missing Resource\n\nCould not load `{resourceName}` from the assembly.";

        using var reader = new StreamReader(stream);
        // Nothing is cached, so the resource is read again every time SelectedMarkdown is read.
        return SubstituteTokens(reader.ReadToEnd());
    }

    /// <summary>
    /// Replaces the dynamic build tokens embedded in help Markdown with their current values.
    /// The help files refer to the running build as <c>{{version}}</c>.
    /// </summary>
    /// <param name="markdown">The raw chapter text as embedded in the assembly.</param>
    /// <returns>The chapter text with every known token replaced.</returns>
    internal static string SubstituteTokens(string markdown)
    {
        ArgumentNullException.ThrowIfNull(markdown);
        // Ordinal replacement of every occurrence. Any other double-brace text is left as written.
        return markdown.Replace("{{version}}", AppVersionInfo.Display, StringComparison.Ordinal);
    }
}
