/*
 * Stores a degenerate toroidal surface as a 3D placement reference, a major radius and an inner or
 * outer flag. The placement is resolved from its raw ID.
 */
namespace Teltazo.SolidsSharp.StepFileReader
{
    /// <summary>
    /// Represents a TOROIDAL_SURFACE STEP Entity which is degenerate.
    /// </summary>
    internal class DegenerateToroidalSurface : StepEntity
    {
        internal Axis2Placement3D? Position { get; set; }
        internal double MajorRadius { get; set; } = 0.0;
        internal bool SelectOuter { get; set; } = false;

        private int _positionId;

        internal DegenerateToroidalSurface(long id) : base(id, "DEGENERATE_TOROIDAL_SURFACE") { }

        internal void SetReferences(int positionId)
        {
            _positionId = positionId;
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            if (entityMap.TryGetValue(_positionId, out StepEntity? positionEntity) &&
                positionEntity is Axis2Placement3D position)
                Position = position;
        }

        internal override string ToDisplayString()
        {
            // The radius prints with three decimals and the flag as a word, so 2.5 and true read
            // radius 2.500 outer.
            return $"DEGENERATE_TOROIDAL_SURFACE '{Id}' '{Name}' radius {MajorRadius:F3} {(SelectOuter ? "outer" : "inner")}";
        }
    }
}
