/*
 * Yields a candidate to follow a given first value, per attempt.
 */
namespace Garneno.Privacy;

internal interface IPoolWalk
{
	string CandidateAfter(string first, int attempt);
}
