using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garneno.Core.Models;

namespace Garneno.App.ViewModels;

/// <summary>
/// One row in the Templates list. Source coverage is precomputed for
/// each row's <see cref="Coverage"/> flags. Argus rarity and anomaly scores
/// are per-row scalars.
/// </summary>
public sealed record TemplateRow(
    int Rank,
    int Id,
    string Pattern,
    int Count,
    string SeverityDisplay,
    Severity? SeverityRaw,
    int SourceCount,
    int TotalSourceCount,
    IReadOnlyList<bool> Coverage,
    IReadOnlyList<string> SourceLabels,
    IReadOnlyList<int> CountBySource,
    double RarityScore,
    double AnomalyScore,
    IReadOnlyList<LineRef>? SampleLines)
{
    /// <summary>
    /// Display string for the source-coverage column. Single-source workspaces return an
    /// empty string; multi-source workspaces return "N of M".
    /// </summary>
    public string CoverageSummary
        => TotalSourceCount <= 1
            ? string.Empty
            : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{SourceCount} of {TotalSourceCount}");

    /// <summary>
    /// Display string for the Rarity column. Single-source workspaces return "—"
    /// because rarity carries no cross-source information there.
    /// </summary>
    public string RarityDisplay => TotalSourceCount > 1
        ? RarityScore.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
        : "—";

    /// <summary>Display string for the Anomaly column. Zero or negative anomaly returns "—".</summary>
    public string AnomalyDisplay => !(AnomalyScore <= 0)
        ? AnomalyScore.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
        : "—";
}

/// <summary>
/// VM behind the Templates panel. Carries the loaded template rows, a pattern
/// filter, and a lightweight source-coverage projection for the grid. Does not
/// run Drain — the parent <see cref="MainWindowViewModel"/> owns the pipeline.
/// The split lets the panel render the results without knowing how they got made.
/// </summary>
public sealed partial class TemplatePanelViewModel : ObservableObject
{
    /// <summary>
    /// All templates the panel currently holds, pre-filter. The parent VM
    /// replaces this collection wholesale after each load.
    /// </summary>
    public ObservableCollection<TemplateRow> Templates { get; } = [];

    /// <summary>
    /// Templates that made it through <see cref="Filter"/>. A separate collection
    /// (rather than an ICollectionView) keeps the XAML binding simple — no need
    /// to plumb a view source into the DataGrid.
    /// </summary>
    public ObservableCollection<TemplateRow> FilteredTemplates { get; } = [];

    /// <summary>Pattern-based filter driven by the panel's textbox.</summary>
    public PatternFilterViewModel Filter { get; } = new();

    /// <summary>
    /// Subscribing here means any change to the filter text or source chips rebuilds
    /// FilteredTemplates from Templates. The handler is never removed, so the filter lives exactly
    /// as long as this view model.
    /// </summary>
    public TemplatePanelViewModel()
    {
        // Each FilterChanged event clears FilteredTemplates and re-adds every row that matches, in
        // Templates order, which keeps the frequency-descending rank order.
        Filter.FilterChanged += (_, _) => ApplyFilter();
    }

    /// <summary>
    /// Drill-down selection driven by clicking a row. Null until the user picks one.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedTemplate))]
    [NotifyPropertyChangedFor(nameof(SelectedTemplateBars))]
    private TemplateRow? _selectedTemplate;

    /// <summary>Convenience for the XAML "Drill tab is enabled" binding.</summary>
    public bool HasSelectedTemplate => SelectedTemplate is not null;

    /// <summary>
    /// Per-source bar entries for the drill chart. Empty when nothing is selected;
    /// otherwise the precomputed counts from <see cref="TemplateRow.CountBySource"/>
    /// mapped onto <see cref="SourceCountBar"/>. Zero-count sources are
    /// dropped. Sorted descending by count.
    /// </summary>
    public IReadOnlyList<SourceCountBar> SelectedTemplateBars
    {
        // Recomputed on every read, not cached. The SelectedTemplate attribute raises a change
        // notification for this property, so the chart rebinds whenever the selection changes.
        get
        {
            var selected = SelectedTemplate;
            // An empty CountBySource is what a workspace with no sources produces, so there is
            // nothing to chart.
            if (selected is null || selected.CountBySource.Count == 0)
            {
                return Array.Empty<SourceCountBar>();
            }

            // The largest per-source count sets the bar scale. For counts {3, 6, 0} the max is 6,
            // so the bars get relative lengths 0.5 and 1.0.
            var max = 0;
            for (var i = 0; i < selected.CountBySource.Count; i++)
            {
                if (selected.CountBySource[i] > max)
                {
                    max = selected.CountBySource[i];
                }
            }
            // If every source has zero count, returning here avoids dividing by max == 0.
            if (max == 0)
            {
                return Array.Empty<SourceCountBar>();
            }

            // The percentage uses the template's OccurrenceCount, not the sum of per-source
            // counts. The two can differ because lines outside the workspace sources are skipped,
            // so percentages need not add up to 100.
            var total = selected.Count;
            var bars = new List<SourceCountBar>(selected.CountBySource.Count);
            for (var i = 0; i < selected.CountBySource.Count; i++)
            {
                var cnt = selected.CountBySource[i];
                // Dropping zero-count sources keeps the chart to the sources where the pattern
                // actually appears.
                if (cnt == 0)
                {
                    continue;
                }
                // SourceLabels and CountBySource are indexed in the same source order, so index i
                // names the source for count i.
                bars.Add(new SourceCountBar(selected.SourceLabels[i], cnt, (double)cnt / max,
                    total > 0 ? cnt * 100.0 / total : 0));
            }
            // Sorting largest first means the tallest bar leads. List.Sort is not stable, so ties
            // between sources with equal counts may come out in any order.
            bars.Sort(static (a, b) => b.Count.CompareTo(a.Count));
            return bars;
        }
    }

