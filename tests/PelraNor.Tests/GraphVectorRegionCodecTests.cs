/*
 * Checks GraphVectorRegionCodec with three indexes over the same three 2-dimensional embeddings:
 * an exact one, an HNSW one with a stored graph topology, and an IVF one with inverted lists and
 * product quantisation. The three must round-trip in one region, and the older VRV2 and magic-less
 * layouts must still decode. Encode must refuse each inconsistency, and decode must refuse bad
 * dimension, metric or kind bytes.
 */
using System.Collections.Immutable;
using PelraNor.Format;
using PelraNor.Vector;
using static PelraNor.Format.GraphVectorRegionCodec;

namespace PelraNor.Tests;

public class GraphVectorRegionCodecTests
{
    private static readonly ImmutableArray<VertexEmbedding> Embeddings =
        [new(10, [1, 0]), new(11, [0, 1]), new(12, [0.5f, 0.5f])];

    private static readonly IndexPostings Exact = new(new GraphVectorIndexDescriptor("L", "e", 2), Embeddings);

    /// <summary>
    /// The topology has entry point 2 and max level 1. Each node has one neighbour list per level
    /// from 0 up to its own level, so node 2 at level 1 has two lists. Neighbour values are posting
    /// indexes 0 to 2.
    /// </summary>
    private static readonly IndexPostings Hnsw = new(
        new GraphVectorIndexDescriptor("L", "h", 2, GraphVectorMetric.L2, GraphVectorIndexKind.Hnsw, new GraphHnswParameters(8, 32, 20)),
        Embeddings,
        Topology: new GraphHnswTopologySnapshot(2, 1, [new(0, [[1, 2]]), new(0, [[0]]), new(1, [[0, 1], []])]));

    /// <summary>
    /// Each posting index 0–2 sits in exactly one list: 0 and 2 under the first centroid, 1 under
    /// the second. The PQ snapshot has 4 codebook floats and 6 codes, each code below the codebook
    /// size of 2.
    /// </summary>
    private static readonly IndexPostings Ivf = new(
        new GraphVectorIndexDescriptor("L", "i", 2, Kind: GraphVectorIndexKind.Ivf, Ivf: new GraphIvfParameters(2, 1), Pq: new GraphPqParameters(2, 2, true)),
        Embeddings,
        IvfLists: new GraphIvfInvertedListsSnapshot([new([1, 0], [0, 2]), new([0, 1], [1])]),
        Pq: new GraphPqSnapshot(2, 2, [0.1f, 0.2f, 0.3f, 0.4f], [0, 1, 1, 0, 1, 1], true));

    /// <summary>
    /// Everything an index holds, as text that compares by value.
    /// </summary>
    private static string Describe(IndexPostings index) => string.Join(" | ",
        index.Descriptor,
        string.Join(",", index.Embeddings.Select(e => $"{e.VertexId}:{string.Join(";", e.Components)}")),
        index.Topology is { } t
            ? $"{t.EntryPoint}/{t.MaxLevel}/" + string.Join(",", t.Nodes.Select(n => n.Level + ":" + string.Join(";", n.NeighborsByLevel.Select(l => string.Join(".", l)))))
            : "-",
        index.IvfLists is { } lists
            ? string.Join(",", lists.Lists.Select(l => string.Join(";", l.Centroid) + ":" + string.Join(";", l.MemberIndices)))
            : "-",
        index.Pq is { } pq ? $"{pq.Subspaces}/{pq.CodebookSize}/{pq.Residual}/{string.Join(";", pq.Codebooks)}/{string.Join(";", pq.Codes)}" : "-");

    /// <summary>
    /// Unwrapped VRV3 body: magic, index count, "L", one-letter property, dimensions at 14, metric at
    /// 18, kind at 19, ..., and the PQ flag last.
    /// </summary>
    private static byte[] Body(IndexPostings index) =>
        GraphRegionEnvelope.TryUnwrapOrLegacy(TryEncode([index]).Ok()).Ok().ToArray();

    [Fact]
    public void Exact_hnsw_and_ivf_with_pq_indexes_round_trip_in_one_region()
    {
        var decoded = TryDecode(TryEncode([Exact, Hnsw, Ivf]).Ok()).Ok();

        // The indexes are compared as Describe text because the records hold ImmutableArray
        // fields. ImmutableArray equality compares the underlying array reference, not the
        // elements.
        Assert.Equal(new[] { Exact, Hnsw, Ivf }.Select(Describe), decoded.Select(Describe));
    }

