using Garneno.Core.Models;

namespace Garneno.Export;

/// <summary>
/// A <see cref="FindingCard"/> paired with its owning finding id and a
/// short section heading.
/// </summary>
/// <param name="FindingId">The id of the finding this card belongs to.</param>
/// <param name="Card">The card itself.</param>
/// <param name="SectionTitle">Short heading the card is grouped under.</param>
internal sealed record SummaryCardRef(
    string FindingId,
    FindingCard Card,
    string SectionTitle);
