using System.Text.Json;

namespace Garneno.Agent.Tools;

// Small argument-extraction helpers shared by the artifact tools: an
// optional-string read and an enum-constrained read. Internal: not part
// of the agent-tool contract.
internal static class ArtifactToolArgs
{
    // Optional string scope. Null when absent or when the value is empty /
    // whitespace — callers treat null as "no scope".
    public static string? TryGetString(JsonElement args, string name)
    {
        // Non-object arguments, or a property of any non-string kind, read as absent.
        if (args.ValueKind == JsonValueKind.Object
            && args.TryGetProperty(name, out var v)
            && v.ValueKind == JsonValueKind.String)
        {
            var s = v.GetString();
            // Blank strings are folded into null, so "" and "   " behave like an omitted argument.
            return string.IsNullOrWhiteSpace(s) ? null : s;
        }
        return null;
    }

    // A scope string that defaults to `fallback`.
    public static string GetString(JsonElement args, string name, string fallback)
        => TryGetString(args, name) ?? fallback;

    // Enum-constrained argument: returns the matching entry of `allowed`
    // (case-insensitive) when the supplied value is one of them; otherwise
    // `fallback`. Lets a tool accept a fixed set of values without trusting
    // the model to stay in-range.
    public static string GetEnum(JsonElement args, string name, string fallback, params string[] allowed)
    {
        // The returned value takes the casing of the allowed entry, not the model's input. The
        // fallback is returned as given and is not checked against allowed.
        var supplied = TryGetString(args, name);
        if (supplied is null) return fallback;
        foreach (var a in allowed)
            if (string.Equals(a, supplied, StringComparison.OrdinalIgnoreCase))
                return a;
        return fallback;
    }
}
