namespace Teltazo.SolidsSharp.StepFileReader
{
    /// <summary>
    /// Represents a PERSON_AND_ORGANIZATION_ROLE STEP entity.
    /// </summary>
    internal class PersonAndOrganizationRole : StepEntity
    {
        /// <summary>
        /// The role text is held in the inherited Name.
        /// </summary>
        internal PersonAndOrganizationRole(long id) : base(id, "PERSON_AND_ORGANIZATION_ROLE") { }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // No references to resolve
        }

        /// <summary>
        /// The output prints the entity number and the role name.
        /// </summary>
        internal override string ToDisplayString()
        {
            return $"PERSON_AND_ORGANIZATION_ROLE '{Id}' '{Name}'";
        }
    }
}
