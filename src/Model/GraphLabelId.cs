namespace PelraNor.Model;

/// <summary>
/// Catalog id of a vertex label.
/// </summary>
/// <param name="Value">Index of the label in <see cref="GraphCatalog.Labels"/>.</param>
public readonly record struct GraphLabelId(uint Value);
