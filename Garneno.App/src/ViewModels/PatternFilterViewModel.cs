using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Garneno.Core.Models;

namespace Garneno.App.ViewModels;

/// <summary>
/// Pattern-filter state for the Templates page. Owns:
/// <list type="bullet">
/// <item>Severity / source chip selections.</item>
/// <item>Search text, regex mode, regex-validity flag.</item>
/// <item>Min-hit threshold slider.</item>
/// <item>Cross-source / source-unique override toggles.</item>
/// </list>
/// Emits <see cref="FilterChanged"/> whenever any field that affects
/// <see cref="Matches"/> changes, so the host VM can re-project the
/// filtered set.
/// </summary>
public sealed partial class PatternFilterViewModel : ObservableObject
{
    /// <summary>All known sources, in index order. Empty until the
    /// first <see cref="ResetSourceChips"/> call lands.</summary>
    public ObservableCollection<SourceFilterChip> SourceChips { get; } = new();

    /// <summary>Severity tiers from high to low, in the order the
    /// user reads the chips top-down.</summary>
    public ObservableCollection<SeverityFilterChip> SeverityChips { get; } = new()
    {
        new SeverityFilterChip(Severity.Critical, "Crit"),
        new SeverityFilterChip(Severity.Error,    "Err"),
        new SeverityFilterChip(Severity.Warning,  "Warn"),
        new SeverityFilterChip(Severity.Info,     "Info"),
        new SeverityFilterChip(Severity.Debug,    "Dbg"),
        new SeverityFilterChip(Severity.Trace,    "Trc"),
    };

    /// <summary>Raised when any chip / text / threshold field
    /// changes, OR when <see cref="ResetSourceChips"/> rebuilds
    /// the collection. Host VM subscribes and re-projects
    /// matching rows.</summary>
    public event EventHandler? FilterChanged;

