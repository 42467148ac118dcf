namespace Garneno.App.UpdateCheck.Install;

/// <summary>
/// Chooses how a running copy of Garneno should reach the upgrade the release
/// feed is already offering, and writes that choice down in words.
/// </summary>
/// <remarks>
/// The choice is one of: self-install, hand off to WinGet, or
/// download-and-reveal. When there is no download at all, the plan says so
/// with nothing to press.
/// </remarks>
internal static class UpgradePlanner
{
    private const string InstallerSuffix = "setup.exe";
    private const string MachineInstallerSuffix = "machine-setup.exe";

    /// <summary>
    /// Decides the plan for the build this host needs.
    /// </summary>
    /// <param name="rid">The .NET runtime identifier of this host.</param>
    /// <param name="scope">How this copy was installed.</param>
    /// <param name="provenance">Who installed this copy. A
    /// <see cref="InstallProvenance.WinGet"/> verdict always hands off.</param>
    /// <param name="downloadUrl">The selected release asset, or empty/blank
    /// when nothing in the release is built for this host.</param>
    /// <param name="editionName">The edition's own product name, used
    /// verbatim in the words.</param>
    /// <param name="winGetId">The package id handed to <c>winget upgrade
    /// --id</c>.</param>
    public static UpgradePlan Plan(
        string? rid,
        InstallScope scope,
        InstallProvenance provenance,
        string? downloadUrl,
        string editionName,
        string winGetId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(editionName);
        ArgumentException.ThrowIfNullOrWhiteSpace(winGetId);

        // The URL is trimmed before any test, so a blank or whitespace-only download counts as
        // none and yields the Unavailable plan.
        string url = downloadUrl?.Trim() ?? string.Empty;
        string assetName = FileNameOf(url);
        // A null rid is treated as non-Windows, so it falls through to the Linux wording in
        // NonWindowsPlan.
        bool isWindows = rid?.StartsWith("win-", StringComparison.Ordinal) ?? false;

        // This check comes before the platform and provenance checks, so even a WinGet-installed
        // copy gets no command when the release has nothing for this host.
        if (string.IsNullOrEmpty(url))
        {
            // Nothing to press: no action label and no URL.
            return new UpgradePlan(UpgradeCapability.Unavailable, ActionLabel: string.Empty,
                Explanation:
                    "This release ships no download for this platform, so there is nothing to " +
                    "install from here. Open the release notes to see which builds it does " +
                    "include.",
                ElevationNotice: string.Empty, DownloadUrl: string.Empty, AssetFileName: string.Empty,
                RequiresElevation: false, PackageManagerCommand: string.Empty);
        }

        if (!isWindows)
        {
            return NonWindowsPlan(rid, url, assetName, editionName);
        }

        // Provenance outranks the asset: a WinGet install hands off even when the asset is a valid
        // installer of the matching scope.
        if (provenance == InstallProvenance.WinGet)
        {
            // Do not run the app's own installer underneath a WinGet install;
            // hand it over to WinGet instead.
            string command = "winget upgrade --id " + winGetId;
            // The command is embedded verbatim, e.g. id "Contoso.Garneno" gives "winget upgrade
            // --id Contoso.Garneno".
            string below =
                "WinGet installed and tracks this copy of " + editionName + ". " +
                "Running " + editionName + "'s own installer underneath it would leave WinGet's " +
                "catalog claiming the old version, so upgrade through WinGet instead: " + command;
            return new UpgradePlan(UpgradeCapability.PackageManaged, ActionLabel: "Copy winget command",
                Explanation: below,
                ElevationNotice: string.Empty, DownloadUrl: url, AssetFileName: assetName,
                RequiresElevation: false, PackageManagerCommand: command);
        }

        // Only installers are self-installed; anything else is offered as
        // download-and-reveal.
        if (!assetName.EndsWith(InstallerSuffix, StringComparison.OrdinalIgnoreCase))
        {
            string below =
                "The build for this host is “" + assetName + "”, which is not an installer, so " +
                editionName + " cannot upgrade itself. The file will be downloaded and shown in " +
                "your file manager; replace your existing copy with it.";
            return new UpgradePlan(UpgradeCapability.DownloadAndReveal, ActionLabel: "Download",
                Explanation: below,
                ElevationNotice: string.Empty, DownloadUrl: url, AssetFileName: assetName,
                RequiresElevation: false, PackageManagerCommand: string.Empty);
        }

        // "machine-setup.exe" also ends with "setup.exe", so the installer check above has already
        // passed and this only decides the scope; "app-setup.exe" counts as user scope.
        bool assetIsMachineScope = assetName.EndsWith(MachineInstallerSuffix, StringComparison.OrdinalIgnoreCase);

        // An installer for the other scope would leave this copy on the old
        // version and add a second install elsewhere.
        if (IsCrossScope(scope, assetIsMachineScope))
        {
            return CrossScopePlan(url, assetName, editionName, assetIsMachineScope);
        }

        // A self-install explains that WinGet is asked first.
        string windowsFallback = provenance == InstallProvenance.Standalone
            ? " " + editionName + " asks WinGet whether it manages this install first; " +
              "if it does, you get the “winget upgrade --id " + winGetId + "” command " +
              "instead of a self-install."
            : string.Empty;

        // The wording is what the user is told about closing and relaunching; it should change
        // together with whatever runs the installer.
        string explanation =
            "Downloads " + assetName + " from Contoso Software, checks its " +
            "signature, then runs it. " + editionName + " must close so its files can be " +
            "replaced, and it does not reopen itself afterwards — relaunch from the Start " +
            "Menu." + windowsFallback;

        string elevation = assetIsMachineScope
            ? "“" + assetName + "” is the machine-wide installer (Program Files), so Windows " +
              "will ask for administrator approval before the upgrade can run."
            : string.Empty;

        return new UpgradePlan(UpgradeCapability.SelfInstall, ActionLabel: "Upgrade now",
            Explanation: explanation,
            ElevationNotice: elevation, DownloadUrl: url, AssetFileName: assetName,
            RequiresElevation: assetIsMachineScope, PackageManagerCommand: string.Empty);
    }

