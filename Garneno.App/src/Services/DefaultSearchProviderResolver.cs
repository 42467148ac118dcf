/*
 * Picks the web search engine in a fixed order and never returns null from ResolveAsync. A known
 * provider token in Settings wins outright; the custom token accepts either a URL template or an
 * engine name, and an unusable custom value falls through to the browser probe. The probe asks the
 * OS for the default https handler, matches it against the Browsers table, finds that browser's
 * user-data folder, picks a profile from "Local State", then reads the search engine from the
 * profile's Preferences or, through a synced GUID, from its "Web Data" keyword table. Every
 * registry, process, folder and file read goes through ISearchProviderProbe and the clock through
 * TimeProvider. The latest probe result, null included, is held in _lastProbe and reused.
 */
using System.Text.Json;
using Garneno.Storage.Settings;
using Microsoft.Extensions.Logging;

namespace Garneno.App.Services;

/// <summary>
/// Resolves the web search provider: the engine chosen in Settings, else the current user's
/// Chromium-family browser default (default browser from the registry, xdg-settings or
/// LaunchServices; its last-used profile's default search engine), else the neutral fallback.
/// A browser probe is reused for five minutes.
/// </summary>
public sealed partial class DefaultSearchProviderResolver : IDefaultSearchProviderResolver
{
    /// <summary>
    /// A null probe result is reused as well, so a machine with no readable browser default is
    /// probed at most once per five minutes.
    /// </summary>
    private static readonly TimeSpan ProbeReuse = TimeSpan.FromMinutes(5);

    /// <summary>Known Chromium-family browsers: a marker in the default-browser id, and the
    /// user-data folder under LocalApplicationData (Windows), ~/.config (Linux) and
    /// ~/Library/Application Support (macOS).</summary>
    private static readonly (string Marker, string Name, string Windows, string Linux, string Mac)[] Browsers =
    [
        ("chrome", "Google Chrome", @"Google\Chrome\User Data", "google-chrome", "Google/Chrome"),
        ("edge", "Microsoft Edge", @"Microsoft\Edge\User Data", "microsoft-edge", "Microsoft Edge"),
        ("msedge", "Microsoft Edge", @"Microsoft\Edge\User Data", "microsoft-edge", "Microsoft Edge"),
        ("brave", "Brave", @"BraveSoftware\Brave-Browser\User Data", "BraveSoftware/Brave-Browser", "BraveSoftware/Brave-Browser"),
        ("chromium", "Chromium", @"Chromium\User Data", "chromium", "Chromium"),
    ];

    private readonly ILogger<DefaultSearchProviderResolver> _logger;
    private readonly ISettingsStore _settings;
    private readonly ISearchProviderProbe _probe;
    private readonly TimeProvider _time;
    /// <summary>
    /// Null until the first probe; afterwards the time that probe started and its result, which may
    /// itself be null.
    /// </summary>
    private (DateTimeOffset At, ResolvedSearchProvider? Provider)? _lastProbe;

    public DefaultSearchProviderResolver(
        ILogger<DefaultSearchProviderResolver> logger, ISettingsStore settings, ISearchProviderProbe probe, TimeProvider time)
    {
        _logger = logger;
        _settings = settings;
        _probe = probe;
        _time = time;
    }

    public async Task<ResolvedSearchProvider> ResolveAsync(CancellationToken cancellationToken = default)
    {
        var settings = await _settings.LoadAsync(cancellationToken).ConfigureAwait(false);
        // The custom token is matched case-insensitively; any other value is tried as a known
        // provider token below.
        if (string.Equals(settings.WebSearchProvider, KnownSearchProviders.CustomToken, StringComparison.OrdinalIgnoreCase))
        {
            // The custom field takes a template with {searchTerms} or a known engine's name; an
            // invalid one falls through to the browser default.
            if (SearchTemplateNormalizer.TryNormalize(settings.WebSearchCustomTemplate, out var template))
                return new ResolvedSearchProvider(ResolvedSearchProvider.DescribeHost(template), template, SearchProviderOrigin.UserSetting, "chosen in Settings");
            // The same custom field is tried as an engine name when it is not a valid template;
            // when neither works, control falls through to the browser probe.
            if (KnownSearchProviders.TryResolveByName(settings.WebSearchCustomTemplate, SearchProviderOrigin.UserSetting, "chosen in Settings", out var named))
                return named;
        }
        else if (KnownSearchProviders.TryResolveByToken(settings.WebSearchProvider, out var chosen))
        {
            return chosen;
        }

        // When the probe gives null, the neutral fallback is returned, so callers always get a
        // provider.
        return await ProbeBrowserDefaultAsync(cancellationToken).ConfigureAwait(false)
               ?? ResolvedSearchProvider.NeutralFallback(
                   "no browser default search engine was readable, so Garneno used its neutral default");
    }

