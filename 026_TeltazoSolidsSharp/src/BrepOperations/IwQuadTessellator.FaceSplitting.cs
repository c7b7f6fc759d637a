/*
 * Splits the polygon faces left during quad paving so that quads can be cut off them. New interior
 * vertices are created as single-vertex loops and wired in as spike edges by MakeManifoldMeshEdge.
 * MakeBoundaryEdge then closes a cut across the face. Each cut-off face and each new edge or
 * vertex is registered through AddQuad, AddTopEdge and AddVertex, which ties the new geometry into
 * the tessellator's paving state. The static helpers decide, before paving, how many segments each
 * B-rep edge gets: they chain edgeuses of matching size across neighbouring faces so the chained
 * edges share one count, and they bisect curve parameter spans that are too long or turn too
 * sharply.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;


namespace Teltazo.SolidsSharp.BrepOperations
{
    public partial class IwQuadTessellator : IwQuadTessellatorCommon
    {
        /// <summary>
        /// Moves the far vertices of the two edges around boundaryEdge so they stay closer to
        /// boundaryEdge than any crossing with the boundary found near the face. pv1 is the edge
        /// after boundaryEdge and pv2 the edge before it. Their far vertices are moved along those
        /// edges, and nothing else in the face changes.
        /// </summary>
        private void Split5SidedFace(IwPolyFace polyFace, IwPolyEdge boundaryEdge)
        {
            IwAssert.IsTrue(polyFace.GetNumberOfPolyEdges() == 4);

            // Stays at MaxValue when no crossing is found, so neither p2 test below passes and no
            // vertex moves.
            double min_comp_dist = double.MaxValue;
            IwTArray<double> foundParameters = new IwTArray<double>();
            IwTArray<double> tParameters = new IwTArray<double>();
            IwTArray<double> cParameters = new IwTArray<double>();

            IwPolyEdge pv1PolyEdge = boundaryEdge.CCWPolyEdge;
            IwPolyEdge pv2PolyEdge = boundaryEdge.CWPolyEdge;

            // Only the two side edges and the edge opposite boundaryEdge are tested; boundaryEdge
            // itself is never checked.
            IwTArray<IwPolyEdge> checkEdges = new IwTArray<IwPolyEdge>();
            checkEdges.Add(pv1PolyEdge);
            checkEdges.Add(pv1PolyEdge.CCWPolyEdge);
            checkEdges.Add(pv2PolyEdge);

            double p1, p2;
            foreach (IwPolyEdge pCheckEdge in checkEdges)
            {
                // A check edge that is itself on the boundary is not tested against the boundary.
                if (this.boundaryEdges.DoesContainElement(pCheckEdge))
                    continue;
                foreach (IwPolyEdge pTestEdge in this.boundaryEdges)
                {
                    if (pTestEdge.IsDisposed)
                        continue;
                    if (pTestEdge.IsWire())
                        continue;
                    // Fills foundParameters with parameters on pTestEdge and tParameters with the
                    // matching fractions along the check edge's segment.
                    pTestEdge.IntersectSegment(pCheckEdge.StartPoint, pCheckEdge.EndPoint, 1e-12, foundParameters, tParameters, cParameters);
                    for (int foundIndex = 0; foundIndex < foundParameters.Size; foundIndex++)
                    {
                        // Hits at either end of the check segment only touch at shared vertices
                        // and are ignored.
                        if (tParameters[foundIndex] <= 1e-12) continue;
                        if (tParameters[foundIndex] >= 0.999999999999) continue;
                        IwVector3d isect = pTestEdge.Evaluate(foundParameters[foundIndex]);
                        // The second DropPoint output (p2) is the measure kept in min_comp_dist
                        // and compared below.
                        boundaryEdge.DropPoint(isect, out p1, out p2);
                        min_comp_dist = Math.Min(min_comp_dist, p2);

                        bool isInside;
                        // A test edge that starts inside the face also limits the move, because
                        // its start vertex lies in the area the moved edges would sweep.
                        polyFace.PointInLoopTest(polyFace.OuterLoop, pTestEdge.StartPoint, out isInside, false);
                        if (isInside)
                        {
                            boundaryEdge.DropPoint(pTestEdge.StartPoint, out p1, out p2);
                            min_comp_dist = Math.Min(min_comp_dist, p2);
                        }
                    }
                }
            }

            // Example: min_comp_dist 2 and p2 4 place the vertex at parameter 0.375 on pv1. The
            // pv2 vertex is placed at 0.625, because pv2's moving end is its start.
            boundaryEdge.DropPoint(pv1PolyEdge.EndPoint, out p1, out p2);
            if (p2 > min_comp_dist)
                pv1PolyEdge.EndVertex.Point = pv1PolyEdge.Evaluate(0.75 * min_comp_dist / p2);
            boundaryEdge.DropPoint(pv2PolyEdge.StartPoint, out p1, out p2);
            if (p2 > min_comp_dist)
                pv2PolyEdge.StartVertex.Point = pv2PolyEdge.Evaluate(1.0 - 0.75 * min_comp_dist / p2);
        }

        public bool CanMakeManifoldEdgeUseMeshNormal(IwPolyFace face, IwPolyVertex vert1, IwPolyVertex vert2, out IwPolyEdge startV1Edge, out IwPolyEdge startV2Edge)
        {
            startV1Edge = null;
            startV2Edge = null;
            return false;
        }
        /// <summary>
        /// Cuts polyFace with a new edge from vert1 to vert2, splitting off newPolyFace. It returns
        /// false, leaving both outputs null, when the cut cannot be made or no edge results.
        /// </summary>
        private bool MakeBoundaryEdge(IwPolyFace polyFace, IwPolyVertex vert1, IwPolyVertex vert2,
                                              out IwPolyEdge boundaryEdge, out IwPolyFace newPolyFace)
        {
            boundaryEdge = null;
            newPolyFace = null;

            IwPolyEdge pv1PolyEdge = null;
            IwPolyEdge pv2PolyEdge = null;
            bool res = false;
            try
            {
                res = polyFace.CanMakeManifoldEdge(vert1, vert2, out pv1PolyEdge, out pv2PolyEdge);
            }
            catch { }
            if (res)
            {
                IwPolyLoop newPolyLoop;
                polyFace.MakeManifoldEdgeAdvanced(polyFace.PolyBrep, pv1PolyEdge, pv2PolyEdge, false, true, true,
                                                  out boundaryEdge, out newPolyLoop, out newPolyFace, false);
                if (boundaryEdge != null)
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Cuts polyFace between vert1 and vert2 and registers the cut-off face as a quad. The
        /// returned edge is the side that faces the remaining polygon, and it becomes a top edge
        /// inherited from templateBoundaryEdge.
        /// </summary>
        private bool IterativeSplit(IwPolyEdge templateBoundaryEdge, IwPolyFace polyFace, IwPolyVertex vert1, IwPolyVertex vert2,
                                    out IwPolyEdge boundaryEdge)
        {
            boundaryEdge = null;

            // Only faces with more than four edges are cut; a quad or a triangle is left as it is.
            if (polyFace.GetNumberOfPolyEdges() <= 4)
                return false;

            IwPolyFace newPolyFace;
            if (!MakeBoundaryEdge(polyFace, vert1, vert2, out boundaryEdge, out newPolyFace))
                return false;

            // The new edge has a radial twin on each side of the cut, so the twin lying on the new
            // quad is swapped for the one on the remaining face.
            if (boundaryEdge.PolyFace == newPolyFace)
                boundaryEdge = boundaryEdge.Radial;

            AddTopEdge(boundaryEdge, templateBoundaryEdge);
            AddQuad(newPolyFace);

            return true;
        }
        /// <summary>
        /// Cuts a quad off the node's edge by projecting one interior point from each end of the
        /// edge at fraction 0.5. Each point is attached as a spike, and the two spikes are joined
        /// with a boundary edge.
        /// </summary>
        private void Split6Sided(IwPavingNode pavingNode, IwPavingNode nextPavingNode)
        {
            IwPolyEdge pv1PolyEdge = pavingNode.PolyEdge;
            IwVector3d p0 = pv1PolyEdge.StartPoint;
            IwVector3d p1 = pv1PolyEdge.EndPoint;

            IwVector3d v0 = FindConnectionAtVertex(pavingNode, 0.5);
            IwVector3d pvIntersect1 = p0 + v0;

            IwVector3d v1 = FindConnectionAtVertex(nextPavingNode, 0.5);
            IwVector3d pvIntersect2 = p1 + v1;
            pvIntersect1 = AdjustForLooseConnections(p0, pvIntersect1, pavingNode.PolyEdge.StartVertex);
            pvIntersect2 = AdjustForLooseConnections(p1, pvIntersect2, nextPavingNode.PolyEdge.StartVertex);

            // Example: connection vectors of length 2 and 3 give a tolerance of 2e-6.
            double tol = Math.Min(v0.Length(), v1.Length()) * 0.000001;
            IwTArray<IwVector3d> foundPoints = new IwTArray<IwVector3d>(2);
            IwGeometryUtilities.SegmentSegmentIntersect(p0, pvIntersect1, p1, pvIntersect2, tol, foundPoints);
            // When the two projected segments cross, the quad would be a bow-tie. Swapping the
            // targets makes each end connect to the point on its own side.
            if (foundPoints.Size == 1)//Edges Intersect
            {
                IwVector3d pTemp = pvIntersect1;
                pvIntersect1 = pvIntersect2;
                pvIntersect2 = pTemp;
            }

            IwPolyVertex pNewVertex1;
            IwPolyEdge pCrap;
            IwPolyLoop pNewPolyLoop;
            // The new vertex starts as an isolated loop in the face, and MakeManifoldMeshEdge then
            // joins it to the start of pv1PolyEdge.
            pv1PolyEdge.PolyFace.MakeSingleVertexLoop(pvIntersect1, pv1PolyEdge.Tolerance, out pNewVertex1, out pCrap, out pNewPolyLoop);

            IwPolyEdge pNewPolyEdge1;
            MakeManifoldMeshEdge(pNewVertex1, pv1PolyEdge, out pNewPolyEdge1);

            AddVertex(pNewVertex1, this.CurrentPaveLevel);

            pavingNode.ConnectingPolyEdge = pNewPolyEdge1;

            IwPolyVertex pNewVertex2;
            pv1PolyEdge.PolyFace.MakeSingleVertexLoop(pvIntersect2, pv1PolyEdge.Tolerance, out pNewVertex2, out pCrap, out pNewPolyLoop);

            // The spike inserted above sits before pv1PolyEdge, so pv1PolyEdge.CCWPolyEdge is
            // still the edge that starts at p1.
            MakeManifoldMeshEdge(pNewVertex2, pv1PolyEdge.CCWPolyEdge, out pNewPolyEdge1);

            nextPavingNode.ConnectingPolyEdge = pNewPolyEdge1;

            IwPolyFace newPolyFace1;

            // Joins the two spike tips, which closes a quad over pv1PolyEdge; failure here is
            // raised as a computation error.
            if (!MakeBoundaryEdge(pv1PolyEdge.PolyFace, pNewVertex1, pNewVertex2, out pNewPolyEdge1, out newPolyFace1))
                IwAssert.Throw(IwThrowExceptions.ComputationError);


            if (pNewPolyEdge1.PolyFace == newPolyFace1)
                pNewPolyEdge1 = pNewPolyEdge1.Radial;


            AddVertex(pNewVertex2, this.CurrentPaveLevel);

            AddTopEdge(pNewPolyEdge1, pv1PolyEdge);

            AddQuad(newPolyFace1);
        }

        private void Split6Sided2(IwPavingNode pavingNode, IwPavingNode pNextNode1, IwPavingNode pNextNode2, out bool successful)
        {
            successful = false;

            IwPolyEdge pv1PolyEdge = pavingNode.PolyEdge;
            IwPolyEdge pCCWPolyEdge = pNextNode1.PolyEdge;
            IwPolyEdge pv2PolyEdge = pNextNode1.PolyEdge.CCWPolyEdge;

            // These are the corner angles along the three consecutive edges taken from the two
            // nodes.
            double ang1 = pv1PolyEdge.CalculatePositiveCCWAngleDeg();
            double ang2 = pCCWPolyEdge.CalculatePositiveCCWAngleDeg();
            double ang3 = pv2PolyEdge.CalculatePositiveCCWAngleDeg();

            IwPolyEdge newPolyEdge;
            IwPolyFace newPolyFace1;

            // Example: corners of 80, 80 and 70 degrees sum to 230 and are each under 100, so the
            // face is subdivided. Corners of 90, 90 and 105 sum to 285, so the single cut below is
            // made instead.
            if (ang1 + ang2 + ang3 < 240)
            {
                if (ang1 < 100 && ang2 < 100 && ang3 < 100)
                {
                    IwTArray<IwPolyFace> addFaces = new IwTArray<IwPolyFace>();
                    IwTArray<IwPolyEdge> addNewEdge = new IwTArray<IwPolyEdge>();
                    // SubDivideFace fills addFaces, and only the second face it returns, when
                    // present, is registered as a quad.
                    SubDivideFace(pv1PolyEdge.CWPolyEdge, pv2PolyEdge.CCWPolyEdge, addFaces, addNewEdge);
                    if (addFaces.Size > 1)
                        AddQuad(addFaces[1]);
                    return;
                }
            }

            newPolyEdge = null;
            newPolyFace1 = null;
            // Otherwise the cut runs from the start of the edge before pv1 to the start of pv2.
            // This cuts off the quad formed by those three edges.
            if (!MakeBoundaryEdge(pNextNode1.PolyEdge.PolyFace, pv1PolyEdge.CWPolyEdge.StartVertex, pv2PolyEdge.StartVertex, out newPolyEdge, out newPolyFace1))
                IwAssert.Throw(IwThrowExceptions.ComputationError);

            AddTopEdge(newPolyEdge, pv1PolyEdge);
            AddQuad(newPolyFace1);
        }
        private void Split6Sided3(IwPavingNode pavingNode, IwPavingNode pNextNode1, IwPavingNode pNextNode2, out bool successful)
        {
            successful = false;
        }

        /// <summary>
        /// Attaches an isolated vertex to polyEdge.StartVertex as a two-sided spike edge inside
        /// polyEdge's loop. Callers pass a vertex just made by MakeSingleVertexLoop, whose
        /// FirstPolyEdge is the edge of that vertex's own loop.
        /// </summary>
        private void MakeManifoldMeshEdge(IwPolyVertex vertex, IwPolyEdge polyEdge, out IwPolyEdge newPolyEdge)
        {
            IwPolyEdge vertexPolyEdge = vertex.FirstPolyEdge;
            IwPolyLoop vertexPolyLoop = vertexPolyEdge.PolyLoop;
            // The vertex's edge is taken out of its own loop first, so it can be moved into the
            // target loop.
            vertexPolyLoop.Remove(vertexPolyEdge);

            newPolyEdge = IwPolyEdge.Recycle(vertexPolyEdge.Tolerance);
            polyEdge.StartVertex.AddPolyEdge(newPolyEdge);

            // The new edge and the vertex's edge become each other's only radial neighbours, which
            // makes them the two sides of one spike.
            newPolyEdge.m_pNextRadialE = vertexPolyEdge;
            newPolyEdge.m_pLastRadialE = vertexPolyEdge;
            vertexPolyEdge.m_pNextRadialE = newPolyEdge;
            vertexPolyEdge.m_pLastRadialE = newPolyEdge;

            IwPolyEdge cwPolyEdge = polyEdge.CWPolyEdge;
            IwPolyLoop targetPolyLoop = cwPolyEdge.PolyLoop;
            // The edges are inserted after polyEdge's CW edge in the order out then back. The
            // spike therefore sits right before polyEdge, and afterwards polyEdge.CWPolyEdge is
            // the returning spike edge.
            targetPolyLoop.InsertAfter(newPolyEdge, cwPolyEdge);
            targetPolyLoop.InsertAfter(vertexPolyEdge, newPolyEdge);

            // By now the single-vertex loop has lost its edge, so it is disposed.
            vertexPolyLoop.Dispose();
        }

        /// <summary>
        /// Adds the node's connection at 2/3 before splitting the row at the given fractions.
        /// </summary>
        private void ConnectAndSplitRow(IwPavingNode pavingNode, double firstFraction, double secondFraction)
        {
            IwPolyFace newPolyFace;
            AddUniqueConnection(pavingNode, 2.0 / 3.0, false, out newPolyFace);
            SplitRow(pavingNode, firstFraction, secondFraction);
        }

        /// <summary>
        /// Places two interior points from the start of the node's edge, at firstFraction and
        /// secondFraction, and chains them into two spikes. A cut from the previous corner to the
        /// second point then closes the quad. Nothing changes if the second point falls outside the
        /// corner sector.
        /// </summary>
        private void SplitRow(IwPavingNode pavingNode, double firstFraction, double secondFraction)
        {
            IwPolyEdge pv1PolyEdge = pavingNode.PolyEdge;
            // Captured before any spike is added, because the spike inserted at pv1PolyEdge's
            // start becomes its new CW edge.
            IwPolyEdge pv0CCWPolyEdge = pavingNode.PolyEdge.CWPolyEdge;

            IwVector3d p1 = pv1PolyEdge.StartPoint;

            IwVector3d v0 = FindConnectionAtVertex(pavingNode, firstFraction);
            IwVector3d p1pv0 = p1 + v0;
            p1pv0 = AdjustForLooseConnections(p1, p1pv0, pavingNode.PolyEdge.StartVertex);
            IwVector3d v1 = FindConnectionAtVertex(pavingNode, secondFraction);
            IwVector3d p2Temp = p1 + v1;
            p2Temp = AdjustForLooseConnections(p1, p2Temp, null);

            IwPolyVertex pNewVertex1;
            IwPolyEdge pCrap;
            IwPolyLoop pNewPolyLoop;

            if (pv1PolyEdge.CWPolyEdge != null)
            {
                if (pv1PolyEdge.CWPolyEdge.CWPolyEdge != null)//Have two other edges
                {
                    IwPolyEdge A = pv1PolyEdge.CWPolyEdge;
                    IwPolyEdge B = A.CWPolyEdge;

                    IwVector3d normal = pv1PolyEdge.PolyFace.GetNormal();
                    IwVector3d v2p = A.CCWVector;
                    IwVector3d v2n = B.CWVector;
                    IwVector3d cra = normal * v2p;
                    // The sector at A's start is bounded by A.CCWVector and B.CWVector, with cra
                    // built from the face normal. If p2Temp falls outside it, the method returns
                    // before creating anything.
                    if ((p2Temp - A.StartPoint).IsInsideSector(v2p, cra, v2n) == false)
                        return;
                }
            }

            pv1PolyEdge.PolyFace.MakeSingleVertexLoop(p1pv0, pv1PolyEdge.Tolerance, out pNewVertex1, out pCrap, out pNewPolyLoop);

            IwPolyEdge pNewPolyEdge1;
            MakeManifoldMeshEdge(pNewVertex1, pv1PolyEdge, out pNewPolyEdge1);

            AddVertex(pNewVertex1, this.CurrentPaveLevel);

            pavingNode.ConnectingPolyEdge = pNewPolyEdge1;

            IwPolyVertex pNewVertex2;
            pv1PolyEdge.PolyFace.MakeSingleVertexLoop(p2Temp, pv1PolyEdge.Tolerance, out pNewVertex2, out pCrap, out pNewPolyLoop);

            IwPolyEdge pNewPolyEdge2;
            // The edge after the first spike's outgoing edge is its return edge, which starts at
            // pNewVertex1. The second spike therefore grows from the first spike's tip.
            MakeManifoldMeshEdge(pNewVertex2, pNewPolyEdge1.CCWPolyEdge, out pNewPolyEdge2);

            IwPolyEdge pTopPolyEdge;
            IwPolyFace newPolyFace1;
            // The cut from the start of the edge before pv1 to the second tip closes the quad;
            // failure is raised as a computation error.
            if (!MakeBoundaryEdge(pv1PolyEdge.PolyFace, pv0CCWPolyEdge.StartVertex, pNewVertex2, out pTopPolyEdge, out newPolyFace1))
                IwAssert.Throw(IwThrowExceptions.ComputationError);

            AddVertex(pNewVertex2, this.CurrentPaveLevel);

            // The second spike and the cut both become top edges of the new row, inherited from
            // the node's edge.
            AddTopEdge(pNewPolyEdge2, pavingNode.PolyEdge);
            AddTopEdge(pTopPolyEdge, pavingNode.PolyEdge);

            AddQuad(newPolyFace1);
        }

        /// <summary>
        /// When quadAgeMap has entries, only membership in it counts. A null or empty map falls
        /// back to checking for exactly four edges.
        /// </summary>
        private bool IsRowOkay(IwPolyFace entryTriangle)
        {
            if (quadAgeMap != null)
                if (quadAgeMap.Count > 0)
                    return quadAgeMap.ContainsKey(entryTriangle);

            if (entryTriangle.GetNumberOfPolyEdges() == 4) return true;

            return false;
        }

        //Return false if last row is created, return true otherwise 
        private void RemoveFailedPavingNode(IwPavingRow row, IwTArray<IwPavingNode> triangleRow, out bool result)
        {
            result = false;
            if (row.PreviousRow.Size == 0)
                return;

            // Drops the last node of the previous row. Once that row is empty it is unlinked by
            // joining its predecessor directly to this row, and result becomes true only while
            // nodes remain in it.
            row.PreviousRow.RemoveLast();
            if (row == row.PreviousRow)
                triangleRow.RemoveLast();
            if (row.PreviousRow.Size == 0)
            {
                row.PreviousRow.PreviousRow.NextRow = row;
                row.PreviousRow = row.PreviousRow.PreviousRow;
            }
            else
            {
                result = true;
            }
        }

        /// <summary>
        /// Splits a five-edged face into a quad and a triangle across the corner with the largest
        /// angle, unless five-sided faces are allowed.
        /// </summary>
        private void FixFiveSidedQuad(IwPolyFace face)
        {
            if (this.AllowFiveSided)
                return;

            IwTArray<IwPolyEdge> pPolyEdges = face.GetPolyEdges();
            IwAssert.IsTrue(pPolyEdges.Size == 5);
            IwPolyEdge p5PolyEdge = null;
            double max_maxAngle = 0.0;

            // Picks the edge whose corner reports the largest maxAngle, measured with a fixed +Z
            // normal.
            foreach (IwPolyEdge pPolyEdge in pPolyEdges)
            {
                double maxAngle;
                double minAngle0;
                bool isConvex = pPolyEdge.IsConvexCorner(new IwVector3d(0.0, 0.0, 1.0), out maxAngle, out minAngle0);
                if (maxAngle > max_maxAngle)
                {
                    max_maxAngle = maxAngle;
                    p5PolyEdge = pPolyEdge;
                }
            }

            double maxAngle1, maxAngle2, minAngle;
            bool bIsConvex1 = p5PolyEdge.CCWPolyEdge.IsConvexCorner(new IwVector3d(0.0, 0.0, 1.0), out maxAngle1, out minAngle);
            bool bIsConvex2 = p5PolyEdge.CWPolyEdge.IsConvexCorner(new IwVector3d(0.0, 0.0, 1.0), out maxAngle2, out minAngle);
            // The cut goes toward the neighbour with the smaller angle. From p5's start, the cut
            // reaches the vertex two steps ahead or the vertex three steps ahead. In a pentagon
            // either diagonal leaves a triangle and a quad.
            if (maxAngle1 < maxAngle2)
            {
                IwPolyEdge pNewEdge;
                bool b = IterativeSplit(p5PolyEdge, p5PolyEdge.PolyFace, p5PolyEdge.StartVertex, p5PolyEdge.CCWPolyEdge.EndVertex, out pNewEdge);
            }
            else
            {
                IwPolyEdge pNewEdge;
                bool b = IterativeSplit(p5PolyEdge, p5PolyEdge.PolyFace, p5PolyEdge.StartVertex, p5PolyEdge.CCWPolyEdge.CCWPolyEdge.EndVertex, out pNewEdge);
            }
        }
        /// <summary>
        /// Looks on the same face for an edgeuse that runs in the same UV direction as pCurrentEH,
        /// covers about the same parameter range and has a 3D length close to distance. It returns
        /// the first such edgeuse found in pRetEH.
        /// </summary>
        private static bool IsSizeTooSmall(IwEdgeuse pCurrentEH, double distance, double relTol, out IwEdgeuse pRetEH)
        {
            pRetEH = null;
            IwCurve pUVCurve = pCurrentEH.UVTrimCurve;
            IwExtent3d uvBox = new IwExtent3d();
            pUVCurve.CalculateBoundingBox(pCurrentEH.Edge.Interval, ref uvBox);

            IwVector3d diagVec = uvBox.DiagonalVector;
            IwSrfParamType iDir;
            // With relTol 0.1 a curve counts as running along U only if its U extent is more than
            // ten times its V extent. Example: an extent of 1.0 by 0.05 gives 0.05 / 0.1 = 0.5, so
            // the curve runs along U. A curve near the diagonal matches neither direction, and the
            // method returns false.
            if (diagVec.x > diagVec.y / relTol)
                iDir = IwSrfParamType.UDirection;
            else if (diagVec.y > diagVec.x / relTol)
                iDir = IwSrfParamType.VDirection;
            else
                return false;
            IwFace pFace = pCurrentEH.Face;

            IwTArray<IwEdgeuse> edgeUses = new IwTArray<IwEdgeuse>();
            pFace.UpwardFaceuse.GetEdgeuses(edgeUses);
            IwExtent3d uvBoxTest = new IwExtent3d();
            foreach (IwEdgeuse pTestEH in edgeUses)
            {
                // The edgeuse itself and its mate describe the same edge, so both are skipped.
                if (pTestEH == pCurrentEH) continue;
                if (pTestEH.Mate == pCurrentEH) continue;
                pTestEH.UVTrimCurve.CalculateBoundingBox(pTestEH.Edge.Interval, ref uvBoxTest);
                IwVector3d diagVec2 = uvBoxTest.DiagonalVector;
                IwSrfParamType iDir2;
                if (diagVec2.x > diagVec2.y / relTol)
                    iDir2 = IwSrfParamType.UDirection;
                else if (diagVec2.y > diagVec2.x / relTol)
                    iDir2 = IwSrfParamType.VDirection;
                else
                    continue;

                // Only curves running in the same parameter direction can match.
                if (iDir != iDir2) continue;

                if (iDir == IwSrfParamType.UDirection)
                {
                    // Extents must agree within relTol of their mean, and the box minima within
                    // relTol of the current extent. Example: extents 1.0 and 0.95 differ by 0.05,
                    // which is within 0.0975.
                    if (Math.Abs(diagVec.x - diagVec2.x) > relTol * (diagVec.x + diagVec2.x) / 2.0) continue;
                    if (Math.Abs(uvBox.Min.x - uvBoxTest.Min.x) > relTol * diagVec.x) continue;
                    double thisdist = pTestEH.Edge.Curve.ApproximateLength(pTestEH.Edge.Interval, 100);
                    // The length test allows twice relTol: lengths 10 and 11 differ by 1, which is
                    // within 0.2 × 10.5 = 2.1.
                    if (Math.Abs(distance - thisdist) > 2.0 * relTol * (distance + thisdist) / 2.0) continue;
                    pRetEH = pTestEH;
                    return true;
                }
                else if (iDir == IwSrfParamType.VDirection)
                {
                    if (Math.Abs(diagVec.y - diagVec2.y) > relTol * (diagVec.y + diagVec2.y) / 2.0) continue;
                    if (Math.Abs(uvBox.Min.y - uvBoxTest.Min.y) > relTol * diagVec.y) continue;
                    double thisdist = pTestEH.Edge.Curve.ApproximateLength(pTestEH.Edge.Interval, 100);
                    if (Math.Abs(distance - thisdist) > 2.0 * relTol * (distance + thisdist) / 2.0) continue;
                    pRetEH = pTestEH;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Bisects each span between consecutive parameters whose tangents differ by more than
        /// angleTolDeg or whose points lie more than 1.2 × maxEdgeLeng apart. The bisection is
        /// repeated up to three passes.
        /// </summary>
        public static IwTArray<double> ComputeNewParametersIfSizesToLarge(IwCurve pCurve,
                                                                 IwTArray<double> origParameters,
                                                                 double maxEdgeLeng,
                                                                 double angleTolDeg)
        {
            IwTArray<double> origParams = new IwTArray<double>(origParameters);

            // Each pass can at most double the number of spans. Example: [0,1] with both tests
            // failing every time grows to 3, then 5, then 9 parameters, and stops there even if
            // spans are still too long.
            for (int iter = 0; iter < 3; iter++)
            {
                IwTArray<double> newParams = new IwTArray<double>();
                for (int i = 1; i < origParams.Size; i++)
                {
                    newParams.Add(origParams[i - 1]);

                    IwVector3d startVector_start, startVector_end, endVector_start, endVector_end;
                    pCurve.Evaluate1st(origParams[i - 1], true, out startVector_start, out startVector_end);
                    pCurve.Evaluate1st(origParams[i], true, out endVector_start, out endVector_end);
                    // The first Evaluate1st output is compared by distance and the second by
                    // angle.
                    if (startVector_end.AngleBetweenInDegrees(endVector_end) > angleTolDeg ||
                        startVector_start.DistanceBetween(endVector_start) > maxEdgeLeng * 1.2)
                    {
                        newParams.Add((origParams[i - 1] + origParams[i]) / 2.0);
                    }
                }
                newParams.Add(origParams.LastElement);

                // A pass that adds no midpoint means every span passed both tests, so later passes
                // would change nothing.
                if (newParams.Size == origParams.Size)
                    break;

                origParams.ReSet();
                origParams.Append(newParams);
            }

            return origParams;
        }

        // The function computes the number of subdivisions desired on each edge within the faces of the specified brep.
        // The number of subdivision desired is based on the maximum edge length that is allowed, along with an angle
        // tolerance. For an edge that is smaller than the maxEdgeLength, one subdivision will be desired. For an edge
        // that is twice the maxEdgeLength, 2 subdivisions will be desired, etc.

        // Since almost always in a brep, we will have the same edge existing in the face on both sides, one edge will have to
        // take precedence over the other edge. We'll have to look at multiple edge connections and decide on one edge take
        // precedence, say if the edge is relatively much larger than it's connecting edges. The connecting edges will have the
        // number of subdivisions they desire based on the edge that has been chosen to be most dominant.

        public static void ComputeEdgeSubdivisions(IwTArray<IwFace> faces, double maxEdgeLength, double angleTolerance,
            Dictionary<IwEdge, int> edgeSubdivisions)
        {
            // The dictionary is output only; any earlier entries are discarded.
            edgeSubdivisions.Clear();

            // Chains only cross into faces of this set.
            IwHashArray<IwFace> faceHashSet = new IwHashArray<IwFace>(faces, 20);

            IwTArray<IwEdgeuse> edgeuses = new IwTArray<IwEdgeuse>();
            IwTArray<IwEdgeuse> edgeChain = new IwTArray<IwEdgeuse>();

            foreach (IwFace face in faces)
            {
                face.UpwardFaceuse.GetEdgeuses(edgeuses);

                foreach (IwEdgeuse edgeuse in edgeuses)
                {
                    // An edge already assigned by an earlier chain keeps its count.
                    if (edgeSubdivisions.ContainsKey(edgeuse.Edge))
                        continue;

                    edgeChain.ReSet();
                    edgeChain.Add(edgeuse);

                    IwEdgeuse pNextEdgeUse;
                    IwEdgeuse pCurrentEdgeUse = edgeuse;

                    double chainLength = edgeuse.Edge.Curve.ApproximateLength(edgeuse.Edge.Interval, 100);
                    double current_size = chainLength;
                    // Walks in one direction from the starting edgeuse. At each face it finds the
                    // matching opposite edgeuse and steps across its edge to the neighbouring
                    // face. Every match is compared with the starting edge's length, not the
                    // previous one, so the chain cannot drift step by step.
                    while (IsSizeTooSmall(pCurrentEdgeUse, current_size, 0.1, out pNextEdgeUse))
                    {
                        if (faceHashSet.Contains(pNextEdgeUse.Face) == false)
                            break;

                        // Switches to the mate when the match is on the other faceuse, so each
                        // step is taken on the face's upward side.
                        if (pNextEdgeUse.Face.UpwardFaceuse != pNextEdgeUse.Faceuse)
                            pNextEdgeUse = pNextEdgeUse.Mate;

                        // This stops when the chain meets an already assigned edge or loops back
                        // onto itself.
                        if (edgeSubdivisions.ContainsKey(pNextEdgeUse.Edge) || edgeChain.DoesContainElement(pNextEdgeUse))
                            break;

                        edgeChain.Add(pNextEdgeUse);

                        // A non-manifold edge has no single neighbour to step to, so it ends the
                        // chain after being added.
                        if (pNextEdgeUse.Edge.IsManifold() == false)
                            break;

                        pCurrentEdgeUse = pNextEdgeUse.Radial;
                        if (pCurrentEdgeUse.Face.UpwardFaceuse != pCurrentEdgeUse.Faceuse)
                            pCurrentEdgeUse = pCurrentEdgeUse.Mate;
                    }

                    // Walks the other way from the starting edge, through its radial neighbour,
                    // when the starting edge is manifold.
                    if (edgeuse.Edge.IsManifold())
                    {
                        pCurrentEdgeUse = edgeuse.Radial;
                        if (pCurrentEdgeUse.Face.UpwardFaceuse != pCurrentEdgeUse.Faceuse)
                            pCurrentEdgeUse = pCurrentEdgeUse.Mate;

                        while (IsSizeTooSmall(pCurrentEdgeUse, current_size, 0.1, out pNextEdgeUse))
                        {
                            if (faceHashSet.Contains(pNextEdgeUse.Face) == false)
                                break;

                            if (pNextEdgeUse.Face.UpwardFaceuse != pNextEdgeUse.Faceuse)
                                pNextEdgeUse = pNextEdgeUse.Mate;

                            if (edgeSubdivisions.ContainsKey(pNextEdgeUse.Edge) || edgeChain.DoesContainElement(pNextEdgeUse))
                                break;

                            edgeChain.Add(pNextEdgeUse);

                            if (pNextEdgeUse.Edge.IsManifold() == false)
                                break;

                            pCurrentEdgeUse = pNextEdgeUse.Radial;
                            if (pCurrentEdgeUse.Face.UpwardFaceuse != pCurrentEdgeUse.Faceuse)
                                pCurrentEdgeUse = pCurrentEdgeUse.Mate;
                        }
                    }

                    // The count comes from the longest edge in the chain, so no edge of the chain
                    // gets segments longer than allowed.
                    double maxEdgeLeng = chainLength;
                    for (int i = 1; i < edgeChain.Size; i++)
                    {
                        IwEdgeuse pEdgeUse = edgeChain[i];
                        maxEdgeLeng = Math.Max(pEdgeUse.Edge.Curve.ApproximateLength(pEdgeUse.Edge.Interval, 100), maxEdgeLeng);
                    }

                    // Example: a longest length of 25 with a maximum of 10 gives 2.5, hence 3
                    // segments. A length of 11 gives 1.1, which becomes 0.9 and so 1 segment,
                    // while 12 gives 1.2 and so 2 segments.
                    double degrees = maxEdgeLeng / maxEdgeLength;
                    if (degrees < 1.2)
                        degrees = 0.9;
                    int numTess = (int)(degrees + 1);

                    // If we always have at least 4 quads for a circle, we end up with a faster tessellation, but nonuniform.
                    // This is better for wireframe applications. Note that neighboring full closed loops with a different pCurve
                    // may end up being incompatible. For example, a circle of 4 with a circle of 10 around it. Sometimes this
                    // may be uni-directional, but that's left for the bridging algorithm to handle.

                    // If we choose to always have a minumum of 6 quads, then neighboring full loops will usually be compatible,
                    // but less than ideal tessellation may result. So, don't always raise it to 6. Base it off the size.

                    if (edgeuse.Edge.IsClosed())
                        numTess = Math.Max(4, numTess);

                    // Every edge of the chain gets the same count, so the two sides of a strip are
                    // segmented alike.
                    foreach (IwEdgeuse pEdgeUse in edgeChain)
                    {
                        if (!edgeSubdivisions.ContainsKey(pEdgeUse.Edge))
                            edgeSubdivisions.Add(pEdgeUse.Edge, numTess);
                    }
                }
            }
        }
    }
}
