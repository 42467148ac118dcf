/*
 * Aggregates traffic statistics from captured Ethernet frames and then turns them into a
 * CaptureInsights summary. Each packet enters through an Add overload and reaches ProcessFrame,
 * which updates shared counters: totals, per-MAC and per-pair tallies, a time-bucketed throughput
 * timeline, protocol and EtherType counts, TCP/UDP flow and port data, and a sliding window of
 * recent frame fingerprints. Every dictionary is capped by a constant, and traffic beyond a cap
 * goes to an overflow counter instead of growing memory. Build is called after the frames are
 * added. It decides which MACs belong to the capture owner, classifies unicast pairs that touch
 * none of them as foreign, and ranks top talkers, destinations, ports and RST windows.
 */
using System.Buffers.Binary;
using System.Globalization;
using Garneno.Core.Parsing;

namespace Garneno.Core.Insights;

/// <summary>
/// Holds mutable state across calls: feed each packet to Add, then call Build, which reads the
/// accumulated state without changing it.
/// </summary>
public sealed class CaptureInsightsAccumulator
{
    /// <summary>
    /// Once this many distinct MACs are known, TrackMac returns -1 for new ones, and frames
    /// touching them count as untracked.
    /// </summary>
    public const int MaxTrackedMacs = 16_384;
    /// <summary>
    /// Unicast pairs beyond this cap are not stored individually; their frames and bytes go to the
    /// pair-overflow totals.
    /// </summary>
    public const int MaxTrackedPairs = 65_536;
    /// <summary>
    /// The timeline never holds more slots than this; instead of adding slots, the bucket width
    /// doubles.
    /// </summary>
    public const int MaxTimelineBuckets = 4096;
    /// <summary>
    /// A global budget of PairBytes entries summed across all timeline buckets, not a per-bucket
    /// limit.
    /// </summary>
    public const int MaxTimelineAttributionEntries = 1_000_000;
    /// <summary>
    /// Caps how many destination MACs get a source-IP table, and how many distinct IPv4 sources
    /// each table keeps.
    /// </summary>
    public const int MaxIpTrackedMacs = 8192;
    public const int MaxSourceIpsPerMac = 8;
    /// <summary>
    /// Owner-inference thresholds: the smaller of a MAC's sent and received frame counts must be at
    /// least 1000, the larger at most 4 times it, and at most 8 such MACs are chosen. Example: 1200
    /// sent and 4000 received gives 4000 &lt;= 4800, so it qualifies.
    /// </summary>
    public const int InferredMinBidirectionalFrames = 1000;
    public const int InferredMaxDirectionRatio = 4;
    public const int InferredMaxOwnedMacs = 8;
    /// <summary>
    /// Caps the distinct TCP window values recorded on RST segments; RSTs with further new values
    /// only raise _rstWindowOverflow.
    /// </summary>
    public const int MaxRstWindowValues = 512;
    public const int MaxTrackedFlows = 131_072;
    public const int MaxTrackedPorts = 4096;
    public const int MaxTrackedEtherTypes = 64;
    /// <summary>
    /// Repetition is judged against the previous 4096 frames, using a fingerprint of each frame's
    /// first 64 bytes plus its wire length.
    /// </summary>
    public const int FrameRepeatWindow = 4096;
    public const int FrameFingerprintBytes = 64;
    private const int TopTalkerCount = 10;
    private const int TopForeignDestinationCount = 5;
    private const int TopPortCount = 10;
    /// <summary>
    /// Only this many of the most common RST window values are reported; the resets of the rest are
    /// summed into a hidden count.
    /// </summary>
    public const int MaxRstWindowRows = 12;
    /// <summary>
    /// Unix seconds of DateTimeOffset.MinValue, a negative value that serves as the floor when the
    /// timeline anchor moves earlier.
    /// </summary>
    private static readonly long CalendarStartEpochSecond = DateTimeOffset.MinValue.ToUnixTimeSeconds();
    /// <summary>
    /// ff:ff:ff:ff:ff:ff in the 48-bit packed form that MacKey produces.
    /// </summary>
    private const long BroadcastMacKey = 0x0000FFFFFFFFFFFFL;
    /// <summary>
    /// FNV-1a 64-bit offset basis and prime, used by TrackFrameRepetition.
    /// </summary>
    private const ulong FnvOffsetBasis = 14695981039346656037UL;
    private const ulong FnvPrime = 1099511628211UL;

    /// <summary>
    /// Keyed by the packed 48-bit MAC. Each MacStat.Index equals that MAC's position in
    /// _macKeyByIndex, so compact int indexes can be mapped back to addresses.
    /// </summary>
    private readonly Dictionary<long, MacStat> _macs = [];
    private readonly List<long> _macKeyByIndex = [];
    /// <summary>
    /// Directional: the key packs the source index in the high 32 bits and the destination index in
    /// the low 32, so A-&gt;B and B-&gt;A are separate entries.
    /// </summary>
    private readonly Dictionary<long, PairStat> _pairs = [];
    /// <summary>
    /// Destination MAC -&gt; IPv4 source address -&gt; frame count, filled from every unicast IPv4
    /// frame, not only foreign ones.
    /// </summary>
    private readonly Dictionary<long, Dictionary<uint, long>> _srcIpsByDstMac = [];
    private readonly Dictionary<string, long> _l3ProtocolFrames = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> _l4ProtocolFrames = new(StringComparer.Ordinal);
    private readonly Dictionary<int, long> _rstWindows = [];
    /// <summary>
    /// Endpoints are stored in ascending order, so both directions of a conversation share one
    /// FlowStat.
    /// </summary>
    private readonly Dictionary<(ulong Low, ulong High, byte Protocol), FlowStat> _flows = [];
    /// <summary>
    /// Keyed by protocol &lt;&lt; 16 | destination port.
    /// </summary>
    private readonly Dictionary<int, long> _ports = [];
    private readonly Dictionary<int, long> _etherTypes = [];
    /// <summary>
    /// Number of occurrences of each fingerprint currently inside the ring; every slot in the ring
    /// has a matching count here.
    /// </summary>
    private readonly Dictionary<ulong, int> _recentFrameCounts = [];
    /// <summary>
    /// Circular buffer of the latest fingerprints; _recentFrameRingIndex is the next slot to
    /// overwrite.
    /// </summary>
    private readonly ulong[] _recentFrameRing = new ulong[FrameRepeatWindow];
    private long _tcpSegments;
    private long _udpSegments;
    private long _synSegments;
    private long _synAckSegments;
    private long _rstSegments;
    private long _finSegments;
    private long _rstWindowOverflow;
    private long _flowOverflowSegments;
    private long _sequenceTrackedSegments;
    private long _repeatedSequenceSegments;
    private long _portOverflowSegments;
    private long _etherTypeOverflowFrames;
    private long _repeatWindowFrames;
    private long _repeatedFrames;
    private int _recentFrameRingIndex;
    private bool _recentFrameRingFilled;

