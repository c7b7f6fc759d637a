/*
 * Keeps the indices of faces made visible, which are not serialized, and their full flag words,
 * which are.
 */
using System;
using Teltazo.SolidsSharp.Core;
using VPGACommon;

namespace Teltazo.VPGASubObjectCommands
{
    public partial class IwUnHideAllFacesMO
    {
        #region Private Member Variables

        [NonSerialized]
        private IwTArray<int> m_undoFaces;
        private IwTArray<ListNodeBitFlags> m_visibilityUndo;

        #endregion

    }
}
