/*
 * Moves an analysis search through progressively broader strategies while it turns up too few
 * findings. The intent picks the rungs: DescribedIssue climbs five, from Targeted to FindAnything,
 * while FindAnything has only its own single rung. Current reads the position and TryAdvance moves
 * it.
 */
namespace Garneno.Agent.Analysis;

public sealed class BroadeningLadder
{
    private static readonly BroadeningStrategy[] DescribedIssueRungs =
    [
        BroadeningStrategy.Targeted,
        BroadeningStrategy.SeverityRelaxed,
        BroadeningStrategy.TimeRelaxed,
        BroadeningStrategy.BreadthRelaxed,
        BroadeningStrategy.FindAnything,
    ];

    private readonly BroadeningStrategy[] _rungs;
    private readonly int _minFindings;
    private int _currentLevel;

    public BroadeningLadder(EventAnalysisIntent intent, int minFindings = 2)
    {
        ArgumentNullException.ThrowIfNull(intent);
        ArgumentOutOfRangeException.ThrowIfLessThan(minFindings, 1);

        _minFindings = minFindings;
        _rungs = intent switch
        {
            EventAnalysisIntent.FindAnything => [BroadeningStrategy.FindAnything],
            EventAnalysisIntent.DescribedIssue => DescribedIssueRungs,
            _ => throw new ArgumentOutOfRangeException(nameof(intent), intent, "Unknown analysis intent."),
        };
        _currentLevel = 0;
    }

    public BroadeningRung Current => new(_rungs[_currentLevel], _currentLevel);

    /// <summary>
    /// Example: with minFindings 2 at level 0, one finding moves to SeverityRelaxed and returns
    /// true. Two findings, or being on the last rung, keep the rung and return false.
    /// </summary>
    public bool TryAdvance(int findingsSoFar, out BroadeningRung next)
    {
        if (findingsSoFar >= _minFindings)
        {
            next = Current;
            return false;
        }

        if (_currentLevel >= _rungs.Length - 1)
        {
            // Ladder exhausted.
            next = Current;
            return false;
        }

        _currentLevel++;
        next = Current;
        return true;
    }
}
