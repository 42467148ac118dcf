/*
 * Presents a loaded configuration document as a tree of node view-models that fills in lazily,
 * with text search and path-based highlighting. ShowSource installs one root view-model and resets
 * all view state, and Clear empties it. Each change to SearchText starts RunSearchAsync, which
 * waits out a debounce, scans the underlying document on the thread pool, and then expands the
 * view-model tree down to each matched path. A lock-guarded cancellation source and a generation
 * counter make every new search cancel and discard older ones. The callback given to the root
 * view-model writes an audit entry when a secret is revealed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Garneno.Config;
using Garneno.Core.Audit;

namespace Garneno.App.ViewModels;

/// <summary>
/// Live-configuration viewer tree. Lazy: a document's hierarchical nodes are materialised only when
/// their parents are expanded, so a large config never converts the whole tree to view-models at
/// open time. Search matches node names AND values and expands matching branches.
/// </summary>
public sealed partial class ConfigTreeViewModel : ObservableObject
{
    /// <summary>
    /// Caps only the stored paths that get expanded; the total match count keeps counting past it.
    /// </summary>
    private const int MaxSearchMatches = 500;
    /// <summary>
    /// Must stay a power of two, because ScanMatches tests it with a bitmask instead of a modulo.
    /// </summary>
    private const int ScanCancellationCheckStride = 16_384;

    private readonly IAuditLog _auditLog;
    private readonly TimeProvider _timeProvider;
    private ConfigSource? _source;
    private readonly Lock _searchLock = new();
    private CancellationTokenSource? _searchCts;
    /// <summary>
    /// Incremented under _searchLock in StartSearchPass and read with Interlocked.Read after a
    /// scan, to tell whether that scan is still the latest.
    /// </summary>
    private long _searchGeneration;
    /// <summary>
    /// Holds only the ancestors that search expansion opened, so the next search collapses those
    /// and leaves nodes the user expanded alone.
    /// </summary>
    private readonly List<ConfigTreeNodeViewModel> _searchExpanded = [];

    public ConfigTreeViewModel(IAuditLog auditLog, TimeProvider timeProvider)
    {
        ArgumentNullException.ThrowIfNull(auditLog);
        ArgumentNullException.ThrowIfNull(timeProvider);

        _auditLog = auditLog;
        _timeProvider = timeProvider;

        Roots = [];
        _headerTitle = string.Empty;
        _headerSubtitle = string.Empty;
        _searchText = string.Empty;
        // A value of zero or less skips the delay entirely.
        SearchDebounce = TimeSpan.FromMilliseconds(150);
    }

    public ObservableCollection<ConfigTreeNodeViewModel> Roots { get; }

    public bool HasSource => _source is not null;

    public Guid CurrentSourceId => _source?.Id ?? Guid.Empty;

    [ObservableProperty] private string _headerTitle;
    [ObservableProperty] private string _headerSubtitle;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasSearch))] private string _searchText;
    [ObservableProperty] private int _matchCount;
    [ObservableProperty] private ConfigTreeNodeViewModel? _selectedNode;

    public bool HasSearch => !string.IsNullOrWhiteSpace(SearchText);

    internal TimeSpan SearchDebounce { get; set; }

    internal Task SearchInFlight { get; private set; }

    partial void OnSearchTextChanged(string value) => SearchInFlight = RunSearchAsync(value);

    /// <summary>
    /// Replaces the tree with a document's lazy roots and resets search. Nothing below the roots is
    /// materialised until expanded.
    /// </summary>
    public void ShowSource(ConfigSource source)
    {
        ArgumentNullException.ThrowIfNull(source);

        _source = source;
        // If the text was non-empty, this starts a new pass that cancels any running search; an
        // empty query then only clears flags.
        SearchText = string.Empty;
        MatchCount = 0;
        SelectedNode = null;
        // Cleared before Roots is replaced, because these view-models belong to the old tree.
        _searchExpanded.Clear();
        Roots.Clear();
        Roots.Add(new ConfigTreeNodeViewModel(source.Document.Root, OnSecretRevealed));

        HeaderTitle = source.DisplayName;
        // N0 with the invariant culture groups digits, so 12345 nodes shows as "12,345 nodes".
        HeaderSubtitle = string.Create(
            CultureInfo.InvariantCulture,
            $"{source.ProvenanceLabel} · {source.NodeCount:N0} nodes");
        // Both properties are computed from _source, so their change notifications are raised by
        // hand.
        OnPropertyChanged(nameof(HasSource));
        OnPropertyChanged(nameof(CurrentSourceId));
    }

    public void Clear()
    {
        _source = null;
        SearchText = string.Empty;
        MatchCount = 0;
        SelectedNode = null;
        _searchExpanded.Clear();
        Roots.Clear();
        HeaderTitle = string.Empty;
        HeaderSubtitle = string.Empty;
        OnPropertyChanged(nameof(HasSource));
        OnPropertyChanged(nameof(CurrentSourceId));
    }

    /// <summary>
    /// Materialises the parent chain of <paramref name="path"/>, expands each ancestor, selects and
    /// highlights the node, and returns its view-model (null if the path did not resolve).
    /// </summary>
    public ConfigTreeNodeViewModel? HighlightNode(ConfigNodePath path)
    {
        ArgumentNullException.ThrowIfNull(path);

        // Keeps at most one node highlighted; it only visits children that already exist.
        ClearHighlight(Roots);

        // No list is passed, so ancestors opened here are not collapsed by a later search.
        var target = ExpandTo(path, newlyExpanded: null);

        if (target is not null)
        {
            target.IsHighlighted = true;
            target.IsExpanded = true;
            SelectedNode = target;
        }

        return target;
    }

    // ------------------------------------------------------------------ search

    /// <summary>
    /// A single tree walk collects matching paths, superseding walks are cancelled and
    /// generation-stamped, matched branches are expanded via path materialisation, and results are
    /// capped with a count.
    /// </summary>
    private async Task RunSearchAsync(string query)
    {
        var pass = StartSearchPass();

        try
        {
            if (SearchDebounce > TimeSpan.Zero)
            {
                // ConfigureAwait(true) resumes on the captured context, so the tree is changed
                // there. Cancellation by a newer pass throws here and ends this pass.
                await Task.Delay(SearchDebounce, pass.Cts.Token).ConfigureAwait(true);
            }

            // Old results are cleared only after the debounce, so a pass that is superseded during
            // the delay never touches the tree.
            ClearSearchFlags(Roots);
            CollapseSearchExpanded();

            if (string.IsNullOrWhiteSpace(query))
            {
                MatchCount = 0;
                return;
            }

            if (_source is not { } source)
            {
                MatchCount = 0;
                return;
            }

            var root = source.Document.Root;
            var token = pass.Cts.Token;

            // The scan walks ConfigNode data, not view-models, so no view-models are created for
            // nodes that do not match.
            var scan = await Task.Run(() => ScanMatches(root, query, token), token)
                .ConfigureAwait(true);

            // A newer keystroke (or ShowSource/Clear) has superseded this walk: apply nothing.
            if (pass.Generation != Interlocked.Read(ref _searchGeneration))
            {
                return;
            }

            // Reports the full total, so 1200 matches show as 1200 while only the first 500 paths
            // are expanded.
            MatchCount = scan.TotalMatches;

            foreach (var path in scan.Paths)
            {
                // ExpandTo adds only the ancestors it actually opened to _searchExpanded.
                var node = ExpandTo(path, _searchExpanded);

                if (node is not null)
                {
                    node.IsSearchMatch = true;
                    // The first match in scan order is selected only if nothing was selected
                    // already.
                    SelectedNode ??= node;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Superseded by a newer query.
        }
        finally
        {
            EndSearchPass(pass);
        }
    }

    private SearchPass StartSearchPass()
    {
        var cts = new CancellationTokenSource();

        lock (_searchLock)
        {
            // Cancelling the previous source makes that pass's Delay or scan throw
            // OperationCanceledException.
            _searchCts?.Cancel();
            _searchCts = cts;
            // Pre-incrementing inside the lock gives every pass a unique, increasing generation.
            return new SearchPass(++_searchGeneration, cts);
        }
    }

    private void EndSearchPass(SearchPass pass)
    {
        lock (_searchLock)
        {
            // A newer pass may already have replaced the field; only this pass's own source is
            // removed.
            if (ReferenceEquals(_searchCts, pass.Cts))
            {
                _searchCts = null;
            }

            // The field is nulled in the same lock before disposal, so StartSearchPass never
            // cancels a disposed source.
            pass.Cts.Dispose();
        }
    }

    private readonly record struct SearchPass(long Generation, CancellationTokenSource Cts);

    private readonly record struct SearchScan(IReadOnlyList<ConfigNodePath> Paths, int TotalMatches);

    private static SearchScan ScanMatches(
        ConfigNode root,
        string query,
        CancellationToken token)
    {
        var paths = new List<ConfigNodePath>();
        var total = 0;
        var scanned = 0;

        foreach (var node in root.DescendantsAndSelf())
        {
            // Checks for cancellation at the first node and then every 16384th node.
            if ((scanned++ & (ScanCancellationCheckStride - 1)) == 0)
            {
                token.ThrowIfCancellationRequested();
            }

            if (!NodeMatches(node, query))
            {
                continue;
            }

            total++;

            if (paths.Count < MaxSearchMatches)
            {
                paths.Add(node.Path);
            }
        }

        return new SearchScan(paths, total);
    }

    /// <summary>
    /// Searches name, entry key, and value — but never a value classified Secret. A search cannot
    /// be an oracle for secrets the rest of the app redacts.
    /// </summary>
    private static bool NodeMatches(ConfigNode node, string query)
    {
        // Name and entry key match whatever their sensitivity. A null EntryKey yields null, which
        // fails the == true test.
        if (node.Name.Contains(query, StringComparison.OrdinalIgnoreCase) ||
            node.EntryKey?.Contains(query, StringComparison.OrdinalIgnoreCase) == true)
        {
            return true;
        }

        var value = node.Value;
        // A Secret value is never compared, but its node can still match by name.
        return value is not null &&
               PanConfigSensitivitySchema.Classify(node) != ConfigNodeSensitivity.Secret &&
               value.Contains(query, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Walks the tree down <paramref name="path"/>, expanding each ancestor along the way (root
    /// included). Only ancestors expanded by this call are appended to
    /// <paramref name="newlyExpanded"/>. Returns null if any segment no longer resolves.
    /// </summary>
    private ConfigTreeNodeViewModel? ExpandTo(
        ConfigNodePath path,
        List<ConfigTreeNodeViewModel>? newlyExpanded)
    {
        var segments = path.ToSegments();

        // An empty path or an empty tree resolves to nothing.
        if (segments.Count == 0 || Roots.Count == 0)
        {
            return null;
        }

        ConfigTreeNodeViewModel? current = null;

        // The first segment must match one of the roots.
        foreach (var root in Roots)
        {
            if (SegmentMatches(root, segments[0]))
            {
                current = root;
                break;
            }
        }

        if (current is null)
        {
            return null;
        }

        for (var depth = 1; depth < segments.Count; depth++)
        {
            // The parent is expanded before its Children are walked, in line with children
            // appearing when a parent is expanded. The target itself is not expanded by this loop.
            if (!current.IsExpanded)
            {
                current.IsExpanded = true;
                newlyExpanded?.Add(current);
            }

            ConfigTreeNodeViewModel? next = null;

            foreach (var child in current.Children)
            {
                if (SegmentMatches(child, segments[depth]))
                {
                    next = child;
                    break;
                }
            }

            if (next is null)
            {
                // If the path is stale, the ancestors already opened stay expanded and remain in
                // newlyExpanded, so a later collapse still finds them.
                return null;
            }

            current = next;
        }

        return current;
    }

    /// <summary>
    /// Compares only the last segment of the view-model's path with the segment at the current
    /// depth.
    /// </summary>
    private static bool SegmentMatches(ConfigTreeNodeViewModel vm, ConfigPathSegment segment) =>
        vm.Path.Last == segment;

    private void CollapseSearchExpanded()
    {
        foreach (var node in _searchExpanded)
        {
            node.IsExpanded = false;
        }

        _searchExpanded.Clear();
    }

    private static void ClearSearchFlags(IReadOnlyCollection<ConfigTreeNodeViewModel> nodes)
    {
        foreach (var node in nodes)
        {
            node.IsSearchMatch = false;

            // Recursion skips children that were never created, so clearing never forces lazy
            // creation.
            if (node.HasMaterializedChildren)
            {
                ClearSearchFlags(node.Children);
            }
        }
    }

    private static void ClearHighlight(IReadOnlyCollection<ConfigTreeNodeViewModel> nodes)
    {
        foreach (var node in nodes)
        {
            node.IsHighlighted = false;

            if (node.HasMaterializedChildren)
            {
                ClearHighlight(node.Children);
            }
        }
    }

    /// <summary>
    /// The append task is not awaited, so the callback returns at once. The entry records the time,
    /// the source display name (empty when no source is loaded) and the path.
    /// </summary>
    private void OnSecretRevealed(ConfigNodePath path) =>
        _auditLog.AppendAsync(
            new AuditEntry(
                _timeProvider.GetUtcNow(),
                "config",
                "secret-revealed",
                _source?.DisplayName ?? string.Empty,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["path"] = path.ToString() }),
            CancellationToken.None);
}