    private long _totalFrames;
    private long _totalBytes;
    private long _unicastFrames;
    private long _unicastBytes;
    private long _broadcastFrames;
    private long _broadcastBytes;
    private long _multicastFrames;
    private long _multicastBytes;
    private long _untrackedMacFrames;
    private long _pairOverflowFrames;
    private long _pairOverflowBytes;
    private long _wrappedNspr;

    /// <summary>
    /// Slot i covers [_firstEpochSecond + i * _bucketSeconds, plus _bucketSeconds); slots with no
    /// traffic stay null.
    /// </summary>
    private List<Bucket?> _buckets = [];
    /// <summary>
    /// Live PairBytes entries summed over all buckets, compared against
    /// MaxTimelineAttributionEntries and lowered when reindexing merges entries.
    /// </summary>
    private int _timelineEntries;
    private bool _timelineAttributionComplete = true;
    /// <summary>
    /// long.MinValue means no timestamped frame has been seen yet.
    /// </summary>
    private long _firstEpochSecond = long.MinValue;
    private int _bucketSeconds = 1;
    private DateTimeOffset? _firstTs;
    private DateTimeOffset? _lastTs;

    // Each bucket keeps a BOUNDED sparse pair->bytes attribution map so per-bucket foreign traffic stays
    // exact; once the global entry budget is exhausted, further bytes are counted as unattributed and the
    // timeline is marked incomplete (callers can see it).
    private sealed class Bucket(long epochStartSecond)
    {
        public long EpochStartSecond { get; } = epochStartSecond;
        public long TotalBytes { get; set; }
        /// <summary>
        /// Bytes of unicast pairs that could not get a new PairBytes entry after the global budget
        /// ran out. Frames with no pair key add only to TotalBytes.
        /// </summary>
        public long UnattributedBytes { get; set; }
        /// <summary>
        /// Pair key -&gt; bytes for this bucket; Build uses it to split the bucket into foreign and
        /// owned traffic.
        /// </summary>
        public Dictionary<long, long> PairBytes { get; } = new();
    }

    /// <summary>
    /// Entry point for plain pcap packets; the 14-byte minimum is the two MAC addresses plus the
    /// EtherType.
    /// </summary>
    internal void Add(PcapRawPacket packet)
    {
        // Non-Ethernet frames are not candidates for aggregate traffic analysis -- skip them cheaply.
        if (packet.LinkLayer != PacketDotNet.LinkLayers.Ethernet || packet.Data.Length < 14)
        {
            return;
        }

        ReadOnlySpan<byte> span = packet.Data;
        // An Ethernet-typed pcap record may really carry an NSPR envelope. When one is detected,
        // the inner frame is analysed with the envelope's direction and raw length instead of the
        // outer record's.
        if (TryUnwrapNsprV35(span, packet.OrigLen, out int frameOffset, out NetScalerTraceDirection direction, out int frameWireLength))
        {
            _wrappedNspr++;
            ProcessFrame(span[frameOffset..], frameWireLength, packet.Timestamp, direction);
            return;
        }

        ProcessFrame(span, packet.OrigLen, packet.Timestamp, NetScalerTraceDirection.Unknown);
    }

    /// <summary>
    /// NetScaler-format packets already carry direction metadata, so no envelope detection or
    /// link-layer check is done here.
    /// </summary>
    internal void Add(NetScalerRawPacket packet)
    {
        PcapRawPacket frame = packet.Packet;
        if (frame.Data.Length < 14)
        {
            return;
        }

        ProcessFrame(frame.Data, frame.OrigLen, frame.Timestamp, packet.Meta.Direction);
    }

    // Detection of the NetScaler NSPR v3.5 per-frame envelope: a direction byte at offset 0
    // (172 TX / 173 TXB / 174 RX / 175 newrx), the raw frame length at offset 20 and the envelope
    // length at offset 26. On a match, analysis gets the inner frame and its ORIGINAL length (the
    // envelope's raw length), so wire-byte accounting still counts what actually crossed the link.
    internal static bool TryUnwrapNsprV35(
        ReadOnlySpan<byte> data,
        uint pcapOriginalLength,
        out int frameOffset,
        out NetScalerTraceDirection direction,
        out int frameWireLength)
    {
        // The out values are set before any return, so a false result leaves offset and length at
        // zero and direction at Unknown.
        frameOffset = 0;
        frameWireLength = 0;
        direction = NetScalerTraceDirection.Unknown;
        // At least 30 bytes are needed to reach the little-endian length fields at offsets 20 and
        // 26.
        if (data.Length < 30)
        {
            return false;
        }

        direction = data[0] switch
        {
            172 => NetScalerTraceDirection.Tx,
            173 => NetScalerTraceDirection.TxBuffered,
            174 => NetScalerTraceDirection.Rx,
            175 => NetScalerTraceDirection.NewRx,
            _ => NetScalerTraceDirection.Unknown,
        };
        if (direction == NetScalerTraceDirection.Unknown)
        {
            return false;
        }

        int rawLength = BinaryPrimitives.ReadUInt16LittleEndian(data[20..]);
        int envelopeLength = BinaryPrimitives.ReadUInt16LittleEndian(data[26..]);
        // The envelope must be at least 28 bytes and must leave room for a 14-byte Ethernet header
        // after it, and the raw length must equal the pcap original length minus the envelope.
        // Example: original 1542 with envelope 28 requires raw length 1514, and the inner frame
        // then starts at offset 28.
        if (envelopeLength < 28 || envelopeLength + 14 > data.Length || rawLength != pcapOriginalLength - envelopeLength)
        {
            // Resets the direction that was already chosen from byte 0, so a failed length check
            // reports Unknown.
            direction = NetScalerTraceDirection.Unknown;
            return false;
        }

        frameOffset = envelopeLength;
        frameWireLength = rawLength;
        return true;
    }