    /// <summary>Rebuilds the source-chip set when the underlying
    /// process switches. Clears any prior selection — selection
    /// state shouldn't leak across runs.</summary>
    public void ResetSourceChips(IReadOnlyList<string> sourceLabels)
    {
        // Old chips are unsubscribed first, so discarded chips can no longer raise FilterChanged
        // after the rebuild.
        ArgumentNullException.ThrowIfNull(sourceLabels);
        foreach (var chip in SourceChips)
        {
            chip.SelectionChanged -= OnChipChanged;
        }
        SourceChips.Clear();
        for (var i = 0; i < sourceLabels.Count; i++)
        {
            // The chip index is the position in sourceLabels. SourceMatches relies on it lining up
            // with row.Coverage[i].
            var chip = new SourceFilterChip(i, sourceLabels[i]);
            chip.SelectionChanged += OnChipChanged;
            SourceChips.Add(chip);
        }
        // Removing the handler before adding it keeps exactly one subscription per severity chip,
        // however many times this runs.
        foreach (var chip in SeverityChips)
        {
            chip.SelectionChanged -= OnChipChanged;
            chip.SelectionChanged += OnChipChanged;
        }
        // Clear and Add do not raise FilterChanged themselves, so one notification is sent after
        // the rebuild is complete.
        FilterChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnChipChanged(object? sender, EventArgs e)
        => FilterChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>Tests whether <paramref name="row"/> passes every
    /// currently-active filter.</summary>
    /// <remarks>
    /// <para>Layered semantics, in order:</para>
    /// <list type="number">
    /// <item>Min-hits — drops rows below the slider threshold.</item>
    /// <item>Cross-source / source-unique overrides — when on,
    /// drop rows whose SourceCount doesn't match.</item>
    /// <item>Severity chips — all selected means no severity
    /// constraint; otherwise the row's severity chip must be
    /// selected.</item>
    /// <item>Source chips — no chips means no source constraint;
    /// otherwise the row must cover at least one selected source.</item>
    /// <item>Search text — plain or regex; a regex with an invalid
    /// pattern doesn't constrain, and a regex that times out
    /// counts as no-match.</item>
    /// </list>
    /// </remarks>
    public bool Matches(TemplateRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // MinHits starts at 1, so by default this step only drops rows with a Count below 1.
        if (row.Count < MinHits) return false;
        if (CrossSourceOnly && row.SourceCount < 2) return false;
        if (SourceUniqueOnly && row.SourceCount != 1) return false;
        if (!SeverityMatches(row)) return false;
        if (!SourceMatches(row)) return false;
        return TextMatches(row);
    }

    private bool SeverityMatches(TemplateRow row)
    {
        // The loop looks for any unselected severity chip. If none is found, every chip is
        // selected and severity imposes no constraint.
        var anySelected = false;
        foreach (var chip in SeverityChips)
        {
            if (!chip.IsSelected) { anySelected = true; break; }
        }
        if (!anySelected) return true;
        // Once severity constrains, a row without a severity never passes.
        if (row.SeverityRaw is not { } severity) return false;
        foreach (var chip in SeverityChips)
        {
            if (chip.Severity == severity) return chip.IsSelected;
        }
        // A severity that has no chip is treated as not selected.
        return false;
    }

    private bool SourceMatches(TemplateRow row)
    {
        if (SourceChips.Count == 0) return true;
        // Only selected chips count. Indices past the end of either SourceChips or row.Coverage
        // are ignored. With chips present, a row passes only if it covers at least one selected
        // index.
        for (var i = 0; i < SourceChips.Count && i < row.Coverage.Count; i++)
        {
            if (!SourceChips[i].IsSelected) continue;
            if (row.Coverage[i]) return true;
        }
        return false;
    }

    private bool TextMatches(TemplateRow row)
    {
        if (string.IsNullOrEmpty(SearchText)) return true;
        if (IsRegex)
        {
            // An invalid pattern would make Regex.IsMatch throw ArgumentException. Letting every
            // row through keeps the list populated while the user is still typing.
            if (IsRegexInvalid) return true;
            try
            {
                // The 50 ms limit applies to each row's match, which bounds the total cost at
                // roughly row count × 50 ms.
                return System.Text.RegularExpressions.Regex.IsMatch(
                    row.Pattern,
                    SearchText,
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase,
                    TimeSpan.FromMilliseconds(50));
            }
            catch (System.Text.RegularExpressions.RegexMatchTimeoutException)
            {
                // Pattern catastrophically backtracks against
                // the row text — graceful-degrade to no-match
                // rather than hanging the UI thread.
                return false;
            }
        }
        return row.Pattern.Contains(SearchText, StringComparison.OrdinalIgnoreCase);
    }

    private void RecomputeRegexValidity()
    {
        if (!IsRegex || string.IsNullOrEmpty(SearchText))
        {
            IsRegexInvalid = false;
            return;
        }
        try
        {
            // The instance is built only to check syntax. Bad syntax raises ArgumentException,
            // which is caught below.
            _ = new System.Text.RegularExpressions.Regex(
                SearchText,
                System.Text.RegularExpressions.RegexOptions.IgnoreCase,
                TimeSpan.FromSeconds(1));
            IsRegexInvalid = false;
        }
        catch (ArgumentException)
        {
            IsRegexInvalid = true;
        }
    }

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private bool _isRegex;

    [ObservableProperty]
    private bool _isRegexInvalid;

    [ObservableProperty]
    private int _minHits = 1;

    [ObservableProperty]
    private bool _crossSourceOnly;

    [ObservableProperty]
    private bool _sourceUniqueOnly;

    partial void OnSearchTextChanged(string value)
    {
        // Validity is recomputed before FilterChanged fires, so subscribers re-projecting rows see
        // the current IsRegexInvalid.
        RecomputeRegexValidity();
        FilterChanged?.Invoke(this, EventArgs.Empty);
    }

    partial void OnIsRegexChanged(bool value)
    {
        // Turning regex mode on or off can change whether the same text is valid.
        RecomputeRegexValidity();
        FilterChanged?.Invoke(this, EventArgs.Empty);
    }

    partial void OnMinHitsChanged(int value)
        => FilterChanged?.Invoke(this, EventArgs.Empty);

    partial void OnCrossSourceOnlyChanged(bool value)
    {
        // The two override toggles are mutually exclusive
        // ("only cross-source" vs "only one source"): turning
        // one on clears the other.
        if (value && SourceUniqueOnly) SourceUniqueOnly = false;
        // If this clears SourceUniqueOnly, that setter raises its own FilterChanged first, so
        // subscribers get two notifications.
        FilterChanged?.Invoke(this, EventArgs.Empty);
    }

    partial void OnSourceUniqueOnlyChanged(bool value)
    {
        if (value && CrossSourceOnly) CrossSourceOnly = false;
        FilterChanged?.Invoke(this, EventArgs.Empty);
    }
}