    /// <summary>
    /// Replace the loaded templates wholesale, clear the selection, reset the source chips
    /// and re-apply the filter. Called by the parent VM once Drain has run over a
    /// freshly-loaded workspace. (Parent VM path: <see cref="MainWindowViewModel"/>.)
    /// </summary>
    public void LoadTemplates(IEnumerable<Template> templates, IReadOnlyList<LogSource> sources, IReadOnlyList<LogLine> lines, IReadOnlyDictionary<int, double>? anomalyScores = null)
    {
        // Null checks happen before any work, so an invalid call leaves the current rows and
        // selection untouched.
        ArgumentNullException.ThrowIfNull(templates);
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(lines);

        // The compute and bind steps both run on the calling thread, so this must be called on the
        // UI thread.
        BindComputedTemplates(ComputeRows(templates, sources, lines, anomalyScores));
    }

    /// <summary>
    /// Off-UI-thread variant of <see cref="LoadTemplates(IEnumerable{Template}, IReadOnlyList{LogSource}, IReadOnlyList{LogLine}, IReadOnlyDictionary{int, double}?)"/>.
    /// The O(templates × lines) coverage + counts pass and the anomaly
    /// projection run on the thread pool; only the observable-collection binding
    /// runs on the UI thread.
    /// </summary>
    public async Task LoadTemplatesOffThreadAsync(
        IEnumerable<Template> templates,
        IReadOnlyList<LogSource> sources,
        IReadOnlyList<LogLine> lines,
        IReadOnlyDictionary<int, double>? anomalyScores = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(templates);
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(lines);

        // ConfigureAwait(true) resumes on the captured UI context so the binding step can touch
        // the observable collections. Cancellation only prevents the work from starting; once
        // ComputeRows is running it is not interrupted.
        ComputedTemplates computed =
            await Task.Run(() => ComputeRows(templates, sources, lines, anomalyScores), ct).ConfigureAwait(true);

        // If cancelled or faulted, the await throws before this line runs, and the previous rows
        // stay bound.
        BindComputedTemplates(computed);
    }

    /// <summary>Off-thread output of <see cref="ComputeRows"/>: the row projection plus the
    /// resolved source-label array, ready for the UI-thread <see cref="BindComputedTemplates"/>.</summary>
    internal sealed record ComputedTemplates(IReadOnlyList<TemplateRow> Rows, IReadOnlyList<string> SourceLabels);

