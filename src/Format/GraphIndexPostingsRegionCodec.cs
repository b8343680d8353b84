/*
 * Converts per-label lists of vertex postings (a vertex id plus an opaque property row body) to a
 * flat little-endian byte region and back, and separately checks each row body against the label's
 * schema type. Encoding writes counts and length-prefixed entries into a memory stream. Decoding
 * walks the span with a single running offset, bounds-checks each field before reading it, and
 * rejects leftover bytes. Label names go through the shared UTF-8 helpers in GraphBinaryCodec, so
 * both directions must use the same pair.
 */
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using PelraNor.Schema;
using LorrovexWire;
using Robotico.Result;
using Robotico.Result.Errors;

namespace PelraNor.Format;

/// <summary>
/// Encodes secondary index property rows: per label, vertex id + property row body per slot.
/// Layout:
/// <code>
/// uint32 LE  labelCount
/// [ per label ]
///   uint16 LE  utf8LabelByteLength
///   bytes      utf8LabelName
///   uint32 LE  vertexCount
///   [ per vertex ]
///     uint64 LE  vertexId
///     uint32 LE  rowBodyByteLength
///     bytes      propertyRowBody
/// </code>
/// An empty label list encodes as a zero-length region.
/// </summary>
internal static class GraphIndexPostingsRegionCodec
{
	public static Result<byte[]> TryEncode(IReadOnlyList<LabelPostings> labels)
	{
		ArgumentNullException.ThrowIfNull(labels);
		// An empty list yields a zero-length region with no count prefix, and TryDecode maps zero
		// length back to an empty list.
		if (labels.Count == 0)
		{
			return Result.Success(Array.Empty<byte>());
		}

		using var stream = new MemoryStream();
		// These stack scratch buffers are reused for every integer written below, so each value is
		// copied into the stream before the buffer is overwritten.
		Span<byte> u32 = stackalloc byte[sizeof(uint)];
		Span<byte> u64 = stackalloc byte[sizeof(ulong)];
		BinaryPrimitives.WriteUInt32LittleEndian(u32, (uint)labels.Count);
		stream.Write(u32);
		foreach (var label in labels)
		{
			// Label-name failures are returned as errors rather than thrown, and they abandon the
			// partially written stream.
			var writeUtf8 = TryWriteUtf8(stream, label.LabelName);
			if (writeUtf8.IsError(out var error))
			{
				return Result.Error<byte[]>(error);
			}

			BinaryPrimitives.WriteUInt32LittleEndian(u32, (uint)label.Vertices.Length);
			stream.Write(u32);
			foreach (var vertex in label.Vertices)
			{
				BinaryPrimitives.WriteUInt64LittleEndian(u64, vertex.VertexId);
				stream.Write(u64);
				var body = vertex.PropertyRowBody;
				BinaryPrimitives.WriteUInt32LittleEndian(u32, (uint)body.Length);
				stream.Write(u32);
				stream.Write(body);
			}
		}

		return Result.Success(stream.ToArray());
	}

