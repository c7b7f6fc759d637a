/*
 * Links a PropertyDefinition to the representation that gives its values. SetReferences stores
 * both ids, and ResolveReferences resolves them.
 */
namespace Teltazo.SolidsSharp.StepFileReader;

internal class PropertyDefinitionRepresentation(long id) : StepEntity(id, "PROPERTY_DEFINITION_REPRESENTATION")
{
    private int _definitionId;
    private int _usedRepresentationId;

    internal PropertyDefinition Definition { get; set; } = null!;
    internal StepEntity UsedRepresentation { get; set; } = null!;

    internal void SetReferences(int definitionId, int usedRepresentationId)
    {
        _definitionId = definitionId;
        _usedRepresentationId = usedRepresentationId;
    }

    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        // Definition is set only when the entity is a PropertyDefinition, while the representation
        // accepts any type. A missing id leaves either property unchanged.
        if (entityMap.TryGetValue(_definitionId, out StepEntity? definition))
        {
            if (definition is PropertyDefinition propertyDef)
            {
                Definition = propertyDef;
            }
        }

        if (entityMap.TryGetValue(_usedRepresentationId, out StepEntity? usedRep))
        {
            UsedRepresentation = usedRep;
        }
    }

    internal override string ToDisplayString()
    {
        // Shows the definition's name, or "Unknown Property" while Definition is null.
        return $"PROPERTY_DEFINITION_REPRESENTATION - {Definition?.Name ?? "Unknown Property"}";
    }
}
