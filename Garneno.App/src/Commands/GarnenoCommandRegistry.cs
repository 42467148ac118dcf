using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using System.Threading;

namespace Garneno.App.Commands;

/// <summary>
/// The command palette's source: host-surface commands and MDI
/// per-open-view commands as one read surface. Ids are the single source of truth.
/// </summary>
public sealed partial class GarnenoCommandRegistry
{
    /// <summary>
    /// A command id is a stable persistence key (the keybindings preference file is
    /// keyed by it): at least two dot-separated segments, lowerCamelCase, ASCII only.
    /// </summary>
    [GeneratedRegex(@"^[a-z][a-zA-Z0-9]*(\.[a-z][a-zA-Z0-9]*)+$", RegexOptions.ExplicitCapture, 100)]
    private static partial Regex CommandIdPattern();

    /// <summary>
    /// One lock for all reads and writes; Entries copies under it, so callers iterate a snapshot
    /// free of later registrations.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly Dictionary<string, GarnenoCommandEntry> _entries = new(StringComparer.Ordinal);

    /// <summary>Immutable snapshot of the registered commands, in registration order.</summary>
    public IReadOnlyList<GarnenoCommandEntry> Entries
    {
        // Order follows the dictionary's enumeration, which stays insertion order only while
        // nothing is removed; Clear removes everything at once.
        get { using (_gate.EnterScope()) return [.. _entries.Values]; }
    }

    /// <summary>Count of registered commands — palette/registry-parity diagnostics.</summary>
    public int Count { get { using (_gate.EnterScope()) return _entries.Count; } }

    /// <summary>
    /// <para>Registers a command. Fail-loud by design: an id that breaks the convention or
    /// collides with one already registered is a bug at the registration site,
    /// never a silent overwrite — ids are the palette/bindings single source of truth.</para>
    /// </summary>
    public void Register(GarnenoCommandEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);

        // The generated regex has a 100 ms timeout; the pattern requires a lowercase letter at
        // each segment start and at least one dot.
        if (!CommandIdPattern().IsMatch(entry.Id))
        {
            throw new ArgumentException(
                $"Command id '{entry.Id}' does not match the '{nameof(CommandIdPattern)}' convention " +
                "(lowerCamelCase segments joined by dots, e.g. 'file.openFiles').", nameof(entry));
        }

        if (string.IsNullOrWhiteSpace(entry.Title) || string.IsNullOrWhiteSpace(entry.Category))
        {
            throw new ArgumentException(
                $"Command '{entry.Id}' must declare a non-blank Title and Category.", nameof(entry));
        }

        // Only Main-scoped entries must carry a resolver; a view-scoped entry without one stays
        // registered and reports unavailable unless gated.
        if (entry.Scope == GarnenoCommandScope.Main && entry.CommandResolver is null)
        {
            // A declared command must RESOLVE to its real invocation target — a live
            // surface whose resolver is null is the enabled-and-dead breach the inventory exists to prevent.
            throw new ArgumentException(
                $"Shell-scoped command '{entry.Id}' must declare a CommandResolver — a palette entry that cannot resolve its command is the #807 enabled-and-dead class.",
                nameof(entry));
        }

        using (_gate.EnterScope())
        {
            // Ordinal keys, so ids differing only in case are distinct entries; a duplicate throws
            // and leaves the first registration in place.
            if (!_entries.TryAdd(entry.Id, entry))
            {
                throw new InvalidOperationException(
                    $"Command id '{entry.Id}' is already registered — ids are the single source of truth and must be unique.");
            }
        }
    }

    /// <summary>Lookup by id.</summary>
    public bool TryGet(string id, [NotNullWhen(true)] out GarnenoCommandEntry? entry)
    {
        ArgumentNullException.ThrowIfNull(id);
        using (_gate.EnterScope()) return _entries.TryGetValue(id, out entry);
    }

    /// <summary>Test/reset seam: drop every registration.</summary>
    public void Clear()
    {
        using (_gate.EnterScope()) _entries.Clear();
    }
}
