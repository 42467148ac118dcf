namespace Garneno.App.UpdateCheck.Install;

/// <summary>
/// The two paths of <see cref="UpgradeService.ExecuteAsync"/> that fetch bytes: the self-install
/// (close gate, download, signature check, verified launch, shutdown) and download-and-reveal.
/// </summary>
internal sealed partial class UpgradeService
{
    private async Task<UpgradeResult> SelfInstallAsync(
        UpgradePlan plan,
        string fromVersion,
        string toVersion,
        IProgress<DownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Work the user has not resolved stops the attempt before any byte is fetched.
        UpgradeCloseDecision gate;
        try
        {
            gate = _shutdown.CheckWorkInProgress();
        }
        catch (Exception ex) when (ex is not (StackOverflowException or OutOfMemoryException))
        {
            LogCloseGateFaulted(ex);
            return await FinishAsync(new UpgradeResult(UpgradeStatus.Failed, "Upgrade failed",
                "Garneno could not check for unsaved work (" + ex.Message + "). Nothing was downloaded.",
                AssetFileName: plan.AssetFileName), "upgrade-failed", plan, null, cancellationToken).ConfigureAwait(false);
        }
        if (!gate.IsApproved)
        {
            return await RefuseAsync("Upgrade blocked", gate.Reason, plan, verification: null, sha256: string.Empty, cancellationToken).ConfigureAwait(false);
        }

        var artifact = await DownloadOrReportAsync(plan, progress, cancellationToken).ConfigureAwait(false);
        if (artifact.Failure is { } failed) return failed;
        var downloaded = artifact.Installer!;

        var verification = _verifier.Verify(downloaded.FilePath, ExpectedPublisher.SignerSubject);
        if (!verification.IsTrusted)
        {
            LogSignatureRefused(verification.Verdict.ToString(), downloaded.FileName, verification.SignerSubject);
            downloaded.Delete();
            var refused = new UpgradeResult(UpgradeStatus.Refused, "Installer signature refused — nothing was run",
                verification.Detail + " The download was deleted; nothing was installed.",
                verification, downloaded.Sha256, downloaded.FileName);
            return await FinishAsync(refused, "upgrade-refused", plan, BuildVerificationPayload(downloaded, verification), cancellationToken).ConfigureAwait(false);
        }

        UpgradeResult result;
        try
        {
            result = await RunVerifiedInstallAsync(plan, fromVersion, toVersion, downloaded,
                new VerifiedInstaller(downloaded, verification), verification, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not (StackOverflowException or OutOfMemoryException or OperationCanceledException))
        {
            LogUpgradeStepFaulted(ex, downloaded.FileName);
            downloaded.Delete();
            var faulted = new UpgradeResult(UpgradeStatus.Failed, "Upgrade failed",
                "The upgrade stopped after the installer was verified (" + ex.Message + "). The download was deleted; nothing was installed.",
                verification, downloaded.Sha256, downloaded.FileName);
            return await FinishAsync(faulted, "upgrade-failed", plan, BuildVerificationPayload(downloaded, verification), CancellationToken.None).ConfigureAwait(false);
        }

        if (!result.InstallerLaunched)
        {
            downloaded.Delete();
            return result;
        }

        try
        {
            _shutdown.ShutdownForUpgrade();
        }
        catch (Exception ex) when (ex is not (StackOverflowException or OutOfMemoryException))
        {
            LogShutdownFaulted(ex);
        }
        return result;
    }

    private async Task<UpgradeResult> DownloadAndRevealAsync(
        UpgradePlan plan,
        IProgress<DownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        var artifact = await DownloadOrReportAsync(plan, progress, cancellationToken).ConfigureAwait(false);
        if (artifact.Failure is { } failed) return failed;
        var downloaded = artifact.Installer!;

        var shown = _revealer.Reveal(downloaded.FilePath);
        var result = new UpgradeResult(UpgradeStatus.Revealed, "Update downloaded",
            shown
                ? "The new version was saved and shown in its folder: " + downloaded.FilePath
                : "The new version was saved to " + downloaded.FilePath,
            Verification: null, downloaded.Sha256, downloaded.FileName);
        var payload = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["asset"] = downloaded.FileName,
            ["sha256"] = downloaded.Sha256,
            ["bytes"] = downloaded.SizeBytes.ToString(System.Globalization.CultureInfo.InvariantCulture),
        };
        return await FinishAsync(result, "upgrade-revealed", plan, payload, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The download, or the audited failure result when it could not be had.</summary>
    private async Task<(DownloadedInstaller? Installer, UpgradeResult? Failure)> DownloadOrReportAsync(
        UpgradePlan plan,
        IProgress<DownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        try
        {
            return (await _downloader.DownloadAsync(plan.DownloadUrl, progress, cancellationToken).ConfigureAwait(false), null);
        }
        catch (Exception ex) when (ex is not (StackOverflowException or OutOfMemoryException or OperationCanceledException))
        {
            LogDownloadFailed(ex, plan.AssetFileName);
            var failed = new UpgradeResult(UpgradeStatus.Failed, "Download failed",
                "The installer could not be downloaded (" + ex.Message + "). Nothing was installed.",
                AssetFileName: plan.AssetFileName);
            return (null, await FinishAsync(failed, "upgrade-failed", plan, null, cancellationToken).ConfigureAwait(false));
        }
    }
}
