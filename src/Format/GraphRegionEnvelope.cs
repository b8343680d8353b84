/*
 * Wraps a region payload in a magic, version and length header plus a CRC32 trailer, and unwraps
 * it again after checking every header field and the checksum. Input that does not start with the
 * magic is returned unchanged as a bare payload. Both successful paths return a fresh copy rather
 * than a view of the caller's span.
 */
using System.Buffers.Binary;
using LorrovexWire.Hashing;
using Robotico.Result;

namespace PelraNor.Format;

/// <summary>
/// Shared outer envelope for graph-owned region blobs:
/// <code>
/// byte[4]    magic "MGRR"
/// uint16 LE  version
/// uint32 LE  payloadByteLength
/// byte[L]    payload
/// uint32 LE  CRC32 (IEEE) over the payload only
/// </code>
/// </summary>
internal static class GraphRegionEnvelope
{
	public const ushort CurrentVersion = 1;

	/// <summary>
	/// The header is 4 magic bytes, 2 version bytes and 4 length bytes, for 10 bytes in all, so the
	/// payload starts at offset 10.
	/// </summary>
	public const int HeaderByteLength = sizeof(uint) + sizeof(ushort) + sizeof(uint);
	public const int TrailerByteLength = sizeof(uint);

	public static ReadOnlySpan<byte> Magic => "MGRR"u8;

	public static Result<byte[]> TryWrap(ReadOnlySpan<byte> payload, ushort version = CurrentVersion)
	{
		// Keeps header, payload and trailer together within an int-sized array.
		if (payload.Length > int.MaxValue - HeaderByteLength - TrailerByteLength)
		{
			return Result.Error<byte[]>(GraphErrors.Format("Region payload too large for envelope."));
		}

		// For example, a 5-byte payload produces a 10 + 5 + 4 = 19-byte envelope.
		var envelope = new byte[HeaderByteLength + payload.Length + TrailerByteLength];
		Magic.CopyTo(envelope);
		BinaryPrimitives.WriteUInt16LittleEndian(envelope.AsSpan(4, sizeof(ushort)), version);
		BinaryPrimitives.WriteUInt32LittleEndian(
			envelope.AsSpan(6, sizeof(uint)),
			(uint)payload.Length);
		payload.CopyTo(envelope.AsSpan(HeaderByteLength));
		// The CRC covers only the payload, so the header fields are protected only by the
		// exact-length and version checks on unwrap.
		var crc = LorrovexIeeeCrc32.Compute(payload);
		BinaryPrimitives.WriteUInt32LittleEndian(
			envelope.AsSpan(HeaderByteLength + payload.Length, sizeof(uint)),
			crc);
		return Result.Success(envelope);
	}

	public static Result<ReadOnlyMemory<byte>> TryUnwrapOrLegacy(ReadOnlySpan<byte> source)
	{
		// Sources shorter than the magic, or not starting with it, are treated as bare payloads
		// and copied through unchecked.
		if (source.Length < Magic.Length || !source[..Magic.Length].SequenceEqual(Magic))
		{
			return Result.Success<ReadOnlyMemory<byte>>(source.ToArray());
		}

		// The smallest valid envelope is 14 bytes: a 10-byte header, an empty payload and a 4-byte
		// trailer.
		if (source.Length < HeaderByteLength + TrailerByteLength)
		{
			return Result.Error<ReadOnlyMemory<byte>>(
				GraphErrors.Format("Region envelope truncated."));
		}

		var version = BinaryPrimitives.ReadUInt16LittleEndian(source.Slice(4, sizeof(ushort)));
		// Only versions 1 through CurrentVersion are accepted. Zero is rejected explicitly.
		if (version > CurrentVersion || version == 0)
		{
			return Result.Error<ReadOnlyMemory<byte>>(
				GraphErrors.Format($"Unsupported region envelope version {version}."));
		}

		var payloadLength = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(6, sizeof(uint)));
		// The sum is done in ulong so a stored length near uint.MaxValue cannot overflow. Exact
		// equality also rules out trailing bytes after the CRC.
		var expectedLength = (ulong)HeaderByteLength + payloadLength + TrailerByteLength;
		if ((ulong)source.Length != expectedLength)
		{
			return Result.Error<ReadOnlyMemory<byte>>(
				GraphErrors.Format("Region envelope length mismatch."));
		}

		// The int cast cannot overflow here, because the exact-length match limits payloadLength
		// to below source.Length.
		var payload = source.Slice(HeaderByteLength, (int)payloadLength);
		var storedCrc = BinaryPrimitives.ReadUInt32LittleEndian(
			source.Slice(HeaderByteLength + (int)payloadLength, sizeof(uint)));
		if (LorrovexIeeeCrc32.Compute(payload) != storedCrc)
		{
			return Result.Error<ReadOnlyMemory<byte>>(
				GraphErrors.Format("Region envelope CRC32 mismatch."));
		}

		return Result.Success<ReadOnlyMemory<byte>>(payload.ToArray());
	}
}
