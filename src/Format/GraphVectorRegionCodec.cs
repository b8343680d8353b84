/*
 * Serializes the vector-index region of a graph file: a list of index postings, each pairing a
 * descriptor with per-vertex embeddings and optional HNSW topology, IVF inverted lists and
 * product-quantization data. TryEncode writes a VRV3 body and wraps it with GraphRegionEnvelope.
 * TryDecode unwraps it and picks the layout from the leading magic: VRV3 carries ANN and PQ
 * trailers, VRV2 only ANN trailers, and a body with neither magic has no trailers and starts
 * directly with the index count. The nested Topology, Ivf and Pq classes each own one optional
 * trailer, marked by a leading flag byte, and check counts and ranges as they go. Decoding threads
 * a single offset by ref through every reader and fails on any truncation or leftover byte.
 */
using System.Collections.Immutable;
using System.IO;
using System.Buffers.Binary;

using Robotico.Result;
using Robotico.Result.Errors;

using PelraNor.Vector;
namespace PelraNor.Format;

/// <summary>
/// All multi-byte values in the region are little-endian and written through BinaryPrimitives into
/// a small scratch buffer; each reader advances the offset by exactly the width it consumes.
/// </summary>
internal static class GraphVectorRegionCodec
{
    /// <summary>
    /// Magic for the layout that TryEncode always writes: after each index's postings come its
    /// kind-specific ANN trailer and then a PQ trailer.
    /// </summary>
    public static ReadOnlySpan<byte> RegionMagicV3 => "VRV3"u8;
    /// <summary>
    /// Magic for the layout with ANN trailers but no PQ trailer; it is only recognized on decode,
    /// and indexes read from it get no PQ data.
    /// </summary>
    public static ReadOnlySpan<byte> RegionMagicV2 => "VRV2"u8;

    /// <summary>
    /// Encodes every index in list order. When a descriptor or its snapshots break the format
    /// rules, it returns an error rather than throwing, and the partly filled stream is discarded.
    /// A null list throws.
    /// </summary>
    public static Result<byte[]> TryEncode(IReadOnlyList<IndexPostings> indexes)
    {
        ArgumentNullException.ThrowIfNull(indexes);
        // An empty list yields an empty array with no magic and no envelope; TryDecode maps an
        // empty input back to an empty list, so the round trip holds.
        if (indexes.Count == 0)
        {
            return Result.Success(Array.Empty<byte>());
        }

        using MemoryStream stream = new();
        // Eight bytes fit the widest value written here, the uint64 vertex id; narrower values use
        // a prefix slice of it.
        Span<byte> scratch = stackalloc byte[8];
        stream.Write(RegionMagicV3);
        BinaryPrimitives.WriteUInt32LittleEndian(scratch, (uint)indexes.Count);
        stream.Write(scratch[..4]);

        foreach (IndexPostings index in indexes)
        {
            GraphVectorIndexDescriptor descriptor = index.Descriptor;
            Result labelWrite = TryWriteUtf8(stream, descriptor.LabelName);
            if (labelWrite.IsError(out IError? error))
            {
                return Result.Error<byte[]>(error);
            }

            Result propWrite = TryWriteUtf8(stream, descriptor.PropertyFieldName);
            if (propWrite.IsError(out IError? propertyError))
            {
                return Result.Error<byte[]>(propertyError);
            }

            // This check runs after both names are written, which does no harm because any error
            // makes the whole encode fail and drops the stream.
            if (descriptor.Dimensions < 1)
            {
                return Result.Error<byte[]>(GraphErrors.Format("Vector region dimensions must be ≥ 1."));
            }

            // The per-index header after the names is uint32 dimensions, one metric byte, one kind
            // byte, twelve bytes of kind parameters and then the uint32 embedding count;
            // TryDecodeIndex checks these 22 bytes at once.
            BinaryPrimitives.WriteUInt32LittleEndian(scratch, (uint)descriptor.Dimensions);
            stream.Write(scratch[..4]);
            stream.WriteByte((byte)descriptor.Metric);
            stream.WriteByte((byte)descriptor.Kind);
            WriteKindParameters(stream, scratch, descriptor);

            // Each posting takes 8 + 4 × dimensions bytes, e.g. 20 bytes for a 3-dimensional
            // vector. Every vector must have exactly the descriptor's dimensions so the reader can
            // compute the total size up front.
            BinaryPrimitives.WriteUInt32LittleEndian(scratch, (uint)index.Embeddings.Length);
            stream.Write(scratch[..4]);

            foreach (VertexEmbedding embedding in index.Embeddings)
            {
                if (embedding.Components.Length != descriptor.Dimensions)
                {
                    return Result.Error<byte[]>(GraphErrors.Format(
                        $"Vector posting length {embedding.Components.Length} ≠ dimensions {descriptor.Dimensions}."));
                }

                BinaryPrimitives.WriteUInt64LittleEndian(scratch, embedding.VertexId);
                stream.Write(scratch[..8]);
                foreach (float component in embedding.Components)
                {
                    BinaryPrimitives.WriteSingleLittleEndian(scratch, component);
                    stream.Write(scratch[..4]);
                }
            }

            // Only HNSW indexes get a topology trailer and only IVF indexes an inverted-lists
            // trailer; Exact indexes write neither, matching the reader, which picks the trailer
            // by kind alone. Both trailers are checked against the embedding count just written.
            if (descriptor.Kind == GraphVectorIndexKind.Hnsw)
            {
                Result topologyWrite = Topology.TryWrite(stream, index.Embeddings.Length, index.Topology);
                if (topologyWrite.IsError(out IError? topologyError))
                {
                    return Result.Error<byte[]>(topologyError);
                }
            }
            else if (descriptor.Kind == GraphVectorIndexKind.Ivf)
            {
                Result ivfWrite = Ivf.TryWrite(stream, descriptor.Dimensions, index.Embeddings.Length, index.IvfLists);
                if (ivfWrite.IsError(out IError? ivfError))
                {
                    return Result.Error<byte[]>(ivfError);
                }
            }

            // The PQ trailer follows for every kind; when the index has no PQ snapshot it is a
            // single zero flag byte.
            Result pqWrite = Pq.TryWrite(stream, descriptor.Dimensions, index.Embeddings.Length, index.Pq);
            if (pqWrite.IsError(out IError? pqError))
            {
                return Result.Error<byte[]>(pqError);
            }
        }

        // The envelope is added around the finished body. TryDecode removes it through
        // TryUnwrapOrLegacy before looking at the magic.
        return GraphRegionEnvelope.TryWrap(stream.ToArray(), GraphRegionEnvelope.CurrentVersion);
    }

