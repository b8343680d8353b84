/*
 * Checks that GraphFullTextRegionCodec round-trips postings with term frequencies and document
 * lengths, and that missing frequencies encode as 1. An older layout without magic, frequencies or
 * lengths must still decode. Encode and decode must refuse mismatched or zero values.
 */
using System.Buffers.Binary;
using PelraNor.Format;
using PelraNor.Text;
using static PelraNor.Format.GraphFullTextRegionCodec;

namespace PelraNor.Tests;

public class GraphFullTextRegionCodecTests
{
    private static readonly GraphFullTextIndexDescriptor Descriptor = new("L", "P");

    /// <summary>
    /// Every index built here has one token and one document length, vertex 5 with length 3.
    /// </summary>
    private static IndexPostings Index(TokenPosting token) => new(Descriptor, [token], [new DocumentLength(5, 3)]);

    [Fact]
    public void Index_with_term_frequencies_and_document_lengths_round_trips()
    {
        var region = TryEncode([Index(new TokenPosting("cat", [5, 7], [2, 1]))]).Ok();

        var index = Assert.Single(TryDecode(region).Ok());

        Assert.Equal(Descriptor, index.Descriptor);
        Assert.Equal(new[] { new DocumentLength(5, 3) }, index.DocumentLengths);
        var token = Assert.Single(index.Tokens);
        Assert.Equal("cat", token.Token);
        Assert.Equal(new ulong[] { 5, 7 }, token.VertexIds);
        Assert.Equal(new uint[] { 2, 1 }, token.TermFrequencies);
    }

    [Fact]
    public void Absent_term_frequencies_are_written_as_one()
    {
        var region = TryEncode([Index(new TokenPosting("cat", [5, 7]))]).Ok();

        Assert.Equal(new uint[] { 1, 1 }, TryDecode(region).Ok()[0].Tokens[0].TermFrequencies);
    }

    [Fact]
    public void Older_layout_reads_with_frequency_one_and_lengths_counted_from_postings()
    {
        // The older layout is a uint32 index count, then label and property as bytes with a uint16
        // length prefix, then a uint32 token count. Each token follows with its text, a uint32
        // vertex count and uint64 vertex ids.
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write(1u);
        writer.Write([1, 0, (byte)'L', 1, 0, (byte)'P']);
        writer.Write(2u);
        writer.Write([3, 0, .. "cat"u8]);
        writer.Write(2u);
        writer.Write(7UL);
        writer.Write(5UL);
        writer.Write([3, 0, .. "dog"u8]);
        writer.Write(1u);
        writer.Write(7UL);
        writer.Flush();

        var index = Assert.Single(TryDecode(stream.ToArray()).Ok());

        Assert.Equal(Descriptor, index.Descriptor);
        Assert.Equal(new uint[] { 1, 1 }, index.Tokens[0].TermFrequencies);
        // Lengths are counted from the postings. Vertex 5 occurs only under "cat" (1) and vertex 7
        // under "cat" and "dog" (2). They come out in vertex-id order although "cat" lists 7
        // first.
        Assert.Equal(new[] { new DocumentLength(5, 1), new DocumentLength(7, 2) }, index.DocumentLengths);
    }

    [Fact]
    public void Encode_refuses_frequencies_not_parallel_to_ids_and_a_zero_frequency_or_length()
    {
        Assert.Contains("must match vertex-id count", TryEncode([Index(new TokenPosting("cat", [5, 7], [1]))]).Fails());
        Assert.Contains("term frequency must be", TryEncode([Index(new TokenPosting("cat", [5], [0]))]).Fails());
        Assert.Contains("document length must be", TryEncode([new IndexPostings(Descriptor, [], [new DocumentLength(5, 0)])]).Fails());
    }

    /// <summary>
    /// Body offsets: magic at 0, index count at 4, "L" at 8, "P" at 11, document count at 14,
    /// vertex 5 at 18 with its length at 26, token count at 30, "t" at 34, vertex count at 37,
    /// vertex 5 at 41 with its frequency at 49. The body is 53 bytes, so writing at 53 appends four
    /// bytes.
    /// </summary>
    [Theory]
    [InlineData(4, 1000u, "index count invalid")]
    [InlineData(26, 0u, "document length must be")]
    [InlineData(49, 0u, "term frequency must be")]
    [InlineData(53, 0u, "trailing bytes")]
    public void Decode_refuses_a_broken_region(int position, uint value, string expected)
    {
        // "FT02", index count, "L", "P", document count, (5, 3), token count, "t", vertex count, (5, 2).
        var envelope = TryEncode([Index(new TokenPosting("t", [5], [2]))]).Ok();
        var body = GraphRegionEnvelope.TryUnwrapOrLegacy(envelope).Ok().ToArray();
        // The body grows only when the patch runs past its end, as in the trailing-bytes case.
        Array.Resize(ref body, Math.Max(body.Length, position + 4));
        BinaryPrimitives.WriteUInt32LittleEndian(body.AsSpan(position), value);

        Assert.Contains(expected, TryDecode(body).Fails());
    }
}
