/*
 * Checks that GraphIndexPostingsRegionCodec round-trips labels with per-vertex property rows and
 * that an empty label list encodes to zero bytes. Schema validation must accept rows that fit
 * their label's row type and refuse unknown labels and bad rows, and decode must refuse malformed
 * regions.
 */
using LorrovexWire;
using PelraNor.Format;
using PelraNor.Schema;
using static PelraNor.Format.GraphIndexPostingsRegionCodec;

namespace PelraNor.Tests;

public class GraphIndexPostingsRegionCodecTests
{
    /// <summary>
    /// Person rows hold one Int64 column, so a valid row is exactly 8 bytes.
    /// </summary>
    private static readonly GraphSchemaRegistry Registry =
        new([new GraphLabelPropertySchema("Person", new LorrovexTypeDescriptor([LorrovexCellKind.Int64]))]);

    private static LabelPostings Label(string name, params VertexPosting[] vertices) => new(name, [.. vertices]);

    [Fact]
    public void Encoded_postings_decode_to_their_labels_vertex_ids_and_rows()
    {
        var region = TryEncode([Label("Person", new VertexPosting(7, [1, 2, 3]), new VertexPosting(9, [])), Label("City")]).Ok();

        var labels = TryDecode(region).Ok();

        Assert.Equal(["Person", "City"], labels.Select(label => label.LabelName));
        Assert.Equal([7UL, 9UL], labels[0].Vertices.Select(vertex => vertex.VertexId));
        Assert.Equal(new byte[] { 1, 2, 3 }, labels[0].Vertices[0].PropertyRowBody);
        Assert.Empty(labels[0].Vertices[1].PropertyRowBody);
        Assert.Empty(labels[1].Vertices);
    }

    [Fact]
    public void No_labels_encode_as_an_empty_region_that_decodes_empty()
    {
        var region = TryEncode([]).Ok();

        Assert.Empty(region);
        Assert.Empty(TryDecode(region).Ok());
    }

    [Fact]
    public void Validation_passes_rows_of_their_labels_type_and_refuses_unknown_labels_and_bad_rows()
    {
        byte[] row = BitConverter.GetBytes(42L);

        Assert.False(TryValidateAgainstSchema([Label("Person", new VertexPosting(1, row))], Registry).IsError(out _));
        Assert.Contains("'City' is not in the schema registry", TryValidateAgainstSchema([Label("City", new VertexPosting(1, row))], Registry).Fails());
        // Three bytes cannot hold the 8-byte Int64 column.
        Assert.Contains("Row body", TryValidateAgainstSchema([Label("Person", new VertexPosting(1, row[..3]))], Registry).Fails());
    }

    /// <summary>
    /// The one-label region is 26 bytes: count 0–3, "A" 4–6, vertex count 7–10, vertex id 11–18,
    /// row length 19–22 and row 23–25. Setting byte 0 to 100 claims 100 labels. Keeping 20 bytes
    /// cuts into the row length, 25 drops a row byte, and resizing to 27 appends a zero byte.
    /// </summary>
    [Theory]
    [InlineData(0, 100, 26, "label count invalid")]
    [InlineData(-1, 0, 20, "vertex truncated")]
    [InlineData(-1, 0, 25, "property row truncated")]
    [InlineData(-1, 0, 27, "trailing bytes")]
    public void Decode_refuses_a_broken_region(int position, byte value, int length, string expected)
    {
        // 4 label count, 3 label "A", 4 vertex count, 8 vertex id, 4 row length, 3 row bytes.
        var region = TryEncode([Label("A", new VertexPosting(7, [1, 2, 3]))]).Ok();
        Array.Resize(ref region, length);
        if (position >= 0)
        {
            region[position] = value;
        }

        Assert.Contains(expected, TryDecode(region).Fails());
    }
}
