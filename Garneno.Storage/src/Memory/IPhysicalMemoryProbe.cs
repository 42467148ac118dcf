namespace Garneno.Storage.Memory;

/// <summary>Reads the machine's physical memory. Either figure is <c>0</c> when the OS cannot tell.</summary>
public interface IPhysicalMemoryProbe
{
    long GetTotalPhysicalBytes();

    long GetAvailablePhysicalBytes();
}