    /// <summary>
    /// Builds the results from the accumulated state: ownership first, since both the foreign
    /// totals and the per-bucket foreign bytes depend on the owned index set.
    /// </summary>
    public CaptureInsights Build()
    {
        (MacOwnership ownership, HashSet<int> ownedIndexes) = ResolveOwnership();

        long foreignFrames = 0;
        long foreignBytes = 0;
        var foreignByDst = new Dictionary<int, long>();
        // With no owner basis, every foreign total stays zero, and the unclassified figures below
        // report all unicast traffic instead.
        if (ownership.Basis != MacOwnershipBasis.None)
        {
            foreach ((long id, PairStat stat) in _pairs)
            {
                // Unpacks the key built in TrackUnicastPair back into source and destination MAC
                // indexes.
                int src = (int)(id >> 32);
                int dst = (int)(id & 0xFFFFFFFFL);
                if (ownedIndexes.Contains(src) || ownedIndexes.Contains(dst))
                {
                    continue; // Owned-MAC traffic in either direction is expected, not foreign.
                }

                foreignFrames += stat.Frames;
                foreignBytes += stat.Bytes;
                // Foreign bytes are grouped by destination MAC index, which
                // BuildForeignDestinations later ranks.
                foreignByDst[dst] = foreignByDst.GetValueOrDefault(dst) + stat.Bytes;
            }
        }

        var timelineBuckets = new List<ThroughputBucket>();
        foreach (Bucket? bucket in _buckets)
        {
            if (bucket is null)
            {
                continue;
            }

            long foreignBucketBytes = 0;
            // Same rule as the pair loop above, applied to the per-bucket attribution;
            // unattributed bytes cannot be classified and are passed along separately.
            if (ownership.Basis != MacOwnershipBasis.None)
            {
                foreach ((long id, long bytes) in bucket.PairBytes)
                {
                    int src = (int)(id >> 32);
                    int dst = (int)(id & 0xFFFFFFFFL);
                    if (!ownedIndexes.Contains(src) && !ownedIndexes.Contains(dst))
                    {
                        foreignBucketBytes += bytes;
                    }
                }
            }

            timelineBuckets.Add(new ThroughputBucket(
                DateTimeOffset.FromUnixTimeSeconds(bucket.EpochStartSecond),
                bucket.TotalBytes,
                foreignBucketBytes,
                bucket.UnattributedBytes));
        }

        // Orders the buckets chronologically by start time for the timeline and for readers of the
        // result.
        timelineBuckets.Sort((a, b) => a.StartUtc.CompareTo(b.StartUtc));

        // Duration comes from the earliest and latest timestamps seen, not from the first and last
        // records, so out-of-order captures still measure correctly.
        double durationSeconds = _firstTs is { } start && _lastTs is { } end
            ? Math.Max(0, (end - start).TotalSeconds)
            : 0;
        var cast = new CastCounts(_broadcastFrames, _broadcastBytes);
        var foreignUnicast = new CastCounts(foreignFrames, foreignBytes);

        return new CaptureInsights(
            _totalFrames,
            _totalBytes,
            _firstTs,
            _lastTs,
            durationSeconds,
            new(_unicastFrames, _unicastBytes),
            cast,
            new(_multicastFrames, _multicastBytes),
            ownership,
            foreignUnicast,
            _totalFrames > 0 ? (double)foreignFrames / _totalFrames : 0,
            _totalBytes > 0 ? (double)foreignBytes / _totalBytes : 0,
            ownership.Basis == MacOwnershipBasis.None ? _unicastFrames : _pairOverflowFrames,
            ownership.Basis == MacOwnershipBasis.None ? _unicastBytes : _pairOverflowBytes,
            TopMacs(stat => stat.SrcFrames, stat => stat.SrcBytes),
            TopMacs(stat => stat.DstFrames, stat => stat.DstBytes),
            BuildForeignDestinations(foreignByDst),
            new ThroughputTimeline(_bucketSeconds, timelineBuckets, _timelineAttributionComplete),
            PercentileMbps(timelineBuckets, _bucketSeconds, bucket => bucket.TotalBytes),
            PercentileMbps(timelineBuckets, _bucketSeconds, bucket => bucket.ForeignBytes),
            _l3ProtocolFrames,
            _l4ProtocolFrames,
            _macs.Count,
            _untrackedMacFrames,
            _wrappedNspr,
            BuildProtocolStatistics());
    }

    /// <summary>
    /// Produces lowercase colon-separated hex in wire order, reading the top octet (bits 40-47)
    /// first.
    /// </summary>
    private static string FormatMac(long key) => string.Create(
        CultureInfo.InvariantCulture,
        $"{key >> 40 & 0xff:x2}:{key >> 32 & 0xff:x2}:{key >> 24 & 0xff:x2}:{key >> 16 & 0xff:x2}:{key >> 8 & 0xff:x2}:{key & 0xff:x2}");

    /// <summary>
    /// Packs six bytes big-endian into the low 48 bits; for example ff:ff:ff:ff:ff:ff becomes
    /// 0xFFFFFFFFFFFF.
    /// </summary>
    private static long MacKey(ReadOnlySpan<byte> mac) =>
        (long)mac[0] << 40 | (long)mac[1] << 32 | (long)mac[2] << 24 | (long)mac[3] << 16 | (long)mac[4] << 8 | mac[5];

