/*
 * STEP entity types for approvals: a status that carries only its inherited ID and name, and a
 * design approval that links one approval to a list of items. SetReferences stores the design
 * approval's raw entity IDs while parsing. ResolveReferences later turns those IDs into object
 * references using the map of all entities, so it should run after every referenced entity is in
 * that map.
 */
namespace Teltazo.SolidsSharp.StepFileReader
{
    /// <summary>
    /// Represents the ApprovalStatus Entity and all of its possible values
    /// </summary>
    internal class ApprovalStatus : StepEntity
    {
        internal ApprovalStatus(long id) : base(id, "APPROVAL_STATUS") { }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // No references to resolve
        }

        internal override string ToDisplayString()
        {
            return $"APPROVAL_STATUS '{Id}' '{Name}'";
        }
    }

    /// <summary>
    /// Represents additional information about an instance of an approval for an item.
    /// </summary>
    internal class CcDesignApproval : StepEntity
    {
        private int _assignedApprovalId;

        internal Approval? AssignedApproval { get; set; }
        internal List<StepEntity> Items { get; set; } = [];
        private List<long> _itemIds = [];

        internal CcDesignApproval(long id) : base(id, "CC_DESIGN_APPROVAL") { }

        internal void SetReferences(List<long> itemIds, int assignedApprovalId)
        {
            _itemIds = itemIds;
            _assignedApprovalId = assignedApprovalId;
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // Clearing first means a second call to ResolveReferences rebuilds the list instead of
            // appending duplicates.
            Items.Clear();

            foreach (long itemIdToResolve in _itemIds)
            {
                // IDs missing from the map are skipped, so Items can be shorter than the ID list:
                // IDs 12, 15 and 99 with 99 absent give two items.
                if (entityMap.TryGetValue(itemIdToResolve, out StepEntity? itemReference))
                    Items.Add(itemReference);
            }

            // The approval is set only when the ID resolves to an Approval; otherwise
            // AssignedApproval keeps its earlier value, which is null on a new object.
            if (entityMap.TryGetValue(_assignedApprovalId, out StepEntity? resolvedReference) &&
                resolvedReference is Approval resolved)
                AssignedApproval = resolved;
        }

        internal override string ToDisplayString()
        {
            return $"CC_DESIGN_APPROVAL for {Items.Count} items";
        }
    }
}
