using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.StepFileReader;

namespace Teltazo.SolidsSharp.StepFileReader
{
    /// <summary>
    /// Represents a B-Spline Curve entity from a STEP file.
    /// This class holds both the parsed data and resolved references.
    /// </summary>
    internal class BSplineCurveWithKnots : BSplineCurve
    {
        /// <summary>
        /// Stored as parsed text; no conversion reads it here.
        /// </summary>
        internal string KnotSpec { get; set; } = "";

        internal BSplineCurveWithKnots(long id, string entitytype = "B_SPLINE_CURVE_WITH_KNOTS") : base(id, entitytype)
        {
            EntityType = entitytype;
        }

        /// <summary>
        /// Adds nothing to the base resolve; the control points are resolved by BSplineCurve.
        /// </summary>
        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            base.ResolveReferences(entityMap);
        }

        /// <summary>
        /// Returns a formatted string representation of this curve
        /// </summary>
        internal override string ToDisplayString()
        {
            return $"B_SPLINE_CURVE_WITH_KNOTS '{Id}' '{Name}' degree {Degree} with {ControlPoints.Count} control points and {Knots.Count} knots";
        }

        /// <summary>
        /// Hides the base method with the same signature and only forwards to it.
        /// </summary>
        internal void SetReferences(List<long> controlPointRefs)
        {
            base.SetReferences(controlPointRefs);
        }
    }
}