    /// <summary>
    /// Per-frame pipeline. MAC tracking must come first, because cast classification and pair
    /// tracking use its indexes, and the resulting pair key feeds TrackTimeline's attribution.
    /// </summary>
    private void ProcessFrame(ReadOnlySpan<byte> frame, long wireBytes, DateTimeOffset? timestamp, NetScalerTraceDirection direction)
    {
        if (frame.Length < 14)
        {
            return;
        }

        _totalFrames++;
        _totalBytes += wireBytes;

        // The Ethernet header carries the destination MAC first and the source MAC at offset 6.
        long dst = MacKey(frame);
        long src = MacKey(frame[6..]);
        // Trace direction (when known) is the ground truth for which side of this capture is US: TX and
        // TXB frames are transmissions onto the wire; RX and newrx frames arrive from it. Everything else
        // is ranked by traffic balance alone.
        bool txSrc = direction is NetScalerTraceDirection.Tx or NetScalerTraceDirection.TxBuffered;
        int srcIdx = TrackMac(src, wireBytes, isSource: true, isTxSource: txSrc);
        int dstIdx = TrackMac(dst, wireBytes, isSource: false);
        // A frame is counted once as untracked, even when both of its MACs are over the cap.
        if (srcIdx < 0 || dstIdx < 0)
        {
            _untrackedMacFrames++;
        }
        bool broadcast = dst == BroadcastMacKey;
        // The group bit is the low bit of the first destination octet; broadcast also has it set,
        // so broadcast is excluded here to keep the three classes disjoint.
        bool multicast = !broadcast && (frame[0] & 1) != 0;
        long pairKey = -1;

        (int etherType, int l3Offset) = ReadEtherType(frame);
        if (broadcast)
        {
            _broadcastFrames++;
            _broadcastBytes += wireBytes;
        }
        else if (multicast)
        {
            _multicastFrames++;
            _multicastBytes += wireBytes;
        }
        else
        {
            _unicastFrames++;
            _unicastBytes += wireBytes;
            // Only unicast frames get a pair and source-IP tracking. pairKey stays -1 for the
            // others, and that value tells TrackTimeline not to attribute them.
            pairKey = TrackUnicastPair(srcIdx, dstIdx, wireBytes);
            TrackSourceIp(dst, frame, etherType, l3Offset);
        }

        // These trackers run for every frame whatever its cast class; each one checks its own
        // length and EtherType conditions.
        TrackTimeline(timestamp, wireBytes, pairKey);
        TrackProtocols(frame, etherType, l3Offset);
        TrackEtherType(etherType);
        TrackTransport(frame, etherType, l3Offset);
        TrackFrameRepetition(frame, wireBytes);
    }

    /// <summary>
    /// Returns the MAC's stable index, or -1 when the MAC is new and the cap is reached; an
    /// untracked MAC's traffic is not counted here at all.
    /// </summary>
    private int TrackMac(long key, long bytes, bool isSource, bool isTxSource = false)
    {
        if (!_macs.TryGetValue(key, out MacStat? stat))
        {
            if (_macs.Count >= MaxTrackedMacs)
            {
                return -1;
            }

            // The index is the list count before Add, so it always equals the key's position in
            // _macKeyByIndex.
            stat = new MacStat(_macKeyByIndex.Count);
            _macKeyByIndex.Add(key);
            _macs[key] = stat;
        }
        if (isSource)
        {
            stat.SrcFrames++;
            stat.SrcBytes += bytes;
            // A sticky OR: a single TX or TXB frame from this source is enough to mark the MAC as
            // owned for the whole capture.
            stat.TxSource |= isTxSource;
        }
        else
        {
            stat.DstFrames++;
            stat.DstBytes += bytes;
        }

        return stat.Index;
    }

    /// <summary>
    /// Returns the packed pair key, or -1 when either MAC is untracked or the pair table is full;
    /// both failure paths add to the pair-overflow totals.
    /// </summary>
    private long TrackUnicastPair(int srcIdx, int dstIdx, long bytes)
    {
        if (srcIdx < 0 || dstIdx < 0)
        {
            // The MAC cap was already exceeded, so this pair cannot be identified exactly. Keep both
            // aggregate counts here so Exact/Inferred foreign classification does not falsely attribute
            // a flood of overflowed pairs to the gateway-owned complement bucket.
            _pairOverflowFrames++;
            _pairOverflowBytes += bytes;
            return -1;
        }

        // Example: source index 3 and destination index 7 give 0x0000000300000007; the uint cast
        // keeps the low half from sign-extending into the high half.
        long key = (long)srcIdx << 32 | (uint)dstIdx;
        if (!_pairs.TryGetValue(key, out PairStat? stat))
        {
            if (_pairs.Count >= MaxTrackedPairs)
            {
                _pairOverflowFrames++;
                _pairOverflowBytes += bytes;
                return -1;
            }

            stat = new PairStat();
            _pairs[key] = stat;
        }
        stat.Frames++;
        stat.Bytes += bytes;
        return key;
    }

    private void TrackSourceIp(long dstKey, ReadOnlySpan<byte> frame, int etherType, int l3Offset)
    {
        // Requires IPv4 and enough bytes to read the 4-byte source address at L3 offset 12.
        if (etherType != 0x0800 || frame.Length < l3Offset + 16)
        {
            return;
        }
        if (!_srcIpsByDstMac.TryGetValue(dstKey, out Dictionary<uint, long>? ips))
        {
            if (_srcIpsByDstMac.Count >= MaxIpTrackedMacs)
            {
                return;
            }

            ips = [];
            _srcIpsByDstMac[dstKey] = ips;
        }
        uint src = BinaryPrimitives.ReadUInt32BigEndian(frame[(l3Offset + 12)..]);
        // Existing addresses keep counting after a MAC's table is full; only new addresses beyond
        // the first eight seen are dropped.
        if (ips.TryGetValue(src, out long count))
        {
            ips[src] = count + 1;
        }
        else if (ips.Count < MaxSourceIpsPerMac)
        {
            ips[src] = 1;
        }
    }

