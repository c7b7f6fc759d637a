/*
 * Turns mesh features into curve data for a NURBS conversion. It decides which polyhedral vertices
 * become corners by counting the distinct composite edges that start there, and gathers corner,
 * edge, interior and optional exterior point sets with normals for a face group. It replaces each
 * composite edge's curve with one dropped onto and lifted back from the better of its two
 * neighbouring composite-face surfaces, and gives the radial partner a reversed copy. It also fits
 * circle arcs, computes three-point tangents, projects vectors onto constraints, and builds
 * variational curves whose non-lamina ends carry tangent constraints.
 */
namespace Teltazo.SolidsApplications
{
    using Teltazo.SolidsSharp.Construction;
    using Teltazo.SolidsSharp.Core;
    using Teltazo.SolidsSharp.Curve;
    using Teltazo.SolidsSharp.Polygon;
    using Teltazo.SolidsSharp.Surface;
    using System;
    using System.Collections.Generic;

    #region IwMeshToNurbs

    public partial class IwMeshToNurbs : IwAObject
    {
        /// <summary>
        /// Using the network of composite edges, check if the vertex will be a corner.
        /// <para>The vertex is a corner when at least two distinct composite edges start at it.</para>
        /// </summary>
        /// <param name="origVert">The polyhedral vertex to check.</param>
        /// <returns>Returns true if the vertex will be a corner vertex.</returns>
        public bool WillBeCornerVertexByCheckingCompositeEdges(IwPolyVertex origVert)
        {
            bool result = false;

            // Holds each composite edge already counted and its radial match, so an edge and its
            // paired opposite are counted once. Example: starting edges on E, then on E's match,
            // then on F give counts 1, 1 (skipped), 2.
            HashSet<IwMTNCompositeEdge> hashCompEdges = new HashSet<IwMTNCompositeEdge>();

            IwTArray<IwPolyEdge> polytEdgesOut = new IwTArray<IwPolyEdge>();

            origVert.GetStartingPolyEdges(polytEdgesOut);

            int countCompEdge = 0;

            foreach (IwPolyEdge polyEdge in polytEdgesOut)
            {
                // Poly edges that belong to no composite edge are not feature edges and add
                // nothing to the count.
                IwMTNCompositeEdge origCompEdge = polyEdge.GetMTNCompositeEdge();

                if (origCompEdge != null)
                {
                    if (!hashCompEdges.Contains(origCompEdge))
                    {
                        // The pair is registered before it is seen so that the opposite-direction
                        // edge at this vertex is not counted as a second edge.
                        IwMTNCompositeEdge pairedCompEdge = origCompEdge.GetMatchingRadialEdge();
                        bool bAdded = hashCompEdges.Add(origCompEdge);
                        ++countCompEdge;
                        if (pairedCompEdge != null)
                        {
                            if (!hashCompEdges.Contains(pairedCompEdge))
                            {
                                bAdded = hashCompEdges.Add(pairedCompEdge);
                            }
                        }

                        // Two distinct edges are enough, so the loop stops early instead of
                        // scanning the remaining starting edges.
                        if (countCompEdge >= 2)
                        {
                            result = true;
                            break;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Fills parallel point and normal arrays for a face group in passes. First, corner and
        /// T-vertex points at composite-edge starts. Then every vertex along the group's composite
        /// edges. Then remaining face vertices. Last, vertices of the ring-expanded faces. Each
        /// point array grows together with its normal array, except where noted below.
        /// </summary>
        public void GetCurvesAndPointsFromFaceGroup2(IwTArray<IwPolyFace> faceGroup, int expansionRings,
            IwTArray<IwMTNCompositeEdge> compositeEdges,
            IwTArray<IwVector3d> cornerPoints, IwTArray<IwVector3d> cornerNormals,
            IwTArray<IwVector3d> edgePoints, IwTArray<IwVector3d> edgeNormals,
            IwTArray<IwVector3d> interiorPoints, IwTArray<IwVector3d> interiorNormals,
            IwTArray<IwVector3d> optExteriorPoints, IwTArray<IwVector3d> optExteriorNormals,
            bool bSkipCreaseEdgeCornerNormal = false)
        {
            //Output

            compositeEdges.ReSet();

            // Every output is cleared first, so the caller can pass reused arrays without stale
            // data leaking into the results.
            cornerPoints.ReSet();
            cornerNormals.ReSet();

            edgePoints.ReSet();
            edgeNormals.ReSet();

            interiorPoints.ReSet();
            interiorNormals.ReSet();

            // The exterior arrays are optional; null means those points are not wanted, and it
            // also changes where boundary points go in the second pass.
            if (optExteriorPoints != null)
            {
                optExteriorPoints.ReSet();
            }

            if (optExteriorNormals != null)
            {
                optExteriorNormals.ReSet();
            }

            IwTArray<IwPolyFace> expandedFaceGroup = new IwTArray<IwPolyFace>();

            // With zero or negative rings, the expanded group stays empty and the final pass adds
            // nothing.
            if (expansionRings > 0)
            {
                this.FaceGroupRingExpansion(faceGroup, expansionRings, 70d, 0.6, expandedFaceGroup);
            }

            IwTArray<IwPolyEdge> polyEdgesAtFace = new IwTArray<IwPolyEdge>();

            HashSet<IwPolyVertex> hashVertsDetected = new HashSet<IwPolyVertex>();

            // Only original faces decide composite edges and corners; each composite edge is kept
            // once, and each start vertex is classified at most once through the detected-vertex
            // set.
            foreach (IwPolyFace polyFace in faceGroup)
            {
                polyFace.GetPolyEdges(polyEdgesAtFace);

                foreach (IwPolyEdge polyEdge in polyEdgesAtFace)
                {
                    IwPolyEdge origPolyEdge = polyEdge;

                    //NOTE: expanded faces currently processed only for points they provide,
                    //  not for designating composite edges and corner points.
                    if (origPolyEdge != null)
                    {
                        IwMTNCompositeEdge compEdge = origPolyEdge.GetMTNCompositeEdge();

                        if (compEdge != null)
                        {
                            bool bAdded;

                            bAdded = compositeEdges.AddUnique(compEdge);

                            IwPolyVertex origVertex = polyEdge.StartVertex;

                            if (!hashVertsDetected.Contains(origVertex))
                            {
                                bool bAdded2;

                                bAdded2 = hashVertsDetected.Add(origVertex);

                                if (this.WillBeCornerVertexByCheckingCompositeEdges(origPolyEdge.StartVertex))
                                {
                                    // A corner-like vertex that is a T-vertex is reported as an
                                    // edge point instead of a corner, with the normal stored on
                                    // the edge for its start vertex.
                                    if (!ExtensionMethodsMeshToNurbs.IsTVertex(origPolyEdge.StartVertex))
                                    {
                                        // The normal is added next to its point so both arrays
                                        // keep the same index for the same vertex.
                                        cornerNormals.Add(polyEdge.Attr().startVertexNormal);
  
                                        cornerPoints.Add(origVertex.Point);
                                    }
                                    else
                                    {
                                        edgePoints.Add(origVertex.Point);
                                        edgeNormals.Add(polyEdge.Attr().startVertexNormal);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            //=== Get interior points ===
            HashSet<IwPolyVertex> hashVertsDetectedInterior = new HashSet<IwPolyVertex>();
            IwTArray<IwPolyEdge> listPE = new IwTArray<IwPolyEdge>();

            // Second pass: every vertex along each collected composite edge. It uses a new set, so
            // corner and edge points from the first pass are recorded here again.
            foreach (IwMTNCompositeEdge compEdge in compositeEdges)
            {
                compEdge.CopyEdgesChecked(listPE);

                foreach (IwPolyEdge polyEdge in listPE)
                {
                    if (!hashVertsDetectedInterior.Contains(polyEdge.StartVertex))
                    {
                        // When exterior points are requested, these boundary vertices go there and
                        // no normal is recorded for them; otherwise they become interior points
                        // with normals.
                        if (optExteriorPoints != null)
                        {
                            optExteriorPoints.Add(polyEdge.StartPoint);
                        }
                        else
                        {
                            interiorPoints.Add(polyEdge.StartPoint);
                            interiorNormals.Add(polyEdge.Attr().startVertexNormal);
                        }
                        
                        bool bAdded = hashVertsDetectedInterior.Add(polyEdge.StartVertex);
                    }

                    if (!hashVertsDetectedInterior.Contains(polyEdge.EndVertex))
                    {
                        if (optExteriorPoints != null)
                        {
                            optExteriorPoints.Add(polyEdge.EndPoint);
                        }
                        else
                        {
                            interiorPoints.Add(polyEdge.EndPoint);
                            // The end vertex's normal is computed from the vertex itself, because
                            // the edge attribute only holds the normal for its start vertex.
                            interiorNormals.Add(polyEdge.EndVertex.ComputeAverageNormal(true));
                        }

                        bool bAdded = hashVertsDetectedInterior.Add(polyEdge.EndVertex);
                    }
                }
            }

            // Third pass: vertices of the group not on any composite edge, since boundary vertices
            // are already in the set. Vertices of valence exactly 3 are skipped and are not
            // marked, so they are re-examined on each face and never added.
            foreach (IwPolyFace origPolyFace in faceGroup)
            {
                origPolyFace.GetPolyEdges(polyEdgesAtFace);

                foreach (IwPolyEdge polyEdge in polyEdgesAtFace)
                {
                    //just do start points, get all start points,
                    //then end point of last poly edge for loop will be get on next polyedge
                    IwPolyVertex startVertex = polyEdge.StartVertex;

                    if (!hashVertsDetectedInterior.Contains(startVertex))
                    {
                        if (startVertex.Attr().valence != 3)
                        {
                            bool bAdded = hashVertsDetectedInterior.Add(startVertex);
                            interiorPoints.Add(startVertex.Point);
                            interiorNormals.Add(polyEdge.Attr().startVertexNormal);
                        }
                    }
                }
            }

            // Expanded-ring vertices not seen before are marked and go only to the exterior
            // arrays. When both are null they are marked but recorded nowhere; no valence filter
            // applies here.
            foreach (IwPolyFace origPolyFace in expandedFaceGroup)
            {
                origPolyFace.GetPolyEdges(polyEdgesAtFace);

                foreach (IwPolyEdge polyEdge in polyEdgesAtFace)
                {
                    //just do start points, as above
                    IwPolyVertex startVertex = polyEdge.StartVertex;

                    if (!hashVertsDetectedInterior.Contains(startVertex))
                    {
                        bool bAdded = hashVertsDetectedInterior.Add(startVertex);

                        if (optExteriorPoints != null)
                        {
                            optExteriorPoints.Add(startVertex.Point);
                        }

                        if (optExteriorNormals != null)
                        {
                            optExteriorNormals.Add(polyEdge.Attr().startVertexNormal);
                        }
                    }
                }
            }
        }

        #region Points Projects and Lifts (Find UV For Each Point)

        /// <summary>
        /// For each composite edge without a UV curve, drops its curve onto the surface of each
        /// adjacent composite face and lifts it back. It keeps the result whose endpoints moved
        /// least, then stores that curve, UV curve and surface on the edge and a reversed copy on
        /// its radial match.
        /// </summary>
        public void LiftCurvesToSurfaces()
        {
            IwTArray<IwMTNCompositeEdge> allCompositeEdges = new IwTArray<IwMTNCompositeEdge>();

            this.GetCompositeEdges(allCompositeEdges);

            int count = 0;
            int allCount = allCompositeEdges.Size;

            // A collection runs before the loop and, since the count is tested before it is
            // incremented, again at edges 0, 100, 200 and so on.
            GC.Collect();

            foreach(IwMTNCompositeEdge compEdge in allCompositeEdges)
            {
                if (count % 100 == 0)
                {
                    GC.Collect();
                }

                ++count;

                // Edges that already have a UV curve are skipped; this includes radial matches
                // filled earlier in this loop, so a successful pair is processed once.
                if (compEdge.UVCurveOfTanSurf == null)
                {
                    IwMTNCompositeEdge matchingCompEdge = compEdge.GetMatchingRadialEdge();

                    // Side A is the composite face of the first poly edge; side B is the face
                    // across its radial edge and stays null on a boundary.
                    IwPolyEdge startPolyEdge = compEdge.GetFirstEdge();
                    IwPolyEdge radialPolyEdge = startPolyEdge.Radial;
                    IwPolyFace faceA = startPolyEdge.PolyFace;
                    IwMTNCompositeFace compFaceA = this.GetCompositeFaceOfFace(faceA);
                    IwMTNCompositeFace compFaceB = null;

                    if (radialPolyEdge != null)
                    {
                        IwPolyFace faceB = radialPolyEdge.PolyFace;
                        compFaceB = this.GetCompositeFaceOfFace(faceB);
                    }

                    IwSurface surfaceA = compFaceA.Surface;

                    IwCurve curveA = null;
                    IwCurve uvCurveTSA = null;

                    if (surfaceA != null)
                    {
                        // In this mode the edge curve is replaced by a line segment between its
                        // own ends. The old curve is disposed only after a new one was made.
                        if (this.AlwaysApproximateEdges)
                        {
                            if (ProcessingTriangles)
                            {
                                IwVector3d start = default(IwVector3d);
                                IwVector3d end = default(IwVector3d);
                                compEdge.Curve.GetEnds(ref start, ref end);

                                IwCurve lineCurve;

                                IwCurve.CreateLineSegment(3, false, start, end, out lineCurve);

                                if (lineCurve != null)
                                {
                                    compEdge.Curve.Dispose();
                                    compEdge.Curve = lineCurve;
                                }
                            }
                        }

                        int drop = surfaceA.DropCurve(compEdge.Curve, this.BrepGeometryTolerance, out uvCurveTSA);
                    }

                    double dummyResult = 0;
                    IwVector3d curveEndStart = default(IwVector3d);
                    IwVector3d curveEndEnd = default(IwVector3d);
                    compEdge.Curve.GetEnds(ref curveEndStart, ref curveEndEnd);

                    // Both scores start at a huge value so that a side with no lifted curve cannot
                    // win on distance.
                    double distA = 1.7976931348623158E+307;
                    double distB = 1.7976931348623158E+307;

                    if (uvCurveTSA != null)
                    {
                        surfaceA.LiftCurve(uvCurveTSA, this.BrepGeometryTolerance, ref dummyResult, ref curveA);

                        IwVector3d checkNewStart = default(IwVector3d);
                        IwVector3d checkNewEnd = default(IwVector3d);
                        curveA.GetEnds(ref checkNewStart, ref checkNewEnd);

                        // The score adds how far the lifted curve's start and end moved from the
                        // original ends; for example, moves of 0.01 and 0.02 give 0.03.
                        distA = curveEndStart.DistanceBetween(checkNewStart) + curveEndEnd.DistanceBetween(checkNewEnd);
                    }

                    IwCurve curveB = null;
                    IwCurve uvCurveTSB = null;
                    // This stays 0, so the test below requires the value last written into
                    // dummyResult to be positive. That is B's lift value when B was lifted,
                    // otherwise A's.
                    double distanceErrorB = 0.0;

                    if (compFaceB != null)
                    {
                        if (compFaceB.Surface != null)
                        {
                            int drop = compFaceB.Surface.DropCurve(compEdge.Curve, this.BrepGeometryTolerance, out uvCurveTSB);

                            if (uvCurveTSB != null)
                            {
                                compFaceB.Surface.LiftCurve(uvCurveTSB, this.BrepGeometryTolerance, ref dummyResult, ref curveB);
                                IwVector3d checkNewStart = default(IwVector3d);
                                IwVector3d checkNewEnd = default(IwVector3d);
                                curveB.GetEnds(ref checkNewStart, ref checkNewEnd);

                                distB = curveEndStart.DistanceBetween(checkNewStart) + curveEndEnd.DistanceBetween(checkNewEnd);
                            }
                        }
                    }

                    // B replaces A when it scores lower under that test, or whenever A produced no
                    // lifted curve. If neither side lifted, curveA ends up null and the edge is
                    // left unchanged.
                    if ((distB < distA && distanceErrorB < (double)dummyResult) || curveA == null)
                    {
                        if (curveA != null)
                        {
                            curveA.Dispose();
                        }

                        if (uvCurveTSA != null)
                        {
                            uvCurveTSA.Dispose();
                        }

                        curveA = curveB;
                        uvCurveTSA = uvCurveTSB;

                        // The tangent surface must follow the chosen side, or the UV curve would
                        // be stored against the wrong surface.
                        surfaceA = compFaceB != null ? compFaceB.Surface : null;
                    }
                    else
                    {
                        if (curveB != null)
                        {
                            curveB.Dispose();
                        }
                        if (uvCurveTSB != null)
                        {
                            uvCurveTSB.Dispose();
                        }
                    }

                    // The edge is updated only when both the 3D and UV curves exist; the old 3D
                    // curve is disposed because it is replaced.
                    if (curveA != null && uvCurveTSA != null)
                    {
                        compEdge.Curve.Dispose();
                        compEdge.Curve = curveA;
                        
                        compEdge.UVCurveOfTanSurf = uvCurveTSA;
                        compEdge.TangentSurface = surfaceA;

                        // The match gets independent copies with reversed parameterisation, so the
                        // two edges run in opposite directions over the same geometry and surface.
                        // If the UV copy is not a B-spline, the cast leaves it null and the match
                        // is processed again later.
                        if (matchingCompEdge != null)
                        {
                            matchingCompEdge.Curve.Dispose();

                            IwCurve matchingCurve;

                            curveA.Copy(out matchingCurve);
                            matchingCurve.ReverseParameterization();

                            matchingCompEdge.Curve = matchingCurve;

                            IwCurve paraCurve2;
                            uvCurveTSA.Copy(out paraCurve2);
                            paraCurve2.ReverseParameterization();

                            matchingCompEdge.UVCurveOfTanSurf = paraCurve2 as IwBSplineCurve;
                            matchingCompEdge.TangentSurface = surfaceA;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fits a circle to the points within half the geometry tolerance, e.g. 0.005 for a
        /// tolerance of 0.01. It returns null when they are not circular, or else an arc from angle
        /// 0 to the fitted sweep around the fitted axes.
        /// </summary>
        public IwBSplineCurve MakeCircleArcFromPoints(IwTArray<IwVector3d> points)
        {
            bool isCircle = false;
            IwVector3d center = default(IwVector3d);
            IwVector3d zAxis = default(IwVector3d);
            IwVector3d xAxis = default(IwVector3d);
            double radius = 0;
            double sweep = 0;

            IwGeometryUtilities.CircleArcFromPoints(points, this.BrepGeometryTolerance / 2, ref isCircle, ref center, ref zAxis, ref xAxis, ref radius, ref sweep);

            if (!isCircle)
            {
                return null;
            }

            IwAxis2Placement axis = new IwAxis2Placement(center, zAxis, xAxis);
            IwBSplineCurve circleCurveArc;
            IwBSplineCurve.CreateCircleSegment(3, axis, radius, 0, sweep, IwNurbCircleParam.eEqualSpacedArcLength, out circleCurveArc);

            return circleCurveArc;
        }

        /// <summary>
        /// Each chord is divided by its squared length, which adds its unit direction weighted by
        /// the inverse length, so the shorter chord dominates the middle tangent. Consecutive
        /// points must differ.
        /// </summary>
        public static void ComputeInterpolationTangents(IwVector3d startPoint, IwVector3d midPoint, IwVector3d endPoint,
                out IwVector3d startTangent, out IwVector3d midTangent, out IwVector3d endTangent)
        {
            IwVector3d diff2 = midPoint - startPoint;

            double len2 = diff2.LengthSquared();

            IwVector3d diff3 = endPoint - midPoint;
            double len3 = diff3.LengthSquared();

            // Example: start (0,0,0), mid (1,0,0), end (1,3,0) give (1,0,0) + (0,1/3,0), which
            // unitizes to about (0.949, 0.316, 0).
            midTangent = diff2 / len2 + diff3 / len3;

            midTangent.Unitize();

            IwAxis2Placement rotAxis1 = new IwAxis2Placement(false);
            IwAxis2Placement rotAxis2 = new IwAxis2Placement(false);

            // A 180 degree turn about a chord direction reflects the middle tangent across that
            // chord. In the example the start tangent is about (0.949, -0.316, 0) and the end
            // tangent about (-0.949, 0.316, 0).
            diff2.Unitize();
            rotAxis1.RotateAboutAxisAtPointDegrees(180.0, midPoint, diff2);
            startTangent = rotAxis1.TransformVector(midTangent);

            diff3.Unitize();
            rotAxis2.RotateAboutAxisAtPointDegrees(180.0, midPoint, diff3);
            endTangent = rotAxis2.TransformVector(midTangent);
        }

        /// <summary>
        /// Replaces each vector in place with its projection by the constraint at the matching
        /// point; a null constraint leaves the vectors untouched. The vectors array needs at least
        /// as many entries as points.
        /// </summary>
        public static void ProjectVectorsToConstraint(BrepConstraintAttribute constraint,
            IwTArray<IwVector3d> points, IwTArray<IwVector3d> vectors)
        {
            if (constraint == null)
            {
                return;
            }

            IwVector3d projVec;

            for (int i = 0; i < points.Size; ++i)
            {
                projVec = constraint.ProjectVector(null, points[i], vectors[i]);

                vectors[i] = projVec;
            }
        }

        #region Project Helpers

        /// <summary>
        /// Gives a tangent only when the vertex has a constraint attribute with id 325, the edge
        /// does not, and the constraint can project the vertex point to a surface UV. Otherwise it
        /// returns false with a zero vector.
        /// </summary>
        public bool HasTangentFromConstraint(IwPolyVertex vertex, IwPolyEdge edge, IwVector3d guideVec, out IwVector3d projected)
        {
            projected = IwVector3d.Zero;

            BrepConstraintAttribute bca = vertex.FindAttribute(325) as BrepConstraintAttribute;

            if (bca == null)
            {
                return false;
            }

            if (edge.FindAttribute(325) as BrepConstraintAttribute != null)
            {
                return false;
            }

            IwVector3d closestPoint = default(IwVector3d);
            IwSurface perpSurf = null;
            IwVector2d closestUV = default(IwVector2d);

            //Only do one-off projection

            if (!bca.CanProjectPointToGetUV(vertex.Point, guideVec, ref closestPoint, ref perpSurf, ref closestUV))
            {
                return false;
            }

            IwVector3d firstDeriv = default(IwVector3d);
            IwVector3d secondDeriv = default(IwVector3d);
            IwVector3d dummy = default(IwVector3d);

            perpSurf.Evaluate1stDerivatives(closestUV, true, true, ref dummy, ref firstDeriv, ref secondDeriv);

            // The guide is flipped when the edge ends at the vertex, so the projection sees a
            // direction leaving the vertex; the result is flipped back to match the edge's
            // direction.
            if (edge.EndVertex == vertex)
            {
                guideVec = -guideVec;
            }

            projected = bca.ProjectOneOffVector(vertex, edge, vertex.Point, guideVec, guideVec);

            if (edge.EndVertex == vertex)
            {
                projected = -projected;
            }

            // A projected length below 1e-12 (squared 1e-24) counts as no usable tangent.
            if (projected.LengthSquared() < 1E-12 * 1E-12)
            {
                return false;
            }

            return true;
        }

        #endregion

        #region Finer Curve Creation

        /// <summary>
        /// Builds a variational curve through the points at their knots. The first and last points
        /// get tangent constraints when their mesh vertex is not lamina, and every other point gets
        /// a plain point constraint. The ends are then snapped exactly onto the first and last
        /// points.
        /// </summary>
        public IwCurve CreateVBCurveFiner(IwTArray<IwPolyEdge> polyEdgesOnFiner, IwTArray<IwVector3d> points, IwTArray<IwVector3d> tangents,
            IwTArray<IwVector3d> secondDerivs, IwTArray<double> knots, double geometryTolerance)
        {
            int Nctrlps = points.Size + (int)Math.Ceiling((double)points.Size / 2);
            // Three control points per input point, e.g. 10 points give 30.
            Nctrlps = points.Size * 3;

            IwTArray<IwPolyEdge> acedges = new IwTArray<IwPolyEdge>();
            IwTArray<IwVector3d> interpolationPointsForSpline = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> adjustedPoints = new IwTArray<IwVector3d>(points);
            IwTArray<IwVector3d> adjustedTangents = new IwTArray<IwVector3d>(tangents);
            IwTArray<IwVector3d> usedTangents = new IwTArray<IwVector3d>();
            IwTArray<double> knotsUsed = new IwTArray<double>();
            IwTArray<double> adjustedKnots = new IwTArray<double>(knots);
            IwExtent1d domain;
            bool iscreated;

            //A check to verify start and end points (numerically) don't touch-end side
            if (points.Size > 3)
            {
                IwVector3d startPoint = points[0];

                if (startPoint.DistanceBetween(points.LastElement) < geometryTolerance)
                {
                    IwAssert.Fails(); //Existing mesh error
                }
            }

            IwVariationalCurve vbFiner = null;
            IwCurve finerCurve;

            // The parameter domain runs from the first to the last knot, so the knots must be
            // parallel to the points and ordered.
            domain = new IwExtent1d(knots.FirstElement, knots.LastElement);
            iscreated = false;

            // When the curve cannot be built with this many control points, the count is halved
            // and the build is tried again. If it reaches zero, the error is rethrown.
            while (!iscreated)
            {
                try
                {
                    // Example of the halving: 30 control points are retried as 15, 7, 3 and 1
                    // before 0 rethrows.
                    vbFiner = new IwVariationalCurve(Nctrlps, domain, false);
                    iscreated = true;
                }
                catch
                {
                    iscreated = false;
                    Nctrlps /= 2;
                    if (Nctrlps == 0)
                    {
                        throw;
                    }
                }
            }

            vbFiner.CalculateKMatrix();

            interpolationPointsForSpline.ReSet();
            knotsUsed.ReSet();

            //Start
            IwPolyVertex vertOnPolyVertex;

            // The start tangent is the first chord projected into the plane normal to the vertex.
            // The point and its knot then move from the plain constraint lists to the
            // tangent-constrained lists, so no point is constrained twice.
            if (polyEdgesOnFiner[0] != null)
            {
                vertOnPolyVertex = polyEdgesOnFiner[0].StartVertex;

                if (!vertOnPolyVertex.IsLaminaVertex())
                {
                    IwVector3d normal = vertOnPolyVertex.ComputeAverageNormal(true);
                    IwVector3d projected = default(IwVector3d);

                    // Above valence 4 the normal is the sum of the neighbouring vertices' normals;
                    // it is unitized before the projection.
                    if (vertOnPolyVertex.ComputeValence() > 4)
                    {
                        //Get normal from 'crease' rule:
                        //  average normals of verts connected to this crease vert
                        IwTArray<IwPolyEdge> polyEdgesOut = new IwTArray<IwPolyEdge>();
                        vertOnPolyVertex.GetStartingPolyEdges(polyEdgesOut);

                        IwVector3d normAccum = IwVector3d.Zero;

                        foreach (IwPolyEdge polyEdge in polyEdgesOut)
                        {
                            normAccum += polyEdge.EndVertex.ComputeAverageNormal(false);
                        }

                        normal = normAccum;
                    }

                    IwVector3d guessVec = points[1] - points[0];
                    normal.Unitize();

                    IwGeometryUtilities.VectorProjectToPlane(guessVec, normal, ref projected);

                    interpolationPointsForSpline.Add(points[0]);
                    adjustedPoints.RemoveAt(0);
                    usedTangents.Add(projected);
                    knotsUsed.Add(knots[0]);
                    adjustedKnots.RemoveAt(0);

                    // The tangents array may be empty, so it is trimmed only when it has entries.
                    if (adjustedTangents.Size > 0)
                    {
                        adjustedTangents.RemoveAt(0);
                    }
                }
            }

            //End
            if (polyEdgesOnFiner.LastElement != null)
            {
                vertOnPolyVertex = polyEdgesOnFiner.LastElement.EndVertex;

                if (!vertOnPolyVertex.IsLaminaVertex())
                {
                    IwVector3d normal = vertOnPolyVertex.ComputeAverageNormal(true);
                    IwVector3d projected = default(IwVector3d);

                    if (vertOnPolyVertex.ComputeValence() > 4)
                    {
                        //Get normal from 'crease' rule:
                        //  average normals of verts connected to this crease vert
                        IwTArray<IwPolyEdge> polyEdgesOut = new IwTArray<IwPolyEdge>();
                        vertOnPolyVertex.GetStartingPolyEdges(polyEdgesOut);

                        IwVector3d normAccum = IwVector3d.Zero;

                        foreach (IwPolyEdge polyEdge in polyEdgesOut)
                        {
                            normAccum += polyEdge.EndVertex.ComputeAverageNormal(false);
                        }

                        normal = normAccum;
                    }

                    // The end tangent uses the last chord, from the next-to-last point to the
                    // last, projected in the same way.
                    IwVector3d guessVec = points.LastElement - points.NextToLastElement;
                    normal.Unitize();

                    IwGeometryUtilities.VectorProjectToPlane(guessVec, normal, ref projected);

                    interpolationPointsForSpline.Add(points.LastElement);
                    adjustedPoints.RemoveLast();
                    usedTangents.Add(projected);
                    knotsUsed.Add(knots.LastElement);
                    adjustedKnots.RemoveLast();

                    if (adjustedTangents.Size > 0)
                    {
                        adjustedTangents.RemoveLast();
                    }
                }
            }

            // Tangent constraints are added only if at least one end qualified.
            if (interpolationPointsForSpline.Size > 0)
            {
                vbFiner.AddPointTangentConstraints(interpolationPointsForSpline, usedTangents, knotsUsed);
            }

            vbFiner.AddPointConstraints(adjustedKnots, adjustedPoints);

            finerCurve = vbFiner.CreateVariationalCurve();
            // The builder is disposed once the curve exists, since the returned curve is what the
            // caller keeps.
            vbFiner.Dispose();

            // The ends are forced onto the first and last input points whether or not those ends
            // carried constraints.
            finerCurve.EditEndPoint(points[0], true);
            finerCurve.EditEndPoint(points.LastElement, false);

            return finerCurve;
        }

        #endregion        
        #endregion
    }

    #endregion    
}
