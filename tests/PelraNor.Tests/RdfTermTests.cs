/*
 * Checks the text form each RDF term prints: IRIs in angle brackets, blank nodes behind an
 * underscore-colon prefix, and literals quoted with an optional language tag or datatype IRI.
 */
using PelraNor.Rdf;

namespace PelraNor.Tests;

public class RdfTermTests
{
    [Fact]
    public void Terms_print_in_their_text_form()
    {
        Assert.Equal("<http://example.org/a>", new RdfIri("http://example.org/a").ToString());
        Assert.Equal("_:b1", new RdfBlankNode("b1").ToString());
        Assert.Equal("\"cat\"", new RdfLiteral("cat").ToString());
        Assert.Equal("\"chat\"@fr", new RdfLiteral("chat", Language: "fr").ToString());
        Assert.Equal(
            "\"5\"^^<http://www.w3.org/2001/XMLSchema#int>",
            new RdfLiteral("5", "http://www.w3.org/2001/XMLSchema#int").ToString());
    }
}
