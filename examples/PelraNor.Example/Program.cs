/*
 * Writes a version-1 container header into a fresh buffer, reads it back and prints its fields. It
 * then shows that a header with a damaged first byte is refused, and builds and prints one RDF
 * quad. The exit code is 1 only when the intact header fails to parse.
 */
using PelraNor.Format;
using PelraNor.Rdf;

// A container whose property region follows the 512-byte header and whose catalog follows that.
var header = new byte[GraphFileHeader.ByteLength];
// The catalog offset 4608 is 512 + 4096, so the catalog starts right where the property region
// ends. No adjacency offset or length is passed here.
GraphFileHeader.WriteV1(
    header,
    propertyRegionOffset: 512,
    propertyRegionByteLength: 4096,
    vertexCount: 3,
    edgeCount: 5,
    catalogRegionOffset: 4608,
    catalogRegionByteLength: 128,
    propertyLayout: GraphFileHeader.PropertyLayoutPerVertex);

if (GraphFileHeader.TryParse(header).IsSuccess(out var parsed, out var error))
{
    Console.WriteLine($"format revision:  {parsed.FormatRevision}");
    Console.WriteLine($"property region:  offset {parsed.PropertyRegionOffset}, {parsed.PropertyRegionByteLength} bytes, layout {parsed.PropertyLayout}");
    Console.WriteLine($"vertices, edges:  {parsed.VertexCount}, {parsed.EdgeCount}");
    Console.WriteLine($"catalog region:   offset {parsed.CatalogRegionOffset}, {parsed.CatalogRegionByteLength} bytes (present: {parsed.HasCatalogRegion})");
    Console.WriteLine($"adjacency region: present: {parsed.HasAdjacencyRegion}");
}
else
{
    Console.WriteLine($"unexpected: {error.Message}");
    return 1;
}

// A damaged magic is refused with a format error.
header[0] ^= 0xFF;
if (!GraphFileHeader.TryParse(header).IsSuccess(out _, out error))
{
    Console.WriteLine($"damaged header refused: {error.Message}");
}

// The fourth term names the graph, which makes this a quad rather than a plain triple.
var quad = new RdfQuad(
    new RdfBlankNode("alice"),
    new RdfIri("http://xmlns.com/foaf/0.1/name"),
    new RdfLiteral("Alice", Language: "en"),
    new RdfIri("http://example.org/people"));
Console.WriteLine($"quad: {quad.Subject} {quad.Predicate} {quad.Object} {quad.Graph} .");
return 0;
