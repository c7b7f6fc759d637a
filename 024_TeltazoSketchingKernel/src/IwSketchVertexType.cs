/*
 * Names vertex kinds numbered from zero in declaration order, so Smooth is the default.
 */
namespace Teltazo.SketchingKernel
{
    public enum IwSketchVertexType
    {
        Smooth,
        Corner,
        Derived,
        FirstDeriv,
        SecondDeriv,
        AccelDeriv,
        FirstDerivIn,
        SecondDerivIn,
        AccelDerivIn,
        /// <summary>
        /// ConstructionPoint is 9, the last value.
        /// </summary>
        ConstructionPoint,
    }
}
