namespace Garneno.Privacy.Export;

/// <summary>
/// Export-side free-text scrubber: tokenizes text against the same shared <see cref="TokenMap"/>
/// the router session uses, and fails closed — a text that cannot be scrubbed is replaced by a
/// redaction marker, never written raw.
/// </summary>
public sealed class ExportTextScrubber
{
    private readonly ITokenizationService _tokens;
    private readonly TokenizationPolicy _policy;

    public ExportTextScrubber(ITokenizationService tokens, TokenizationPolicy policy, TokenMap sharedMap)
    {
        ArgumentNullException.ThrowIfNull(tokens);
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentNullException.ThrowIfNull(sharedMap);

        _tokens = tokens;
        _policy = policy;
        SharedMap = sharedMap;
    }

    /// <summary>The same map the router session tokenizes against.</summary>
    public TokenMap SharedMap { get; }

    public string Scrub(string text, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(text);

        try
        {
            // Only the Content of the result is returned; the map is updated in place as a shared
            // side effect.
            return _tokens.Tokenize(text, _policy, SharedMap, cancellationToken).Content;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Fail closed, never open: a scrub fault must not break the artifact write, but
            // an unscrubbed SSN/email must never survive into any output file either.
            return $"[REDACTED-scrub-error:{ex.GetType().Name}]";
        }
    }
}