	public static Result<ImmutableArray<LabelPostings>> TryDecode(ReadOnlySpan<byte> source)
	{
		if (source.Length == 0)
		{
			return Result.Success<ImmutableArray<LabelPostings>>([]);
		}

		if (source.Length < sizeof(uint))
		{
			return Result.Error<ImmutableArray<LabelPostings>>(
				GraphErrors.Format("Index postings region truncated."));
		}

		var offset = 0;
		var labelCount = BinaryPrimitives.ReadUInt32LittleEndian(source);
		offset += sizeof(uint);
		// This is a cheap plausibility bound, since every label needs at least one remaining byte.
		// For example, a 10-byte source claiming 100 labels is rejected before the builder
		// capacity is allocated from that count.
		if (labelCount > (uint)(source.Length - offset))
		{
			return Result.Error<ImmutableArray<LabelPostings>>(
				GraphErrors.Format("Index postings label count invalid."));
		}

		var labelsBuilder = ImmutableArray.CreateBuilder<LabelPostings>((int)labelCount);
		for (var i = 0u; i < labelCount; i++)
		{
			// The helper advances offset past the label's length prefix and bytes when it
			// succeeds.
			var readLabel = TryReadUtf8(source, ref offset);
			if (!readLabel.IsSuccess(out string labelName, out IError? labelError))
			{
				return Result.Error<ImmutableArray<LabelPostings>>(labelError);
			}

			if (offset + sizeof(uint) > source.Length)
			{
				return Result.Error<ImmutableArray<LabelPostings>>(
					GraphErrors.Format("Index postings vertex count truncated."));
			}

			var vertexCount = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(offset, sizeof(uint)));
			offset += sizeof(uint);
			// This uses the same bound as the label count: each vertex needs at least 12 bytes, so
			// a count above the remaining byte total cannot be valid.
			if (vertexCount > (uint)(source.Length - offset))
			{
				return Result.Error<ImmutableArray<LabelPostings>>(
					GraphErrors.Format("Index postings vertex count invalid."));
			}

			var verticesBuilder = ImmutableArray.CreateBuilder<VertexPosting>((int)vertexCount);
			for (var v = 0u; v < vertexCount; v++)
			{
				if (offset + sizeof(ulong) + sizeof(uint) > source.Length)
				{
					return Result.Error<ImmutableArray<LabelPostings>>(
						GraphErrors.Format("Index postings vertex truncated."));
				}

				var vertexId = BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(offset, sizeof(ulong)));
				offset += sizeof(ulong);
				var rowLength = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(offset, sizeof(uint)));
				offset += sizeof(uint);
				// Adding an int and a uint promotes to long, so a huge stored rowLength cannot
				// wrap around and pass this check.
				if (offset + rowLength > source.Length)
				{
					return Result.Error<ImmutableArray<LabelPostings>>(
						GraphErrors.Format("Index postings property row truncated."));
				}

				// The row is copied out so the decoded postings do not depend on the caller's
				// source buffer.
				var row = source.Slice(offset, (int)rowLength).ToArray();
				offset += (int)rowLength;
				verticesBuilder.Add(new VertexPosting(vertexId, row));
			}

			labelsBuilder.Add(new LabelPostings(labelName, verticesBuilder.ToImmutable()));
		}

		// Every byte must be consumed, so a region with a correct prefix followed by extra data
		// still fails.
		if (offset != source.Length)
		{
			return Result.Error<ImmutableArray<LabelPostings>>(
				GraphErrors.Format("Index postings region trailing bytes."));
		}

		return Result.Success(labelsBuilder.ToImmutable());
	}

	/// <summary>
	/// Validates posting row bodies against each label's property type in the schema registry.
	/// </summary>
	public static Result TryValidateAgainstSchema(
		ImmutableArray<LabelPostings> postings,
		GraphSchemaRegistry schema)
	{
		ArgumentNullException.ThrowIfNull(schema);
		foreach (var label in postings)
		{
			GraphLabelPropertySchema? labelSchema = null;
			// A label counts as missing both when the lookup returns false and when it reports
			// success but leaves the schema null.
			if (!schema.TryGetLabelSchema(label.LabelName, ref labelSchema) || labelSchema is null)
			{
				return Result.Error(
					GraphErrors.Format($"Index postings label '{label.LabelName}' is not in the schema registry."));
			}

			foreach (var vertex in label.Vertices)
			{
				// Each row is decoded only to prove it parses. The result is discarded, and the
				// first failing row ends validation.
				var decodeRow = LorrovexSlabV2Codec.TryDecodeRowBody(labelSchema.PropertyType, vertex.PropertyRowBody);
				if (!decodeRow.IsSuccess(out _, out var rowError))
				{
					return Result.Error(GraphErrors.Format(rowError.Message));
				}
			}
		}

		return Result.Success();
	}

	private static Result TryWriteUtf8(Stream stream, string value)
	{
		return GraphBinaryCodec.TryWriteUtf8(stream, value, "UTF-8 label exceeds uint16 length.");
	}

	/// <summary>
	/// The two messages separate a region cut off inside the label's length prefix from one cut off
	/// inside its UTF-8 bytes.
	/// </summary>
	private static Result<string> TryReadUtf8(ReadOnlySpan<byte> source, ref int offset)
	{
		return GraphBinaryCodec.TryReadUtf8(
			source,
			ref offset,
			"Index postings UTF-8 length truncated.",
			"Index postings UTF-8 payload truncated.");
	}

	internal sealed record LabelPostings(string LabelName, ImmutableArray<VertexPosting> Vertices);

	/// <summary>
	/// Record equality compares PropertyRowBody by array reference, not by contents.
	/// </summary>
	internal readonly record struct VertexPosting(ulong VertexId, byte[] PropertyRowBody);
}
