using Garneno.Privacy;

namespace Garneno.App.Diagnostics;

/// <summary>Tokenizes the debug-log ring's tail before the crash writer copies it into a crash
/// log, with the default privacy policy and a map of its own, so no raw secret or identifier
/// reaches the file.</summary>
internal static class CrashRingScrubber
{
    public static IEnumerable<string> ScrubTail(IReadOnlyList<string> lines)
    {
        ArgumentNullException.ThrowIfNull(lines);
        var tokens = new TokenizationService();
        var policy = TokenizationPolicy.CreateDefault();
        var map = new TokenMap();
        return [.. lines.Select(line => tokens.Tokenize(line, policy, map).Content)];
    }
}
