using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace Garneno.App.UpdateCheck;

/// <summary>
/// Opens an http(s) URL in the user's default browser.
/// </summary>
/// <remarks>
/// <para>
/// The whole point of refusing non-http(s) schemes is that
/// <see cref="ProcessStartInfo.UseShellExecute"/> = true
/// dispatches to the OS shell, which will happily launch any
/// URI scheme the user has registered — including ones that
/// trigger native app launches Garneno shouldn't be
/// orchestrating.
/// </para>
/// <para>
/// Failures are swallowed: the worst outcome is "the user
/// clicks and nothing happens." The documented failure types
/// (<see cref="Win32Exception"/> when the shell refuses,
/// <see cref="InvalidOperationException"/> when the process
/// object can't be held open, <see cref="FileNotFoundException"/>)
/// are caught narrowly so an unexpected exception class still
/// propagates rather than hiding inside a bare <c>catch {}</c>.
/// </para>
/// </remarks>
internal static class BrowserLauncher
{
    /// <summary>
    /// Test seam. When set, the browser launch is routed through
    /// this delegate instead of spawning a real process. Production
    /// callers leave this <see langword="null"/> and
    /// <see cref="TryOpen"/> falls through to the default
    /// <see cref="LaunchDefaultBrowser"/> path.
    /// </summary>
    internal static Func<string, bool>? LaunchOverride { get; set; }

    /// <summary>
    /// Open <paramref name="url"/> in the default browser.
    /// Refuses anything that isn't an absolute http(s) URI
    /// (returns <see langword="false"/> in that case so the
    /// caller can fall back to a tooltip). Returns
    /// <see langword="false"/> on shell failure as well —
    /// callers should not distinguish the two outcomes.
    /// </summary>
    public static bool TryOpen(string url)
    {
        if (!IsLaunchableHttpUrl(url, out var uri))
        {
            return false;
        }
        // AbsoluteUri is the canonical escaped form, so the shell receives the parsed URI rather
        // than the raw caller string.
        return LaunchDefaultBrowser(uri.AbsoluteUri);
    }

    /// <summary>
    /// Default-shell launch path, or <see cref="LaunchOverride"/>
    /// when one is set.
    /// </summary>
    internal static bool LaunchDefaultBrowser(string absoluteUri)
    {
        // Read the hook once into a local so a concurrent reset between the null check and the
        // call cannot turn into a null invocation.
        var hook = LaunchOverride;
        if (hook is not null)
        {
            return hook(absoluteUri);
        }
        try
        {
            // UseShellExecute hands the URI to the OS shell's scheme handler, which is why only
            // http(s) may reach this point.
            var startInfo = new ProcessStartInfo
            {
                FileName = absoluteUri,
                UseShellExecute = true,
            };
            // The returned Process is not kept; success means only that the shell accepted the
            // request, not that a browser window opened.
            Process.Start(startInfo);
            return true;
        }
        catch (Win32Exception)
        {
            // Shell refused.
            return false;
        }
        catch (InvalidOperationException)
        {
            // Process object couldn't be held open / closed.
            return false;
        }
        catch (FileNotFoundException)
        {
            // Defensive coverage for the case the URI string
            // somehow resolves to a path on disk.
            return false;
        }
    }

    /// <summary>
    /// Pure URI-validity gate pulled out so it can be driven
    /// without starting a process.
    /// Returns <see langword="true"/> only for absolute
    /// http(s) URIs; everything else (file://, ms-app://,
    /// javascript:, relative paths, empty, whitespace,
    /// malformed) returns <see langword="false"/> with
    /// <paramref name="uri"/> nulled so a caller can't
    /// accidentally retain a half-constructed value across a
    /// rejected input.
    /// </summary>
    internal static bool IsLaunchableHttpUrl(
        string? url,
        [NotNullWhen(true)] out Uri? uri)
    {
        // Uri.TryCreate tolerates a null url and returns false, so null, empty and whitespace
        // input all land in the rejection branch.
        if (!Uri.TryCreate(url, UriKind.Absolute, out uri)
            || (!string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)))
        {
            // TryCreate may already have assigned a parsed non-http URI here; clearing it keeps
            // the out value null on every false return.
            uri = null;
            return false;
        }
        return true;
    }
}
