using System.Text.Json.Serialization;

namespace Garneno.Privacy;

/// <summary>
/// Source-generated JSON serialization context for audit store persistence.
/// Enables AOT-safe serialization of TokenAuditEntry and TokenType without reflection.
/// </summary>
[JsonSerializable(typeof(List<TokenAuditEntry>))]
[JsonSourceGenerationOptions(WriteIndented = false, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
internal sealed partial class AuditJsonContext : JsonSerializerContext
{
}
