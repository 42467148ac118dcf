/*
 * Turns a search engine name the user typed, or a short token, into a ResolvedSearchProvider
 * holding the canonical engine name and its query URL template. TryResolveByToken maps the
 * duckduckgo, google and bing tokens to engine names and hands them to TryResolveByName. That
 * method maps aliases to canonical names, then looks up the template, ignoring case in both
 * tables.
 */
using System.Diagnostics.CodeAnalysis;

namespace Garneno.App.Services;

/// <summary>
/// Table of well-known search engines the user can name in Settings instead of pasting
/// a raw template, so typing a known engine's name resolves to that engine's template.
/// </summary>
internal static class KnownSearchProviders
{
    /// <summary>
    /// The auto and custom tokens are not in TryResolveByToken's switch, so resolving them by token
    /// returns false.
    /// </summary>
    public const string AutoToken = "auto";
    public const string DuckDuckGoToken = "duckduckgo";
    public const string GoogleToken = "google";
    public const string BingToken = "bing";
    public const string CustomToken = "custom";

    /// <summary>Case-insensitive lookup by canonical engine name (e.g. "DuckDuckGo") or a known alias.</summary>
    public static bool TryResolveByName(string? name, SearchProviderOrigin origin, string detail, [NotNullWhen(true)] out ResolvedSearchProvider? provider)
    {
        provider = null;
        // Null, empty or whitespace-only names fail with provider left null.
        if (string.IsNullOrWhiteSpace(name)) return false;
        var trimmed = name.Trim();
        // A name with no alias falls back to itself, so "duck duck go" becomes "DuckDuckGo" while
        // "Ecosia" stays "Ecosia".
        var canonical = CanonicalNameByAlias.GetValueOrDefault(trimmed, trimmed);
        // Names missing from the table fail here, so "Kagi" returns false.
        if (!TemplatesByName.TryGetValue(canonical, out var template))
        {
            return false;
        }

        // Echo back the canonical casing from the table even if the caller used different casing.
        foreach (var candidate in TemplatesByName.Keys)
        {
            // Without this loop "GOOGLE" would come back with the caller's casing; the scan
            // replaces it with the table key "Google".
            if (string.Equals(candidate, canonical, StringComparison.OrdinalIgnoreCase))
            {
                canonical = candidate;
                break;
            }
        }

        provider = new ResolvedSearchProvider(canonical, template, origin, detail);
        return true;
    }

    /// <summary>Resolve by the short token a caller might've written in code/tests.</summary>
    public static bool TryResolveByToken(string? token, [NotNullWhen(true)] out ResolvedSearchProvider? provider)
    {
        provider = null;
        // " Google " is trimmed and lowercased to "google", which maps to "Google"; a null token
        // yields a null name.
        var name = token?.Trim().ToLowerInvariant() switch
        {
            DuckDuckGoToken => "DuckDuckGo",
            GoogleToken => "Google",
            BingToken => "Bing",
            _ => null
        };
        // Every token that resolves is tagged as a user setting with the fixed detail "chosen in
        // Settings".
        return name is not null && TryResolveByName(name, SearchProviderOrigin.UserSetting, "chosen in Settings", out provider);
    }

    /// <summary>
    /// Each template keeps the {searchTerms} placeholder where the query goes.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> TemplatesByName =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["DuckDuckGo"] = "https://duckduckgo.com/?q={searchTerms}",
            ["Google"] = "https://www.google.com/search?q={searchTerms}",
            ["Bing"] = "https://www.bing.com/search?q={searchTerms}",
            ["Yahoo"] = "https://search.yahoo.com/search?p={searchTerms}",
            ["Ecosia"] = "https://www.ecosia.org/search?q={searchTerms}",
            ["Startpage"] = "https://www.startpage.com/sp/search?query={searchTerms}",
            ["Brave"] = "https://search.brave.com/search?q={searchTerms}",
            ["Qwant"] = "https://www.qwant.com/?q={searchTerms}",
            ["Yandex"] = "https://yandex.com/search/?text={searchTerms}",
            ["Baidu"] = "https://www.baidu.com/s?wd={searchTerms}"
        };

    /// <summary>
    /// Every alias value must be a key in TemplatesByName, or the lookup at the template step
    /// fails.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> CanonicalNameByAlias =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["com.duckduckgo"] = "DuckDuckGo",
            ["com.google.www"] = "Google",
            ["com.bing.www"] = "Bing",
            ["com.yahoo.www"] = "Yahoo",
            ["com.ecosia.www"] = "Ecosia",
            ["duckduckgo"] = "DuckDuckGo",
            ["duck duck go"] = "DuckDuckGo",
            ["google search"] = "Google",
            ["microsoft bing"] = "Bing",
            ["bing search"] = "Bing",
            ["brave search"] = "Brave",
            ["startpage.com"] = "Startpage",
            ["yandex"] = "Yandex"
        };
}
