using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace Garneno.App.Services;

/// <summary>
/// Launches a detached GARNENO instance as a separate OS process.
/// <para>
/// On macOS a .app bundle's main executable must be started via <c>open -n</c> so
/// LaunchServices boots the full GUI context (dock icon, window server handshake,
/// bundle-relative resource lookup). Running the inner Mach-O directly — e.g.
/// <c>Foo.app/Contents/MacOS/Foo</c> — executes the binary in a bare CLI context
/// where Avalonia's native backend exits immediately with code 134 (SIGABRT).
/// </para>
/// </summary>
public sealed class ProcessLauncher : IProcessLauncher
{
    /// <summary>
    /// Starts the detached process. Blocks until <see cref="Process.Start"/> fires so
    /// that exceptions (executable not found, permission denied) surface synchronously.
    /// </summary>
    public void Launch(string executablePath, IReadOnlyList<string> arguments)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);
        ArgumentNullException.ThrowIfNull(arguments);

        // The platform check is passed in rather than read inside BuildStartInfo so the macOS
        // branch can be exercised on any OS.
        var startInfo = BuildStartInfo(executablePath, arguments, OperatingSystem.IsMacOS());

        // The handle is disposed at once; this releases only the local handle, and the started
        // instance keeps running on its own.
        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException(
            $"The OS did not return a process handle for '{startInfo.FileName}' — the new instance did not start.");
    }
    /// <summary>
    /// Builds the <see cref="ProcessStartInfo"/> for launching a detached instance.
    /// <para>
    /// When <paramref name="isMacOs"/> is <c>true</c> and the executable path is inside
    /// a .app bundle, produces <c>open -n &lt;bundle&gt; [--args ...]</c> so
    /// LaunchServices handles the GUI context setup. Otherwise falls back to the
    /// executable directly (dev run, Linux, Windows).
    /// </para>
    /// </summary>
    internal static ProcessStartInfo BuildStartInfo(
        string executablePath,
        IReadOnlyList<string> arguments,
        bool isMacOs)
    {
        if (isMacOs && TryGetMacAppBundlePath(executablePath, out string? bundlePath))
        {
            var openInfo = new ProcessStartInfo("open")
            {
                UseShellExecute = false,
            };
            // "-n" asks for a new instance even when one from the same bundle is already running;
            // without it the open call can just activate the existing one.
            openInfo.ArgumentList.Add("-n");
            openInfo.ArgumentList.Add(bundlePath);
            // "--args" is added only when there is something to pass, so an empty argument list
            // yields plain "open -n <bundle>".
            if (arguments.Count > 0)
            {
                openInfo.ArgumentList.Add("--args");
                foreach (string argument in arguments)
                {
                    openInfo.ArgumentList.Add(argument);
                }
            }

            return openInfo;
        }

        var startInfo = new ProcessStartInfo(executablePath)
        {
            UseShellExecute = false,
        };
        // ArgumentList passes each argument as one item, so spaces or quotes inside an argument
        // need no manual escaping.
        foreach (string argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        return startInfo;
    }

    /// <summary>
    /// When <paramref name="executablePath"/> points to the main Mach-O of a .app bundle
    /// (<c>.app/Contents/MacOS/</c>), returns the bundle root path (the <c>.app</c>
    /// folder). Returns <c>false</c> for standalone executables (Linux, Windows, dev).
    /// </summary>
    /// <returns>
    ///   <c>true</c> and <paramref name="bundlePath"/> set to the <c>.app</c> directory
    ///   when <paramref name="executablePath"/> lies inside a bundle; <c>false</c> and
    ///   <paramref name="bundlePath"/> = <c>null</c> otherwise.
    /// </returns>
    internal static bool TryGetMacAppBundlePath(
        string executablePath,
        [NotNullWhen(true)] out string? bundlePath)
    {
        // A .app bundle's main executable always lives at:
        //     Foo.app/Contents/MacOS/
        // RIDs don't affect this layout, so the substring check is reliable across arm64 /
        // x64 / any future single-file variant.
        const string AppBundleMacOSMarker = ".app/Contents/MacOS/";
        // Ordinal and case-sensitive: a path spelled ".APP/contents/macos/" is not treated as a
        // bundle and falls back to running the executable directly.
        int markerIndex = executablePath.IndexOf(AppBundleMacOSMarker, StringComparison.Ordinal);
        if (markerIndex < 0)
        {
            bundlePath = null;
            return false;
        }

        // markerIndex points at the '.' of ".app/Contents/MacOS/". Everything up to
        // and including "app" (4 chars) is the bundle path: "Foo.app".
        bundlePath = executablePath[..(markerIndex + ".app".Length)];
        return true;
    }
}
