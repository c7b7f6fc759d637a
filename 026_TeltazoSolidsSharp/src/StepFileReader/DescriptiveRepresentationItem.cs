namespace Teltazo.SolidsSharp.StepFileReader
{
    /// <summary>
    /// Represents a descriptive text value correlated to the representation for an item.
    /// </summary>
    internal class DescriptiveRepresentationItem : StepEntity
    {
        /// <summary>
        /// Defaults to an empty string, so the display never shows null.
        /// </summary>
        internal string Description { get; set; } = "";

        internal DescriptiveRepresentationItem(long id) : base(id, "DESCRIPTIVE_REPRESENTATION_ITEM") { }

        /// <summary>
        /// This entity holds only text and has no references to resolve.
        /// </summary>
        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap) { }

        internal override string ToDisplayString()
        {
            return $"#'{Id}' DESCRIPTIVE_REPRESENTATION_ITEM '{Name}' - {Description}";
        }
    }
}