    /// <summary>
    /// Frames without a timestamp add nothing to the timeline or the duration.
    /// </summary>
    private void TrackTimeline(DateTimeOffset? timestamp, long bytes, long unicastPairKey)
    {
        if (timestamp is not { } ts)
        {
            return;
        }
        if (_firstTs is null || ts < _firstTs)
        {
            _firstTs = ts;
        }
        if (_lastTs is null || ts > _lastTs)
        {
            _lastTs = ts;
        }

        long epoch = ts.ToUnixTimeSeconds();

        // The first timestamped frame anchors slot 0.
        if (_firstEpochSecond == long.MinValue)
        {
            _firstEpochSecond = epoch;
        }
        // Example: width 1 s and anchor 1000 with a late frame at 500. One step moves the anchor
        // to 1000 - 2048 = -1048, which covers it. The width then doubles until the latest
        // existing bucket still falls below slot 4096, and every bucket is re-placed.
        if (epoch < _firstEpochSecond)
        {
            // Late record older than the first one already seen: anchor earlier (capped at the calendar
            // epoch, so pathological MinValue timestamps cannot loop or overflow).
            while (epoch < _firstEpochSecond)
            {
                _firstEpochSecond = Math.Max(
                    _firstEpochSecond - ((long)_bucketSeconds * MaxTimelineBuckets / 2),
                    CalendarStartEpochSecond);
            }
            long latestExisting = long.MinValue;
            foreach (Bucket? candidate in _buckets)
            {
                if (candidate is not null && candidate.EpochStartSecond > latestExisting)
                {
                    latestExisting = candidate.EpochStartSecond;
                }
            }
            while (latestExisting != long.MinValue
                && (latestExisting - _firstEpochSecond) / _bucketSeconds >= MaxTimelineBuckets)
            {
                _bucketSeconds *= 2;
            }
            ReindexBuckets();
        }

        // Example: anchor 1000 and width 1 with a frame at 5200 gives slot 4200 >= 4096, so the
        // width doubles to 2 and the slot becomes 2100.
        long bucketIndex = (epoch - _firstEpochSecond) / _bucketSeconds;
        while (bucketIndex >= MaxTimelineBuckets)
        {
            DoubleBucketWidth();
            bucketIndex = (epoch - _firstEpochSecond) / _bucketSeconds;
        }

        int index = (int)bucketIndex;
        while (_buckets.Count <= index)
        {
            _buckets.Add(null);
        }
        Bucket bucket = _buckets[index]
            ??= new Bucket(_firstEpochSecond + ((long)index * _bucketSeconds));
        bucket.TotalBytes += bytes;
        // Adding to an existing pair entry never uses the budget; only a new entry does, and once
        // the budget is spent the bytes are counted as unattributed.
        if (unicastPairKey >= 0)
        {
            if (bucket.PairBytes.TryGetValue(unicastPairKey, out long prev))
            {
                bucket.PairBytes[unicastPairKey] = prev + bytes; // existing pair: pure accumulation
            }
            else if (_timelineEntries < MaxTimelineAttributionEntries)
            {
                bucket.PairBytes[unicastPairKey] = bytes;
                _timelineEntries++;
            }
            else
            {
                bucket.UnattributedBytes += bytes; // attribution saturated; foreign share may undercount
                _timelineAttributionComplete = false;
            }
        }
    }

    /// <summary>
    /// Doubling merges each pair of adjacent slots; with width 1 -&gt; 2, the buckets starting at
    /// anchor+0 and anchor+1 both land in slot 0.
    /// </summary>
    private void DoubleBucketWidth()
    {
        _bucketSeconds *= 2;
        ReindexBuckets();
    }

    /// <summary>
    /// Rebuilds the slot list against the current anchor and width. This relies on every bucket
    /// start being at or after the anchor, which holds because the anchor only ever moves earlier.
    /// </summary>
    private void ReindexBuckets()
    {
        var resized = new List<Bucket?>();
        foreach (Bucket? bucket in _buckets)
        {
            if (bucket is null)
            {
                continue;
            }

            int index = (int)((bucket.EpochStartSecond - _firstEpochSecond) / _bucketSeconds);
            while (resized.Count <= index)
            {
                resized.Add(null);
            }
            Bucket target = resized[index]
                ??= new Bucket(_firstEpochSecond + ((long)index * _bucketSeconds));
            target.TotalBytes += bucket.TotalBytes;
            target.UnattributedBytes += bucket.UnattributedBytes;
            foreach ((long pairKey, long pairBytes) in bucket.PairBytes)
            {
                if (target.PairBytes.TryGetValue(pairKey, out long existing))
                {
                    target.PairBytes[pairKey] = existing + pairBytes; // merged buckets share one entry
                    // Two entries collapse into one, so the global budget gets one entry back.
                    _timelineEntries--;
                }
                else
                {
                    target.PairBytes[pairKey] = pairBytes;
                }
            }
        }

        _buckets = resized;
    }

    private void TrackProtocols(ReadOnlySpan<byte> frame, int etherType, int l3Offset)
    {
        // Counts each frame under a coarse L3 label using the post-VLAN EtherType.
        string l3 = etherType switch
        {
            0x0800 => "IPv4",
            0x86DD => "IPv6",
            0x0806 => "ARP",
            _ => "other",
        };
        _l3ProtocolFrames[l3] = _l3ProtocolFrames.GetValueOrDefault(l3) + 1;

        // L4 is only read for IPv4, from the protocol byte at L3 offset 9; unnamed protocols
        // become labels such as proto47.
        if (etherType == 0x0800 && frame.Length >= l3Offset + 10)
        {
            byte proto = frame[l3Offset + 9];
            string l4 = proto switch
            {
                6 => "TCP",
                17 => "UDP",
                1 => "ICMP",
                _ => string.Create(CultureInfo.InvariantCulture, $"proto{proto}"),
            };
            _l4ProtocolFrames[l4] = _l4ProtocolFrames.GetValueOrDefault(l4) + 1;
        }
    }

    /// <summary>
    /// Only the first 64 distinct EtherTypes are kept; frames of any other type are counted only as
    /// overflow.
    /// </summary>
    private void TrackEtherType(int etherType)
    {
        if (_etherTypes.TryGetValue(etherType, out long current))
        {
            _etherTypes[etherType] = current + 1;
        }
        else if (_etherTypes.Count < MaxTrackedEtherTypes)
        {
            _etherTypes[etherType] = 1;
        }
        else
        {
            _etherTypeOverflowFrames++;
        }
    }

