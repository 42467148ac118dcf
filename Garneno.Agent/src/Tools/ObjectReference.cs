using Garneno.Config;

namespace Garneno.Agent.Tools;

/// <summary>
/// One textual mention of a named object, as produced by the catalog citation
/// index: locator plus the owning source (a node and its whole subtree),
/// carrying the nearest container the node appears in (null if none). Not the
/// object's own definition.
/// </summary>
/// <param name="SourceIndex">Index of the owning source in <c>ConfigChatQueryContext.Sources</c>.</param>
/// <param name="Citation">Locator of a node that mentions the object.</param>
/// <param name="Container">Nearest container the node appears in, or null.</param>
internal sealed record ObjectReference(int SourceIndex, ConfigNodePath Citation, string? Container);
