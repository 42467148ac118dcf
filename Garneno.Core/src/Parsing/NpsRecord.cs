namespace Garneno.Core.Parsing;

/// <summary>
/// Immutable parsed NPS/RADIUS log row.
/// </summary>
/// <param name="ServerName">NPS server hostname (Computer-Name).</param>
/// <param name="PacketType">RADIUS packet type (Packet-Type).</param>
/// <param name="UserName">NT-format username (User-Name).</param>
/// <param name="FullyQualifiedUserName">Fully qualified user name.</param>
/// <param name="CalledStationId">RADIUS attribute 30.</param>
/// <param name="CallingStationId">RADIUS attribute 31 — client MAC.</param>
/// <param name="NasIpAddress">Network access server IP.</param>
/// <param name="NasIdentifier">NAS-identifier.</param>
/// <param name="FramedIpAddress">RADIUS attribute 8 — IP assigned to the client.</param>
/// <param name="ClientFriendlyName">Configured RADIUS client name.</param>
/// <param name="ClientIpAddress">RADIUS client IP address.</param>
/// <param name="PolicyName">Network policy name.</param>
/// <param name="ProxyPolicyName">Proxy policy name.</param>
/// <param name="ReasonCode">NPS reason code.</param>
internal sealed record NpsRecord(
    string ServerName,
    int? PacketType,
    string? UserName,
    string? FullyQualifiedUserName,
    string? CalledStationId,
    string? CallingStationId,
    string? NasIpAddress,
    string? NasIdentifier,
    string? FramedIpAddress,
    string? ClientFriendlyName,
    string? ClientIpAddress,
    string? PolicyName,
    string? ProxyPolicyName,
    int? ReasonCode);
