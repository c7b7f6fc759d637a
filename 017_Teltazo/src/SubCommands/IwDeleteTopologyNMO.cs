/*
 * Deletes a chosen set of faces from a brep, or the faces around a chosen set of edges, together
 * with the wire edges and shell vertices left around them. Execution first writes the whole brep
 * to the undo stream, and Undo reads that copy back, so no per-element undo data is kept. Edge
 * input is turned into faces first. Edges and vertices are then gathered from those faces before
 * anything is deleted, and deletion runs faces, then edges, then vertices. The ID mappers are
 * regenerated at the end whether or not any list was set.
 */
using System;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Brep;

namespace Teltazo.SubCommands
{
    [Serializable()]
    [PersistedValueContract("psiw.subcommands.iwdeletetopologynmo", 1)]
    public class IwDeleteTopologyNMO : IwNurbsModelerOperation
    {

        [NonSerialized()]
        protected IwTArray<IwFace> m_facesToDelete;
        [NonSerialized()]
        protected IwTArray<IwEdge> m_edgesToDelete;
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
            // This must run before any deletion so that Undo, which reads this stream back, gets
            // the brep as it was.
            WriteBrepToUndoStream(brep);

            #region Delete Work Flow

            // Topological Delete
            // Delete the given set of faces and edges from the Brep.
            // Delete all wire edges connected to the faces or specified in d.E.

            if (m_edgesToDelete != null)
            {
                // When edges are given, the faces adjacent to them replace the face list, so
                // deleting edges also removes their neighbouring faces.
                IwTArray<IwFace> faces = IwNurbsModelerFunctions.GetFacesOfEdges(m_edgesToDelete);
                m_facesToDelete = faces;
            }
            if (m_facesToDelete != null)
            {
                // Edges and vertices are gathered here, before any deletion, while the faces still
                // link to them.
                IwTArray<IwEdge> edges = IwNurbsModelerFunctions.GetEdgesOfFaces(m_facesToDelete);
                IwTArray<IwVertex> verts = IwNurbsModelerFunctions.GetVerticesOfFaces(m_facesToDelete);

                if (m_edgesToDelete != null)
                {
                    foreach (IwEdge edge in m_edgesToDelete)
                    {
                        // Only requested edges that are already wire edges join the list. Each is
                        // added once, along with its two end vertices.
                        if (edge.IsWire())
                        {
                            edges.AddUnique(edge);
                            verts.AddUnique(edge.StartVertex);
                            verts.AddUnique(edge.EndVertex);
                        }
                    }

                }

                brep.EditingEnabled = true;
                foreach (IwFace face in m_facesToDelete)
                {
                    brep.DeleteFaceAdvanced(face, true);
                }

                foreach (IwEdge edge in edges)
                {
                    // The wire test runs after all face deletions, so it sees the topology those
                    // deletions left behind.
                    if (edge.IsWire())
                    {
                        brep.DeleteEdge(edge, true);
                    }
                }

                foreach (IwVertex vert in verts)
                {
                    if (vert.IsShellVertex())
                    {
                        brep.DeleteVertex(vert, false);
                    }
                }

            }
           //fix the id's
            brep.IDMappersGenerateUsingExistingUniqueIDs();
           
            #endregion
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Undo(out IwBrep brep)
        {
            // Replaces the caller's brep with the copy written at the start of execution.
            ReadBrepFromUndoStream(out brep);

            return IwModelerErrorCodes.Success;
        }
        public override IwModelerErrorCodes Update(IwBrep brep)
        {
            return IwModelerErrorCodes.Success;
        }
    }
}
