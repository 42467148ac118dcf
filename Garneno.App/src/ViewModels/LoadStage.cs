namespace Garneno.App.ViewModels;

/// <summary>
/// Computed load-growth stages the load cue advances through while a file
/// (or a roll-forward) is being read/detected/analyzed/indexed. The stage
/// advances from real events (read-started, detection-complete,
/// analysis-started, first-pass-published), never a timer alone.
/// </summary>
public enum LoadStage
{
    /// <summary>No session has been armed — the resting state.</summary>
    Pending = 0,

    /// <summary>File bytes are being read.</summary>
    Reading = 1,

    /// <summary>File bytes read; format/shape detection running.</summary>
    Detecting = 2,

    /// <summary>Detection complete; continuity analysis/triage running.</summary>
    Analyzing = 3,

    /// <summary>First Surface Findings pass published (or fast-pass handoff).</summary>
    Done = 4,

    /// <summary>A fast-pass failure; -1 is a sentinel outside the ordered
    /// sequence.</summary>
    Failed = -1,
}
