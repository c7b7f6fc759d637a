/*
 * Describes a document with its own identifier string and description, plus a document type
 * resolved from a raw ID.
 */
namespace Teltazo.SolidsSharp.StepFileReader
{
    /// <summary>
    /// Represents a DOCUMENT STEP entity.
    /// </summary>
    internal class Document : StepEntity
    {
        /// <summary>
        /// A text identifier kept separate from the inherited Id.
        /// </summary>
        internal string Id_Document { get; set; } = "";
        internal string Description { get; set; } = "";
        internal DocumentType? Kind {  get; set; }

        private int _kindId;

        internal Document(long id) : base(id, "DOCUMENT") { }

        internal void SetReferences(int kindId)
        {
            _kindId = kindId;
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            if (entityMap.TryGetValue(_kindId, out StepEntity? resolvedEntity) &&
                resolvedEntity is DocumentType resolvedType)
                Kind = resolvedType;
        }

        internal override string ToDisplayString()
        {
            // Shows the type by its Name, not its ProductDataType, and falls back to Unknown Type
            // when no DocumentType was resolved.
            return $"#'{Id}' DOCUMENT '{Name}' ({Id_Document}) - {Kind?.Name ?? "Unknown Type"}";
        }
    }
}
