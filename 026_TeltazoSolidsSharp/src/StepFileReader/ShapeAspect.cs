/*
 * A SHAPE_ASPECT with a description, a product-definitional flag and one reference to its shape.
 * The reference is stored as an id and resolved against the entity map.
 */
namespace Teltazo.SolidsSharp.StepFileReader;

internal class ShapeAspect : StepEntity
{
    private int _ofShapeId;
    
    internal ShapeAspect(long id)
            : base(id, "SHAPE_ASPECT")
    {
    }

    internal string Description { get; set; } = "";
    internal bool ProductDefinitional { get; set; }
    internal Product OfShape { get; set; } = null!;

    internal void SetReferences(int ofShapeId)
    {
        _ofShapeId = ofShapeId;
    }

    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        // OfShape is set only when the entity found is a Product; otherwise it keeps its previous
        // value.
        if (entityMap.TryGetValue(_ofShapeId, out StepEntity? shape))
        {
            if (shape is Product product)
            {
                OfShape = product;
            }
        }
    }

    internal override string ToDisplayString()
    {
        // The flag is printed as words, either "product definitional" or "not product
        // definitional".
        return $"#'{Id}' SHAPE_ASPECT '{Name}' - {Description} ({(ProductDefinitional ? "product definitional" : "not product definitional")})";
    }
}
