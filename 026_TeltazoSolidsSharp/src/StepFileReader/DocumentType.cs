/*
 * Holds a document type whose only own data is a product data type string; it references no other
 * entities.
 */
namespace Teltazo.SolidsSharp.StepFileReader
{
    /// <summary>
    /// Represents a DOCUMENT_TYPE STEP Entity.
    /// </summary>
    internal class DocumentType : StepEntity
    {
        internal string ProductDataType { get; set; } = "";

        internal DocumentType(long id) : base(id, "DOCUMENT_TYPE") { }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // Do nothing
        }

        internal override string ToDisplayString()
        {
            // Shows only ProductDataType, leaving out the Id and Name.
            return $"DOCUMENT_TYPE '{ProductDataType}'";
        }
    }
}
