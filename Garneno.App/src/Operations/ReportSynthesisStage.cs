namespace Garneno.App.Operations;

/// <summary>What the running stage line writes; synthesis has one stage.</summary>
public enum ReportSynthesisStage
{
    /// <summary>
    /// The only member, so it is also the enum's default value.
    /// </summary>
    Synthesizing
}
