/*
 * Scans each line for M/D/YYYY and ISO YYYY-MM-DD dates whose year lies from 1900 to 2010. A birth
 * keyword on the line, or the context assumed through DetectAssumingContext, decides the outcome.
 * With it, both formats are reported at 0.90. Without it, only M/D/YYYY dates with a year from
 * 1920 to 2005 are reported, at 0.72, and ISO dates are skipped.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Garneno.Privacy.Detectors;

/// <summary>
/// Detects birth dates (M/D/YYYY) when co-located with DOB context, plus ISO dates
/// near DOB keywords. A standalone M/D/YYYY can still fire with lower confidence when the
/// year is in a typical birth range.
/// </summary>
public sealed partial class DateOfBirthDetector : IContextGatedDetector
{
    private static readonly string[] DobKeywords =
    [
        "dob", "birth_date", "birthdate", "date_of_birth", "dateofbirth",
        "born", "birth date", "date of birth"
    ];

    private const int MinBirthYear = 1900;
    private const int MaxBirthYear = 2010;

    public TokenType Type => TokenType.DateOfBirth;

    public IEnumerable<TokenMatch> Detect(string content)
    {
        ArgumentNullException.ThrowIfNull(content);
        return DetectCore(content, assumeContext: false);
    }

    public IEnumerable<TokenMatch> DetectAssumingContext(string content)
    {
        ArgumentNullException.ThrowIfNull(content);
        return DetectCore(content, assumeContext: true);
    }

    private static IEnumerable<TokenMatch> DetectCore(string content, bool assumeContext)
    {
        var lineStart = 0;
        while (lineStart <= content.Length)
        {
            var lineEnd = content.IndexOf('\n', lineStart);
            if (lineEnd < 0)
            {
                lineEnd = content.Length;
            }

            var line = content[lineStart..lineEnd];
            // This is computed once per line; assumeContext skips the keyword scan and treats
            // every line as having one.
            var hasDobKeyword = assumeContext || HasDobKeyword(line);

            foreach (Match match in MdyRegex().Matches(line))
            {
                // The 1900–2010 bound applies in both modes before any confidence choice, so even
                // with a keyword "3/4/2015" is dropped.
                if (!TryParseYear(match.Value, out var year) || year is < MinBirthYear or > MaxBirthYear)
                {
                    continue;
                }

                // With keyword: high confidence. Without: medium confidence, but only if the year
                // looks birth-plausible (reduces false positives on version dates).
                if (hasDobKeyword || IsBirthPlausibleYear(year))
                {
                    yield return new TokenMatch(
                        TokenType.DateOfBirth,
                        match.Value,
                        StartIndex: lineStart + match.Index,
                        Length: match.Length,
                        Confidence: hasDobKeyword ? 0.90f : 0.72f);
                }
            }

            if (hasDobKeyword)
            {
                // This pass runs only when a keyword is on the line, so an ISO date on its own is
                // never reported.
                foreach (Match match in IsoRegex().Matches(line))
                {
                    if (!TryParseYear(match.Value, out var year) || year is < MinBirthYear or > MaxBirthYear)
                    {
                        continue;
                    }

                    yield return new TokenMatch(
                        TokenType.DateOfBirth,
                        match.Value,
                        StartIndex: lineStart + match.Index,
                        Length: match.Length,
                        Confidence: 0.90f);
                }
            }

            lineStart = lineEnd + 1;
        }
    }

    private static bool HasDobKeyword(string line)
    {
        // Keywords are matched as lowercase substrings anywhere in the line, so "DOB:" and "Date
        // of Birth" both count.
        var lower = line.ToLowerInvariant();
        foreach (var kw in DobKeywords)
        {
            if (lower.Contains(kw, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    private static bool TryParseYear(string dateText, out int year)
    {
        year = 0;
        // The first run of four digits is the year in both formats, since month and day have at
        // most two digits: for example, "07/04/1985" yields 1985.
        var yearMatch = YearExtractRegex().Match(dateText);
        // NumberStyles.None accepts digits only, and the regex supplies exactly four of them, so
        // parsing cannot overflow.
        return yearMatch.Success
            && int.TryParse(yearMatch.Value, NumberStyles.None, CultureInfo.InvariantCulture, out year);
    }

    private static bool IsBirthPlausibleYear(int year)
    {
        // Medium-confidence M/D/YYYY matches are kept only when the year is clearly in a birth
        // range — not "today minus 13 years", which would fire on version years (2025, 2026).
        const int MinBirthPlausibleYear = 1920;
        const int MaxBirthPlausibleYear = 2005;
        return year is >= MinBirthPlausibleYear and <= MaxBirthPlausibleYear;
    }

    /// <summary>
    /// Month and day may omit a leading zero, each separator may be '/' or '-' on its own, and the
    /// day is not checked against the month.
    /// </summary>
    [GeneratedRegex(@"\b(?:0?[1-9]|1[0-2])[/\-](?:0?[1-9]|[12]\d|3[01])[/\-](?:19|20)\d{2}\b", RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture | RegexOptions.NonBacktracking)]
    private static partial Regex MdyRegex();

    /// <summary>
    /// The lookarounds reject a date preceded by 'T' or a digit, or followed by 'T', ':' or a
    /// digit, so "1990-05-01T10:00" is skipped. Lookarounds are not supported by NonBacktracking,
    /// which this regex does not set.
    /// </summary>
    [GeneratedRegex(@"(?<![T\d])(?:19|20)\d{2}-(?:0[1-9]|1[0-2])-(?:0[1-9]|[12]\d|3[01])(?![T:\d])", RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture)]
    private static partial Regex IsoRegex();

    [GeneratedRegex(@"\d{4}", RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture | RegexOptions.NonBacktracking)]
    private static partial Regex YearExtractRegex();
}
