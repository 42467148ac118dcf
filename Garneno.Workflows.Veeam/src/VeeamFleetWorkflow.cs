/*
 * Describes a guided workflow for fleet-wide collection of Veeam server, proxy and repository logs
 * by exposing fixed identity strings, a first-pass prompt resource name, two required inputs,
 * regex signatures for known failures and regex filter presets. Nothing here collects logs: the
 * members are declarative data, and PrepareAsync throws NotSupportedException, so this workflow
 * cannot be run through that method.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Garneno.Workflows.Veeam;

/// <summary>
/// Advanced Veeam mode: fleet-wide log collection from Veeam Backup &amp; Replication
/// servers, proxies and repositories.
/// </summary>
public sealed class VeeamFleetWorkflow : IGuidedWorkflow
{
    public string Id => "veeam-fleet";
    public string DisplayName => "Advanced Veeam Mode";
    public string IconKey => "globe";

    public string Description =>
        "Fleet-wide log collection from VBR servers, proxies, and repositories.";

    /// <summary>
    /// Resource name of the first-pass prompt template for Veeam fleet
    /// collection.
    /// </summary>
    public string? SpecializedFirstPassPromptResourceName => "veeam-first-pass.md";

    /// <summary>
    /// The method is not async, so the NotSupportedException is thrown straight to the caller on
    /// every call instead of being stored in a returned Task.
    /// </summary>
    public Task<WorkflowPreparationResult> PrepareAsync(
        WorkflowInputs inputs, IWorkflowContext context, CancellationToken ct)
    {
        // This workflow is driven by a custom dialog instead.
        throw new System.NotSupportedException(
            "VeeamFleetWorkflow uses a custom dialog; PrepareAsync is not called.");
    }

    /// <summary>
    /// Both inputs are marked required: the first argument is the key ("hostname", "timeRange"),
    /// the second is the label shown to the user.
    /// </summary>
    public IReadOnlyList<WorkflowInputDefinition> RequiredInputs { get; } = new[]
    {
        new WorkflowInputDefinition("hostname", "VBR Server", WorkflowInputKind.HostAddress, Required: true),
        new WorkflowInputDefinition("timeRange", "Time Window", WorkflowInputKind.TimeRange, Required: true),
    };

    /// <summary>
    /// All patterns are case-insensitive through (?i); three are Critical and two are Warning. The
    /// job-failure and VSS patterns allow up to 60 characters between keyword and outcome, so "Job
    /// Nightly VM backup failed" matches: "Job", a space, "Nightly VM backup " as the optional
    /// filler, then "failed".
    /// </summary>
    public IReadOnlyList<KnownSignature> DomainSignatures { get; } = new[]
    {
        new KnownSignature("veeam-job-failure",   @"(?i)(job|task)\s+(?:.{0,60}\s+)?(failed|error|aborted)",
            "Veeam backup job or task failure",                   SignatureSeverity.Critical),
        new KnownSignature("veeam-transport-timeout", @"(?i)(timed? out|connection (refused|reset|failed)|transport (error|failed))",
            "Proxy transport timeout or connection failure",      SignatureSeverity.Critical),
        new KnownSignature("veeam-vss-error",     @"(?i)(vss|volume shadow|snapshot)\s+(?:.{0,60}\s+)?(error|failed|timeout)",
            "VSS snapshot creation failure on guest VM",          SignatureSeverity.Warning),
        new KnownSignature("veeam-io-error",      @"(?i)(i/o error|ioexception|read error|write error|disk (full|error))",
            "Repository or extent I/O error",                     SignatureSeverity.Critical),
        new KnownSignature("veeam-repo-access",   @"(?i)(extent|repository|store).{0,60}(access denied|unavailable|not found|disconnected)",
            "Repository or extent access problem",                SignatureSeverity.Warning),
    };

    /// <summary>
    /// Each preset matches a line containing any one keyword, case-insensitively and without word
    /// boundaries, so "error" also matches inside "errors".
    /// </summary>
    public IReadOnlyList<FilterPreset> FilterPresets { get; } = new[]
    {
        new FilterPreset("veeam-errors-only",  "Errors only",      @"(?i)(error|failed|aborted|critical)"),
        new FilterPreset("veeam-job-events",   "Job events",       @"(?i)(job|task|session|backup|restore)"),
        new FilterPreset("veeam-transport",    "Transport events", @"(?i)(transport|proxy|data mover|nbd|hotadd|vddk)"),
        new FilterPreset("veeam-vss",          "VSS / snapshot",   @"(?i)(vss|snapshot|volume shadow|quiesce)"),
        new FilterPreset("veeam-io",           "I/O & repository", @"(?i)(i/o|extent|repository|store|dedup|read|write)"),
    };
}