    /// <summary>
    /// Parses IPv4 TCP/UDP headers for segment counts, ports, flows and TCP sequence-repeat
    /// detection; IPv6 is not examined.
    /// </summary>
    private void TrackTransport(ReadOnlySpan<byte> frame, int etherType, int l3Offset)
    {
        if (etherType != 0x0800 || frame.Length < l3Offset + 20)
        {
            return;
        }

        // IHL counts 32-bit words; values below 5 (20 bytes) or headers running past the captured
        // bytes are skipped.
        int headerLength = (frame[l3Offset] & 0x0F) * 4;
        if (headerLength < 20 || frame.Length < l3Offset + headerLength)
        {
            return;
        }

        ushort flags = BinaryPrimitives.ReadUInt16BigEndian(frame[(l3Offset + 6)..]);
        // The mask keeps the 13-bit fragment offset and drops the flag bits, so first fragments
        // are still parsed.
        if ((flags & 0x1FFF) != 0)
        {
            return; // Later fragments do not contain the transport header.
        }

        byte protocol = frame[l3Offset + 9];
        if (protocol != 6 && protocol != 17)
        {
            return;
        }

        // Total Length comes from the IP header rather than the frame size, so trailing Ethernet
        // padding does not count as payload.
        int totalLength = BinaryPrimitives.ReadUInt16BigEndian(frame[(l3Offset + 2)..]);
        uint sourceIp = BinaryPrimitives.ReadUInt32BigEndian(frame[(l3Offset + 12)..]);
        uint destinationIp = BinaryPrimitives.ReadUInt32BigEndian(frame[(l3Offset + 16)..]);
        int transportOffset = l3Offset + headerLength;

        if (protocol == 17)
        {
            if (frame.Length < transportOffset + 8)
            {
                return;
            }
            _udpSegments++;
            ushort sourcePort = BinaryPrimitives.ReadUInt16BigEndian(frame[transportOffset..]);
            ushort destinationPort = BinaryPrimitives.ReadUInt16BigEndian(frame[(transportOffset + 2)..]);
            // UDP segments are counted and flow-tracked, but no sequence analysis is done for
            // them.
            TrackPort(17, destinationPort);
            TrackFlowDirection(sourceIp, sourcePort, destinationIp, destinationPort, 17, out _);
            return;
        }

        // A TCP segment needs the full 20-byte base header to be captured before anything is
        // counted.
        if (frame.Length < transportOffset + 20)
        {
            return;
        }

        _tcpSegments++;
        ushort tcpSourcePort = BinaryPrimitives.ReadUInt16BigEndian(frame[transportOffset..]);
        ushort tcpDestinationPort = BinaryPrimitives.ReadUInt16BigEndian(frame[(transportOffset + 2)..]);
        uint sequence = BinaryPrimitives.ReadUInt32BigEndian(frame[(transportOffset + 4)..]);
        // The data offset is the high nibble, in 32-bit words; Math.Max below treats anything
        // under 20 as 20.
        int tcpHeaderLength = (frame[transportOffset + 12] >> 4) * 4;
        byte tcpFlags = frame[transportOffset + 13];
        int window = BinaryPrimitives.ReadUInt16BigEndian(frame[(transportOffset + 14)..]);
        bool syn = (tcpFlags & 0x02) != 0;
        bool ack = (tcpFlags & 0x10) != 0;
        bool rst = (tcpFlags & 0x04) != 0;
        bool fin = (tcpFlags & 0x01) != 0;
        if (syn)
        {
            if (ack)
            {
                _synAckSegments++;
            }
            else
            {
                _synSegments++;
            }
        }
        if (rst)
        {
            _rstSegments++;
            TrackRstWindow(window);
        }
        if (fin)
        {
            _finSegments++;
        }
        // Ports are recorded by destination port only, so each direction of a conversation adds to
        // a different port.
        TrackPort(6, tcpDestinationPort);

        FlowStat? flow = TrackFlowDirection(
            sourceIp,
            tcpSourcePort,
            destinationIp,
            tcpDestinationPort,
            6,
            out bool lowToHigh);
        // A null flow means the flow table is full, and such segments get no sequence tracking.
        if (flow is null)
        {
            return;
        }

        // Ethernet padding makes wire length larger than IPv4 Total Length, so only TCP payload
        // octets are counted; SYN and FIN still consume one sequence number.
        int payload = totalLength - headerLength - Math.Max(20, tcpHeaderLength);
        // Example: total 1500, IP header 20, TCP header 32 gives 1448 payload bytes; a bare SYN
        // consumes 1. Pure ACKs consume 0 and are not tracked.
        uint consumed = (uint)(Math.Max(0, payload) + ((syn || fin) ? 1 : 0));
        if (consumed == 0)
        {
            return;
        }

        _sequenceTrackedSegments++;
        uint end = sequence + consumed;
        bool seen = lowToHigh ? flow.LowToHighSeen : flow.HighToLowSeen;
        uint previousEnd = lowToHigh ? flow.LowToHighEnd : flow.HighToLowEnd;
        // Uses wrap-safe serial comparison. If a segment's end does not pass the highest end
        // already seen in that direction, it counts as repeated. Example: previous end 5000 and a
        // segment at 3552 of 1448 bytes ends at 5000, a difference of 0, so it is repeated.
        bool repeated = seen && (int)(end - previousEnd) <= 0;
        if (repeated)
        {
            _repeatedSequenceSegments++;
            // Repeated segments do not move the stored end, so that end only ever advances.
            return;
        }

        if (lowToHigh)
        {
            flow.LowToHighSeen = true;
            flow.LowToHighEnd = end;
        }
        else
        {
            flow.HighToLowSeen = true;
            flow.HighToLowEnd = end;
        }
    }

    /// <summary>
    /// Packs each endpoint as ip &lt;&lt; 16 | port and orders the two, so both directions map to
    /// one key. lowToHigh tells the caller which side sent this segment.
    /// </summary>
    private FlowStat? TrackFlowDirection(
        uint sourceIp,
        ushort sourcePort,
        uint destinationIp,
        ushort destinationPort,
        byte protocol,
        out bool lowToHigh)
    {
        ulong source = (ulong)sourceIp << 16 | sourcePort;
        ulong destination = (ulong)destinationIp << 16 | destinationPort;
        lowToHigh = source <= destination;
        ulong low = lowToHigh ? source : destination;
        ulong high = lowToHigh ? destination : source;
        (ulong Low, ulong High, byte Protocol) key = (low, high, protocol);
        if (!_flows.TryGetValue(key, out FlowStat? flow))
        {
            if (_flows.Count >= MaxTrackedFlows)
            {
                _flowOverflowSegments++;
                return null;
            }

            flow = new FlowStat();
            _flows[key] = flow;
        }
        // Bit 1 marks low-to-high traffic and bit 2 marks high-to-low; a value of 3 means the flow
        // was seen in both directions.
        flow.Directions |= lowToHigh ? (byte)1 : (byte)2;
        return flow;
    }

    /// <summary>
    /// Counts resets per advertised window value; window values first seen after 512 distinct ones
    /// are only counted as overflow.
    /// </summary>
    private void TrackRstWindow(int window)
    {
        if (_rstWindows.TryGetValue(window, out long current))
        {
            _rstWindows[window] = current + 1;
        }
        else if (_rstWindows.Count < MaxRstWindowValues)
        {
            _rstWindows[window] = 1;
        }
        else
        {
            _rstWindowOverflow++;
        }
    }

    private void TrackPort(byte protocol, ushort port)
    {
        // Example: TCP port 443 gives 6 << 16 | 443 = 0x601BB; only protocols 6 and 17 reach this
        // method.
        int key = protocol << 16 | port;
        if (_ports.TryGetValue(key, out long current))
        {
            _ports[key] = current + 1;
        }
        else if (_ports.Count < MaxTrackedPorts)
        {
            _ports[key] = 1;
        }
        else
        {
            _portOverflowSegments++;
        }
    }

