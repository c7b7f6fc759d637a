using System.Linq;

namespace Teltazo.SolidsSharp.StepFileReader
{
    /// <summary>
    /// Represents a Parabola curve entity from a STEP file.
    /// This class holds both the parsed data and resolved references.
    /// </summary>
    internal class Parabola : Conic
    {
        /// <summary>
        /// Held as parsed; the position reference is resolved by the Conic base.
        /// </summary>
        internal double FocalDistance { get; set; }

        internal Parabola(long id) : base(id, "PARABOLA")
        {
        }

        /// <summary>
        /// Takes an int id while the entity map is keyed by long; the value widens when looked up.
        /// </summary>
        internal void SetReferences(int positionId)
        {
            SetPositionReference(positionId);
        }

        /// <summary>
        /// Returns a formatted string representation of this curve
        /// </summary>
        internal override string ToDisplayString()
        {
            return $"PARABOLA '{Id}' '{Name}' focal distance {FocalDistance:F3}";
        }
    }

    /// <summary>
    /// Represents a Hyperbola curve entity from a STEP file.
    /// This class holds both the parsed data and resolved references.
    /// </summary>
    internal class Hyperbola : Conic
    {
        /// <summary>
        /// Both axis lengths are stored as parsed, with no sign or range check.
        /// </summary>
        internal double SemiAxis { get; set; }
        internal double SemiImagAxis { get; set; }

        internal Hyperbola(long id) : base(id, "HYPERBOLA")
        {
        }

        /// <summary>
        /// Only the placement is a reference; the axis lengths are plain values.
        /// </summary>
        internal void SetReferences(int positionId)
        {
            SetPositionReference(positionId);
        }

        /// <summary>
        /// Returns a formatted string representation of this curve
        /// </summary>
        internal override string ToDisplayString()
        {
            return $"HYPERBOLA '{Id}' '{Name}' semi-axes ({SemiAxis:F3}, {SemiImagAxis:F3})";
        }
    }
}
