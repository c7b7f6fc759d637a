using System.Linq;

namespace Teltazo.SolidsSharp.StepFileReader
{
    /// <summary>
    /// Represents a Bezier Curve entity from a STEP file.
    /// This class holds both the parsed data and resolved references.
    /// </summary>
    internal class BezierCurve : BSplineCurveWithKnots
    {
        /// <summary>
        /// The entitytype argument is ignored; the type is always BEZIER_CURVE.
        /// </summary>
        internal BezierCurve(long id, string entitytype = "BEZIER_CURVE") : base(id, "BEZIER_CURVE")
        {
        }

        /// <summary>
        /// Returns a formatted string representation of this curve
        /// </summary>
        internal override string ToDisplayString()
        {
            return $"BEZIER_CURVE '{Id}' '{Name}' degree {Degree} with {ControlPoints.Count} control points";
        }
    }
}
