using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Sketch
{
    /// <summary>
    /// Smallest distances the sketch tells apart: a point moved by no more than Resolution, or a
    /// vector no longer than it, counts as unchanged or zero.
    /// </summary>
    public static class IwRestrictions
    {
        public const double Resolution = IwTolerance.IwDefaultTolerance;

        /// <summary>
        /// Resolution squared, for tests on squared lengths.
        /// </summary>
        public const double SquareResolution = Resolution * Resolution;
    }
}
