using System.Linq;
using Garneno.Config;
using Garneno.Config.Lenses;

namespace Garneno.Agent.Tools;

/// <summary>
/// One loaded config source backing the firewall-config chat. A <i>source</i>
/// is a loaded document plus the log source it is bound to (the session's
/// primary is always present; comparison sources are additional). Tools walk
/// these in create order and stamp each emitted fact with the owning
/// <c>source_index</c> — the model never has to echo a GUID.
/// </summary>
/// <param name="Accessor">The lazily-decrypted PSK accessor for this source.</param>
/// <param name="Document">The parsed running-config tree.</param>
/// <param name="SourceId">The owning <c>LogSource</c> GUID.</param>
/// <param name="SourceDisplayName">The primary config file's display name.</param>
public sealed record ConfigChatSource(
    IConfigChatAccessor Accessor,
    PanConfigDocument Document,
    Guid SourceId,
    string SourceDisplayName);

/// <summary>
/// A rulebase-shaped view over one rule from ANY lens, stamped with its owning
/// source. Lets the rules-oriented judgments (shadow/redundant,
/// default-rule-close-to-top, unreferenced-objects) work uniformly across
/// pre/post, shared, vsys, and device-group scope without reaching for
/// per-lens rule shapes.
/// </summary>
/// <param name="SourceIndex">Index into the assembler's ordered source list.</param>
/// <param name="PoseKind"><c>"security"</c>, <c>"nat"</c>, or <c>"decryption"</c>.</param>
/// <param name="Name">Rule name.</param>
/// <param name="Path">Rule path in its source tree.</param>
/// <param name="Uuid">PAN-OS rule uuid, when present.</param>
/// <param name="FromZones">Source zone names.</param>
/// <param name="ToZones">Destination zone names.</param>
/// <param name="SourceAddresses">Source address object names.</param>
/// <param name="DestinationAddresses">Destination address object names.</param>
/// <param name="Services">Service/port object names.</param>
/// <param name="Applications">Application ids.</param>
/// <param name="Action">Security rule action, or <c>null</c> for NAT/decryption.</param>
/// <param name="Disabled">Whether the rule is disabled.</param>
public sealed record RuleView(
    int SourceIndex,
    string PoseKind,
    string Name,
    ConfigNodePath Path,
    string? Uuid,
    IReadOnlyList<string> FromZones,
    IReadOnlyList<string> ToZones,
    IReadOnlyList<string> SourceAddresses,
    IReadOnlyList<string> DestinationAddresses,
    IReadOnlyList<string> Services,
    IReadOnlyList<string> Applications,
    string? Action,
    bool Disabled);

/// <summary>
/// A named object/group in ANY scope, stamped with its owning source. Feeds
/// <c>list_defined_objects</c> and the <c>unreferenced-objects</c> pass.
/// </summary>
/// <param name="SourceIndex">Index into the assembler's ordered source list.</param>
/// <param name="Kind">One of <c>"address"</c>, <c>"address-group"</c>,
/// <c>"service"</c>, <c>"service-group"</c>, <c>"zone"</c>, or
/// <c>"profile-group"</c>.</param>
/// <param name="Name">Object name.</param>
/// <param name="Path">Object path in its source tree.</param>
public sealed record ObjectDefinition(
    int SourceIndex,
    string Kind,
    string Name,
    ConfigNodePath Path);
