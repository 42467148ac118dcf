using System;
using System.Collections.Generic;
using System.Linq;
using Garneno.Llm;
using Garneno.Llm.ModelCatalog;

namespace Garneno.App.ViewModels;

/// <summary>
/// Outcome of comparing the caller's saved model wire identifier
/// against the ids the connection dialog enumerated from the provider.
///
/// This type is load-bearing for the B0030 model-selection UX: the
/// unverified-entry marker applies ONLY to a saved id the enumeration
/// genuinely lacks, and the dated-snapshot fold must not construct an
/// unverified entry.
/// </summary>
public enum SavedModelPresence
{
    /// <summary>
    /// No saved model id at all (first run on the connect step). The
    /// caller owns the default-model decision.
    /// </summary>
    NoSavedId = 0,

    /// <summary>
    /// The enumeration contains an entry whose Id string-equals the
    /// saved id, case-sensitive. The caller pre-selects that entry;
    /// no synthetic entry is added.
    /// </summary>
    PresentExactly,

    /// <summary>
    /// The enumeration does not string-equal the saved id but contains
    /// an entry that the wire-id equivalence rule collapses to the
    /// same wire form (alias ⇆ dated snapshot). The caller pre-selects
    /// the matched entry — whose Id remains the enumeration's own.
    /// </summary>
    PresentByWireId,

    /// <summary>
    /// The enumeration contains neither a string-equal nor a
    /// wire-equivalent entry for the saved id. The caller adds a
    /// synthetic, unverified-annotated entry for the saved id so an
    /// arbitrary saved id stays selectable.
    /// </summary>
    Absent,
}

/// <summary>
/// Pure guard over the model enumeration + saved-id pair, kept free of
/// UI so it can be tested on its own.
/// </summary>
public static class ModelSelectionGuard
{
    /// <summary>
    /// Suffix rendered next to the unverified entry's display name.
    /// </summary>
    public const string SavedButUnverifiedSuffix = " (saved — unverified)";

    /// <summary>
    /// Classifies the saved model id and, when the enumeration has no
    /// string-equal entry for it, appends the saved id to
    /// <paramref name="ids"/>. Returns the classification so the caller
    /// can branch its selection logic without re-comparing.
    /// </summary>
    public static SavedModelPresence EnsureSavedIdPresent(IList<string> ids, string savedId)
    {
        ArgumentNullException.ThrowIfNull(ids);
        var presence = Classify(savedId, ids);
        // The wire-equivalent case also appends, so the list then holds both the provider's id and
        // the saved id. A repeat call finds the exact match and returns PresentExactly without
        // appending again. NoSavedId never appends, so a null or empty id is never added.
        if (presence is SavedModelPresence.Absent or SavedModelPresence.PresentByWireId)
        {
            // Appending the saved id makes it reachable by exact
            // string-equality downstream.
            ids.Add(savedId);
        }
        return presence;
    }

    /// <summary>
    /// Entry-shaped wrapper for callers that hold
    /// <see cref="ModelEntry"/> rows (the connection dialog). Only an
    /// absent saved id gets a synthetic entry, with conservative
    /// defaults (200K context, 4K output, no extended thinking,
    /// "unknown" tier).
    /// </summary>
    public static SavedModelPresence EnsureSavedIdPresent(IList<ModelEntry> models, string savedId)
    {
        ArgumentNullException.ThrowIfNull(models);
        var presence = Classify(savedId, models.Select(m => m.Id));
        // A wire-equivalent match gets no synthetic entry; the caller selects the provider's own
        // entry. The unverified suffix therefore appears only for an id that nothing matches.
        if (presence == SavedModelPresence.Absent)
        {
            models.Add(new ModelEntry
            {
                Id = savedId,
                DisplayName = savedId + SavedButUnverifiedSuffix,
                ContextWindowTokens = 200_000,
                MaxOutputTokens = 4096,
                SupportsExtendedThinking = false,
                Tier = "unknown",
            });
        }
        return presence;
    }

    /// <summary>
    /// String-only classification — useful for tests and for
    /// non-entry callers that hold just a wire-id enumeration.
    /// </summary>
    public static SavedModelPresence Classify(string? savedId, IEnumerable<string> enumeratedIds)
    {
        ArgumentNullException.ThrowIfNull(enumeratedIds);
        // Null and empty are both treated as no saved id, before the enumeration is read.
        if (string.IsNullOrEmpty(savedId))
        {
            return SavedModelPresence.NoSavedId;
        }
        // One pass produces both candidate classifications. The
        // string-equal arm wins outright when present; the
        // wire-id-equivalent arm wins only when no string-equal id is
        // seen anywhere in the enumerable.
        bool sawWireEquivalent = false;
        // The scan continues after a wire-equivalent hit because a later exact match must still
        // win. For example, an enumeration [alias, saved] with a saved id equal to the second item
        // returns PresentExactly, not PresentByWireId.
        foreach (var id in enumeratedIds)
        {
            if (string.Equals(id, savedId, StringComparison.Ordinal))
            {
                return SavedModelPresence.PresentExactly;
            }
            // Once this is true, the short-circuit skips further WireIdEquals calls, and only the
            // exact check keeps running.
            sawWireEquivalent = sawWireEquivalent || ModelIdConventions.WireIdEquals(id, savedId);
        }
        if (!sawWireEquivalent)
        {
            return SavedModelPresence.Absent;
        }
        // Wire-id-equivalent (e.g. the saved dated snapshot maps to a
        // catalogue alias the provider returned).
        return SavedModelPresence.PresentByWireId;
    }
}
