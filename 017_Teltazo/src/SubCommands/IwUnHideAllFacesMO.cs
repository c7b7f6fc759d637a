/*
 * Makes every hidden mesh face visible by clearing its not-visible flag, and remembers which faces
 * were hidden so Undo can restore them. Each such face is stored as a one-based index paired with
 * its full prior flag value, and Undo writes those flags back.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;

namespace Teltazo.SubCommands
{
    [Serializable()]
    public class IwUnHideAllFacesMO : IwMeshOperation
    {
        [NonSerialized()]
        IwTArray<Int32> m_undoFaces;
        IwTArray<ListNodeBitFlags> m_visibilityUndo;
        public IwUnHideAllFacesMO()
        {
            
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwMesh mesh)
        {
            m_undoFaces = new IwTArray<int>();
            m_visibilityUndo = new IwTArray<ListNodeBitFlags>();
            for (int i = 0; i < mesh.FaceBitFlags.Size; i++)
            {
                if (IwAObject.TestFlagStatic(mesh.FaceBitFlags[i], ListNodeBitFlags.NotVisibleBitFlag))
                {
                    // With undo disabled, both lists stay empty, so Undo restores nothing.
                    if (!UndoDisabled)
                    {
                        // The index is stored one-based. The face at index 4 is recorded as 5, and
                        // Undo writes back to 5 - 1 = 4.
                        m_undoFaces.Add(i + 1);
                        m_visibilityUndo.Add(mesh.FaceBitFlags[i]);
                    }

                    mesh.FaceBitFlags[i] = IwAObject.ClearFlagStatic(mesh.FaceBitFlags[i], ListNodeBitFlags.NotVisibleBitFlag);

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
            for (int i = 0; i < m_visibilityUndo.Size; i++)
            {
                // Entries below 1 cannot address a face and are skipped.
                if (m_undoFaces[i] >= 1)
                {
                    mesh.FaceBitFlags[m_undoFaces[i] - 1] = m_visibilityUndo[i];
                }
               
            }
            return IwModelerErrorCodes.Success;
        }
    }
}
