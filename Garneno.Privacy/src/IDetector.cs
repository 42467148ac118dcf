/*
 * Detector contract: reports one token type and yields matches in text.
 */
namespace Garneno.Privacy;

public interface IDetector
{
	TokenType Type { get; }

	IEnumerable<TokenMatch> Detect(string content);
}
