using System.Runtime;
using System.Runtime.CompilerServices;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Curve
{
    internal class IwNURBSGlobals
    {
        /// <summary>
        /// Weights must stay between 0.001 and 100.
        /// </summary>
        internal const double MinWeight = 0.001;          // minimum weight value
        internal const double MaxWeight = 100.0;           //  maximum weight value
        internal const int MaximumDegree = 32;                 // maximum NURBS degree
        internal const int MaximumDerivative = 7;              // highest derivative
    }
}
