/*
 * Hides a chosen set of faces, then hides each visible vertex that is left without a visible face
 * or a qualifying wire edge. Unless undo is disabled, execution records the face ids and their
 * prior visibility. It then hides the faces and rescans every vertex of the brep. Undo shows the
 * recorded faces and vertices again by looking up their ids, and Update does nothing.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.VPGASubObjectCommands
{

    [Serializable()]
    public class IwHideFacesPMO : IwPolyModelingOperation
    {
        /// <summary>
        /// The face objects are not serialized; the id and visibility lists are the parts that
        /// survive serialization.
        /// </summary>
        [NonSerialized()]
        private IwTArray<IwPolyFace> m_faces;
        private IwTArray<int> m_undoFaces;
        private IwTArray<bool> m_visibilityUndo;
        private IwTArray<int> m_undoVertices;


        public IwHideFacesPMO(IwTArray<IwPolyFace> faces)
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
                // Both lists are sized to the face count, so index i in each refers to the same
                // face.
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
                face.IsVisible = false;
            }


            IwTArray<IwPolyVertex> polyVertices = new IwTArray<IwPolyVertex>();
            polyBrep.GetPolyVertices(polyVertices);

            IwTArray<IwPolyEdge> startingPolyEdges = new IwTArray<IwPolyEdge>();
            foreach (IwPolyVertex vertex in polyVertices)
            {
                vertex.GetStartingPolyEdges(startingPolyEdges);
                // Only visible vertices are examined; hidden ones are never changed or recorded.
                if (vertex.IsVisible)
                {
                    bool visible = false;
                    // A vertex stays visible if a starting edge bounds a visible face, or if it is
                    // a visible wire edge whose radial edge is also a wire. The first case ends
                    // the scan early. The second lets the scan continue but gives the same result.
                    foreach (IwPolyEdge edge in startingPolyEdges)
                    {
                        if (edge.PolyFace != null && edge.PolyFace.IsVisible == true)
                        {
                            visible = true;
                            break;
                        }

                        else if (edge.IsWire() && edge.Radial != null && edge.Radial.IsWire() && edge.IsVisible)
                        {
                            visible = true;
                        }
                    }

                    if (!visible)
                    {
                        // Only vertices hidden by this step are recorded, so Undo shows exactly
                        // those again.
                        if (!UndoDisabled)
                        {
                            m_undoVertices.Add(vertex.UniqueId);
                        }
                        vertex.IsVisible = visible;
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
            for (int i = 0; i < m_visibilityUndo.Size; i++)
            {
                polyBrep.IDMappersGetPolyFace(m_undoFaces[i]).IsVisible = true;
            }

            foreach (int id in m_undoVertices)
            {
                polyBrep.IDMappersGetPolyVertex(id).IsVisible = true;
            }

            return IwModelerErrorCodes.Success;
        }
    }
}
