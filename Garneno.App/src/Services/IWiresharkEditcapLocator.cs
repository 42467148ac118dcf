namespace Garneno.App.Services;

/// <summary>
/// Resolves the local raw-capture conversion provider (Wireshark's
/// editcap). Behind an interface so shell tests run against a fake.
/// </summary>
public interface IWiresharkEditcapLocator
{
    /// <summary>
    /// Returns availability as a value, so a missing editcap is reported through the result instead
    /// of thrown.
    /// </summary>
    Task<EditcapAvailability> LocateAsync(CancellationToken ct = default);
}
