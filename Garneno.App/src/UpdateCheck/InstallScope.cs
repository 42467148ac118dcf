/*
 * Whether an install is per-user, machine-wide, or undetermined.
 */
namespace Garneno.App.UpdateCheck;

public enum InstallScope
{
    Unknown,
    User,
    Machine,
}
