/*
 * Removes either faces or edges from a brep. For each removal it first stores a separate brep that
 * holds copies of the elements about to go, built with the source brep's tolerance. The copies are
 * made before any deletion, while the elements still exist. Faces are deleted one by one. Edges
 * first go through the topological delete, and only edges that caused no topology change and are
 * wire edges fall back to the simple wire delete.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Brep;


namespace Teltazo.SubCommands
{
    /// <summary>
    /// Removes faces or edges, keeping copies of removed faces and edges in DeleteFacesUndo.
    /// </summary>
    [Serializable()]
    [PersistedValueContract("psiw.subcommands.iwremovetopologynmo", 1)]
    public class IwRemoveTopologyNMO : IwNurbsModelerOperation
    {

        [NonSerialized()]
        protected IwTArray<IwFace> m_facesToDelete;
        [NonSerialized()]
        protected IwTArray<IwEdge> m_edgesToDelete;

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
 
            #region Remove Work Flow

            if (m_facesToDelete != null)
            {
                IwBrep oldFaces = new IwBrep();
                oldFaces.SetTolerance(brep.Tolerance,false);
                brep.CopyFaces(m_facesToDelete, oldFaces, null);
                // Each execution appends one brep for every list it processes, so DeleteFacesUndo
                // grows with both face and edge removals.
                DeleteFacesUndo.Add(oldFaces);

                foreach (IwFace face in m_facesToDelete)
                {         
                   brep.DeleteFace(face);    
                }
            }
            if (m_edgesToDelete != null)
            {
                IwTArray<IwVertex> DeleteEdgesInvalidVertices =new IwTArray<IwVertex>();
                //make a copy
                IwBrep oldEdges = new IwBrep();
                oldEdges.SetTolerance(brep.Tolerance, false);
                brep.CopyEdges(m_edgesToDelete, oldEdges);
                // Edge copies go into the same DeleteFacesUndo list as face copies.
                DeleteFacesUndo.Add(oldEdges);

                bool made_topo_change = false;

                foreach (IwEdge edge in m_edgesToDelete)
                {
                    // The out parameter is assigned on every call, so made_topo_change always
                    // reflects this edge and never the previous one.
                    brep.DeleteEdgeIfTopological(edge, false, out made_topo_change, DeleteEdgesInvalidVertices);

                    // An edge that was not removed topologically but is a wire edge is deleted
                    // through the simple wire path instead.
                    if ((made_topo_change == false) && (edge.IsWire()==true))
                    {
                        brep.DeleteWireEdgeSimple(edge);
                    }

                }
           }
            #endregion
            return IwModelerErrorCodes.Success;
        }
        public override IwModelerErrorCodes Update(IwBrep brep)
        {
            return IwModelerErrorCodes.Success;
        }
    }
}
