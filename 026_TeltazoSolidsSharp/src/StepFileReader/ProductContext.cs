/*
 * Describes a product context by its discipline type and links it to an application context. The
 * context's raw ID comes from SetReferences and is resolved in ResolveReferences.
 */
namespace Teltazo.SolidsSharp.StepFileReader
{
    /// <summary>
    /// Represents a PRODUCT_CONTEXT STEP Entity.
    /// </summary>
    internal class ProductContext : StepEntity
    {
        internal string DisciplineType { get; set; } = "";

        internal ApplicationContext? FrameOfReference { get; set; }

        private int _frameOfReferenceId;

        internal ProductContext(long id) : base(id, "PRODUCT_CONTEXT") { }

        internal void SetReferences(int frameOfReferenceId)
        {
            _frameOfReferenceId = frameOfReferenceId;
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // Assigned only when the ID maps to an ApplicationContext, so a bad ID leaves
            // FrameOfReference null on a new object.
            if (entityMap.TryGetValue(_frameOfReferenceId, out StepEntity? frameOfReferenceEntity) && frameOfReferenceEntity is ApplicationContext frameOfReference)
                FrameOfReference = frameOfReference;
        }

        internal override string ToDisplayString()
        {
            return $"#'{Id}' PRODUCT_CONTEXT  '{Name}' - {DisciplineType}";
        }
    }
}
