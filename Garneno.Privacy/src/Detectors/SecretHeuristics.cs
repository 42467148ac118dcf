namespace Garneno.Privacy.Detectors;

/// <summary>
/// The checks the secret detectors share: keyword context on a line, character entropy, and the
/// placeholder values that documentation and templates put where a secret would go.
/// </summary>
internal static class SecretHeuristics
{
    private static readonly string[] PlaceholderWords =
    [
        "example", "changeme", "change_me", "placeholder", "redacted", "your", "xxxx",
        "****", "<", "${", "{{", "%(",
    ];

    /// <summary>True when any of <paramref name="keywords"/> occurs in <paramref name="line"/>, case ignored.</summary>
    internal static bool ContainsKeyword(string line, string[] keywords)
    {
        foreach (var keyword in keywords)
        {
            if (line.Contains(keyword, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Shannon entropy of the characters of <paramref name="value"/>, in bits per character.</summary>
    internal static double ShannonEntropyBitsPerChar(ReadOnlySpan<char> value)
    {
        if (value.IsEmpty)
        {
            return 0;
        }

        var counts = new Dictionary<char, int>();
        foreach (var c in value)
        {
            counts[c] = counts.GetValueOrDefault(c) + 1;
        }

        var entropy = 0.0;
        foreach (var count in counts.Values)
        {
            var p = (double)count / value.Length;
            entropy -= p * Math.Log2(p);
        }

        return entropy;
    }

    /// <summary>True when <paramref name="value"/> reads as a template or documentation stand-in, or
    /// repeats a single character.</summary>
    internal static bool LooksLikePlaceholder(string value)
    {
        if (value.Length > 0 && value.AsSpan().IndexOfAnyExcept(value[0]) < 0)
        {
            return true;
        }

        return ContainsKeyword(value, PlaceholderWords);
    }
}
