/*
 * Checks that GraphGeoRegionCodec round-trips per-vertex bounding boxes with or without WKB
 * geometry, and that the older layout without magic or WKB still decodes. Encode and decode must
 * both refuse NaN or inverted bounds, and decode must refuse a short WKB payload or extra bytes.
 * Body gives a 65-byte unwrapped region that the tests cut or patch at the offsets listed in its
 * comment.
 */
using System.Buffers.Binary;
using LorrovexWire;
using PelraNor.Format;
using PelraNor.Geo;
using static PelraNor.Format.GraphGeoRegionCodec;

namespace PelraNor.Tests;

public class GraphGeoRegionCodecTests
{
    private static readonly GraphGeoIndexDescriptor Descriptor = new("L", "P");

    private static IndexPostings Index(params VertexEnvelope[] envelopes) => new(Descriptor, [.. envelopes]);

    /// <summary>
    /// Unwrapped body of one posting: "GEO2", index count, "L", "P", posting count, vertex id at 18,
    /// the four bounds at 26, WKB length at 58 and 3 WKB bytes.
    /// </summary>
    private static byte[] Body() =>
        GraphRegionEnvelope.TryUnwrapOrLegacy(
            TryEncode([Index(new VertexEnvelope(7, new LorrovexEnvelope(0, 1, 0, 1), [1, 2, 3]))]).Ok()).Ok().ToArray();

    [Fact]
    public void Envelopes_with_and_without_wkb_round_trip()
    {
        var point = new VertexEnvelope(7, new LorrovexEnvelope(2, 2, 3, 3));
        var box = new VertexEnvelope(9, new LorrovexEnvelope(-1, 4, 0.5, 8), [1, 2, 3]);

        var index = Assert.Single(TryDecode(TryEncode([Index(point, box)]).Ok()).Ok());

        Assert.Equal(Descriptor, index.Descriptor);
        Assert.Equal([(7UL, point.Envelope), (9UL, box.Envelope)], index.Envelopes.Select(e => (e.VertexId, e.Envelope)));
        Assert.Empty(index.Envelopes[0].GeometryWkb);
        Assert.Equal(new byte[] { 1, 2, 3 }, index.Envelopes[1].GeometryWkb);
    }

    [Fact]
    public void Older_layout_reads_without_wkb()
    {
        // The older layout has no magic and no WKB length or bytes.
        var posting = Assert.Single(Assert.Single(TryDecode(Body()[4..58]).Ok()).Envelopes);

        Assert.Equal((7UL, new LorrovexEnvelope(0, 1, 0, 1)), (posting.VertexId, posting.Envelope));
        Assert.Empty(posting.GeometryWkb);
    }

    [Theory]
    [InlineData(double.NaN, 1, 0, 1)]
    [InlineData(0, 1, 0, double.NaN)]
    [InlineData(2, 1, 0, 1)]
    [InlineData(0, 1, 2, 1)]
    public void Invalid_bounds_are_refused_on_encode_and_decode(double minX, double maxX, double minY, double maxY)
    {
        var bad = new LorrovexEnvelope(minX, maxX, minY, maxY);
        var body = Body();
        // The bounds are written in MinX, MaxX, MinY, MaxY order at 26, 34, 42 and 50. Each case
        // is either a NaN or a minimum above its maximum, on X or on Y.
        double[] bounds = [minX, maxX, minY, maxY];
        for (var i = 0; i < 4; i++)
        {
            BinaryPrimitives.WriteDoubleLittleEndian(body.AsSpan(26 + (8 * i)), bounds[i]);
        }

        Assert.Contains("invalid envelope bounds", TryEncode([Index(new VertexEnvelope(7, bad))]).Fails());
        Assert.Contains("invalid envelope bounds", TryDecode(body).Fails());
    }

    [Fact]
    public void Decode_refuses_a_truncated_wkb_and_trailing_bytes()
    {
        // Dropping the last byte leaves two of the three WKB bytes that the length promises.
        Assert.Contains("WKB payload truncated", TryDecode(Body()[..^1]).Fails());
        Assert.Contains("trailing bytes", TryDecode([.. Body(), 0]).Fails());
    }
}
