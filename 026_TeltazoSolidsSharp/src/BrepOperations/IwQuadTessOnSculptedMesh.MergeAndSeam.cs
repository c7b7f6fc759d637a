/*
 * Finds pairs of polygon edges that come too close to each other without sharing a vertex, and
 * seams each chosen pair by merging vertices and then trying to rebuild quads around it.
 * CanMergeEdges searches every unaged face for one given edge. DoPairWiseJoinTest does the same
 * for a new face using a spatial tree, and CombineVerticesInGoodShapes repeats it over a work list
 * of faces. The rest of the file tests whether a straight segment stays close enough to the
 * underlying sculpted mesh, checks quad shapes, draws debug views, and fires rays across the mesh
 * to find the shortest direction from an edge to the opposite side.
 */
using System;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.BrepOperations
{
    public partial class IwQuadTessOnSculptedMesh : IwQuadTessellatorCommon
    {
        /// <summary>
        /// Returns true when a near edge was found and the seam made at least one quad; false when
        /// no pair qualifies. Candidates are scored by the length from
        /// LocateClosestCompatibleEdges, and the lowest score is merged.
        /// </summary>
        private bool CanMergeEdges(IwPolyEdge edge)
        {
            int debugCount;
            // The counter reports a value through debugCount, and the current state is drawn only
            // when it reports zero.
            new IwDebugCounter("CanMergeEdges", out debugCount);
            if (debugCount == 0)
            {
                Gfx.Erase();
                Draw();
                Gfx.Show(false);
            }
            IwTArray<IwPolyFace> faceList = PolyBrep.GetPolyFaces();
            IwPolyEdge edgeA = edge;
            // Edges up to three steps around the loop in either direction from edgeA, plus edgeA
            // itself, are skipped below, so direct loop neighbours are never reported as being too
            // close to edgeA.
            IwPolyEdge edgeB = edgeA.CCWPolyEdge;
            IwPolyEdge edgeC = edgeA.CWPolyEdge;
            IwPolyEdge edgeD = edgeB.CCWPolyEdge;
            IwPolyEdge edgeE = edgeC.CWPolyEdge;
            IwPolyEdge edgeF = edgeD.CCWPolyEdge;
            IwPolyEdge edgeG = edgeE.CWPolyEdge;
            IwPolyEdge saveEdge1 = null;
            IwPolyEdge saveEdge2 = null;
            // Starts near the largest double so that the first accepted candidate always replaces
            // it.
            double saveLength = 1.7976931348623158e+307;
            // These arrays take up to `solutions` closest-point results from
            // SegmentSegmentClosestPoint and are overwritten for each compared edge.
            double[] aParamOnSegOut = new double[4];
            double[] aParamOnSegIn = new double[4];
            double[] aDistBetSegs = new double[4];
            foreach (IwPolyFace face in faceList)
            {
                // Only faces with no entry in quadAgeMap are searched.
                if (!quadAgeMap.ContainsKey(face))
                {
                    foreach (IwPolyEdge compEdge in face.GetPolyEdges())
                    {
                        if (compEdge == edgeB || compEdge == edgeC)
                            continue;
                        if (compEdge == edgeD || compEdge == edgeE)
                            continue;
                        if (compEdge == edgeF || compEdge == edgeG)
                            continue;
                        if (compEdge == edgeA)
                            continue;
                        int solutions;
                        IwGeometryUtilities.SegmentSegmentClosestPoint(edgeA.StartPoint,
                           edgeA.EndPoint,
                           compEdge.StartPoint,
                           compEdge.EndPoint,
                           edgeA.Tolerance,
                           out solutions,
                           aParamOnSegOut, aParamOnSegIn, aDistBetSegs);
                        bool doWeConsiderThis = false;
                        bool iFoundDupEdge = false;
                        if (solutions > 0)
                        {
                            for (int ii = 0; ii < solutions; ii++)
                            {
                                double tOut = aParamOnSegOut[ii];
                                double tIn = aParamOnSegIn[ii];
                                bool fEndForSegA = false;
                                // A parameter counts as interior only when it lies strictly
                                // between 1e-12 and 1 - 1e-12. For example, t = 0.5 is interior,
                                // while t = 0 means the closest point sits on an endpoint.
                                if (tOut > 1e-12 && tOut < .999999999999)
                                    fEndForSegA = true;
                                bool fEndForSegB = false;
                                if (tIn > 1e-12 && tIn < .999999999999)
                                    fEndForSegB = true;
                                double dist = aDistBetSegs[ii];
                                // Below Minimum3DEdgeLength, a pair is flagged when the edges run
                                // in opposite directions (dot < 0) or are closer than half the
                                // minimum. With a minimum of 1, a same-direction pair at 0.6 is
                                // not flagged here, but one at 0.4 is.
                                if (dist < Minimum3DEdgeLength)
                                {
                                    IwVector3d try1 = edgeA.CCWVector;
                                    double opp = try1.Dot(compEdge.CCWVector);
                                    if (opp < 0.0 || dist < Minimum3DEdgeLength / 2)
                                    {
                                        iFoundDupEdge = true;
                                        // Only pairs whose closest points are interior on both
                                        // segments are marked as preferred; other flagged pairs
                                        // are penalised later.
                                        if (fEndForSegA && fEndForSegB)
                                        {
                                            doWeConsiderThis = true;
                                        }
                                    }
                                }
                                // An interior pair that was not flagged above is flagged here
                                // whenever its distance is under Minimum3DEdgeLength, whatever the
                                // edge directions.
                                if (!iFoundDupEdge)
                                {
                                    if (fEndForSegA && fEndForSegB)
                                    {
                                        IwVector3d test1 = edgeA.Evaluate(aParamOnSegOut[ii]);
                                        IwVector3d test2 = compEdge.Evaluate(aParamOnSegIn[ii]);
                                        bool bResult;
                                        IwVector3d fnd1;
                                        Mesh.ClosestPoint(test1, 1e-12, out bResult, out fnd1);
                                        IwVector3d fnd2;
                                        Mesh.ClosestPoint(test2, 1e-12, out bResult, out fnd2);

                                        if (dist < Minimum3DEdgeLength)
                                        {
                                            iFoundDupEdge = true;
                                            if (fEndForSegA && fEndForSegB)
                                            {
                                                doWeConsiderThis = true;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        if (iFoundDupEdge)
                        {
                            // Pairs that already share any vertex with edgeA are skipped, since
                            // they already meet and a merge would collapse onto that vertex.
                            if (edgeA.StartVertex != compEdge.StartVertex)
                            {
                                if (edgeA.StartVertex != compEdge.EndVertex)
                                {
                                    if (edgeA.EndVertex != compEdge.StartVertex)
                                    {
                                        if (edgeA.EndVertex != compEdge.EndVertex)
                                        {
                                            IwPolyEdge iNewEdge1;
                                            IwPolyEdge iNewEdge2;
                                            double dLength;
                                            LocateClosestCompatibleEdges(edgeA, compEdge, out iNewEdge1, out iNewEdge2, out dLength);
                                            if (iNewEdge1 != null && iNewEdge2 != null)
                                            {
                                                // The pair that LocateClosestCompatibleEdges returns
                                                // must not share a vertex either.
                                                if (iNewEdge1.StartVertex != iNewEdge2.StartVertex)
                                                {
                                                    if (iNewEdge1.StartVertex != iNewEdge2.EndVertex)
                                                    {
                                                        if (iNewEdge1.EndVertex != iNewEdge2.StartVertex)
                                                        {
                                                            if (iNewEdge1.EndVertex != iNewEdge2.EndVertex)
                                                            {
                                                                if (!doWeConsiderThis)
                                                                {
                                                                    // Non-preferred pairs are scaled by 100. An interior
                                                                    // pair of length 2 therefore beats an endpoint pair
                                                                    // of length 0.05, which scores 5.
                                                                    dLength *= 100.0;
                                                                }
                                                                if (dLength < saveLength)
                                                                {
                                                                    saveLength = dLength;
                                                                    saveEdge1 = iNewEdge1;
                                                                    saveEdge2 = iNewEdge2;
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // When no candidate survived, nothing has been changed.
            if (saveEdge1 == null)
                return false;

            if (saveEdge1.IsWire() || saveEdge2.IsWire())
                IwAssert.Fails();

            IwTArray<IwPolyFace> dontCare = new IwTArray<IwPolyFace>();
            IwPolyEdge foundEdge1;
            IwPolyEdge foundEdge2;
            if (CanMakeManifoldNonPlanar(saveEdge1.StartVertex, saveEdge2.StartVertex, out foundEdge1, out foundEdge2))
            {
                bool weCanMake = CanMakeGoodTriOrQuadBetween(foundEdge1, foundEdge2);
            }
            // An empty list is passed here, so faces the seam reports as remaining are not kept.
            return CombineVerticesAndSeam(saveEdge1, saveEdge2, dontCare);
        }

        /// <summary>
        /// Returns true without a shape check when edge2 is exactly two steps from edge1 in either
        /// direction around the loop. At three steps, the four consecutive points starting at the
        /// earlier edge must pass IsGoodQuadShape. Any other position returns false.
        /// </summary>
        public bool CanMakeGoodTriOrQuadBetween(IwPolyEdge edge1, IwPolyEdge edge2)
        {
            IwPolyEdge edge1A = edge1.CWPolyEdge.CWPolyEdge;
            IwPolyEdge edge1B = edge1A.CWPolyEdge;
            IwPolyEdge edge1C = edge1.CCWPolyEdge.CCWPolyEdge;
            IwPolyEdge edge1D = edge1C.CCWPolyEdge;

            if (edge2 == edge1A)
                return true;
            if (edge2 == edge1B)
            {
                return IsGoodQuadShape(edge2.StartPoint, edge2.EndPoint, edge2.CCWPolyEdge.EndPoint, edge2.CCWPolyEdge.CCWPolyEdge.EndPoint);
            }
            if (edge2 == edge1C)
                return true;
            if (edge2 == edge1D)
            {
                return IsGoodQuadShape(edge1.StartPoint, edge1.EndPoint, edge1.CCWPolyEdge.EndPoint, edge1.CCWPolyEdge.CCWPolyEdge.EndPoint);
            }
            return false;
        }

        /// <summary>
        /// The normal comes from the product of the first two sides. If p1, p2 and p3 are
        /// collinear, its squared length is under 1e-24 and the shape is rejected. Each corner
        /// angle, measured counter-clockwise about that normal, must lie in [45, 135] degrees. A
        /// square gives 90 at every corner and passes; a corner of 30 or 150 degrees fails.
        /// </summary>
        public bool IsGoodQuadShape(IwVector3d p1, IwVector3d p2, IwVector3d p3, IwVector3d p4)
        {
            IwVector3d v12 = p2 - p1;
            IwVector3d v23 = p3 - p2;
            IwVector3d v34 = p4 - p3;
            IwVector3d v41 = p1 - p4;
            IwVector3d norm = v12 * v23;
            if (norm.LengthSquared() < 1e-24)
                return false;
            norm.Unitize();
            double dAngle1 = norm.CCWPositiveAngleBetweenInDegrees(v23, v12);
            double dAngle2 = norm.CCWPositiveAngleBetweenInDegrees(v34, v23);
            double dAngle3 = norm.CCWPositiveAngleBetweenInDegrees(v41, v34);
            double dAngle4 = norm.CCWPositiveAngleBetweenInDegrees(v12, v41);

            if (dAngle1 < 45.0 || dAngle1 > 135.0)
                return false;
            if (dAngle2 < 45.0 || dAngle2 > 135.0)
                return false;
            if (dAngle3 < 45.0 || dAngle3 > 135.0)
                return false;
            if (dAngle4 < 45.0 || dAngle4 > 135.0)
                return false;
            return true;
        }

        /// <summary>
        /// Each edge of iNewFace except the last is compared against nearby edges of all other
        /// faces, and against earlier edges of iNewFace. The closest offending pair is then seamed.
        /// Returns false when no pair qualifies; otherwise returns the seam result, with
        /// aFacesRemain filled by it.
        /// </summary>
        private bool DoPairWiseJoinTest(IwPavingRow advFront, IwPolyFace iNewFace, IwTArray<IwPolyFace> aFacesRemain)
        {
            int debugCount;
            new IwDebugCounter("DoPairWiseJoinTest", out debugCount);
            if (debugCount == 0)
            {
                Gfx.Erase();
                Draw();
                Gfx.Show(false);
            }
            // Cleared so that aFacesRemain holds only what this call's seam reports.
            aFacesRemain.ReSet();

            IwTArray<IwPolyEdge> aEdges = new IwTArray<IwPolyEdge>();
            // Reused both to collect each face's edges and to receive tree query results.
            IwTArray<IwPolyEdge> aEdgesINeed = new IwTArray<IwPolyEdge>(200);
            iNewFace.GetPolyEdges(aEdges);
            IwPolyEdge shortestNew = null;
            IwPolyEdge shortestComp = null;
            double dShortestLength = 1.7976931348623158e+307;
            IwExtent3d newBound;
            newBound = new IwExtent3d();
            iNewFace.CalculateBoundingBox(ref newBound);
            // The new face's box, enlarged by 1%, bounds the tree.
            newBound.ExpandRelative(.01);

            bool doOver;
            IwTree<IwPolyEdge> faceTree = null;
            do
            {
                doOver = false;
                if (faceTree != null)
                    faceTree.Dispose();
                faceTree = new IwTree<IwPolyEdge>(newBound);
                faceTree.MaxElementsPerNode = 10;
                foreach (IwPolyFace face in PolyBrep.GetPolyFaces())
                {
                    if (face != iNewFace)
                    {
                        face.GetPolyEdges(aEdgesINeed);
                        foreach (IwPolyEdge edge in aEdgesINeed)
                        {
                            IwExtent3d eBox = new IwExtent3d(edge.StartPoint);
                            eBox.AddPoint3d(edge.EndPoint);
                            // Each box is enlarged by 20% so that edges lying just apart still
                            // overlap in box queries.
                            eBox.ExpandRelative(.2);
                            faceTree.AddToSpatialTree(eBox, edge);
                        }
                    }
                }
                // The loop stops before the last edge of the face, so that edge is never used as
                // eNew.
                for (int k = 0; k < aEdges.Size - 1 && !doOver; k++)
                {
                    IwPolyEdge eNew = aEdges[k];
                    IwExtent3d eBox = new IwExtent3d(eNew.StartPoint);
                    eBox.AddPoint3d(eNew.EndPoint);
                    // The query uses eNew's unexpanded box. Afterwards, eNew is inserted with an
                    // enlarged box so that later edges of this same face can find it.
                    faceTree.GetObjectsInBox(eBox, aEdgesINeed);
                    eBox.ExpandRelative(.2);
                    faceTree.AddToSpatialTree(eBox, eNew);
                    IwPolyEdge eNewCCW = eNew.CCWPolyEdge;
                    IwPolyEdge eNewCW = eNew.CWPolyEdge;
                    IwPolyEdge eNewCCWCCW = eNewCCW.CCWPolyEdge;
                    IwPolyEdge eNewCWCW = eNewCW.CWPolyEdge;
                    for (int j = 0; j < aEdgesINeed.Size; j++)
                    {
                        bool fEdgeBad = false;
                        IwPolyEdge compEdge = aEdgesINeed[j];
                        // eNew and the edges one and two steps away from it in each direction are
                        // excluded, because they are loop neighbours of eNew.
                        if (compEdge == eNewCCW)
                            continue;
                        if (compEdge == eNewCW)
                            continue;
                        if (compEdge == eNewCCWCCW)
                            continue;
                        if (compEdge == eNewCWCW)
                            continue;
                        if (compEdge == eNew)
                            continue;

                        IwExtent3d compBox = new IwExtent3d(compEdge.StartPoint);
                        compBox.AddPoint3d(compEdge.EndPoint);
                        compBox.ExpandRelative(.2);
                        // A cheap box overlap test against the enlarged eBox avoids the exact
                        // segment computation for distant edges.
                        if (!compBox.AreDisjoint(eBox))
                        {
                            double[] aParamOnSegOut = new double[4];
                            double[] aParamOnSegIn = new double[4];
                            double[] aDistBetSegs = new double[4];
                            int solutions;
                            IwGeometryUtilities.SegmentSegmentClosestPoint(eNew.StartPoint,
                               eNew.EndPoint,
                               compEdge.StartPoint,
                               compEdge.EndPoint,
                               eNew.Tolerance,
                               out solutions,
                               aParamOnSegOut, aParamOnSegIn, aDistBetSegs);
                            bool doWeConsiderThis = false;
                            if (solutions > 0)
                            {
                                for (int ii = 0; ii < solutions; ii++)
                                {
                                    double tOut = aParamOnSegOut[ii];
                                    double tIn = aParamOnSegIn[ii];
                                    bool fEndForSegA = false;
                                    if (tOut > 1e-12 && tOut < .999999999999)
                                        fEndForSegA = true;
                                    bool fEndForSegB = false;
                                    if (tIn > 1e-12 && tIn < .999999999999)
                                        fEndForSegB = true;
                                    double dist = aDistBetSegs[ii];
                                    // A pair is flagged when its distance is under both
                                    // Maximum3DEdgeLength / 5 and a third of the longer edge. For
                                    // example, with a maximum of 10 and edge lengths of 3 and 4.5,
                                    // the limits are 2 and 1.5, so 1.2 is flagged and 1.8 is not.
                                    if (dist < Maximum3DEdgeLength / 5.0)
                                    {
                                        double dEdgeLengthA = eNew.Length();
                                        double dEdgeLengthB = compEdge.Length();
                                        double dTest = Math.Max(dEdgeLengthA / 3.0, dEdgeLengthB / 3.0);
                                        if (dist < dTest)
                                        {
                                            fEdgeBad = true;
                                            if (fEndForSegA && fEndForSegB)
                                            {
                                                doWeConsiderThis = true;
                                            }
                                        }
                                    }
                                    if (!fEdgeBad)
                                    {
                                        if (fEndForSegA && fEndForSegB)
                                        {
                                            IwVector3d test1 = eNew.Evaluate(aParamOnSegOut[ii]);
                                            IwVector3d test2 = compEdge.Evaluate(aParamOnSegIn[ii]);
                                            bool bResult;
                                            IwVector3d fnd1;
                                            Mesh.ClosestPoint(test1, 1e-12, out bResult, out fnd1);
                                            IwVector3d fnd2;
                                            Mesh.ClosestPoint(test2, 1e-12, out bResult, out fnd2);

                                            // Interior pairs are flagged under Maximum3DEdgeLength
                                            // / 5 alone. In the example above, 1.8 is flagged here
                                            // when both closest points are interior.
                                            if (dist < Maximum3DEdgeLength / 5.0)
                                            {
                                                fEdgeBad = true;
                                                if (fEndForSegA && fEndForSegB)
                                                {
                                                    doWeConsiderThis = true;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            if (fEdgeBad)
                            {
                                if (eNew.StartVertex != compEdge.StartVertex)
                                {
                                    if (eNew.StartVertex != compEdge.EndVertex)
                                    {
                                        if (eNew.EndVertex != compEdge.StartVertex)
                                        {
                                            if (eNew.EndVertex != compEdge.EndVertex)
                                            {
                                                IwPolyEdge iNewEdge1;
                                                IwPolyEdge iNewEdge2;
                                                double dLength;
                                                LocateClosestCompatibleEdges(eNew, compEdge, out iNewEdge1, out iNewEdge2, out dLength);
                                                if (iNewEdge1 != null && iNewEdge2 != null)
                                                {
                                                    if (iNewEdge1.StartVertex != iNewEdge2.StartVertex)
                                                    {
                                                        if (iNewEdge1.StartVertex != iNewEdge2.EndVertex)
                                                        {
                                                            if (iNewEdge1.EndVertex != iNewEdge2.StartVertex)
                                                            {
                                                                if (iNewEdge1.EndVertex != iNewEdge2.EndVertex)
                                                                {
                                                                    // The same x100 penalty as in CanMergeEdges makes
                                                                    // crossing-style pairs win over endpoint approaches.
                                                                    if (!doWeConsiderThis)
                                                                        dLength *= 100.0;
                                                                    if (dLength < dShortestLength)
                                                                    {
                                                                        dShortestLength = dLength;
                                                                        shortestNew = iNewEdge1;
                                                                        shortestComp = iNewEdge2;
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            while (doOver);
            // The tree is owned by this method and released before returning.
            faceTree.Dispose();
            if (shortestNew == null)
                return false;

            if (shortestNew.IsWire() || shortestComp.IsWire())
                IwAssert.Fails();
            return CombineVerticesAndSeam(shortestNew, shortestComp, aFacesRemain);
        }

        /// <summary>
        /// Merges the two edges' vertices, then tries to build a quad on each edge's face when that
        /// face still exists and is not already a processed quad. e2 is handled after e1, so it
        /// sees the faces as e1's quad step left them. Returns true if either quad was made.
        /// </summary>
        public bool CombineVerticesAndSeam(IwPolyEdge e1, IwPolyEdge e2, IwTArray<IwPolyFace> facesRemaining)
        {
            CombineVerticesSimply(e1, e2, facesRemaining);
            bool ret1 = false;
            bool ret2 = false;
            if (e1.PolyFace != null)
            {
                if (!IsFaceProcessedQuad(e1.PolyFace))
                {
                    ret1 = MakeQuadFromFaceAndEdge(e1);
                }
            }
            if (e2.PolyFace != null)
            {
                if (!IsFaceProcessedQuad(e2.PolyFace))
                {
                    ret2 = MakeQuadFromFaceAndEdge(e2);
                }
            }
            if (e1.PolyFace != null)
                if (!IsFaceProcessedQuad(e1.PolyFace))
                    if (e1.IsManifold())
                    {
                        bool isClosedLoop = IsSmallClosedLoop(e1);
                    }
            if (e2.PolyFace != null)
                if (!IsFaceProcessedQuad(e2.PolyFace))
                    if (e2.IsManifold())
                    {
                        bool isClosedLoop = IsSmallClosedLoop(e2);
                    }

            return ret1 || ret2;
        }

        /// <summary>
        /// Uses facesRemaining as a stack. The last face is popped and join-tested, and on success
        /// the faces that the seam reports as remaining are pushed back to be tested again. Faces
        /// whose test fails are collected and become the only contents of facesRemaining when the
        /// stack empties. Returns true if any join succeeded.
        /// </summary>
        private bool CombineVerticesInGoodShapes(IwPavingRow advFront, IwTArray<IwPolyFace> facesRemaining)
        {
            bool ret = false;
            IwTArray<IwPolyFace> remainingFaces = new IwTArray<IwPolyFace>(100);
            IwTArray<IwPolyFace> savedBadFaces = new IwTArray<IwPolyFace>();

            while (facesRemaining.Size > 0)
            {
                IwPolyFace iNewFace = facesRemaining.LastElement;
                facesRemaining.RemoveLast();
                bool ret1 = false;
                if (DoPairWiseJoinTest(advFront, iNewFace, remainingFaces))
                {
                    if (!ret1)
                    {
                        ret = true;
                        int xx = facesRemaining.Append(remainingFaces);
                        continue;
                    }
                }
                savedBadFaces.Add(iNewFace);
            }
            // Replaces the list with the faces that failed, so the caller receives just those.
            facesRemaining.ReSet();
            int yy = facesRemaining.Append(savedBadFaces);

            return ret;
        }

        /// <summary>
        /// Draws the polygon model and, in gray, the part of the mesh inside its bounding box
        /// enlarged by 10%.
        /// </summary>
        public void DrawWithMesh()
        {
            Gfx.Erase();
            Draw();
            IwExtent3d bound;
            bound = new IwExtent3d();
            PolyBrep.CalculateBoundingBox(ref bound);
            bound.ExpandRelative(.1);
            Gfx.Gray();
            Mesh.DrawInside(bound.Min, bound.Max);
            Gfx.Show(false);
        }

        /// <summary>
        /// Draws the model plus the mesh inside a box around one edge, enlarged relative to the
        /// edge's size.
        /// </summary>
        public void DrawMeshAroundEdge(IwPolyEdge edge)
        {
            Gfx.Erase();
            Draw();

            IwExtent3d bound;
            bound = new IwExtent3d();
            bound.Init();
            bound.AddPoint3d(edge.StartPoint);
            bound.AddPoint3d(edge.EndPoint);
            bound.ExpandRelative(2.0);
            Gfx.Gray();
            Mesh.DrawInside(bound.Min, bound.Max);
            Gfx.Show(false);
        }

        /// <summary>
        /// Draws the model plus the mesh inside the face's bounding box, enlarged by 20%.
        /// </summary>
        public void DrawMeshAroundFace(IwPolyFace face)
        {
            Gfx.Erase();
            Draw();

            IwExtent3d bound;
            bound = new IwExtent3d();
            bound.Init();
            face.CalculateBoundingBox(ref bound);
            bound.ExpandRelative(.2);
            Gfx.Gray();
            Mesh.DrawInside(bound.Min, bound.Max);
            Gfx.Show(false);
        }

        /// <summary>
        /// Moves the vertex to toPt for the duration of the test and snaps it to the mesh when a
        /// point is found within twice Maximum3DEdgeLength. Returns false as soon as any edge
        /// starting at the vertex fails SelectPosToConnectToOtherSide. ptLoc reports the snapped
        /// point, or toPt if none was found.
        /// </summary>
        private bool CanMoveVertex(IwPolyVertex fromVert, IwVector3d toPt, out IwVector3d ptLoc)
        {
            ptLoc = toPt;
            IwVector3d oldPt = fromVert.Point;
            try
            {
                fromVert.Point = toPt;
                IwVector3d bestPtLoc;
                if (GetClosestPointOnMesh(fromVert.Point, Maximum3DEdgeLength * 2.0, fromVert.Tolerance, out bestPtLoc))
                {
                    ptLoc = bestPtLoc;
                    fromVert.Point = bestPtLoc;
                }
                IwTArray<IwPolyEdge> startEdges = new IwTArray<IwPolyEdge>();
                fromVert.GetStartingPolyEdges(startEdges);
                foreach (IwPolyEdge edge in startEdges)
                {
                    if (!EdgeLengthAndChordHeightForParams(edge))
                    {
                        return false;
                    }
                }
            }
            finally
            {
                // Runs on every exit, including the early false return, so the vertex always ends
                // at its original point.
                fromVert.Point = oldPt;
            }
            return true;
        }

        /// <summary>
        /// The allowed chord height is the smaller of a fifth of the segment and a fifth of
        /// Average3DEdgeLength. With a length of 10 and an average of 20, it is 2. A minimal path
        /// of mesh edges between the two faces is tried first, then a section cut through the mesh
        /// from startFace to endFace.
        /// </summary>
        private bool MeshSpaceChordHeightMidpointTest(IwVector3d fromPt, IwVector3d toPt, int startFace, int endFace)
        {
            double edgeLength3D = fromPt.DistanceBetween(toPt);
            double dChordHeight = Math.Min(edgeLength3D / 5.0, Average3DEdgeLength / 5.0);
            IwTArray<int> meshEdgeIds = new IwTArray<int>();
            bool fRes = IwMinimalPathOnMesh.FindMinimalPathBetweenMeshFaces(Mesh, startFace, endFace, fromPt, toPt, 15, meshEdgeIds);
            // Only paths of more than three mesh edges are used; every vertex on them must lie
            // within the chord height of the segment for an early true.
            if (meshEdgeIds.Size > 3)
            {
                // Is pretty much on the mesh, so we should not care too much.

                bool onMesh = true;
                for (int i = 0; i < meshEdgeIds.Size; i++)
                {
                    int meshEdgeId = meshEdgeIds[i];
                    IwVector3d start = Mesh.VertexPoints[Mesh.MeshEdges[meshEdgeId].startVertex];
                    IwVector3d end = Mesh.VertexPoints[Mesh.MeshEdges[meshEdgeId].endVertex];
                    double dist1, t;
                    IwGeometryUtilities.SegmentPointDistance(fromPt, toPt, start, out dist1, out t);
                    if (dist1 > dChordHeight)
                    {
                        onMesh = false;
                        break;
                    }
                    IwGeometryUtilities.SegmentPointDistance(fromPt, toPt, end, out dist1, out t);
                    if (dist1 > dChordHeight)
                    {
                        onMesh = false;
                        break;
                    }
                }
                if (onMesh)
                    return true;
            }
            IwVector3d normCC0 = Mesh.ComputeFaceNormal(startFace);
            IwVector3d normCC1 = Mesh.ComputeFaceNormal(endFace);
            IwVector3d normalDirections = toPt - fromPt;
            // When the two face normals cancel, such as opposite faces of a thin wall, the start
            // face normal is used alone.
            IwVector3d averageNorm = normCC0 + normCC1;
            if (averageNorm.LengthSquared() < 1e-24)
            {
                averageNorm = normCC0;
            }
            if (averageNorm.LengthSquared() < 1e-24)
            {
                averageNorm.Unitize();
                if (edgeLength3D < Minimum3DEdgeLength / 2.0)
                    return true;
                return Mesh.DoesSegmentSatisfyChordHeight(fromPt, toPt, dChordHeight);
            }

            // The section through the mesh is oriented by the averaged normal. When it cannot be
            // built, a second attempt starts from endFace, and if both fail the test returns
            // false.
            IwMeshPath plineOnMesh = Mesh.IntersectFaceToFace(startFace, endFace, fromPt, toPt, averageNorm, false);
            if (plineOnMesh == null)
            {
                plineOnMesh = Mesh.IntersectFaceToFace(endFace, startFace, fromPt, fromPt, averageNorm, false);
            }
            if (plineOnMesh == null)
            {
                return false;
            }
            // Every point on the section must lie within the chord height of the straight segment.
            for (int i = 0; i < plineOnMesh.m_points.Size; i++)
            {
                IwVector3d pt = plineOnMesh.m_points[i];
                double dist1, t;
                IwGeometryUtilities.SegmentPointDistance(fromPt, toPt, pt, out dist1, out t);
                if (dist1 > dChordHeight)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Segments longer than Maximum3DEdgeLength are rejected, and segments under a third of
        /// Minimum3DEdgeLength pass without a mesh check. With a minimum of 1 and a maximum of 10,
        /// a length of 12 fails, 0.2 passes, and 5 goes to the mesh test.
        /// </summary>
        private bool SelectPosToConnectToOtherSide(IwVector3d fromPt, IwVector3d toPt)
        {
            double edgeLength3D = fromPt.DistanceBetween(toPt);
            if (edgeLength3D > Maximum3DEdgeLength)
            {
                return false;
            }
            if (edgeLength3D < Minimum3DEdgeLength / 3.0)
            {
                return true;
            }

            return MeshSpaceChordHeightMidpointTest(fromPt, toPt);
        }

        /// <summary>
        /// Projects both ends onto the mesh, recording the face found for each, and picks a test
        /// based on whether both ends lie on the mesh.
        /// </summary>
        private bool MeshSpaceChordHeightMidpointTest(IwVector3d fromPt, IwVector3d toPt)
        {
            double edgeLength3D = fromPt.DistanceBetween(toPt);
            bool onMesh0;
            bool onMesh1;
            IwVector3d origPointMoved0;
            IwVector3d origPointMoved1;
            int startFace;
            int endFace;
            double dDistMoved;
            // The same dDistMoved variable receives both distances, so only the second one is
            // kept.
            Mesh.ClosestPointFindFace(fromPt, PolyBrep.Tolerance, null,
               out onMesh0, out origPointMoved0, out dDistMoved, out startFace);
            Mesh.ClosestPointFindFace(toPt, PolyBrep.Tolerance, null,
               out onMesh1, out origPointMoved1, out dDistMoved, out endFace);
            IwVector3d normCC0 = Mesh.ComputeFaceNormal(startFace);
            IwVector3d normCC1 = Mesh.ComputeFaceNormal(endFace);
            IwVector3d normalDirections = (toPt - fromPt) * normCC0;
            if (normalDirections.LengthSquared() < 1e-24)
            {
                // Better project this to see if it is about the same on both sides.
                normalDirections.Unitize();
                IwVector3d project0;
                IwGeometryUtilities.VectorProjectToPlane(normCC1, normalDirections, out project0);
                if (project0.AngleBetweenInDegrees(normCC0) > 30.0)
                    return false;
            }

            // When either end lies off the mesh, segments under Maximum3DEdgeLength / 5 pass.
            // Longer segments are checked between the projected points with a chord height of
            // max(length / 7.5, Maximum3DEdgeLength / 10). With a maximum of 10 and a length of 6,
            // that height is max(0.8, 1) = 1.
            if (!onMesh0 || !onMesh1)
            {
                if (edgeLength3D < Maximum3DEdgeLength / 5.0)
                    return true;

                double dChordHeight = Math.Max(edgeLength3D / 7.5, Maximum3DEdgeLength / 10.0);
                return Mesh.DoesSegmentSatisfyChordHeight(origPointMoved0, origPointMoved1, dChordHeight);

            }
            // With both ends on the mesh, the face-based test runs on the projected points rather
            // than the originals.
            return MeshSpaceChordHeightMidpointTest(
               origPointMoved0, origPointMoved1, startFace, endFace);
        }

        /// <summary>
        /// Returns true when the edge is acceptable under SelectPosToConnectToOtherSide. The
        /// overload taking two points has a different meaning.
        /// </summary>
        private bool EdgeLengthAndChordHeightForParams(IwPolyEdge edge)
        {
            return SelectPosToConnectToOtherSide(edge.StartPoint, edge.EndPoint);
        }

        /// <summary>
        /// Uses the point overload, which returns true only when the points are closer than
        /// Minimum3DEdgeLength and runs no mesh test.
        /// </summary>
        private bool IsEdgeShorterThanMinimum(IwPolyEdge edge)
        {
            return EdgeLengthAndChordHeightForParams(edge.StartPoint, edge.EndPoint);
        }

        private bool EdgeLengthAndChordHeightForParams(IwVector3d startPt, IwVector3d endPt)
        {
            if (startPt.DistanceBetween(endPt) < Minimum3DEdgeLength)
                return true;

            return false;
        }

        /// <summary>
        /// Returns the same value as EdgeLengthAndChordHeightForParams for the edge.
        /// </summary>
        private bool TryQuadOnlyMidpointTest(IwPolyEdge edge)
        {
            if (!EdgeLengthAndChordHeightForParams(edge))
                return false;
            return true;
        }

        /// <summary>
        /// Fires rays from the edge midpoint in directions rotated about the edge, in 10-degree
        /// steps from 10 to 350 degrees, and keeps the shortest weighted hit distance. Disfavoured
        /// directions have their distance tripled, so a hit at 2 scores 6 and loses to a favoured
        /// hit at 5. If no ray hits, dMeasurement stays near the largest double and the zero vector
        /// is returned.
        /// </summary>
        private IwVector3d GetBestDirAvailableThatWorks(IwPolyEdge edge, bool bAllowBadOrinentation, out double dMeasurement)
        {
            IwVector3d pointFaceNormal = IwVector3d.Zero;
            IwVector3d mixVector = IwVector3d.Zero;
            // The reference normal comes from the edge's own face if it has four edges, otherwise
            // from the radial edge's face if that one does. When neither is a four-edge face, the
            // normal stays zero and the normal-based weighting below is skipped.
            if (edge.PolyFace.GetNumberOfPolyEdges() == 4)
            {
                pointFaceNormal = edge.PolyFace.GetNormal(true);
                mixVector = pointFaceNormal * edge.CCWVector;
            }
            else
            {
                if (edge.Radial != null)
                {
                    if (edge.Radial.PolyFace.GetNumberOfPolyEdges() == 4)
                    {
                        pointFaceNormal = edge.Radial.PolyFace.GetNormal(true);
                        mixVector = pointFaceNormal * edge.Radial.CCWVector;
                    }
                }
            }
            IwVector3d midPointLineFrom = edge.Evaluate(0.5);
            IwVector3d ccwVector = edge.CCWVector;
            ccwVector.Unitize();
            IwVector3d startTestDir, mixDir, thirdDir;
            ccwVector.MakeUnitOrthoVectors(null, out startTestDir, out mixDir, out thirdDir);
            IwVector3d testDir = mixDir;

            double candidateLength = 1.7976931348623158e+307;
            IwVector3d candidateBestDir = IwVector3d.Zero;

            int iNumChecks = 36;
            // Vector from the midpoint of the edge two steps around the loop to this edge's
            // midpoint; in a quad, that is the opposite side.
            IwVector3d oppMidPt = midPointLineFrom - edge.CCWPolyEdge.CCWPolyEdge.Evaluate(0.5);
            for (int i = 1; i < iNumChecks; i++)
            {
                double dAmLitlePrefer = 1.0;
                // With 36 steps, i = 1..35 gives rotations of 10 to 350 degrees, so the unrotated
                // mixDir itself is not tried.
                double rotVal = (360.0 * i) / iNumChecks;
                IwAxis2Placement transform = new IwAxis2Placement(false);
                transform.RotateAboutAxisDegrees(rotVal, ccwVector);
                IwVector3d transDir = transform.TransformVector(testDir);
                transDir.Unitize();

                // In this mode, directions outside 75 to 105 degrees of the opposite-side vector
                // are weighted by 3.
                if (bAllowBadOrinentation)
                {
                    double angle = oppMidPt.AngleBetweenInDegrees(transDir);
                    if ((angle < 75.0 || angle > 105.0))
                    {
                        dAmLitlePrefer = 3.0;
                    }
                }
                else if (pointFaceNormal.LengthSquared() > 1e-24)
                {
                    double angle = 0;
                    // Directions within 80 degrees of mixVector are weighted by 3. A direction
                    // whose computed angle to the face normal exceeds 33 degrees is also weighted
                    // by 3.
                    if (transDir.AngleBetweenInDegrees(mixVector) < 80.0)
                    {
                        dAmLitlePrefer = 3.0;
                    }
                    if (transDir.Dot(pointFaceNormal) < 1.0)
                    {
                        IwVector3d oppTransDir = -transDir;
                        angle = pointFaceNormal.AngleBetweenInDegrees(oppTransDir);
                    }
                    else
                    {
                        angle = pointFaceNormal.AngleBetweenInDegrees(transDir);
                    }
                    if (angle > 33.0)
                    {
                        dAmLitlePrefer = 3.0;
                    }
                }

                bool fRes;
                IwVector3d ptOutOpposite, faceNormal;
                int faceId;
                Mesh.RayFireOnMesh(
                  midPointLineFrom,
                  transDir,
                  1.7976931348623158e+307,
                  1e-12,
                  out fRes,
                  out ptOutOpposite,
                  out faceNormal,
                  out faceId);

                if (fRes)
                {
                    // Only the weighted distance is compared and returned, so dMeasurement
                    // includes the factor of 3 when it applies.
                    double length = dAmLitlePrefer * ptOutOpposite.DistanceBetween(midPointLineFrom);
                    if (length < candidateLength)
                    {
                        candidateLength = length;
                        candidateBestDir = transDir;
                    }
                }
            }
            dMeasurement = candidateLength;
            return candidateBestDir;
        }
    }
}