    /// <summary>
    /// Judges a frame as repeated when an equal FNV-1a fingerprint of its first 64 bytes and wire
    /// length appears among the previous 4096 frames.
    /// </summary>
    private void TrackFrameRepetition(ReadOnlySpan<byte> frame, long wireBytes)
    {
        int prefix = Math.Min(frame.Length, FrameFingerprintBytes);
        ulong fingerprint = FnvOffsetBasis;
        for (int i = 0; i < prefix; i++)
        {
            fingerprint = (fingerprint ^ frame[i]) * FnvPrime;
        }
        fingerprint = (fingerprint ^ (ulong)wireBytes) * FnvPrime;
        _repeatWindowFrames++;

        // The lookup runs before the oldest slot is evicted, so the current frame is compared
        // against all 4096 earlier fingerprints once the ring is full.
        if (_recentFrameCounts.TryGetValue(fingerprint, out int repeatsInWindow))
        {
            _repeatedFrames++;
            _recentFrameCounts[fingerprint] = repeatsInWindow + 1;
        }
        else
        {
            _recentFrameCounts[fingerprint] = 1;
        }

        if (_recentFrameRingFilled)
        {
            ulong expired = _recentFrameRing[_recentFrameRingIndex];
            // The expired fingerprint is always present in the counts, because every ring entry
            // was counted when it was written.
            int remaining = _recentFrameCounts[expired] - 1;
            if (remaining == 0)
            {
                _recentFrameCounts.Remove(expired);
            }
            else
            {
                _recentFrameCounts[expired] = remaining;
            }
        }

        _recentFrameRing[_recentFrameRingIndex] = fingerprint;
        _recentFrameRingIndex++;
        if (_recentFrameRingIndex == FrameRepeatWindow)
        {
            _recentFrameRingIndex = 0;
            _recentFrameRingFilled = true;
        }
    }

    /// <summary>
    /// Packs the transport-level tallies; RST rows and top ports break ties by the smaller key, so
    /// the output order is deterministic.
    /// </summary>
    private CaptureProtocolStatistics BuildProtocolStatistics()
    {
        int oneWayFlows = 0;
        foreach (FlowStat flow in _flows.Values)
        {
            // A flow with only one direction bit set was observed one way only.
            if (flow.Directions is 1 or 2)
            {
                oneWayFlows++;
            }
        }

        IReadOnlyList<RstWindowCount> rows = [.. _rstWindows
            .OrderByDescending(kv => kv.Value)
            .ThenBy(kv => kv.Key)
            .Take(MaxRstWindowRows)
            .Select(kv => new RstWindowCount(kv.Key, kv.Value))];
        // The difference between all recorded resets and those in the shown rows is reported as
        // resets hidden by the row limit; overflowed resets are reported separately.
        long totalRstResets = 0;
        foreach (long resets in _rstWindows.Values)
        {
            totalRstResets += resets;
        }
        long visibleRstResets = 0;
        foreach (RstWindowCount row in rows)
        {
            visibleRstResets += row.Resets;
        }

        IReadOnlyList<PortFrameCount> topPorts = [.. _ports
            .OrderByDescending(kv => kv.Value)
            .ThenBy(kv => kv.Key)
            .Take(TopPortCount)
            .Select(kv => new PortFrameCount(
                kv.Key >> 16 == 6 ? "TCP" : "UDP",
                kv.Key & 0xFFFF,
                kv.Value))];

        // All tracked EtherTypes are listed, since the table is already capped at 64.
        IReadOnlyList<EtherTypeFrameCount> etherTypes = [.. _etherTypes
            .OrderByDescending(kv => kv.Value)
            .ThenBy(kv => kv.Key)
            .Select(kv => new EtherTypeFrameCount(kv.Key, EtherTypeLabel(kv.Key), kv.Value))];

        return new CaptureProtocolStatistics(
            _tcpSegments,
            _udpSegments,
            _synSegments,
            _synAckSegments,
            _rstSegments,
            _finSegments,
            rows,
            _rstWindowOverflow,
            _rstWindows.Count,
            totalRstResets - visibleRstResets,
            _flows.Count,
            oneWayFlows,
            _flowOverflowSegments,
            _sequenceTrackedSegments,
            _repeatedSequenceSegments,
            _repeatWindowFrames,
            _repeatedFrames,
            topPorts,
            _portOverflowSegments,
            etherTypes,
            _etherTypeOverflowFrames);
    }

    /// <summary>
    /// Names well-known EtherTypes and falls back to four-digit hex, for example 0x88b5.
    /// </summary>
    private static string EtherTypeLabel(int etherType) => etherType switch
    {
        0x0800 => "IPv4",
        0x0806 => "ARP",
        0x86DD => "IPv6",
        0x8035 => "RARP",
        0x8100 => "802.1Q",
        0x88A8 => "802.1ad",
        0x88CC => "LLDP",
        0x8809 => "LACP/slow-protocols",
        0x8847 or 0x8848 => "MPLS",
        0x88E5 => "MACsec",
        0x8863 or 0x8864 => "PPPoE",
        0x22F3 => "TRILL",
        0x9000 => "loopback/CTP",
        _ => string.Create(CultureInfo.InvariantCulture, $"0x{etherType:x4}"),
    };

    /// <summary>
    /// Caller guarantees at least 14 bytes. Each 802.1Q or 802.1ad tag adds 4 bytes; the loop only
    /// advances while the next type field is readable. Example: one tag gives EtherType at 16 and
    /// L3 at 18. The returned offset can exceed the frame length, so callers check lengths.
    /// </summary>
    private static (int EtherType, int L3Offset) ReadEtherType(ReadOnlySpan<byte> frame)
    {
        int offset = 12;
        int etherType = BinaryPrimitives.ReadUInt16BigEndian(frame[offset..]);
        while ((etherType == 0x8100 || etherType == 0x88A8) && frame.Length >= offset + 6)
        {
            offset += 4;
            etherType = BinaryPrimitives.ReadUInt16BigEndian(frame[offset..]);
        }
        return (etherType, offset + 2);
    }

