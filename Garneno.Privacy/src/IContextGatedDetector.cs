/*
 * Detector that can also match when its surrounding context is assumed.
 */
namespace Garneno.Privacy;

public interface IContextGatedDetector : IDetector
{
    IEnumerable<TokenMatch> DetectAssumingContext(string content);
}