    /// <summary>
    /// Decodes bytes produced by TryEncode or by the older layouts that TryDecodeInner recognizes;
    /// an empty span means no indexes.
    /// </summary>
    public static Result<ImmutableArray<IndexPostings>> TryDecode(ReadOnlySpan<byte> source)
    {
        if (source.Length == 0)
        {
            return Result.Success(ImmutableArray<IndexPostings>.Empty);
        }

        // Envelope errors are passed back unchanged; on success only the inner body goes on.
        Result<ReadOnlyMemory<byte>> unwrapped = GraphRegionEnvelope.TryUnwrapOrLegacy(source);
        if (unwrapped.IsSuccess(out ReadOnlyMemory<byte> inner, out IError? error) == false)
        {
            return Result.Error<ImmutableArray<IndexPostings>>(error);
        }

        return TryDecodeInner(inner.Span);
    }

    /// <summary>
    /// Reads the region body. The first four bytes choose the layout: VRV3 turns on both trailer
    /// kinds and VRV2 only the ANN trailers. Anything else is taken as a body without magic, whose
    /// first four bytes are already the index count.
    /// </summary>
    private static Result<ImmutableArray<IndexPostings>> TryDecodeInner(ReadOnlySpan<byte> source)
    {
        if (source.Length < 4)
        {
            return Result.Error<ImmutableArray<IndexPostings>>(GraphErrors.Format("Vector region truncated."));
        }

        // hasPqTrailer implies hasAnnTrailer, so the reader never expects a PQ trailer without the
        // ANN one.
        bool hasPqTrailer = source[..4].SequenceEqual(RegionMagicV3);
        bool hasAnnTrailer = source[..4].SequenceEqual(RegionMagicV2) || hasPqTrailer;
        int offset = hasAnnTrailer ? 4 : 0;
        // With a magic the count sits at bytes 4 to 7, so at least 8 bytes are needed; without
        // one, at least 4.
        if (offset + 4 > source.Length)
        {
            return Result.Error<ImmutableArray<IndexPostings>>(GraphErrors.Format("Vector region truncated."));
        }

        uint count = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(offset, 4));
        offset += 4;
        // Each index needs far more than one byte, so a count larger than the remaining bytes is
        // certainly corrupt. This test also keeps a bad count from sizing the builder past the
        // input length. Example: with 10 bytes left, a count of 50 fails here.
        if (count > source.Length - offset)
        {
            return Result.Error<ImmutableArray<IndexPostings>>(GraphErrors.Format("Vector region index count invalid."));
        }

        ImmutableArray<IndexPostings>.Builder indexes = ImmutableArray.CreateBuilder<IndexPostings>((int)count);
        for (uint index = 0; index < count; index++)
        {
            // offset is shared by ref and left just past each index, so indexes are read strictly
            // in sequence.
            Result<IndexPostings> indexResult = TryDecodeIndex(source, ref offset, hasAnnTrailer, hasPqTrailer);
            if (indexResult.IsSuccess(out IndexPostings? entry, out IError? error) == false)
            {
                return Result.Error<ImmutableArray<IndexPostings>>(error);
            }

            indexes.Add(entry);
        }

        // The region must be consumed exactly; any unread tail after the last index is treated as
        // corruption, not ignored.
        if (offset != source.Length)
        {
            return Result.Error<ImmutableArray<IndexPostings>>(GraphErrors.Format("Vector region trailing bytes."));
        }

