using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;

namespace Garneno.App.Services;

/// <summary>
/// Reduces an imported browser search template to a navigable
/// <see cref="ResolvedSearchProvider"/> template.
///
/// Chrome's <c>{google:baseURL}</c> macro is expanded; a template whose
/// endpoint carries any placeholder other than <c>{searchTerms}</c> is
/// rejected; other placeholders are stripped from the query and fragment,
/// and parameters left empty by that stripping are dropped.
/// </summary>
internal static partial class SearchTemplateNormalizer
{
    private const string GoogleBaseUrlMacro = "{google:baseURL}";
    private const string GoogleBaseUrl = "https://www.google.com/";

    /// <summary>
    /// Reduces <paramref name="raw"/> to a navigable template, or returns
    /// false when no valid template can be built from it.
    /// </summary>
    public static bool TryNormalize(string? raw, [NotNullWhen(true)] out string? normalized)
    {
        normalized = null;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        // {google:baseURL} is Chrome's own host macro; it stands for
        // google.com in these templates.
        var source = raw.Trim().Replace(GoogleBaseUrlMacro, GoogleBaseUrl, StringComparison.Ordinal);

        // The first '?' or '#' splits the endpoint from the rest, so a '?' inside a fragment stays
        // part of that fragment.
        var queryStart = source.IndexOfAny(['?', '#']);
        var endpoint = queryStart < 0 ? source : source[..queryStart];
        var queryAndFragment = queryStart < 0 ? string.Empty : source[queryStart..];

        // A placeholder in the endpoint other than {searchTerms} has no
        // value we can supply, so the template is rejected.
        if (HasForeignPlaceholder(endpoint))
        {
            return false;
        }

        var stripped = StripQueryAndFragment(queryAndFragment);
        var reduced = endpoint + stripped;

        // The assignment runs only when validation passes, so normalized stays null on every false
        // return.
        return ResolvedSearchProvider.IsValidTemplate(reduced) && (normalized = reduced) is not null;
    }

    private static bool HasForeignPlaceholder(string endpoint)
    {
        foreach (var match in Placeholder().EnumerateMatches(endpoint))
        {
            // {searchTerms} is the one this resolver substitutes; everything
            // else in the braces belongs to the engine this template came
            // from.
            if (!endpoint.AsSpan(match.Index, match.Length)
                    .SequenceEqual(ResolvedSearchProvider.SearchTermsPlaceholder.AsSpan()))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The pattern matches one innermost brace pair, e.g. "{google:x}" but not across "{a{b}"; the
    /// timeout bounds matching on hostile input.
    /// </summary>
    [GeneratedRegex(@"\{[^{}]*\}", RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 1000)]
    private static partial Regex Placeholder();

    private static string StripQueryAndFragment(string queryAndFragment)
    {
        if (queryAndFragment.Length == 0)
        {
            return string.Empty;
        }

        // A fragment with no query at all.
        if (queryAndFragment[0] == '#')
        {
            return '#' + StripPlaceholders(queryAndFragment[1..]);
        }

        var hashIndex = queryAndFragment.IndexOf('#', StringComparison.Ordinal);
        // The leading '?' is dropped here and added back only if any parameter survives.
        var query = hashIndex < 0 ? queryAndFragment[1..] : queryAndFragment[1..hashIndex];
        var fragment = hashIndex < 0 ? string.Empty : '#' + StripPlaceholders(queryAndFragment[(hashIndex + 1)..]);

        var kept = new List<string>();
        // Empty segments from "&&" or a trailing '&' become empty after cleaning and are dropped.
        foreach (var segment in query.Split('&'))
        {
            var cleaned = StripPlaceholders(segment);
            if (cleaned.Length == 0)
            {
                continue;
            }

            // "a={b}" with the placeholder removed leaves "a=" — a parameter
            // whose value only the engine could supply, so it is dropped.
            // Parameters that were already valueless in the template stay.
            if (!string.Equals(cleaned, segment, StringComparison.Ordinal) && IsValueless(cleaned))
            {
                continue;
            }

            kept.Add(cleaned);
        }

        return (kept.Count == 0 ? string.Empty : '?' + string.Join('&', kept)) + fragment;
    }

    private static string StripPlaceholders(string text)
    {
        // Every placeholder except {searchTerms} is removed.
        return Placeholder().Replace(text, m =>
            string.Equals(m.Value, ResolvedSearchProvider.SearchTermsPlaceholder, StringComparison.Ordinal) ? m.Value : string.Empty);
    }

    /// <summary>
    /// True only when the single '=' is the last character; "a=b=" has an earlier '=' and is kept.
    /// </summary>
    private static bool IsValueless(string segment) =>
        segment[^1] == '=' && segment.IndexOf('=', StringComparison.Ordinal) == segment.Length - 1;
}
