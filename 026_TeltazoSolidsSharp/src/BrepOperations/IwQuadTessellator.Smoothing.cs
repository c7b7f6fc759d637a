/*
 * Smooths the vertices of a quad tessellation and splits polygon edges while the mesh is refined.
 * A smoothing pass starts from seed vertices, walks outward ring by ring, and sorts the vertices
 * it reaches into two groups. Vertices touching a face with more than four edges go to one group;
 * the others go to the other group. Vertices of the second group are moved one by one with
 * SmoothInteriorPolyVertex until the largest move drops under a tolerance, while the first group
 * is handed to IwMeshSmoother. When Surface is set, vertex Point values are passed to the surface
 * as uv parameters, and GetPoint gives the positions used for distances and angles. Age-0 vertices
 * are left in place throughout, and the split helpers give every new vertex a nonzero age.
 */
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;
using System;
using System.Drawing;
using System.Linq;

namespace Teltazo.SolidsSharp.BrepOperations
{
    public partial class IwQuadTessellator : IwQuadTessellatorCommon
    {
        #region smoothing methods
        /// <summary>
        /// Returns the 2D displacement from pv.Point to a target that lies along a double angle
        /// bisector at the far end of ccwEdge. It bisects the directions to pv's two neighbours
        /// across the edge, then bisects that with the direction back to pv, and scales the result
        /// to the cached boundary edge length. It returns zero when the edge is shorter than 1e-12,
        /// when pv has age 0, or when a neighbour coincides with the far end.
        /// </summary>
        IwVector2d VertexParameterSmoothingVectorTangentToCCWPeriphery(IwPolyVertex pv, IwPolyEdge ccwEdge)
        {
            IwPolyEdge edgeCCWOfParameterDir = ccwEdge;
            if (Get3DLengthOf2DPolyEdge(edgeCCWOfParameterDir) < 1.0e-12)
            {
                // A degenerate edge must still join two distinct vertices.
                IwAssert.IsTrue(pv != edgeCCWOfParameterDir.GetOtherVertex(pv));
                return new IwVector2d();
            }

            IwVector3d prevPoint = new IwVector3d();
            IwVector3d nextPoint = new IwVector3d();
            // Despite its name, this is the vertex at the far end of the edge, and every angle
            // below is measured there.
            var reverseEdge = edgeCCWOfParameterDir.GetOtherVertex(pv);

            IwPolyVertex prevPV = null;
            IwPolyVertex nextPV = null;
            // Both branches pick the vertex one step before and one step after pv through the two
            // faces sharing the edge: one through the edge's own face and one through its Radial.
            // The branch only accounts for which end of the edge pv is.
            if (edgeCCWOfParameterDir.StartVertex == pv)
            {
                prevPV = edgeCCWOfParameterDir.CWPolyEdge.StartVertex;
                prevPoint = GetPoint(prevPV);

                nextPV = edgeCCWOfParameterDir.Radial.CCWPolyEdge.EndVertex;
                nextPoint = GetPoint(nextPV);
            }
            else
            {
                prevPV = edgeCCWOfParameterDir.Radial.CWPolyEdge.StartVertex;
                prevPoint = GetPoint(prevPV);

                nextPV = edgeCCWOfParameterDir.CCWPolyEdge.EndVertex;
                nextPoint = GetPoint(nextPV);
            }

            // Despite the names, vecPrev_Pt is pv's own position and vecNext_Pt is the far-end
            // position.
            IwVector3d vecPrev_Pt = GetPoint(pv);
            IwVector3d vecNext_Pt = GetPoint(edgeCCWOfParameterDir.GetOtherVertex(pv));
            if (pv.GetAge() == 0)
            {
                return new IwVector2d(0, 0);
            }

            IwVector3d edire = vecPrev_Pt - vecNext_Pt;
            IwVector3d vecCurP2Next = nextPoint - vecNext_Pt;
            IwVector3d vecCurP2Previous = prevPoint - vecNext_Pt;
            // A squared length of 1e-24 is a length of 1e-12, the same threshold used for the edge
            // itself.
            if (vecCurP2Next.LengthSquared() < 1.0e-24 || vecCurP2Previous.LengthSquared() < 1.0e-24)
            {
                return new IwVector2d();
            }
            vecCurP2Next.Unitize();
            vecCurP2Previous.Unitize();

            // With a Surface, the normal comes from the vector product of the two unit directions,
            // flipped to agree with the surface normal at the far end. If the product is zero
            // because the directions are parallel, the surface normal at pv is used instead.
            IwVector3d planeNormal = PlaneNormal == null ? IwVector3d.UnitZ : (IwVector3d)PlaneNormal;
            if (Surface != null)
            {
                Surface.EvaluateNormal(new IwVector2d(reverseEdge.Point), false, false, out IwVector3d normalEval);
                planeNormal = vecCurP2Previous * vecCurP2Next;
                if (planeNormal.Dot(normalEval) < 0.0)
                {
                    planeNormal = -planeNormal;
                }
                if (planeNormal.IsZeroVector())
                {
                    Surface.EvaluateNormal(new IwVector2d(pv.Point), false, false, out planeNormal);
                }
                else
                {
                    planeNormal.Unitize();
                }
            }

            // This holds the full counterclockwise angle; rotating the previous direction by half
            // of it gives the bisector. For example, a 90 degree opening is rotated by 45 degrees.
            double halfAngleDeg = planeNormal.CCWPositiveAngleBetweenInDegrees(vecCurP2Previous, vecCurP2Next);
            IwAxis2Placement rotation = new IwAxis2Placement(false);
            rotation.RotateAboutAxisDegrees(halfAngleDeg / 2.0, planeNormal);
            IwVector3d vec = rotation.TransformVector(vecCurP2Previous);

            edire.Unitize();
            vec.Unitize();
            IwVector3d multTangent;
            if (Surface != null)
            {
                planeNormal = vec * edire;
                if (planeNormal.IsZeroVector())
                {
                    Surface.EvaluateNormal(new IwVector2d(pv.Point), false, false, out planeNormal);
                }
                else
                {
                    planeNormal.Unitize();
                }
                halfAngleDeg = planeNormal.CCWPositiveAngleBetweenInDegrees(vec, edire);
                rotation = new IwAxis2Placement(false);
                rotation.RotateAboutAxisDegrees(halfAngleDeg / 2.0, planeNormal);
                multTangent = rotation.TransformVector(vec);
            }
            else
            {
                // Without a surface, the sum of the two unit vectors points along their bisector,
                // so no rotation is needed.
                multTangent = vec + edire;
                multTangent.Unitize();
            }

            double ell1 = GetBoundaryEdgeLength(reverseEdge);
            IwVector2d startPt = new IwVector2d(reverseEdge.Point);
            IwVector2d endPt;
            if (Surface != null)
            {
                // On a surface, the helper turns a direction and length into an end parameter
                // point, and the tangent becomes the parameter-space difference.
                endPt = TestPointForVertexParameterSmoothingVector(startPt, multTangent, ell1);
                multTangent = (IwVector3d)(endPt - startPt);
            }
            else
            {
                multTangent *= ell1;
                endPt = startPt + new IwVector2d(multTangent);
            }

            var ept = prevPV.Point - nextPV.Point;
            double kj, lk;
            // Only the first out parameter is used. When its magnitude is below 1, the tangent is
            // shortened by (1+|kj|)/2; for example, kj = 0.4 keeps 70 percent of it.
            bool realCloseEnough = IwGeometryUtilities.LineLineClosestPoint((IwVector3d)startPt, multTangent, nextPV.Point, ept, out kj, out lk);
            double var = System.Math.Abs(kj);
            if (var < 0.999999999999)
            {
                double sklk = (1.0 + var) / 2.0;

                multTangent *= sklk;
                endPt = startPt + new IwVector2d(multTangent);
            }
            // Converted back into an offset from pv's current Point so callers can average it with
            // other displacements.
            return new IwVector2d((IwVector3d)endPt - pv.Point);
        }

