/*
 * Links a date-and-time entity and a role to a list of items of any entity type. SetReferences
 * records the raw IDs during parsing. ResolveReferences then looks them up in the map of all
 * entities, so it belongs after every entity has been added.
 */
namespace Teltazo.SolidsSharp.StepFileReader
{
    /// <summary>
    /// Represents a CC_DESIGN_DATE_AND_TIME_ASSIGNMENT STEP Entity.
    /// </summary>
    internal class CcDesignDateAndTimeAssignment : StepEntity
    {
        internal List<StepEntity> Items { get; set; } = [];
        internal DateAndTime? AssignedDateAndTime { get; set; }
        internal DateTimeRole? Role { get; set; }

        private int _assignedDateAndTimeId;
        private int _roleId;
        private List<long> _itemIds = [];

        internal CcDesignDateAndTimeAssignment(long id) : base(id, "CC_DESIGN_DATE_AND_TIME_ASSIGNMENT") { }

        internal void SetReferences(List<long> itemIds, int assignedDateAndTimeId, int roleId)
        {
            _itemIds = itemIds;
            _assignedDateAndTimeId = assignedDateAndTimeId;
            _roleId = roleId;
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // Clearing makes a repeated resolve rebuild the list rather than duplicate it. IDs not
            // in the map are dropped, so three IDs with one missing yield two items.
            Items.Clear();
            foreach (long itemIdToResolve in _itemIds)
            {
                if (entityMap.TryGetValue(itemIdToResolve, out StepEntity? itemReference))
                    Items.Add(itemReference);
            }

            if (entityMap.TryGetValue(_assignedDateAndTimeId, out StepEntity? resolvedAssignedDateAndTime) &&
                resolvedAssignedDateAndTime is DateAndTime assignedDateAndTime)
                AssignedDateAndTime = assignedDateAndTime;

            if (entityMap.TryGetValue(_roleId, out StepEntity? resolvedRole) &&
                resolvedRole is DateTimeRole role)
                Role = role;
        }

        /// <summary>
        /// Shows the role by its Name, not its ID, and falls back to Unknown Role when no
        /// DateTimeRole was resolved.
        /// </summary>
        internal override string ToDisplayString()
        {
            return $"CC_DESIGN_DATE_AND_TIME_ASSIGNMENT for {Items.Count} items - {Role?.Name ?? "Unknown Role"}";
        }
    }
}
