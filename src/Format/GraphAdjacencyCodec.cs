using System;
using System.Buffers.Binary;
using System.Collections.Immutable;
using PelraNor.Model;
using Robotico.Result;

namespace PelraNor.Format;

/// <summary>
/// CSR adjacency binary decode helpers for the adjacency region.
/// </summary>
internal static class GraphAdjacencyCodec
{
    /// <summary>
    /// Decodes a complete adjacency region payload into an immutable table.
    /// </summary>
    /// <param name="source">
    /// Region bytes starting after the region length prefix.
    /// </param>
    /// <param name="catalog">
    /// Optional catalog used to validate vertex label and edge type ids.
    /// </param>
    /// <returns>
    /// Decoded adjacency table on success.
    /// </returns>
    public static Result<GraphAdjacencyTable> TryDecode(ReadOnlySpan<byte> source, GraphCatalog? catalog)
    {
        // The region opens with two 8-byte counts, vertex count and then edge count, before any
        // variable-length data.
        if (source.Length < 16)
        {
            return Result.Error<GraphAdjacencyTable>(
                GraphErrors.Format("Adjacency region truncated (counts)."));
        }

        var vertexCountLong = BinaryPrimitives.ReadUInt64LittleEndian(source[..8]);
        var edgeCountLong = BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(8, 8));

        // Both counts must fit in int because they size managed arrays and span slices below.
        if (vertexCountLong > int.MaxValue || edgeCountLong > int.MaxValue)
        {
            return Result.Error<GraphAdjacencyTable>(
                GraphErrors.Format("Adjacency counts exceed supported host limits."));
        }

        var vertexCount = (int)vertexCountLong;
        var edgeCount = (int)edgeCountLong;
        // The arithmetic is done in long so that large counts cannot overflow; with 3 vertices and
        // 5 edges the fixed part is 16 + 32 + 60 = 108 bytes.
        var offsetBytes = (vertexCount + 1L) * 8L;
        var edgeBytes = edgeCount * 12L;
        // Label lists follow the edges and have variable length, so they are checked one at a time
        // later rather than here.
        if (16L + offsetBytes + edgeBytes > source.Length)
        {
            return Result.Error<GraphAdjacencyTable>(
                GraphErrors.Format("Adjacency region truncated (offsets/edges)."));
        }

