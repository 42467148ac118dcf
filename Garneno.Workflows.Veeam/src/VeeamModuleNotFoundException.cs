namespace Garneno.Workflows.Veeam;

/// <summary>
/// Thrown when the Veeam Backup and Replication console (PowerShell module
/// 'Veeam.Backup.PowerShell') is not available on this machine. The message property
/// carries operator guidance that the UI can show verbatim (install the VBR Console here,
/// or run Garneno on the VBR server). Already-collected logs can still be analyzed
/// without any Veeam install via Pick Folder, exercising the offline-first policy.
/// </summary>
public sealed class VeeamModuleNotFoundException : InvalidOperationException
{
    /// <summary>
    /// Shared by the parameterless constructor so every default instance carries the same operator
    /// text; the UI shows the message verbatim, so wording changes reach operators directly.
    /// </summary>
    internal const string OperatorGuidance =
        "The Veeam Backup & Replication console (PowerShell module 'Veeam.Backup.PowerShell') was not found on this machine. " +
        "Install the VBR Console here, or run Garneno for Veeam on the VBR server. " +
        "Already-collected logs can be analyzed via Pick Folder without any Veeam install.";

    public VeeamModuleNotFoundException() : base(OperatorGuidance) { }

    /// <summary>
    /// A caller-supplied message replaces the guidance entirely, so callers using this overload
    /// must include their own operator instructions.
    /// </summary>
    public VeeamModuleNotFoundException(string message) : base(message) { }

    public VeeamModuleNotFoundException(string message, Exception innerException)
        : base(message, innerException) { }
}
