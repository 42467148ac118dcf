/*
 * Collects Veeam logs into tempDirectory. It opens a local runspace, imports the Veeam module,
 * reads its release family from the module version and connects to the VBR server. An adapter
 * chosen by release family then lists servers, proxies and repositories. The server entry whose
 * name matches the host decides the deployment: a Linux appliance goes to the SSH/SCP path or
 * raises an exception, and anything else is read through each host's log share. Files land under
 * tempDirectory\host\role, and progress text goes to the callback at each stage.
 */
using System.Globalization;
using Garneno.Workflows.Veeam.Adapters;

namespace Garneno.Workflows.Veeam;

/// <summary>
/// Collects the logs of a VBR server, its proxies and its repositories: the local
/// Veeam.Backup.PowerShell module lists the infrastructure, then each host's log share is read
/// over SMB (Windows) or, experimentally, over SSH/SCP (Linux appliance).
/// </summary>
public sealed class VeeamFleetService : IVeeamFleetService
{
    /// <summary>
    /// This module must be importable on this machine; every listing cmdlet runs in the local
    /// runspace, not on the VBR host.
    /// </summary>
    internal const string ModuleName = "Veeam.Backup.PowerShell";

    private readonly IPsRunspaceFactory _runspaces;
    private readonly IVeeamAuthProvider _auth;
    private readonly IRemoteFileAccess _files;
    private readonly ISshProcessRunner _ssh;
    /// <summary>
    /// Maps a host name to the folder its logs are listed from; the public constructor supplies
    /// DefaultLogShareRoot.
    /// </summary>
    private readonly Func<string, string> _logShareRoot;

    public VeeamFleetService(IPsRunspaceFactory runspaces, IVeeamAuthProvider auth)
        : this(runspaces, auth, new FileSystemRemoteFileAccess(), new SshProcessRunner(), DefaultLogShareRoot)
    {
    }

    internal VeeamFleetService(
        IPsRunspaceFactory runspaces,
        IVeeamAuthProvider auth,
        IRemoteFileAccess files,
        ISshProcessRunner ssh,
        Func<string, string> logShareRoot)
    {
        _runspaces = runspaces ?? throw new ArgumentNullException(nameof(runspaces));
        _auth = auth ?? throw new ArgumentNullException(nameof(auth));
        _files = files;
        _ssh = ssh;
        _logShareRoot = logShareRoot;
    }

