/*
 * Keeps the face indices to flip, which are not serialized, and the serialized list that Undo
 * flips again.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Errors;
using VPGACommon;

namespace Teltazo.VPGASubObjectCommands
{
    public partial class IwFlipSpecifiedNormalsMO
    {
        #region Private Member Variables

        [NonSerialized] protected IwTArray<int> m_facesToFlip;
        private IwTArray<int> m_undoNormals;

        #endregion

    }
}