    /// <summary>
    /// Resolve which MACs represent this capture's owner. Trace metadata gives exact source ownership;
    /// without it, only the endpoints of a sufficiently balanced bidirectional link are inferred to be
    /// owned. A still-uncertain capture has no owner and therefore excludes foreign-traffic classification.
    /// </summary>
    private (MacOwnership Ownership, HashSet<int> OwnedIndexes) ResolveOwnership()
    {
        var owned = new HashSet<int>();
        var exact = new List<string>();
        foreach ((long key, MacStat stat) in _macs)
        {
            // Trace direction metadata takes precedence: any TX-marked MAC makes ownership exact,
            // and the heuristic is skipped.
            if (stat.TxSource)
            {
                owned.Add(stat.Index);
                exact.Add(FormatMac(key));
            }
        }
        if (owned.Count > 0)
        {
            exact.Sort(StringComparer.Ordinal);
            return (
                new MacOwnership(
                    MacOwnershipBasis.ExactFromTrace,
                    exact,
                    "Exact: source MACs of frames the NSPR trace marks as transmitted (TX/TXB)."),
                owned);
        }

        var inferredCandidates = new List<(long Key, MacStat Stat, long Balance)>();
        foreach ((long key, MacStat stat) in _macs)
        {
            long low = Math.Min(stat.SrcFrames, stat.DstFrames);
            long high = Math.Max(stat.SrcFrames, stat.DstFrames);
            // Requires enough traffic both ways and no direction outweighing the other by more
            // than 4 to 1.
            if (low >= InferredMinBidirectionalFrames && high <= low * InferredMaxDirectionRatio)
            {
                inferredCandidates.Add((key, stat, low));
            }
        }

        // Candidates are ranked by their smaller direction count, and the eight most
        // balanced-and-busy become owned; the same list collects their formatted addresses.
        inferredCandidates.Sort((a, b) => b.Balance.CompareTo(a.Balance));
        foreach ((long key, MacStat stat, long _) in inferredCandidates.Take(InferredMaxOwnedMacs))
        {
            owned.Add(stat.Index);
            exact.Add(FormatMac(key));
        }

        if (owned.Count == 0)
        {
            return (
                new MacOwnership(
                    MacOwnershipBasis.None,
                    [],
                    "Not determined: no NSPR direction metadata and no MAC met the bidirectional-balance heuristic; foreign-traffic shares are not computed."),
                owned);
        }

        exact.Sort(StringComparer.Ordinal);
        return (
            new MacOwnership(
                MacOwnershipBasis.Inferred,
                exact,
                "INFERRED from bidirectional traffic balance (no direction metadata in this capture) — treat as a best-effort guess, not appliance truth."),
            owned);
    }

    /// <summary>
    /// Returns up to 10 MACs with non-zero bytes for the chosen direction, ordered by bytes.
    /// </summary>
    private IReadOnlyList<MacTraffic> TopMacs(Func<MacStat, long> frames, Func<MacStat, long> bytes)
    {
        IReadOnlyList<MacTraffic> rows = [.. _macs
            .Where(kv => bytes(kv.Value) > 0)
            .OrderByDescending(kv => bytes(kv.Value))
            .Take(TopTalkerCount)
            .Select(kv => new MacTraffic(FormatMac(kv.Key), frames(kv.Value), bytes(kv.Value)))];
        return rows;
    }

    /// <summary>
    /// Ranks the top five foreign destinations and maps each index back to its MAC through
    /// _macKeyByIndex. Up to four source IPs are attached, counted from all unicast IPv4 frames to
    /// that MAC.
    /// </summary>
    private IReadOnlyList<ForeignDestination> BuildForeignDestinations(Dictionary<int, long> foreignByDst)
    {
        IReadOnlyList<ForeignDestination> rows = [.. foreignByDst
            .OrderByDescending(kv => kv.Value)
            .Take(TopForeignDestinationCount)
            .Select(kv =>
            {
                long key = _macKeyByIndex[kv.Key];
                IReadOnlyList<IpFrameCount> topIps = _srcIpsByDstMac.TryGetValue(key, out Dictionary<uint, long>? ips)
                    ? [.. ips.OrderByDescending(ip => ip.Value).Take(4)
                        .Select(ip => new IpFrameCount(FormatIp(ip.Key), ip.Value))]
                    : [];
                return new ForeignDestination(FormatMac(key), kv.Value, topIps);
            })];
        return rows;
    }

    /// <summary>
    /// Formats a big-endian IPv4 value as dotted decimal, high octet first.
    /// </summary>
    private static string FormatIp(uint ip) => string.Create(
        CultureInfo.InvariantCulture,
        $"{ip >> 24 & 0xff}.{ip >> 16 & 0xff}.{ip >> 8 & 0xff}.{ip & 0xff}");

    /// <summary>
    /// Only populated buckets are passed in, so idle gaps do not lower the percentile.
    /// </summary>
    private static double PercentileMbps(List<ThroughputBucket> buckets, int bucketSeconds, Func<ThroughputBucket, long> bytes)
    {
        if (buckets.Count == 0)
        {
            return 0;
        }

        List<long> values = buckets.Select(bytes).Order().ToList();
        // Nearest-rank p95 over the populated timeline buckets, as bytes-per-bucket → Mbit/s.
        int index = Math.Clamp((int)Math.Ceiling(values.Count * 0.95) - 1, 0, values.Count - 1);
        return values[index] * 8.0 / bucketSeconds / 1_000_000;
    }

    /// <summary>
    /// Index is fixed when the MAC is first seen and identifies it in pair keys and in owned sets.
    /// </summary>
    private sealed class MacStat(int index)
    {
        public int Index { get; } = index;
        public long SrcFrames { get; set; }
        public long SrcBytes { get; set; }
        public long DstFrames { get; set; }
        public long DstBytes { get; set; }
        /// <summary>Observed from an NSPR TX/TXB frame — direction metadata proves this MAC is the capture owner's transmit side.</summary>
        public bool TxSource { get; set; }
    }

    private sealed class PairStat
    {
        public long Frames { get; set; }
        public long Bytes { get; set; }
    }

    /// <summary>
    /// Directions is the bitmask set in TrackFlowDirection. Each End holds the highest sequence +
    /// consumed value seen in that direction, and is valid only once the matching Seen flag is set.
    /// </summary>
    private sealed class FlowStat
    {
        public byte Directions { get; set; }
        public bool LowToHighSeen { get; set; }
        public uint LowToHighEnd { get; set; }
        public bool HighToLowSeen { get; set; }
        public uint HighToLowEnd { get; set; }
    }
}
