/*
 * Ties a person-and-organization entity and its role to a list of items, which may be of any
 * entity type. ResolveReferences turns the raw IDs given to SetReferences into object references
 * once every entity is in the lookup map. Until then the list stays empty and the properties stay
 * null.
 */
namespace Teltazo.SolidsSharp.StepFileReader
{
    /// <summary>
    /// Represents a CC_DESIGN_PERSON_AND_ORGANIZATION_ASSIGNMENT STEP Entity.
    /// </summary>
    internal class CcDesignPersonAndOrganizationAssignment : StepEntity
    {
        internal List<StepEntity> Items { get; set; } = [];
        internal PersonAndOrganization? AssignedPersonAndOrganization { get; set; }
        internal PersonAndOrganizationRole? Role { get; set; }

        private int _assignedPersonAndOrganizationId;
        private int _roleId;
        private List<long> _itemIds = [];

        internal CcDesignPersonAndOrganizationAssignment(long id) : base(id, "CC_DESIGN_PERSON_AND_ORGANIZATION_ASSIGNMENT") { }

        internal void SetReferences(List<long> itemIds, int assignedPersonAndOrganizationId, int roleId)
        {
            _itemIds = itemIds;
            _assignedPersonAndOrganizationId = assignedPersonAndOrganizationId;
            _roleId = roleId;
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // Emptied first so that resolving twice does not duplicate entries.
            Items.Clear();

            foreach (long itemIdToResolve in _itemIds)
            {
                // Missing IDs are skipped silently, while a duplicate ID adds the same entity
                // twice. The item count therefore follows the resolvable IDs, not the distinct
                // entities.
                if (entityMap.TryGetValue(itemIdToResolve, out StepEntity? itemReference))
                    Items.Add(itemReference);
            }

            if (entityMap.TryGetValue(_assignedPersonAndOrganizationId, out StepEntity? resolvedAssignedPersonAndOrganization) &&
                resolvedAssignedPersonAndOrganization is PersonAndOrganization assignedPersonAndOrganization)
                AssignedPersonAndOrganization = assignedPersonAndOrganization;

            // A role ID that points at a different entity type is ignored, and Role stays as it
            // was.
            if (entityMap.TryGetValue(_roleId, out StepEntity? resolvedRole) &&
                resolvedRole is PersonAndOrganizationRole role)
                Role = role;
        }

        internal override string ToDisplayString()
        {
            return $"CC_DESIGN_PERSON_AND_ORGANIZATION_ASSIGNMENT for {Items.Count} items - {Role?.Name ?? "Unknown Role"}";
        }
    }
}
