/*
 * Names four GlobalProtect join kinds, numbered 0 to 3 in declared order.
 */
namespace Garneno.Workflows.GlobalProtect;

public enum GpJoinKind
{
    PortalConnection = 0,
    Authentication = 1,
    HipReport = 2,
    TunnelEstablishment = 3,
}
