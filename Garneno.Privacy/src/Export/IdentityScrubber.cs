namespace Garneno.Privacy.Export;

/// <summary>
/// Fail-closed scrub primitives for export: plain-text substitution of the real user and machine
/// names, and tokenize-or-fallback for opaque fields.
/// </summary>
public static class IdentityScrubber
{
    /// <summary>Replace the real user form, then the real machine name, in free text. Empty real
    /// values are skipped.</summary>
    public static string SubstituteIdentity(string text, string realUser, string scrubbedUser, string realMachine, string scrubbedMachine, StringComparison comparison = StringComparison.Ordinal)
    {
        ArgumentNullException.ThrowIfNull(text);

        var result = text;
        if (!string.IsNullOrEmpty(realUser))
        {
            // The user is replaced first; if the machine name contains the user string, the
            // machine replacement sees the already-substituted text.
            result = result.Replace(realUser, scrubbedUser, comparison);
        }

        // An empty search string would make Replace throw, which is why empty values are skipped.
        if (!string.IsNullOrEmpty(realMachine))
        {
            result = result.Replace(realMachine, scrubbedMachine, comparison);
        }

        return result;
    }

    /// <summary>
    /// Tokenize-or-fallback for an opaque field: the tokenized content when tokenization changed the
    /// value, else <paramref name="redactedFallback"/>; a tokenization fault yields a redaction marker.
    /// </summary>
    public static string ScrubField(
        ITokenizationService tokens,
        TokenizationPolicy policy,
        TokenMap sharedMap,
        string raw,
        string redactedFallback,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(tokens);
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentNullException.ThrowIfNull(raw);

        try
        {
            var content = tokens.Tokenize(raw, policy, sharedMap, cancellationToken).Content;
            // An unchanged value means no token matched; returning the fallback keeps an
            // undetected raw value out of the output.
            return string.Equals(content, raw, StringComparison.Ordinal)
                ? redactedFallback   // nothing was tokenized: the raw value must not pass through
                : content;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return $"[REDACTED-scrub-error: {ex.GetType().Name}]"; // fail closed: never leak a raw value
        }
    }
}