        return Result.Success(indexes.ToImmutable());
    }

    /// <summary>
    /// Always writes exactly three uint32 values, so every kind has the same 12-byte parameter
    /// block. IVF stores nlist, nprobe and a zero pad. Every other kind, Exact included, stores the
    /// HNSW parameters and falls back to their defaults when the descriptor has none.
    /// </summary>
    private static void WriteKindParameters(Stream stream, Span<byte> scratch, GraphVectorIndexDescriptor descriptor)
    {
        if (descriptor.Kind == GraphVectorIndexKind.Ivf)
        {
            GraphIvfParameters ivf = descriptor.Ivf ?? GraphIvfParameters.Default;
            BinaryPrimitives.WriteUInt32LittleEndian(scratch, (uint)ivf.Nlist);
            stream.Write(scratch[..4]);
            BinaryPrimitives.WriteUInt32LittleEndian(scratch, (uint)ivf.Nprobe);
            stream.Write(scratch[..4]);
            // Pad slot; TryDecodeIndex reads it as paramC and drops it for IVF.
            BinaryPrimitives.WriteUInt32LittleEndian(scratch, 0);
            stream.Write(scratch[..4]);
            return;
        }

        // Exact also lands here. Its values are written, but the decoder builds no parameter
        // object for Exact.
        GraphHnswParameters hnsw = descriptor.Hnsw ?? GraphHnswParameters.Default;
        BinaryPrimitives.WriteUInt32LittleEndian(scratch, (uint)hnsw.M);
        stream.Write(scratch[..4]);
        BinaryPrimitives.WriteUInt32LittleEndian(scratch, (uint)hnsw.EfConstruction);
        stream.Write(scratch[..4]);
        BinaryPrimitives.WriteUInt32LittleEndian(scratch, (uint)hnsw.EfSearch);
        stream.Write(scratch[..4]);
    }

    /// <summary>
    /// Reads one index starting at offset and leaves offset after its last trailer. The two flags
    /// come from the region magic and decide which trailers exist; the index kind then decides
    /// which ANN trailer is read.
    /// </summary>
    private static Result<IndexPostings> TryDecodeIndex(ReadOnlySpan<byte> source, ref int offset, bool hasAnnTrailer, bool hasPqTrailer)
    {
        Result<string> labelResult = TryReadUtf8(source, ref offset);
        if (labelResult.IsSuccess(out string? labelName, out IError? labelError) == false)
        {
            return Result.Error<IndexPostings>(labelError);
        }

        Result<string> propResult = TryReadUtf8(source, ref offset);
        if (propResult.IsSuccess(out string? propertyFieldName, out IError? propError) == false)
        {
            return Result.Error<IndexPostings>(propError);
        }

        // 4 + 1 + 1 + 12 + 4 = 22 bytes cover dimensions, metric, kind, the three parameter slots
        // and the embedding count, so the fixed-width reads below need no further bounds checks.
        if (offset + 4 + 1 + 1 + 12 + 4 > source.Length)
        {
            return Result.Error<IndexPostings>(GraphErrors.Format("Vector region descriptor truncated."));
        }

        // A stored value above int.MaxValue becomes negative after the cast and fails the ≥ 1 test
        // below.
        int dimensions = (int)BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(offset, 4));
        offset += 4;
        if (dimensions < 1)
        {
            return Result.Error<IndexPostings>(GraphErrors.Format("Vector region dimensions must be ≥ 1."));
        }

        GraphVectorMetric metric = (GraphVectorMetric)source[offset];
        offset += 1;
        GraphVectorIndexKind kind = (GraphVectorIndexKind)source[offset];
        offset += 1;
        // Metric and kind are checked only after both bytes are consumed; if either fails, the
        // decode ends.
        if (metric is not GraphVectorMetric.Cosine and not GraphVectorMetric.L2)
        {
            return Result.Error<IndexPostings>(GraphErrors.Format($"Unsupported vector metric '{(byte)metric}'."));
        }

        if (kind is not GraphVectorIndexKind.Exact and not GraphVectorIndexKind.Hnsw and not GraphVectorIndexKind.Ivf)
        {
            return Result.Error<IndexPostings>(GraphErrors.Format($"Unsupported vector kind '{(byte)kind}'."));
        }

        // What the three slots mean depends on kind; the parameter objects are built from them
        // after the postings are read.
        int paramA = (int)BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(offset, 4));
        offset += 4;
        int paramB = (int)BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(offset, 4));
        offset += 4;
        int paramC = (int)BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(offset, 4));
        offset += 4;
        uint embeddingCount = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(offset, 4));
        offset += 4;
        // The product is computed in long because the 4L factor widens it. Example: 2 embeddings
        // of 3 dimensions need 2 × (8 + 12) = 40 bytes. A product that wraps negative is rejected
        // by the < 0 test. After this single check, the loop reads without per-posting bounds
        // tests.
        long embeddingBytes = embeddingCount * (8 + (4L * dimensions));
        if (embeddingBytes < 0 || offset + embeddingBytes > source.Length)
        {
            return Result.Error<IndexPostings>(GraphErrors.Format("Vector region postings truncated."));
        }

        // Postings keep their stored order. The topology nodes and neighbors and the IVF members
        // read below index into positions 0 to embeddingCount - 1 of this list.
        ImmutableArray<VertexEmbedding>.Builder embeddings = ImmutableArray.CreateBuilder<VertexEmbedding>((int)embeddingCount);
        for (uint embedding = 0; embedding < embeddingCount; embedding++)
        {
            ulong vertexId = BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(offset, 8));
            offset += 8;
            float[] components = new float[dimensions];
            for (int dimension = 0; dimension < dimensions; dimension++)
            {
                components[dimension] = BinaryPrimitives.ReadSingleLittleEndian(source.Slice(offset, 4));
                offset += 4;
            }

            embeddings.Add(new VertexEmbedding(vertexId, components));
        }

        // paramA to paramC are passed in the order TryEncode wrote them: M, EfConstruction and
        // EfSearch for HNSW, and Nlist and Nprobe for IVF. Exact keeps neither, so its three slots
        // are read and discarded.
        GraphHnswParameters? hnsw = kind == GraphVectorIndexKind.Hnsw ? new GraphHnswParameters(paramA, paramB, paramC) : null;
        GraphIvfParameters? ivf = kind == GraphVectorIndexKind.Ivf ? new GraphIvfParameters(paramA, paramB) : null;

        GraphHnswTopologySnapshot? topology = null;
        GraphIvfInvertedListsSnapshot? ivfLists = null;
        // Bodies without VRV2 or VRV3 magic carry no ANN trailer, so HNSW and IVF indexes from
        // them decode with null topology and null lists. Exact indexes never have an ANN trailer.
        if (hasAnnTrailer && kind == GraphVectorIndexKind.Hnsw)
        {
            Result<GraphHnswTopologySnapshot?> topologyResult = Topology.TryRead(source, ref offset, (int)embeddingCount);
            if (topologyResult.IsSuccess(out topology, out IError? topologyError) == false)
            {
                return Result.Error<IndexPostings>(topologyError);
            }
        }
        else if (hasAnnTrailer && kind == GraphVectorIndexKind.Ivf)
        {
            Result<GraphIvfInvertedListsSnapshot?> ivfResult = Ivf.TryRead(source, ref offset, dimensions, (int)embeddingCount);
            if (ivfResult.IsSuccess(out ivfLists, out IError? ivfError) == false)
            {
                return Result.Error<IndexPostings>(ivfError);
            }
        }

        // PQ parameters are not stored in the descriptor header; they are rebuilt from the PQ
        // snapshot. The descriptor therefore has them exactly when a PQ trailer with a nonzero
        // flag was read.
        GraphPqSnapshot? pq = null;
        GraphPqParameters? pqParameters = null;
        if (hasPqTrailer)
        {
            Result<GraphPqSnapshot?> pqResult = Pq.TryRead(source, ref offset, dimensions, (int)embeddingCount);
            if (pqResult.IsSuccess(out pq, out IError? pqError) == false)
            {
                return Result.Error<IndexPostings>(pqError);
            }

            if (pq is not null)
            {
                pqParameters = new GraphPqParameters(pq.Subspaces, pq.CodebookSize, pq.Residual);
            }
        }

        return Result.Success(new IndexPostings(
            new GraphVectorIndexDescriptor(labelName, propertyFieldName, dimensions, metric, kind, hnsw, ivf, pqParameters),
            embeddings.ToImmutable(),
            topology,
            ivfLists,
            pq));
    }

    /// <summary>
    /// Both the label and the property-field name use this wrapper, so an overlong property name
    /// reports the same label message.
    /// </summary>
    private static Result TryWriteUtf8(Stream stream, string value) =>
        GraphBinaryCodec.TryWriteUtf8(stream, value, "UTF-8 label exceeds uint16 length.");

    /// <summary>
    /// Advances offset past the length prefix and the payload; the two messages tell a cut-off
    /// length apart from a cut-off payload.
    /// </summary>
    private static Result<string> TryReadUtf8(ReadOnlySpan<byte> source, ref int offset) =>
        GraphBinaryCodec.TryReadUtf8(source, ref offset, "Vector region UTF-8 length truncated.", "Vector region UTF-8 payload truncated.");

    /// <summary>
    /// One index, either decoded or about to be encoded. Topology is only written or read for HNSW
    /// and IvfLists only for IVF, while Pq may be present for any kind.
    /// </summary>
    internal sealed record IndexPostings(
        GraphVectorIndexDescriptor Descriptor,
        ImmutableArray<VertexEmbedding> Embeddings,
        GraphHnswTopologySnapshot? Topology = null,
        GraphIvfInvertedListsSnapshot? IvfLists = null,
        GraphPqSnapshot? Pq = null);

    /// <summary>
    /// Components must have exactly the descriptor's dimensions. Because it is an array, the
    /// record's generated equality compares Components by reference, not element by element.
    /// </summary>
    internal readonly record struct VertexEmbedding(ulong VertexId, float[] Components);

    /// <summary>
    /// The IVF trailer is a flag byte, 0 for none or 1, then a uint32 list count and, per list, a
    /// centroid of dimensions floats, a uint32 member count and the uint32 member indices. The
    /// members of all lists must partition the postings: each index from 0 to embeddingCount - 1
    /// appears exactly once.
    /// </summary>
    private static class Ivf
    {
        public static Result TryWrite(Stream stream, int dimensions, int embeddingCount, GraphIvfInvertedListsSnapshot? lists)
        {
            if (lists is null)
            {
                stream.WriteByte(0);
                return Result.Success();
            }

            // With no postings there is nothing to assign, so only an empty set of lists is
            // accepted.
            if (embeddingCount == 0 && lists.Lists.Length != 0)
            {
                return Result.Error(GraphErrors.Format("Empty IVF embeddings cannot carry inverted lists."));
            }

            stream.WriteByte(1);

            Span<byte> scratch = stackalloc byte[8];
            BinaryPrimitives.WriteUInt32LittleEndian(scratch, (uint)lists.Lists.Length);
            stream.Write(scratch[..4]);

            // assigned records which posting positions have already been claimed. Example with 3
            // postings: lists {0, 2} and {1} pass; {0} and {0, 1} fail as a duplicate; {0, 1}
            // alone fails because 2 is unassigned.
            bool[] assigned = embeddingCount == 0 ? [] : new bool[embeddingCount];
            foreach (GraphIvfListSnapshot list in lists.Lists)
            {
                if (list.Centroid.Length != dimensions)
                {
                    return Result.Error(GraphErrors.Format($"IVF centroid length {list.Centroid.Length} ≠ dimensions {dimensions}."));
                }

                foreach (float component in list.Centroid)
                {
                    BinaryPrimitives.WriteSingleLittleEndian(scratch, component);
                    stream.Write(scratch[..4]);
                }

                BinaryPrimitives.WriteUInt32LittleEndian(scratch, (uint)list.MemberIndices.Length);
                stream.Write(scratch[..4]);

                foreach (int memberIndex in list.MemberIndices)
                {
                    if (memberIndex < 0 || memberIndex >= embeddingCount)
                    {
                        return Result.Error(GraphErrors.Format($"IVF member index {memberIndex} out of range."));
                    }

                    if (assigned[memberIndex])
                    {
                        return Result.Error(GraphErrors.Format($"IVF member index {memberIndex} assigned more than once."));
                    }

                    assigned[memberIndex] = true;
                    BinaryPrimitives.WriteUInt32LittleEndian(scratch, (uint)memberIndex);
                    stream.Write(scratch[..4]);
                }
            }

            // This runs after every list has been written, so an unassigned posting is reported
            // only once range and duplicate errors are ruled out.
            for (int index = 0; index < assigned.Length; index++)
            {
                if (!assigned[index])
                {
                    return Result.Error(GraphErrors.Format($"IVF posting index {index} is not assigned to any list."));
                }
            }

            return Result.Success();
        }

        /// <summary>
        /// Follows TryWrite's layout and applies the same range, duplicate and coverage checks to
        /// every member it reads.
        /// </summary>
        public static Result<GraphIvfInvertedListsSnapshot?> TryRead(ReadOnlySpan<byte> source, ref int offset, int dimensions, int embeddingCount)
        {
            if (offset >= source.Length)
            {
                return Result.Error<GraphIvfInvertedListsSnapshot?>(GraphErrors.Format("Vector region IVF lists flag truncated."));
            }

            byte flag = source[offset];
            offset += 1;
            if (flag == 0)
            {
                return Result.Success<GraphIvfInvertedListsSnapshot?>(null);
            }

            if (flag != 1)
            {
                return Result.Error<GraphIvfInvertedListsSnapshot?>(GraphErrors.Format($"Unsupported IVF lists flag '{flag}'."));
            }

            if (offset + 4 > source.Length)
            {
                return Result.Error<GraphIvfInvertedListsSnapshot?>(GraphErrors.Format("Vector region IVF list count truncated."));
            }

            uint nlist = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(offset, 4));
            offset += 4;
            // Every list needs at least its 4-byte member count, so more lists than the remaining
            // bytes divided by 4 cannot fit. This bounds nlist before it sizes the builder; for
            // example, 40 bytes left allows at most 10 lists.
            if (nlist > (source.Length - offset) / 4)
            {
                return Result.Error<GraphIvfInvertedListsSnapshot?>(GraphErrors.Format("Vector region IVF list count invalid."));
            }

            ImmutableArray<GraphIvfListSnapshot>.Builder listsBuilder = ImmutableArray.CreateBuilder<GraphIvfListSnapshot>((int)nlist);
            bool[] assigned = embeddingCount == 0 ? [] : new bool[embeddingCount];
            for (uint listIndex = 0; listIndex < nlist; listIndex++)
            {
                long centroidBytes = 4L * dimensions;
                // This check also reserves the 4-byte member count, so the centroid and count
                // reads below need no separate checks.
                if (centroidBytes < 0 || offset + centroidBytes + 4 > source.Length)
                {
                    return Result.Error<GraphIvfInvertedListsSnapshot?>(GraphErrors.Format("Vector region IVF centroid truncated."));
                }

                float[] centroid = new float[dimensions];
                for (int index = 0; index < dimensions; index++)
                {
                    centroid[index] = BinaryPrimitives.ReadSingleLittleEndian(source.Slice(offset, 4));
                    offset += 4;
                }

                uint memberCount = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(offset, 4));
                offset += 4;
                long memberBytes = memberCount * 4L;
                if (memberBytes < 0 || offset + memberBytes > source.Length)
                {
                    return Result.Error<GraphIvfInvertedListsSnapshot?>(GraphErrors.Format("Vector region IVF members truncated."));
                }

                ImmutableArray<int>.Builder members = ImmutableArray.CreateBuilder<int>((int)memberCount);
                for (uint memberIndex = 0; memberIndex < memberCount; memberIndex++)
                {
                    // Values above int.MaxValue turn negative in the cast and fail the < 0 test.
                    // With zero postings every member is out of range, so only empty lists decode.
                    int member = (int)BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(offset, 4));
                    offset += 4;
                    if (member < 0 || member >= embeddingCount)
                    {
                        return Result.Error<GraphIvfInvertedListsSnapshot?>(GraphErrors.Format($"IVF member index {member} out of range."));
                    }

                    if (assigned[member])
                    {
                        return Result.Error<GraphIvfInvertedListsSnapshot?>(GraphErrors.Format($"IVF member index {member} assigned more than once."));
                    }

                    assigned[member] = true;
                    members.Add(member);
                }

                listsBuilder.Add(new GraphIvfListSnapshot(centroid, members.ToImmutable()));
            }

            for (int index = 0; index < assigned.Length; index++)
            {
                if (!assigned[index])
                {
                    return Result.Error<GraphIvfInvertedListsSnapshot?>(GraphErrors.Format($"IVF posting index {index} is not assigned to any list."));
                }
            }

            return Result.Success<GraphIvfInvertedListsSnapshot?>(new GraphIvfInvertedListsSnapshot(listsBuilder.ToImmutable()));
        }
    }

    /// <summary>
    /// The PQ trailer is a flag byte, 0 for none, 1 for plain or 2 for residual. It is followed by
    /// uint16 subspaces, uint16 codebook size, the codebook floats and one byte code per subspace
    /// per posting.
    /// </summary>
    private static class Pq
    {
        public static Result TryWrite(Stream stream, int dimensions, int embeddingCount, GraphPqSnapshot? pq)
        {
            if (pq is null)
            {
                stream.WriteByte(0);
                return Result.Success();
            }

            // Each subspace covers dimensions / Subspaces components, so the count must divide
            // dimensions exactly.
            if (pq.Subspaces < 1 || (dimensions % pq.Subspaces) != 0)
            {
                return Result.Error(GraphErrors.Format("PQ subspaces must divide dimensions."));
            }

            // Codes are single bytes, so at most 256 centroids per subspace can be addressed, with
            // codes 0 to 255.
            if (pq.CodebookSize < 1 || pq.CodebookSize > 256)
            {
                return Result.Error(GraphErrors.Format("PQ codebook size out of range."));
            }

            int subspaceDimension = dimensions / pq.Subspaces;
            // The codebooks hold Subspaces × CodebookSize centroids of subspaceDimension floats
            // each, which is CodebookSize × dimensions floats; with no postings they must be
            // empty. Example: dimensions 8, 4 subspaces and size 256 give subspaceDimension 2 and
            // 4 × 256 × 2 = 2048 floats.
            int expectedCodebooks = embeddingCount == 0 ? 0 : pq.Subspaces * pq.CodebookSize * subspaceDimension;
            if (pq.Codebooks.Length != expectedCodebooks)
            {
                return Result.Error(GraphErrors.Format($"PQ codebook length {pq.Codebooks.Length} ≠ expected {expectedCodebooks}."));
            }

            // There is one code per subspace per posting, so 10 postings with 4 subspaces need 40
            // codes.
            int expectedCodes = embeddingCount * pq.Subspaces;
            if (pq.Codes.Length != expectedCodes)
            {
                return Result.Error(GraphErrors.Format($"PQ codes length {pq.Codes.Length} ≠ expected {expectedCodes}."));
            }

            stream.WriteByte(pq.Residual ? (byte)2 : (byte)1);

            Span<byte> scratch = stackalloc byte[8];
            BinaryPrimitives.WriteUInt16LittleEndian(scratch, (ushort)pq.Subspaces);
            stream.Write(scratch[..2]);
            BinaryPrimitives.WriteUInt16LittleEndian(scratch, (ushort)pq.CodebookSize);
            stream.Write(scratch[..2]);

            foreach (float component in pq.Codebooks)
            {
                BinaryPrimitives.WriteSingleLittleEndian(scratch, component);
                stream.Write(scratch[..4]);
            }

            // Codes are range-checked as they are written. A bad code fails the encode after
            // earlier bytes are already in the stream, and TryEncode then discards that stream.
            foreach (byte code in pq.Codes)
            {
                if (code >= pq.CodebookSize)
                {
                    return Result.Error(GraphErrors.Format($"PQ code {code} out of range for codebook."));
                }

                stream.WriteByte(code);
            }

            return Result.Success();
        }

        /// <summary>
        /// Follows TryWrite's layout and checks subspaces, codebook size, lengths and every code
        /// again; residual comes only from the flag value.
        /// </summary>
        public static Result<GraphPqSnapshot?> TryRead(ReadOnlySpan<byte> source, ref int offset, int dimensions, int embeddingCount)
        {
            if (offset >= source.Length)
            {
                return Result.Error<GraphPqSnapshot?>(GraphErrors.Format("Vector region PQ flag truncated."));
            }

            byte flag = source[offset];
            offset += 1;
            if (flag == 0)
            {
                return Result.Success<GraphPqSnapshot?>(null);
            }

            if (flag != 1 && flag != 2)
            {
                return Result.Error<GraphPqSnapshot?>(GraphErrors.Format($"Unsupported PQ flag '{flag}'."));
            }

            bool residual = flag == 2;

            // The header is four bytes: uint16 subspaces, then uint16 codebook size.
            if (offset + 4 > source.Length)
            {
                return Result.Error<GraphPqSnapshot?>(GraphErrors.Format("Vector region PQ header truncated."));
            }

            int subspaces = BinaryPrimitives.ReadUInt16LittleEndian(source.Slice(offset, 2));
            offset += 2;
            int codebookSize = BinaryPrimitives.ReadUInt16LittleEndian(source.Slice(offset, 2));
            offset += 2;

            if (subspaces < 1 || (dimensions % subspaces) != 0)
            {
                return Result.Error<GraphPqSnapshot?>(GraphErrors.Format("PQ subspaces must divide dimensions."));
            }

            if (codebookSize < 1 || codebookSize > 256)
            {
                return Result.Error<GraphPqSnapshot?>(GraphErrors.Format("PQ codebook size out of range."));
            }

            int subspaceDimension = dimensions / subspaces;
            // Uses the same formula as TryWrite, including the empty codebook when there are no
            // postings.
            int codebookCount = embeddingCount == 0 ? 0 : subspaces * codebookSize * subspaceDimension;
            long codebookBytes = codebookCount * 4L;
            if (codebookBytes < 0 || offset + codebookBytes > source.Length)
            {
                return Result.Error<GraphPqSnapshot?>(GraphErrors.Format("Vector region PQ codebooks truncated."));
            }

            ImmutableArray<float>.Builder codebooks = ImmutableArray.CreateBuilder<float>(codebookCount);
            for (int index = 0; index < codebookCount; index++)
            {
                codebooks.Add(BinaryPrimitives.ReadSingleLittleEndian(source.Slice(offset, 4)));
                offset += 4;
            }

            // Example: 10 postings with 4 subspaces read 40 code bytes.
            int codeBytes = embeddingCount * subspaces;
            if (offset + codeBytes > source.Length)
            {
                return Result.Error<GraphPqSnapshot?>(GraphErrors.Format("Vector region PQ codes truncated."));
            }

            ImmutableArray<byte>.Builder codes = ImmutableArray.CreateBuilder<byte>(codeBytes);
            for (int index = 0; index < codeBytes; index++)
            {
                byte code = source[offset];
                offset += 1;
                if (code >= codebookSize)
                {
                    return Result.Error<GraphPqSnapshot?>(GraphErrors.Format($"PQ code {code} out of range for codebook."));
                }

                codes.Add(code);
            }

            return Result.Success<GraphPqSnapshot?>(new GraphPqSnapshot(subspaces, codebookSize, codebooks.ToImmutable(), codes.ToImmutable(), residual));
        }
    }

    /// <summary>
    /// The HNSW trailer is a flag byte, 0 for none or 1, then int32 entry point and int32 max
    /// level. After that comes one record per posting: a uint16 level from 0 to 16 and, for each
    /// layer from 0 to level, a uint16 neighbor count followed by uint32 neighbor indices.
    /// </summary>
    private static class Topology
    {
        public static Result TryWrite(Stream stream, int embeddingCount, GraphHnswTopologySnapshot? topology)
        {
            if (topology is null)
            {
                stream.WriteByte(0);
                return Result.Success();
            }

            // Nodes match postings by position, one node per posting, so the reader can loop
            // embeddingCount times without a stored node count.
            if (topology.Nodes.Length != embeddingCount)
            {
                return Result.Error(GraphErrors.Format($"HNSW topology node count {topology.Nodes.Length} ≠ embeddings {embeddingCount}."));
            }

            stream.WriteByte(1);

            Span<byte> scratch = stackalloc byte[8];
            BinaryPrimitives.WriteInt32LittleEndian(scratch, topology.EntryPoint);
            stream.Write(scratch[..4]);
            BinaryPrimitives.WriteInt32LittleEndian(scratch, topology.MaxLevel);
            stream.Write(scratch[..4]);

            foreach (GraphHnswNodeTopology node in topology.Nodes)
            {
                if (node.Level < 0 || node.Level > 16)
                {
                    return Result.Error(GraphErrors.Format($"HNSW node level {node.Level} out of range."));
                }

                // Layers 0 through Level each need a list, hence Level + 1 entries. Example: a
                // level-1 node with 3 neighbors on layer 0 and 1 on layer 1 takes 2 + (2 + 12) +
                // (2 + 4) = 22 bytes.
                if (node.NeighborsByLevel.Length != node.Level + 1)
                {
                    return Result.Error(GraphErrors.Format("HNSW neighbors-by-level length must be Level + 1."));
                }

                BinaryPrimitives.WriteUInt16LittleEndian(scratch, (ushort)node.Level);
                stream.Write(scratch[..2]);

                for (int layer = 0; layer <= node.Level; layer++)
                {
                    ImmutableArray<int> neighbors = node.NeighborsByLevel[layer];
                    // The count is stored as uint16, so longer lists cannot be represented.
                    if (neighbors.Length > ushort.MaxValue)
                    {
                        return Result.Error(GraphErrors.Format("HNSW neighbor list exceeds uint16 length."));
                    }

                    BinaryPrimitives.WriteUInt16LittleEndian(scratch, (ushort)neighbors.Length);
                    stream.Write(scratch[..2]);
                    foreach (int neighbor in neighbors)
                    {
                        // Neighbors are positions in the posting list, not vertex ids.
                        if (neighbor < 0 || neighbor >= embeddingCount)
                        {
                            return Result.Error(GraphErrors.Format($"HNSW neighbor index {neighbor} out of range."));
                        }

                        BinaryPrimitives.WriteUInt32LittleEndian(scratch, (uint)neighbor);
                        stream.Write(scratch[..4]);
                    }
                }
            }

            return Result.Success();
        }

        /// <summary>
        /// Reads exactly embeddingCount node records. The node count is not stored, so this depends
        /// on the posting count decoded before it.
        /// </summary>
        public static Result<GraphHnswTopologySnapshot?> TryRead(ReadOnlySpan<byte> source, ref int offset, int embeddingCount)
        {
            if (offset >= source.Length)
            {
                return Result.Error<GraphHnswTopologySnapshot?>(GraphErrors.Format("Vector region HNSW topology flag truncated."));
            }

            byte flag = source[offset];
            offset += 1;
            if (flag == 0)
            {
                return Result.Success<GraphHnswTopologySnapshot?>(null);
            }

            if (flag != 1)
            {
                return Result.Error<GraphHnswTopologySnapshot?>(GraphErrors.Format($"Unsupported HNSW topology flag '{flag}'."));
            }

            // Entry point and max level are copied into the snapshot as read.
            if (offset + 8 > source.Length)
            {
                return Result.Error<GraphHnswTopologySnapshot?>(GraphErrors.Format("Vector region HNSW topology header truncated."));
            }

            int entryPoint = BinaryPrimitives.ReadInt32LittleEndian(source.Slice(offset, 4));
            offset += 4;
            int maxLevel = BinaryPrimitives.ReadInt32LittleEndian(source.Slice(offset, 4));
            offset += 4;

            ImmutableArray<GraphHnswNodeTopology>.Builder nodes = ImmutableArray.CreateBuilder<GraphHnswNodeTopology>(embeddingCount);
            for (int index = 0; index < embeddingCount; index++)
            {
                if (offset + 2 > source.Length)
                {
                    return Result.Error<GraphHnswTopologySnapshot?>(GraphErrors.Format("Vector region HNSW node level truncated."));
                }

                int level = BinaryPrimitives.ReadUInt16LittleEndian(source.Slice(offset, 2));
                offset += 2;
                // level is read as uint16, so it cannot be negative; only the upper bound of 16
                // needs checking.
                if (level > 16)
                {
                    return Result.Error<GraphHnswTopologySnapshot?>(GraphErrors.Format($"HNSW node level {level} out of range."));
                }

                ImmutableArray<ImmutableArray<int>>.Builder layers = ImmutableArray.CreateBuilder<ImmutableArray<int>>(level + 1);
                for (int layer = 0; layer <= level; layer++)
                {
                    if (offset + 2 > source.Length)
                    {
                        return Result.Error<GraphHnswTopologySnapshot?>(GraphErrors.Format("Vector region HNSW neighbor count truncated."));
                    }

                    ushort neighborCount = BinaryPrimitives.ReadUInt16LittleEndian(source.Slice(offset, 2));
                    offset += 2;
                    // Checked once per layer, so the neighbor loop needs no bounds test for each
                    // value.
                    long neighborBytes = neighborCount * 4L;
                    if (neighborBytes < 0 || offset + neighborBytes > source.Length)
                    {
                        return Result.Error<GraphHnswTopologySnapshot?>(GraphErrors.Format("Vector region HNSW neighbors truncated."));
                    }

                    ImmutableArray<int>.Builder neighbors = ImmutableArray.CreateBuilder<int>(neighborCount);
                    for (int neighborIndex = 0; neighborIndex < neighborCount; neighborIndex++)
                    {
                        int neighbor = (int)BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(offset, 4));
                        offset += 4;
                        neighbors.Add(neighbor);
                    }

                    layers.Add(neighbors.ToImmutable());
                }

                nodes.Add(new GraphHnswNodeTopology(level, layers.ToImmutable()));
            }

            return Result.Success<GraphHnswTopologySnapshot?>(new GraphHnswTopologySnapshot(entryPoint, maxLevel, nodes.ToImmutable()));
        }
    }
}
