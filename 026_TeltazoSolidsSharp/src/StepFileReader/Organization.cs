/*
 * Holds an organization's text identifier and description; it has no links to other entities to
 * resolve.
 */
namespace Teltazo.SolidsSharp.StepFileReader
{
    /// <summary>
    /// Represents an ORGANIZATION STEP entity.
    /// </summary>
    internal class Organization : StepEntity
    {
        internal string Id_Org { get; set; } = "";
        internal string Description { get; set; } = "";

        internal Organization(long id) : base(id, "ORGANIZATION") { }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // Nothing to resolve
        }

        internal override string ToDisplayString()
        {
            // Shows both the inherited Id and Name and the separate Id_Org text.
            return $"ORGANIZATION '{Id}' '{Name}' ({Id_Org}) - {Description}";
        }
    }
}
