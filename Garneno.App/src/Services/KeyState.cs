/*
 * Key lifecycle states. The cause of a Degraded state is given by DegradedReason.
 */
namespace Garneno.App.Services;

public enum KeyState
{
    NoKey,
    Unvalidated,
    Validating,
    Valid,
    Degraded,
    NotRequired,
}
