using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using PelraNor.Rdf;
using PelraNor.Wal;
using Robotico.Result;

namespace PelraNor.Format;

/// <summary>
/// Graph-owned RDF bin payload: a count-prefixed stream of graph WAL upsert-quad records (reuse of
/// the durable quad codec). Layout:
/// <code>
/// uint32 LE  quadCount
/// [ per quad ]  one WAL upsert-quad record
/// </code>
/// An empty quad list encodes as a zero-length region. Decoding reconstructs the same
/// quads.
/// </summary>
internal static class GraphRdfRegionCodec
{
	public static Result<byte[]> TryEncode(IReadOnlyList<RdfQuad> quads)
	{
		ArgumentNullException.ThrowIfNull(quads);
		// No quads writes nothing rather than a zero count, so a zero-length region decodes back
		// to an empty list.
		if (quads.Count == 0)
		{
			return Result.Success(Array.Empty<byte>());
		}

		using var stream = new MemoryStream();
		Span<byte> u32 = stackalloc byte[sizeof(uint)];
		BinaryPrimitives.WriteUInt32LittleEndian(u32, (uint)quads.Count);
		stream.Write(u32);
		foreach (var quad in quads)
		{
			var payload = GraphWalPayloadCodec.TryBuildUpsertQuadPayload(quad);
			if (!payload.IsSuccess(out var recordBytes, out var payloadError))
			{
				return Result.Error<byte[]>(GraphErrors.Format(payloadError.Message));
			}

			stream.Write(recordBytes);
		}

		return Result.Success(stream.ToArray());
	}

	public static Result<ImmutableArray<RdfQuad>> TryDecode(ReadOnlySpan<byte> source)
	{
		if (source.Length == 0)
		{
			return Result.Success<ImmutableArray<RdfQuad>>([]);
		}

		if (source.Length < sizeof(uint))
		{
			return Result.Error<ImmutableArray<RdfQuad>>(GraphErrors.Format("RDF region truncated."));
		}

		var offset = 0;
		var count = BinaryPrimitives.ReadUInt32LittleEndian(source);
		offset += sizeof(uint);
		// Each quad record needs at least one byte, so a larger count is impossible and would
		// otherwise size the builder from untrusted data.
		if (count > (uint)(source.Length - offset))
		{
			return Result.Error<ImmutableArray<RdfQuad>>(GraphErrors.Format("RDF region quad count invalid."));
		}

		var builder = ImmutableArray.CreateBuilder<RdfQuad>((int)count);
		for (var i = 0u; i < count; i++)
		{
			// The record reader advances offset itself; a record that runs past the end fails
			// there, and its message is rewrapped as a format error.
			var decoded = GraphWalPayloadCodec.TryReadUpsertQuadAt(source, ref offset);
			if (!decoded.IsSuccess(out var quad, out var decodeError))
			{
				return Result.Error<ImmutableArray<RdfQuad>>(GraphErrors.Format(decodeError.Message));
			}

			builder.Add(quad);
		}

		if (offset != source.Length)
		{
			return Result.Error<ImmutableArray<RdfQuad>>(GraphErrors.Format("RDF region trailing bytes."));
		}

		return Result.Success(builder.ToImmutable());
	}
}
