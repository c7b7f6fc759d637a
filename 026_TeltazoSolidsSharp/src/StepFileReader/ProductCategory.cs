/*
 * Holds a product category's description beside its inherited name; it links to no other entities.
 */
namespace Teltazo.SolidsSharp.StepFileReader
{
    internal class ProductCategory : StepEntity
    {
        internal string Description { get; set; } = "";

        internal ProductCategory(long id) : base(id, "PRODUCT_CATEGORY") { }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // No references to resolve
        }

        internal override string ToDisplayString()
        {
            return $"#'{Id}' PRODUCT_CATEGORY  '{Name}' - {Description}";
        }
    }
}
