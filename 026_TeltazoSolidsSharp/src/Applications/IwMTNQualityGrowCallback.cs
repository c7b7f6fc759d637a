/*
 * Supplies a test that accepts every composite face it is given.
 */
namespace Teltazo.SolidsSharp.Applications
{
    internal class IwMTNQualityGrowCallback
    {
        internal bool PassesTest(IwMTNCompositeFace compositeFace)
        {
            // The argument is never read, so a null face also passes.
            return true;
        }
    }
}