        /// <summary>
        /// Moves one vertex toward the average of its neighbours. When every face around it is a
        /// quad, it moves toward the average of parallelogram estimates instead. Vertices with
        /// exactly two or four starting edges are left as they are. With exactly two quads and a
        /// long edge, the vertex is instead moved along that edge and blended with the tangent
        /// displacement.
        /// </summary>
        void SmoothInteriorPolyVertex(IwPolyVertex ipv, IwTArray<IwPolyEdge> startingPolyEdges, IwReferenceGeometryContainer referenceGeometry = null)
        {
            // The caller's array is used as a scratch buffer, and its contents are overwritten
            // here.
            IwTArray<IwPolyEdge> ccwEdges = startingPolyEdges;
            ipv.GetStartingPolyEdges(ccwEdges);
            if ((ccwEdges.Size == 2) || (ccwEdges.Size == 4))
            {
                //2 connections means ipv is in the middle of a boundary... might be ok -- or not. Leave it alone either way.
                //4 connections means that ipv is connected to all 4-polyface edges, and it's in the interior...
                //it's also ok -- to the opposite degree of the 2 connections, they should probably stay where they are.
                return;
            }

            IwVector3d ptCenterOfEdgeCenters = new IwVector3d(0, 0, 0);
            foreach (IwPolyEdge pe in ccwEdges)
            {
                ptCenterOfEdgeCenters += GetPoint(pe.EndVertex);
            }
            // Example: neighbours at (0,0,0), (3,0,0) and (0,3,0) average to (1,1,0).
            ptCenterOfEdgeCenters = ptCenterOfEdgeCenters / ccwEdges.Size;

            bool allQuads = true;
            int quadCount = 0;
            IwVector3d ptQuadAverage = new IwVector3d(0, 0, 0);
            IwPolyEdge longEdge = null;
            double longEdgeLength = 0.0;
            double shortestLength = 1.7976931348623158e+307;
            foreach (IwPolyEdge edge in ccwEdges)
            {
                double len = edge.Length();
                if (len < shortestLength)
                {
                    shortestLength = len;
                }
                IwPolyFace polyFace = edge.PolyFace;
                if (polyFace != null)
                {
                    if (QuadTessellatingPolyFace(polyFace))
                    {
                        if (polyFace.GetNumberOfPolyEdges() != 4)
                        {
                            allQuads = false;
                        }
                        if (edge.Radial != null)
                        {
                            if (edge.Radial.PolyFace != null)
                            {
                                if (QuadTessellatingPolyFace(edge.Radial.PolyFace))
                                {
                                    // longEdge ends up as the last edge, in ccwEdges order, that
                                    // has tessellating faces on both sides and a tessellating end
                                    // vertex.
                                    if (IsTessellatingPolyVertex(edge.EndVertex))
                                    {
                                        longEdge = edge;
                                        longEdgeLength = GetBoundaryEdgeLength(edge.EndVertex);
                                    }
                                }
                            }
                        }

                        quadCount++;
                        // For a quad ipv, A, B, C, the value A - B + C completes the parallelogram
                        // opposite B. For example, A=(1,0), B=(1,1), C=(0,1) give (0,0).
                        ptQuadAverage = ptQuadAverage + GetPoint(edge.CCWPolyEdge.StartVertex);
                        ptQuadAverage = ptQuadAverage - GetPoint(edge.CCWPolyEdge.CCWPolyEdge.StartVertex);
                        ptQuadAverage = ptQuadAverage + GetPoint(edge.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge.StartVertex);
                    }
                }

            }
            if (quadCount == 0)
            {
                return;
            }

            // If any tessellating face is not four-sided, the plain neighbour average is kept.
            if (allQuads)
            {
                ptCenterOfEdgeCenters = ptQuadAverage / quadCount;
            }

            IwVector3d vecErrors = ptCenterOfEdgeCenters - GetPoint(ipv);

            // In the general case the target is projected onto the surface (starting from the
            // current uv) or onto the reference geometry, and stored directly.
            if (quadCount != 2 || longEdge == null)
            {
                double distToSurface = 0.0;
                if (Surface != null)
                {
                    IwVector2d p1 = Surface.DropPointLocally(ptCenterOfEdgeCenters, new IwVector2d(ipv.Point), out distToSurface);
                    ptCenterOfEdgeCenters = (IwVector3d)p1;
                }
                else if (referenceGeometry != null)
                {
                    double dist;
                    IwVector3d closestPt;
                    int effectedRefGeom;
                    if (referenceGeometry.ClosestPoint(ptCenterOfEdgeCenters, 1.7976931348623158e+307, out dist, out closestPt, out effectedRefGeom, null, null))
                    {
                        ptCenterOfEdgeCenters = closestPt;
                    }
                }

                ipv.Point = ptCenterOfEdgeCenters;
                return;
            }

            // In the two-quad case the target is placed on the ray from the long edge's far end A
            // through the average, at the distance of the cached edge length.
            IwPolyVertex ptEndOfLong = longEdge.GetOtherVertex(ipv);
            IwVector3d pointA = GetPoint(ptEndOfLong);
            IwVector3d pointB = GetPoint(ipv);

            double aLength = pointA.DistanceBetween(ptCenterOfEdgeCenters);
            double edgeLength = longEdgeLength;
            // A zero cached length makes the scale factor 1, which keeps the average itself.
            if (edgeLength == 0.0)
            {
                edgeLength = aLength;
            }

            if (referenceGeometry != null)
            {
                IwVector3d redone = pointB;
                // Since vecErrors + B is the average, want equals the average minus A. It is zero
                // exactly when aLength is zero, which guards the division below.
                IwVector3d want = vecErrors + pointB - pointA;
                if (!want.IsZeroVector())
                {
                    // Example: A=(0,0,0), average=(2,0,0) and edgeLength 3 give (3,0,0).
                    redone = new IwVector3d(pointA + (ptCenterOfEdgeCenters - pointA) * (edgeLength / aLength));
                }
                IwVector3d delta = redone - pointB;
                IwVector3d newPoint = pointB + delta;
                double dist;
                IwVector3d closestPt;
                int effectedRefGeom;
                if (referenceGeometry.ClosestPoint(newPoint, 1.7976931348623158e+307, out dist, out closestPt, out effectedRefGeom, null, null))
                {
                    newPoint = closestPt;
                }
                ipv.Point = newPoint;
                return;
            }

            IwVector2d start = new IwVector2d(ptEndOfLong.Point);
            IwVector2d stp = new IwVector2d(ipv.Point);
            IwVector2d end = stp;
            IwVector3d endMinusStart = vecErrors + pointB - pointA;
            if (!endMinusStart.IsZeroVector())
            {
                if (Surface != null)
                {
                    // On a surface, the end point is found from A's uv along the 3D direction
                    // toward the average for edgeLength.
                    end = TestPointForVertexParameterSmoothingVector(start, vecErrors + pointB - pointA, edgeLength);
                }
                else
                {
                    end = new IwVector2d(pointA + (ptCenterOfEdgeCenters - pointA) * (edgeLength / aLength));
                }
            }
            IwVector2d disp = end - stp;
            IwVector2d tangentDisp = VertexParameterSmoothingVectorTangentToCCWPeriphery(ipv, longEdge);
            // Example: a displacement of (0.2,0) and a tangent of (0,0.2) average to (0.1,0.1).
            IwVector2d averageDisp = (disp + tangentDisp) / 2.0;
            IwVector2d endPT = stp + averageDisp;

            if (Surface != null)
            {
                IwExtent2d uvDomain = UVDomainTrimmed;
                IwVector2d facebound = uvDomain.DiagonalVector;
                IwVector3d moveVec = (IwVector3d)averageDisp;
                // A move larger than one fifth of the trimmed domain in u or v is rejected, and
                // the projected neighbour average is used instead.
                if (Math.Abs(moveVec.x) > facebound.x / 5.0 || Math.Abs(moveVec.y) > facebound.y / 5.0)
                {
                    double newsDistToSurface;
                    IwVector2d besty = Surface.DropPointLocally(ptCenterOfEdgeCenters, new IwVector2d(ipv.Point), out newsDistToSurface);
                    ipv.Point = (IwVector3d)besty;
                    return;
                }

                Surface.EvaluatePoint(endPT, out IwVector3d evalEndPt);
                IwVector2d nondim = new IwVector2d(1.0e-12, 1.0e-12);

                int safeloops = 0;

                // While the end point evaluates onto A, it is nudged away from the nearest domain
                // boundary. The step grows tenfold each loop: 1e-12, then 1e-11, and so on.
                while (evalEndPt.DistanceBetweenSquared(pointA) < 1.0e-24)
                {
                    DomainBoundaryType minDist = DomainBoundaryType.Undefined;
                    double minD = double.MaxValue;
                    IwVector2d adjustUV = new IwVector2d(0, 0);

                    for (int i = 0; i < 4; i++)
                    {
                        // Integer division gives the corner (0,0) for i = 0 and 1 and the corner
                        // (1,1) for i = 2 and 3. Even i compares u and odd i compares v, and
                        // through the cast i runs as MinU, MinV, MaxU, MaxV.
                        IwVector2d cornerEvalParamt = uvDomain.Evaluate(i / 2, i / 2);
                        IwVector2d dv = endPT - cornerEvalParamt;
                        double d = (i % 2 == 0) ? dv.x : dv.y;
                        if (Math.Abs(d) < minD)
                        {
                            minD = Math.Abs(d);
                            minDist = (DomainBoundaryType)i;
                        }
                    }
                    switch (minDist)
                    {
                        // Each case pushes the point inward, away from the boundary it is closest
                        // to.
                        case DomainBoundaryType.MinU: adjustUV = new IwVector2d(nondim.x, 0); break;
                        case DomainBoundaryType.MinV: adjustUV = new IwVector2d(0, nondim.y); break;
                        case DomainBoundaryType.MaxU: adjustUV = new IwVector2d(-nondim.x, 0); break;
                        case DomainBoundaryType.MaxV: adjustUV = new IwVector2d(0, -nondim.y); break;
                        default:
                            IwAssert.Fails();
                            break;
                    }
                    endPT += adjustUV * Math.Pow(10, safeloops); // push things slightly away from the boundary... the (start, end) might be fine, but if the end is on the edge, the following algorithm won't converge.
                    Surface.EvaluatePoint(endPT, out evalEndPt);
                    safeloops++;
                }
            }

            ipv.Point = (IwVector3d)endPT;
        }

