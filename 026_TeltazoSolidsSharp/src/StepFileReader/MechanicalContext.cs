/*
 * Describes a mechanical context by its discipline type and links it to an application context.
 * The link starts as a raw ID from SetReferences and becomes an object in ResolveReferences.
 */
namespace Teltazo.SolidsSharp.StepFileReader
{
    /// <summary>
    /// Represents a MECHANICAL_CONTEXT STEP Entity.
    /// </summary>
    internal class MechanicalContext : StepEntity
    {
        internal string DisciplineType { get; set; } = "";

        internal ApplicationContext? FrameOfReference { get; set; }

        private int _frameOfReferenceId;

        internal MechanicalContext(long id) : base(id, "MECHANICAL_CONTEXT") { }

        internal void SetReferences(int frameOfReferenceId)
        {
            _frameOfReferenceId = frameOfReferenceId;
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // The link is set only when the ID resolves to an ApplicationContext; otherwise
            // FrameOfReference keeps its previous value.
            if (entityMap.TryGetValue(_frameOfReferenceId, out StepEntity? frameOfReferenceEntity) && frameOfReferenceEntity is ApplicationContext frameOfReference)
                FrameOfReference = frameOfReference;
        }

        internal override string ToDisplayString()
        {
            return $"#'{Id}' MECHANICAL_CONTEXT '{Name}' - {DisciplineType}";
        }
    }
}
