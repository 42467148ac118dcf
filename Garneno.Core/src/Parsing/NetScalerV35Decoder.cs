using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using PacketDotNet;

namespace Garneno.Core.Parsing;

/// <summary>
/// Reads NetScaler / Citrix ADC <c>nstrace</c> captures in their binary V35 NSPR format,
/// one record at a time and without holding the file in memory.
///
/// Records never cross a 16&#160;KiB page boundary. A zero type byte marks the rest of
/// the page as padding; that padding is skipped, and it must be all zeros.
/// </summary>
internal static class NetScalerV35Decoder
{
	/// <summary>Records never cross a page of this size.</summary>
	internal const int PageBytes = 0x4000;

	// Packet record type codes.
	private const byte PacketTypeA = 0xad;
	private const byte PacketTypeB = 0xae;
	private const byte PacketTypeC = 0xaf;
	private const byte PaddingType = 0x00;
	// Known non-packet record types; skipped without a warning.
	private const byte SignatureType = 0x01;
	private const byte PreludeType2 = 0x02;
	private const byte PreludeType7 = 0x07;

	// Offsets within a packet record, from the start of its type byte.
	private const int TimestampOffset = 4;      // 64-bit, little-endian.
	private const int WireLenOffset = 20;
	private const int VlanOffset = 22;
	private const int CoreOffset = 24;
	private const int HeaderLenOffset = 26;     // where the packet bytes start.
	private const int OperationOffset = 29;     // operation: Tx / Rx / new-rx.
	// A packet record must at least reach past the operation byte.
	private const int MinPacketRecordBytes = OperationOffset + 1;

	private const ulong TicksPerSecond = 1_000_000_000UL;   // Timestamps are in nanoseconds.

	// Operation codes at header+29.
	private const byte OpTx = 0x17;
	private const byte OpRx = 0x01;
	private const byte OpNewRx = 0x18;