        var cursor = 16;
        var offsets = new ulong[vertexCount + 1];
        for (var index = 0; index <= vertexCount; index++)
        {
            offsets[index] = BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(cursor, 8));
            cursor += 8;
        }

        // CSR requires the first offset to be 0 and the last to equal the edge count, so vertex v
        // owns the edges from offsets[v] up to offsets[v + 1].
        if (offsets[0] != 0UL || offsets[vertexCount] != edgeCountLong)
        {
            return Result.Error<GraphAdjacencyTable>(
                GraphErrors.Format("CSR offsets must start at 0 and end at edge_count."));
        }

        // With the bounds already fixed at 0 and the edge count, a non-decreasing sequence keeps
        // every offset inside the edge range.
        for (var index = 1; index <= vertexCount; index++)
        {
            if (offsets[index] < offsets[index - 1])
            {
                return Result.Error<GraphAdjacencyTable>(
                    GraphErrors.Format("CSR offsets must be non-decreasing."));
            }
        }

        var targets = new ulong[edgeCount];
        var edgeTypes = new uint[edgeCount];
        for (var index = 0; index < edgeCount; index++)
        {
            var target = BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(cursor, 8));
            cursor += 8;
            var edgeTypeId = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(cursor, 4));
            cursor += 4;

            // Every target must name an existing vertex; with zero vertices, any edge fails here.
            if (target >= (ulong)vertexCount)
            {
                return Result.Error<GraphAdjacencyTable>(
                    GraphErrors.Format($"Edge target {target} out of range."));
            }

            // Catalog checks run only when a catalog is given; without one, any 32-bit type id or
            // label id is accepted.
            if (catalog is not null && edgeTypeId >= (uint)catalog.EdgeTypes.Length)
            {
                return Result.Error<GraphAdjacencyTable>(
                    GraphErrors.Format($"Edge type id {edgeTypeId} missing from catalog."));
            }

            targets[index] = target;
            edgeTypes[index] = edgeTypeId;
        }

        var labelsBuilder = ImmutableArray.CreateBuilder<ImmutableArray<GraphLabelId>>(vertexCount);
        for (var vertex = 0; vertex < vertexCount; vertex++)
        {
            // Each vertex carries a two-byte count followed by that many four-byte label ids, in
            // vertex order.
            if (cursor + 2 > source.Length)
            {
                return Result.Error<GraphAdjacencyTable>(
                    GraphErrors.Format("Adjacency vertex labels truncated."));
            }

            var labelCount = BinaryPrimitives.ReadUInt16LittleEndian(source.Slice(cursor, 2));
            cursor += 2;
            // The product is at most 65535 × 4, so it cannot overflow int.
            if (cursor + (labelCount * 4) > source.Length)
            {
                return Result.Error<GraphAdjacencyTable>(
                    GraphErrors.Format("Adjacency vertex label ids truncated."));
            }

            var labelIds = ImmutableArray.CreateBuilder<GraphLabelId>(labelCount);
            for (var labelIndex = 0; labelIndex < labelCount; labelIndex++)
            {
                var labelId = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(cursor, 4));
                cursor += 4;
                if (catalog is not null && labelId >= (uint)catalog.Labels.Length)
                {
                    return Result.Error<GraphAdjacencyTable>(
                        GraphErrors.Format($"Label id {labelId} missing from catalog."));
                }

                labelIds.Add(new GraphLabelId(labelId));
            }

            labelsBuilder.Add(labelIds.ToImmutable());
        }

        // The region must be used exactly, so extra bytes after the last label list are an error
        // rather than being ignored.
        if (cursor != source.Length)
        {
            return Result.Error<GraphAdjacencyTable>(
                GraphErrors.Format("Adjacency region has trailing bytes."));
        }

        return Result.Success(
            new GraphAdjacencyTable(
                (ulong)vertexCount,
                edgeCountLong,
                offsets.ToImmutableArray(),
                targets.ToImmutableArray(),
                edgeTypes.ToImmutableArray(),
                labelsBuilder.ToImmutable()));
    }
}

/// <summary>
/// Immutable decoded directed adjacency snapshot.
/// </summary>
/// <param name="vertexCount">
/// Number of vertices; valid vertex ids are <c>0</c> through <c>VertexCount - 1</c>.
/// </param>
/// <param name="edgeCount">
/// Number of directed edges stored in the CSR payload.
/// </param>
/// <param name="offsets">
/// CSR offsets array with length <c>VertexCount + 1</c>.
/// </param>
/// <param name="targets">
/// Target vertex ids with length <c>edgeCount</c>.
/// </param>
/// <param name="edgeTypeIds">
/// Edge type catalog ids with length <c>edgeCount</c>.
/// </param>
/// <param name="vertexLabels">
/// Per-vertex label id lists with length <c>VertexCount</c>.
/// </param>
public sealed class GraphAdjacencyTable(
    ulong vertexCount,
    ulong edgeCount,
    ImmutableArray<ulong> offsets,
    ImmutableArray<ulong> targets,
    ImmutableArray<uint> edgeTypeIds,
    ImmutableArray<ImmutableArray<GraphLabelId>> vertexLabels)
{
    /// <summary>
    /// Number of vertices in the serialized graph.
    /// </summary>
    public ulong VertexCount { get; } = vertexCount;

    /// <summary>
    /// Number of directed edges in the serialized graph.
    /// </summary>
    public ulong EdgeCount { get; } = edgeCount;

    /// <summary>
    /// CSR offsets with <c>VertexCount + 1</c> entries.
    /// </summary>
    public ImmutableArray<ulong> Offsets { get; } = offsets;

    /// <summary>
    /// CSR targets with <see cref="EdgeCount"/> entries.
    /// </summary>
    public ImmutableArray<ulong> Targets { get; } = targets;

    /// <summary>
    /// Per-edge schema edge type ids aligned with <see cref="Targets"/>.
    /// </summary>
    public ImmutableArray<uint> EdgeTypeIds { get; } = edgeTypeIds;

    /// <summary>
    /// Per-vertex schema label ids aligned with the vertex id range.
    /// </summary>
    public ImmutableArray<ImmutableArray<GraphLabelId>> VertexLabels { get; } = vertexLabels;
}
