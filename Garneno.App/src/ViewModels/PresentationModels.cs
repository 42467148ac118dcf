using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using Garneno.Core.Analysis;
using Garneno.Core.Network;

namespace Garneno.App.ViewModels;

/// <summary>A small LILA chat shortcut shown on a finding's detail. Pure list data — the
/// caller supplies the action that runs the ask, so nothing here touches LLM or window
/// state.</summary>
public sealed class SuggestedQuestionItem
{
    public SuggestedQuestionItem(string text, Action ask)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(text);
        ArgumentNullException.ThrowIfNull(ask);
        Text = text;
        // The shortcut's command is always executable; any gating belongs to the supplied action.
        AskCommand = new RelayCommand(ask);
    }

    /// <summary>The question sent to LILA (also the chip's label).</summary>
    public string Text { get; }

    public IRelayCommand AskCommand { get; }

    /// <summary>Chip tooltip — constant, so not a bindable property.</summary>
    public string ToolTip { get; } =
        "Ask LILA this in chat — the finding's evidence and session context ride along.";
}

/// <summary>
/// View model item for ONE <see cref="SummaryHighlight"/> on the Summary tab.
///
/// The highlight record is read-only; this view model only reshapes it into
/// ready-to-render display strings plus the `[Fnnnn]` link that focuses the first
/// cited finding still present.
/// </summary>
public sealed partial class SummaryHighlightViewModel
{
    private readonly Action<string>? _focusFinding;
    private readonly string? _firstResolvableId;

    /// <param name="highlight">The highlight record to display.</param>
    /// <param name="isFindingPresent">Per-id availability check: the first cited id
    /// for which this returns true becomes the link target.</param>
    /// <param name="focusFinding">The evidence-focus callback a tapped link drives.</param>
    public SummaryHighlightViewModel(
        SummaryHighlight highlight,
        Func<string, bool>? isFindingPresent,
        Action<string>? focusFinding)
    {
        ArgumentNullException.ThrowIfNull(highlight);
        Highlight = highlight;
        _focusFinding = focusFinding;
        // With no availability check, no id resolves, so the item is built unlinked and its link
        // stays dimmed and disabled.
        if (isFindingPresent is not null)
        {
            foreach (var id in highlight.FindingIds)
            {
                // Ids are tried in cited order and only the first present one is kept; a highlight
                // with no cited ids, or none present, stays unlinked.
                if (isFindingPresent(id))
                {
                    _firstResolvableId = id;
                    break;
                }
            }
        }
    }

    public SummaryHighlight Highlight { get; }

    public string Category => Highlight.Category;

    public bool HasCategory => Highlight.Category.Length > 0;

    /// <summary>The highlight's scope as display text.</summary>
    public string ScopeDisplay
    {
        get
        {
            return Highlight.Scope switch
            {
                "one-source" => "one file",
                "multi-source" when Highlight.FindingIds.Count > 1
                    => string.Create(CultureInfo.InvariantCulture, $"{Highlight.FindingIds.Count} files"),
                "multi-source" => "multiple files",
                "cross-source" => "cross-source",
                "session" => "session",
                _ => Highlight.Scope,
            };
        }
    }

    public string What => Highlight.What;

    public string WhyInteresting => Highlight.WhyInteresting;

    /// <summary>
    /// The leading dash is only added when there is text, so an empty reason leaves no dangling
    /// separator after What.
    /// </summary>
    public string WhyDisplay => Highlight.WhyInteresting.Length == 0
        ? string.Empty
        : string.Create(CultureInfo.InvariantCulture, $" — {Highlight.WhyInteresting}");

    /// <summary>True iff at least one cited id resolved when this item was built.
    /// Bound to the footer link's availability.</summary>
    public bool IsLinked => _firstResolvableId is not null;

    /// <summary>The footer link's opacity (dim = not linked).</summary>
    public double LinkOpacity => IsLinked ? 1.0 : 0.55;

    /// <summary>
    /// The command's CanExecute reads IsLinked, which is fixed at construction, so an unlinked
    /// item's link stays disabled for the item's lifetime and no change notification is needed.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsLinked))]
    private void Focus()
    {
        // The null check repeats the CanExecute guard, so a direct Execute call on an unlinked
        // item does nothing.
        var id = _firstResolvableId;
        if (id is not null)
        {
            _focusFinding?.Invoke(id);
        }
    }
}

/// <summary>One detected interface row for the Syslog diagnostics sidebar. An
/// up-but-addressless row is still a useful fact, so empty address lists are shown
/// as "—" rather than a blank label. Built once from a
/// <see cref="NetworkInterfaceInfo"/>.</summary>
public sealed class SyslogInterfaceRow
{
    public SyslogInterfaceRow(NetworkInterfaceInfo iface)
    {
        ArgumentNullException.ThrowIfNull(iface);
        Name = iface.Name;
        StatusDisplay = iface.IsOperational ? "Up" : "Down";
        IPv4Display = JoinOrDash(iface.IPv4Addresses);
        IPv6Display = JoinOrDash(iface.IPv6Addresses);
    }

    public string Name { get; }
    public string StatusDisplay { get; }
    public string IPv4Display { get; }
    public string IPv6Display { get; }

    private static string JoinOrDash(IReadOnlyList<string> values) =>
        values.Count == 0 ? "—" : string.Join(", ", values);
}
