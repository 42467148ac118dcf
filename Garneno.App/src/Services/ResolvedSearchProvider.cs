using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Garneno.App.Services;

/// <summary>
/// The search provider the active-search surfaces run against: a name and
/// a URL template using Chrome's address-bar <c>{searchTerms}</c>
/// substitution.
///
/// The neutral fallback is DuckDuckGo, marked with
/// <see cref="SearchProviderOrigin.Fallback"/> so the operator can tell
/// the fallback is active.
/// </summary>
public sealed record ResolvedSearchProvider(
    string Name,
    string UrlTemplate,
    SearchProviderOrigin Origin,
    string? Detail = null)
{
    /// <summary>
    /// Matched ordinally and case-sensitively, so "{searchterms}" is not treated as the
    /// placeholder.
    /// </summary>
    public const string SearchTermsPlaceholder = "{searchTerms}";
    public const string NeutralFallbackName = "DuckDuckGo";
    public const string NeutralFallbackTemplate = "https://duckduckgo.com/?q={searchTerms}";

    public static ResolvedSearchProvider NeutralFallback(string? detail = null) => new(
        NeutralFallbackName,
        NeutralFallbackTemplate,
        SearchProviderOrigin.Fallback,
        detail);

    /// <summary>
    /// The well-formedness every navigable search template must pass:
    ///
    /// 1. <c>{searchTerms}</c> present — without it every query would
    ///    navigate to the same page.
    /// 2. An absolute <c>http(s)</c> endpoint once the placeholder is
    ///    replaced with a throwaway token.
    ///
    /// Other placeholders and query parameters are not checked here.
    /// </summary>
    public static bool IsValidTemplate([NotNullWhen(true)] string? template)
    {
        if (string.IsNullOrWhiteSpace(template) ||
            !template.Contains(SearchTermsPlaceholder, StringComparison.Ordinal))
        {
            return false;
        }

        // The placeholder is replaced with a plain word first because braces would otherwise make
        // Uri parsing fail; only http and https pass, so other schemes are rejected.
        return Uri.TryCreate(Substitute(template, "garneno"), UriKind.Absolute, out var uri) &&
               (string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal) ||
                string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.Ordinal));
    }

    /// <summary>
    /// Provider label derived from the template's host, or "Custom" when
    /// no host can be derived.
    /// </summary>
    public static string DescribeHost(string? template)
    {
        if (string.IsNullOrWhiteSpace(template))
        {
            return "Custom";
        }

        // Relative or unparseable templates, and absolute URIs with an empty host, both fall back
        // to "Custom".
        return Uri.TryCreate(Substitute(template, "garneno"), UriKind.Absolute, out var uri) &&
               uri.Host.Length > 0
            ? uri.Host
            : "Custom";
    }

    /// <summary>
    /// The navigable search URL for one query — the template with the
    /// query inserted as a single URL-escaped value (a query containing
    /// <c>&amp;</c> or <c>#</c> cannot reshape the template around it).
    /// </summary>
    public string BuildUrl(string query)
    {
        // An empty query is allowed and inserts nothing; every occurrence of the placeholder gets
        // the same escaped value.
        ArgumentNullException.ThrowIfNull(query);

        return Substitute(UrlTemplate, query);
    }

    /// <summary>
    /// Operator-facing description — the name, with the Detail clause
    /// appended when one is present.
    /// </summary>
    public string Describe()
    {
        return Detail is { Length: > 0 }
            ? string.Create(CultureInfo.InvariantCulture, $"{Name} — {Detail}")
            : Name;
    }

    /// <summary>
    /// EscapeDataString percent-encodes reserved characters, e.g. "a&amp;b #c" becomes
    /// "a%26b%20%23c", so the query cannot add parameters or a fragment.
    /// </summary>
    private static string Substitute(string template, string query) =>
        template.Replace(SearchTermsPlaceholder, Uri.EscapeDataString(query), StringComparison.Ordinal);
}
