namespace Garneno.App.SelfTesting;

/// <summary>
/// The result of running one self-test unit; only Ran means the unit completed with neither
/// outcome.
/// </summary>
public enum UnitTestStatus
{
    Skipped,
    Failed,

    /// <summary>
    /// The unit ran to completion and neither skipped nor failed.
    /// </summary>
    Ran,
}