    /// <summary>
    /// Any scope other than User or Machine is never treated as cross-scope, so it goes straight to
    /// self-install.
    /// </summary>
    private static bool IsCrossScope(InstallScope scope, bool assetIsMachineScope) => scope switch
    {
        InstallScope.User => assetIsMachineScope,
        InstallScope.Machine => !assetIsMachineScope,
        _ => false,
    };

    /// <summary>
    /// This plan still downloads the mismatched installer, but as DownloadAndReveal with no
    /// elevation, so it is never run automatically.
    /// </summary>
    private static UpgradePlan CrossScopePlan(
        string url,
        string assetName,
        string editionName,
        bool assetIsMachineScope)
    {
        string installsInto = assetIsMachineScope
            ? "machine-wide (Program Files, with an administrator prompt)"
            : "for your user only (%LOCALAPPDATA%)";
        // This describes the current install, the opposite of the asset's scope, because this plan
        // is only reached on a mismatch.
        string installedAs = assetIsMachineScope ? "for your user only" : "machine-wide";

        string below =
            "The only installer this release offers for your machine is “" + assetName + "”, which " +
            "installs " + installsInto + " — but this copy of " + editionName + " is installed " +
            installedAs + ". Running it would leave your current copy untouched on the old version " +
            "and add a second install somewhere else, so " + editionName + " will not run it for you. " +
            "The file is downloaded and shown in your file manager; use it only if a second install " +
            "is what you want, or take the matching installer from the release notes.";

        return new UpgradePlan(UpgradeCapability.DownloadAndReveal, ActionLabel: "Download",
            Explanation: below,
            ElevationNotice: string.Empty, DownloadUrl: url, AssetFileName: assetName,
            RequiresElevation: false, PackageManagerCommand: string.Empty);
    }

    private static UpgradePlan NonWindowsPlan(string? rid, string url, string assetName, string editionName)
    {
        // Any rid that is not "osx-" gets the Linux wording, including a null rid.
        string why = rid?.StartsWith("osx-", StringComparison.Ordinal) ?? false
            ? "macOS apps are replaced by mounting the disk image and dragging " + editionName +
              " into Applications, which macOS requires you to do yourself — so " + editionName +
              " downloads the disk image and opens it in Finder rather than pretending to " +
              "install it."
            : "The Linux build is a single binary that runs from wherever you put it, so " +
              editionName + " downloads the new binary and opens it in your file manager for " +
              "you to move into place and mark executable (chmod +x), rather than " +
              "overwriting the copy you are running.";

        return new UpgradePlan(UpgradeCapability.DownloadAndReveal, ActionLabel: "Download",
            Explanation: why,
            ElevationNotice: string.Empty, DownloadUrl: url, AssetFileName: assetName,
            RequiresElevation: false, PackageManagerCommand: string.Empty);
    }

    private static string FileNameOf(string url)
    {
        if (string.IsNullOrEmpty(url))
        {
            return string.Empty;
        }

        // Strip any query or fragment, and take the final segment by either
        // separator.
        string path = url;
        // The query and fragment are cut first so that a slash inside them cannot be taken as the
        // final separator.
        int query = path.IndexOfAny(['?', '#']);
        if (query >= 0)
        {
            path = path[..query];
        }

        // Either separator counts; a URL with no separator is returned whole, and one ending in a
        // slash gives an empty name.
        int split = path.LastIndexOfAny(['/', '\\']);
        return split >= 0 ? path[(split + 1)..] : path;
    }
}
