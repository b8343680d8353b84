/*
 * Checks that GraphAdjacencyCodec decodes a compressed-sparse-row region into edge offsets, edge
 * targets, edge-type ids and per-vertex label ids, and that it refuses each kind of malformed
 * region. Region writes the bytes by hand with BinaryWriter, which is little-endian, and its
 * optional arguments spoil one field at a time. Ids are checked against the catalog only when one
 * is passed.
 */
using PelraNor.Format;
using PelraNor.Model;

namespace PelraNor.Tests;

public class GraphAdjacencyCodecTests
{
    /// <summary>
    /// Label ids are Person 0 and City 1, and edge type ids are KNOWS 0 and LIVES_IN 1, so 2 is the
    /// first missing id of each.
    /// </summary>
    private static readonly GraphCatalog Catalog = new(["Person", "City"], ["KNOWS", "LIVES_IN"]);

    /// <summary>
    /// 3 vertices: 0 knows 1 and lives in 2, 2 knows 0; labels [Person], [], [City, Person].
    /// </summary>
    private static byte[] Region(
        ulong[]? offsets = null,
        ulong target = 2,
        uint edgeType = 1,
        uint label = 1,
        ulong vertexCount = 3)
    {
        // Layout: the vertex and edge counts as uint64, then one uint64 offset per vertex plus
        // one, then each edge as a uint64 target and a uint32 type id, then for each vertex a
        // uint16 label count followed by that many uint32 ids. The defaults give 16 + 32 + 36 + 18
        // = 102 bytes.
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write(vertexCount);
        writer.Write(3UL);
        // Vertex i owns the edges in [offsets[i], offsets[i+1]): vertex 0 has edges 0 and 1,
        // vertex 1 has none, and vertex 2 has edge 2. The offsets do not follow the vertexCount
        // argument.
        foreach (var offset in offsets ?? [0, 2, 2, 3])
        {
            writer.Write(offset);
        }

        (ulong Target, uint Type)[] edges = [(1, 0), (target, edgeType), (0, 0)];
        foreach (var edge in edges)
        {
            writer.Write(edge.Target);
            writer.Write(edge.Type);
        }

        uint[][] labels = [[0], [], [label, 0]];
        foreach (var ids in labels)
        {
            writer.Write((ushort)ids.Length);
            Array.ForEach(ids, writer.Write);
        }

        writer.Flush();
        return stream.ToArray();
    }

    [Fact]
    public void Csr_region_decodes_to_offsets_targets_edge_types_and_labels()
    {
        var table = GraphAdjacencyCodec.TryDecode(Region(), Catalog).Ok();

        Assert.Equal((3UL, 3UL), (table.VertexCount, table.EdgeCount));
        Assert.Equal(new ulong[] { 0, 2, 2, 3 }, table.Offsets);
        Assert.Equal(new ulong[] { 1, 2, 0 }, table.Targets);
        Assert.Equal(new uint[] { 0, 1, 0 }, table.EdgeTypeIds);
        Assert.Equal(
            new[] { new[] { 0u }, [], [1u, 0u] },
            table.VertexLabels.Select(ids => ids.Select(id => id.Value).ToArray()));
    }

    [Fact]
    public void Without_a_catalog_any_edge_type_and_label_id_passes()
    {
        var table = GraphAdjacencyCodec.TryDecode(Region(edgeType: 9, label: 9), null).Ok();

        Assert.Equal(9u, table.EdgeTypeIds[1]);
        Assert.Equal(new GraphLabelId(9), table.VertexLabels[2][0]);
    }

    /// <summary>
    /// Traced on the 102-byte layout: 15 bytes stops inside the counts and 60 stops inside the
    /// edges. ^10 ends just before vertex 2's label count, and ^4 keeps only one of its two label
    /// ids.
    /// </summary>
    public static TheoryData<byte[], string> Broken => new()
    {
        { Region()[..15], "truncated (counts)" },
        { Region(vertexCount: ulong.MaxValue), "exceed supported host limits" },
        { Region()[..60], "truncated (offsets/edges)" },
        { Region(offsets: [1, 2, 2, 3]), "must start at 0 and end at edge_count" },
        { Region(offsets: [0, 2, 2, 2]), "must start at 0 and end at edge_count" },
        { Region(offsets: [0, 2, 1, 3]), "non-decreasing" },
        { Region(target: 3), "Edge target 3 out of range" },
        { Region(edgeType: 2), "Edge type id 2 missing" },
        { Region(label: 2), "Label id 2 missing" },
        { Region()[..^10], "labels truncated" },
        { Region()[..^4], "label ids truncated" },
        { [.. Region(), 0], "trailing bytes" },
    };

    [Theory]
    [MemberData(nameof(Broken))]
    public void Decode_refuses_a_broken_region(byte[] region, string expected)
    {
        Assert.Contains(expected, GraphAdjacencyCodec.TryDecode(region, Catalog).Fails());
    }
}
