namespace Garneno.Config;

/// <summary>
/// Estimates the retained memory of a parsed config tree as a structural rolling sum.
/// </summary>
/// <remarks>
/// <para>
/// PAN-CONFIGMODEL-001: the on-disk footprint PAN-CONFIG-001 caps at 8 MiB is not
/// a usable proxy for the retained model. The retained model carries the full nested IR
/// (every element node plus its path) plus per-node string backing; an 8 MiB
/// worst-case-structure config (tens of thousands of tiny nodes) can retain several times
/// its byte size (xmlcore.md §15.1). The real PA-440 merged config measured at
/// ~8 MiB and ~157k elements; production parsing must budget the tree as parsed, not the
/// serialised input. "Counted, not enforced" — gate callers choose how to act on the byte
/// count (mcp-server.md §23, §29.7).
/// </para>
/// <para>
/// The estimate is deliberately arithmetic rather than <c>GC.GetAllocatedBytesForCurrentThread</c>
/// deltas: it is deterministic, platform-independent, walks the tree exactly once, and is
/// testable byte-for-byte. The constants model reference + object headers plus the owned
/// strings; they are an approximation, and the gate that consumes this number
/// (config.parse, mcp-server.md §26.2) treats the cap as a soft operational refusal.
/// </para>
/// </remarks>
public static class ConfigMemoryEstimator
{
    /// <summary>Per node: object header + its reference members + path segment handle.</summary>
    private const long PerNodeOverheadBytes = 96;

    /// <summary>String header (sync block + length) + 2 bytes per UTF-16 code unit.</summary>
    private const long PerStringOverheadBytes = 24;

    /// <summary>Per attribute pair: list entry + two string handles.</summary>
    private const long PerAttributeOverheadBytes = 32;

    /// <summary>
    /// Walks the tree once and sums fixed per-node, per-string and per-attribute costs. Example:
    /// one node named "entry" with key "a" and no value or attributes costs 96 + (24 + 10) + (24 +
    /// 2) = 156 bytes.
    /// </summary>
    public static ConfigTreeFootprint Estimate(ConfigNode root)
    {
        ArgumentNullException.ThrowIfNull(root);

        var nodeCount = 0;
        long bytes = 0;

        // Pre-order walk on an explicit stack, so a very deep tree cannot overflow the call stack
        // here.
        foreach (var node in root.DescendantsAndSelf())
        {
            nodeCount++;
            bytes += PerNodeOverheadBytes;
            bytes += StringBytes(node.Name);
            bytes += StringBytes(node.EntryKey);
            // A null value adds nothing, while an empty string still adds the 24-byte header.
            bytes += StringBytes(node.Value);

            foreach (var attribute in node.Attributes)
            {
                bytes += PerAttributeOverheadBytes;
                bytes += StringBytes(attribute.Name);
                bytes += StringBytes(attribute.Value);
            }
        }

        return new ConfigTreeFootprint(nodeCount, bytes);
    }

    private static long StringBytes(string? value)
    {
        if (value is null)
        {
            return 0;
        }

        // The cast to long comes before the multiply, so a long string cannot overflow int
        // arithmetic.
        return PerStringOverheadBytes + ((long)value.Length * sizeof(char));
    }
}
