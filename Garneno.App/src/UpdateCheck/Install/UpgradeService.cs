using System.Diagnostics.CodeAnalysis;
using Garneno.Core.Audit;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using NordeRix.Argus;

namespace Garneno.App.UpdateCheck.Install;

/// <summary>
/// Thin façade around the upgrade pipeline — <c>plan → stage → verify → launch → hand
/// off</c> — writing the audit breadcrumbs the support conversation relies on.
///
/// The sequencing and every <em>decision</em> live in the pure seams
/// (<see cref="UpgradePlanner"/>, <see cref="IInstallerDownloader"/>,
/// <see cref="IInstallerSignatureVerifier"/>, <see cref="IInstallerLauncher"/>,
/// <see cref="IUpgradeShutdownCoordinator"/>); this class only performs IO and
/// records it.
///
/// Every step can fault. Left to propagate, that escapes into whatever drove the call, so
/// a fault that reaches <see cref="ExecuteAsync"/> is turned into an ordinary
/// <see cref="UpgradeStatus.Failed"/>, logged and audited like any other refusal.
/// </summary>
internal sealed partial class UpgradeService : IUpgradeService
{
    private readonly IInstallerDownloader _downloader;
    private readonly IInstallerSignatureVerifier _verifier;
    private readonly IInstallerLauncher _launcher;
    private readonly IUpgradeShutdownCoordinator _shutdown;
    private readonly IInstallProvenanceProbe _provenanceProbe;
    private readonly IFileRevealer _revealer;
    private readonly IAuditLog _auditLog;
    private readonly TimeProvider _time;
    private readonly ILogger _logger;

    private readonly string _editionName;
    private readonly string _winGetId;
    private readonly string? _ridOverride;
    private readonly InstallScope? _scopeOverride;

    public UpgradeService(
        IInstallerDownloader downloader,
        IInstallerSignatureVerifier verifier,
        IInstallerLauncher launcher,
        IUpgradeShutdownCoordinator shutdown,
        IInstallProvenanceProbe provenanceProbe,
        IFileRevealer revealer,
        IAuditLog auditLog,
        TimeProvider timeProvider,
        string editionName,
        string winGetId,
        ILogger<UpgradeService>? logger = null,
        string? ridOverride = null,
        InstallScope? scopeOverride = null)
    {
        // Every collaborator is checked once here, so the methods below never test them for null.
        // Only the logger is optional, and it falls back to a no-op logger.
        _downloader = downloader ?? throw new ArgumentNullException(nameof(downloader));
        _verifier = verifier ?? throw new ArgumentNullException(nameof(verifier));
        _launcher = launcher ?? throw new ArgumentNullException(nameof(launcher));
        _shutdown = shutdown ?? throw new ArgumentNullException(nameof(shutdown));
        _provenanceProbe = provenanceProbe ?? throw new ArgumentNullException(nameof(provenanceProbe));
        _revealer = revealer ?? throw new ArgumentNullException(nameof(revealer));
        _auditLog = auditLog ?? throw new ArgumentNullException(nameof(auditLog));
        _time = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        _logger = logger ?? NullLogger<UpgradeService>.Instance;

        // A blank edition name or WinGet id is rejected here because both end up in text the user
        // sees and in the plan. A whitespace-only value counts as blank.
        if (string.IsNullOrWhiteSpace(editionName))
        {
            throw new ArgumentException("Edition name must not be blank.", nameof(editionName));
        }
        if (string.IsNullOrWhiteSpace(winGetId))
        {
            throw new ArgumentException("WinGet id must not be blank.", nameof(winGetId));
        }

        _editionName = editionName;
        _winGetId = winGetId;
        _ridOverride = ridOverride;
        _scopeOverride = scopeOverride;
    }

    public async Task<UpgradePlan> PrepareAsync(string? downloadUrl, CancellationToken cancellationToken = default)
    {
        // An override set at construction skips detection entirely. Detection reads process and
        // folder paths only when no override was given.
        var rid = _ridOverride ?? PlatformRid.Detect();
        var scope = _scopeOverride ?? DetectScope();

        // Only spend a provenance probe when there is an actual offer to act on.
        var provenance = InstallProvenance.Unknown;
        // If the URL is blank, provenance stays Unknown and the planner decides using that.
        if (!string.IsNullOrWhiteSpace(downloadUrl))
        {
            provenance = await _provenanceProbe.DetectAsync(cancellationToken).ConfigureAwait(false);
        }

        return UpgradePlanner.Plan(rid, scope, provenance, downloadUrl, _editionName, _winGetId);
    }