        /// <summary>
        /// Does nothing unless interior smoothing is enabled, and passes the fixed value 120 to the
        /// mesh smoother together with the tolerance.
        /// </summary>
        public override void SmoothInteriorVertices(IwTArray<IwPolyVertex> vertices, double convergeDistance, IwReferenceGeometryContainer referenceGeometry = null)
        {
            if (!InteriorSmoothingEnabled)
            {
                return;
            }
            IwMeshSmoother.SmoothVertices(vertices, convergeDistance, 120, Surface, referenceGeometry);
        }
        /// <summary>
        /// Breadth-first walk of `iterations` rings from the seeds. Each ring's nonzero-age
        /// vertices are classified into secondaryOut or primaryOut, and their unmarked nonzero-age
        /// neighbours form the next ring. Empty seeds return without clearing the outputs; zero
        /// iterations leave them empty.
        /// </summary>
        void QuadTessellateAndCollectPrimaryAndSecondaryVertices(IwTArray<IwPolyVertex> primaryVertices, int iterations, IwTArray<IwPolyVertex> primaryOut, IwTArray<IwPolyVertex> secondaryOut)
        {
            if (primaryVertices.Size == 0)
            {
                return;
            }

            primaryOut.ReSet();
            secondaryOut.ReSet();
            IwTArray<IwPolyVertex> currentVertices = new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyVertex> currentPrimaryConnected = new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyEdge> currentPolyEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> currentStarting = new IwTArray<IwPolyEdge>();

            // A fresh mark is started, and the seeds are marked so they are never queued again as
            // neighbours.
            int tag0 = primaryVertices[0].NewMark();
            int size1 = currentPrimaryConnected.Append(primaryVertices);
            foreach (var vertx in currentPrimaryConnected)
            {
                vertx.Mark();
            }

            for (int i = 0; i < iterations; i++)
            {
                currentVertices.ReSet();
                int size2 = currentVertices.Append(currentPrimaryConnected);
                currentPrimaryConnected.ReSet();
                foreach (var vertex in currentVertices)
                {
                    if (vertex.GetAge() == 0)
                    {
                        continue;
                    }

                    vertex.GetStartingPolyEdges(currentStarting);
                    bool anyNonQuadConnection = false;
                    foreach (var peStart in currentStarting)
                    {
                        peStart.PolyFace.GetPolyEdges(currentPolyEdges);
                        // A face with more than four edges at this vertex makes it a secondary
                        // vertex.
                        if (currentPolyEdges.Size > 4)
                        {
                            anyNonQuadConnection = true;
                        }
                        var connectedVertex = peStart.EndVertex;
                        // Age-0 neighbours are neither queued nor classified.
                        if (connectedVertex.GetAge() != 0)
                        {
                            if (!connectedVertex.IsMarked())
                            {
                                connectedVertex.Mark();
                                currentPrimaryConnected.Add(connectedVertex);
                            }
                        }
                    }
                    if (anyNonQuadConnection)
                        secondaryOut.Add(vertex);
                    else
                        primaryOut.Add(vertex);
                }
            }
        }
        /// <summary>
        /// Smooths every nonzero-age vertex. The tolerance is MinBoundaryEdgeLength /
        /// SmoothingConvergenceRatio; for example, 0.3 / 10 gives 0.03.
        /// </summary>
        public void SmoothAllInteriorNodes()
        {
            IwPolyBrep polyBrep = PolyBrep;
            IwTArray<IwPolyVertex> pvertx = new IwTArray<IwPolyVertex>();
            polyBrep.GetPolyVertices(pvertx);
            IwTArray<IwPolyVertex> nontess = new IwTArray<IwPolyVertex>();
            foreach (IwPolyVertex vert in pvertx)
            {
                if (vert.GetAge() != 0)
                {
                    nontess.Add(vert);
                }
            }
            SmoothInteriorVertices(nontess, MinBoundaryEdgeLength / SmoothingConvergenceRatio);
        }
        /// <summary>
        /// Repeats passes over all boundary vertices until the largest move in a pass is at most
        /// the tolerance, or MaxBoundarySmoothIterations passes have run. With a maximum of 3,
        /// passes 1 to 3 run at most.
        /// </summary>
        public override void SmoothBoundaryNodes(IwTArray<IwPolyVertex> boundaryVertices, double convergeTolerance, IwReferenceGeometryContainer referenceGeometry = null)
        {
            if (!BoundarySmoothingEnabled)
            {
                return;
            }

            IwTArray<IwPolyEdge> ccwEdges = new IwTArray<IwPolyEdge>();
            bool smoothed = false;
            int blk=0;

            while (smoothed == false)
            {
                blk++;
                if (blk > MaxBoundarySmoothIterations)
                {
                    break;
                }
                smoothed = true;
                // Despite its name, this tracks the largest move made in the current pass.
                double previousOperationDistanceFails = 0.0;
                foreach (var pv in boundaryVertices)
                {
                    var prev = pv.Point;
                    SmoothInteriorPolyVertex(pv, ccwEdges, referenceGeometry);
                    var dist1 = prev.DistanceBetween(pv.Point);
                    if (dist1 > previousOperationDistanceFails)
                    {
                        previousOperationDistanceFails = dist1;
                    }
                }
                if (previousOperationDistanceFails > convergeTolerance)
                {
                    smoothed = false;  // Smooth the boundary just a little bit more... might be possible to do better.
                }
            }
        }

