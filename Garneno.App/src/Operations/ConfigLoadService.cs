/*
 * Imports each requested config file in order, reporting 1-based progress before each attempt.
 * Each successful import is registered in the store, added to the result and audited. Any
 * exception other than cancellation is logged and recorded as a failure with the file's path,
 * label and message.
 */
using System.Globalization;
using System.IO;
using Garneno.Config;
using Garneno.Core.Audit;
using Microsoft.Extensions.Logging;

namespace Garneno.App.Operations;

/// <summary>
/// The config-import brain: imports a batch of .cfg files, registers each
/// successful import in the session store so every later pipeline run sees
/// them, and audits each import. One file failing never aborts the batch.
/// </summary>
public sealed partial class ConfigLoadService : IConfigLoadService
{
	private readonly IConfigImporter _importer;
	private readonly IAuditLog _auditLog;
	private readonly ILogger<ConfigLoadService> _logger;

	public ConfigLoadService(
		IConfigImporter importer,
		IConfigSessionStore store,
		IAuditLog auditLog,
		ILogger<ConfigLoadService> logger)
	{
		_importer = importer ?? throw new ArgumentNullException(nameof(importer));
		_auditLog = auditLog ?? throw new ArgumentNullException(nameof(auditLog));
		_logger = logger ?? throw new ArgumentNullException(nameof(logger));
		// Exposed so callers can reach the same store that imports are registered into.
		Store = store ?? throw new ArgumentNullException(nameof(store));
	}

	public IConfigSessionStore Store { get; }

	public async Task<ConfigLoadResult> LoadAsync(
		IReadOnlyList<ConfigLoadRequest> requests,
		IProgress<ConfigImportProgress>? progress = null,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(requests);

		var loaded = new List<ConfigSource>();
		var failures = new List<ConfigLoadFailure>();
		var index = 0;

		foreach (var request in requests)
		{
			cancellationToken.ThrowIfCancellationRequested();

			// The count is 1-based, so the third of five requests reports (3, 5, label).
			index++;
			// A null, empty or whitespace label falls back to the file name, so "dir/b.cfg" is
			// shown as "b.cfg".
			var displayName = string.IsNullOrWhiteSpace(request.DisplayName)
				? Path.GetFileName(request.Path)
				: request.DisplayName;
			progress?.Report(new ConfigImportProgress(index, requests.Count, displayName));

			try
			{
				var source = await _importer
					.ImportFileAsync(request.Path, displayName, cancellationToken)
					.ConfigureAwait(false);
				// If registration throws, the file becomes a failure and is not added to the
				// loaded list or audited.
				Store.Register(source);
				loaded.Add(source);
				EmitImportAudit(source);
			}
			catch (OperationCanceledException)
			{
				// Cancellation aborts the whole batch with no result, but files imported before it
				// stay registered in the store.
				throw;
			}
			catch (Exception ex)
			{
				LogImportFailed(displayName, ex.GetType().Name, ex.Message);
				failures.Add(new ConfigLoadFailure(request.Path, displayName, ex.Message));
			}
		}

		return new ConfigLoadResult(loaded, failures);
	}

	/// <summary>
	/// The returned task is not awaited, so the import loop does not wait for the audit write to
	/// finish.
	/// </summary>
	private void EmitImportAudit(ConfigSource source) =>
		_auditLog.AppendAsync(new AuditEntry(
			DateTimeOffset.UtcNow,
			"config",
			"import",
			source.DisplayName,
			new Dictionary<string, string>(StringComparer.Ordinal)
			{
				["kind"] = source.Kind.ToString(),
				["provenance"] = source.Provenance.ToString(),
				["nodes"] = source.NodeCount.ToString(CultureInfo.InvariantCulture),
				["bytes"] = source.EstimatedMemoryBytes.ToString(CultureInfo.InvariantCulture)
			}), CancellationToken.None);

	[LoggerMessage(
		EventId = 1,
		Level = LogLevel.Warning,
		Message = "[config:import] '{DisplayName}' failed to import: {ErrorType}: {Message}")]
	private partial void LogImportFailed(string displayName, string errorType, string message);
}