    [Fact]
    public void Older_vrv2_and_unmarked_regions_still_read()
    {
        // VRV2 is the VRV3 body from the index count on, minus the trailing PQ flag byte. The
        // unmarked form also drops the magic.
        byte[] vrv2 = [.. "VRV2"u8, .. Body(Hnsw)[4..^1]];
        byte[] unmarked = Body(Exact)[4..^1];

        Assert.Equal(Describe(Hnsw), Describe(Assert.Single(TryDecode(vrv2).Ok())));
        Assert.Equal(Describe(Exact), Describe(Assert.Single(TryDecode(unmarked).Ok())));
    }

    [Theory]
    [InlineData("dimensions", "dimensions must be ≥ 1")]
    [InlineData("embedding length", "posting length 2 ≠ dimensions 4")]
    [InlineData("topology nodes", "topology node count 2 ≠ embeddings 3")]
    [InlineData("neighbour", "neighbor index 3 out of range")]
    [InlineData("ivf range", "member index 3 out of range")]
    [InlineData("ivf twice", "member index 2 assigned more than once")]
    [InlineData("ivf missing", "posting index 2 is not assigned")]
    [InlineData("pq subspaces", "subspaces must divide dimensions")]
    [InlineData("pq codebooks", "codebook length 3 ≠ expected 4")]
    [InlineData("pq codes", "codes length 5 ≠ expected 6")]
    [InlineData("pq code", "PQ code 2 out of range")]
    public void Encode_refuses_an_inconsistent_index(string fault, string expected)
    {
        var pq = Ivf.Pq!;
        // Each case breaks one rule of a valid index: 0 dimensions; 4 dimensions against
        // 2-component postings; 2 topology nodes for 3 embeddings; neighbour 3 beyond indexes 0–2;
        // list member 3; index 2 in both lists; index 2 in neither; 3 subspaces not dividing 2
        // dimensions; 3 codebook floats where 4 are expected; 5 codes where 6 are expected; and a
        // last code of 2, equal to the codebook size.
        var index = fault switch
        {
            "dimensions" => Exact with { Descriptor = Exact.Descriptor with { Dimensions = 0 } },
            "embedding length" => Exact with { Descriptor = Exact.Descriptor with { Dimensions = 4 } },
            "topology nodes" => Hnsw with { Topology = Hnsw.Topology! with { Nodes = Hnsw.Topology.Nodes[..2] } },
            "neighbour" => Hnsw with { Topology = Hnsw.Topology! with { Nodes = Hnsw.Topology.Nodes.SetItem(0, new(0, [[3]])) } },
            "ivf range" => Ivf with { IvfLists = new([new([1, 0], [0, 2]), new([0, 1], [1, 3])]) },
            "ivf twice" => Ivf with { IvfLists = new([new([1, 0], [0, 2]), new([0, 1], [1, 2])]) },
            "ivf missing" => Ivf with { IvfLists = new([new([1, 0], [0]), new([0, 1], [1])]) },
            "pq subspaces" => Ivf with { Pq = pq with { Subspaces = 3 } },
            "pq codebooks" => Ivf with { Pq = pq with { Codebooks = pq.Codebooks[..3] } },
            "pq codes" => Ivf with { Pq = pq with { Codes = pq.Codes[..5] } },
            _ => Ivf with { Pq = pq with { Codes = pq.Codes.SetItem(5, 2) } },
        };

        Assert.Contains(expected, TryEncode([index]).Fails());
    }

    [Theory]
    [InlineData(14, 0, "dimensions must be ≥ 1")]
    [InlineData(18, 7, "Unsupported vector metric '7'")]
    [InlineData(19, 7, "Unsupported vector kind '7'")]
    public void Decode_refuses_bad_dimensions_metric_and_kind(int position, byte value, string expected)
    {
        // Body positions: magic 0–3, index count 4–7, "L" 8–10, "e" 11–13, dimensions from 14,
        // metric at 18 and kind at 19. The value 7 is neither a defined metric nor a defined kind.
        var body = Body(Exact);
        body[position] = value;

        Assert.Contains(expected, TryDecode(body).Fails());
    }
}
