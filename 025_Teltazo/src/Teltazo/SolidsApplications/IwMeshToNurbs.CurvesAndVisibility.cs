/*
 * Turns chains of mesh edges into cubic B-spline curves and manages edge visibility on polygon
 * meshes. MakeCurveFromPolyEdgesPointsNormals builds one tangent per chain vertex from the edge
 * directions and projects each tangent into its normal's plane. It then conditions the tangents
 * and sets uniform knots through OptimizeVectorArrayForHermite, interpolates, and replaces the
 * result with a CreateVBCurve or G2-approximated curve. It can also build an offset curve through
 * the points moved along their normals. MarkInvisibleQuadEdges hides the shared edge of triangle
 * pairs that pass a corner-angle limit, and RemoveInvisibleEdges later removes invisible edges
 * from the mesh. The remaining methods reset composite face shape types, flag vertices by counts
 * of their non-manifold and non-smooth edges, and walk around a vertex past invisible edges.
 */
#region Using Directives
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using System;
#endregion

namespace Teltazo.SolidsApplications
{
    public partial class IwMeshToNurbs
        : IwAObject
    {
        #region IwMeshToNurbs

        #region Methods

        /// <summary>
        /// Builds a cubic curve through points, which holds one entry per chain vertex; normals
        /// gives the normal at each of those points. Returns null when tangent conditioning fails
        /// or any exception is thrown. normalOffsetCurve receives a curve only when
        /// makeOffsetCurveAlso is set. points and normals are changed in place when the chain is
        /// extended, so callers see the extra entries afterward. Tangents are built one per vertex
        /// and indexed in parallel, so points and normals must both hold at least
        /// origPolyEdges.Size + 1 entries.
        /// </summary>
        public IwBSplineCurve MakeCurveFromPolyEdgesPointsNormals(
            IwTArray<IwPolyEdge>     origPolyEdges,
            IwTArray<IwVector3d>     points,
            IwTArray<IwVector3d>     normals,
            IwCurveParameterizationType curveParameterization,
            bool                        makeOffsetCurveAlso,
            out IwBSplineCurve          normalOffsetCurve)
        {
            // Extension edges are inserted into polyEdgesCopy, not into origPolyEdges;
            // origPolyEdges is what CreateVBCurve later receives.
            IwTArray<IwPolyEdge> polyEdgesCopy =
                new IwTArray<IwPolyEdge>(origPolyEdges);

            // Set first so the out parameter has a value on every early return and in the catch.
            normalOffsetCurve = null;
            try
            {
                IwTArray<IwVector3d> vectors = new IwTArray<IwVector3d>();
                // These flags record whether an artificial end was added, so later steps strip
                // exactly the entries inserted here.
                bool done_extend_cw = false, done_extend_ccw = false;

                IwPolyEdge firstEd = origPolyEdges.FirstElement;
                // A start vertex of valence 4 lets the chain be continued backward by one edge
                // through GetCWExtensionOnOrig; no extension is tried while ProcessingTriangles is
                // set.
                if (ExtensionMethodsMeshToNurbs.Attr(firstEd.StartVertex).valence == 4)
                {
                    if (!this.ProcessingTriangles)
                    {
                        IwPolyEdge extendCW = GetCWExtensionOnOrig(firstEd);
                        if (extendCW != null)
                        {
                            done_extend_cw = true;

                            // The extension edge, its start point and its start-vertex normal all
                            // go to index 0, so edges, points and normals stay aligned: edge k
                            // still runs from point k to point k+1.
                            polyEdgesCopy.InsertAt(0, extendCW);

                            points.InsertAt(0, extendCW.StartPoint);
                            normals.InsertAt(0, ExtensionMethodsMeshToNurbs.Attr(extendCW).startVertexNormal);
                        }
                    }
                }

                // Read from the copy after any CW insertion. The CCW test looks at the end vertex
                // of the last edge, reached as the start vertex of the next edge in its face.
                IwPolyEdge lastEd = polyEdgesCopy.LastElement;
                if (ExtensionMethodsMeshToNurbs.Attr(lastEd.CCWPolyEdge.StartVertex).valence == 4)
                {
                    if (!this.ProcessingTriangles)
                    {
                        IwPolyEdge extendCCW = GetCCWExtensionOnOrig(lastEd);
                        if (extendCCW != null)
                        {
                            done_extend_ccw = true;

                            polyEdgesCopy.Add(extendCCW);

                            points.Add(extendCCW.EndPoint);
                            // The normal at the new last point comes from the start vertex of the
                            // edge following extendCCW, which is extendCCW's end vertex.
                            normals.Add(ExtensionMethodsMeshToNurbs.Attr(extendCCW.CCWPolyEdge).startVertexNormal);
                        }
                    }
                }

                // The two end vertices take their single edge direction and each interior vertex
                // takes the sum of its two edge directions. For edges e0, e1, e2 this gives e0,
                // e0+e1, e1+e2, e2, matching four points.
                vectors.Add(polyEdgesCopy.FirstElement.CCWVector);
                for (int i = 0; i < polyEdgesCopy.Size - 1; i++)
                {
                    IwVector3d dir1 = polyEdgesCopy[i].CCWVector;
                    IwVector3d dir2 = polyEdgesCopy[i + 1].CCWVector;

                    vectors.Add(dir1 + dir2);
                }
                vectors.Add(polyEdgesCopy.LastElement.CCWVector);

                //--------------------------------------------------------------------
                //January 2015 - Need to cleanup resulting vectors to avoid curve
                // weirdness.  First project all tangents to the local normal plane
                for (int ii = 0; ii < vectors.Size; ii++)
                {
                    // normals is indexed by vertex, so it must hold at least as many entries as
                    // vectors. The 1E-24 squared-length test skips near-zero normals and leaves
                    // that tangent unprojected.
                    IwVector3d normal = normals[ii];
                    if (normal.LengthSquared() > 1E-24)
                    {
                        normal.Unitize();

                        // Removing the component along the normal keeps each tangent in the plane
                        // perpendicular to that point's normal.
                        vectors[ii] = vectors[ii].ProjectToPlane(normal);
                    }
                }
                //--------------------------------------------------------------------

                IwTArray<double> knots = new IwTArray<double>();

                bool haveKnotSpacingIssues = false;
                // Rewrites vectors into blended, length-limited tangents and fills knots with 0,
                // 1, 2, ..., one per vector. A failure here, from coincident neighbouring points
                // or a zero-length tangent, makes the whole method return null.
                if (OptimizeVectorArrayForHermite(points, vectors, knots, out haveKnotSpacingIssues) != IwStatus.IW_SUCCESS)
                {
                    return null;
                }

                IwBSplineCurve curve = null;

                // Triangle mode interpolates the points alone with chord-length parameterization,
                // so the tangents and knots computed above take no part in this curve.
                if (this.ProcessingTriangles)
                {
                    //------------------------------------------
                    //Do something to efficiently build around triangles.
                    IwBSplineCurve.InterpolatePoints(
                        points,
                        null,
                        3,
                        null,
                        null,
                        false,
                        IwCurveParameterizationType.IW_CP_CHORD,
                        out curve);
                    //------------------------------------------
                }
                else if (done_extend_ccw || done_extend_cw)
                {
                    //------------------------------------------
                    //We have to build an initial curve from the points and vectors,
                    //but strip off the artificial endpoints based on the flags
                    //above. Make a copy of our inputs and remove from the copies
                    //as needed
                    IwTArray<IwVector3d> curvePoints =
                        new IwTArray<IwVector3d>(points);
                    IwTArray<IwVector3d> curveVectors =
                        new IwTArray<IwVector3d>(vectors);
                    IwTArray<double> curveKnots =
                        new IwTArray<double>(knots);

                    // Extension entries are stripped from copies, so points, vectors and knots
                    // keep them for the offset step below. Knots are 0, 1, 2, ..., so dropping the
                    // last knot, even for a leading point, keeps them uniform and starting at 0.
                    // For example, five points with knots 0..4 minus the first point leave four
                    // points with knots 0..3. The tangents at the kept ends were built from sums
                    // that include the extension edges, so the curve leaves its ends in a
                    // direction shared with the neighbouring chain.
                    if (done_extend_cw)
                    {
                        curvePoints.RemoveAt(0);
                        curveVectors.RemoveAt(0);
                        curveKnots.RemoveLast();
                    }

                    if (done_extend_ccw)
                    {
                        curvePoints.RemoveLast();
                        curveVectors.RemoveLast();
                        curveKnots.RemoveLast();
                    }

                    // Degree-3 interpolation through the points with the given tangents at the
                    // given knots; the result is returned through the ref argument curve.
                    IwCurve.CreateByInterpolateWithKnots(3,
                                                         curvePoints,
                                                         curveVectors,
                                                         curveKnots,
                                                         ref curve);

                    //------------------------------------------
                    //May 2015 - We want to create tangents at the in-between 
                    //knot points, but we need to be sure we start out with valid
                    //vectors...
                    IwTArray<IwVector3d> curveEvecs = new IwTArray<IwVector3d>();
                    // At each knot, Evaluate2nd is called once with true and once with false. The
                    // average of the two d2u2 outputs is kept, giving one vector per knot for
                    // CreateVBCurve.
                    for (int i = 0; i < curveKnots.Size; i++)
                    {
                        IwVector3d xyz = default(IwVector3d), du = default(IwVector3d), d2u2 = default(IwVector3d);
                        curve.Evaluate2nd(curveKnots[i], true,
                                      ref xyz, ref du, ref d2u2);
                        IwVector3d xxyz = default(IwVector3d), udu = default(IwVector3d), ud2u2 = default(IwVector3d);
                        curve.Evaluate2nd(curveKnots[i], false,
                                      ref xxyz, ref udu, ref ud2u2);

                        IwVector3d curveEvec =
                            ((d2u2 + ud2u2) / 2.0);

                        curveEvecs.Add(curveEvec);
                    }
                    //------------------------------------------

                    //------------------------------------------
                    //Check the point spacing to decide whether to
                    //build a variable bulge Curve only

                    bool isHighlyCurvedArea = false;
                    // Flags the chain when any two consecutive point spacings differ by more than
                    // a factor of ten, e.g. spacings 1.0 and 12.0. With fewer than three points
                    // the loop does not run and the flag stays false.
                    for (int ii = 2; ii < curvePoints.Size; ii++)
                    {
                        IwVector3d p1 = curvePoints[ii - 2];
                        IwVector3d p2 = curvePoints[ii - 1];
                        IwVector3d p3 = curvePoints[ii];

                        double dist1 = p1.DistanceBetween(p2);
                        double dist2 = p2.DistanceBetween(p3);

                        if (dist2 > 10.0 * dist1 || (dist1 > dist2 * 10.0))
                        {
                            isHighlyCurvedArea = true;
                            break;
                        }
                    }

                    // The variable-bulge curve is built from the unextended origPolyEdges together
                    // with the stripped points, tangents, d2u2 averages and knots, using
                    // BrepGeometryTolerance.
                    IwCurve varBulgeCurveCurveMatch =
                        CreateVBCurve(origPolyEdges, curvePoints, curveVectors,
                                      curveEvecs, curveKnots, BrepGeometryTolerance);

                    // For uneven spacing, the interpolated curve is approximated as G2 instead. A
                    // non-null approximation replaces the CreateVBCurve result, which is disposed
                    // first; a null one leaves that result in place.
                    if (isHighlyCurvedArea)
                    {
                        //Just redo it as G2 everywhere
                        curve.ApproximateCurveG2(
                            BrepGeometryTolerance,
                            3,
                            IwCurveParameterizationType.IW_CP_AUTO,
                            3,
                            curvePoints.Size + 100,
                            out IwBSplineCurve approx,
                            out double approxMaxDist);
                        if (approx != null)
                        {
                            varBulgeCurveCurveMatch.Dispose();
                            varBulgeCurveCurveMatch = approx;
                        }
                    }
                    //------------------------------------------

                    curve.Dispose();
                    // The interpolated curve is disposed and the replacement is returned through
                    // an as-cast, which yields null if the replacement is not an IwBSplineCurve.
                    curve = varBulgeCurveCurveMatch as IwBSplineCurve;
                    //------------------------------------------                    

                }
                else
                {
                    // Without extensions, the full points, tangents and knots are used directly.
                    IwCurve.CreateByInterpolateWithKnots(3,
                                                         points,
                                                         vectors,
                                                         knots,
                                                         ref curve);

                    //------------------------------------------
                    //May 2015 - We want 1/2 evaluation of the S''s
                    IwTArray<double> globalKnots = new IwTArray<double>(knots);

                    // Same knot-by-knot averaging of the two d2u2 outputs as in the extended
                    // branch, here over a copy of knots.
                    IwTArray<IwVector3d> curveEvecs = new IwTArray<IwVector3d>();
                    for (int i = 0; i < globalKnots.Size; i++)
                    {
                        IwVector3d xyz = default(IwVector3d), du = default(IwVector3d), d2u2 = default(IwVector3d);
                        curve.Evaluate2nd(globalKnots[i], true,
                                      ref xyz, ref du, ref d2u2);
                        IwVector3d xxyz = default(IwVector3d), udu = default(IwVector3d), ud2u2 = default(IwVector3d);
                        curve.Evaluate2nd(globalKnots[i], false,
                                      ref xxyz, ref udu, ref ud2u2);

                        IwVector3d curveEvec =
                            ((d2u2 + ud2u2) / 2.0);

                        curveEvecs.Add(curveEvec);
                    }
                    //------------------------------------------

                    bool isHighlyCurvedArea = false;
                    // Same factor-of-ten spacing test, run over all points.
                    for (int ii = 2; ii < points.Size; ii++)
                    {
                        IwVector3d p1 = points[ii - 2];
                        IwVector3d p2 = points[ii - 1];
                        IwVector3d p3 = points[ii];

                        double dist1 = p1.DistanceBetween(p2);
                        double dist2 = p2.DistanceBetween(p3);

                        if (dist2 > 10.0 * dist1 || (dist1 > dist2 * 10.0))
                        {
                            isHighlyCurvedArea = true;
                            break;
                        }
                    }

                    // Unlike the extended branch, this call passes OrigMesh.Tolerance rather than
                    // BrepGeometryTolerance.
                    IwCurve varBulgeCurveCurveMatch =
                        CreateVBCurve(origPolyEdges, points, vectors,
                                      curveEvecs, globalKnots, OrigMesh.Tolerance);

                    if (isHighlyCurvedArea)
                    {
                        //Just redo it as G2 everywhere
                        curve.ApproximateCurveG2(
                            BrepGeometryTolerance,
                            3,
                            IwCurveParameterizationType.IW_CP_AUTO,
                            3,
                            points.Size + 100,
                            out IwBSplineCurve approx,
                            out double approxMaxDist);
                        if (approx != null)
                        {
                            varBulgeCurveCurveMatch.Dispose();
                            varBulgeCurveCurveMatch = approx;
                        }
                    }
                    //------------------------------------------

                    if (varBulgeCurveCurveMatch != null)
                    {
                        // The replacement is reparameterized onto the interpolated curve's natural
                        // interval before that curve is disposed, so the returned curve keeps the
                        // interpolated curve's parameter range.
                        IwExtent1d interval = curve.NaturalInterval;
                        varBulgeCurveCurveMatch.EditParameterization(interval);

                        curve.Dispose();
                        curve = varBulgeCurveCurveMatch as IwBSplineCurve;
                    }
                }

                IwBSplineCurve offsetCurve = null;

                // Builds a second curve through each point moved by its normal vector, so each
                // normal's length sets the offset at that point.
                if (makeOffsetCurveAlso)
                {
                    IwTArray<IwVector3d> vectorsNoEndNorm = new IwTArray<IwVector3d>();

                    //------------------------------------------
                    //Offset each point along its normal
                    for (int ii = 0;
                         ii < points.Size;
                         ii++)
                    {
                        IwVector3d pt = points[ii];
                        IwVector3d N_end = normals[ii];
                        pt += N_end;

                        if (makeOffsetCurveAlso)
                        {
                            vectorsNoEndNorm.Add(pt);
                        }
                    }
                    //------------------------------------------

                    //------------------------------------------
                    IwStatus firstOne = OptimizeVectorArrayForHermite(
                        vectorsNoEndNorm,
                        vectors,
                        knots,
                        out bool issueEncountered);
                    // The offset points are conditioned using the already conditioned tangents as
                    // input. This call rewrites vectors and knots in place for the offset curve.
                    // On failure the method returns null, and the main curve is not returned
                    // either.
                    if (firstOne != IwStatus.IW_SUCCESS)
                    {
                        return null;
                    }

                    // Extension entries are stripped with the same rule as for the main curve,
                    // trimming knots from the end so they stay 0, 1, 2, ...
                    if (done_extend_cw)
                    {
                        vectorsNoEndNorm.RemoveAt(0);
                        vectors.RemoveAt(0);

                        knots.RemoveLast();
                    }

                    if (done_extend_ccw)
                    {
                        vectorsNoEndNorm.RemoveLast();
                        vectors.RemoveLast();

                        knots.RemoveLast();
                    }

                    // offsetCurve is returned through its ref argument; the block below then tries
                    // to replace it with a refined offset.
                    IwCurve.CreateByInterpolateWithKnots(3,
                                                         vectorsNoEndNorm,
                                                         vectors,
                                                         knots,
                                                         ref offsetCurve);


                    #region Normal-to-y2 Offset

                    try
                    {
                        // Inputs for CreateRefinedHermiteOffsetCurve: a coefficient of 3.0, a
                        // tolerance ten times BrepGeometryTolerance, and an offset distance equal
                        // to the length of the first normal only.
                        double kCoefOffset = 3.0;

                        double relTol = BrepGeometryTolerance * 10.0;

                        double normalOOVec = normals[0].Length();

                        IwBSplineCurve outExt1 = null;
                        IwBSplineCurve outExt2 = null;
                        IwBSplineCurve offsetCurveIn = null;

                        // The interpolated offset curve is extended with -1.0, and that result
                        // again with knots.LastElement + 1.0, both with C3 continuity. With knots
                        // 0..3, for example, the second value is 4.0.
                        offsetCurve.CreateExtendedCurve(
                          -1.0,
                          IwContinuityType.IW_CONT_C3,
                          ref outExt1,
                          false);

                        outExt1.CreateExtendedCurve(
                          knots.LastElement + 1.0,
                          IwContinuityType.IW_CONT_C3,
                          ref outExt2,
                          false);

                        // Builds a refined offset from the main curve and outExt2. Only a non-null
                        // result replaces offsetCurve, so otherwise the plain interpolated offset
                        // is kept.
                        IwBSplineCurve.CreateRefinedHermiteOffsetCurve(
                          curve,
                          outExt2,
                          normalOOVec,
                          relTol,
                          kCoefOffset,
                          ref offsetCurveIn);

                        // Both intermediate extensions are disposed whether or not refinement
                        // produced a curve. An exception before this point skips these disposals
                        // and is only reported through IwAssert.Message.
                        outExt1.Dispose();
                        outExt2.Dispose();

                        if (offsetCurveIn != null)
                        {
                            offsetCurve.Dispose();
                            offsetCurve = offsetCurveIn;
                        }

                    }
                    catch
                    {
                        //2016/08/04 - Don't let this error stop the program...
                        IwAssert.Message("Something Bad Happened with offset bulge curve!!");
                    }
                    #endregion
                }

                // normalOffsetCurve stays null unless makeOffsetCurveAlso was set.
                normalOffsetCurve = offsetCurve;

                return curve;
            }
            catch
            {
                //May 2015 - Generates fail output for chunking to geo...
                return null;
            }
        }

        /// <summary>
        /// This function only works on manifold vertices, and it only works
        /// when adjacent concave corners being to share a common edge
        /// No new edges will appear in this process, and we may be able to
        /// fill in all non uniform configurations with a all triangles config
        /// </summary>
        /// <param name="mesh"></param>
        /// <param name="minQuadCornerAngleDeg"></param>
        public static void MarkInvisibleQuadEdges(
            IwPolyBrep mesh,
            double     minQuadCornerAngleDeg)
        {
            IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> edgesNeedingAttention =
                new IwTArray<IwPolyEdge>();

            // Faces are read once up front; visibility changes made while looping affect only the
            // checks on later faces.
            mesh.GetPolyFaces(faces);

            foreach (var face in faces)
            {
                face.GetPolyEdges(edges);

                // Only three-sided faces are candidates.
                if (edges.Size != 3)
                {
                    continue;
                }

                // A face with any invisible edge is skipped, and the adjacent face must have none
                // either. A match makes an edge of both faces invisible, so each triangle joins at
                // most one pair in this pass.
                bool isTriangle = false;
                foreach (var edge in edges)
                {
                    if (!edge.IsVisible)
                    {
                        isTriangle = true;
                        break;
                    }
                }

                if (isTriangle)
                {
                    //November 2016 - Skip Triangles
                    continue;
                }

                //Find the corner with a concave angle above our
                //trigger value
                double largestErrorCornerAngle = 0.0;
                // FindLargestCornerAngle returns an edge and the largest corner angle in degrees.
                // Faces whose largest angle is below minQuadCornerAngleDeg are left alone.
                IwPolyEdge edge1 =
                  FindLargestCornerAngle(
                    edges, out largestErrorCornerAngle);

                if (largestErrorCornerAngle < minQuadCornerAngleDeg)
                {
                    continue;
                }

                // The edge after edge1 in the face is the one to hide. Its Radial is the same edge
                // seen from the neighbouring face; a missing radial or face ends the check.
                IwPolyEdge edgeAcrossThis =
                  edge1.CCWPolyEdge;

                IwPolyEdge edgeAcrossCap =
                  edgeAcrossThis.Radial;

                if (edgeAcrossCap == null)
                {
                    continue;
                }

                IwPolyFace adjFace = edgeAcrossCap.PolyFace;

                if (adjFace == null)
                {
                    continue;
                }

                // The neighbour must also be three-sided with every edge visible, so the pair
                // forms one four-sided region.
                if (adjFace.GetNumberOfPolyEdges() != 3)
                {
                    continue;
                }

                // edges is refilled with the neighbour's edges; the outer loop runs over faces,
                // not over this array.
                adjFace.GetPolyEdges(edges);

                bool noEdgesInvisibleInTri2 = true;
                foreach (var edge in edges)
                {
                    if (!edge.IsVisible)
                    {
                        noEdgesInvisibleInTri2 = false;
                        break;
                    }
                }

                if (!noEdgesInvisibleInTri2)
                {
                    continue;
                }

                IwPolyEdge edge2CW =
                    edgeAcrossCap.CWPolyEdge;
                IwPolyEdge edge2 =
                    edgeAcrossCap;
                IwPolyEdge edge2CCW =
                    edgeAcrossCap.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge;

                // The second test uses the angle reported by the edge before edgeAcrossCap in the
                // neighbour. Together with the first test, the first corner must be at or above
                // the limit and this one strictly above it.
                if (edge2CW.CalculatePositiveCCWAngleDeg() > minQuadCornerAngleDeg)
                {
                    //This is a match, mark the edges invisible
                    edgeAcrossThis.IsVisible = false;
                    // Both halves of the shared edge are hidden so that each face sees it as
                    // invisible; RemoveInvisibleEdges acts on such edges.
                    edgeAcrossCap.IsVisible = false;
                }
            }
        }

        /// <summary>
        /// Resets every composite face's shape type to Unknown, except faces typed Blend, which
        /// keep their type.
        /// </summary>
        public void MakeAllFacesUnknown()
        {
            IwTArray<IwMTNCompositeFace> faces =
                new IwTArray<IwMTNCompositeFace>();

            this.GetCompositeFaces(faces);

            foreach (var face in faces)
            {
                switch (face.ShapeType)
                {
                    case IwMTNFaceShapeType.Blend:
                        break;
                    default:
                        face.ShapeType = IwMTNFaceShapeType.Unknown;
                        break;
                }
            }
        }

        /// <summary>
        ///   This will mark the vertices that we will have to generate a
        ///   Coons patch at during the construction process
        /// </summary>
        public void MarkBrepVerticesUsingSmoothFlags()
        {
            IwTArray<IwPolyVertex> vertices =
                new IwTArray<IwPolyVertex>();

            // Works on the vertices of OrigMesh, not on the composite faces.
            this.OrigMesh.GetPolyVertices(vertices);

            IwTArray<IwPolyEdge> edges =
                new IwTArray<IwPolyEdge>();

            foreach (var v in vertices)
            {
                v.GetPolyEdges(edges);

                // numInternalEdge counts non-manifold edges; numValidSmooth counts manifold edges
                // whose IsSmooth is false.
                int numInternalEdge = 0;
                int numValidSmooth = 0;
                for (int j = 0; j < edges.Size; j++)
                {
                    IwPolyEdge edge = edges[j];
                    if (!edge.IsManifold())
                    {
                        numInternalEdge++;
                        continue;
                    }

                    if (ExtensionMethodsMeshToNurbs.Attr(edge).IsSmooth == false)
                    {
                        numValidSmooth++;
                    }
                }

                // Integer division halves the second count, rounding down. With no non-manifold
                // edges, 6 non-smooth edges give 3 > 2 and mark the vertex, while 5 give 2 and do
                // not. One non-manifold edge plus 4 non-smooth edges gives 3 and marks it.
                if (numInternalEdge + (numValidSmooth / 2) > 2)
                {
                    ExtensionMethodsMeshToNurbs.Attr(v).isBrepVertex = true;
                }
                else
                {
                    // Every vertex is written, so flags from an earlier run are overwritten.
                    ExtensionMethodsMeshToNurbs.Attr(v).isBrepVertex = false;
                }
            }
        }

        #region OLD
        /// <summary>
        /// Smallest DropPoint distance from vpoint to any edge; an empty array returns the large
        /// starting value.
        /// </summary>
        private double MinDistanceToEdges(IwTArray<IwPolyEdge> edges, IwVector3d vpoint)
        {
            double minWidth = 1.7976931348623158E+307;
            double param = 0.0, distFromVPoint = 0.0;

            foreach (var edge in edges)
            {
                // DropPoint fills the parameter and the distance through ref arguments; only the
                // distance is compared.
                edge.DropPoint(vpoint,
                               ref param,
                               ref distFromVPoint);

                if (distFromVPoint < minWidth)
                {
                    minWidth = distFromVPoint;
                }
            }

            return minWidth;
        }

        /// <summary>
        /// Takes the vertices of linearEdges (each start point plus the last end point), finds each
        /// one's smallest distance to edges, and returns the largest of those. It starts from 0.0,
        /// so the result is never negative.
        /// </summary>
        private double MaxDistanceToEdgeSet(IwTArray<IwPolyEdge> edges,
                          IwTArray<IwPolyEdge> linearEdges)
        {
            var maxWidth = 0.0;

            foreach (var le in linearEdges)
            {
                var pt = le.StartPoint;
                var width = MinDistanceToEdges(edges, pt);
                maxWidth = Math.Max(maxWidth, width);
            }

            var lastEdgeWidth = MinDistanceToEdges(edges, linearEdges.LastElement.EndPoint);
            maxWidth = Math.Max(maxWidth, lastEdgeWidth);

            return maxWidth;
        }

        /// <summary>
        /// Mean edge length; an empty array gives 0.0 / 0, which is NaN for a double.
        /// </summary>
        private double AverageEdgeLength(IwTArray<IwPolyEdge> edges)
        {
            double width = 0.0;

            foreach (var ed in edges)
            {
                var edgeLength = ed.Length();
                width += edgeLength;
            }

            return width / edges.Size;
        }
        #endregion OLD

        /// <summary>
        /// December 2014 - This function is used to skip edges that
        /// are invalidated during debugging 
        /// </summary>
        /// <param name="edge"></param>
        /// <returns></returns>
        public IwPolyEdge NextVisibleEdgeAroundStartVertex(IwPolyEdge edge)
        {
            // Steps to the radial partner of the edge before this one in its face, which lies in
            // the adjacent face sharing that edge. A null radial ends the walk with null.
            IwPolyEdge nextEdge = edge.CWPolyEdge.Radial;

            if (nextEdge == null)
            {
                return null;
            }
            else
            {
                if (nextEdge.IsVisible)
                {
                    return nextEdge;
                }
                else
                {
                    // Invisible edges are passed over by taking the same step again from them.
                    return NextVisibleEdgeAroundStartVertex(nextEdge);
                }
            }
        }

        //****************************************************
        public static IwStatus OptimizeVectorArrayForHermite(
            IwTArray<IwVector3d> points,
            IwTArray<IwVector3d> vectors,
            IwTArray<double> knots,
            out bool haveKnotSpacingIssues)
        {
            // points must hold at least as many entries as vectors, since span i reads points[i +
            // 1]. Empty vectors give empty knots and success.
            haveKnotSpacingIssues = false;
            IwTArray<IwVector3d> dirs = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> pts = new IwTArray<IwVector3d>();

            // Results are built in vectsNewCopy and copied into vectors only at the end, so every
            // span reads the caller's original tangents.
            IwTArray<IwVector3d> vectsNewCopy = new IwTArray<IwVector3d>();
            vectsNewCopy.Append(vectors);
            //------------------------------------------
            //Have to go back and use G2 blending for faster based orientations
            for (int i = 0; i < vectors.Size - 1; i++)
            {
                pts.ReSet();
                dirs.ReSet();

                pts.Add(points[i]);
                pts.Add(points[i + 1]);

                // Fails with an assertion when neighbouring points are closer than 1E-12 times
                // pts[0].MaxDimension, a tolerance scaled by the point's size.
                if (pts[0].DistanceBetween(pts[1]) < 1E-12 * pts[0].MaxDimension)
                {
                    IwAssert.Fails();
                    return IwStatus.IW_FAILURE;
                }

                dirs.Add(vectors[i]);
                dirs.Add(vectors[i + 1]);

                // A tangent shorter than 1E-12 fails without an assertion.
                if (dirs[0].Length() < 1E-12 ||
                    dirs[1].Length() < 1E-12)
                {
                    return IwStatus.IW_FAILURE;
                }

                // The blend call rewrites dirs for this single span, and the adjusted start and
                // end tangents are read back below.
                IwBSplineCurve.FairBlendCurveDerivativesWithOGH(
                    pts,
                    dirs,
                    null,
                    false);

                // Each interior tangent averages the end result of span i-1 with the start result
                // of span i. For three points with span results (a0, b0) and (a1, b1), the output
                // is a0, (b0 + a1) / 2, b1.
                if (i == 0)
                {
                    vectsNewCopy[i] = dirs[0];
                }
                else
                {
                    vectsNewCopy[i] = (vectsNewCopy[i] + dirs[0]) / 2.0;
                }

                vectsNewCopy[i + 1] = dirs[1];
            }
            //------------------------------------------

            knots.ReSet();

            // Knots run uniformly from 0.0 to vectors.Size - 1 whatever the point spacing; spacing
            // enters only through the tangent-length limits below.
            for (int i = 0; i < vectors.Size; i++)
            {
                knots.Add(1.0 * i);
            }

            // A tangent longer than 1.8 times either adjacent chord is shortened to 1.5 times that
            // chord, keeping its direction. For example, a chord of 2.0 and a tangent length of
            // 4.0 exceed 3.6, so the tangent becomes 3.0 long. The first and last tangents have
            // only one adjacent chord.
            for (int i = 0; i < vectsNewCopy.Size; i++)
            {
                if (i > 0)
                {
                    var pDistA = points[i - 1].DistanceBetween(points[i]);

                    if (vectsNewCopy[i].Length() > pDistA * 1.8)
                    {
                        haveKnotSpacingIssues = true;
                        IwVector3d shortened = vectsNewCopy[i];
                        shortened.Unitize();
                        shortened = shortened * pDistA * 1.5;
                        vectsNewCopy[i] = shortened;
                    }
                }

                if (i < vectsNewCopy.Size - 1)
                {
                    double pDistB = points[i].DistanceBetween(points[i + 1]);

                    if (vectsNewCopy[i].Length() > pDistB * 1.8)
                    {
                        haveKnotSpacingIssues = true;
                        IwVector3d shortened = vectsNewCopy[i];
                        shortened.Unitize();
                        shortened = shortened * pDistB * 1.5;
                        vectsNewCopy[i] = shortened;
                    }
                }
            }

            //------------------------------------------
            /// May 2015 - Going to require the vectors are big enough to yield smooth
            /// global transitions.
            for (int i = 0; i < vectsNewCopy.Size; i++)
            {
                // The same limits are applied again without touching haveKnotSpacingIssues, so the
                // flag records only the first pass.
                if (i > 0)
                {
                    var pDistA = points[i - 1].DistanceBetween(points[i]);

                    if (vectsNewCopy[i].Length() > pDistA * 1.8)
                    {
                        IwVector3d shortened = vectsNewCopy[i];
                        shortened.Unitize();
                        shortened = shortened * pDistA * 1.5;
                        vectsNewCopy[i] = shortened;
                    }
                }

                if (i < vectsNewCopy.Size - 1)
                {
                    double pDistB = points[i].DistanceBetween(points[i + 1]);

                    if (vectsNewCopy[i].Length() > pDistB * 1.8)
                    {
                        IwVector3d shortened = vectsNewCopy[i];
                        shortened.Unitize();
                        shortened = shortened * pDistB * 1.5;
                        vectsNewCopy[i] = shortened;
                    }
                }
            }
            //------------------------------------------
            /// Now update the vectors object and clear the new vectors
            vectors.ReSet();
            // vectors is cleared and refilled from vectsNewCopy, so the caller's array now holds
            // the conditioned tangents.
            int val = vectors.Append(vectsNewCopy);

            return IwStatus.IW_SUCCESS;
        }
        //****************************************************

        /// <summary>
        /// Now we check for missing facets and will remove edges 
        /// that are has_triangles. We will try to triangulate quads 
        /// that are reversably degenerate, but not all triangles can 
        /// be removed easily with this technique.
        /// </summary>
        /// <param name="mesh"></param>
        /// <param name="triangulateInvalidQuads"></param>
        public static void RemoveInvisibleEdges(
            IwPolyBrep mesh,
            bool       triangulateInvalidQuads = false)
        {
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            // Edges are read once, before any removal.
            mesh.GetPolyEdges(edges);
            IwTArray<IwPolyEdge> invisEdges = new IwTArray<IwPolyEdge>();

            //---------------------------------------------------------
            //Create markers for edges and their adjacent brethren
            int mk = mesh.NewMark();
            foreach (var edge in edges)
            {
                // An edge already marked as the radial partner of an invisible edge is skipped, so
                // each shared edge enters invisEdges through only one of its halves.
                if (edge.IsMarked())
                {
                    continue;
                }

                //May 2015 - Only works when removing degenerate
                //configs with manifold edges and no mess
                bool removeTriangle = false;
                if (!edge.IsVisible)
                {
                    removeTriangle = true;
                }

                if (removeTriangle)
                {
                    // The radial partner is marked too; an edge with no radial is collected alone.
                    IwPolyEdge adPoly = edge.Radial;
                    if (adPoly != null)
                    {
                        adPoly.Mark();
                    }

                    edge.Mark();
                    invisEdges.Add(edge);
                }
            }
            //---------------------------------------------------------

            IwTArray<IwPolyEdge> removedEdges =
                new IwTArray<IwPolyEdge>();

            //This method removes one of the coplanar edges that is
            //  between two coplanar faces.  It then cleans up the
            //  vertices so that these faces are joined on the same
            //  plane.  At the end of this operation, we should be 
            //  able to remove the invisible edges at will...
            foreach (var edgeBetw in invisEdges)
            {
                // Each collected edge is passed to RemoveEdgeBetweenCoplanarFaces with true and
                // the shared removedEdges array. A failure only raises a warning, and the loop
                // continues.
                if (!mesh.RemoveEdgeBetweenCoplanarFaces(
                         edgeBetw, true, removedEdges))
                {
                    IwAssert.Warning(
                        "Unable To Remove Edge Between Coplanar Faces Removal!");
                }
            }

            // Optional pass, off by default, that calls TriangulateInvalidQuads on the mesh with
            // 1.0.
            if (triangulateInvalidQuads)
            {
                //----------------------------------------
                //We should be able to scan for all quads that are co-planar and
                //together at 180.0 degree interval and we can remove the diag
                //be warned this won't work on too many quads in a row, the manual
                //specific triangulation will be required for remaining cases...
                TriangulateInvalidQuads(
                    mesh,
                    1.0);
            }
        }
        #endregion
    }
}
#endregion
