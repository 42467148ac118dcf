/*
 * Reports both the configured byte cap and the effective byte cap of a syslog ring.
 */
namespace Garneno.App.Services;

public interface ISyslogRingGovernor
{
    long CurrentConfiguredCapBytes { get; }
    long CurrentEffectiveCapBytes { get; }
}
