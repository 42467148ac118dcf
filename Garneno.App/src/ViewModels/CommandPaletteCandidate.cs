/*
 * Describes one command offered by the command palette: its display data, an optional availability
 * check and the action to run. FromEntry builds a candidate from a GarnenoCommandEntry by copying
 * its display fields and wrapping its command in the Execute action.
 */
using System.Collections.Generic;
using Garneno.App.Commands;

namespace Garneno.App.ViewModels;

public sealed class CommandPaletteCandidate
{
    public required string Id { get; init; }

    public required string Title { get; init; }

    public required string Category { get; init; }

    public IReadOnlyList<string> SearchAliases { get; init; } = [];

    public string? Description { get; init; }

    public string? IconGlyph { get; init; }

    public string? Gesture { get; init; }

    public string? DisabledReason { get; init; }

    public Func<bool>? Availability { get; init; }

    public required Action Execute { get; init; }

    /// <summary>
    /// A candidate with no Availability delegate counts as available.
    /// </summary>
    public bool IsAvailable() => Availability?.Invoke() ?? true;

    public static CommandPaletteCandidate FromEntry(GarnenoCommandEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        return new CommandPaletteCandidate
        {
            Id = entry.Id,
            Title = entry.Title,
            Category = entry.Category,
            Description = entry.ResolveDescription(),
            SearchAliases = entry.SearchAliases,
            IconGlyph = entry.IconGlyph,
            Gesture = entry.Gesture,
            DisabledReason = entry.DisabledReason,
            Availability = entry.IsAvailable,
            Execute = () =>
            {
                // The command is looked up each time Execute runs, not when the candidate is
                // built. If it resolves to null, or CanExecute rejects the entry's parameter, the
                // call does nothing and reports nothing.
                var command = entry.ResolveCommand();
                if (command is not null && command.CanExecute(entry.CommandParameter))
                    command.Execute(entry.CommandParameter);
            },
        };
    }
}
