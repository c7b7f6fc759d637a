/*
 * Keeps the face indices to raise, which are not serialized, and a serialized snapshot of
 * smoothing-group values for undo.
 */
using System;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SubCommands
{
    public partial class IwIncreaseQuadWrapLevelMO
    {
        #region Private Member Variables

        [NonSerialized] protected IwTArray<int> m_facesToSet;
        private IwTArray<int> m_smoothingGroupsUndo;

        #endregion

    }
}
