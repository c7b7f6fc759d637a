/*
 * Sets a polygon mesh up for remeshing and fits cubic B-spline curves along paths of poly edges,
 * with helpers that pair triangles into quads, remove hidden edges and flag coplanar edges and
 * Brep vertices. SetupMesh stores the mesh, derives every size and tolerance from its bounding
 * box, and creates the per-edge and per-vertex attribute records and start-vertex normals that the
 * other methods read through Attr(), so it has to run before them. For curve fitting,
 * MakeCurveFromPolyEdgesPointsNormals builds one tangent per path vertex from edge vectors and
 * projects it onto the vertex's normal plane. It then passes the tangents through
 * OptimizeVectorArrayForHermite, which fairs and clamps them and writes unit-spaced knots, and
 * interpolates a Hermite curve that may be refitted or approximated. MarkInvisibleQuadEdges hides
 * the diagonal between paired triangles, and RemoveInvisibleEdges later deletes such hidden edges.
 */
namespace Teltazo.SolidsSharp.Applications
{
    using System;
    using System.Collections.Concurrent;
    using System.Threading.Tasks;
    using Teltazo.SolidsSharp.Core;
    using Teltazo.SolidsSharp.Core.Persistence;
    using Teltazo.SolidsSharp.Curve;
    using Teltazo.SolidsSharp.Polygon;
    using Teltazo.SolidsSharp.Surface;

