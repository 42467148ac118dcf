using Garneno.Core.Audit;

namespace Garneno.Privacy.Export;

/// <summary>
/// Scrubs audit entries for export: the entry's <see cref="AuditEntry.Subject"/> and every
/// <see cref="AuditEntry.Payload"/> value are tokenized against the same shared
/// <see cref="TokenMap"/> a router session uses, so the same value resolves to the same token in
/// the export and in the session.
/// </summary>
/// <remarks>
/// <para>With no category set (the default) every entry is scrubbed. With a set, only entries in
/// those categories — plus the wide categories, which are always added — are scrubbed; entries in
/// other categories are returned verbatim.</para>
/// </remarks>
public sealed class ExportAuditEntryScrubber
{
    private readonly ITokenizationService _tokens;
    private readonly TokenizationPolicy _policy;
    private readonly HashSet<string>? _categoriesToScrub; // null = scrub all categories

    public ExportAuditEntryScrubber(
        ITokenizationService tokens,
        TokenizationPolicy policy,
        TokenMap sharedMap,
        IReadOnlySet<string>? categoriesToScrub = null)
    {
        ArgumentNullException.ThrowIfNull(tokens);
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentNullException.ThrowIfNull(sharedMap);

        _tokens = tokens;
        _policy = policy;
        SharedMap = sharedMap;

        if (categoriesToScrub is not null)
        {
            var scrub = new HashSet<string>(categoriesToScrub, StringComparer.Ordinal);
            // The union is built once here, so the caller's set is never modified.
            scrub.UnionWith(ScrubbingAuditLog.WideCategories); // active enforcement: a wide category is ALWAYS scrubbed even if the caller omits it
            _categoriesToScrub = scrub;
        }
    }

    /// <summary>The same map the routed sessions tokenize against.</summary>
    public TokenMap SharedMap { get; }

    public AuditEntry Scrub(AuditEntry entry, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entry);

        // A null set means nothing is exempt; a set that does not contain the category returns the
        // entry verbatim.
        if (_categoriesToScrub?.Contains(entry.Category) == false)
        {
            return entry; // exempt category: returned verbatim.
        }

        try
        {
            // Subject and each payload value go through the shared map, so equal values get equal
            // tokens within one export.
            var scrubbedSubject = _tokens.Tokenize(entry.Subject, _policy, SharedMap, cancellationToken).Content;

            IReadOnlyDictionary<string, string>? scrubbedPayload = entry.Payload;
            // A null or empty payload is passed through as it is, with no copy made.
            if (entry.Payload is { Count: > 0 } payload)
            {
                // Keys are copied unchanged; only the values are tokenized.
                var copy = new Dictionary<string, string>(payload.Count, StringComparer.Ordinal);
                foreach (var pair in payload)
                {
                    copy[pair.Key] = _tokens.Tokenize(pair.Value, _policy, SharedMap, cancellationToken).Content;
                }

                scrubbedPayload = copy;
            }

            return entry with { Subject = scrubbedSubject, Payload = scrubbedPayload };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Fail CLOSED, not open: an export copy that cannot be scrubbed must never carry the
            // raw original through. Payload is dropped WHOLE rather than redacted value-by-value.
            return entry with { Subject = "[REDACTED-scrub-error]", Payload = null };
        }
    }
}
