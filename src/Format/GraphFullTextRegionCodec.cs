/*
 * Serializes full-text index postings into a binary region and reads them back. For each index the
 * region holds the label and property names, a table of per-vertex document lengths, and for each
 * token a list of vertex ids paired with term frequencies. TryEncode always writes the FT02 layout
 * and passes the bytes to GraphRegionEnvelope.TryWrap. TryDecode unwraps the envelope, and
 * TryDecodeInner then picks the FT02 reader or the older layout reader, depending on whether the
 * payload starts with the magic. The older layout has neither a length table nor frequencies, so
 * its reader fills both in. Every integer is little-endian.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using PelraNor;
using PelraNor.Text;
using Robotico.Result;

namespace PelraNor.Format;

/// <summary>Persists inverted full-text postings (<c>FT02</c> carries per-token term frequency).</summary>
internal static class GraphFullTextRegionCodec
{
    /// <summary>
    /// When these four bytes open the unwrapped payload, TryDecodeInner reads the FT02 layout after
    /// them. When they are absent, the payload is read as the older layout, which starts directly
    /// with the index count.
    /// </summary>
    public static ReadOnlySpan<byte> RegionMagicV2 => "FT02"u8;

    /// <summary>
    /// For each index the layout is: label, property name, a uint32 document count followed by
    /// (uint64 vertex id, uint32 token count) records, then a uint32 token count followed by, per
    /// token, its name, a uint32 posting count and (uint64 vertex id, uint32 frequency) pairs.
    /// </summary>
    public static Result<byte[]> TryEncode(IReadOnlyList<IndexPostings> indexes)
    {
        ArgumentNullException.ThrowIfNull(indexes);

        if (indexes.Count == 0)
        {
            // An empty list yields zero bytes with no envelope or magic, and TryDecode maps zero
            // bytes back to an empty list, so the round trip holds.
            return Result.Success<byte[]>([]);
        }

        using MemoryStream stream = new();
        // One 8-byte scratch buffer serves every write; 32-bit values use only its first four
        // bytes.
        Span<byte> buffer = stackalloc byte[8];

        stream.Write(RegionMagicV2);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer, (uint)indexes.Count);
        stream.Write(buffer[..4]);

        foreach (IndexPostings postings in indexes)
        {
            // If a string cannot be written, the error is returned and the partly filled stream is
            // thrown away, so no partial region escapes.
            Result write = TryWriteUtf8(stream, postings.Descriptor.LabelName);
            if (write.IsError(out var writeError))
            {
                return Result.Error<byte[]>(writeError);
            }

            write = TryWriteUtf8(stream, postings.Descriptor.PropertyFieldName);
            if (write.IsError(out writeError))
            {
                return Result.Error<byte[]>(writeError);
            }

            // DocumentLengths defaults to a default ImmutableArray, and enumerating one throws, so
            // it is treated as an empty table and the count written is 0.
            ImmutableArray<DocumentLength> lengths = postings.DocumentLengths.IsDefault
                ? ImmutableArray<DocumentLength>.Empty
                : postings.DocumentLengths;

            // Each following record takes 12 bytes, which is the size the decoder multiplies
            // documentCount by in its bounds check.
            BinaryPrimitives.WriteUInt32LittleEndian(buffer, (uint)lengths.Length);
            stream.Write(buffer[..4]);

            foreach (DocumentLength doc in lengths)
            {
                // The decoder rejects a zero length, so it is rejected on write as well.
                if (doc.TokenCount < 1u)
                {
                    return Result.Error<byte[]>(GraphErrors.Format(
                        "Full-text document length must be ≥ 1."));
                }

                BinaryPrimitives.WriteUInt64LittleEndian(buffer, doc.VertexId);
                stream.Write(buffer[..8]);
                BinaryPrimitives.WriteUInt32LittleEndian(buffer, doc.TokenCount);
                stream.Write(buffer[..4]);
            }

            // Tokens is read without a default check, unlike DocumentLengths and TermFrequencies.
            BinaryPrimitives.WriteUInt32LittleEndian(buffer, (uint)postings.Tokens.Length);
            stream.Write(buffer[..4]);

            foreach (TokenPosting token in postings.Tokens)
            {
                write = TryWriteUtf8(stream, token.Token);
                if (write.IsError(out writeError))
                {
                    return Result.Error<byte[]>(writeError);
                }

                // A default or empty frequency array means that every posting is written with
                // frequency 1. For example, VertexIds [5, 9] with no frequencies writes (5, 1) and
                // (9, 1), which is what the older-layout reader assumes.
                ImmutableArray<uint> tf = token.TermFrequencies.IsDefault
                    ? ImmutableArray<uint>.Empty
                    : token.TermFrequencies;
                // Non-empty frequencies must pair one-to-one with vertex ids, because tf[i] is
                // indexed by the vertex loop below.
                if (tf.Length != 0 && tf.Length != token.VertexIds.Length)
                {
                    return Result.Error<byte[]>(GraphErrors.Format(
                        "Full-text term-frequency count must match vertex-id count."));
                }

                BinaryPrimitives.WriteUInt32LittleEndian(buffer, (uint)token.VertexIds.Length);
                stream.Write(buffer[..4]);

                for (int i = 0; i < token.VertexIds.Length; i++)
                {
                    BinaryPrimitives.WriteUInt64LittleEndian(buffer, token.VertexIds[i]);
                    stream.Write(buffer[..8]);
                    uint termFrequency = tf.Length == 0 ? 1u : tf[i];

                    if (termFrequency < 1u)
                    {
                        return Result.Error<byte[]>(GraphErrors.Format(
                            "Full-text term frequency must be ≥ 1."));
                    }

                    BinaryPrimitives.WriteUInt32LittleEndian(buffer, termFrequency);
                    stream.Write(buffer[..4]);
                }
            }
        }

        // Only the fully written payload is wrapped, stamped with the current envelope version.
        return GraphRegionEnvelope.TryWrap(stream.ToArray(), GraphRegionEnvelope.CurrentVersion);
    }

    /// <summary>
    /// Empty input returns an empty list, mirroring the encoder's empty output. Any other input
    /// must pass the envelope check first, and its error is returned unchanged.
    /// </summary>
    public static Result<ImmutableArray<IndexPostings>> TryDecode(ReadOnlySpan<byte> source)
    {
        if (source.Length == 0)
        {
            return Result.Success<ImmutableArray<IndexPostings>>([]);
        }

        Result<ReadOnlyMemory<byte>> unwrap = GraphRegionEnvelope.TryUnwrapOrLegacy(source);
        if (!unwrap.IsSuccess(out ReadOnlyMemory<byte> memory, out var unwrapError))
        {
            return Result.Error<ImmutableArray<IndexPostings>>(unwrapError);
        }

        return TryDecodeInner(memory.Span);
    }

    private static Result<ImmutableArray<IndexPostings>> TryDecodeInner(ReadOnlySpan<byte> source)
    {
        // Four bytes are needed in either layout, as they hold either the magic or the index
        // count.
        if (source.Length < 4)
        {
            return Result.Error<ImmutableArray<IndexPostings>>(
                GraphErrors.Format("Full-text region truncated."));
        }

        bool useV2 = source[..4].SequenceEqual(RegionMagicV2);
        int offset = useV2 ? 4 : 0;

        // In the FT02 layout this requires at least 8 bytes: the magic plus the index count.
        if (offset + 4 > source.Length)
        {
            return Result.Error<ImmutableArray<IndexPostings>>(
                GraphErrors.Format("Full-text region truncated."));
        }

        uint indexCount = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(offset, 4));
        offset += 4;

        // This is a coarse sanity bound in which each index must take at least one byte. For
        // example, a count of 1,000,000 with 10 bytes left is rejected before any allocation. It
        // also keeps the int cast for the builder capacity in range.
        if (indexCount > (uint)(source.Length - offset))
        {
            return Result.Error<ImmutableArray<IndexPostings>>(
                GraphErrors.Format("Full-text region index count invalid."));
        }

        ImmutableArray<IndexPostings>.Builder builder = ImmutableArray.CreateBuilder<IndexPostings>((int)indexCount);

        for (uint index = 0; index < indexCount; index++)
        {
            Result<IndexPostings> decoded = useV2
                ? TryDecodeIndexV2(source, ref offset)
                : TryDecodeIndexV1(source, ref offset);

            if (!decoded.IsSuccess(out var postings, out var decodeError))
            {
                return Result.Error<ImmutableArray<IndexPostings>>(decodeError);
            }

            builder.Add(postings);
        }

        // The last index must end exactly at the payload's end, and any leftover bytes fail the
        // whole decode.
        if (offset != source.Length)
        {
            return Result.Error<ImmutableArray<IndexPostings>>(
                GraphErrors.Format("Full-text region trailing bytes."));
        }

        return Result.Success(builder.ToImmutable());
    }

    /// <summary>
    /// Reads one index in the older layout: label, property name, token count, then per token its
    /// name, a uint32 vertex count and bare 8-byte vertex ids.
    /// </summary>
    private static Result<IndexPostings> TryDecodeIndexV1(ReadOnlySpan<byte> source, ref int offset)
    {
        Result<string> labelResult = TryReadUtf8(source, ref offset);
        if (!labelResult.IsSuccess(out var label, out var labelError))
        {
            return Result.Error<IndexPostings>(labelError);
        }

        Result<string> propertyResult = TryReadUtf8(source, ref offset);
        if (!propertyResult.IsSuccess(out var propertyFieldName, out var propertyError))
        {
            return Result.Error<IndexPostings>(propertyError);
        }

        if (offset + 4 > source.Length)
        {
            return Result.Error<IndexPostings>(
                GraphErrors.Format("Full-text region token count truncated."));
        }

        uint tokenCount = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(offset, 4));
        offset += 4;

        // This uses the same one-byte-per-entry bound as the index count, limiting the builder
        // capacity that a corrupt count can request.
        if (tokenCount > (uint)(source.Length - offset))
        {
            return Result.Error<IndexPostings>(
                GraphErrors.Format("Full-text region token count invalid."));
        }

        ImmutableArray<TokenPosting>.Builder tokens = ImmutableArray.CreateBuilder<TokenPosting>((int)tokenCount);
        // Document lengths are rebuilt by counting, per vertex, the postings it appears in across
        // all tokens. For example, "a": [3, 7] and "b": [3] give lengths (3, 2) and (7, 1).
        Dictionary<ulong, uint> documentLengthAccumulator = new();

        for (uint tokenIndex = 0; tokenIndex < tokenCount; tokenIndex++)
        {
            Result<string> tokenResult = TryReadUtf8(source, ref offset);
            if (!tokenResult.IsSuccess(out var token, out var tokenError))
            {
                return Result.Error<IndexPostings>(tokenError);
            }

            if (offset + 4 > source.Length)
            {
                return Result.Error<IndexPostings>(
                    GraphErrors.Format("Full-text region vertex count truncated."));
            }

            uint vertexCount = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(offset, 4));
            offset += 4;

            // The multiplication is done in long, so a count near uint.MaxValue cannot overflow
            // before it is compared with the remaining length.
            long bytesNeeded = (long)vertexCount * 8;
            if (bytesNeeded < 0 || offset + bytesNeeded > source.Length)
            {
                return Result.Error<IndexPostings>(
                    GraphErrors.Format("Full-text region vertex ids truncated."));
            }

            // After the bounds check, vertexCount * 8 fits within the source length, so the int
            // casts are in range and the read loop needs no further checks.
            ImmutableArray<ulong>.Builder ids = ImmutableArray.CreateBuilder<ulong>((int)vertexCount);
            ImmutableArray<uint>.Builder termFrequencies = ImmutableArray.CreateBuilder<uint>((int)vertexCount);

            for (uint index = 0; index < vertexCount; index++)
            {
                ulong vertexId = BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(offset, 8));
                offset += 8;

                ids.Add(vertexId);
                // The older layout stores no frequencies, so each posting counts once, consistent
                // with the accumulator below.
                termFrequencies.Add(1u);
                documentLengthAccumulator[vertexId] = documentLengthAccumulator.TryGetValue(vertexId, out uint prior)
                    ? prior + 1
                    : 1u;
            }

            tokens.Add(new TokenPosting(token, ids.ToImmutable(), termFrequencies.ToImmutable()));
        }

        // Sorting makes the rebuilt table come out in ascending vertex-id order, independent of
        // the dictionary's enumeration order.
        List<ulong> ordered = documentLengthAccumulator.Keys.ToList();
        ordered.Sort();

        ImmutableArray<DocumentLength>.Builder lengths = ImmutableArray.CreateBuilder<DocumentLength>(ordered.Count);
        foreach (ulong vertexId in ordered)
        {
            lengths.Add(new DocumentLength(vertexId, documentLengthAccumulator[vertexId]));
        }

        return Result.Success(new IndexPostings(
            new GraphFullTextIndexDescriptor(label, propertyFieldName),
            tokens.ToImmutable(),
            lengths.ToImmutable()));
    }

    /// <summary>
    /// Reads one index in the FT02 layout, which matches TryEncode's output field for field.
    /// </summary>
    private static Result<IndexPostings> TryDecodeIndexV2(ReadOnlySpan<byte> source, ref int offset)
    {
        Result<string> labelResult = TryReadUtf8(source, ref offset);
        if (!labelResult.IsSuccess(out var label, out var labelError))
        {
            return Result.Error<IndexPostings>(labelError);
        }

        Result<string> propertyResult = TryReadUtf8(source, ref offset);
        if (!propertyResult.IsSuccess(out var propertyFieldName, out var propertyError))
        {
            return Result.Error<IndexPostings>(propertyError);
        }

        if (offset + 4 > source.Length)
        {
            return Result.Error<IndexPostings>(
                GraphErrors.Format("Full-text region document count truncated."));
        }

        uint documentCount = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(offset, 4));
        offset += 4;

        // The whole length table is checked as documentCount × 12 bytes before the loop, so each
        // record read inside it stays in bounds.
        long lengthBytes = (long)documentCount * 12;
        if (lengthBytes < 0 || offset + lengthBytes > source.Length)
        {
            return Result.Error<IndexPostings>(
                GraphErrors.Format("Full-text region document lengths truncated."));
        }

        // Records are kept in stored order without sorting or merging, unlike the table the
        // older-layout reader rebuilds.
        ImmutableArray<DocumentLength>.Builder lengths = ImmutableArray.CreateBuilder<DocumentLength>((int)documentCount);
        for (uint index = 0; index < documentCount; index++)
        {
            ulong vertexId = BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(offset, 8));
            offset += 8;

            uint tokenCount = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(offset, 4));
            offset += 4;

            // A zero length is rejected here, as it is in TryEncode.
            if (tokenCount < 1u)
            {
                return Result.Error<IndexPostings>(
                    GraphErrors.Format("Full-text document length must be ≥ 1."));
            }

            lengths.Add(new DocumentLength(vertexId, tokenCount));
        }

        if (offset + 4 > source.Length)
        {
            return Result.Error<IndexPostings>(
                GraphErrors.Format("Full-text region token count truncated."));
        }

        uint tokenEntryCount = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(offset, 4));
        offset += 4;

        // The same coarse one-byte-per-entry bound as the index count caps the token builder
        // capacity.
        if (tokenEntryCount > (uint)(source.Length - offset))
        {
            return Result.Error<IndexPostings>(
                GraphErrors.Format("Full-text region token count invalid."));
        }

        ImmutableArray<TokenPosting>.Builder tokens = ImmutableArray.CreateBuilder<TokenPosting>((int)tokenEntryCount);

        for (uint tokenIndex = 0; tokenIndex < tokenEntryCount; tokenIndex++)
        {
            Result<string> tokenResult = TryReadUtf8(source, ref offset);
            if (!tokenResult.IsSuccess(out var token, out var tokenError))
            {
                return Result.Error<IndexPostings>(tokenError);
            }

            if (offset + 4 > source.Length)
            {
                return Result.Error<IndexPostings>(
                    GraphErrors.Format("Full-text region vertex count truncated."));
            }

            uint vertexCount = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(offset, 4));
            offset += 4;

            // Each posting takes 12 bytes: an 8-byte vertex id plus a 4-byte frequency.
            long bytesNeeded = (long)vertexCount * 12;
            if (bytesNeeded < 0 || offset + bytesNeeded > source.Length)
            {
                return Result.Error<IndexPostings>(
                    GraphErrors.Format("Full-text region term postings truncated."));
            }

            ImmutableArray<ulong>.Builder ids = ImmutableArray.CreateBuilder<ulong>((int)vertexCount);
            ImmutableArray<uint>.Builder termFrequencies = ImmutableArray.CreateBuilder<uint>((int)vertexCount);

            for (uint index = 0; index < vertexCount; index++)
            {
                ulong vertexId = BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(offset, 8));
                offset += 8;

                uint tf = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(offset, 4));
                offset += 4;

                // A zero frequency fails the decode, matching the encoder's rule that a stored
                // frequency is at least 1.
                if (tf < 1u)
                {
                    return Result.Error<IndexPostings>(
                        GraphErrors.Format("Full-text term frequency must be ≥ 1."));
                }

                ids.Add(vertexId);
                termFrequencies.Add(tf);
            }

            tokens.Add(new TokenPosting(token, ids.ToImmutable(), termFrequencies.ToImmutable()));
        }

        return Result.Success(new IndexPostings(
            new GraphFullTextIndexDescriptor(label, propertyFieldName),
            tokens.ToImmutable(),
            lengths.ToImmutable()));
    }

    /// <summary>
    /// Delegates to GraphBinaryCodec and supplies the error message used when a string does not fit
    /// its length prefix.
    /// </summary>
    private static Result TryWriteUtf8(Stream stream, string value) =>
        GraphBinaryCodec.TryWriteUtf8(stream, value, "UTF-8 label exceeds uint16 length.");

    /// <summary>
    /// Delegates to GraphBinaryCodec with this region's truncation messages; on success the offset
    /// ends past the string.
    /// </summary>
    private static Result<string> TryReadUtf8(ReadOnlySpan<byte> source, ref int offset) =>
        GraphBinaryCodec.TryReadUtf8(source, ref offset, "Full-text region UTF-8 length truncated.", "Full-text region UTF-8 payload truncated.");

    /// <summary>
    /// One index's postings. DocumentLengths may be left default, and the encoder then writes an
    /// empty length table.
    /// </summary>
    internal sealed record IndexPostings(
        GraphFullTextIndexDescriptor Descriptor,
        ImmutableArray<TokenPosting> Tokens,
        ImmutableArray<DocumentLength> DocumentLengths = default);

    /// <summary>
    /// TermFrequencies runs parallel to VertexIds; when left default or empty, each posting is
    /// treated as having frequency 1.
    /// </summary>
    internal readonly record struct TokenPosting(
        string Token,
        ImmutableArray<ulong> VertexIds,
        ImmutableArray<uint> TermFrequencies = default);

    /// <summary>
    /// TokenCount is the number of tokens recorded for the vertex, and the encoder and decoder
    /// require it to be at least 1.
    /// </summary>
    internal readonly record struct DocumentLength(ulong VertexId, uint TokenCount);
}
