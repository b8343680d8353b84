/*
 * Converts geo index postings to a binary region and back. Each posting is a vertex id, a bounding
 * box and optional WKB bytes, grouped per label and property pair. Encoding writes the "GEO2"
 * magic and an index count. For each index it then writes two UTF-8 names, a posting count and
 * fixed-width little-endian postings, and wraps the result through GraphRegionEnvelope. Decoding
 * unwraps first, then uses the magic to choose between the current layout and an older one without
 * WKB fields. Both directions reject NaN or inverted bounds, and an empty list maps to zero bytes
 * and back.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using PelraNor.Geo;
using LorrovexWire;
using Robotico.Result;

namespace PelraNor.Format;

internal static class GraphGeoRegionCodec
{
    internal sealed record IndexPostings(
        GraphGeoIndexDescriptor Descriptor,
        ImmutableArray<VertexEnvelope> Envelopes);

    /// <summary>
    /// GeometryWkb may be left as default; the encoder writes that as zero length, and the decoder
    /// always yields Empty rather than default.
    /// </summary>
    internal readonly record struct VertexEnvelope(
        ulong VertexId,
        LorrovexEnvelope Envelope,
        ImmutableArray<byte> GeometryWkb = default);

    /// <summary>
    /// When present, this tag tells the decoder that every posting is followed by a WKB length and
    /// its bytes.
    /// </summary>
    public static ReadOnlySpan<byte> RegionMagicV2 => "GEO2"u8;

    public static Result<byte[]> TryEncode(IReadOnlyList<IndexPostings> indexes)
    {
        ArgumentNullException.ThrowIfNull(indexes);

        // An empty list yields zero bytes, with no magic and no envelope, which TryDecode maps
        // straight back to an empty result.
        if (indexes.Count == 0)
        {
            return Result.Success<byte[]>([]);
        }

        using var ms = new MemoryStream();
        // One 8-byte buffer is reused for every fixed-width field, and only its first 4 bytes are
        // written for uint32 values.
        Span<byte> scratch = stackalloc byte[8];

        ms.Write(RegionMagicV2);
        BinaryPrimitives.WriteUInt32LittleEndian(scratch, (uint)indexes.Count);
        ms.Write(scratch[..4]);

        foreach (var index in indexes)
        {
            var labelResult = TryWriteUtf8(ms, index.Descriptor.LabelName);
            if (labelResult.IsError(out var labelError))
            {
                return Result.Error<byte[]>(labelError);
            }

            var propertyResult = TryWriteUtf8(ms, index.Descriptor.PropertyFieldName);
            if (propertyResult.IsError(out var propertyError))
            {
                return Result.Error<byte[]>(propertyError);
            }

            BinaryPrimitives.WriteUInt32LittleEndian(scratch, (uint)index.Envelopes.Length);
            ms.Write(scratch[..4]);

            foreach (var envelope in index.Envelopes)
            {
                // Validation happens per posting, so one bad envelope discards everything written
                // so far and returns only the error.
                if (!IsValidEnvelope(envelope.Envelope))
                {
                    return Result.Error<byte[]>(GraphErrors.Format("Geo region posting has invalid envelope bounds."));
                }

                // Each posting has a fixed 40 bytes: the id, then MinX, MaxX, MinY, MaxY in that
                // order, not min-min-max-max. The decoder reads them in the same order.
                BinaryPrimitives.WriteUInt64LittleEndian(scratch, envelope.VertexId);
                ms.Write(scratch[..8]);
                BinaryPrimitives.WriteDoubleLittleEndian(scratch, envelope.Envelope.MinX);
                ms.Write(scratch[..8]);
                BinaryPrimitives.WriteDoubleLittleEndian(scratch, envelope.Envelope.MaxX);
                ms.Write(scratch[..8]);
                BinaryPrimitives.WriteDoubleLittleEndian(scratch, envelope.Envelope.MinY);
                ms.Write(scratch[..8]);
                BinaryPrimitives.WriteDoubleLittleEndian(scratch, envelope.Envelope.MaxY);
                ms.Write(scratch[..8]);

                var wkb = envelope.GeometryWkb.IsDefault ? ImmutableArray<byte>.Empty : envelope.GeometryWkb;
                if (wkb.Length > int.MaxValue)
                {
                    return Result.Error<byte[]>(GraphErrors.Format("Geo region WKB exceeds supported length."));
                }

                // A posting without geometry still writes a zero length, so it takes 44 bytes in
                // total.
                BinaryPrimitives.WriteUInt32LittleEndian(scratch, (uint)wkb.Length);
                ms.Write(scratch[..4]);
                if (wkb.Length > 0)
                {
                    ms.Write(wkb.AsSpan());
                }
            }
        }

        // Wrapping uses the current envelope version; TryDecode reverses this step before reading
        // the magic.
        return GraphRegionEnvelope.TryWrap(ms.ToArray(), GraphRegionEnvelope.CurrentVersion);
    }

    public static Result<ImmutableArray<IndexPostings>> TryDecode(ReadOnlySpan<byte> source)
    {
        if (source.Length == 0)
        {
            return Result.Success(ImmutableArray<IndexPostings>.Empty);
        }

        // Any unwrap failure is returned as is, before any region bytes are inspected.
        var unwrap = GraphRegionEnvelope.TryUnwrapOrLegacy(source);
        if (!unwrap.IsSuccess(out var inner, out var unwrapError))
        {
            return Result.Error<ImmutableArray<IndexPostings>>(unwrapError);
        }

        return TryDecodeInner(inner.Span);
    }

    private static Result<ImmutableArray<IndexPostings>> TryDecodeInner(ReadOnlySpan<byte> source)
    {
        if (source.Length < 4)
        {
            return Result.Error<ImmutableArray<IndexPostings>>(GraphErrors.Format("Geo region truncated."));
        }

        // A payload without the magic is read from offset 0, so its first four bytes are taken as
        // the index count. Its postings are then read without WKB fields.
        var isV2 = source[..4].SequenceEqual(RegionMagicV2);
        var offset = isV2 ? 4 : 0;
        if (offset + 4 > source.Length)
        {
            return Result.Error<ImmutableArray<IndexPostings>>(GraphErrors.Format("Geo region truncated."));
        }

        var indexCount = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(offset, 4));
        offset += 4;
        // Each index needs more than one byte, so a count above the remaining length must be
        // corrupt. Checking it here keeps the builder capacity from following a bogus value.
        if (indexCount > source.Length - offset)
        {
            return Result.Error<ImmutableArray<IndexPostings>>(GraphErrors.Format("Geo region index count invalid."));
        }

        // The cast cannot overflow because the count was just bounded by the span length, which is
        // an int.
        var builder = ImmutableArray.CreateBuilder<IndexPostings>((int)indexCount);
        for (uint i = 0; i < indexCount; i++)
        {
            var indexResult = TryDecodeIndex(source, ref offset, isV2);
            if (!indexResult.IsSuccess(out var index, out var indexError))
            {
                return Result.Error<ImmutableArray<IndexPostings>>(indexError);
            }

            builder.Add(index);
        }

        // Every byte must be consumed, so padding or a miscounted index makes the whole region an
        // error.
        if (offset != source.Length)
        {
            return Result.Error<ImmutableArray<IndexPostings>>(GraphErrors.Format("Geo region trailing bytes."));
        }

        return Result.Success(builder.ToImmutable());
    }

    /// <summary>
    /// Reads one index starting at the caller's offset and advances it past that index. On error
    /// the offset is left partway through, which is harmless because the caller stops.
    /// </summary>
    private static Result<IndexPostings> TryDecodeIndex(
        ReadOnlySpan<byte> source,
        ref int offset,
        bool isV2)
    {
        var label = TryReadUtf8(source, ref offset);
        if (!label.IsSuccess(out var labelValue, out var labelError))
        {
            return Result.Error<IndexPostings>(labelError);
        }

        var property = TryReadUtf8(source, ref offset);
        if (!property.IsSuccess(out var propertyValue, out var propertyError))
        {
            return Result.Error<IndexPostings>(propertyError);
        }

        if (offset + 4 > source.Length)
        {
            return Result.Error<IndexPostings>(GraphErrors.Format("Geo region posting count truncated."));
        }

        var postingCount = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(offset, 4));
        offset += 4;
        // This is a coarse bound like the index count. The real per-posting size is checked inside
        // the loop.
        if (postingCount > source.Length - offset)
        {
            return Result.Error<IndexPostings>(GraphErrors.Format("Geo region postings truncated."));
        }

        var builder = ImmutableArray.CreateBuilder<VertexEnvelope>((int)postingCount);
        for (uint i = 0; i < postingCount; i++)
        {
            // 8 bytes for the vertex id plus 32 for the four doubles.
            if (offset + 8 + 32 > source.Length)
            {
                return Result.Error<IndexPostings>(GraphErrors.Format("Geo region postings truncated."));
            }

            var vertexId = BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(offset, 8));
            offset += 8;
            var minX = BinaryPrimitives.ReadDoubleLittleEndian(source.Slice(offset, 8));
            offset += 8;
            var maxX = BinaryPrimitives.ReadDoubleLittleEndian(source.Slice(offset, 8));
            offset += 8;
            var minY = BinaryPrimitives.ReadDoubleLittleEndian(source.Slice(offset, 8));
            offset += 8;
            var maxY = BinaryPrimitives.ReadDoubleLittleEndian(source.Slice(offset, 8));
            offset += 8;
            // The constructor arguments follow the read order: minX, maxX, minY, maxY.
            var envelope = new LorrovexEnvelope(minX, maxX, minY, maxY);
            if (!IsValidEnvelope(envelope))
            {
                return Result.Error<IndexPostings>(GraphErrors.Format("Geo region posting has invalid envelope bounds."));
            }

            var geometry = ImmutableArray<byte>.Empty;
            // Postings without the magic have no WKB field, so their geometry stays empty.
            if (isV2)
            {
                if (offset + 4 > source.Length)
                {
                    return Result.Error<IndexPostings>(GraphErrors.Format("Geo region WKB length truncated."));
                }

                var wkbLength = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(offset, 4));
                offset += 4;
                // Adding an int offset to a uint length is computed as long, so a length such as
                // 0xFFFFFFFF cannot wrap around. The later int cast is in range once this check
                // passes.
                if (offset + wkbLength > source.Length)
                {
                    return Result.Error<IndexPostings>(GraphErrors.Format("Geo region WKB payload truncated."));
                }

                if (wkbLength > 0)
                {
                    // The bytes are copied out of the span, so the returned postings do not refer
                    // to the source buffer.
                    geometry = ImmutableArray.Create(source.Slice(offset, (int)wkbLength));
                    offset += (int)wkbLength;
                }
            }

            builder.Add(new VertexEnvelope(vertexId, envelope, geometry));
        }

        var descriptor = new GraphGeoIndexDescriptor(labelValue, propertyValue);
        return Result.Success(new IndexPostings(descriptor, builder.ToImmutable()));
    }

    /// <summary>
    /// Only NaN and inverted ranges are rejected. A point box with MinX == MaxX passes, and so do
    /// infinite bounds, since they compare normally.
    /// </summary>
    private static bool IsValidEnvelope(LorrovexEnvelope e)
    {
        return !double.IsNaN(e.MinX) &&
               !double.IsNaN(e.MaxX) &&
               !double.IsNaN(e.MinY) &&
               !double.IsNaN(e.MaxY) &&
               e.MinX <= e.MaxX &&
               e.MinY <= e.MaxY;
    }

    /// <summary>
    /// The same length-limit message is used for both the label name and the property field name.
    /// </summary>
    private static Result TryWriteUtf8(Stream stream, string value) =>
        GraphBinaryCodec.TryWriteUtf8(stream, value, "UTF-8 label exceeds uint16 length.");

    /// <summary>
    /// The two messages separate a cut-off length prefix from a cut-off string payload.
    /// </summary>
    private static Result<string> TryReadUtf8(ReadOnlySpan<byte> source, ref int offset) =>
        GraphBinaryCodec.TryReadUtf8(
            source,
            ref offset,
            "Geo region UTF-8 length truncated.",
            "Geo region UTF-8 payload truncated.");
}
