using System.Text.Json.Serialization;

namespace Garneno.Projects;

/// <summary>
/// One turn in a project's "chat over this investigation" log.
/// </summary>
public sealed record ProjectChatTurn(
    [property: JsonRequired] string Role,
    [property: JsonRequired] string Kind,
    [property: JsonRequired] string Content,
    [property: JsonRequired] DateTimeOffset TimestampUtc);
