using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.StepFileReader
{
    /// <summary>
    /// Represents a B-Spline Curve entity from a STEP file.
    /// This class holds both the parsed data and resolved references.
    /// </summary>
    internal class RationalBSplineCurve : BSplineCurve
    {
        /// <summary>
        /// Copies the weights in list order, with no check that they match the control point count.
        /// </summary>
        internal IwTArray<double> GetIwWeights()
        {
            IwTArray<double> weights = new IwTArray<double>();

            foreach (var w in Weights)
            {
                weights.Add(w);
            }

            return weights;
        }

        internal List<double> Weights { get; set; } = new List<double>();

        /// <summary>
        /// The base gets B_SPLINE_CURVE and the type is then overwritten, so EntityType reads
        /// RATIONAL_B_SPLINE_CURVE.
        /// </summary>
        internal RationalBSplineCurve(long id) : base(id, "B_SPLINE_CURVE")
        {
            EntityType = "RATIONAL_B_SPLINE_CURVE";
        }

        /// <summary>
        /// Returns a formatted string representation of this curve
        /// </summary>
        internal override string ToDisplayString()
        {
            return $"RATIONAL_B_SPLINE_CURVE '{Id}' '{Name}' degree {Degree} with {ControlPoints.Count} control points ({Weights.Count} weights)";
        }
    }
}
