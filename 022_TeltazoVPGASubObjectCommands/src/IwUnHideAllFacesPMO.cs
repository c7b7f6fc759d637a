/*
 * Makes every hidden face and every hidden vertex of the brep visible, and records the ids of only
 * those it changed. Undo hides the recorded faces and vertices again after looking up each id,
 * skipping any that the brep no longer resolves. Update does nothing. No input set is needed, so
 * the constructor is empty.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable()]
    public class IwUnHideAllFacesPMO : IwPolyModelingOperation
    {
        /// <summary>
        /// The face id list is not serialized, so it is null after deserialization. Undo then skips
        /// both loops, even though the vertex list is serialized.
        /// </summary>
        [NonSerialized()]
        private IwTArray<int> m_undoFaces;
        private IwTArray<int> m_undoVertices;


        public IwUnHideAllFacesPMO()
        {
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
        {
            IwTArray<IwPolyFace> allFaces = new IwTArray<IwPolyFace>();

            polyBrep.GetPolyFaces(allFaces);

            m_undoFaces = new IwTArray<int>();
            m_undoVertices = new IwTArray<int>();
            // Only the ids of faces that were hidden are recorded.

            for (int i = 0; i < allFaces.Size; i++)
            {
                if (!allFaces[i].IsVisible)
                {
                    allFaces[i].IsVisible = true;
                    m_undoFaces.Add(allFaces[i].UniqueId);
                }


            }

            IwTArray<IwPolyVertex> polyVertices = new IwTArray<IwPolyVertex>();
            polyBrep.GetPolyVertices(polyVertices);
            // Vertices are handled independently of the faces: every hidden vertex is shown,
            // whether or not a visible face touches it.
            foreach (IwPolyVertex vertex in polyVertices)
            {
                if (!vertex.IsVisible)
                {
                    vertex.IsVisible = true;
                    m_undoVertices.Add(vertex.UniqueId);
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

            if (m_undoFaces != null)
            {
                for (int i = 0; i < m_undoFaces.Size; i++)
                {
                    IwPolyFace face = polyBrep.IDMappersGetPolyFace(m_undoFaces[i]);
                    // A null result means the id no longer maps to a face on this brep.
                    if (face != null)
                    {
                        face.IsVisible = false;
                    }
                }

                foreach (int id in m_undoVertices)
                {
                    IwPolyVertex vertex = polyBrep.IDMappersGetPolyVertex(id);
                    if (vertex != null)
                    {
                        vertex.IsVisible = false;
                    }
                }
            }


            return IwModelerErrorCodes.Success;
        }
    }
}
