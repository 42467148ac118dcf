/*
 * Builds the MAC ownership view of each selected packet capture from its load-time insights: the
 * owned MACs with the basis of that ownership, the unicast/broadcast/multicast split in frames and
 * bytes, and foreign-received-unicast totals, shares and top destinations. InvokeAsync returns the
 * shared no-capture guidance before any source selection happens. Otherwise it lets
 * CaptureChatTooling.SelectSources pick captures from the arguments and projects each one into a
 * nested anonymous object. Every number is copied from the insights unchanged, and nothing is
 * recomputed.
 */
using System.Text.Json;

namespace Garneno.Agent.Tools;

/// <summary>
/// MAC ownership, unicast/broadcast/multicast split and foreign-unicast shares
/// from the load-time capture insights. Read-only; no inputs required.
/// </summary>
public sealed class GetMacOwnershipBreakdownTool : IAgentTool
{
    public string Name => "get_mac_ownership_breakdown";

    public string Description =>
        "Get the MAC ownership breakdown for loaded packet captures: which MACs the "
        + "capturing appliance owns (exact from NSPR TX direction, or inferred from "
        + "traffic balance — the basis is always stated), the unicast/broadcast/"
        + "multicast split, and the foreign-received-unicast share with top foreign "
        + "destinations. Capture-only — returns guidance if no capture is loaded.";

    /// <summary>
    /// No property is required, so an empty argument object is a valid call.
    /// </summary>
    public string ArgumentsSchema =>
        """
        {
          "type": "object",
          "properties": {
            "source": {
              "type": "string",
              "description": "Optional capture source display-name filter (case-insensitive substring)."
            }
          },
          "required": [],
          "additionalProperties": false
        }
        """;

    public Task<object> InvokeAsync(IAgentContext context, JsonElement arguments, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);

        // When no capture insights are loaded, the result is NoCaptureResult's guidance object
        // instead of a count of zero with an empty sources array.
        if (context.CaptureInsights.Count == 0)
        {
            return Task.FromResult<object>(CaptureChatTooling.NoCaptureResult(Name));
        }

        var sources = CaptureChatTooling.SelectSources(context, arguments);
        // The basis is emitted as its enum name through ToString. Each top foreign destination
        // carries its own top source IPs with frame counts. ToArray materialises the projection
        // once, so the count below and the serialised array come from the same evaluation.
        var shaped = sources.Select(s => new
        {
            source = s.SourceName,
            ownership = new
            {
                basis = s.Insights.Ownership.Basis.ToString(),
                description = s.Insights.Ownership.Description,
                ownedMacs = s.Insights.Ownership.OwnedMacs,
            },
            split = new
            {
                unicast = new
                {
                    frames = s.Insights.Unicast.Frames,
                    bytes = s.Insights.Unicast.Bytes,
                },
                broadcast = new
                {
                    frames = s.Insights.Broadcast.Frames,
                    bytes = s.Insights.Broadcast.Bytes,
                },
                multicast = new
                {
                    frames = s.Insights.Multicast.Frames,
                    bytes = s.Insights.Multicast.Bytes,
                },
            },
            foreignUnicast = new
            {
                frames = s.Insights.ForeignUnicast.Frames,
                bytes = s.Insights.ForeignUnicast.Bytes,
                frameShare = s.Insights.ForeignFrameShare,
                byteShare = s.Insights.ForeignByteShare,
                topDestinations = s.Insights.TopForeignDestinations.Select(d => new
                {
                    mac = d.Mac,
                    bytes = d.ForeignBytes,
                    topSourceIps = d.TopSourceIps.Select(ip => new { ip = ip.Ip, frames = ip.Frames }).ToArray(),
                }).ToArray(),
            },
            unattributedFrames = s.Insights.UnattributedUnicastFrames,
        }).ToArray();

        // count is the length of the shaped array, so it always matches the number of entries in
        // sources.
        return Task.FromResult<object>(new { count = shaped.Length, sources = shaped });
    }
}
