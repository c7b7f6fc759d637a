/*
 * Shows a chosen set of faces, then shows each hidden vertex that now touches a visible face or a
 * visible wire edge whose radial edge is also a wire. The constructor copies the faces into its
 * own array. Unless undo is disabled, execution records the face ids and their prior visibility,
 * then shows the faces and rescans every vertex of the brep. Undo restores the recorded face
 * visibility and hides the vertices this step showed; Update does nothing.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.VPGASubObjectCommands
{

    [Serializable()]
    public class IwUnHideFacesPMO : IwPolyModelingOperation
    {
        /// <summary>
        /// The face objects are not serialized; the id, visibility and vertex lists are.
        /// </summary>
        [NonSerialized()]
        private IwTArray<IwPolyFace> m_faces;
        private IwTArray<int> m_undoFaces;
        private IwTArray<bool> m_visibilityUndo;
        private IwTArray<int> m_undoVertices;


        public IwUnHideFacesPMO(IwTArray<IwPolyFace> faces)
        {
            m_faces = new IwTArray<IwPolyFace>();
            m_faces.Append(faces);
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
        {
            m_undoFaces = new IwTArray<int>();
            m_undoVertices = new IwTArray<int>();

            // With undo disabled, m_visibilityUndo stays null and m_undoFaces stays empty.
            if (!UndoDisabled)
            {
                m_visibilityUndo = new IwTArray<bool>();
                // Both lists share the face count, so index i in each describes the same face. For
                // example, a face that was already visible records true and is restored to true by
                // Undo.
                m_visibilityUndo.SetSize(m_faces.Size);
                m_undoFaces.SetSize(m_faces.Size);
                for (int i = 0; i < m_faces.Size; i++)
                {
                    m_visibilityUndo[i] = m_faces[i].IsVisible;
                    m_undoFaces[i] = m_faces[i].UniqueId;
                }

            }

            foreach (IwPolyFace face in m_faces)
            {
                face.IsVisible = true;
            }

            IwTArray<IwPolyVertex> polyVertices = new IwTArray<IwPolyVertex>();
            polyBrep.GetPolyVertices(polyVertices);

            IwTArray<IwPolyEdge> startingPolyEdges = new IwTArray<IwPolyEdge>();
            foreach (IwPolyVertex vertex in polyVertices)
            {
                vertex.GetStartingPolyEdges(startingPolyEdges);
                // Only hidden vertices are examined; visible ones are never changed or recorded.
                if (!vertex.IsVisible)
                {
                    bool invisible = true;
                    // The first visible face found ends the scan. A qualifying wire edge also
                    // marks the vertex as not invisible, but lets the scan continue.
                    foreach (IwPolyEdge edge in startingPolyEdges)
                    {
                        if (edge.PolyFace != null && edge.PolyFace.IsVisible == true)
                        {
                            invisible = false;
                            break;
                        }
                        else if (edge.IsWire() && edge.Radial != null && edge.Radial.IsWire() && edge.IsVisible)
                        {
                            invisible = false;
                        }
                    }

                    if (!invisible)
                    {
                        if (!UndoDisabled)
                        {
                            m_undoVertices.Add(vertex.UniqueId);
                        }
                        vertex.IsVisible = !invisible;
                    }
                }



            }
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
        {
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Undo(IwPolyBrep polyBrep)
        {
            // Undo restores each listed face to the visibility it had before this step.
            for (int i = 0; i < m_visibilityUndo.Size; i++)
            {
                polyBrep.IDMappersGetPolyFace(m_undoFaces[i]).IsVisible = m_visibilityUndo[i];
            }

            foreach (int id in m_undoVertices)
            {
                polyBrep.IDMappersGetPolyVertex(id).IsVisible = false;
            }

            return IwModelerErrorCodes.Success;
        }
    }
}
