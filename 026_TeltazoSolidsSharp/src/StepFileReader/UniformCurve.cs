using System.Linq;

namespace Teltazo.SolidsSharp.StepFileReader
{
    /// <summary>
    /// Represents a Uniform Curve entity from a STEP file.
    /// This class holds both the parsed data and resolved references.
    /// </summary>
    internal class UniformCurve : BSplineCurveWithKnots
    {
        /// <summary>
        /// Type name reaches BSplineCurve, which stores it as EntityType.
        /// </summary>
        internal UniformCurve(long id) : base(id, "UNIFORM_CURVE")
        {
        }

        /// <summary>
        /// Returns a formatted string representation of this curve
        /// </summary>
        internal override string ToDisplayString()
        {
            return $"UNIFORM_CURVE '{Id}' '{Name}' degree {Degree} with {ControlPoints.Count} control points";
        }
    }
}
