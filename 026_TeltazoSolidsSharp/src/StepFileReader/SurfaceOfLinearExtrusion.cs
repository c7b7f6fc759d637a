/*
 * Holds an extrusion surface as two entity ids: the swept curve, stored through the SweptSurface
 * base, and the extrusion vector, stored here. ResolveReferences later exchanges both ids for
 * entities from the map.
 */
using System.Collections.Generic;

namespace Teltazo.SolidsSharp.StepFileReader
{
    /// <summary>
    /// Represents a Surface of Linear Extrusion entity in STEP format.
    /// This surface is created by sweeping a curve along a vector direction.
    /// </summary>
    internal class SurfaceOfLinearExtrusion : SweptSurface
    {
        internal int _extrudedDirectionId;
        internal Vector? ExtrudedDirection { get; set; }

        internal SurfaceOfLinearExtrusion(long id) : base(id, "SURFACE_OF_LINEAR_EXTRUSION")
        {
        }

        internal void SetReferences(int sweptCurveId, int extrudedDirectionId)
        {
            SetSweptCurveReference(sweptCurveId);
            _extrudedDirectionId = extrudedDirectionId;
        }


        internal override void ResolveReferences(Dictionary<long,StepEntity> entityMap)
        {
            // The base resolves the swept curve first. The direction then resolves only if its id
            // maps to a Vector; otherwise ExtrudedDirection keeps its earlier value.
            base.ResolveReferences(entityMap);

            if (entityMap.TryGetValue(_extrudedDirectionId, out var extrudedDirectionEntity) && extrudedDirectionEntity is Vector extrudedDirection)
            {
                ExtrudedDirection = extrudedDirection;
            }
        }

        internal override string ToDisplayString()
        {
            return $"SURFACE_OF_LINEAR_EXTRUSION '{Id}' '{Name}' extruding {SweptCurve?.EntityType ?? "unknown curve"}";
        }
    }
}
