using Garneno.Privacy.Ner;

namespace Garneno.Privacy.Detectors;

/// <summary>
/// Detects person names through the name-recognition model. Until the model is downloaded and
/// loaded the runner is not ready and nothing is reported.
/// </summary>
public sealed class PersonNameDetector : IDetector
{
    private readonly INerRunner _runner;

    public PersonNameDetector(INerRunner runner)
    {
        ArgumentNullException.ThrowIfNull(runner);
        _runner = runner;
    }

    public TokenType Type => TokenType.PersonalName;

    public IEnumerable<TokenMatch> Detect(string content)
    {
        ArgumentNullException.ThrowIfNull(content);
        if (!_runner.IsReady || content.Length == 0)
        {
            return [];
        }

        return _runner.FindPersonSpans(content)
            .Where(span => span.Length > 0 && span.Start >= 0 && span.Start + span.Length <= content.Length)
            .Select(span => new TokenMatch(TokenType.PersonalName, content.Substring(span.Start, span.Length), span.Start, span.Length, 0.80f))
            .ToList();
    }
}