    public async Task<UpgradeResult> ExecuteAsync(
        UpgradePlan plan,
        string fromVersion,
        string toVersion,
        IProgress<DownloadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // Null versions become empty strings so the audit payload never holds a null value.
        var from = fromVersion ?? string.Empty;
        var to = toVersion ?? string.Empty;

        // The request row is written before any branch runs, so every attempt has an opening entry
        // even when the pipeline faults right away. If the audit append fails, that is swallowed
        // inside AuditAsync.
        await AuditAsync("upgrade-requested", plan.AssetFileName, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["from"] = from,
            ["to"] = to,
            ["capability"] = plan.Capability.ToString(),
            ["elevation"] = plan.RequiresElevation ? "required" : "none",
            ["url"] = plan.DownloadUrl,
        }, cancellationToken).ConfigureAwait(false);

        try
        {
            // Any capability not matched above falls through to the self-install path. A newly
            // added enum value would therefore try to install, not refuse.
            return plan.Capability switch
            {
                UpgradeCapability.Unavailable => await RefuseAsync(
                    "Nothing to install",
                    plan.Explanation,
                    plan,
                    verification: null,
                    sha256: string.Empty,
                    cancellationToken).ConfigureAwait(false),

                UpgradeCapability.PackageManaged => await RefuseAsync(
                    "Upgrade through WinGet",
                    plan.Explanation,
                    plan,
                    verification: null,
                    sha256: string.Empty,
                    cancellationToken).ConfigureAwait(false),

                UpgradeCapability.DownloadAndReveal
                    => await DownloadAndRevealAsync(plan, progress, cancellationToken).ConfigureAwait(false),

                _ => await SelfInstallAsync(plan, from, to, progress, cancellationToken).ConfigureAwait(false),
            };
        }
        catch (Exception ex) when (ex is not (StackOverflowException or OutOfMemoryException))
        {
            // A caller may treat this method as infallible, so anything that escaped would
            // end the application instead of being reported.
            LogAttemptEscaped(ex, plan.AssetFileName);

            // Cancellation is split out from real faults so the user sees wording that says they
            // stopped it. It is audited as "upgrade-refused", not "upgrade-failed".
            var cancelled = ex is OperationCanceledException;
            var detail = cancelled
                ? "You stopped the upgrade, so nothing was installed."
                : "The upgrade stopped unexpectedly (" + ex.GetType().Name + ": " + ex.Message + "). "
                  + "Nothing was installed.";
            var stopped = new UpgradeResult(
                cancelled ? UpgradeStatus.Cancelled : UpgradeStatus.Failed,
                cancelled ? "Upgrade cancelled" : "Upgrade failed",
                detail,
                Verification: null,
                Sha256: string.Empty,
                AssetFileName: plan.AssetFileName);

            // The catch path audits with no token because the attempt's token may be the very
            // thing that was cancelled.
            return await FinishAsync(
                stopped,
                cancelled ? "upgrade-refused" : "upgrade-failed",
                plan,
                extraPayload: null,
                // The work has already been abandoned; record this with no ceiling of its own.
                CancellationToken.None).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The part of the self-install that runs once the installer has passed its signature
    /// check: the close gate, digest-pinned revalidation, and — only after the shutdown
    /// gate has agreed — the launch and its hand-off.
    /// </summary>
    private async Task<UpgradeResult> RunVerifiedInstallAsync(
        UpgradePlan plan,
        string fromVersion,
        string toVersion,
        DownloadedInstaller artifact,
        VerifiedInstaller verified,
        SignatureVerification verification,
        CancellationToken cancellationToken)
    {
        // The close gate is the last thing that can stop this, so run it before handing
        // the file to anything that will execute it. A Blocked result (work in
        // progress the user has not resolved) and a Cancelled result (nothing was closed)
        // are different outcomes with different wording, but both mean "do not run it".
        var close = await _shutdown.RequestCloseForUpgradeAsync(cancellationToken).ConfigureAwait(true);
        // Close has to be approved before anything below touches the installer. Whether the gate
        // said Blocked or Cancelled, the result is Refused. Only the headline differs.
        if (!close.IsApproved)
        {
            var approved = new UpgradeResult(
                UpgradeStatus.Refused,
                close.Outcome == UpgradeCloseOutcome.Blocked
                    ? "Upgrade blocked"
                    : "Upgrade cancelled",
                close.Reason,
                verification,
                artifact.Sha256,
                artifact.FileName);
            return await FinishAsync(
                approved,
                "upgrade-refused",
                plan,
                BuildVerificationPayload(artifact, verification),
                cancellationToken).ConfigureAwait(false);
        }

        // A cancellation raised while the close flow was running counts as a user decision after
        // approval. It is reported as Cancelled, not Refused, and audited without the token, so
        // the record is still written after the cancel.
        if (cancellationToken.IsCancellationRequested)
        {
            // The prompt ran the close flow, which is where the user had a genuine
            // opportunity to say no — re-asking through a cancelled token would only
            // manufacture a second dialog before accepting the decision they just made.
            return await FinishAsync(
                CancelledAfterVerification(plan, verification, artifact),
                "upgrade-refused",
                plan,
                BuildVerificationPayload(artifact, verification),
                // Honour the decision that was just made, but still record it properly.
                CancellationToken.None).ConfigureAwait(false);
        }

        // The shutdown has been approved, so this is where the downloaded bytes are
        // compared against what was verified before anything runs them.
        if (!await verified.ContentStillMatchesAsync(CancellationToken.None).ConfigureAwait(true))
        {
            LogDigestMismatch(artifact.FileName, artifact.Sha256);

            var tampered = new UpgradeResult(
                UpgradeStatus.Refused,
                "Installer changed after it was verified — nothing was run",
                "The downloaded installer no longer matches the fingerprint recorded when it was "
                + "fetched, so something modified it between its signature check and this moment. "
                + "It was deleted and nothing was installed. Try the upgrade again; if it happens "
                + "twice, download the installer yourself from the release page.",
                verification,
                artifact.Sha256,
                artifact.FileName);

            // This adds "integrity" on top of the usual verification fields, so a digest mismatch
            // can be told apart from other refusals in the audit log.
            var tamperPayload = BuildVerificationPayload(artifact, verification);
            tamperPayload["integrity"] = "digest-mismatch";

            return await FinishAsync(tampered, "upgrade-refused", plan, tamperPayload, cancellationToken).ConfigureAwait(false);
        }

        // LaunchOrReport never throws (short of the excluded fatal exceptions). Because of that,
        // the audit row below is always written for a launch attempt.
        var launch = LaunchOrReport(verified, plan.RequiresElevation);

        var payload = BuildVerificationPayload(artifact, verification);
        // The version pair is recorded only on the launch path. The refusal payloads above carry
        // the asset, sha256, size, signature and signer fields and nothing more.
        payload["from"] = fromVersion;
        payload["to"] = toVersion;
        payload["launched"] = launch.Launched ? "yes" : "no";
        payload["launch-detail"] = launch.Detail;

        // If the user declined elevation, that is recorded as a Refused choice. Any other launch
        // failure becomes Failed, with its own audit action.
        if (!launch.Launched)
        {
            var declined = new UpgradeResult(
                launch.ElevationDeclined ? UpgradeStatus.Refused : UpgradeStatus.Failed,
                launch.ElevationDeclined ? "Upgrade cancelled" : "Installer could not start",
                launch.Detail,
                verification,
                artifact.Sha256,
                artifact.FileName);
            return await FinishAsync(
                declined,
                launch.ElevationDeclined ? "upgrade-refused" : "upgrade-failed",
                plan,
                payload,
                cancellationToken).ConfigureAwait(false);
        }

        var launched = new UpgradeResult(
            UpgradeStatus.Launched,
            "Installer running — closing " + _editionName,
            launch.Detail,
            verification,
            artifact.Sha256,
            artifact.FileName);

        return await FinishAsync(
            launched,
            "upgrade-launched",
            plan,
            payload,
            // Last thing to run: once the installer is committed the app is on its way
            // down, so a caller-supplied cancellation must not stop the breadcrumb.
            CancellationToken.None).ConfigureAwait(true);
    }

    /// <summary>
    /// Starts the verified installer, converting a launcher fault into what the user would
    /// have seen anyway: "the installer could not be started". The launcher is an injected
    /// seam, so a backend fault must not escape from here.
    /// </summary>
    private InstallerLaunchResult LaunchOrReport(VerifiedInstaller verified, bool requiresElevation)
    {
        try
        {
            // The launcher is injected, so it may throw. Any exception it raises turns into a
            // not-launched result with elevationDeclined false, so this case is reported as
            // Failed, not Refused.
            return _launcher.Launch(verified, requiresElevation);
        }
        catch (Exception ex) when (ex is not (StackOverflowException or OutOfMemoryException))
        {
            LogLaunchFaulted(ex, verified.Artifact.FileName);

            var detail = "The installer could not be started (" + ex.GetType().Name + ": " + ex.Message
                         + "). Nothing was changed.";
            // Because elevationDeclined is false here, the caller reports a faulted launch as
            // "Installer could not start" instead of as a cancellation.
            return new InstallerLaunchResult(launched: false, detail: detail, elevationDeclined: false);
        }
    }

    private static UpgradeResult CancelledAfterVerification(
        UpgradePlan plan,
        SignatureVerification verification,
        DownloadedInstaller artifact)
    {
        return new UpgradeResult(
            UpgradeStatus.Cancelled,
            "Upgrade cancelled",
            "You stopped the upgrade after the installer had finished downloading and passed its "
            + "signature check, so nothing was installed and the downloaded installer was deleted.",
            verification,
            artifact.Sha256,
            plan.AssetFileName);
    }

    private static Dictionary<string, string> BuildVerificationPayload(
        DownloadedInstaller artifact,
        SignatureVerification verification)
    {
        return new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["asset"] = artifact.FileName,
            ["sha256"] = artifact.Sha256,
            ["bytes"] = artifact.SizeBytes.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["signature"] = verification.Verdict.ToString(),
            ["signer"] = verification.SignerSubject,
        };
    }

