/*
 * Defines a stateless test whose one check accepts any composite face passed to it.
 */
using Teltazo.Solids;

namespace Teltazo.SolidsApplications
{
    public class IwMTNQualityGrowCallback
    {
        #region Constructor
        public IwMTNQualityGrowCallback()
        { }
        #endregion Constructor

        #region Public methods

        public bool PassesTest(IwMTNCompositeFace compositeFace)
        {
            // The argument is never read, so null also passes.
            return true;
        }
        #endregion Public methods
    }
}
