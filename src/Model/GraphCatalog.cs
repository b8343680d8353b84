using System.Collections.Immutable;

namespace PelraNor.Model;

/// <summary>
/// Label and edge-type names of a container, each id being its index in the list.
/// </summary>
/// <param name="Labels">Vertex label names by label id.</param>
/// <param name="EdgeTypes">Edge type names by edge type id.</param>
public sealed record GraphCatalog(ImmutableArray<string> Labels, ImmutableArray<string> EdgeTypes);
