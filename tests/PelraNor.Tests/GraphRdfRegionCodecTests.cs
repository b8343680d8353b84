/*
 * Checks that GraphRdfRegionCodec round-trips quads with IRI, blank-node, typed-literal and
 * language-tagged terms, with and without a graph. Decode must refuse a bad quad count, an unknown
 * term kind and trailing bytes.
 */
using PelraNor.Format;
using PelraNor.Rdf;

namespace PelraNor.Tests;

public class GraphRdfRegionCodecTests
{
    private static readonly RdfQuad[] Quads =
    [
        new(new RdfIri("http://example.org/ada"), new RdfIri("http://example.org/age"),
            new RdfLiteral("36", "http://www.w3.org/2001/XMLSchema#int")),
        new(new RdfBlankNode("b0"), new RdfIri("http://example.org/name"),
            new RdfLiteral("Ada", Language: "en"), new RdfIri("http://example.org/people")),
    ];

    [Fact]
    public void Quads_round_trip_through_the_wal_quad_records()
    {
        var region = GraphRdfRegionCodec.TryEncode(Quads).Ok();

        Assert.Equal(Quads, GraphRdfRegionCodec.TryDecode(region).Ok());
    }

    /// <summary>
    /// Writing 2 at byte 0 leaves the region decodable, so only the added byte trips the check.
    /// Setting byte 3 to 1 gives an invalid quad count, and byte 4 holds the first term's kind.
    /// </summary>
    [Theory]
    [InlineData(3, 1, 0, "quad count invalid")]
    [InlineData(4, 9, 0, "Unknown RDF term kind")]
    [InlineData(0, 2, 1, "trailing bytes")]
    public void Decode_refuses_a_broken_region(int position, byte value, int extra, string expected)
    {
        var region = GraphRdfRegionCodec.TryEncode(Quads).Ok();
        Array.Resize(ref region, region.Length + extra);
        region[position] = value;

        Assert.Contains(expected, GraphRdfRegionCodec.TryDecode(region).Fails());
    }
}
