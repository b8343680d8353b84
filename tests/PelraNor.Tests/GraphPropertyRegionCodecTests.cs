/*
 * Checks that GraphPropertyRegionCodec decodes rows encoded one per vertex into typed Int64,
 * Float64 and Utf8 cells. It also checks that decoding refuses a vertex count that does not match
 * the rows, a cut region, or a row too short for its type.
 */
using System.Text;
using LorrovexWire;
using PelraNor.Format;

namespace PelraNor.Tests;

public class GraphPropertyRegionCodecTests
{
    private static readonly LorrovexTypeDescriptor Type =
        new([LorrovexCellKind.Int64, LorrovexCellKind.Float64, LorrovexCellKind.Utf8]);

    private static byte[] Row(long id, double score, string name)
    {
        var text = Encoding.UTF8.GetBytes(name);
        // Each row is an 8-byte id, an 8-byte score, a uint32 text length and the UTF-8 text, all
        // in host byte order. On little-endian hosts this matches the row body layout.
        return [.. BitConverter.GetBytes(id), .. BitConverter.GetBytes(score), .. BitConverter.GetBytes(text.Length), .. text];
    }

    private static byte[] Region() =>
        GraphPropertyRegionCodec.TryEncodePerVertex([Row(7, 0.5, "Ada"), Row(-1, 2.25, "")]).Ok();

    [Fact]
    public void Rows_encoded_per_vertex_decode_to_typed_cells()
    {
        var rows = GraphPropertyRegionCodec.TryDecodePerVertex(Region(), 2, Type).Ok();

        Assert.Equal(
            new[]
            {
                new LorrovexCellValue(LorrovexCellKind.Int64, 7L),
                new LorrovexCellValue(LorrovexCellKind.Float64, 0.5),
                new LorrovexCellValue(LorrovexCellKind.Utf8, "Ada"),
            },
            rows[0]);
        Assert.Equal(
            new[]
            {
                new LorrovexCellValue(LorrovexCellKind.Int64, -1L),
                new LorrovexCellValue(LorrovexCellKind.Float64, 2.25),
                new LorrovexCellValue(LorrovexCellKind.Utf8, ""),
            },
            rows[1]);
    }

    /// <summary>
    /// With two encoded rows, asking for 3 vertices finds no length for the third row, and asking
    /// for 1 leaves the second row over. A 3-byte zero row is too short for the Int64 column.
    /// </summary>
    public static TheoryData<byte[], ulong, string> Broken => new()
    {
        { Region(), (ulong)int.MaxValue + 1, "exceeds supported host limits" },
        { Region(), 3, "length truncated" },
        { Region()[..^1], 2, "row truncated" },
        { GraphPropertyRegionCodec.TryEncodePerVertex([new byte[3]]).Ok(), 1, "Row body truncated" },
        { Region(), 1, "trailing bytes" },
    };

    [Theory]
    [MemberData(nameof(Broken))]
    public void Decode_refuses_a_broken_region(byte[] region, ulong vertexCount, string expected)
    {
        Assert.Contains(expected, GraphPropertyRegionCodec.TryDecodePerVertex(region, vertexCount, Type).Fails());
    }
}
