/*
 * Severity levels numbered 0 to 2, so a higher value means more severe.
 */
namespace Garneno.Workflows;

public enum SignatureSeverity
{
    Info = 0,
    Warning = 1,
    Critical = 2,
}
