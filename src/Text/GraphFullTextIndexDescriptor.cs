namespace PelraNor.Text;

/// <summary>
/// Describes a full-text indexed property on a graph element by schema label and property field name.
/// </summary>
public sealed record GraphFullTextIndexDescriptor(string LabelName, string PropertyFieldName);
