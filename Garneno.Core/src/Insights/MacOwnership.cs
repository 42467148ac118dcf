namespace Garneno.Core.Insights;

/// <summary>How a device's MAC set is owned, and the evidence for it — drives the <c>× N</c> badge a
/// <see cref="MacOwnershipBasis.Confirmed"/> set earns and the "N opaque guest MACs" foot note a
/// <see cref="MacOwnershipBasis.Inferred"/> set earns (spec 024 FR-003), and decides whether a
/// <see cref="MacOwnershipBasis.Unknown"/> set stays off the inventory map entirely.</summary>
/// <param name="Basis">How confident we are the listed MACs are really this device's resources.</param>
/// <param name="OwnedMacs">The MAC addresses this device owns (opaqueness aside) — the configured entity's own MAC
/// plus VRRP/HSRP virtual-IP MACs where observed (<see cref="MacOwnershipBasis.Confirmed"/>); a single MAC promoted by
/// an inferred VM/host relationship (<see cref="MacOwnershipBasis.Inferred"/>); or the observed network MAC alone
/// (<see cref="MacOwnershipBasis.Unknown"/>, kept for parity with an admin-configured device's known-MAC list).</param>
/// <param name="Description">One short line: <see cref="MacOwnershipBasis.Confirmed"/> cites the evidence ("Configured
/// MAC + 2 VRRP virtual-IP MACs"); <see cref="MacOwnershipBasis.Inferred"/> names the relationship ("VMware
/// hypervisor — MACs infrastructure-assigned (OUI 00:50:56)"); <see cref="MacOwnershipBasis.Unknown"/> is the
/// no-evidence caveat ("Administratively configured — not observed in this capture").</param>
public sealed record MacOwnership(MacOwnershipBasis Basis, IReadOnlyList<string> OwnedMacs, string Description);
