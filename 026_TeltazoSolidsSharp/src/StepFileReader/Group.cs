namespace Teltazo.SolidsSharp.StepFileReader
{
    /// <summary>
    /// Represents a GROUP STEP Entity.
    /// </summary>
    internal class Group : StepEntity
    {
        internal string Description { get; set; } = "";

        internal Group(long id) : base(id, "GROUP") { }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // No references to resolve
        }

        /// <summary>
        /// The output prints the entity number, the name and the description.
        /// </summary>
        internal override string ToDisplayString()
        {
            return $"#'{Id}' GROUP '{Name}' - {Description}";
        }
    }
}
