namespace Garneno.WindowsDump;

/// <summary>
/// Builds the public web search query an advanced user can follow for Windows dumps.
/// </summary>
public static class DumpSearchLinkBuilder
{
    /// <summary>
    /// Builds a search query from a bug check code and faulting module when available.
    /// </summary>
    /// <param name="bugCheckCode">Bug check code, which may be empty for unanalyzed dumps.</param>
    /// <param name="faultingModule">Faulting module or driver, which may be unavailable.</param>
    /// <returns>Search terms safe to URL-encode and display.</returns>
    public static string BuildSearchQuery(string? bugCheckCode, string? faultingModule)
    {
        // Bug check code comes before the module so the query reads the same way each time, for
        // example "0x0000007E foo.sys".
        List<string> terms = [];
        if (!string.IsNullOrWhiteSpace(bugCheckCode))
        {
            terms.Add(bugCheckCode.Trim());
        }

        if (!string.IsNullOrWhiteSpace(faultingModule))
        {
            terms.Add(faultingModule.Trim());
        }

        // Whitespace-only inputs count as absent, so two blank fields yield GenericQuery rather
        // than an empty string.
        return terms.Count > 0 ? string.Join(' ', terms) : GenericQuery;
    }

    /// <summary>Fallback query when no stable diagnostic fields are parsed.</summary>
    public const string GenericQuery = "Windows bug check analysis";
}
