using Garneno.Config;

namespace Garneno.Agent.Tools;

/// <summary>
/// A catalog definition of a named object: the object's kind (table, view,
/// program, class, ...), its name, and where its definition lives. The object
/// name is the rendezvous word between a definition and the code that
/// references it.
/// </summary>
/// <param name="SourceIndex">Index of the owning source in <c>ConfigChatQueryContext.Sources</c>.</param>
/// <param name="Kind">The definition's <c>ConfigNode.Type</c>.</param>
/// <param name="Name">The object name (<c>ConfigNode.Value</c>).</param>
/// <param name="Path">Locator of the definition.</param>
internal sealed record ObjectDefinition(
    int SourceIndex,
    string Kind,
    string Name,
    ConfigNodePath Path);
