using LorrovexWire;

namespace PelraNor.Schema;

/// <summary>
/// Property row type of one vertex label.
/// </summary>
/// <param name="LabelName">Schema label name.</param>
/// <param name="PropertyType">Row type of the label's property rows.</param>
public sealed record GraphLabelPropertySchema(string LabelName, LorrovexTypeDescriptor PropertyType);

/// <summary>
/// Property schemas of the registered labels, looked up by label name.
/// </summary>
public sealed class GraphSchemaRegistry(IEnumerable<GraphLabelPropertySchema> labels)
{
    private readonly Dictionary<string, GraphLabelPropertySchema> byName =
        labels.ToDictionary(label => label.LabelName, StringComparer.Ordinal);

    /// <summary>
    /// True, with the label's schema in <paramref name="schema"/>, when the label is registered.
    /// </summary>
    public bool TryGetLabelSchema(string labelName, ref GraphLabelPropertySchema? schema)
    {
        if (!byName.TryGetValue(labelName, out var found))
        {
            return false;
        }

        schema = found;
        return true;
    }
}
