/*
 * Declares the two diagnostics bundle tiers, Support and Verbose.
 */
namespace Garneno.Export.Diagnostics;

public enum DiagnosticsBundleTier
{
    Support,
    Verbose,
}
