namespace PelraNor.Text;

/// <summary>
/// Describes a full-text indexed property on a layer element by schema label and property field name.
/// </summary>
public sealed record GraphFullTextIndexDescriptor(string LabelName, string PropertyFieldName);