        /// <summary>
        /// When `any` is false, secondary vertices are smoothed both before and after the primary
        /// ones, so they also adjust to the moved interior. When it is true, only primary vertices
        /// are smoothed.
        /// </summary>
        void QuadTessellateAndCollectPrimaryAndSecondaryVertices(IwTArray<IwPolyVertex> primaryVertices, int iterations, bool any)
        {
            IwTArray<IwPolyVertex> primaryOut = new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyVertex> secondaryOut = new IwTArray<IwPolyVertex>();
            QuadTessellateAndCollectPrimaryAndSecondaryVertices(primaryVertices, iterations, primaryOut, secondaryOut);
            if (!any)
            {
                SmoothBoundaryNodes(secondaryOut, MinBoundaryEdgeLength / SmoothingConvergenceRatio);
            }

            if (primaryOut.Size > 0)
            {
                SmoothInteriorVertices(primaryOut, MinBoundaryEdgeLength / SmoothingConvergenceRatio);
            }
            if (!any)
            {
                SmoothBoundaryNodes(secondaryOut, MinBoundaryEdgeLength / SmoothingConvergenceRatio);
            }
        }
        /// <summary>
        /// The seeds are the start vertex of each given edge, and the walk covers
        /// SmoothingVertexLevels rings.
        /// </summary>
        void QuadTessellateBoundaryFromPolyEdge(IwTArray<IwPolyEdge> atable)
        {
            if (atable.Size == 0)
            {
                return;
            }
            IwTArray<IwPolyVertex> verts = new IwTArray<IwPolyVertex>();
            foreach (var edge in atable)
            {
                verts.Add(edge.StartVertex);
            }

            QuadTessellateAndCollectPrimaryAndSecondaryVertices(verts, SmoothingVertexLevels, false);
        }
        /// <summary>
        /// Splits the edge at the given point and moves the edge length cache of the end needing
        /// more global refinements (the start end on ties) to the new vertex. The new vertex takes
        /// the larger age of the two ends and at least 1, so it is never treated as fixed.
        /// </summary>
        void BreakEdgePointBy3(IwPolyEdge polyEdge, IwVector3d twoThirdsParam,
            out IwPolyVertex newVertex, out IwPolyEdge craLink)
        {
            IwPolyVertex ic = polyEdge.StartVertex;
            IwPolyVertex io = polyEdge.EndVertex;

            if (TotalGlobalRefinementsNeeded(io) > TotalGlobalRefinementsNeeded(ic))
            {
                ic = io;
            }

            polyEdge.PolyFace.MakeVertexSplitPolyEdge(polyEdge, twoThirdsParam, out craLink, out newVertex);
            ReplaceAndClearEdgeLengthCache(ic, newVertex);
            newVertex.SetAge(System.Math.Max(polyEdge.StartVertex.GetAge(), io.GetAge()));
            if (newVertex.GetAge() == 0)
            {
                newVertex.SetAge(1);
            }
        }

