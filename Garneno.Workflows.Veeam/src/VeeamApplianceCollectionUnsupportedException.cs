namespace Garneno.Workflows.Veeam;

/// <summary>
/// Thrown when the VBR server is a Linux appliance and the experimental SSH/SCP collection is off;
/// the message tells the operator what to do, and the dialog shows it verbatim.
/// </summary>
public sealed class VeeamApplianceCollectionUnsupportedException(string message) : InvalidOperationException(message);
