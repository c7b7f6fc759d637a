/*
 * Ties a GeneralProperty to some other entity. SetReferences stores both ids, and
 * ResolveReferences looks them up in the entity map.
 */
namespace Teltazo.SolidsSharp.StepFileReader;

internal class GeneralPropertyAssociation : StepEntity
{
    private int _relatingPropertyId;
    private int _relatedDefinitionId;

    internal GeneralPropertyAssociation(long id)
        : base(id, "GENERAL_PROPERTY_ASSOCIATION")
    {
    }

    internal string Description { get; set; } = "";
    internal GeneralProperty RelatingProperty { get; set; } = null!;
    internal StepEntity RelatedDefinition { get; set; } = null!;

    internal void SetReferences(int relatingPropertyId, int relatedDefinitionId)
    {
        _relatingPropertyId = relatingPropertyId;
        _relatedDefinitionId = relatedDefinitionId;
    }

    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        // The relating property is set only when the entity found is a GeneralProperty; otherwise
        // RelatingProperty stays as it was.
        if (entityMap.TryGetValue(_relatingPropertyId, out StepEntity? property))
        {
            if (property is GeneralProperty generalProperty)
            {
                RelatingProperty = generalProperty;
            }
        }

        // The related definition accepts any entity type, and a missing id leaves it unchanged.
        if (entityMap.TryGetValue(_relatedDefinitionId, out StepEntity? definition))
        {
            RelatedDefinition = definition;
        }
    }

    internal override string ToDisplayString()
    {
        // Shows "Unknown Property" while RelatingProperty is null, for example before resolution
        // or when its id was not found.
        return $"#'{Id}' GENERAL_PROPERTY_ASSOCIATION '{Name}' - {RelatingProperty?.Name ?? "Unknown Property"}";
    }
}
