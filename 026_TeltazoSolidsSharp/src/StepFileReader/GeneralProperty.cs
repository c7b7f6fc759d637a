/*
 * A GENERAL_PROPERTY carrying only two text fields and no references, so resolution does nothing.
 * The display text shows Id_Property in parentheses and Description after a dash.
 */
namespace Teltazo.SolidsSharp.StepFileReader;

internal class GeneralProperty : StepEntity
{
    internal string Id_Property { get; set; } = "";
    internal string Description { get; set; } = "";

    internal GeneralProperty(long id)
            : base(id, "GENERAL_PROPERTY")
    {
    }

    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        // No references to resolve for GENERAL_PROPERTY
    }

    internal override string ToDisplayString()
    {
        return $"#'{Id}' GENERAL_PROPERTY '{Name}' ({Id_Property}) - {Description}";
    }
}