    /// <summary>The administrative share of a Windows host's Veeam log folder, e.g. \\vbr01\C$\ProgramData\Veeam\Backup;
    /// this machine's own folder is read in place (there are no administrative shares off Windows).</summary>
    internal static string DefaultLogShareRoot(string host) => IsThisMachine(host)
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolderOption.DoNotVerify), "Veeam", "Backup")
        : $@"\\{host}\C$\{VeeamLogPaths.VeeamDataRoot}";

    private static bool IsThisMachine(string host) =>
        host.Equals("localhost", StringComparison.OrdinalIgnoreCase) || host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)
        || (System.Net.IPAddress.TryParse(host, out var address) && System.Net.IPAddress.IsLoopback(address));

    public async Task<IReadOnlyList<CollectedVeeamLog>> CollectAsync(
        string vbrHostname,
        VeeamLogCollectionOptions options,
        string tempDirectory,
        Action<string> progressCallback,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(vbrHostname);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentException.ThrowIfNullOrWhiteSpace(tempDirectory);
        ArgumentNullException.ThrowIfNull(progressCallback);

        progressCallback($"Connecting to {vbrHostname}…");
        // The runspace is disposed when collection returns or throws, which includes the SSH path.
        await using var runspace = _runspaces.CreateLocal();
        await runspace.OpenAsync(ct).ConfigureAwait(false);
        // The module must be imported before Connect-VBRServer, which comes from it; any import
        // failure is rethrown as VeeamModuleNotFoundException.
        var family = await ImportModuleAsync(runspace, ct).ConfigureAwait(false);
        await runspace.InvokeAsync("Connect-VBRServer", new Dictionary<string, object?> { ["Server"] = vbrHostname }, ct)
            .ConfigureAwait(false);

        // The adapter hides cmdlet differences between release families; a non-null notice is
        // passed on to the operator as progress.
        var (adapter, notice) = VeeamCmdletAdapterFactory.Create(family);
        if (notice is not null)
        {
            progressCallback(notice);
        }

        progressCallback("Listing servers, proxies and repositories…");
        var servers = await adapter.GetServersAsync(runspace, ct).ConfigureAwait(false);
        // Roles left out of the options are not queried and become empty lists.
        var proxies = options.IncludeProxy ? await adapter.GetProxiesAsync(runspace, ct).ConfigureAwait(false) : [];
        var repositories = options.IncludeRepository ? await adapter.GetRepositoriesAsync(runspace, ct).ConfigureAwait(false) : [];

        // Servers are always listed, even with IncludeServer off, because the deployment kind is
        // read from them.
        var deployment = DeploymentOf(vbrHostname, servers);
        // An Unknown deployment, for example when the listed name differs from the given host
        // name, falls through to the share-based path.
        if (deployment == VbrDeploymentKind.LinuxAppliance)
        {
            if (!options.SshExperimentalEnabled)
            {
                throw new VeeamApplianceCollectionUnsupportedException(
                    $"{vbrHostname} is a Linux VBR appliance. Its logs can only be collected over the experimental SSH/SCP path " +
                    "(Settings → Veeam), or collected on the appliance and loaded with Pick Folder.");
            }

            return await CollectViaSshAsync(vbrHostname, options, tempDirectory, progressCallback, ct).ConfigureAwait(false);
        }

        var targets = new List<(string Host, string Role, IReadOnlyList<string> Patterns)>();
        if (options.IncludeServer)
        {
            targets.Add((vbrHostname, "Server", VeeamLogPaths.ServerLogPatterns));
        }

        // A proxy without a HostName uses its Name. A repository without a host name is dropped.
        targets.AddRange(proxies.Select(p => (p.HostName ?? p.Name, "Proxy", VeeamLogPaths.ProxyLogPatterns)));
        targets.AddRange(repositories.Where(r => !string.IsNullOrWhiteSpace(r.HostName))
            .Select(r => (r.HostName!, "Repository", VeeamLogPaths.RepositoryLogPatterns)));

        var collected = new List<CollectedVeeamLog>();
        // De-duplication is by host ignoring case together with role. Proxies "VBR01" and "vbr01"
        // are collected once, under the first spelling. A host that is both server and proxy is
        // collected once per role, into separate folders.
        foreach (var (host, role, patterns) in targets.DistinctBy(t => (t.Host.ToUpperInvariant(), t.Role)))
        {
            ct.ThrowIfCancellationRequested();
            progressCallback($"Collecting {role.ToLowerInvariant()} logs from {host}…");
            // The window bounds from the options are passed through unchanged, and ListFilesAsync
            // includes both ends.
            var files = await _files.ListFilesAsync(_logShareRoot(host), patterns, options.StartUtc, options.EndUtc, ct)
                .ConfigureAwait(false);
            foreach (var file in files)
            {
                // Only the file name is kept, so the share's subfolder structure is not kept
                // locally.
                var local = Path.Combine(tempDirectory, host, role, Path.GetFileName(file));
                await _files.CopyFileAsync(file, local, ct).ConfigureAwait(false);
                collected.Add(new CollectedVeeamLog(host, role, file, local));
            }
        }

        progressCallback(string.Create(CultureInfo.InvariantCulture, $"Collected {collected.Count} log file(s)."));
        return collected;
    }

    /// <summary>Imports the Veeam module and tells its release family from the module's version.</summary>
    private static async Task<VbrReleaseFamily> ImportModuleAsync(IPsRunspace runspace, CancellationToken ct)
    {
        IReadOnlyList<System.Management.Automation.PSObject> modules;
        try
        {
            // PassThru makes Import-Module return the module objects, and ErrorAction Stop turns a
            // missing module into a failure that reaches the catch below.
            modules = await runspace.InvokeAsync(
                "Import-Module",
                new Dictionary<string, object?> { ["Name"] = ModuleName, ["PassThru"] = true, ["ErrorAction"] = "Stop" },
                ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure other than cancellation is rethrown as VeeamModuleNotFoundException with
            // the operator guidance text and the original error as the inner exception.
            throw new VeeamModuleNotFoundException(VeeamModuleNotFoundException.OperatorGuidance, ex);
        }

        // The first module whose Version property holds a Version is used; none gives null, which
        // maps to Unknown.
        var version = modules.Select(m => m.Properties["Version"]?.Value as Version).FirstOrDefault(v => v is not null);
        return ReleaseFamilyOf(version);
    }

    /// <summary>
    /// The 12.0 arm must come before the bare 12 arm. So 12.0.1 gives VBR12, 12.1 or 12.3 gives
    /// VBR121, 13.x gives VBR13, and 11.x or null gives Unknown.
    /// </summary>
    internal static VbrReleaseFamily ReleaseFamilyOf(Version? moduleVersion) => moduleVersion switch
    {
        { Major: 12, Minor: 0 } => VbrReleaseFamily.VBR12,
        { Major: 12 } => VbrReleaseFamily.VBR121,
        { Major: 13 } => VbrReleaseFamily.VBR13,
        _ => VbrReleaseFamily.Unknown,
    };

    private static VbrDeploymentKind DeploymentOf(string vbrHostname, IReadOnlyList<VeeamServer> servers)
    {
        // The host name must equal a server's Name ignoring case; a Type containing "Linux" then
        // marks the appliance.
        var self = servers.FirstOrDefault(s => string.Equals(s.Name, vbrHostname, StringComparison.OrdinalIgnoreCase));
        if (self is null)
        {
            return VbrDeploymentKind.Unknown;
        }

        return self.Type.Contains("Linux", StringComparison.OrdinalIgnoreCase)
            ? VbrDeploymentKind.LinuxAppliance
            : VbrDeploymentKind.WindowsServer;
    }

    /// <summary>
    /// Experimental: lists the appliance's log folder with find over ssh, then copies each file
    /// with scp, both on port 22 with the stored user name and key-based (batch) authentication.
    /// </summary>
    private async Task<IReadOnlyList<CollectedVeeamLog>> CollectViaSshAsync(
        string host,
        VeeamLogCollectionOptions options,
        string tempDirectory,
        Action<string> progressCallback,
        CancellationToken ct)
    {
        // A null credential stops the SSH path before any process runs; only its user name is used
        // below.
        var credential = await _auth.GetCredentialAsync(host, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"No credential is stored for {host}; SSH collection needs one.");
        var target = $"{credential.Username}@{host}";

        var patterns = new List<string>();
        if (options.IncludeServer) patterns.AddRange(VeeamLinuxLogPaths.ServerLogPatterns);
        if (options.IncludeProxy) patterns.AddRange(VeeamLinuxLogPaths.ProxyLogPatterns);
        if (options.IncludeRepository) patterns.AddRange(VeeamLinuxLogPaths.RepositoryLogPatterns);
        // With every role switched off, no ssh process is started.
        if (patterns.Count == 0)
        {
            return [];
        }

        // For patterns "a*.log" and "b*.log" this gives "-name 'a*.log' -o -name 'b*.log'";
        // patterns repeated across role lists appear once.
        var names = string.Join(" -o ", patterns.Distinct(StringComparer.Ordinal).Select(p => $"-name '{p}'"));
        // The escaped parentheses group the -o alternatives. -newermt '@seconds' matches files
        // modified strictly after the start, and the negated test keeps those not after the end,
        // so the start bound is exclusive here, unlike the share path.
        var find = string.Create(CultureInfo.InvariantCulture,
            $"find '{VeeamLinuxLogPaths.LogDirectory}' -type f \\( {names} \\) -newermt '@{options.StartUtc.ToUnixTimeSeconds()}' ! -newermt '@{options.EndUtc.ToUnixTimeSeconds()}'");

        progressCallback($"Listing logs on {host} over SSH (experimental)…");
        // The find command goes as one argument, and ssh hands it to the remote shell, which
        // applies its quotes. BatchMode=yes keeps ssh from prompting.
        var listing = await _ssh.RunAsync("ssh", ["-p", "22", "-o", "BatchMode=yes", target, find], ct).ConfigureAwait(false);
        if (listing.ExitCode != 0)
        {
            throw new InvalidOperationException($"ssh to {host} failed ({listing.ExitCode}): {listing.StandardError.Trim()}");
        }

        var collected = new List<CollectedVeeamLog>();
        // Each non-blank output line is taken as one remote file path.
        foreach (var remote in listing.StandardOutput.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Every appliance file is filed under the "Server" role, whichever role's pattern
            // matched it.
            var local = Path.Combine(tempDirectory, host, "Server", Path.GetFileName(remote));
            Directory.CreateDirectory(Path.GetDirectoryName(local)!);
            // scp takes its port with an uppercase -P, unlike ssh's -p.
            var copy = await _ssh.RunAsync("scp", ["-P", "22", "-o", "BatchMode=yes", $"{target}:{remote}", local], ct).ConfigureAwait(false);
            if (copy.ExitCode != 0)
            {
                // The first failed copy aborts collection; files copied before it stay on disk,
                // but no list is returned.
                throw new InvalidOperationException($"scp of {remote} from {host} failed ({copy.ExitCode}): {copy.StandardError.Trim()}");
            }

            collected.Add(new CollectedVeeamLog(host, "Server", remote, local));
        }

        progressCallback(string.Create(CultureInfo.InvariantCulture, $"Collected {collected.Count} log file(s)."));
        return collected;
    }
}
