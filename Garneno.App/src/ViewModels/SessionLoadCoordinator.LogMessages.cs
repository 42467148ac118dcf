using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Garneno.Agent.Analysis;
using Garneno.App.Operations;
using Garneno.App.Services.Recovery;
using Garneno.Core.Analysis;
using Garneno.Core.Insights;
using Garneno.Core.Diagnostics;
using Garneno.Core.Models;
using Garneno.Core.Sessions;
using Garneno.Export;
using Garneno.Llm.Diagnostics;
using Garneno.Privacy;
using Garneno.Storage.Settings;
using Garneno.Time;
using Microsoft.Extensions.Logging;

namespace Garneno.App.ViewModels;

/// <summary>
/// Drives load → background parse → detection → result assembly for a set of source
/// files. Owns the per-generation cts, the pcap/evtx fast paths, CSV expansion, and the
/// NetScaler path merge; reports phase progress back to the <see cref="MainWindowViewModel"/>
/// (its report-phase surface) and applies repeatable conclusion steps to notable findings
/// (its steering surface); and commits one completed-session result into collections, findings,
/// and selection (its state-commit surface). Private finding-marker/keypoint scanning, export
/// bodies, and player write-through stay on the shell-facing facade.
/// </summary>
public sealed partial class SessionLoadCoordinator : ObservableObject
{
    /// <summary>
    /// Placeholders bind to parameters by name, not position, so the message shows key before label
    /// even though the signature takes label first. Renaming a parameter without renaming its
    /// placeholder breaks the source-generated logger.
    /// </summary>
    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "[load:synthesis] derived playbook '{Key}' for unknown type '{Label}'")]
    private partial void LogPlaybookSynthesized(string label, string key);

    /// <summary>
    /// Logged at Warning because the sweep stops early while keeping the findings it has already
    /// gathered. The count is those retained findings, not a total for the whole sweep. Here too,
    /// placeholders bind to parameters by name, so the signature order need not match the message.
    /// </summary>
    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "[exhaustive] sweep stopped on a failed batch — surfaced to the user ({AccumulatedFindings} findings retained): {FailureReason} (#1100)")]
    private partial void LogExhaustiveBatchFailedSurfaced(string failureReason, int accumulatedFindings);
}
