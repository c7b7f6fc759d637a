/*
 * Holds the normal vectors read from the mesh before recomputation, for Undo to assign back.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Loaders;
using VPGACommon;

namespace Teltazo.VPGASubObjectCommands
{
    public partial class IwRecalculateNormalsMO
    {
        #region Private Member Variables

        private IwTArray<IwVector3d> m_undoNormals;

        #endregion

    }
}
