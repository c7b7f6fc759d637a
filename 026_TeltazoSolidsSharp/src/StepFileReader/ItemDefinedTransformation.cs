/*
 * Stores a transformation that links two items by id and fills in the item objects once the entity
 * map is available.
 */
namespace Teltazo.SolidsSharp.StepFileReader
{
    internal class ItemDefinedTransformation : StepEntity
    {
        internal string Description { get; set; }
        internal StepEntity TransformItem1 { get; set; }
        internal StepEntity TransformItem2 { get; set; }

        /// <summary>
        /// Both ids stay 0 until SetReferences is called, and they widen to long for the map
        /// lookup.
        /// </summary>
        private int _transformItem1Id;
        private int _transformItem2Id;

        internal int TransformItem1Id => _transformItem1Id;
        internal int TransformItem2Id => _transformItem2Id;

        internal ItemDefinedTransformation(long id) : base(id, "ITEM_DEFINED_TRANSFORMATION")
        {
        }

        internal void SetReferences(int transformItem1Id, int transformItem2Id)
        {
            _transformItem1Id = transformItem1Id;
            _transformItem2Id = transformItem2Id;
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // A missing id leaves the property as it was rather than clearing it to null.
            if (entityMap.TryGetValue(_transformItem1Id, out var item1))
            {
                TransformItem1 = item1;
            }
            if (entityMap.TryGetValue(_transformItem2Id, out var item2))
            {
                TransformItem2 = item2;
            }
        }

        internal override string ToDisplayString()
        {
            // Unresolved items show an empty type, thanks to the null-conditional access.
            return $"#'{Id}' ITEM_DEFINED_TRANSFORMATION '{Name}' Tran Item: #'{_transformItem1Id}' #'{_transformItem2Id}' '{TransformItem1?.EntityType}' '{TransformItem2?.EntityType}'- {Description}";
        }
    }
}
