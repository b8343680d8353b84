namespace PelraNor.Geo;

/// <summary>
/// Label and property pair identifying a geo indexed property on a graph element.
/// </summary>
/// <param name="LabelName">
/// Schema label name receiving the geo index.
/// </param>
/// <param name="PropertyFieldName">
/// Property field name carrying geo values.
/// </param>
public sealed record GraphGeoIndexDescriptor(string LabelName, string PropertyFieldName);
