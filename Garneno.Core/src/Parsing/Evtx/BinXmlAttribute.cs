using NodaTime;

namespace Garneno.Core.Parsing.Evtx;

/// <summary>
/// One XML element attribute: its name, its value as text and, for a <c>FILETIME</c>-typed attribute, its instant.
/// </summary>
/// <param name="Name">The attribute name.</param>
/// <param name="Text">The attribute value as text.</param>
/// <param name="Time">The decoded instant when the attribute is <c>FILETIME</c>-typed; otherwise <c>null</c>.</param>
internal sealed record BinXmlAttribute(string Name, string Text, Instant? Time);
