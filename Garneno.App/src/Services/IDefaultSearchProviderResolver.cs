namespace Garneno.App.Services;

/// <summary>Resolves the web search provider, answering with its <see cref="SearchProviderOrigin"/>.</summary>
public interface IDefaultSearchProviderResolver
{
    /// <summary>
    /// ResolveAsync always answers, falling back when nothing is readable; ProbeBrowserDefaultAsync
    /// returns null instead of falling back.
    /// </summary>
    Task<ResolvedSearchProvider> ResolveAsync(CancellationToken cancellationToken = default);
    Task<ResolvedSearchProvider?> ProbeBrowserDefaultAsync(CancellationToken cancellationToken = default);
}
