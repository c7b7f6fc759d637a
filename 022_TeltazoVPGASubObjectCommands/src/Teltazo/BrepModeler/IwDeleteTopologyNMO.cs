/*
 * Deletes a face selection, or an edge selection widened to the faces around it, from a brep.
 * Before any change it stores a full serialized snapshot, and Undo returns that snapshot. Faces
 * are deleted first, then the collected edges that are wire at that point, then the collected
 * vertices that are shell vertices. The brep's ID mappers are then rebuilt from the existing
 * unique IDs.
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
    public class IwDeleteTopologyNMO : IwNurbsModelerOperation
    {
        /// <summary>
        /// The selections are NonSerialized, so a deserialized copy of this operation has both
        /// arrays null and deletes nothing.
        /// </summary>
        [NonSerialized]
        protected IwTArray<IwFace> m_facesToDelete;
        [NonSerialized]
        protected IwTArray<IwEdge> m_edgesToDelete;

        /// <summary>
        /// Each constructor copies the caller's array into a new one and leaves the other selection
        /// null.
        /// </summary>
        public IwDeleteTopologyNMO(IwTArray<IwFace> facesToDelete)
        {
            m_facesToDelete = new IwTArray<IwFace>(facesToDelete);
        }

        public IwDeleteTopologyNMO(IwTArray<IwEdge> edgesToDelete)
        {
            m_edgesToDelete = new IwTArray<IwEdge>(edgesToDelete);
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwBrep brep)
        {
            // The snapshot is taken before any edit. When UndoDisabled is set, no snapshot is made
            // and Undo hands back a null brep.
            WriteBrepToUndoStream(brep);

            if (m_edgesToDelete != null)
            {
                // An edge selection is widened to every face touching those edges, and this
                // replaces any face selection.
                IwTArray<IwFace> facesToDelete = IwNurbsModelerFunctions.GetFacesOfEdges(m_edgesToDelete);
                m_facesToDelete = facesToDelete;
            }

            if (m_facesToDelete != null)
            {
                IwTArray<IwEdge> topEdgesToDelete = IwNurbsModelerFunctions.GetEdgesOfFaces(m_facesToDelete);
                IwTArray<IwVertex> allVertsToUndelete = IwNurbsModelerFunctions.GetVerticesOfFaces(m_facesToDelete);

                if (m_edgesToDelete != null)
                {
                    // Wire edges from the selection, and both of their end vertices, are added by
                    // hand so that they are deleted even when no face leads to them.
                    foreach (IwEdge edge in m_edgesToDelete)
                    {
                        if (edge.IsWire())
                        {
                            topEdgesToDelete.AddUnique(edge);
                            allVertsToUndelete.AddUnique(edge.StartVertex);
                            allVertsToUndelete.AddUnique(edge.EndVertex);
                        }
                    }
                }

                brep.EditingEnabled = true;

                // delete faces
                foreach (IwFace face in m_facesToDelete)
                {
                    brep.DeleteFaceAdvanced(face, true);
                }

                // delete edges
                foreach (IwEdge edge in topEdgesToDelete)
                {
                    // An edge is removed only if it is wire at this point, after the faces have
                    // been deleted.
                    if (edge.IsWire())
                        brep.DeleteEdge(edge, true);
                }

                // delete verteces
                foreach (IwVertex vertex in allVertsToUndelete)
                {
                    if (vertex.IsShellVertex())
                        brep.DeleteVertex(vertex, false);
                }
            }

            brep.IDMappersGenerateUsingExistingUniqueIDs();
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Undo(out IwBrep brep)
        {
            ReadBrepFromUndoStream(out brep);
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Update(IwBrep brep)
        {
            return IwModelerErrorCodes.Success;
        }
    }
}
