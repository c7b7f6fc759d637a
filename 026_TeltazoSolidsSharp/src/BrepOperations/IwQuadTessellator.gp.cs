using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.BrepOperations
{
    public partial class IwQuadTessellator
    {
        /// <summary>
        /// The two ascending parameter lists that AdjustP merges: Array1 for the max side of the
        /// face's UV domain and Array2 for the min side.
        /// </summary>
        internal sealed class ParameterBreaks
        {
            internal IwTArray<double> Array1 = new IwTArray<double>();
            internal IwTArray<double> Array2 = new IwTArray<double>();

            /// <summary>True if neither side has a parameter.</summary>
            internal bool IsEmpty()
            {
                return Array1.Size == 0 && Array2.Size == 0;
            }
        }
    }
}
