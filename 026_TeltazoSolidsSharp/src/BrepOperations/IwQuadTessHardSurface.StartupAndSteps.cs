/*
 * Prepares a polygon boundary representation for quad paving and provides the geometry helpers
 * that place each later paving step. StartupPaving first removes degenerate edges and registers
 * each edge's start vertex as a level-zero paving node with its corner angle. It then splits faces
 * by joining nearby vertices that are not close neighbours along the loop, and merges the
 * resulting triangles into quads or into larger neighbouring faces. GetPavingDirection picks a
 * step direction by rotating a vertex's edge about the normal and projecting the step onto the
 * mesh through StepAlongSurface. PathAngleDeg and LimitStepByAngle shorten steps whose projected
 * path bends too far, and the segment tests check candidate links against existing edges; all of
 * these read the shared PolyBrep, Mesh and size limits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.BrepOperations;

namespace Teltazo.SolidsSharp.BrepOperations
{
    //! A extended quad mesher class to do special cool stuff!
    public partial class IwQuadTessHardSurface : IwQuadTessellatorCommon
    {
        /// <summary>
        /// Must run before any paving step, because it stores the brep, resets the pave level and
        /// seeds the level-zero nodes that later steps build on. It edits the brep's topology
        /// directly: it removes edges, splits faces and merges faces.
        /// </summary>
        public void StartupPaving(IwPolyBrep polyBrep)
        {
            PolyBrep = polyBrep;

            CurrentPaveLevel = 0;

            HashSet<IwPolyVertex> connectPolyVertices = new HashSet<IwPolyVertex>();
            HashSet<IwPolyEdge> testedPolyEdges = new HashSet<IwPolyEdge>();

            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();

            // The face array is fetched once and reused by the splitting pass further down, so
            // faces created by later splits are not visited in this method.
            IwTArray<IwPolyFace> polyFaces = PolyBrep.GetPolyFaces();
            foreach (var polyFace in polyFaces)
            {
                polyFace.GetPolyEdges(polyEdges);

                bool modifiedStuff = false;
                int count = 0;
                foreach (var polyEdge in polyEdges)
                {
                    Boolean nnn = testedPolyEdges.Add(polyEdge);

                    count++;

                    // Edges shorter than 1e-12 are removed before any vertex is registered, so
                    // every corner angle is measured along edges of real length.
                    if (polyEdge.Length() < 1e-12)
                    {
                        // A zero-length edge that starts and ends at the same vertex is a loop on
                        // one vertex. It is unlinked from its loop, from its vertex and from its
                        // radial ring, and only then handed back to the edge pool.
                        if (polyEdge.StartVertex == polyEdge.EndVertex)
                        {
                            modifiedStuff = true;

                            polyEdge.PolyLoop.Remove(polyEdge);
                            polyEdge.StartVertex.RemovePolyEdge(polyEdge);
                            // Bridging the radial neighbours keeps the radial ring closed once
                            // this edge leaves it. Without this step the other faces sharing the
                            // edge would still point at a recycled object.
                            polyEdge.m_pLastRadialE.m_pNextRadialE = polyEdge.m_pNextRadialE;
                            polyEdge.m_pNextRadialE.m_pLastRadialE = polyEdge.m_pLastRadialE;
                            polyEdge.m_pLastRadialE = null;
                            polyEdge.m_pNextRadialE = null;
                            IwPolyEdge.Recycle(polyEdge);
                        }
                        else
                        {
                            modifiedStuff = true;
                            // A short edge between two distinct vertices is collapsed onto its
                            // start vertex, which merges the two endpoints.
                            PolyBrep.SqueezeEdge(polyEdge, polyEdge.StartVertex, false, false);
                        }
                    }
                }
                // The edge list is fetched again only if something was removed, because the old
                // list may still hold recycled edges.
                if (modifiedStuff)
                    polyFace.GetPolyEdges(polyEdges);

                foreach (var polyEdge in polyEdges)
                {
                    // The CCW corner angle at the edge's start is measured in degrees and stored
                    // in radians. For example, a straight run along a boundary gives 180° and is
                    // stored as π.
                    double angle = IwMath.DegreesToRadians(polyEdge.CalculatePositiveCCWAngleDeg());
                    // Every corner enters the front at level 0. A vertex shared by several faces
                    // is added once for each face loop it lies on.
                    AddVertex(polyEdge.StartVertex, 0, angle);

                    if (!connectPolyVertices.Contains(polyEdge.StartVertex))
                    {
                        bool nnn = connectPolyVertices.Add(polyEdge.StartVertex);
                    }
                }
            }

            IwTArray<IwPolyFace> newFaces = new IwTArray<IwPolyFace>();

            IwTArray<IwPolyEdge> edgeArray = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyLoop> loopArray = new IwTArray<IwPolyLoop>();
            // Second pass: inside each face, each vertex is linked to the nearest vertex within
            // Maximum3DEdgeLength that is not one of its close loop neighbours, which cuts wide or
            // thin faces into smaller ones.
            foreach (var polyFace in polyFaces)
            {
                HashSet<IwPolyFace> hmm = new HashSet<IwPolyFace>();
                Boolean bbb = hmm.Add(polyFace);

                IwTArray<IwPolyVertex> polyVertices = polyFace.GetPolyVertices();

                IwExtent3d extent;
                extent = new IwExtent3d();
                extent.Init();
                foreach (var polyVertex in polyVertices)
                {
                    extent.AddPoint3d(polyVertex.Point);
                }

                // The relative growth of 1e-4 keeps vertices that lie exactly on the box faces
                // inside the tree's bounds.
                extent.ExpandRelative(1.0E-4);
                IwTree<IwPolyVertex> spatial = new IwTree<IwPolyVertex>(extent); // stuff to speed up

                IwExtent3d ext;
                double maxSearch = 0.0;
                IwTArray<IwPolyEdge> edges = polyFace.GetPolyEdges();
                foreach (var edge in edges)
                {
                    double len = edge.Length();
                    if (len > maxSearch)
                    {
                        maxSearch = len;
                    }
                }

                IwTArray<IwPolyVertex> theVs = new IwTArray<IwPolyVertex>();
                IwTArray<IwPolyVertex> theMs = new IwTArray<IwPolyVertex>();
                IwTArray<IwPolyVertex> searchVs = new IwTArray<IwPolyVertex>();
                IwTArray<IwPolyVertex> nearbyPolyVs = new IwTArray<IwPolyVertex>();
                IwTArray<double> searchDists = new IwTArray<double>();

                // Only the start vertices of the face's edges are indexed, so a search returns
                // vertices of this face's loops alone.
                foreach (var edge in edges)
                {
                    IwPolyVertex sv = edge.StartVertex;
                    IwVector3d pt = sv.Point;

                    ext = new IwExtent3d();
                    ext.Init();
                    ext.AddPoint3d(pt);
                    spatial.AddToSpatialTree(ext, sv);
                }

                HashSet<IwPolyVertex> doneVs = new HashSet<IwPolyVertex>();

                // Candidates are gathered for every start vertex before any face is split. The
                // pairs are only recorded here, and the splits are carried out in the drawing loop
                // below.
                foreach (var edge in edges)
                {
                    IwPolyVertex startV = edge.StartVertex;

                    Boolean aaa = doneVs.Add(startV);

                    IwVector3d searchPt = startV.Point;

                    ext = new IwExtent3d();
                    ext.Init();
                    ext.AddPoint3d(searchPt);
                    // The search box reaches Maximum3DEdgeLength on each axis, so a corner of the
                    // box can be up to √3 times that distance away. The exact distance test below
                    // removes those extra hits.
                    ext.ExpandAbsolute(Maximum3DEdgeLength);

                    spatial.GetObjectsInBox(ext, searchVs);

                    nearbyPolyVs.ReSet();
                    searchDists.ReSet();

                    // The filter drops the vertex itself, the next two vertices along the loop
                    // (the edge's end and the end of the CCW edge) and the previous two (the
                    // starts of the CW edge and of its CW edge). A link to any of them would only
                    // cut off a sliver of one or two edges.
                    foreach (var searchV in searchVs)
                    {
                        if (searchV != startV)
                        {
                            if (searchV != edge.EndVertex)
                            {
                                if (searchV != edge.CCWPolyEdge.EndVertex)
                                {
                                    if (searchV != edge.CWPolyEdge.StartVertex)
                                    {
                                        if (searchV != edge.CWPolyEdge.CWPolyEdge.StartVertex)
                                        {
                                            IwVector3d pt3 = searchV.Point;
                                            // The negated greater-than test keeps candidates at
                                            // exactly Maximum3DEdgeLength.
                                            if (!(pt3.DistanceBetween(startV.Point) > Maximum3DEdgeLength))
                                            {
                                                nearbyPolyVs.Add(searchV);
                                                searchDists.Add(pt3.DistanceBetween(startV.Point));
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    if (nearbyPolyVs.Size > 0)
                    {
                        if (nearbyPolyVs.Size > 1)
                        {
                            // The candidates are ordered by their distances, so the nearest vertex
                            // that can form a face is tried first.
                            nearbyPolyVs.BubbleSortAscending(searchDists);
                        }

                        foreach (var nearbyV in nearbyPolyVs)
                        {
                            // Only the first candidate that succeeds is kept for each start
                            // vertex. Its out edges are not used here, because the split is tested
                            // again later against the topology as it stands then.
                            if (TryToMakeFace(nearbyV, startV, out IwPolyEdge cwE, out IwPolyEdge ccwE))
                            {
                                Boolean bnb = doneVs.Add(nearbyV);

                                theVs.Add(nearbyV);
                                theMs.Add(startV);

                                break;
                            }
                        }
                    }
                }

                // Drawing and showing each pair is debug output. The topology work happens in the
                // TryToMakeFace and MakeManifoldEdgeAdvanced calls.
                polyFace.Draw();
                Gfx.Cyan();

                for (int total = 0; total < theVs.Size; total++)
                {
                    IwPolyVertex startV = theVs[total];
                    IwPolyVertex searchV = theMs[total];

                    startV.DrawAndShow();
                    searchV.DrawAndShow();

                    Gfx.Show(false);

                    // The test is repeated because splits made for earlier pairs may have changed
                    // the loops, so a pair found valid earlier can fail now and is then skipped.
                    if (TryToMakeFace(startV, searchV, out IwPolyEdge cwE, out IwPolyEdge ccwE))
                    {
                        // Inserts a new edge between the two vertices and splits the face along
                        // it. When a second face comes out, it is collected.
                        cwE.PolyFace.MakeManifoldEdgeAdvanced(PolyBrep, cwE, ccwE, false, true, true, out IwPolyEdge entireNewEdge, out IwPolyLoop newPolyLoop, out IwPolyFace secondNewPolyFace, false);

                        if (secondNewPolyFace != null)
                        {
                            newFaces.Add(secondNewPolyFace);

                            // After each successful split, a level-0 pave face is built from large
                            // loops. Its return value is not kept.
                            IwPolyFace unusedPolyFace = BuildSinglePaveFaceFromLargeLoops(0);
                        }
                    }
                }
            }

            bool morestuffdone = false;

            IwTArray<IwPolyEdge> deletedEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> tess = new IwTArray<IwPolyEdge>();

            // The pass repeats until a full scan of the brep's edges makes no change. Each change
            // breaks out at once, because removing an edge leaves the fetched edge array stale.
            while (!morestuffdone)
            {
                morestuffdone = true;
                IwTArray<IwPolyEdge> polyEdges2 = PolyBrep.GetPolyEdges();
                foreach (var polyEdge in polyEdges2)
                {
                    if (polyEdge.IsManifold())
                    {
                        // Only manifold edges of triangular faces are handled here, since only
                        // these have a neighbouring face to merge with.
                        if (polyEdge.PolyFace.GetNumberOfPolyEdges() == 3)
                        {
                            // Two triangles on either side of one edge are merged into a quad by
                            // removing the edge they share.
                            if (polyEdge.Radial.PolyFace.GetNumberOfPolyEdges() == 3)
                            {
                                Boolean abcdef = PolyBrep.RemoveEdgeBetweenCoplanarFaces(polyEdge, true, deletedEdges);

                                morestuffdone = false;
                                break;
                            }
                            else
                            {
                                // If the neighbour is not a triangle, the triangle's longest edge
                                // is chosen instead. On a tie the first edge found is kept,
                                // because the comparison is strict.
                                polyEdge.PolyFace.GetPolyEdges(tess);
                                // which one is longest?
                                IwPolyEdge longest = null;
                                foreach (var cur in tess)
                                {
                                    if (longest == null)
                                    {
                                        longest = cur;
                                    }
                                    if (cur.Length() > longest.Length())
                                    {
                                        longest = cur;
                                    }
                                }

                                if (longest.IsManifold())
                                {
                                    // The triangle is merged across its longest edge only if the
                                    // face beyond has at least five edges. If that face is a
                                    // triangle or a quad, the triangle is left in place.
                                    if (longest.Radial.PolyFace.GetNumberOfPolyEdges() > 4)
                                    {
                                        Boolean abcdef = PolyBrep.RemoveEdgeBetweenCoplanarFaces(longest, true, deletedEdges);

                                        morestuffdone = false;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns a point about aELength away from aP in direction aD2, placed on the mesh. aD2 is
        /// expected to be a unit vector, since the step is built as aD2 times the length. The point
        /// comes from a direct projection when the surface is flat enough, and otherwise from a
        /// walk along the mesh.
        /// </summary>
        private IwVector3d StepAlongSurface(IwVector3d aP, double stepLen2, IwVector3d aD2, IwVector3d aN, double aELength, double aAMinDeg, bool aOverrideParller)
        {
            // The vector product of the step direction and the normal lies in the tangent plane at
            // right angles to the step. The mesh walk below uses it as its sideways reference.
            IwVector3d sideDirection = aD2 * aN;
            sideDirection.Unitize();

            double factor = 1.0 * 1;

            bool aSuccess = false;

            // Each pass shortens the straight step by 0.05 of aELength. After about twenty passes
            // with no usable result, the method gives up and returns the unprojected full step.
            while (!aSuccess)
            {
                aSuccess = true;
                IwVector3d stepVector = aD2 * aELength * factor;
                IwVector3d minimizedPoint1 = aP + stepVector;
                IwVector3d result;

                // The step end is projected onto the mesh within a radius of four step lengths. If
                // the projection fails, the raw point in space is returned.
                if (!GetClosestPointOnMesh(minimizedPoint1, aELength * 4.0, stepLen2, out result))
                {
                    IwAssert.Message( "3106370062617D62332B636333263432617262630253301A001C011A0233013101630F55166352546035626D5629622563015636500A573420117261317D62");

                    return aP + stepVector;
                }

                // The midpoint is projected as well. If it moves more than a tenth of the step, or
                // cannot be projected, the surface bends between the ends, and the method switches
                // to walking along the mesh.
                IwVector3d maybe = aP + ((1.0 / 2) * stepVector);

                if (!GetClosestPointOnMesh(maybe, aELength * 4, stepLen2, out IwVector3d minimizedPoint2))
                {
                    aOverrideParller = true;
                }
                else if (minimizedPoint2.DistanceBetween(maybe) > (aELength / 10.0))
                {
                    aOverrideParller = true;
                }

                // resultOffset tells how far the surface lies from the straight step. For example,
                // with aELength 1 and an offset of 0.08, the projection counts as near, so the
                // straight path is checked next.
                double resultOffset = result.DistanceBetween(minimizedPoint1);
                // A near projection is still rejected if the straight path from aP to it is not
                // valid.
                if (!aOverrideParller && resultOffset < (aELength / 10.0))
                {
                    if (!IsStraightPathValid(aP, result))
                    {
                        aOverrideParller = true;
                    }
                }

                // With the override set or an offset above a tenth of the step, the point comes
                // from walking across the mesh faces rather than from one projection. The walk
                // gets at most 10 steps of 0.2 and stops early once it reports that it is done.
                if (aOverrideParller || resultOffset > (aELength / 10.0))
                {
                    IwStepAlongMesh stepAlongMesh = new IwStepAlongMesh(Mesh, aP, aD2 * aELength, aAMinDeg, aELength, aELength / 3.0);

                    for (Int32 i = 0; i < 10; i++)
                    {
                        stepAlongMesh.MakeStep(0.2, sideDirection);

                        if (stepAlongMesh.m_doneStepping)
                            break;
                    }

                    // The walker's last stepped point is returned, even if the walk stopped after
                    // its tenth step without reporting that it was done.
                    return stepAlongMesh.m_steppedPoints.LastElement;
                }

                // A projection that lands more than 1.2 step lengths from aP makes the step too
                // long, so the loop retries with a shorter straight step.
                if (result.DistanceBetween(aP) < aELength * 1.2)
                {
                    return result;
                }

                factor -= 0.05;

                aSuccess = false;

                if (factor < 0.05)
                {
                    IwAssert.Message( "3106370062617D62332B636333263432617262630253301A001C011A0233013101630F55166352546035626D5629622563015636500A573420117261317D62");

                    return aP + (aD2 * aELength);
                }
            }

            IwAssert.Message( "3106370062617D62332B636333263432617262630253301A001C011A0233013101630F55166352546035626D5629622563015636500A573420117261317D62");

            return aP + aD2 * aELength;
        }

        //=========================================================================
        /// <summary>
        /// Modifies a direction lightly to make sure it is aesthetically pleasing
        /// </summary>
        /// <param name="polyVertex">The node.</param>
        /// <param name="stepLength1">The fraction of the angle at the start.</param>
        /// <param name="aExtraDirection">Override direction.</param>
        /// <returns>The pointing direction.</returns>
        private IwVector3d GetPavingDirection(IwPavingNode polyVertex, double stepLength1, IwVector3d? aExtraDirection = null)
        {
            // The target length of the step is the size stored for the vertex, not the length of
            // the node's edge.
            double edgeLength = GetVertexSize(polyVertex.PolyEdge.StartVertex);

            Boolean normalFailed;
            IwVector3d normal = ComputeVertexNormal(polyVertex.PolyEdge, out normalFailed);

            if (normalFailed)
            {
                IwAssert.Fails();
            }

            normal.Unitize();
            IwVector3d edgeVector = (GetPoint(polyVertex.PolyEdge.EndVertex) - GetPoint(polyVertex.PolyEdge.StartVertex));
            IwAxis2Placement rotation = new IwAxis2Placement(false);
            // The edge vector is turned about the normal by a fraction of the corner angle. For
            // example, stepLength1 = 0.5 at a 180° corner turns it by 90°, which points straight
            // into the face.
            rotation.RotateAboutAxisDegrees(stepLength1 * polyVertex.AngleAtStartDeg, normal);
            IwVector3d pointingDirection = rotation.TransformVector(edgeVector);
            pointingDirection.Unitize();
            double tolerance = polyVertex.PolyEdge.Tolerance;
            // The step is first tried with a 45° angle limit. If the resulting step is shorter
            // than 0.99 of Minimum3DEdgeLength, it is tried again with a 90° limit.
            IwVector3d aDirection = StepAlongSurface(polyVertex.PolyEdge.StartPoint, tolerance, pointingDirection, normal, edgeLength, 45.0, false)
                      - polyVertex.PolyEdge.StartPoint;

            if (aDirection.Length() < (Minimum3DEdgeLength * 0.99))
            {
                aDirection = StepAlongSurface(polyVertex.PolyEdge.StartPoint, tolerance, pointingDirection, normal, edgeLength, 90.0, false)
                    - polyVertex.PolyEdge.StartPoint;
            }



            // normCCWVector is the vector product of the normal and the previous edge's CCW
            // vector, a sideways reference at the incoming edge. The direction must not point
            // against it.
            IwVector3d normCCWVector = normal * polyVertex.PolyEdge.CWPolyEdge.CCWVector;

            IwVector3d radialCCWVector = IwVector3d.Zero;
            // If the previous edge is not manifold, the radial reference stays zero, so its dot
            // test below can never fail.
            if (polyVertex.PolyEdge.CWPolyEdge.IsManifold())
            {
                radialCCWVector = polyVertex.PolyEdge.CWPolyEdge.Radial.CWPolyEdge.CCWVector;
            }

            // When the direction points against either reference, three candidates are taken with
            // the override forced: the rotated direction, its reverse, and the direction of the
            // CW-of-CW edge. They are compared by their angle to normCCWVector.
            if (normCCWVector.Dot(aDirection) <= 0.0 ||
                radialCCWVector.Dot(aDirection) < 0.0)
            {
                // Only corners whose remaining angle, (1 − stepLength1) times the corner angle, is
                // under 180° are corrected. Wider corners keep the original direction.
                if ((1.0 - stepLength1) * polyVertex.AngleAtStartDeg < 180.0)
                {
                    aDirection = StepAlongSurface(polyVertex.PolyEdge.StartPoint, tolerance, pointingDirection, normal, edgeLength, 45.0, true)
                            - polyVertex.PolyEdge.StartPoint;

                    // A candidate of almost zero length keeps this very large angle, so it can
                    // never be chosen.
                    double directionAngle = 1.7976931348623158e+307;
                    if (aDirection.LengthSquared() > 1e-24)
                    {
                        directionAngle = normCCWVector.AngleBetweenInDegrees(aDirection);
                    }

                    IwVector3d vectorD2 = -pointingDirection;
                    IwVector3d reverseDirection = StepAlongSurface(polyVertex.PolyEdge.StartPoint, tolerance, vectorD2, normal, edgeLength, 45.0, true)
                      - polyVertex.PolyEdge.StartPoint;

                    double aAngle = 1.7976931348623158e+307;
                    if (reverseDirection.LengthSquared() > 1e-24)
                    {
                        aAngle = normCCWVector.AngleBetweenInDegrees(reverseDirection);
                    }

                    // The third candidate follows the CW vector of the CW-of-CW edge, which is
                    // unitized so the step length comes from edgeLength alone.
                    IwVector3d vectorD7 = polyVertex.PolyEdge.CWPolyEdge.CWPolyEdge.CWVector;
                    vectorD7.Unitize();
                    IwVector3d cwDirection = StepAlongSurface(polyVertex.PolyEdge.StartPoint, tolerance, vectorD7, normal, edgeLength, 45.0, true)
                          - polyVertex.PolyEdge.StartPoint;

                    double cwAngle = 1.7976931348623158e+307;
                    if (cwDirection.LengthSquared() > 1e-24)
                    {
                        cwAngle = normCCWVector.AngleBetweenInDegrees(cwDirection);
                    }

                    // The CW candidate wins only if its angle is smaller than both others.
                    if (cwAngle < aAngle && cwAngle < directionAngle)
                    {
                        aDirection = cwDirection;
                    }

                    // The reverse test runs last and compares only with the rotated candidate, so
                    // it takes precedence whenever it beats that candidate.
                    if (aAngle < directionAngle)
                    {
                        aDirection = reverseDirection;
                    }
                }
            }

            // An extra direction replaces the computed one when the computed one points away from
            // it, or is shorter than half a step and more than 60° off it, or is below 0.99 of
            // Minimum3DEdgeLength.
            if (aExtraDirection != null)
            {
                bool overide = false;
                if (aExtraDirection.Value.Dot(aDirection) < 0.0)
                {
                    overide = true;
                }
                double directionLength = aDirection.Length();
                if (directionLength < 0.5 * edgeLength)
                {
                    if (aExtraDirection.Value.AngleBetweenInDegrees(aDirection) > 60.0)
                    {
                        overide = true;
                    }
                }

                if (directionLength < (Minimum3DEdgeLength * 0.99))
                {
                    overide = true;
                }


                // The replacement is cancelled whenever the extra direction itself points against
                // normCCWVector, whatever else was found.
                if (normCCWVector.Dot(aExtraDirection.Value) < 0.0)
                {
                    overide = false;
                }

                if (overide)
                {
                    // The replacement end point is projected onto the mesh within half a step. If
                    // the projection fails, the computed direction is kept.
                    IwVector3d extraPoint = polyVertex.PolyEdge.StartPoint + aExtraDirection.Value;

                    if (GetClosestPointOnMesh(extraPoint, edgeLength / 2.0, 1e-12, out IwVector3d projectedPoint))
                    {
                        aDirection = projectedPoint - polyVertex.PolyEdge.StartPoint;
                    }
                }
            }

            return aDirection;
        }
        /// <summary>
        /// Measures how much the surface bends between two points: it sums the turning angles, in
        /// degrees, of a polyline that runs from A through projections of sample points to B.
        /// </summary>
        private Double PathAngleDeg(IwVector3d pointA, IwVector3d pointB)
        {
            double length = pointA.DistanceBetween(pointB);

            // The samples at a quarter, a half and three quarters of the chord are projected
            // within twice its length. A sample that cannot be projected is left out, which
            // shortens the polyline.
            double[] fractions = new double[3] { 0.25, 0.5, 0.75 };

            IwTArray<IwVector3d> pathPoints = new IwTArray<IwVector3d>();
            pathPoints.Add(pointA);

            for (Int32 i = 0; i < 3; i++)
            {
                IwVector3d pos = pointA + fractions[i] * (pointB - pointA);
                if (GetClosestPointOnMesh(pos, length * 2.0, PolyBrep.Tolerance, out IwVector3d minimized))
                {
                    pathPoints.Add(minimized);
                }
            }

            pathPoints.Add(pointB);

            Double totalAngle = 0.0;

            // Each turn is measured at the interior point pathPoints[j − 1]. With all three
            // samples projected, the polyline has five points and three turns. For example, three
            // turns of 10° each give 30°.
            Int32 j = 2;

            while (j < pathPoints.Size)
            {
                IwVector3d prevStep = pathPoints[j - 1] - pathPoints[j - 2];
                IwVector3d nextStep = pathPoints[j] - pathPoints[j - 1];

                // A turn is skipped only when both segments have almost zero length.
                if (prevStep.LengthSquared() > 1e-24 || nextStep.LengthSquared() > 1e-24)
                {
                    totalAngle = totalAngle + prevStep.AngleBetweenInDegrees(nextStep);
                }

                j++;
            }

            return totalAngle;
        }
        /// <summary>
        /// Shortens the step from pointA toward pointB until its path bends no more than
        /// MaximumAngleDeg. It returns pointB unchanged if the bend is already small enough, and
        /// records the shortened length on aVertex when one is given.
        /// </summary>
        private IwVector3d LimitStepByAngle(IwVector3d pointA, IwVector3d pointB, out Boolean modified, IwPolyVertex aVertex = null)
        {
            modified = false;
            IwVector3d result = pointB;

            IwVector3d theDir = pointB - pointA;

            double angle = 0.0;

            // With t fixed at 1, the first test measures the full step to pointB.
            double t = 1.0;

            result = pointA + (t * theDir);
            theDir = result - pointA;

            angle = PathAngleDeg(pointA, result);

            Double stepSize = 100.0;

            // A limit of about zero turns the limiting off.
            if (MaximumAngleDeg > 1e-12)
            {
                // The step shrinks as a percentage of the full step: by 10 while above 10.1, so
                // 100, 90, … 10, and then by 1, so 9, 8, … 1. At 1% the search stops even if the
                // bend is still too large.
                while (angle > MaximumAngleDeg && stepSize > 1.0)
                {
                    if (stepSize > 10.1)
                        stepSize = stepSize - 10;
                    else
                        stepSize = stepSize - 1;

                    modified = true;

                    result = pointA + (stepSize * theDir / 100);
                    angle = PathAngleDeg(pointA, result);
                }
            }

            // The out flag tells the caller whether the step was shortened.
            if (modified == false)
            {
                return pointB;
            }

            // The recorded length equals the distance from pointA to the shortened point. For
            // example, if the full step is 2.0 long and the search stops at 30%, the value 0.6 is
            // stored.
            Double theLength = (stepSize * theDir / 100).Length();

            if (aVertex != null)
            {
                RecordStepLength(aVertex, theLength);
            }

            return result;
        }

        /// <summary>
        /// Reports whether the segment comes closer to the edge than a tenth of the longer of the
        /// two lengths, at points inside both of them. A touch at an endpoint of either one does
        /// not count.
        /// </summary>
        private Boolean SegmentCrossesEdge(IwVector3d segPos1, IwVector3d segPos2, IwPolyEdge aPolyEdge)
        {
            IwExtent3d edgeExtent = new IwExtent3d(aPolyEdge.StartPoint);
            edgeExtent.AddPoint3d(aPolyEdge.EndPoint);
            edgeExtent.ExpandRelative(0.2);
            IwExtent3d segmentExtent = new IwExtent3d(segPos1);
            segmentExtent.AddPoint3d(segPos2);
            segmentExtent.ExpandRelative(0.2);

            // Boxes grown by 20% give a cheap early rejection before the closest-point
            // computation.
            if (edgeExtent.AreDisjoint(segmentExtent))
            {
                return false;
            }

            // The closest-point routine fills up to four results, and count tells how many are
            // valid.
            double[] edgeParams = new double[4];
            double[] segmentParams = new double[4];
            double[] distances = new double[4];
            int count = 0;
            IwGeometryUtilities.SegmentSegmentClosestPoint(segPos1, segPos2, aPolyEdge.StartPoint,
                                                           aPolyEdge.EndPoint, aPolyEdge.Tolerance,
                                                           out count, edgeParams, segmentParams, distances);

            if (count == 0)
            {
                return false;
            }

            for (Int32 i = 0; i < count; i++)
            {
                double edgeParam = edgeParams[i];
                double segmentParam = segmentParams[i];
                bool insideEdge = false;
                // Parameters within 1e-12 of 0 or 1 count as endpoints, so a segment that only
                // meets the edge at a shared vertex is not reported as crossing.
                if (edgeParam > 1e-12 && edgeParam < 0.999999999999)
                {
                    insideEdge = true;
                }

                bool insideSegment = false;
                if (segmentParam > 1e-12 && segmentParam < 0.999999999999)
                {
                    insideSegment = true;
                }

                double distance = distances[i];
                // The first test also requires the distance to stay below a fifth of
                // Maximum3DEdgeLength.
                if (distance < Maximum3DEdgeLength / 5.0)
                {
                    double edgeLength = aPolyEdge.Length();
                    double segmentLength = segPos1.DistanceBetween(segPos2);

                    // For example, an edge of length 2 and a segment of length 1 give a threshold
                    // of 0.2. An interior approach of 0.15 then counts as a crossing.
                    double theMinimum = Math.Max(edgeLength / 10.0, segmentLength / 10.0);
                    if (distance < theMinimum)
                    {
                        if (insideEdge && insideSegment)
                        {
                            return true;
                        }
                    }
                }

                // An interior approach below the same threshold is also reported without the limit
                // of a fifth of Maximum3DEdgeLength, so that limit does not change the result.
                if (insideEdge && insideSegment)
                {
                    IwVector3d edgePoint = aPolyEdge.Evaluate(edgeParams[i]);
                    IwVector3d segmentPoint = segPos1 + (segmentParams[i] * (segPos2 - segPos1));


                    IwVector3d closestStart;
                    Mesh.ClosestPoint(segPos1, 1e-12, out Boolean isOK, out closestStart);
                    IwVector3d closestEnd;
                    Mesh.ClosestPoint(segPos2, 1e-12, out isOK, out closestEnd);

                    double edgeLength2 = aPolyEdge.Length();
                    double segmentLength2 = segPos1.DistanceBetween(segPos2);

                    double theMinimum = Math.Max(edgeLength2 / 10.0, segmentLength2 / 10.0);
                    double closestDistance = closestStart.DistanceBetween(closestEnd);

                    if (distance < theMinimum)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Stops at the first edge hit. An empty array gives false.
        /// </summary>
        private Boolean SegmentCrossesAnyEdge(IwVector3d segPos1, IwVector3d segPos2, IwTArray<IwPolyEdge> polyEdges)
        {
            for (Int32 i = 0; i < polyEdges.Size; i++)
            {
                if (SegmentCrossesEdge(segPos1, segPos2, polyEdges[i]))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Walks aSteps edges around the loop, CCW or CW, and reports whether aE is reached. The
        /// edge reached by the first step is never compared, so a match needs 2 to aSteps steps,
        /// and aSteps of 1 or less always gives false.
        /// </summary>
        private Boolean IsEdgeWithinSteps(IwPolyEdge startE, IwPolyEdge aE, Int32 aSteps, Boolean aCounterCW)
        {
            Boolean ret = false;

            IwPolyEdge cur = startE;
            if (aCounterCW)
            {
                for (int count = 0; count < aSteps; count++)
                {
                    cur = cur.CCWPolyEdge;
                    // For example, with aSteps 3 going CCW, only startE.CCW.CCW and
                    // startE.CCW.CCW.CCW are compared with aE.
                    if (count != 0)
                        if (cur == aE)
                        {
                            ret = true;
                            break;
                        }
                }
            }
            else
            {
                for (int count = 0; count < aSteps; count++)
                {
                    cur = cur.CWPolyEdge;
                    if (count != 0)
                        if (cur == aE)
                        {
                            ret = true;
                            break;
                        }
                }
            }

            return ret;
        }
    }
}
