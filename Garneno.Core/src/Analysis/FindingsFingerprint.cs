using System.Security.Cryptography;
using System.Text;
using Garneno.Core.Models;

namespace Garneno.Core.Analysis;

/// <summary>
/// Stable fingerprint of a findings set.
///
/// The fingerprint changes exactly when the renderable content of the given lists changes.
/// It covers each card's id and severity and each blocker's display name and reason.
/// </summary>
public static class FindingsFingerprint
{
    /// <summary>
    /// Fingerprints the given live card and blocker lists. Callers pass exactly the displayed
    /// findings, with no accumulated history and no dedup pass.
    /// </summary>
    public static string Compute(
            IReadOnlyList<FindingCard> cards,
            IReadOnlyList<DigestBlocker> blockers)
    {
        ArgumentNullException.ThrowIfNull(cards);
        ArgumentNullException.ThrowIfNull(blockers);

        var sb = new StringBuilder();
        foreach (var card in cards)
        {
            // Severity is hashed as its numeric value, so renaming an enum member keeps the
            // fingerprint but renumbering changes it.
            sb.Append(card.Id).Append('\n').Append((int)card.Severity).Append('\n');
        }
        // Order is significant: the same findings in a different order give a different
        // fingerprint.
        foreach (var blocker in blockers)
        {
            sb.Append(blocker.DisplayName).Append('\n').Append(blocker.Reason).Append('\n');
        }
        // Lowercase hex of SHA-256 is always 64 characters, even for two empty lists.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())));
    }
}
