/*
 * Produces an explanation string, asynchronously, for an event context.
 */
namespace Garneno.App.Services;

public interface ILogLineExplainer
{
    Task<string> ExplainAsync(EventExplainContext context, CancellationToken cancellationToken = default);
}