        /// <summary>
        /// For param greater than 1, this edge is split at 1/param; for example, 2 gives 0.5.
        /// Otherwise the clockwise predecessor is split at 1 - param; for example, 0.25 gives 0.75.
        /// Note that the out order differs from BreakEdgePointBy3.
        /// </summary>
        void BreakEdgePointBy2(IwPolyEdge polyEdge, double param,
            out IwPolyEdge poex, out IwPolyVertex newVertex)
        {
            if (param > 1.0) // avoid any prejudice towards the starting edge
            {
                double paramNew = 1.0 / param;
                IwVector3d twoThirdsParam = polyEdge.Evaluate(paramNew);
                BreakEdgePointBy3(polyEdge, twoThirdsParam, out newVertex, out poex);
                return;
            }

            double usp = 1.0 - param;
            IwPolyEdge edgeCW = polyEdge.CWPolyEdge;
            IwVector3d usep = edgeCW.Evaluate(usp);
            BreakEdgePointBy3(edgeCW, usep, out newVertex, out poex);
        }
        void BreakPolyEdgePointByThirds(IwPolyEdge polyEdge, bool firstIsManifold)
        {
            IwVector3d twoThirdsParam;
            // Both third points are taken from the unsplit edge before either split.
            polyEdge.EvaluatePoint(2.0 / 3.0, out twoThirdsParam);
            IwVector3d oneThirdParam;
            polyEdge.EvaluatePoint(1.0 / 3.0, out oneThirdParam);

            ClearBoundaryEdgeLength(polyEdge);
            polyEdge.PolyFace.MakeVertexSplitPolyEdge(polyEdge, twoThirdsParam, out IwPolyEdge craLink, out IwPolyVertex second3rd);
            ReplaceAndClearEdgeLengthCache(polyEdge.StartVertex, second3rd);

            IwPolyEdge poiex;
            polyEdge.PolyFace.MakeVertexSplitPolyEdge(polyEdge, oneThirdParam, out poiex, out IwPolyVertex first3rd);
            ReplaceAndClearEdgeLengthCache(polyEdge.StartVertex, first3rd);
            // Example: a cached length of 0.9 gives 0.3 to the start vertex and to both new
            // vertices.
            double one3rd = GetBoundaryEdgeLength(polyEdge.StartVertex) / 3.0;
            SetBoundaryEdgeLength(polyEdge.StartVertex, one3rd);
            SetBoundaryEdgeLength(second3rd, one3rd);
            SetBoundaryEdgeLength(first3rd, one3rd);
            // firstIsManifold chooses which pair of edges the new manifold edge joins. The face it
            // creates is registered as a quad.
            if (firstIsManifold)
            {
                IwPolyEdge prev = poiex.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge;
                IwPolyEdge nbor = poiex;
                polyEdge.PolyFace.MakeManifoldEdge(nbor, prev, true, out craLink, out IwPolyLoop loga, out IwPolyFace newFlower, false);
                AddQuad(newFlower);
            }
            else
            {
                IwPolyEdge prev = polyEdge.CWPolyEdge;
                IwPolyEdge nbor = craLink;
                polyEdge.PolyFace.MakeManifoldEdge(nbor, prev, true, out craLink, out IwPolyLoop lbor, out IwPolyFace flower, false);
                AddQuad(flower);
            }
        }

