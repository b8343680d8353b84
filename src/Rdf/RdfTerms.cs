using System;

namespace PelraNor.Rdf;

/// <summary>
/// Base RDF term.
/// </summary>
public abstract record RdfTerm;

/// <summary>
/// Absolute IRI term represented as a canonical UTF-16 string without angle brackets.
/// </summary>
/// <param name="AbsoluteIri">
/// Fully qualified IRI text.
/// </param>
public sealed record RdfIri(string AbsoluteIri) : RdfTerm
{
    /// <summary>
    /// Returns the IRI enclosed in angle brackets.
    /// </summary>
    /// <returns>
    /// The bracketed IRI text.
    /// </returns>
    public override string ToString()
    {
        // The IRI text is written between the brackets exactly as stored, so the value must not
        // already carry angle brackets.
        return "<" + AbsoluteIri + ">";
    }
}

/// <summary>
/// Blank node identified by a local label within the exporting dataset context.
/// </summary>
/// <param name="Label">
/// Blank node identifier without the '_:' prefix.
/// </param>
public sealed record RdfBlankNode(string Label) : RdfTerm
{
    /// <summary>
    /// Returns the blank node label with the '_:' prefix.
    /// </summary>
    /// <returns>
    /// The prefixed blank node label.
    /// </returns>
    public override string ToString()
    {
        // The label is appended as is, so it must not already start with the "_:" prefix.
        return "_:" + Label;
    }
}

/// <summary>
/// Literal term carrying lexical form alongside optional datatype IRI or language tag.
/// </summary>
/// <param name="Lexical">
/// Lexical form text.
/// </param>
/// <param name="DatatypeIri">
/// Optional absolute XML schema or custom datatype IRI.
/// </param>
/// <param name="Language">
/// Optional BCP-47 language tag.
/// </param>
public sealed record RdfLiteral(string Lexical, string? DatatypeIri = null, string? Language = null) : RdfTerm
{
    /// <summary>
    /// Returns the quoted lexical form followed by the language tag or datatype IRI when present.
    /// </summary>
    /// <returns>
    /// The literal in its textual form.
    /// </returns>
    public override string ToString()
    {
        // The lexical form goes between quotes unchanged, so a quote or backslash inside it is not
        // escaped by this method.
        if (Language != null)
        {
            return "\"" + Lexical + "\"@" + Language;
        }

        if (DatatypeIri != null)
        {
            return $"\"{Lexical}\"^^<{DatatypeIri}>";
        }

        return "\"" + Lexical + "\"";
    }
}

/// <summary>
/// Single RDF statement optionally scoped to a named graph for N-Quads style serializers.
/// </summary>
/// <param name="Subject">
/// Statement subject term.
/// </param>
/// <param name="Predicate">
/// Statement predicate IRI.
/// </param>
/// <param name="Object">
/// Statement object term.
/// </param>
/// <param name="Graph">
/// Optional graph identifier IRI.
/// </param>
public sealed record RdfQuad(RdfTerm Subject, RdfIri Predicate, RdfTerm Object, RdfIri? Graph = null);
