using System.Collections.Generic;

namespace Teltazo.SolidsSharp.StepFileReader
{
    /// <summary>
    /// Represents a Surface of Revolution entity in STEP format.
    /// This surface is created by revolving a curve around an axis.
    /// </summary>
    internal class SurfaceOfRevolution : SweptSurface
    {
        /// <summary>
        /// Internal so the parser can read the raw axis id.
        /// </summary>
        internal int _axisPositionId;
        internal Axis1Placement? AxisPosition { get; set; }

        internal SurfaceOfRevolution(long id) : base(id, "SURFACE_OF_REVOLUTION")
        {
        }

        internal void SetReferences(int sweptCurveId, int axisPositionId)
        {
            SetSweptCurveReference(sweptCurveId);
            _axisPositionId = axisPositionId;
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // The swept curve is resolved by the base before the axis.
            base.ResolveReferences(entityMap);

            // Resolve axis position reference
            if (entityMap.TryGetValue(_axisPositionId, out var axisEntity))
            {
                // A failed lookup or an entity of the wrong type leaves AxisPosition unchanged.
                if (axisEntity is Axis1Placement axis)
                    AxisPosition = axis;
            }
        }

        internal override string ToDisplayString()
        {
            return $"SURFACE_OF_REVOLUTION '{Id}' '{Name}' revolving {SweptCurve?.EntityType ?? "unknown curve"}";
        }
    }
}