    public partial class IwMeshToNurbs : IwAObject
    {
        /// <summary>
        /// Returns null if tangent optimisation fails or anything throws. points and normals need
        /// one entry per path vertex (origPolyEdges.Size + 1), since tangents and normals are
        /// indexed together. Both caller arrays are changed in place when the path is extended.
        /// normalOffsetCurve is set only when makeOffsetCurveAlso is true and the method gets to
        /// its normal return.
        /// </summary>
        internal IwBSplineCurve MakeCurveFromPolyEdgesPointsNormals ( IwTArray<IwPolyEdge> origPolyEdges ,
            IwTArray<IwVector3d> points ,
            IwTArray<IwVector3d> normals ,
            IwCurveParameterizationType curveParameterization ,
            bool makeOffsetCurveAlso ,
            out IwBSplineCurve normalOffsetCurve )
        {
            // Working copy, so an extension edge is never added to origPolyEdges. The unextended
            // origPolyEdges is what CreateVBCurve receives later.
            IwTArray<IwPolyEdge> pathEdges = new IwTArray<IwPolyEdge> ( origPolyEdges );
            normalOffsetCurve = null;
            try
            {
                IwTArray<IwVector3d> vectors = new IwTArray<IwVector3d> ( );
                bool connectsAtStart = false;
                bool connectsAtEnd = false;
                IwPolyEdge firstPathEdge = origPolyEdges.FirstElement;
                // In quad mode, a valence-4 start vertex lets the path continue one edge past its
                // start. The extra point and normal are prepended so the first real vertex gets an
                // interior-style tangent. The branches below strip these entries again, so the
                // curve still begins at the original first point.
                if (firstPathEdge.StartVertex.Attr ( ).valence == 4 && ! ProcessingTriangles )
                {
                    IwPolyEdge extension = GetCWExtensionOnOrig(firstPathEdge);
                    if (extension != null)
                    {
                        connectsAtStart = true;
                        pathEdges.InsertAt(0, extension);
                        points.InsertAt(0, extension.StartPoint);
                        normals.InsertAt(0, extension.Attr().startVertexNormal);
                    }
                }

                IwPolyEdge lastPathEdge = pathEdges.LastElement;
                // Same idea at the far end: the vertex tested is the start of the last edge's CCW
                // neighbour, and the extension's end point and end-vertex normal are appended.
                if (lastPathEdge.CCWPolyEdge.StartVertex.Attr ( ).valence == 4 && ! ProcessingTriangles )
                {
                    IwPolyEdge extension = GetCCWExtensionOnOrig(lastPathEdge);
                    if (extension != null)
                    {
                        connectsAtEnd = true;
                        pathEdges.Add(extension);
                        points.Add(extension.EndPoint);
                        normals.Add(extension.CCWPolyEdge.Attr().startVertexNormal);
                    }
                }

                // Builds pathEdges.Size + 1 tangents. The end vertices use their single edge
                // vector, and each interior vertex uses the sum of its incoming and outgoing edge
                // vectors. For example, edges (1,0,0) and (0,1,0) give (1,1,0) at the shared
                // vertex.
                vectors.Add(pathEdges.FirstElement.CCWVector);
                for (int i = 0; i < pathEdges.Size - 1; i++)
                {
                    IwVector3d tmpMidPointTangent = pathEdges[i].CCWVector;
                    IwVector3d tmpNextEdgeVector = pathEdges[i + 1].CCWVector;
                    vectors.Add(tmpMidPointTangent + tmpNextEdgeVector);
                }

                vectors.Add(pathEdges.LastElement.CCWVector);
                // Each tangent is projected into the plane perpendicular to its vertex normal, so
                // the curve runs along the surface. A normal with squared length at most 1e-24 is
                // treated as missing and leaves the tangent unprojected.
                for (int i = 0; i < vectors.Size; i++)
                {
                    IwVector3d tmpNormal = normals[i];
                    if (tmpNormal.LengthSquared( ) > 1e-12 * 1e-12)
                    {
                        tmpNormal.Unitize();
                        vectors[i] = vectors[i].ProjectToPlane(tmpNormal);
                    }
                }

                IwStatus status;
                IwTArray<double> knots = new IwTArray<double> ( );
                bool haveKnotSpacingIssues = false;
                // On success, vectors holds faired and length-clamped tangents and knots holds 0,
                // 1, …, n-1. The haveKnotSpacingIssues result is not used further in this method.
                status = OptimizeVectorArrayForHermite(points, vectors, knots, out haveKnotSpacingIssues);
                if (status != IwStatus.Success)
                {
                    return null;
                }

                IwBSplineCurve tmpBSplineCurve = null;
                // Triangle mode ignores tangents and knots and does chord-length cubic
                // interpolation of the points alone.
                if (ProcessingTriangles)
                {
                    IwBSplineCurve.InterpolatePoints(points, null,
                                                     3, null, null,
                                                     false, IwCurveParameterizationType.ChordLength,
                                                     out tmpBSplineCurve);
                }
                else if (connectsAtEnd || connectsAtStart)
                {
                    // Copies are taken because the offset-curve code below still needs points,
                    // vectors and knots with the extension entries present.
                    IwTArray<IwVector3d> tmpPoints = new IwTArray<IwVector3d> ( points );
                    IwTArray<IwVector3d> tmpVectors = new IwTArray<IwVector3d> ( vectors );
                    IwTArray<double> tmpKnots = new IwTArray<double> ( knots );
                    if (connectsAtStart)
                    {
                        tmpPoints.RemoveAt(0);
                        tmpVectors.RemoveAt(0);
                        // The knots are uniform, so dropping the last knot at either end still
                        // leaves unit spacing starting at 0 and one knot per remaining point. For
                        // example, with both extensions knots 0..5 become 0..3 for four points.
                        tmpKnots.RemoveLast();
                    }

                    if (connectsAtEnd)
                    {
                        tmpPoints.RemoveLast();
                        tmpVectors.RemoveLast();
                        tmpKnots.RemoveLast();
                    }

                    IwCurve.CreateByInterpolateWithKnots(3, tmpPoints, tmpVectors, tmpKnots, out tmpBSplineCurve);

                    IwTArray<IwVector3d> midControlPoints = new IwTArray<IwVector3d>();
                    // At each knot the curve is evaluated from both sides (the bool flag). The two
                    // second derivatives are averaged into the values CreateVBCurve receives as
                    // midControlPoints.
                    for (int i = 0; i < tmpKnots.Size; i++)
                    {
                        IwVector3d pointLeft;
                        IwVector3d derivLeft1;
                        IwVector3d derivLeft2;
                        tmpBSplineCurve.Evaluate2nd(tmpKnots[i], true, out pointLeft, out derivLeft1, out derivLeft2);

                        IwVector3d pointRight;
                        IwVector3d derivRight1;
                        IwVector3d derivRight2;
                        tmpBSplineCurve.Evaluate2nd(tmpKnots[i], false, out pointRight, out derivRight1, out derivRight2);

                        IwVector3d midControlPoint = (derivLeft2 + derivRight2) / 2.0;

                        midControlPoints.Add(midControlPoint);
                    }

                    bool needToFixSpacing = false;
                    // Flags uneven sampling: if any segment is more than ten times longer or
                    // shorter than the one before, the result is later replaced by an
                    // approximation. For example, lengths 1.0 then 12.0 trigger it, and a
                    // zero-length segment next to a non-zero one also does.
                    for (int i = 2; i < tmpPoints.Size; i++)
                    {
                        double previousDistance = tmpPoints[i - 2].DistanceBetween(tmpPoints[i - 1]);
                        double currentDistance = tmpPoints[i - 1].DistanceBetween(tmpPoints[i]);
                        if ((currentDistance > 10.0 * previousDistance) || (previousDistance > currentDistance * 10.0))
                        {
                            needToFixSpacing = true;
                            break;
                        }
                    }

                    // This branch fits within BrepGeometryTolerance, while the no-extension branch
                    // passes the mesh's own tolerance.
                    IwCurve fittedCurve = CreateVBCurve(origPolyEdges, tmpPoints, tmpVectors,
                                                        midControlPoints, tmpKnots, this.BrepGeometryTolerance);

                    if (needToFixSpacing)
                    {
                        IwBSplineCurve approxCrv = null;
                        double approxMaxDev;
                        // Approximates the interpolated curve with a G2 curve within
                        // BrepGeometryTolerance, using the point count plus 100 as one of its
                        // limits. The fitted curve is replaced only if an approximation comes
                        // back.
                        tmpBSplineCurve.ApproximateCurveG2(this.BrepGeometryTolerance,
                                                           3, IwCurveParameterizationType.Uniform, 3,
                                                           tmpPoints.Size + 100,
                                                           out approxCrv, out approxMaxDev);
                        if (approxCrv != null)
                        {
                            fittedCurve.Dispose();
                            fittedCurve = approxCrv;
                        }
                    }

                    if (fittedCurve != null)
                    {
                        // The result is reparameterised onto the interpolated curve's interval, so
                        // parameters match the knots used above.
                        fittedCurve.EditParameterization(tmpBSplineCurve.NaturalInterval);
                    }

                    tmpBSplineCurve.Dispose();
                    // The interpolated curve is disposed here even when fittedCurve is null or not
                    // a B-spline, and in that case the method returns null for the main curve.
                    tmpBSplineCurve = fittedCurve as IwBSplineCurve;
                }
                else
                {
                    // With no extensions, the full arrays are interpolated directly. A separate
                    // knot copy is read for the second-derivative samples.
                    IwCurve.CreateByInterpolateWithKnots(3, points, vectors, knots, out tmpBSplineCurve);
                    IwTArray<double> knotsCopy = new IwTArray<double> ( knots );
                    IwTArray<IwVector3d> midControlPoints = new IwTArray<IwVector3d>();
                    for (int i = 0; i < knotsCopy.Size; i++)
                    {
                        IwVector3d pointLeft;
                        IwVector3d derivLeft1;
                        IwVector3d derivLeft2;
                        tmpBSplineCurve.Evaluate2nd(knotsCopy[i], true, out pointLeft, out derivLeft1, out derivLeft2);

                        IwVector3d pointRight;
                        IwVector3d derivRight1;
                        IwVector3d derivRight2;
                        tmpBSplineCurve.Evaluate2nd(knotsCopy[i], false, out pointRight, out derivRight1, out derivRight2);

                        IwVector3d midControlPoint = (derivLeft2 + derivRight2) / 2.0;

                        midControlPoints.Add(midControlPoint);
                    }

                    bool needToFixSpacing = false;
                    for (int i = 2; i < points.Size; i++)
                    {
                        double previousDistance = points[i - 2].DistanceBetween(points[i - 1]);
                        double currentDistance = points[i - 1].DistanceBetween(points[i]);
                        if ((currentDistance > 10.0 * previousDistance) || (previousDistance > currentDistance * 10.0))
                        {
                            needToFixSpacing = true;
                            break;
                        }
                    }

                    IwCurve fittedCurve = CreateVBCurve(origPolyEdges, points, vectors, midControlPoints,
                                                        knotsCopy, this.OrigMesh.Tolerance);
                    if (needToFixSpacing)
                    {
                        IwBSplineCurve approxCrv = null;
                        double approxMaxDev;
                        tmpBSplineCurve.ApproximateCurveG2(this.BrepGeometryTolerance,
                                                           3, IwCurveParameterizationType.Uniform, 3,
                                                           points.Size + 100,
                                                           out approxCrv, out approxMaxDev);
                        if (approxCrv != null)
                        {
                            fittedCurve.Dispose();
                            fittedCurve = approxCrv;
                        }
                    }

                    // Unlike the extension branch, the interpolated curve is kept as the result
                    // when no fitted curve exists.
                    if (fittedCurve != null)
                    {
                        IwExtent1d natInterval = tmpBSplineCurve.NaturalInterval;
                        fittedCurve.EditParameterization(natInterval);
                        tmpBSplineCurve.Dispose();
                        tmpBSplineCurve = fittedCurve as IwBSplineCurve;
                    }
                }

                IwBSplineCurve normalOffsetCrv = null;
                // Offset points are the path points moved along their normals, including any
                // extension entries, because points still contains them. The offset distance is
                // each normal's own length.
                if (makeOffsetCurveAlso)
                {
                    IwTArray<IwVector3d> tmpPoints = new IwTArray<IwVector3d> ( );
                    for (int i = 0; i < points.Size; i++)
                    {
                        IwVector3d tmpPoint = points[i];
                        IwVector3d tmpVector = normals[i];
                        tmpPoint += tmpVector;
                        if (makeOffsetCurveAlso)
                        {
                            tmpPoints.Add(tmpPoint);
                        }
                    }

                    // Re-optimising against the offset points overwrites vectors and knots in
                    // place. The main curve is already built, so the stripping below can now act
                    // on the originals.
                    status = OptimizeVectorArrayForHermite(tmpPoints, vectors, knots, out haveKnotSpacingIssues);
                    if (status != IwStatus.Success)
                    {
                        return null;
                    }

                    if (connectsAtStart)
                    {
                        tmpPoints.RemoveAt(0);
                        vectors.RemoveAt(0);
                        knots.RemoveLast();
                    }

                    if (connectsAtEnd)
                    {
                        tmpPoints.RemoveLast();
                        vectors.RemoveLast();
                        knots.RemoveLast();
                    }

                    IwCurve.CreateByInterpolateWithKnots(3, tmpPoints, vectors, knots,
                                                         out normalOffsetCrv);
                    IwBSplineCurve refinedCrv;
                    try
                    {
                        // The offset curve is extended with G1 continuity to parameter -1 and to
                        // one past the last knot, so it covers the main curve's ends. It is then
                        // refined against the main curve, using the first normal's length as scale
                        // and ten times the geometry tolerance as epsilon. If refinement throws or
                        // returns null, the plain interpolated offset curve is kept.
                        const double scale = 3.0d;
                        double epsilon = this.BrepGeometryTolerance * 10.0;
                        double normScale = (normals[0].Length());
                        IwBSplineCurve crv1;
                        normalOffsetCrv.CreateExtendedCurve(-1, IwContinuityType.GeometricContinuity1, out crv1, false);
                        IwBSplineCurve crv2;
                        crv1.CreateExtendedCurve(knots.LastElement + 1, IwContinuityType.GeometricContinuity1, out crv2, false);

                        IwBSplineCurve.CreateRefinedHermiteOffsetCurve(tmpBSplineCurve, crv2, normScale, epsilon, scale, out refinedCrv);
                        crv1.Dispose();
                        crv2.Dispose();
                        if (refinedCrv != null)
                        {
                            normalOffsetCrv.Dispose();
                            normalOffsetCrv = refinedCrv;
                        }
                    }
                    catch
                    {
                        IwAssert.Message("Failure in CreateRefinedHermiteOffsetCurve");
                    }
                }

                normalOffsetCurve = normalOffsetCrv;
                return tmpBSplineCurve;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Pairs triangles into quads by hiding their shared edge. A triangle qualifies only if all
        /// its edges are visible and its largest corner angle is at least minQuadCornerAngleDeg
        /// (default 80.001). The candidate edge is the one CCW after the edge that
        /// FindLargestCornerAngle returns. The neighbouring face across it must also be an
        /// all-visible triangle, with the corner at the CW edge inside it above the same limit.
        /// Faces are processed in array order, so a triangle whose edge was hidden earlier is
        /// skipped and never pairs twice.
        /// </summary>
        internal static void MarkInvisibleQuadEdges(IwPolyBrep mesh, double minQuadCornerAngleDeg = 80.001)
        {
            IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace> ( );
            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge> ( );
            IwTArray<IwPolyEdge> radialPolyEdges = new IwTArray<IwPolyEdge> ( );
            mesh.GetPolyFaces(faces);
            foreach (IwPolyFace face in faces)
            {
                face.GetPolyEdges(polyEdges);
                // Only triangles are considered; faces with any other edge count are left alone.
                if (polyEdges.Size != 3)
                {
                    continue;
                }

                bool hasInvisibleEdge = false;
                foreach (IwPolyEdge poly in polyEdges)
                {
                    if (! poly.IsVisible)
                    {
                        hasInvisibleEdge = true;
                        break;
                    }
                }

                if (hasInvisibleEdge)
                {
                    continue;
                }

                double maxAngle;
                IwPolyEdge edge = FindLargestCornerAngle(polyEdges, out maxAngle);
                if (maxAngle < minQuadCornerAngleDeg)
                {
                    continue;
                }

                IwPolyEdge ccwEdge = edge.CCWPolyEdge;
                IwPolyEdge ccwRadial = ccwEdge.Radial;
                if (ccwRadial == null)
                {
                    continue;
                }

                IwPolyFace ccwRadFace = ccwRadial.PolyFace;
                if (ccwRadFace == null || ccwRadFace.GetNumberOfPolyEdges() != 3)
                {
                    continue;
                }

                ccwRadFace.GetPolyEdges(polyEdges);
                hasInvisibleEdge = false;
                foreach (IwPolyEdge poly in polyEdges)
                {
                    if (! poly.IsVisible)
                    {
                        hasInvisibleEdge = true;
                        break;
                    }
                }

                if (hasInvisibleEdge)
                {
                    continue;
                }

                IwPolyEdge cwInside = ccwRadial.CWPolyEdge;
                IwPolyEdge radial = ccwRadial;
                _ = ccwRadial.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge;
                double cwInAngleDeg = cwInside.CalculatePositiveCCWAngleDeg( );
                if (cwInAngleDeg <= minQuadCornerAngleDeg)
                {
                    continue;
                }

                // Both half-edges of the diagonal are hidden, so the pair is seen as one quad from
                // either side.
                ccwEdge.IsVisible = false;
                ccwRadial.IsVisible = false;
            }
        }

        /// <summary>
        ///     Reset MNT composite face shape type attributes to unknown.
        /// </summary>
        internal void MakeAllFacesUnknown()
        {
            //Sometimes it is easier to recompute the face types after making more changes.  Setting them all to unknown seems safer than attempting to
            //set them all back to their original types (would likely be more code).
            IwTArray<IwMTNCompositeFace> faces = new IwTArray<IwMTNCompositeFace> ( );
            GetCompositeFaces(faces);
            foreach (IwMTNCompositeFace face in faces)
            {
                // Blend faces keep their type; every other composite face is reset.
                if (face.ShapeType != IwMTNFaceShapeType.Blend)
                {
                    face.ShapeType = IwMTNFaceShapeType.Unknown;
                }
            }
        }


        /// <summary>
        /// A vertex becomes a Brep vertex when boundary or non-manifold edges plus half the
        /// non-smooth manifold edges (integer division) exceed 2. For example, 2 boundary and 2
        /// non-smooth edges give 3, which marks it, while 1 boundary and 3 non-smooth edges give 2,
        /// which does not. Every vertex is written, so earlier flags are overwritten.
        /// </summary>
        internal void MarkBrepVerticesUsingSmoothFlags()
        {
            IwTArray<IwPolyVertex> origVertices = new IwTArray<IwPolyVertex> ( );
            this.OrigMesh.GetPolyVertices(origVertices);
            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge> ( );
            foreach (IwPolyVertex vert in origVertices)
            {
                vert.GetPolyEdges(polyEdges);
                int boundaryEdges = 0;
                int nonSmoothEdges = 0;
                for (int i = 0; i < polyEdges.Size; i++)
                {
                    IwPolyEdge tmpPolyEdge = polyEdges[i];
                    if (tmpPolyEdge.IsManifold())
                    {
                        if (! tmpPolyEdge.Attr().IsSmooth)
                        {
                            nonSmoothEdges++;
                        }
                    }
                    else
                    {
                        boundaryEdges++;
                    }
                }

                int count = boundaryEdges + (nonSmoothEdges / 2);
                if (count > 2)
                {
                    vert.Attr().isBrepVertex = true;
                }
                else
                {
                    vert.Attr().isBrepVertex = false;
                }
            }
        }


        private double MeasurePointDistanceToPath(IwTArray<IwPolyEdge> minPath, IwVector3d pointToMeasure)
        {
            // A very large starting value, which is returned unchanged when minPath is empty.
            double minDist = 1.7976931348623158e+307;
            foreach (IwPolyEdge poly in minPath)
            {
                double param;
                double dist;
                poly.DropPoint(pointToMeasure, out param, out dist);
                if (dist < minDist)
                {
                    minDist = dist;
                }
            }

            return minDist;
        }

        /// <summary>
        /// Returns the largest, over the measured path's vertices (each edge's start point plus the
        /// final end point), of the nearest distance to minPath. This is a one-sided distance from
        /// the measured path to minPath.
        /// </summary>
        private double MeasureDistanceToMinPath(IwTArray<IwPolyEdge> minPath,
                                                IwTArray<IwPolyEdge> polyEdgesToMeasure)
        {
            double maxDifference = 0.0;
            foreach (IwPolyEdge poly in polyEdgesToMeasure)
            {
                IwVector3d pt = poly.StartPoint;
                double minDist = MeasurePointDistanceToPath(minPath, pt);
                maxDifference = Math.Max(maxDifference, minDist);
            }

            double lastPtMinDist = MeasurePointDistanceToPath(minPath, polyEdgesToMeasure.LastElement.EndPoint);
            maxDifference = Math.Max(maxDifference, lastPtMinDist);
            return maxDifference;
        }

        /// <summary>
        /// Mean edge length. For an empty array the double division 0.0 / 0 gives NaN.
        /// </summary>
        private double MeasureAverageEdgeSize(IwTArray<IwPolyEdge> polyEdges)
        {
            double sum = 0.0;
            foreach (IwPolyEdge poly in polyEdges)
            {
                sum = sum + poly.Length();
            }

            return sum / polyEdges.Size;
        }


        /// <summary>
        /// Walks CW around the start vertex by stepping to the radial of each edge's CW neighbour,
        /// skipping hidden edges. It returns the first visible edge found, or null when the walk
        /// reaches an edge with no radial.
        /// </summary>
        internal IwPolyEdge NextVisibleEdgeAroundStartVertex(IwPolyEdge edge)
        {
            // Go in the CW direction from "edge", to inner edges of the patch.
            IwPolyEdge retVal = edge.CWPolyEdge.Radial;
            if (retVal == null)
            {
                return null;
            }

            if (retVal.IsVisible)
            {
                return retVal;
            }

            return this.NextVisibleEdgeAroundStartVertex(retVal);
        }


        /// <summary>
        /// Fairs each consecutive pair of tangents as a two-point Hermite segment. An interior
        /// tangent becomes the average of the end tangent from its left segment and the start
        /// tangent from its right segment. Returns Error without changing vectors or knots if two
        /// consecutive points are nearly coincident or either tangent is near zero length. points
        /// must have at least vectors.Size entries.
        /// </summary>
        static internal IwStatus OptimizeVectorArrayForHermite(IwTArray<IwVector3d> points,
                                                               IwTArray<IwVector3d> vectors,
                                                               IwTArray<double> knots,
                                                               out bool haveKnotSpacingIssues)
        {
            haveKnotSpacingIssues = false;
            IwTArray<IwVector3d> fourVecs = new IwTArray<IwVector3d> ( );
            IwTArray<IwVector3d> twoPoints = new IwTArray<IwVector3d> ( );
            IwTArray<IwVector3d> oldVectors = new IwTArray<IwVector3d> ( );
            oldVectors.Append(vectors);
            for (int i = 0; i < vectors.Size - 1; i++)
            {
                twoPoints.ReSet();
                fourVecs.ReSet();
                twoPoints.Add(points[i]);
                twoPoints.Add(points[i + 1]);
                if (twoPoints[0].DistanceBetween(twoPoints[1]) < 1e-12 * twoPoints[0].MaxDimension)
                {
                    IwAssert.Fails();
                    return IwStatus.Error;
                }

                fourVecs.Add(vectors[i]);
                fourVecs.Add(vectors[i + 1]);
                if (fourVecs[0].Length() < 1e-12 || fourVecs[1].Length() < 1e-12)
                {
                    return IwStatus.Error;
                }

                // Adjusts the two derivatives in fourVecs in place; the results are read back from
                // it.
                IwBSplineCurve.FairBlendCurveDerivativesWithOGH(twoPoints, fourVecs, null, false);
                if (i == 0)
                {
                    oldVectors[i] = fourVecs[0];
                }
                else
                {
                    // oldVectors[i] already holds the end tangent from the previous segment,
                    // written at step i-1, so this averages the two sides. For example, (2,0,0)
                    // and (4,0,0) give (3,0,0).
                    oldVectors[i] = (oldVectors[i] + fourVecs[0]) / 2.0;
                }

                oldVectors[i + 1] = fourVecs[1];
            }

            //create even knots
            knots.ReSet();
            for (int i = 0; i < vectors.Size; i++)
            {
                // Knots are uniform 0, 1, …, n-1, one per tangent, whatever the point spacing.
                knots.Add(1.0 * i);
            }

            // DEAL WITH THE KNOT SPACING ISSUES
            for (int i = 0; i < oldVectors.Size; i++)
            {
                // Any tangent longer than 1.8 times an adjacent chord is cut to 1.5 times that
                // chord, keeping its direction. For example, chord 2 and length 4 (above 3.6)
                // gives length 3. The backward chord is checked before the forward one.
                if (i > 0)
                {
                    double previousDistance = points[i - 1].DistanceBetween(points[i]);
                    if (oldVectors[i].Length() > previousDistance * 1.8)
                    {
                        haveKnotSpacingIssues = true;
                        IwVector3d newVector = oldVectors[i];
                        newVector.Unitize();
                        newVector = newVector * previousDistance * 1.5;
                        oldVectors[i] = newVector;
                    }
                }

                if (i < oldVectors.Size - 1)
                {
                    double distanceAhead = points[i].DistanceBetween(points[i + 1]);
                    if (oldVectors[i].Length() > distanceAhead * 1.8)
                    {
                        haveKnotSpacingIssues = true;
                        IwVector3d newVector = oldVectors[i];
                        newVector.Unitize();
                        newVector = newVector * distanceAhead * 1.5;
                        oldVectors[i] = newVector;
                    }
                }
            }

            // Repeats the same clamp a second time without touching haveKnotSpacingIssues, so only
            // the first pass reports an issue.
            for (int i = 0; i < oldVectors.Size; i++)
            {
                if (i > 0)
                {
                    double previousDistance = points[i - 1].DistanceBetween(points[i]);
                    if (oldVectors[i].Length() > previousDistance * 1.8)
                    {
                        IwVector3d newVector = oldVectors[i];
                        newVector.Unitize();
                        newVector = newVector * previousDistance * 1.5;
                        oldVectors[i] = newVector;
                    }
                }

                if (i < oldVectors.Size - 1)
                {
                    double distanceAhead = points[i].DistanceBetween(points[i + 1]);
                    if (oldVectors[i].Length() > distanceAhead * 1.8)
                    {
                        IwVector3d newVector = oldVectors[i];
                        newVector.Unitize();
                        newVector = newVector * distanceAhead * 1.5;
                        oldVectors[i] = newVector;
                    }
                }
            }

            vectors.ReSet();
            vectors.Append(oldVectors);
            return IwStatus.Success;
        }


        /// <summary>
        /// Collects one half-edge per hidden pair and marks its radial so the pair is not queued
        /// twice. Only after the walk over polyEdges does it remove the queued edges by merging the
        /// faces on either side. A failed removal gives a warning and processing continues.
        /// </summary>
        static internal void RemoveInvisibleEdges(IwPolyBrep mesh, bool triangulateInvalidQuads = false)
        {
            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge> ( );
            mesh.GetPolyEdges(polyEdges);
            IwTArray<IwPolyEdge> invisEdges = new IwTArray<IwPolyEdge> ( );
            mesh.NewMark();
            foreach (IwPolyEdge polyEdge in polyEdges)
            {
                if (polyEdge.IsMarked())
                {
                    continue;
                }

                bool invisibleFlag = false;
                while (! polyEdge.IsVisible)
                {
                    invisibleFlag = true;
                    break;
                }

                if (! invisibleFlag)
                {
                    continue;
                }

                IwPolyEdge cwRadial = polyEdge.Radial;
                cwRadial?.Mark();
                polyEdge.Mark();
                invisEdges.Add(polyEdge);
            }

            IwTArray<IwPolyEdge> deletedEdges = new IwTArray<IwPolyEdge> ( );
            foreach (IwPolyEdge poly in invisEdges)
            {
                bool status = mesh.RemoveEdgeBetweenCoplanarFaces(poly, true, deletedEdges);
                if (! status)
                {
                    IwAssert.Warning("Failed to remove invisible edge");
                }
            }

            // Fix any sliver bad quads
            if (triangulateInvalidQuads)
            {
                // Optional cleanup of quads left malformed by the merges.
                TriangulateInvalidQuads(mesh, 1.0);
            }
        }


        /// <summary>
        ///     Setup the MNT object settings to get ready for remeshing
        /// </summary>
        /// <param name="polygonalMesh">Polygonal brep being remeshed</param>
        /// <param name="recomputeVertexNormal">if true, will recompute normals on all edges</param>
        internal void SetupMesh(IwPolyBrep polygonalMesh, bool recomputeVertexNormal = false)
        {
            // Every size and tolerance scales with ObjectSize, which is half the bounding-box
            // diagonal. For example, a 10×10×10 box gives a diagonal of about 17.32, so ObjectSize
            // is about 8.66 and BlendRadius is about 0.072.
            this.OrigMesh = polygonalMesh;
            this.OrigMesh.IDMappersGenerateUniqueIDs();
            IwExtent3d boundingBox = default;
            this.OrigMesh.CalculateBoundingBox(ref boundingBox);
            this.ObjectSize = boundingBox.DiagonalVector.Length() / 2.0;

            this.QuadSize = this.ObjectSize * this.QuadSizePercentage;
            this.BlendRadius = this.ObjectSize / 120.0;

            this.BrepGeometryTolerance = this.ObjectSize * this.ToleranceScaleFactor;
            this.PointApproximationTolerance = this.ObjectSize * this.PointApproximationScaleFactor;
            this.TangentEdgeAngleToleranceDeg = zeroAngleDeg;

            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge> ( );
            this.OrigMesh.GetPolyEdges(polyEdges);
            // The attribute array is sized before the parallel loop, so each task only writes its
            // own existing slots.
            m_polyEdgeAttributes.SetSize(polyEdges.Size);
            int edgeCount = polyEdges.Size;
            int coreCount = Environment.ProcessorCount; // Get number of logical processors available on machine
            // Edges are split into contiguous index ranges of about edgeCount / coreCount (at
            // least 1). Each index belongs to one range, so the UserIndex1 writes and attribute
            // slots do not overlap between tasks.
            Parallel.ForEach(
                Partitioner.Create(0, edgeCount, Math.Max(1, edgeCount / coreCount)),
                (range, loopState) =>
                {
                    int startIndex = range.Item1;
                    int endIndex = range.Item2;
                    // Scratch array per range, so tasks do not share it.
                    var vertexNormals = new IwTArray<IwPolyEdge> ( );
                    for (int i = startIndex; i < endIndex; i++)
                    {
                        IwPolyEdge poly = polyEdges[i];
                        // UserIndex1 is assigned before Attr() is called, and the new record is
                        // stored at that index just before the read.
                        poly.UserIndex1 = i;
                        m_polyEdgeAttributes[poly.UserIndex1] = new IwPolyEdgeMTNAttributes();
                        IwPolyVertAuxData vertexData = poly.AuxillaryEdgeData as IwPolyVertAuxData;
                        IwPolyEdgeMTNAttributes attr = poly.Attr();
                        if (attr == null)
                        {
                            continue;
                        }

                        // A stored vertex normal is reused unless recomputeVertexNormal is set or
                        // the stored normal is near zero.
                        if (vertexData != null && !recomputeVertexNormal && vertexData.m_vNormal.LengthSquared() > 1.0e-12 * 1.0e-12)
                        {
                            attr.startVertexNormal = vertexData.m_vNormal;
                            continue;
                        }

                        // compute vertex normal ourself
                        poly.StartVertex.GetStartingPolyEdges(vertexNormals);
                        // Otherwise the normal is the unitized sum of the normals of the faces
                        // around the start vertex, skipping edges that have no face.
                        IwVector3d vNormal = new IwVector3d(0, 0, 0);
                        foreach (IwPolyEdge p in vertexNormals)
                        {
                            IwPolyFace face = p.PolyFace;
                            if (face == null)
                            {
                                continue;
                            }

                            vNormal += face.GetNormal();
                        }

                        if (vNormal.LengthSquared() > 1.0e-12 * 1.0e-12)
                        {
                            vNormal.Unitize();
                            attr.startVertexNormal = vNormal;
                        }
                        else
                        {
                            // If those face normals cancel out, the edge's own face normal is used
                            // and a message is logged.
                            attr.startVertexNormal = poly.PolyFace.GetNormal();
                            IwAssert.Message("Possible Bad Edge with Bad Normal");
                        }
                    }
                });
            this.ProgressTracker.UpdateCurrentTaskPercentage(.47);
            IwTArray<IwPolyVertex> polyVertices = new IwTArray<IwPolyVertex> ( );
            this.OrigMesh.GetPolyVertices(polyVertices);
            m_polyVertexAttributes.SetSize(polyVertices.Size);
            // Vertex and face indices are assigned in array order, so UserIndex1 and UserLong1 run
            // from 0 to count-1.
            for (int i = 0; i < polyVertices.Size; i++)
            {
                IwPolyVertex vertex = polyVertices[i];
                vertex.UserIndex1 = i;
                m_polyVertexAttributes[vertex.UserIndex1] = new IwPolyVertexMTNAttributes();
            }

            this.ProgressTracker.UpdateCurrentTaskPercentage(.48);
            IwTArray<IwPolyFace> faceArray = new IwTArray<IwPolyFace> ( );
            this.OrigMesh.GetPolyFaces(faceArray);

            for (int i = 0; i < faceArray.Size; i++)
            {
                IwPolyFace face = faceArray[i];
                face.UserLong1 = i;
            }

            this.ProgressTracker.UpdateCurrentTaskPercentage(.49);
            IwTArray<IwPolyShell> shells = new IwTArray<IwPolyShell> ( );
            this.OrigMesh.GetPolyShells(shells);
            this.NumberShellsProcessed = shells.Size;
        }

        /// <summary>
        /// Visits each manifold edge pair once through marks and flags both half-edges as coplanar
        /// when the angle between their face normals is below zeroAngleDeg. Non-manifold edges mark
        /// all their radials and are skipped, so their isCoplanar value is left as it was.
        /// </summary>
        internal void SetCoplanarEdgeFlags()
        {
            // find when the face normals of adjacent faces have like normals
            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge> ( );
            IwTArray<IwPolyEdge> allInlineEdges = new IwTArray<IwPolyEdge> ( );
            this.OrigMesh.GetPolyEdges(polyEdges);
            this.OrigMesh.NewMark();
            foreach (IwPolyEdge edge in polyEdges)
            {
                if (edge.IsMarked())
                {
                    continue;
                }

                edge.Mark();
                if (! edge.IsManifold())
                {
                    edge.GetAllRadials(allInlineEdges);
                    foreach (IwPolyEdge e in allInlineEdges)
                    {
                        e.Mark();
                    }

                    continue;
                }

                IwPolyEdge radial = edge.Radial;
                radial.Mark();
                double maxRadAngle = edge.CalculateFaceDifferenceRadialAngleInDegrees();
                edge.Attr().isCoplanar = false;
                if (maxRadAngle < zeroAngleDeg)
                {
                    edge.Attr().isCoplanar = true;
                    radial.Attr().isCoplanar = true;
                }
            }
        }
    }
}
