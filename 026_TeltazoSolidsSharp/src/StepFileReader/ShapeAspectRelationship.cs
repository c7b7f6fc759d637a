/*
 * Relates two ShapeAspect entities, one relating and one related. SetReferences stores their ids,
 * and ResolveReferences looks each one up in the entity map.
 */
namespace Teltazo.SolidsSharp.StepFileReader;

internal class ShapeAspectRelationship : StepEntity
{
    private int _relatingShapeAspectId;
    private int _relatedShapeAspectId;
    
    internal ShapeAspectRelationship(long id)
            : base(id, "SHAPE_ASPECT_RELATIONSHIP")
    {
    }

    internal string Description { get; set; } = "";
    internal ShapeAspect RelatingShapeAspect { get; set; } = null!;
    internal ShapeAspect RelatedShapeAspect { get; set; } = null!;

    internal void SetReferences(int relatingShapeAspectId, int relatedShapeAspectId)
    {
        _relatingShapeAspectId = relatingShapeAspectId;
        _relatedShapeAspectId = relatedShapeAspectId;
    }

    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        // The two lookups are independent. Each property is set only when its entity is found and
        // is a ShapeAspect, so one side can resolve while the other stays null. Both ids may name
        // the same aspect, in which case both properties hold that one object.
        if (entityMap.TryGetValue(_relatingShapeAspectId, out StepEntity? relatingAspect))
        {
            if (relatingAspect is ShapeAspect shapeAspect)
            {
                RelatingShapeAspect = shapeAspect;
            }
        }

        if (entityMap.TryGetValue(_relatedShapeAspectId, out StepEntity? relatedAspect))
        {
            if (relatedAspect is ShapeAspect shapeAspect)
            {
                RelatedShapeAspect = shapeAspect;
            }
        }
    }

    internal override string ToDisplayString()
    {
        return $"#'{Id}' SHAPE_ASPECT_RELATIONSHIP '{Name}' - {Description}";
    }
}
