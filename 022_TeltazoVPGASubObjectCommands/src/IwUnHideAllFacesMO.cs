/*
 * Clears the IW_INVISIBLE flag on every face that has it and can undo this. Execute walks the face
 * flag array. For each hidden face it records the index and the whole flag word in two parallel
 * lists, then clears the bit. Undo writes each saved flag word back at its index.
 */
using System;
using Teltazo.SolidsSharp.Errors;
using Teltazo.SolidsSharp.Mesh;
using VPGACallbacks;
using VPGACommon;
using Teltazo.SolidsSharp.VpgaObjects;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public partial class IwUnHideAllFacesMO : IwMeshOperation
    {
        #region Constructors

        public IwUnHideAllFacesMO()
        {

        }

        #endregion

        #region Public/Protected methods

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwMesh mesh)
        {
            m_undoFaces = new IwTArray<int>();
            m_visibilityUndo = new IwTArray<ListNodeBitFlags>();

            // The loop bound is the length of FaceBitFlags, not NumberOfFaces.
            for (int faceNum = 0; faceNum < mesh.FaceBitFlags.Size; faceNum++)
            {
                if (IwListNode.TestFlagStatic(mesh.FaceBitFlags[faceNum], ListNodeBitFlags.IW_INVISIBLE))
                {
                    // The index and the flag word are added together, so both lists keep equal
                    // length. When undo is disabled both stay empty and Undo changes nothing.
                    if (!UndoDisabled)
                    {
                        m_undoFaces.Add(faceNum);
                        m_visibilityUndo.Add(mesh.FaceBitFlags[faceNum]);
                    }
                    mesh.FaceBitFlags[faceNum] = IwListNode.ClearFlagStatic(mesh.FaceBitFlags[faceNum], ListNodeBitFlags.IW_INVISIBLE);
                }
            }

            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Update(IwMesh mesh)
        {
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Undo(IwMesh mesh)
        {
            // Example: if faces 2 and 5 were hidden, the lists hold {2, 5} and their old flags.
            // Undo restores exactly those two words, IW_INVISIBLE bit included.
            for (int n = 0; n < m_visibilityUndo.Size; n++)
            {
                // Negative entries are skipped rather than used as indices.
                if (m_undoFaces[n] >= 0)
                {
                    mesh.FaceBitFlags[m_undoFaces[n]] = m_visibilityUndo[n];
                }
            }

            return IwModelerErrorCodes.Success;
        }
        #endregion

    }
}
