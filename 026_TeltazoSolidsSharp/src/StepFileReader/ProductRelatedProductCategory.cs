/*
 * Lists the products that belong to a product category. SetReferences stores their IDs, and
 * ResolveReferences turns them into Product objects.
 */
namespace Teltazo.SolidsSharp.StepFileReader
{
    /// <summary>
    /// Represents the PRODUCT_RELATED_PRODUCT_CATEGORY STEP Entity.
    /// </summary>
    internal class ProductRelatedProductCategory : StepEntity
    {
        internal string Description { get; set; } = "";
        internal List<Product> Products { get; set; } = [];

        private List<long> _productIds = [];

        internal ProductRelatedProductCategory(long id) : base(id, "PRODUCT_RELATED_PRODUCT_CATEGORY") { }

        internal void SetReferences(List<long> productIds)
        {
            _productIds = productIds;
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // The list is rebuilt on each call. IDs that are missing or are not Product entities
            // are dropped, so four IDs with one bad give three products.
            Products.Clear();

            foreach (long productIdToResolve in _productIds)
            {
                if (entityMap.TryGetValue(productIdToResolve, out StepEntity? itemReference) &&
                    itemReference is Product product)
                    Products.Add(product);
            }
        }

        internal override string ToDisplayString()
        {
            return $"#'{Id}' PRODUCT_RELATED_PRODUCT_CATEGORY '{Name}' - {Products.Count} products";
        }
    }
}
