/*
 * Links a parent product category to a sub-category. SetReferences stores both as raw IDs, and
 * ResolveReferences turns them into ProductCategory objects.
 */
namespace Teltazo.SolidsSharp.StepFileReader
{
    /// <summary>
    /// Represents the PRODUCT_CATEGORY_RELATIONSHIP STEP Entity.
    /// </summary>
    internal class ProductCategoryRelationship : StepEntity
    {
        internal string Description { get; set; } = "";

        internal ProductCategory? Category { get; set; }
        internal ProductCategory? SubCategory { get; set; }

        private int _categoryId;
        private int _subCategoryId;

        internal ProductCategoryRelationship(long id) : base(id, "PRODUCT_CATEGORY_RELATIONSHIP") { }

        internal void SetReferences(int categoryId, int subCategoryId)
        {
            _categoryId = categoryId;
            _subCategoryId = subCategoryId;
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // Each side is checked separately; an ID that is missing or points at another type
            // leaves that side null.
            if (entityMap.TryGetValue(_categoryId, out StepEntity? categoryEntity) && categoryEntity is ProductCategory category)
                Category = category;

            if (entityMap.TryGetValue(_subCategoryId, out StepEntity? subCategoryEntity) && subCategoryEntity is ProductCategory subCategory)
                SubCategory = subCategory;
        }

        internal override string ToDisplayString()
        {
            // Both categories are shown by Name, with an arrow from parent to sub-category and
            // Unknown for a side that did not resolve.
            return $"#'{Id}' PRODUCT_CATEGORY_RELATIONSHIP  '{Name}' - {Category?.Name ?? "Unknown"} → {SubCategory?.Name ?? "Unknown"}";
        }
    }
}
