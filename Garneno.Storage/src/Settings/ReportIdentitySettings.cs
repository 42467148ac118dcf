namespace Garneno.Storage.Settings;

/// <summary>
/// Sender identity shown on every forensic report, so a report is attributable without the
/// analyst retyping it. Every field is nullable: <see langword="null"/> means "not yet set,
/// nothing to print". <see cref="LogoPath"/> holds only the path to the logo, not its bytes.
/// </summary>
/// <remarks>
/// This is a plain value-semantics <c>record</c>: no <c>Load</c> factory, no persistence, no
/// validation. The record <i>is</i> the row the store reads and writes.
/// </remarks>
public sealed record ReportIdentitySettings(
    string? Name = null,
    string? Title = null,
    string? Phone = null,
    string? Email = null,
    string? Company = null,
    string? LogoPath = null)
{
    /// <summary>
    /// Every field <see langword="null"/>. The type performs no IO; the call site commits it on first write.
    /// </summary>
    public static ReportIdentitySettings CreateDefault() => new();
}
