/*
 * A PROPERTY_DEFINITION with a text description and one reference to the entity it defines. The
 * reference is stored as an id and resolved from the entity map.
 */
namespace Teltazo.SolidsSharp.StepFileReader;

internal class PropertyDefinition(long id) : StepEntity(id, "PROPERTY_DEFINITION")
{
    private int _definitionId;
    
    internal string Description { get; set; } = "";
    internal StepEntity Definition { get; set; } = null!;

    internal void SetReferences(int definitionId)
    {
        _definitionId = definitionId;
    }

    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        // Any entity type is accepted; a missing id leaves Definition unchanged.
        if (entityMap.TryGetValue(_definitionId, out StepEntity? definition))
        {
            Definition = definition;
        }
    }

    internal override string ToDisplayString()
    {
        return $"#'{Id}' PROPERTY_DEFINITION '{Name}' - {Description}";
    }
}
