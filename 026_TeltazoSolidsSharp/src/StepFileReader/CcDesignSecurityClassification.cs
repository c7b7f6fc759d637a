/*
 * Attaches one security classification to a list of items of any entity type. SetReferences stores
 * the raw IDs, and ResolveReferences resolves them into objects against the map of all entities.
 */
namespace Teltazo.SolidsSharp.StepFileReader
{
    /// <summary>
    /// Represents a CC_DESIGN_SECURITY_CLASSIFICATION STEP Entity.
    /// </summary>
    internal class CcDesignSecurityClassification : StepEntity
    {
        internal List<StepEntity> Items { get; set; } = [];
        internal SecurityClassification? AssignedSecurityClassification { get; set; }

        private int _assignedSecurityClassificationId;
        private List<long> _itemIds = [];

        internal CcDesignSecurityClassification(long id) : base(id, "CC_DESIGN_SECURITY_CLASSIFICATION") { }

        internal void SetReferences(List<long> itemIds, int assignedSecurityClassificationId)
        {
            _itemIds = itemIds;
            _assignedSecurityClassificationId = assignedSecurityClassificationId;
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // The list is rebuilt from scratch on each call. IDs not in the map are left out, so
            // the displayed count can be lower than the number of IDs supplied.
            Items.Clear();
            foreach (long itemIdToResolve in _itemIds)
            {
                if (entityMap.TryGetValue(itemIdToResolve, out StepEntity? itemReference))
                    Items.Add(itemReference);
            }

            // Assigned only when the entity found is a SecurityClassification; any other outcome
            // leaves the property untouched.
            if (entityMap.TryGetValue(_assignedSecurityClassificationId, out StepEntity? resolvedAssignedSecurityClassification) &&
                resolvedAssignedSecurityClassification is SecurityClassification assignedSecurityClassification)
                AssignedSecurityClassification = assignedSecurityClassification;
        }

        internal override string ToDisplayString()
        {
            return $"CC_DESIGN_SECURITY_CLASSIFICATION for {Items.Count} items";
        }
    }
}
