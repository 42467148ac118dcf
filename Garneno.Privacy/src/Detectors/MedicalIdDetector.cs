using System.Text.RegularExpressions;

namespace Garneno.Privacy.Detectors;

/// <summary>
/// Detects medical record and patient identifiers behind their label (<c>MRN: 00123456</c>,
/// <c>patient id=AB-449-2031</c>, <c>NHS number 943 476 5919</c>). Only the identifier is
/// reported, and it must hold a digit.
/// </summary>
public sealed partial class MedicalIdDetector : IDetector
{
    public TokenType Type => TokenType.MedicalId;

    public IEnumerable<TokenMatch> Detect(string content)
    {
        ArgumentNullException.ThrowIfNull(content);
        return DetectCore(content);
    }

    private static IEnumerable<TokenMatch> DetectCore(string content)
    {
        foreach (Match match in MedicalIdRegex().Matches(content))
        {
            var id = match.Groups["id"];
            if (id.Value.AsSpan().ContainsAnyInRange('0', '9'))
                yield return new TokenMatch(TokenType.MedicalId, id.Value, id.Index, id.Length, 0.85f);
        }
    }

    [GeneratedRegex(@"\b(?:MRN|medical[ _-]?record(?:[ _-]?(?:number|no|num))?|patient[ _-]?(?:id|number|no)|health[ _-]?(?:card|id)|NHS(?:[ _-]?(?:number|no))?)\b[ \t#:=.]*(?<id>[A-Za-z0-9](?:[A-Za-z0-9-]|(?<=\d) (?=\d)){4,18}[A-Za-z0-9])\b", RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase)]
    private static partial Regex MedicalIdRegex();
}
