/*
 * Packs one property row body per vertex as a uint32 LE length followed by the row bytes, with no
 * count prefix. For example, rows of 3 and 0 bytes give 4+3+4+0 = 11 bytes. Decoding therefore
 * needs the vertex count and the property type from the caller. It slices each row in order,
 * decodes it with LorrovexSlabV2Codec, and requires the region to end exactly after the last row.
 */
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using LorrovexWire;
using Robotico.Result;

namespace PelraNor.Format;

/// <summary>
/// Encodes typed vertex properties as a length-prefixed row blob per vertex slot (vertex-id order).
/// Each row is a standalone <see cref="LorrovexSlabV2Codec"/> body for the bin's property type.
/// </summary>
internal static class GraphPropertyRegionCodec
{
	public static Result<byte[]> TryEncodePerVertex(IReadOnlyList<byte[]> rowBodies)
	{
		ArgumentNullException.ThrowIfNull(rowBodies);
		using var stream = new MemoryStream();
		Span<byte> u32 = stackalloc byte[sizeof(uint)];
		foreach (var row in rowBodies)
		{
			// A null row throws instead of returning an error result.
			ArgumentNullException.ThrowIfNull(row);
			BinaryPrimitives.WriteUInt32LittleEndian(u32, (uint)row.Length);
			stream.Write(u32);
			stream.Write(row);
		}

		return Result.Success(stream.ToArray());
	}

	public static Result<ImmutableArray<ImmutableArray<LorrovexCellValue>>> TryDecodePerVertex(
		ReadOnlySpan<byte> source,
		ulong vertexCount,
		LorrovexTypeDescriptor type)
	{
		ArgumentNullException.ThrowIfNull(type);
		// The count must fit in an int because it sizes the builder and drives an int loop.
		if (vertexCount > int.MaxValue)
		{
			return Result.Error<ImmutableArray<ImmutableArray<LorrovexCellValue>>>(
				GraphErrors.Format("Vertex count exceeds supported host limits."));
		}

		var count = (int)vertexCount;
		var builder = ImmutableArray.CreateBuilder<ImmutableArray<LorrovexCellValue>>(count);
		var offset = 0;
		for (var i = 0; i < count; i++)
		{
			if (offset + sizeof(uint) > source.Length)
			{
				return Result.Error<ImmutableArray<ImmutableArray<LorrovexCellValue>>>(
					GraphErrors.Format("Per-vertex property length truncated."));
			}

			var length = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(offset, sizeof(uint)));
			offset += sizeof(uint);
			// The int offset is promoted to long when added to the uint length, so an oversized
			// length is caught here rather than overflowing.
			if (offset + length > source.Length)
			{
				return Result.Error<ImmutableArray<ImmutableArray<LorrovexCellValue>>>(
					GraphErrors.Format("Per-vertex property row truncated."));
			}

			// Each row is decoded against the caller's type before offset moves, so a bad row
			// fails the whole region.
			var rowResult = LorrovexSlabV2Codec.TryDecodeRowBody(type, source.Slice(offset, (int)length));
			if (!rowResult.IsSuccess(out var row, out var rowError))
			{
				return Result.Error<ImmutableArray<ImmutableArray<LorrovexCellValue>>>(rowError);
			}

			offset += (int)length;
			builder.Add(row);
		}

		// Trailing bytes mean the region holds more rows than vertexCount, and this is treated as
		// corrupt.
		if (offset != source.Length)
		{
			return Result.Error<ImmutableArray<ImmutableArray<LorrovexCellValue>>>(
				GraphErrors.Format("Property region has trailing bytes."));
		}

		return Result.Success(builder.ToImmutable());
	}
}
