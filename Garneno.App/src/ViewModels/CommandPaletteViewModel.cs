/*
 * Turns registry commands and extra generated entries into a searchable, grouped command palette.
 * Open takes a snapshot of the candidates: every Global-scoped registry entry plus whatever the
 * generator returns. Each search change re-ranks that snapshot with the fuzzy matcher and rebuilds
 * Rows as a header row per category followed by its matching commands. Selection moves only among
 * rows marked selectable and wraps around at either end. Running an unavailable command shows a
 * notice and leaves the palette open; running an available one closes the palette first.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Garneno.App.Commands;

namespace Garneno.App.ViewModels;

public sealed partial class CommandPaletteViewModel : ObservableObject
{
    public ObservableCollection<CommandPaletteItemViewModel> Rows { get; }
        = new ObservableCollection<CommandPaletteItemViewModel>();

    private readonly GarnenoCommandRegistry _registry;
    private readonly Func<IEnumerable<CommandPaletteCandidate>> _generatedCandidates;
    /// <summary>
    /// Snapshot taken in Open, so typing a search re-ranks this list rather than querying the
    /// registry again.
    /// </summary>
    private List<CommandPaletteCandidate> _candidates = new List<CommandPaletteCandidate>();

    [ObservableProperty] private bool _isOpen;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private CommandPaletteItemViewModel? _selectedRow;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasDisabledNotice))] private string? _disabledNotice;

    public CommandPaletteViewModel(
        GarnenoCommandRegistry registry,
        Func<IEnumerable<CommandPaletteCandidate>>? generatedCandidates = null)
    {
        ArgumentNullException.ThrowIfNull(registry);
        _registry = registry;
        // A missing generator is replaced by one that returns nothing, so BuildCandidates can call
        // it without a null check.
        _generatedCandidates = generatedCandidates ?? (() => Array.Empty<CommandPaletteCandidate>());
    }

    public bool HasDisabledNotice => !string.IsNullOrEmpty(DisabledNotice);
    public bool HasNoMatches => Rows.Count == 0;

    public void Open()
    {
        // The candidates are refreshed before SearchText is reset, because resetting the text can
        // trigger a rebuild that reads _candidates.
        _candidates = BuildCandidates();
        DisabledNotice = null;
        SearchText = string.Empty;
        // This explicit rebuild is needed because when SearchText is already empty, the setter
        // raises no change and OnSearchTextChanged does not run.
        RebuildRows();
        IsOpen = true;
    }

    public void Close()
    {
        IsOpen = false;
        DisabledNotice = null;
    }

    public void MoveSelection(int delta)
    {
        var selectable = new List<int>();
        for (int i = 0; i < Rows.Count; i++)
        {
            if (Rows[i].IsSelectable)
            {
                selectable.Add(i);
            }
        }

        if (selectable.Count == 0)
        {
            return;
        }

        // If the current selection is not a selectable row, position becomes -1 and the jump below
        // applies.
        var currentIndex = SelectedRow is null ? -1 : Rows.IndexOf(SelectedRow);
        var position = selectable.IndexOf(currentIndex);
        if (position < 0)
        {
            // A positive delta jumps to the first selectable row; zero or a negative delta jumps
            // to the last.
            SelectedRow = Rows[delta > 0 ? selectable[0] : selectable[selectable.Count - 1]];
            return;
        }

        // C# % keeps the sign of the dividend, so a negative result is shifted up. For example,
        // position 0, delta -1 and 3 selectable rows gives -1, which becomes 2 and wraps to the
        // last row.
        var next = (position + delta) % selectable.Count;
        if (next < 0)
        {
            next += selectable.Count;
        }

        SelectedRow = Rows[selectable[next]];
    }

    public void ExecuteSelected()
    {
        if (SelectedRow is not null)
        {
            ExecuteRow(SelectedRow);
        }
    }

    public void ExecuteRow(CommandPaletteItemViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        var candidate = row.Candidate;
        if (candidate is null)
        {
            return;
        }

        if (!candidate.IsAvailable())
        {
            // The notice is set instead of closing, so the user stays in the palette and sees why
            // the command did not run.
            DisabledNotice = candidate.Title + " — " + (candidate.DisabledReason ?? "not available right now.");
            return;
        }

        // Closing first also clears any notice, and the command then runs with the palette already
        // hidden.
        Close();
        candidate.Execute();
    }

    partial void OnSearchTextChanged(string value)
    {
        DisabledNotice = null;
        RebuildRows();
    }

    private List<CommandPaletteCandidate> BuildCandidates()
    {
        var palette = new List<CommandPaletteCandidate>();
        foreach (var entry in _registry.Entries)
        {
            if (entry.Scope == GarnenoCommandScope.Global)
            {
                palette.Add(CommandPaletteCandidate.FromEntry(entry));
            }
        }

        palette.AddRange(_generatedCandidates());
        return palette;
    }

    private void RebuildRows()
    {
        var query = SearchText.Trim();
        var ranked = new List<(CommandPaletteCandidate Candidate, int Score)>();
        foreach (var candidate in _candidates)
        {
            // Aliases are added only when present, so the matched text gets no trailing separator.
            var corpus = candidate.SearchAliases.Count == 0
                ? candidate.Title + " " + candidate.Category + " " + candidate.Id
                : candidate.Title + " " + candidate.Category + " " + candidate.Id + " " + string.Join(' ', candidate.SearchAliases);
            var score = CommandPaletteFuzzyMatcher.Score(query, corpus);
            // A null score means no match, and that candidate gets no row.
            if (score is { } matched)
            {
                ranked.Add((candidate, matched));
            }
        }

        Rows.Clear();
        // Groups are ordered by their position in CategoryOrder, with ties broken by ordinal
        // category name; inside a group, matches are ordered by descending score and then by
        // title.
        foreach (var group in ranked
            .GroupBy(m => m.Candidate.Category)
            .OrderBy(g => CategoryRank(g.Key))
            .ThenBy(g => g.Key, StringComparer.Ordinal))
        {
            Rows.Add(new CommandPaletteItemViewModel { Title = group.Key, IsHeader = true });
            foreach (var match in group
                .OrderByDescending(m => m.Score)
                .ThenBy(m => m.Candidate.Title, StringComparer.Ordinal))
            {
                var candidate = match.Candidate;
                var available = candidate.IsAvailable();
                Rows.Add(new CommandPaletteItemViewModel
                {
                    Title = candidate.Title,
                    Subtitle = candidate.Description,
                    AutomationId = candidate.Id,
                    IconGlyph = candidate.IconGlyph,
                    GestureText = candidate.Gesture,
                    IsEnabled = available,
                    DisabledReason = available ? null : (candidate.DisabledReason ?? "Not available right now."),
                    Candidate = candidate,
                });
            }
        }

        // The first selectable row is selected, or none when nothing matched. HasNoMatches is
        // raised by hand because Rows.Count changes do not notify it.
        SelectedRow = Rows.FirstOrDefault(r => r.IsSelectable);
        OnPropertyChanged(nameof(HasNoMatches));
    }

    private static readonly string[] CategoryOrder =
    [
        "File", "Edit", "View", "Session", "Analyze", "Workflows", "Findings", "Chat",
        "Log Explorer", "Timeline", "Network Flows", "Activity", "Analytics", "Syslog",
        "Audit Log", "Config", "AI", "Updates", "Help",
    ];

    private static int CategoryRank(string category)
    {
        var index = Array.IndexOf(CategoryOrder, category);
        // Categories not in the list all rank after every listed one, and the ordinal name sort
        // orders them among themselves.
        return index < 0 ? CategoryOrder.Length : index;
    }
}
