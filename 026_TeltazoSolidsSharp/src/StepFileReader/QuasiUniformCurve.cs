using System.Linq;

namespace Teltazo.SolidsSharp.StepFileReader
{
    /// <summary>
    /// Represents a Quasi Uniform Curve entity from a STEP file.
    /// This class holds both the parsed data and resolved references.
    /// </summary>
    internal class QuasiUniformCurve : BSplineCurveWithKnots
    {
        /// <summary>
        /// Type name passes through BSplineCurveWithKnots, which sets EntityType to it.
        /// </summary>
        internal QuasiUniformCurve(long id) : base(id, "QUASI_UNIFORM_CURVE")
        {
        }

        /// <summary>
        /// Returns a formatted string representation of this curve
        /// </summary>
        internal override string ToDisplayString()
        {
            return $"QUASI_UNIFORM_CURVE '{Id}' '{Name}' degree {Degree} with {ControlPoints.Count} control points";
        }
    }
}
