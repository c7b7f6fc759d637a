/*
 * Keeps one parameter value on a sweeper built on the shared surface-sweeper base.
 */
namespace Teltazo.SolidsSharp.Construction
{
    sealed class IwParameterSweeper : IwSurfaceSweeper
    {
        double m_dParameter;

        /// <summary>
        /// Passes a as the 3D tolerance with a zero rotation angle, and stores b.
        /// </summary>
        private IwParameterSweeper(double a, double b) : base(a,0,0,0)
        {
            m_dParameter = b;
        }
    }
}
