/*
 * Pairs one person with one organization. Both are given as raw IDs through SetReferences and
 * resolved against the entity map by ResolveReferences.
 */
namespace Teltazo.SolidsSharp.StepFileReader
{
    /// <summary>
    /// Represents a PERSON_AND_ORGANIZATION STEP entity.
    /// </summary>
    internal class PersonAndOrganization : StepEntity
    {
        internal Person? ThePerson { get; set; }
        internal Organization? TheOrganization { get; set; }

        private int _thePersonId;
        private int _theOrganizationId;

        internal PersonAndOrganization(long id) : base(id, "PERSON_AND_ORGANIZATION") { }

        internal void SetReferences(int thePersonId, int theOrganizationId)
        {
            _thePersonId = thePersonId;
            _theOrganizationId = theOrganizationId;
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // Each side resolves independently, so a missing or wrongly typed ID leaves only that
            // property null.
            if (entityMap.TryGetValue(_thePersonId, out StepEntity? thePersonEntity) &&
                thePersonEntity is Person thePerson)
                ThePerson = thePerson;

            if (entityMap.TryGetValue(_theOrganizationId, out StepEntity? theOrganizationEntity) &&
                theOrganizationEntity is Organization theOrganization)
                TheOrganization = theOrganization;
        }

        internal override string ToDisplayString()
        {
            // Each missing part falls back on its own, so no person prints Unknown Person. The
            // organization is shown by its Name, not its Id_Org.
            return $"PERSON_AND_ORGANIZATION {ThePerson?.FirstName ?? "Unknown"} {ThePerson?.LastName ?? "Person"} @ {TheOrganization?.Name ?? "Unknown Org"}";
        }
    }
}
