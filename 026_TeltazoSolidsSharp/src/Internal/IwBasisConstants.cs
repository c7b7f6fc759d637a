/*
 * Holds numeric limits as constants; MAX_NumberOrder sizes IwNurbsBasis's per-thread scratch
 * arrays.
 */
namespace Teltazo.SolidsSharp.Internal
{
    internal sealed class IwBasisConstants
    {
        internal const double EPSILON_MULT = 0.001;
        internal const double EXPONENT_LIMIT = 100d;
        internal const int MAX_NumberOrder = 32;
        internal const int MAX_DEGREE = 7;
    }
}
