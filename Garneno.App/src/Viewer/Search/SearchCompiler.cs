using System.Text.RegularExpressions;

namespace Garneno.App.Viewer.Search;

/// <summary>
/// Turns a <see cref="SearchQuery"/> into a <see cref="CompiledSearch"/>: Normal searches the text
/// as typed, Extended first turns its escapes (\n, \t, \x41 …) into characters, and Regex compiles
/// a .NET regular expression with a match timeout. Match case and whole word apply to all three.
/// An invalid pattern gives a <see cref="SearchError"/> instead of a search.
/// </summary>
internal static class SearchCompiler
{
    public static readonly TimeSpan DefaultMatchTimeout = TimeSpan.FromSeconds(2);

    public static bool TryCompile(SearchQuery query, TimeSpan matchTimeout, out CompiledSearch compiled, out SearchError? error)
    {
        ArgumentNullException.ThrowIfNull(query);
        error = null;
        var comparison = query.MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        try
        {
            switch (query.Mode)
            {
                case SearchMode.Regex:
                    var pattern = query.WholeWord ? $@"\b(?:{query.Text})\b" : query.Text;
                    var options = RegexOptions.CultureInvariant | (query.MatchCase ? RegexOptions.None : RegexOptions.IgnoreCase);
                    compiled = new RegexCompiledSearch(new Regex(pattern, options, matchTimeout));
                    return true;
                case SearchMode.Extended:
                    compiled = new LiteralCompiledSearch(ExtendedEscapeTranslator.TranslateExtended(query.Text), comparison, query.WholeWord);
                    return true;
                default:
                    compiled = new LiteralCompiledSearch(query.Text, comparison, query.WholeWord);
                    return true;
            }
        }
        catch (ArgumentException ex)
        {
            compiled = null!;
            error = new SearchError(query.Mode == SearchMode.Regex
                ? $"Invalid regular expression: {ex.Message}"
                : $"Invalid search text: {ex.Message}");
            return false;
        }
    }

    private sealed class RegexCompiledSearch(Regex regex) : CompiledSearch
    {
        public override bool TryFindNextInLine(ReadOnlySpan<char> line, int fromColumn, out int start, out int length)
        {
            start = 0;
            length = 0;
            if (fromColumn > line.Length) return false;
            foreach (var match in regex.EnumerateMatches(line, fromColumn))
            {
                start = match.Index;
                length = match.Length;
                return true;
            }

            return false;
        }
    }
}