    /// <summary>The pure, thread-safe O(templates × lines) projection: per-template per-source
    /// line counts, the per-bit coverage flags, and the <see cref="TemplateRow"/> list (Rarity
    /// precomputed as <c>1 - (n-1)/(N-1)</c>). Allocates only its own locals — no observable
    /// state — so it runs on a background worker.</summary>
    internal static ComputedTemplates ComputeRows(
        IEnumerable<Template> templates,
        IReadOnlyList<LogSource> sources,
        IReadOnlyList<LogLine> lines,
        IReadOnlyDictionary<int, double>? anomalyScores)
    {
        // Index sources once so the per-line count projection below is
        // O(lines) lookups rather than a scan over all sources per line.
        var sourceIndex = new Dictionary<Guid, int>(sources.Count);
        // If two sources share an Id, the later index wins, so the earlier source never receives
        // counts.
        for (var i = 0; i < sources.Count; i++)
        {
            sourceIndex[sources[i].Id] = i;
        }

        // Build a per-template, per-source line count by walking the lines that
        // Drain has tagged. Lines without a TemplateId, or whose source is not in
        // the workspace's source list, are skipped.
        var countBySourceByTemplate = new Dictionary<int, int[]>();
        foreach (var line in lines)
        {
            // Lines with no TemplateId, or whose source is not in the list, contribute nothing to
            // CountBySource. They are still part of tpl.OccurrenceCount.
            if (line.TemplateId is not { } tplId
                || !sourceIndex.TryGetValue(line.Ref.SourceId, out var srcIdx))
            {
                continue;
            }

            // A count array is only allocated for templates that actually have tagged lines.
            if (!countBySourceByTemplate.TryGetValue(tplId, out var arr))
            {
                arr = new int[sources.Count];
                countBySourceByTemplate[tplId] = arr;
            }
            // Every array has length sources.Count, and srcIdx comes from that same list, so the
            // index is always in range.
            arr[srcIdx]++;
        }

        // Every row shares this one label array rather than holding a copy.
        var sourceLabels = sources.Count == 0
            ? Array.Empty<string>()
            : sources.Select(s => s.DisplayName).ToArray();

        // The coverage flags are stored per row, one bool per source.
        var rows = new List<TemplateRow>();
        var rank = 1;
        // Ranks start at 1 in descending OccurrenceCount order. Ties keep the input order because
        // OrderByDescending is a stable sort.
        foreach (var tpl in templates.OrderByDescending(t => t.OccurrenceCount))
        {
            // A template with no tagged lines gets an all-zero array, and the drill chart then
            // shows nothing for it.
            var perSourceCount = countBySourceByTemplate.TryGetValue(tpl.Id, out var arr)
                ? arr
                : new int[sources.Count];
            var coverage = new bool[sources.Count];
            var sourceCount = 0;
            for (var i = 0; i < sources.Count; i++)
            {
                // Coverage comes from tpl.SourceIds, independent of the line counts, so a covered
                // source can still show a zero count.
                var covered = sources.Count > 0 && tpl.SourceIds.Contains(sources[i].Id);
                coverage[i] = covered;
                if (covered)
                {
                    sourceCount++;
                }
            }

            // Reverse-normalized Argus rarity: rh = 1 - (n-1)/(N-1). A row in all N
            // sources scores 0 (common); a row in 1 of N scores 1 (rare).
            //
            // Single-source workspaces score 0.0 across the board: with N=1 the
            // formula is degenerate (N-1 = 0 divides by zero), and the Rarity column
            // shows a dash there (driven by the view layer via TotalSourceCount).
            var rarity = sources.Count <= 1
                ? 0.0
                : 1.0 - ((sourceCount - 1.0) / (sources.Count - 1.0));
            // A template with no entry in anomalyScores gets 0, which the Anomaly column displays
            // as a dash.
            var anomaly = 0.0;
            if (anomalyScores is not null && anomalyScores.TryGetValue(tpl.Id, out var anomalyScore))
            {
                anomaly = anomalyScore;
            }

            // SourceCount here is tpl.SourceIds.Count, not the loop's sourceCount. Ids outside the
            // workspace therefore count in the "N of M" display, while rarity uses only the
            // matched ones.
            rows.Add(new TemplateRow(
                Rank: rank++,
                Id: tpl.Id,
                Pattern: tpl.Pattern,
                Count: tpl.OccurrenceCount,
                SeverityDisplay: tpl.Severity is { } severity ? severity.ToString() : "—",
                SeverityRaw: tpl.Severity,
                SourceCount: tpl.SourceIds.Count,
                TotalSourceCount: sources.Count,
                Coverage: coverage,
                SourceLabels: sourceLabels,
                CountBySource: perSourceCount,
                RarityScore: rarity,
                AnomalyScore: anomaly,
                SampleLines: tpl.SampleLines));
        }

        // The bar chart mapping is built on demand in SelectedTemplateBars, not here.
        return new ComputedTemplates(rows, sourceLabels);
    }

    /// <summary>UI-thread bind half of the load: clear the observable collections, add the
    /// computed rows, seed the per-source filter chips, and re-project the filtered view.</summary>
    internal void BindComputedTemplates(ComputedTemplates computed)
    {
        // Setting the selection to null after clearing the rows stops the drill chart from showing
        // a template that is no longer loaded.
        Templates.Clear();
        SelectedTemplate = null;
        foreach (var row in computed.Rows)
        {
            Templates.Add(row);
        }

        // The chips are reset before ApplyFilter so that matching sees the new source set rather
        // than chips left over from the previous load.
        Filter.ResetSourceChips(computed.SourceLabels);

        ApplyFilter();
    }

    /// <summary>Single-argument overload: loads the templates with no sources or lines.</summary>
    public void LoadTemplates(IEnumerable<Template> templates)
        => LoadTemplates(templates, Array.Empty<LogSource>(), Array.Empty<LogLine>());

    /// <summary>
    /// This does a full rebuild rather than an incremental update. It costs O(rows) per change.
    /// </summary>
    private void ApplyFilter()
    {
        FilteredTemplates.Clear();
        foreach (var row in Templates)
        {
            if (Filter.Matches(row))
            {
                FilteredTemplates.Add(row);
            }
        }
    }
}