        /// <summary>
        /// Splits an edge shared by two faces into thirds and adds one manifold edge in each face.
        /// poy and pon are the edges two steps ahead in each face. The connection whose new points
        /// lie closer to those edges' endpoints is chosen.
        /// </summary>
        void BreakManifoldedPolyEdgePointByThirds(IwPolyEdge polyEdge)
        {
            IwPolyEdge poye = polyEdge.Radial;

            IwPolyEdge poy = polyEdge.CCWPolyEdge.CCWPolyEdge;
            IwPolyEdge pon = poye.CCWPolyEdge.CCWPolyEdge;

            IwVector3d twoThirdsParam;
            polyEdge.EvaluatePoint(2.0 / 3.0, out twoThirdsParam);
            IwVector3d oneThirdParam;
            polyEdge.EvaluatePoint(1.0 / 3.0, out oneThirdParam);

            ClearBoundaryEdgeLength(polyEdge);
            double distanceShort2 = poy.EndPoint.DistanceBetween(twoThirdsParam) + pon.EndPoint.DistanceBetween(oneThirdParam);
            double distanceShort1 = poy.StartPoint.DistanceBetween(oneThirdParam) + pon.StartPoint.DistanceBetween(twoThirdsParam);

            polyEdge.PolyFace.MakeVertexSplitPolyEdge(polyEdge, twoThirdsParam, out IwPolyEdge craLink, out IwPolyVertex second3rd);
            ReplaceAndClearEdgeLengthCache(polyEdge.StartVertex, second3rd);

            polyEdge.PolyFace.MakeVertexSplitPolyEdge(polyEdge, oneThirdParam, out IwPolyEdge balink, out IwPolyVertex first3rd);
            ReplaceAndClearEdgeLengthCache(polyEdge.StartVertex, first3rd);

            IwPolyEdge sourceEdge = null;
            IwPolyEdge manifEdge = null;
            // Each sum measures the total distance between the new split points and the opposite
            // edge's endpoints for one of the two pairings; the smaller total picks the pairing.
            if (distanceShort2 < distanceShort1)
            {
                sourceEdge = poy.CCWPolyEdge;
                manifEdge = pon.CCWPolyEdge;
            }
            else
            {
                sourceEdge = poy;
                manifEdge = pon;
            }

            IwPolyEdge prev = sourceEdge.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge;
            IwPolyEdge nbor = sourceEdge;
            polyEdge.PolyFace.MakeManifoldEdge(prev, nbor, true, out craLink, out IwPolyLoop loga, out IwPolyFace newFlower, false);
            AddQuad(newFlower);

            IwPolyEdge repe = manifEdge.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge;
            poye.PolyFace.MakeManifoldEdge(repe, manifEdge, true, out craLink, out IwPolyLoop lbor, out IwPolyFace flower, false);
            AddQuad(flower);

        }
        /// <summary>
        /// Merges the positions of two vertices: the one with the smaller age keeps its point, and
        /// the other is moved onto it. With equal ages both move to the midpoint; for example,
        /// (0,0,0) and (2,0,0) both become (1,0,0). Two age-0 vertices trigger the assert instead.
        /// </summary>
        void manifest(IwPolyVertex i, IwPolyVertex o)
        {
            if (i.GetAge() < o.GetAge())
            {
                ReplaceAndClearEdgeLengthCache(o, i.Point);
                return;
            }
            if (o.GetAge() < i.GetAge())
            {
                ReplaceAndClearEdgeLengthCache(i, o.Point);
                return;
            }
            if (i.GetAge() == 0)
            {
                if (o.GetAge() == 0)
                {
                    //Hook to examine vertices with age of 0 (zero) 
                    IwAssert.Fails();
                    return;
                }
            }
            IwVector3d averSpace = (i.Point + o.Point) / 2.0;
            ReplaceAndClearEdgeLengthCache(i, averSpace);
            ReplaceAndClearEdgeLengthCache(o, averSpace);
        }
        #endregion
    }
}