    private Task<UpgradeResult> RefuseAsync(
        string headline,
        string detail,
        UpgradePlan plan,
        SignatureVerification? verification,
        string sha256,
        CancellationToken cancellationToken)
    {
        var result = new UpgradeResult(
            UpgradeStatus.Refused,
            headline,
            detail,
            verification,
            sha256,
            plan.AssetFileName);

        return FinishAsync(result, "upgrade-refused", plan, extraPayload: null, cancellationToken);
    }

    private async Task<UpgradeResult> FinishAsync(
        UpgradeResult result,
        string action,
        UpgradePlan plan,
        Dictionary<string, string>? extraPayload,
        CancellationToken cancellationToken)
    {
        // When a caller passes a payload, that same dictionary is changed in place. Status, detail
        // and capability overwrite any keys of the same name it already had.
        var payload = extraPayload ?? new Dictionary<string, string>(StringComparer.Ordinal);

        payload["status"] = result.Status.ToString();
        payload["detail"] = result.Detail;
        payload["capability"] = plan.Capability.ToString();

        await AuditAsync(action, plan.AssetFileName, payload, cancellationToken).ConfigureAwait(false);
        return result;
    }

    private async Task AuditAsync(
        string action,
        string? subject,
        IReadOnlyDictionary<string, string> payload,
        CancellationToken cancellationToken)
    {
        // Audit failures, including cancellation of the append, are logged and dropped. An outcome
        // that has already been decided must reach the caller no matter what.
        try
        {
            var entry = new AuditEntry(
                _time.GetUtcNow(),
                Category: "update",
                Action: action,
                Subject: string.IsNullOrEmpty(subject) ? "(no asset)" : subject,
                Payload: payload);

            await _auditLog.AppendAsync(entry, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not (StackOverflowException or OutOfMemoryException))
        {
            // The audit log is a record of a decision that has already been made; losing a
            // row must not turn a clean refusal into a crash or resurrect the decision.
            LogAuditFailed(ex, action);
        }
    }

    /// <summary>
    /// Scope comes from where the running executable sits compared with the Program Files and
    /// per-user local application data folders.
    /// </summary>
    private static InstallScope DetectScope()
    {
        return InstallScopeDetector.DetectScope(
            Environment.ProcessPath,
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
    }

    [LoggerMessage(EventId = 1, Level = LogLevel.Error, Message = "Refusing to run downloaded installer {Asset}: signature verdict {Verdict}, signer '{Signer}'.")]
    private partial void LogSignatureRefused(string verdict, string asset, string signer);

    [LoggerMessage(EventId = 2, Level = LogLevel.Warning, Message = "Upgrade download of {Asset} failed.")]
    private partial void LogDownloadFailed(Exception ex, string asset);

    [LoggerMessage(EventId = 3, Level = LogLevel.Warning, Message = "Failed to append upgrade audit entry {Action}.")]
    private partial void LogAuditFailed(Exception ex, string action);

    [LoggerMessage(EventId = 4, Level = LogLevel.Error, Message = "Refusing to run {Asset}: its bytes no longer hash to the downloaded digest {Sha256}.")]
    private partial void LogDigestMismatch(string asset, string sha256);

    [LoggerMessage(EventId = 5, Level = LogLevel.Error, Message = "The installer launcher faulted for {Asset}.")]
    private partial void LogLaunchFaulted(Exception ex, string asset);

    [LoggerMessage(EventId = 6, Level = LogLevel.Error, Message = "An upgrade step faulted after {Asset} was verified; the download was refused and deleted.")]
    private partial void LogUpgradeStepFaulted(Exception ex, string asset);

    [LoggerMessage(EventId = 7, Level = LogLevel.Error, Message = "The upgrade shutdown gate faulted; no bytes were fetched.")]
    private partial void LogCloseGateFaulted(Exception ex);

    [LoggerMessage(EventId = 8, Level = LogLevel.Error, Message = "The installer started but the shutdown request faulted; Garneno is still open.")]
    private partial void LogShutdownFaulted(Exception ex);

    /// <summary>
    /// The catch-all in <see cref="ExecuteAsync"/>: an exception from anywhere in an attempt
    /// that had not already been caught on the way to here.
    /// </summary>
    [LoggerMessage(EventId = 9, Level = LogLevel.Error, Message = "An upgrade attempt for {Asset} escaped its own error handling; auditing it as a failure.")]
    private partial void LogAttemptEscaped(Exception ex, string asset);
}
