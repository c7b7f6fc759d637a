/*
 * Holds the per-face smoothing-group values saved before clearing, which Undo writes back.
 */
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SubCommands
{
    public partial class IwClearQuadWrapLevelMO
    {
        #region Private Member Variables

        private IwTArray<int> m_smoothingGroupUndo;

        #endregion

    }
}
