/*
 * Groups a list of items with a representation context. SetReferences stores raw IDs, and
 * ResolveReferences turns them into object references.
 */
namespace Teltazo.SolidsSharp.StepFileReader
{
    /// <summary>
    /// Represents a DEFINITIONAL_REPRESENTATION STEP entity.
    /// </summary>
    internal class DefinitionalRepresentation : StepEntity
    {
        internal StepEntity? RepresentationContext { get; set; }
        internal List<StepEntity> Items { get; set; } = [];

        private int _representationContextId;
        private List<long> _itemIds = [];

        internal DefinitionalRepresentation(long id) : base(id, "DEFINITIONAL_REPRESENTATION") { }

        internal void SetReferences(List<long> itemIds, int representationContextId)
        {
            _itemIds = itemIds;
            _representationContextId = representationContextId;
        }

        /// <summary>
        /// Neither the items nor the context is type-checked: any entity found under an ID is
        /// accepted, and missing IDs are skipped.
        /// </summary>
        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // Emptied first so that a second resolve replaces the list rather than doubling it.
            Items.Clear();
            foreach (long itemIdToResolve in _itemIds)
            {
                if (entityMap.TryGetValue(itemIdToResolve, out var itemReference))
                    Items.Add(itemReference);
            }

            if (entityMap.TryGetValue(_representationContextId, out var resolvedReference))
                RepresentationContext = resolvedReference;
        }

        internal override string ToDisplayString()
        {
            return $"#'{Id}' DEFINITIONAL_REPRESENTATION '{Name}' with {Items.Count} items";
        }
    }
}
