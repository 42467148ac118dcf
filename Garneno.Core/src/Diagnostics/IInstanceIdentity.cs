namespace Garneno.Core.Diagnostics;

/// <summary>Who this running instance is: its process, its start, and the stamp that names its files.</summary>
public interface IInstanceIdentity
{
    int ProcessId { get; }

    DateTimeOffset StartedUtc { get; }

    /// <summary>A sortable name of this instance, e.g. <c>20240305-140709-p4121</c>.</summary>
    string Stamp { get; }
}
