/*
 * Deletes a face selection or an edge selection from a brep. Before deleting, it copies the items
 * into a new brep with the same tolerance and keeps that copy in DeleteFacesUndo. Only the removed
 * pieces are kept, not a snapshot of the whole brep.
 */
using System;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Construction;
using System.Runtime.Serialization.Formatters.Binary;
using Teltazo.VPGASubObjectCommands;

namespace Teltazo.BrepModeler
{
    [Serializable]
    public class IwRemoveTopologyNMO : IwNurbsModelerOperation
    {
        /// <summary>
        /// These fields are NonSerialized, so a deserialized copy has both selections null and
        /// deletes nothing.
        /// </summary>
        [NonSerialized]
        protected IwTArray<IwFace> m_facesToDelete;
        [NonSerialized]
        protected IwTArray<IwEdge> m_edgesToDelete;

        /// <summary>
        /// Each constructor copies the caller's array and leaves the other selection null, so only
        /// one of the two branches below runs.
        /// </summary>
        public IwRemoveTopologyNMO(IwTArray<IwFace> facesToDelete)
        {
            m_facesToDelete = new IwTArray<IwFace>(facesToDelete);
        }

        public IwRemoveTopologyNMO(IwTArray<IwEdge> edgesToDelete)
        {
            m_edgesToDelete = new IwTArray<IwEdge>(edgesToDelete);
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwBrep brep)
        {
            if (m_facesToDelete != null)
            {
                IwBrep undoBrep = new IwBrep();
                undoBrep.SetTolerance(brep.Tolerance);
                // The copy is made before any deletion, while the faces still belong to the brep.
                brep.CopyFaces(m_facesToDelete, undoBrep);
                this.DeleteFacesUndo.Add(undoBrep);

                foreach (IwFace face in m_facesToDelete)
                {
                    brep.DeleteFace(face);
                }
            }

            if (m_edgesToDelete != null)
            {
                IwTArray<IwVertex> splicedVerts = new IwTArray<IwVertex>();

                IwBrep undoBrep = new IwBrep();
                undoBrep.SetTolerance(brep.Tolerance);

                // The copied edges are stored before deletion, as the faces are above.
                brep.CopyEdges(m_edgesToDelete, undoBrep);
                this.DeleteFacesUndo.Add(undoBrep);

                bool deleteSuccessful = false;
                foreach (IwEdge edge in m_edgesToDelete)
                {
                    // Topological deletion is tried first, and a wire edge that it did not delete
                    // falls back to DeleteWireEdgeSimple.
                    brep.DeleteEdgeIfTopological(edge, false, ref deleteSuccessful, splicedVerts);
                    if (!deleteSuccessful && edge.IsWire())
                    {
                        brep.DeleteWireEdgeSimple(edge);
                    }
                }
            }

            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Update(IwBrep brep)
        {
            return IwModelerErrorCodes.Success;
        }
    }
}
