namespace Garneno.Storage.Memory;

/// <summary>
/// A side-effect-free model of how much physical memory Garneno is allowed to work with,
/// and how that number was reached.
/// </summary>
/// <param name="BudgetBytes">The number Garneno sizes itself against.</param>
/// <param name="PhysicalRamBytes">The whole machine's RAM. <c>0</c> when detection failed.</param>
/// <param name="Mode">Auto / Percent / Absolute.</param>
/// <param name="RamDetected">
/// <c>false</c> means RAM detection failed and <see cref="BudgetBytes"/> fell back to the
/// conservative 2 GB budget. A <i>fact</i> about the machine, deliberately separate from
/// <see cref="Basis"/>.
/// </param>
/// <param name="Basis">
/// Which fact produced this number, in plain words—a percent of the machine's RAM, or an
/// absolute GB figure. Carries <b>no</b> detection-failure content on a detected machine:
/// read <see cref="RamDetected"/> for that.
/// </param>
public sealed record MemoryBudget(
    long BudgetBytes,
    long PhysicalRamBytes,
    MemoryBudgetMode Mode,
    bool RamDetected,
    string Basis);
