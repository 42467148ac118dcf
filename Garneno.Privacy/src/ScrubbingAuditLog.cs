using Garneno.Core.Audit;
using Microsoft.Extensions.Logging;

namespace Garneno.Privacy;

/// <summary>
/// Decorator around an <see cref="IAuditLog"/> that scrubs sensitive
/// payload fields through an <see cref="ITokenizationService"/> before
/// delegating to the inner log. The inner log keeps the in-memory
/// session record + optional markdown mirror — both of which inherit
/// the scrubbed entries — so anyone who later reads the audit record
/// sees <c>[EMAIL-NN7K2P-A]</c> rather than the original address.
///
/// <para>
/// <b>What gets scrubbed.</b> Entry categories in the set passed to the
/// constructor (default: <see cref="DefaultCategories"/>, i.e. <c>llm</c>)
/// have their <see cref="AuditEntry.Subject"/> + every
/// <see cref="AuditEntry.Payload"/> value passed through
/// <see cref="ITokenizationService.Tokenize(string, TokenizationPolicy, TokenMap?, CancellationToken)"/>.
/// The decorator shares a single <see cref="TokenMap"/> across all
/// scrubbed entries so repeated values dedupe to the same token.
/// Other categories are forwarded unchanged.
/// </para>
///
/// <para>
/// <b>Fail-open on tokenizer errors.</b> Any non-cancellation error
/// during Tokenize drops the entry's <see cref="AuditEntry.Subject"/>
/// to a generic <c>[REDACTED-scrub-error]</c> placeholder and clears its
/// payload, then forwards to the inner log. This keeps the
/// session-record count honest ("this entry happened") without leaking
/// the original content. A warning with <see cref="EventId"/> 1 is
/// logged when a logger is supplied.
/// </para>
/// </summary>
public sealed partial class ScrubbingAuditLog : global::Garneno.Core.Audit.IAuditLog, global::Garneno.Core.Audit.IAuditCaptureDiagnostics
{
    private readonly IAuditLog _inner;
    private readonly ITokenizationService _tokens;
    private readonly TokenizationPolicy _policy;
    private readonly HashSet<string> _categoriesToScrub;
    private readonly ILogger<ScrubbingAuditLog>? _logger;

    public ScrubbingAuditLog(
        IAuditLog inner,
        ITokenizationService tokens,
        TokenizationPolicy policy,
        IReadOnlySet<string>? categoriesToScrub = null,
        ILogger<ScrubbingAuditLog>? logger = null)
    {
        ArgumentNullException.ThrowIfNull(inner);
        ArgumentNullException.ThrowIfNull(tokens);
        ArgumentNullException.ThrowIfNull(policy);
        _inner = inner;
        _tokens = tokens;
        _policy = policy;
        // Copied into a private set with ordinal comparison, so later changes to the caller's set
        // have no effect and category matching is case-sensitive: "LLM" is not scrubbed.
        _categoriesToScrub = new HashSet<string>(categoriesToScrub ?? DefaultCategories, StringComparer.Ordinal);
        _logger = logger;
        SharedMap = new TokenMap();
    }

    /// <summary>Default category set to scrub. Pass an explicit set to
    /// the constructor to override.</summary>
    public static readonly IReadOnlySet<string> DefaultCategories = new HashSet<string>(StringComparer.Ordinal)
    {
        "llm",
    };

    /// <summary>
    /// Wider category set for callers that want every audit category
    /// scrubbed, in lieu of <see cref="DefaultCategories"/>.
    /// </summary>
    public static readonly IReadOnlySet<string> WideCategories = new HashSet<string>(StringComparer.Ordinal)
    {
        "llm",
        "chat",
        "tool",
        "file",
        "first-pass",
        "finding",
        "dump",
    };

    public IReadOnlyList<AuditEntry> Entries => _inner.Entries;

    public string? CurrentSessionFilePath => _inner.CurrentSessionFilePath;

    public event EventHandler<AuditEntryEventArgs>? EntryAdded
    {
        // Handlers attach straight to the inner log, so the entries they see are the scrubbed
        // ones.
        add => _inner.EntryAdded += value;
        remove => _inner.EntryAdded -= value;
    }

    public event EventHandler<AuditEntriesTrimmedEventArgs>? EntriesTrimmed
    {
        add
        {
            // When the inner log lacks diagnostics, subscribing does nothing and the handler never
            // fires.
            if (_inner is IAuditCaptureDiagnostics diagnostics)
            {
                diagnostics.EntriesTrimmed += value;
            }
        }
        remove
        {
            if (_inner is IAuditCaptureDiagnostics diagnostics)
            {
                diagnostics.EntriesTrimmed -= value;
            }
        }
    }

    /// <summary>
    /// These counters fall back to 0 when the inner log offers no diagnostics.
    /// </summary>
    public long TotalAppended => (_inner as IAuditCaptureDiagnostics)?.TotalAppended ?? 0L;

    public long SessionTrimmed => (_inner as IAuditCaptureDiagnostics)?.SessionTrimmed ?? 0L;

    public long ApproximateMirrorBytes => (_inner as IAuditCaptureDiagnostics)?.ApproximateMirrorBytes ?? 0L;

    /// <summary>
    /// With no inner diagnostics, int.MaxValue reports the capacity as unbounded.
    /// </summary>
    public int MirrorCapacity => (_inner as IAuditCaptureDiagnostics)?.MirrorCapacity ?? int.MaxValue;

    /// <summary>Token map shared by every scrubbed entry of this log.</summary>
    public TokenMap SharedMap { get; }

    public void BeginSession(Guid sessionId) => _inner.BeginSession(sessionId);

    public Task AppendAsync(AuditEntry entry, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entry);
        if (!_categoriesToScrub.Contains(entry.Category))
        {
            return _inner.AppendAsync(entry, cancellationToken);
        }

        AuditEntry scrubbed;
        try
        {
            // Subject and payload values all go through the same SharedMap, so a value seen in any
            // scrubbed entry gets the same token everywhere.
            var subject = _tokens.Tokenize(entry.Subject, _policy, SharedMap, cancellationToken).Content;
            var payload = entry.Payload;
            var source = entry.Payload;
            // A null or empty payload is forwarded as is, with no dictionary allocated.
            if (source is { Count: > 0 })
            {
                var tokenized = new Dictionary<string, string>(source.Count, StringComparer.Ordinal);
                foreach (var pair in source)
                {
                    tokenized[pair.Key] = _tokens.Tokenize(pair.Value, _policy, SharedMap, cancellationToken).Content;
                }
                payload = tokenized;
            }
            // The with expression builds a copy, so the caller's entry keeps its original content.
            scrubbed = entry with { Subject = subject, Payload = payload };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            if (_logger is not null)
            {
                LogTokenizerFailed(_logger, ex);
            }
            // The entry is still forwarded so the record shows it happened. Payload becomes null,
            // not an empty dictionary.
            scrubbed = entry with { Subject = "[REDACTED-scrub-error]", Payload = null };
        }

        return _inner.AppendAsync(scrubbed, cancellationToken);
    }

    public string RenderMarkdown() => _inner.RenderMarkdown();

    [LoggerMessage(EventId = 1, Level = LogLevel.Warning, Message = "ScrubbingAuditLog: tokenizer failed; dropping content for this entry")]
    private static partial void LogTokenizerFailed(ILogger logger, Exception ex);
}