	/// <summary>
	/// Reads packets one at a time.
	/// </summary>
	/// <param name="stream">The capture. Read sequentially rather than buffered whole.</param>
	/// <param name="fileName">Just for error messages.</param>
	/// <param name="warnings">Collects anomalies as they are seen. Optional.</param>
	/// <param name="cancellationToken">Checked before every record.</param>
	internal static async IAsyncEnumerable<NetScalerRawPacket> ReadPacketsAsync(
		Stream stream,
		string fileName,
		ParseWarningCollector? warnings,
		[EnumeratorCancellation] CancellationToken cancellationToken)
	{
		var reader = new SequentialReader(stream);
		// Sized for the largest length the header can encode: 255 << 7 | 0x7F = 32767. The page
		// check then keeps any accepted record at or below 16384 bytes.
		var body = new byte[0x7FFF];

		long packets = 0;
		long skippedItems = 0;
		byte skippedItemType = 0;
		long undecodableTimestamps = 0;
		string? firstTimestampError = null;
		string? streamError = null;

		while (true)
		{
			cancellationToken.ThrowIfCancellationRequested();

			long recordStart = reader.Position;

			int initial = await reader.ReadByteAsync(cancellationToken).ConfigureAwait(false);

			if (initial < 0)
			{
				break;
			}

			// A zero type byte ends the page's records. The next record can only begin on the
			// following page boundary.
			if (initial == PaddingType)
			{
				// The type byte is already consumed, so only the rest of the page is skipped. For
				// example, padding found at 16390 skips to 32768, leaving 16377 bytes.
				long toNextPage = recordStart / PageBytes + 1L;
				long target = toNextPage * PageBytes;

				// The page is read and its zeros checked, it just isn't held in memory.
				if (await reader.SkipVerifyingZerosAsync(target - reader.Position, cancellationToken)
					.ConfigureAwait(false))
				{
					continue;
				}

				streamError = FormattableString.Invariant(
					$"a non-zero byte inside page padding near byte {reader.Position:N0}");
				break;
			}

			int raw = await reader.ReadByteAsync(cancellationToken).ConfigureAwait(false);

			if (raw < 0)
			{
				streamError = FormattableString.Invariant(
					$"the file ends inside a record header at byte {reader.Position:N0}");
				break;
			}

			int length = raw;
			int headerBytes = 2;

			// A set high bit means the length continues in a third byte.
			if ((raw & 0x80) != 0)
			{
				int next = await reader.ReadByteAsync(cancellationToken).ConfigureAwait(false);

				if (next < 0)
				{
					streamError = FormattableString.Invariant(
						$"the file ends inside a record header at byte {reader.Position:N0}");
					break;
				}

				// The low seven bits come from the first length byte, and the higher bits from the
				// next byte. For example, raw 0x85 and next 0x02 give 2 << 7 | 5 = 261.
				length = (next << 7) | (raw & 0x7F);
				headerBytes = 3;
			}

			long pageEnd = (recordStart / PageBytes + 1L) * PageBytes;

			// The length includes the header bytes themselves. A record must also end at or before
			// its page boundary; otherwise the stream is treated as out of step.
			if (length < headerBytes || recordStart + length > pageEnd)
			{
				streamError = FormattableString.Invariant(
					$"record type 0x{initial:X2} at byte {recordStart:N0} declares an impossible size ({length})");
				break;
			}

			// Non-packet records are skipped by length, so their contents are never checked.
			if (initial is not (PacketTypeA or PacketTypeB or PacketTypeC))
			{
				// Known control records are skipped silently; anything else is counted for a warning.
				if (initial is not (SignatureType or PreludeType2 or PreludeType7))
				{
					skippedItems++;

					// Only the first unrecognized type is kept for the warning; later ones are
					// just counted.
					if (skippedItems == 1)
					{
						skippedItemType = (byte)initial;
					}
				}

				if (!await reader.SkipAsync(length - headerBytes, cancellationToken).ConfigureAwait(false))
				{
					streamError = FormattableString.Invariant(
						$"the file ends inside a record that begins at byte {recordStart:N0}");
					break;
				}

				continue;
			}

			if (length < MinPacketRecordBytes)
			{
				streamError = FormattableString.Invariant(
					$"packet record at byte {recordStart:N0} is too short ({length} bytes) for the fixed V35 fields");
				break;
			}

			body[0] = (byte)initial;
			body[1] = (byte)raw;

			if (headerBytes == 3)
			{
				// This rebuilds the third header byte that was consumed while reading, so the
				// fixed field offsets, which count from the type byte, line up inside body.
				body[2] = (byte)((length >> 7) & 0xFF);
			}

			// Already checked not to run past the end of the page.
			if (!await reader.ReadExactAsync(body, headerBytes, length - headerBytes, cancellationToken)
				.ConfigureAwait(false))
			{
				streamError = FormattableString.Invariant(
					$"the file ends inside a packet record that begins at byte {recordStart:N0}");
				break;
			}

			int hdrLen = BinaryPrimitives.ReadUInt16LittleEndian(body.AsSpan(HeaderLenOffset));

			// A header length below the fixed fields would start packet data inside them, and one
			// above the record length would read past it.
			if (hdrLen < MinPacketRecordBytes || hdrLen > length)
			{
				streamError = FormattableString.Invariant(
					$"packet record at byte {recordStart:N0} declares an impossible header length ({hdrLen} of {length} bytes)");
				break;
			}

			// This is incremented before use, so each packet gets a 1-based ordinal. Only packet
			// records count; skipped control records do not.
			packets++;

			ulong relativeTicks = BinaryPrimitives.ReadUInt64LittleEndian(body.AsSpan(TimestampOffset));
			var (arrivalTime, timestampError) = NetScalerTraceParser.ConvertNsprTimestamp(0, TicksPerSecond, relativeTicks, packets);

			if (timestampError is not null)
			{
				undecodableTimestamps++;
				firstTimestampError ??= timestampError;
			}

			int wireLen = BinaryPrimitives.ReadUInt16LittleEndian(body.AsSpan(WireLenOffset));
			int vlan = BinaryPrimitives.ReadUInt16LittleEndian(body.AsSpan(VlanOffset));
			int core = BinaryPrimitives.ReadUInt16LittleEndian(body.AsSpan(CoreOffset));

			// The operation byte sits inside the fixed fields that the minimum length check
			// guarantees are present.
			NetScalerTraceDirection direction = body[OperationOffset] switch
			{
				OpTx => NetScalerTraceDirection.Tx,
				OpRx => NetScalerTraceDirection.Rx,
				OpNewRx => NetScalerTraceDirection.NewRx,
				// An operation this decoder does not know; kept visible rather than coerced to Tx or Rx.
				_ => NetScalerTraceDirection.Unknown
			};

			yield return new NetScalerRawPacket(
				new PcapRawPacket(
					arrivalTime,
					FormatRawTimestamp(relativeTicks),
					LinkLayers.Ethernet,
					body.AsSpan(hdrLen, length - hdrLen).ToArray(),
					(uint)wireLen,
					packets,
					timestampError),
				new NetScalerPacketMeta(
					NetScalerTraceVersion.V35,
					direction,
					CoreId: core,
					Vlan: vlan));
		}

		// This runs only after the stream is exhausted or damaged. A capture with no packets
		// throws instead of completing as an empty sequence.
		if (packets == 0)
		{
			throw new NetScalerTraceFormatException(streamError is null
				? $"'{fileName}' is a NetScaler V35 NSPR capture but contains no packet records — refusing to load it as an empty source (#992)."
				: $"'{fileName}' is a NetScaler V35 NSPR capture, but it is damaged before its first packet record" +
				  $" ({streamError}) — refusing to load it as an empty source (#992).");
		}

		// Packets read before the damage are kept; the damage itself is reported as a warning.
		if (streamError is not null)
		{
			warnings?.Add(FormattableString.Invariant(
				$"'{fileName}' is truncated or damaged mid-file: {streamError}. The {packets:N0} packets before that point were loaded; everything after was unreadable."));
		}

		if (skippedItems > 0)
		{
			warnings?.Add(FormattableString.Invariant(
				$"'{fileName}' contained {skippedItems:N0} NSPR record(s) of a type this decoder does not recognize (first: 0x{skippedItemType:X2}); they were skipped. Packet decoding was not affected."));
		}

		// Timestamp failures don't stop decoding; the packet is still yielded with its error
		// attached.
		if (undecodableTimestamps > 0 && firstTimestampError is not null)
		{
			warnings?.Add(FormattableString.Invariant(
				$"{undecodableTimestamps:N0} packet(s) had unrepresentable timestamps — timeline placement for those packets is omitted. First seen: {firstTimestampError}"));
		}
	}

