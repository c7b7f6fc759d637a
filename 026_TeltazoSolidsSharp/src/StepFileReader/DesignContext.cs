/*
 * Describes a design context by its life cycle stage and links it to an application context.
 * SetReferences stores the context's raw ID, and ResolveReferences replaces it with the object.
 */
namespace Teltazo.SolidsSharp.StepFileReader
{
    /// <summary>
    /// Represents a DESIGN_CONTEXT STEP Entity.
    /// </summary>
    internal class DesignContext : StepEntity
    {
        internal string LifeCycleStage { get; set; } = "";

        internal ApplicationContext? FrameOfReference { get; set; }

        private int _frameOfReferenceId;

        internal DesignContext(long id) : base(id, "DESIGN_CONTEXT") { }

        internal void SetReferences(int frameOfReferenceId)
        {
            _frameOfReferenceId = frameOfReferenceId;
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // An ID that is missing or names an entity other than an ApplicationContext leaves
            // FrameOfReference unchanged.
            if (entityMap.TryGetValue(_frameOfReferenceId, out StepEntity? frameOfReferenceEntity) && frameOfReferenceEntity is ApplicationContext frameOfReference)
                FrameOfReference = frameOfReference;
        }

        internal override string ToDisplayString()
        {
            // Shows only the name and life cycle stage; the frame of reference is not displayed.
            return $"#'{Id}' DESIGN_CONTEXT '{Name}' - {LifeCycleStage}";
        }
    }
}
