/*
 * Cuts a mesh apart along chosen edges. Execution snapshots polyBrep to the undo stream and then
 * splits the mesh at the edges. Undo restores the snapshot, and Update does nothing.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using System;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class IwUnSewSubsetPMO : IwPolyModelingOperation
    {
        /// <summary>
        /// This field is not serialized, so it is null after deserialization, and execution then
        /// does nothing.
        /// </summary>
        [NonSerialized]
        protected IwTArray<IwPolyEdge> m_edgesToUnSew;

        public IwUnSewSubsetPMO(IwTArray<IwPolyEdge> edgesToUnSew)
        {
            m_edgesToUnSew = new IwTArray<IwPolyEdge>(edgesToUnSew);
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
        {
            if (m_edgesToUnSew != null)
            {
                // The snapshot comes before the split, because Undo restores from it.
                WritePolyBrepToUndoStream(polyBrep);
                UndoDisabled = true;
                polyBrep.SplitMeshAtEdges(
                m_edgesToUnSew
                );
            }
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
        {
            return IwModelerErrorCodes.Success;
        }
        public override IwModelerErrorCodes Undo(IwPolyBrep polyBrep)
        {
            return UpdatePolyBrepFromUndoStream(polyBrep);
        }
    }
}
