namespace Teltazo.SolidsSharp.StepFileReader
{
    /// <summary>
    /// Represents a DATE_TIME_ROLE STEP entity, which characterizes the intent of an assigned Date and Time.
    /// </summary>
    internal class DateTimeRole : StepEntity
    {
        /// <summary>
        /// The role text is held in the inherited Name, and this entity has no links.
        /// </summary>
        internal DateTimeRole(long id) : base(id, "DATE_TIME_ROLE") { }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // No references to resolve
        }

        /// <summary>
        /// The output puts the entity number before the role name.
        /// </summary>
        internal override string ToDisplayString()
        {
            return $"DATE_TIME_ROLE '{Id}' '{Name}'";
        }
    }
}
