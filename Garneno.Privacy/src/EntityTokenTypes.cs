using System.Collections.Frozen;

namespace Garneno.Privacy;

using System.Collections.Immutable;

/// <summary>
/// Maps the entity types found in a policy's fictional substrate onto tokenizer token types.
/// </summary>
/// <remarks>
/// Only types that are tokenized today appear here; the substrate types that are not replaced
/// are listed in <see cref="Unmapped"/>.
/// </remarks>
public static class EntityTokenTypes
{
    /// <summary>
    /// Keys are compared ordinally, so lookups are case-sensitive: "User" or "IPv4" finds no token
    /// type.
    /// </summary>
    private static readonly FrozenDictionary<string, TokenType> Mapped = new Dictionary<string, TokenType>(StringComparer.Ordinal)
    {
        ["user"] = TokenType.Username,
        ["ipv4"] = TokenType.Ipv4,
        ["ipv6"] = TokenType.Ipv6,
        ["fqdn"] = TokenType.Fqdn,
        ["email"] = TokenType.Email,
        ["mac"] = TokenType.MacAddress,
        ["windows-sid"] = TokenType.WindowsSid,
    }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>
    /// Substrate entity type names which are not replaced today.
    /// </summary>
    public static IReadOnlySet<string> Unmapped { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "url", "path-windows", "path-posix", "uuid", "windows-event-id",
    }.ToFrozenSet(StringComparer.Ordinal);

    /// <summary>
    /// Returns the privacy token type for a substrate entity type, if that entity type is tokenized.
    /// </summary>
    public static bool TryGetTokenType(string entityType, out TokenType tokenType)
    {
        // An entity type in neither this table nor Unmapped also returns false, as an unmapped one
        // does.
        ArgumentNullException.ThrowIfNull(entityType);
        return Mapped.TryGetValue(entityType, out tokenType);
    }
}
