/*
 * Cuts faces of a poly brep along line segments and then moves vertices, building on
 * IwMoveVerticesPMO. The constructor takes a flat list of segment end points and a per-face count
 * of how many consecutive segments belong to each face, and it checks that these lists agree.
 * ExecuteCommandInternal saves the brep to the undo stream, merges each face's segments into that
 * face and gathers the resulting edges in NewEdges. It then applies the vertex movements, and Undo
 * reads the saved stream back.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class IwSliceFacesWithLinesAndMovePMO : IwMoveVerticesPMO
    {
        /// <summary>
        /// Only the face list is NonSerialized; the counts and end points are serialized. A
        /// deserialized copy therefore keeps the lines but has a null face list.
        /// </summary>
        [NonSerialized]
        protected IwTArray<IwPolyFace> m_facesToCut;
        protected IwTArray<int> m_numberSegmentsOnFace;
        public IwTArray<IwVector3d> m_lineStartPoints;
        public IwTArray<IwVector3d> m_lineEndPoints;
        /// <summary>
        /// Set from the useCurvature argument. When true, the edge movements gathered during
        /// splitting are applied before the stored movements.
        /// </summary>
        public bool CosmeticEdge { get; set; }

        [NonSerialized] private IwTArray<IwPolyFace> m_newFaces;
        public IwTArray<IwPolyFace> NewFaces
        {
            get { return m_newFaces; }
            set { m_newFaces = value; }
        }

        [NonSerialized] private IwTArray<IwPolyEdge> m_newEdges; 
        public IwTArray<IwPolyEdge> NewEdges
        {
            get { return m_newEdges; }
            set { m_newEdges = value; }
        }

        public IwSliceFacesWithLinesAndMovePMO(IwTArray<IwPolyFace> facesToCut, IwTArray<int> numberSegmentsOnFace, IwTArray<IwVector3d> lineStartPoints, IwTArray<IwVector3d> lineEndPoints, Dictionary<IwPolyEdge, IwVector3d> vertexMovements, bool useCurvature = false) : base(vertexMovements, false)
        {
            CosmeticEdge = useCurvature;

            // Three checks follow: one count per face, as many start points as end points, and
            // counts that sum to the number of segments. For faces A and B with counts 2 and 1,
            // three start points and three end points are needed.
            if (numberSegmentsOnFace.Size != facesToCut.Size)
            {
                IwAssert.Throw();
            }

            var sumOfSegments = 0;

            foreach (var i in numberSegmentsOnFace)
            {
                sumOfSegments += i;
            }

            if (lineStartPoints.Size != lineEndPoints.Size)
            {
                IwAssert.Throw();
            }

            if (sumOfSegments != lineStartPoints.Size)
            {
                IwAssert.Throw();
            }

            m_facesToCut = new IwTArray<IwPolyFace>(facesToCut);
            m_numberSegmentsOnFace = new IwTArray<int>(numberSegmentsOnFace);
            m_lineStartPoints = new IwTArray<IwVector3d>(lineStartPoints);
            m_lineEndPoints = new IwTArray<IwVector3d>(lineEndPoints);
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
        {
            WritePolyBrepToUndoStream(polyBrep);
            UndoDisabled = true;

            var startArray = new IwTArray<IwVector3d>();
            var endArray = new IwTArray<IwVector3d>();
            // This index runs across all faces without being reset, so each face's segments follow
            // those of the faces before it. With counts 2 and 1, face 0 takes segments 0 and 1 and
            // face 1 takes segment 2.
            var pLineIndex = 0;
            var facesUndoGet = new IwTArray<IwPolyFace>();
            var edgesUndoGet = new IwTArray<IwPolyEdge>();

            // The NewEdges array from an earlier run is disposed and replaced.
            if (NewEdges != null)
            {
                NewEdges.Dispose();
            }

            NewEdges = new IwTArray<IwPolyEdge>();
            var edgeMovementsOnSplit = new Dictionary<IwPolyEdge, IwVector3d>();

            // The count list sets the loop bound; the constructor made it the same length as the
            // face list.
            for (var polyFaceIndex = 0; polyFaceIndex < m_numberSegmentsOnFace.Size; polyFaceIndex++)
            {
                int segmentsOnFace = m_numberSegmentsOnFace[polyFaceIndex];

                startArray.ReSet();
                endArray.ReSet();

                var polyFace = m_facesToCut[polyFaceIndex];

                for (var i = 0; i < segmentsOnFace; i++)
                {
                    startArray.Add(m_lineStartPoints[pLineIndex]);
                    endArray.Add(m_lineEndPoints[pLineIndex]);
                    ++pLineIndex;
                }

                MergeLineSegmentsIntoFace(polyFace, startArray, endArray, edgesUndoGet, true, CosmeticEdge, edgeMovementsOnSplit);
                NewEdges.Append(edgesUndoGet);
            }

            if (CosmeticEdge)
            {
                MoveVertices(edgeMovementsOnSplit, null, false);
            }

            // The movements inherited from IwMoveVerticesPMO are applied last, after any split
            // movements.
            if (m_vertexMovements != null)
            {
                MoveVertices(m_vertexMovements, null, false);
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