	/// <summary>
	/// Formats a raw nanosecond timestamp as seconds with nine fractional digits.
	/// </summary>
	private static string FormatRawTimestamp(ulong nanoseconds)
		=> FormattableString.Invariant($"{nanoseconds / TicksPerSecond}.{nanoseconds % TicksPerSecond:D9}");

	/// <summary>
	/// A buffered, forward-only byte reader that tracks its absolute <c>Position</c> in the stream.
	/// </summary>
	/// <remarks>
	/// The read and skip methods report false when the stream ends before the requested count was reached.
	/// </remarks>
	private sealed class SequentialReader
	{
		private readonly Stream _stream;
		private readonly byte[] _buffer;
		private int _start;
		private int _end;

		public SequentialReader(Stream stream)
		{
			_stream = stream;
			_buffer = new byte[64 * 1024];
		}

		public long Position { get; private set; }

		public async ValueTask<int> ReadByteAsync(CancellationToken cancellationToken)
		{
			// Returns -1 at end of stream so that a real zero byte, which marks padding, stays
			// distinguishable.
			if (_start == _end && !await FillAsync(cancellationToken).ConfigureAwait(false))
			{
				return -1;
			}

			Position++;
			return _buffer[_start++];
		}

		public async ValueTask<bool> ReadExactAsync(byte[] destination, int offset, int count, CancellationToken cancellationToken)
		{
			while (count > 0)
			{
				if (_start == _end && !await FillAsync(cancellationToken).ConfigureAwait(false))
				{
					return false;
				}

				int chunk = Math.Min(count, _end - _start);
				_buffer.AsSpan(_start, chunk).CopyTo(destination.AsSpan(offset));
				_start += chunk;
				offset += chunk;
				count -= chunk;
				Position += chunk;
			}

			return true;
		}

		public async ValueTask<bool> SkipAsync(long count, CancellationToken cancellationToken)
		{
			while (count > 0)
			{
				if (_start == _end && !await FillAsync(cancellationToken).ConfigureAwait(false))
				{
					return false;
				}

				// The cast can't overflow because the minimum is bounded by what is left in the 64
				// KiB buffer.
				int chunk = (int)Math.Min(count, _end - _start);
				_start += chunk;
				count -= chunk;
				Position += chunk;
			}

			return true;
		}

		/// <summary>
		/// Moves past a stretch expected to be page padding and checks it is all zeros.
		/// Returns false only when a non-zero byte is actually met; the reader then stands on that byte.
		/// Running out of file counts as success.
		/// </summary>
		public async ValueTask<bool> SkipVerifyingZerosAsync(long count, CancellationToken cancellationToken)
		{
			while (count > 0)
			{
				if (_start == _end && !await FillAsync(cancellationToken).ConfigureAwait(false))
				{
					// End of file inside padding is accepted, because the last page may be cut
					// short.
					return true;
				}

				int chunk = (int)Math.Min(count, _end - _start);
				int bad = _buffer.AsSpan(_start, chunk).IndexOfAnyExcept((byte)0);

				if (bad >= 0)
				{
					// This advances only up to the offending byte, so Position in the error
					// message points at it.
					Position += bad;
					_start += bad;
					return false;
				}

				_start += chunk;
				count -= chunk;
				Position += chunk;
			}

			return true;
		}

		private async ValueTask<bool> FillAsync(CancellationToken cancellationToken)
		{
			_start = 0;
			_end = await _stream.ReadAsync(_buffer, cancellationToken).ConfigureAwait(false);
			// A read of zero bytes means end of stream. The buffer is reset either way, so _start
			// == _end signals exhaustion.
			return _end > 0;
		}
	}
}