    public async Task<ResolvedSearchProvider?> ProbeBrowserDefaultAsync(CancellationToken cancellationToken = default)
    {
        // The timestamp is taken before probing, so the cache age is measured from when the probe
        // began.
        var now = _time.GetUtcNow();
        // The comparison is strict: a result exactly five minutes old triggers a new probe.
        if (_lastProbe is { } last && now - last.At < ProbeReuse)
            return last.Provider;
        ResolvedSearchProvider? provider = null;
        try
        {
            provider = await ProbeAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or System.Security.SecurityException)
        {
            // Only these four exception types are logged and turned into a null result; any other
            // exception propagates before the cache line below and leaves the old cache entry
            // unchanged.
            LogProbeFailed(_logger, ex);
        }
        // Caches failures and misses as well as hits.
        _lastProbe = (now, provider);
        return provider;
    }

    private async Task<ResolvedSearchProvider?> ProbeAsync(CancellationToken ct)
    {
        var browserId = await DefaultBrowserIdAsync(ct).ConfigureAwait(false);
        // No default browser reported by the OS means no browser default to read.
        if (string.IsNullOrWhiteSpace(browserId)) return null;
        // Matching is a case-insensitive substring test in table order, so an xdg name such as
        // "chromium.desktop" selects the "chromium" row; an id containing "msedge" is caught by
        // the earlier "edge" row, which names the same folders.
        var browser = Array.Find(Browsers, b => browserId.Contains(b.Marker, StringComparison.OrdinalIgnoreCase));
        // Array.Find returns the default tuple when nothing matches, and that tuple's Marker is
        // null.
        if (browser.Marker is null) return null;

        // Any OS that is neither Windows nor macOS takes the Linux layout: XDG_CONFIG_HOME when
        // set and non-empty, otherwise ~/.config.
        var userData = _probe.IsWindows
            ? Path.Combine(_probe.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), browser.Windows)
            : _probe.IsMacOS
                ? Path.Combine(_probe.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support", browser.Mac)
                : Path.Combine(_probe.GetEnvironmentVariable("XDG_CONFIG_HOME") is { Length: > 0 } xdg
                    ? xdg : Path.Combine(_probe.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config"), browser.Linux);

        // The last-used profile from "Local State", else the first profile folder that has
        // Preferences ("Default" first).
        var profile = "Default";
        // A missing "Local State" file leaves the profile at "Default".
        if (await _probe.ReadTextAsync(Path.Combine(userData, "Local State"), ct).ConfigureAwait(false) is { } localState)
        {
            using var doc = JsonDocument.Parse(localState);
            if (doc.RootElement.TryGetProperty("profile", out var p) && p.TryGetProperty("last_used", out var lu)
                && lu.GetString() is { Length: > 0 } lastUsed)
                profile = lastUsed;
        }
        // With last_used "Profile 2", Preferences is read from userData/Profile 2/Preferences.
        var profileDir = Path.Combine(userData, profile);
        var preferences = await _probe.ReadTextAsync(Path.Combine(profileDir, "Preferences"), ct).ConfigureAwait(false);
        if (preferences is null)
        {
            // Falls back to the first enumerated folder whose name starts with "Profile", for
            // example "Profile 1"; when there is none, profileDir keeps its value.
            profileDir = _probe.EnumerateDirectories(userData).FirstOrDefault(d => Path.GetFileName(d).StartsWith("Profile", StringComparison.Ordinal)) ?? profileDir;
            preferences = await _probe.ReadTextAsync(Path.Combine(profileDir, "Preferences"), ct).ConfigureAwait(false);
            // No readable Preferences in either place ends the probe with null.
            if (preferences is null) return null;
        }

        // Malformed JSON throws JsonException here, which ProbeBrowserDefaultAsync catches and
        // turns into a null result.
        using var prefs = JsonDocument.Parse(preferences);
        var detail = $"your {browser.Name} default";
        // A provider the user added carries its whole row in the preferences; a chosen built-in
        // one is named by its sync GUID in the keywords table of "Web Data".
        if (prefs.RootElement.TryGetProperty("default_search_provider_data", out var data)
            && data.TryGetProperty("template_url_data", out var row)
            && row.TryGetProperty("url", out var rowUrl))
        {
            // short_name is optional; without it ToProvider names the provider after the
            // template's host.
            var name = row.TryGetProperty("short_name", out var sn) ? sn.GetString() : null;
            return ToProvider(name, rowUrl.GetString(), detail);
        }
        // Reached only when the preferences carry no user-added row with a url.
        if (prefs.RootElement.TryGetProperty("default_search_provider", out var dsp)
            && dsp.TryGetProperty("synced_guid", out var guid) && guid.GetString() is { Length: > 0 } syncGuid
            && await _probe.ReadChromiumKeywordAsync(Path.Combine(profileDir, "Web Data"), syncGuid, ct).ConfigureAwait(false) is { } keyword)
        {
            return ToProvider(keyword.ShortName, keyword.Url, detail);
        }
        // Neither route produced a search engine.
        return null;
    }

    /// <summary>The default https handler's id: a registry ProgId, an xdg .desktop name, or the
    /// LaunchServices block that names https.</summary>
    private async Task<string?> DefaultBrowserIdAsync(CancellationToken ct)
    {
        // Windows: the ProgId of the current user's https UserChoice key, matched against the
        // browser markers.
        if (_probe.IsWindows)
            return _probe.ReadCurrentUserRegistryString(
                @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\https\UserChoice", "ProgId");
        if (_probe.IsLinux)
            return await _probe.RunCaptureAsync("xdg-settings", ["get", "default-web-browser"], ct).ConfigureAwait(false);
        if (!_probe.IsMacOS) return null;
        var handlers = await _probe.RunCaptureAsync("defaults",
            ["read", "com.apple.LaunchServices/com.apple.launchservices.secure", "LSHandlers"], ct).ConfigureAwait(false);
        // macOS: a null or https-less handler listing gives -1, which ends the lookup with null.
        var at = handlers?.IndexOf("LSHandlerURLScheme = https;", StringComparison.Ordinal) ?? -1;
        if (at < 0) return null;
        // The slice runs from the nearest '{' before the https entry to the next '}' after it, so
        // it holds that one handler block and the browser marker in it; a missing brace extends
        // the slice to the start or end of the text.
        var start = handlers!.LastIndexOf('{', at);
        var end = handlers.IndexOf('}', at);
        return handlers[(start < 0 ? 0 : start)..(end < 0 ? handlers.Length : end)];
    }

    private static ResolvedSearchProvider? ToProvider(string? name, string? url, string detail)
    {
        // A recognised engine name wins over the stored URL, so known engines resolve to their
        // known entry.
        if (KnownSearchProviders.TryResolveByName(name, SearchProviderOrigin.BrowserDefault, detail, out var known))
            return known;
        // An unknown name still gives a provider when the URL normalises to a template; an
        // unusable URL gives null.
        return SearchTemplateNormalizer.TryNormalize(url, out var template)
            ? new ResolvedSearchProvider(string.IsNullOrWhiteSpace(name) ? ResolvedSearchProvider.DescribeHost(template) : name,
                template, SearchProviderOrigin.BrowserDefault, detail)
            : null;
    }

    [LoggerMessage(EventId = 1, Level = LogLevel.Debug, Message = "Browser default search provider probe failed")]
    private static partial void LogProbeFailed(ILogger logger, Exception ex);
}
