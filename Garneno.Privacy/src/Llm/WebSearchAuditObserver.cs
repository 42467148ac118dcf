using Garneno.Core.Audit;
using Garneno.Llm;
using Microsoft.Extensions.Logging;

namespace Garneno.Privacy.Llm;

/// <summary>Observes server-tool queries raised by an LLM provider and records them to the audit log for the GDPR record.</summary>
public sealed partial class WebSearchAuditObserver(IAuditLog auditLog, ILogger<WebSearchAuditObserver> logger) : IOutboundQueryObserver {
  private readonly IAuditLog _auditLog = auditLog ?? throw new ArgumentNullException(nameof(auditLog));

  private readonly ILogger<WebSearchAuditObserver> _logger = logger ?? throw new ArgumentNullException(nameof(logger));

  /// <inheritdoc />
  public void OnServerToolQuery(string toolName, string query) {
    // Both checks run before logging or the audit write, so a null argument throws here and
    // records nothing.
    ArgumentNullException.ThrowIfNull(toolName);
    ArgumentNullException.ThrowIfNull(query);

    // Only the tool name goes to the debug log; the query text is kept out of it and reaches only
    // the audit entry.
    LogObservedQuery(toolName);

    // Fire-and-forget: an audit write must never fail the user question.
    _ = _auditLog.AppendAsync(
        new AuditEntry(DateTimeOffset.UtcNow, "llm", "web-search", query, new Dictionary<string, string>(StringComparer.Ordinal) { ["tool"] = toolName }),
        CancellationToken.None);
  }

  /// <summary>
  /// The logger source generator supplies the body of this partial method, which is why the class
  /// is partial.
  /// </summary>
  [LoggerMessage(EventId = 1, Level = LogLevel.Debug, Message = "Recorded outbound server-tool query for tool {ToolName}")]
  private partial void LogObservedQuery(string toolName);
}
