/*
 * Round-trip and rejection tests for the WAL payload codec. Each builder's bytes go to the
 * matching reader, and the decoded fields are compared. Malformed buffers must then fail with a
 * given message. Ok and Fails assert success or failure before returning the value or the error
 * text.
 */
using PelraNor.Rdf;
using static PelraNor.Wal.GraphWalPayloadCodec;

namespace PelraNor.Tests;

public class GraphWalPayloadCodecTests
{
    /// <summary>
    /// Default-graph quad shared by both tests. Its Graph is left unset, so the named-graph case
    /// below is a record copy of it.
    /// </summary>
    private static readonly RdfQuad Quad =
        new(new RdfBlankNode("b0"), new RdfIri("http://example.org/name"), new RdfLiteral("Ada", Language: "en"));

    [Fact]
    public void Each_payload_builds_and_reads_back()
    {
        Assert.Equal(42UL, TryReadTxnId(BuildTxnIdPayload(42)).Ok());

        // The vertex payload carries variable-length label ids and a raw property body, so both
        // arrays are compared element-wise after reading.
        var vertex = TryReadUpsertVertex(BuildUpsertVertexPayload(1, 2, [3, 4], [5, 6, 7])).Ok();
        Assert.Equal((1UL, 2UL), (vertex.TxnId, vertex.VertexId));
        Assert.Equal(new uint[] { 3, 4 }, vertex.LabelIds);
        Assert.Equal(new byte[] { 5, 6, 7 }, vertex.PropertyRowBody);

        // Fixed-size readers return plain tuples, which compare by value with the expected ids and
        // edge type.
        Assert.Equal((1UL, 2UL, 3UL, 4u), TryReadUpsertEdge(BuildUpsertEdgePayload(1, 2, 3, 4)).Ok());
        Assert.Equal((1UL, 2UL, 3UL, 4u), TryReadDeleteEdge(BuildDeleteEdgePayload(1, 2, 3, 4)).Ok());
        Assert.Equal((1UL, 2UL), TryReadDeleteVertex(BuildDeleteVertexPayload(1, 2)).Ok());

        var cells = TryReadUpsertEdgeCells(BuildUpsertEdgeCellsPayload(1, 2, 3, 4, [9, 8])).Ok();
        Assert.Equal((1UL, 2UL, 3UL, 4u), (cells.TxnId, cells.Source, cells.Target, cells.EdgeTypeId));
        Assert.Equal(new byte[] { 9, 8 }, cells.CellBody);

        var named = Quad with { Graph = new RdfIri("http://example.org/g") };
        // Building a quad can fail, so that result is unwrapped too. Equality holds only if every
        // term and the graph survive the trip.
        Assert.Equal(named, TryReadUpsertQuad(TryBuildUpsertQuadPayload(named).Ok()).Ok());
    }

    [Theory]
    [InlineData("txn", "txn payload length invalid")]
    [InlineData("vertex short", "UpsertVertex payload truncated")]
    [InlineData("vertex labels", "UpsertVertex labels truncated")]
    [InlineData("vertex property", "UpsertVertex property length mismatch")]
    [InlineData("edge", "UpsertEdge payload length invalid")]
    [InlineData("edge cells", "UpsertEdgeCells payload truncated")]
    [InlineData("delete vertex", "DeleteVertex payload length invalid")]
    [InlineData("quad graph flag", "graph flag invalid")]
    [InlineData("quad term kind", "Unknown RDF term kind")]
    [InlineData("quad trailing", "UpsertQuad trailing bytes")]
    public void Readers_refuse_payloads_that_break_their_length_rules(string fault, string expected)
    {
        var vertex = BuildUpsertVertexPayload(1, 2, [3, 4], [5, 6, 7]);
        var quad = TryBuildUpsertQuadPayload(Quad).Ok();
        // Each case either damages the valid payloads above or passes a zero-filled buffer of a
        // wrong size. For the unnamed quad, the last byte is read as the graph flag and the first
        // byte as a term kind.
        var message = fault switch
        {
            "txn" => TryReadTxnId(new byte[9]).Fails(),
            "vertex short" => TryReadUpsertVertex(new byte[21]).Fails(),
            "vertex labels" => TryReadUpsertVertex(vertex[..25]).Fails(),
            "vertex property" => TryReadUpsertVertex([.. vertex, 0]).Fails(),
            "edge" => TryReadUpsertEdge(new byte[27]).Fails(),
            "edge cells" => TryReadUpsertEdgeCells(new byte[27]).Fails(),
            "delete vertex" => TryReadDeleteVertex(new byte[17]).Fails(),
            "quad graph flag" => TryReadUpsertQuad([.. quad[..^1], 2]).Fails(),
            "quad term kind" => TryReadUpsertQuad([9, .. quad[1..]]).Fails(),
            _ => TryReadUpsertQuad([.. quad, 0]).Fails(),
        };

        Assert.Contains(expected, message);
    }
}
