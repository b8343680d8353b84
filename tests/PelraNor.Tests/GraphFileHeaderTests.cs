/*
 * Checks that GraphFileHeader.WriteV1 and TryParse agree on every header field. It also checks
 * that parsing refuses a buffer under 512 bytes or a header with one damaged field, and that
 * writing throws on a short span or an unsupported layout. The damage cases patch raw bytes at
 * fixed positions, so they also pin where each field sits.
 */
using PelraNor.Format;

namespace PelraNor.Tests;

public class GraphFileHeaderTests
{
    [Fact]
    public void Written_header_reads_back_column_for_column()
    {
        var buffer = new byte[GraphFileHeader.ByteLength];
        // The second argument reads back as PropertyRegionOffset. FormatRevision is not passed yet
        // reads back as 1, and PropertyLayoutPerVertex reads back as 1 in the layout column.
        GraphFileHeader.WriteV1(buffer, 512, 1, 2, 3, 4, 5, 6, 7, GraphFileHeader.PropertyLayoutPerVertex,
            8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20, 21);

        var header = GraphFileHeader.TryParse(buffer).Ok();

        Assert.Equal(
            new ulong[] { 1, 512, 1, 2, 3, 4, 5, 6, 7, 1, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20, 21 },
            new ulong[]
            {
                header.FormatRevision, header.PropertyRegionOffset, header.PropertyRegionByteLength,
                header.VertexCount, header.EdgeCount, header.CatalogRegionOffset, header.CatalogRegionByteLength,
                header.AdjacencyRegionOffset, header.AdjacencyRegionByteLength, header.PropertyLayout,
                header.SchemaRegionOffset, header.SchemaRegionByteLength, header.RdfRegionOffset,
                header.RdfRegionByteLength, header.IndexPostingsRegionOffset, header.IndexPostingsRegionByteLength,
                header.VectorRegionOffset, header.VectorRegionByteLength, header.FullTextRegionOffset,
                header.FullTextRegionByteLength, header.GeoRegionOffset, header.GeoRegionByteLength,
                header.EdgePropertyRegionOffset, header.EdgePropertyRegionByteLength,
            });
        Assert.True(header.HasCatalogRegion && header.HasAdjacencyRegion && header.HasSchemaRegion
            && header.HasRdfRegion && header.HasIndexPostingsRegion && header.HasVectorRegion
            && header.HasFullTextRegion && header.HasGeoRegion && header.HasEdgePropertyRegion);
    }

    /// <summary>
    /// Field positions: magic at 0, format_revision at 10 (2 bytes), header_byte_length at 12 (4
    /// bytes), catalog offset and length at 48 and 56, adjacency offset at 64 and property_layout
    /// at 80 (2 bytes). From 82, an offset and length pair follows every 16 bytes for the schema,
    /// RDF, index postings, vector, full-text, geo and edge-property regions. Each region case sets
    /// only one half of a pair.
    /// </summary>
    [Theory]
    [InlineData(0, 1, (byte)'X', "magic mismatch")]
    [InlineData(10, 2, 2, "format_revision 2")]
    [InlineData(12, 4, 1024, "header_byte_length 1024")]
    [InlineData(80, 2, 2, "property_layout 2")]
    [InlineData(48, 8, 4096, "Catalog region")]
    [InlineData(56, 8, 64, "Catalog region")]
    [InlineData(64, 8, 4096, "Adjacency region")]
    [InlineData(82, 8, 4096, "Schema region")]
    [InlineData(98, 8, 4096, "RDF region")]
    [InlineData(114, 8, 4096, "Index postings region")]
    [InlineData(130, 8, 4096, "Vector region")]
    [InlineData(146, 8, 4096, "Full-text region")]
    [InlineData(162, 8, 4096, "Geo region")]
    [InlineData(178, 8, 4096, "Edge property region")]
    public void Parse_refuses_a_broken_column(int position, int width, long value, string expected)
    {
        var buffer = new byte[GraphFileHeader.ByteLength];
        GraphFileHeader.WriteV1(buffer, 512, 64);
        // BitConverter uses host byte order. On a little-endian host the first width bytes are the
        // low ones, so 1024 at width 4 writes 00 04 00 00 at position 12.
        var bytes = BitConverter.GetBytes(value);
        bytes.AsSpan(0, width).CopyTo(buffer.AsSpan(position));

        Assert.Contains(expected, GraphFileHeader.TryParse(buffer).Fails());
    }

    [Fact]
    public void Parse_refuses_a_buffer_under_512_bytes()
    {
        var buffer = new byte[GraphFileHeader.ByteLength];
        GraphFileHeader.WriteV1(buffer, 512, 64);

        Assert.Contains("truncated", GraphFileHeader.TryParse(buffer.AsSpan(0, 511)).Fails());
    }

    [Fact]
    public void Write_throws_on_a_short_span_and_an_unsupported_layout()
    {
        // xUnit's Assert.Throws matches the exact type, so the short span must throw
        // ArgumentException itself and not a subclass such as ArgumentOutOfRangeException.
        Assert.Throws<ArgumentException>(() => GraphFileHeader.WriteV1(new byte[511], 512, 0));
        Assert.Throws<ArgumentOutOfRangeException>(
            () => GraphFileHeader.WriteV1(new byte[512], 512, 0, propertyLayout: 2));
    }
}
