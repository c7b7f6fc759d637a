using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsApplications
{
    /// <summary>
    /// Extension to the polygon mesh to a set of NURBS patches conversion logic to
    /// apply it to a sub-d mesh.
    /// </summary>
    /// <seealso cref="IwQuadMeshToNurbs" />
    [Serializable]
    public partial class IwQuadMeshToNurbs : IwMeshToNurbs
    {
        public bool RemoveMultipleKnots { get; set; }

        public static bool IsValidSubDForConversion(
            IwPolyBrep subDCage,
            out IwTArray<SubDCageProblem> problems,
            out IwTArray<IwTArray<IwPolyFace>> problemTopology)
        {
            Double tolerance = subDCage.Tolerance;

            problems = null;
            problemTopology = null;

            var facesToBreakUp = new IwTArray<IwPolyFace>();
            var highValenceFaces = new IwTArray<IwPolyFace>();
            var twistedFaces = new IwTArray<IwPolyFace>();
            var moreThanFiveSided = new IwTArray<IwPolyFace>();

            var overlappingFaces = new IwTArray<IwPolyFace>();
            var zeroLengthEdges = new IwTArray<IwPolyFace>();
            var veryShortEdges = new IwTArray<IwPolyFace>();

            var verySmallFaces = new IwTArray<IwPolyFace>();
            var triangles = new IwTArray<IwPolyFace>();
            var sharpEdges = new IwTArray<IwPolyFace>();

            IwTArray<IwPolyFace> localFaces = subDCage.GetPolyFaces();
            Int32 numFaces = localFaces.Size;

            Int32 maxParallel = Environment.ProcessorCount;

            OrderablePartitioner<Tuple<Int32, Int32>> rangePartitioner =
                Partitioner.Create(0, numFaces, Math.Max(1, numFaces / maxParallel));

            var areas = new IwTArray<Double>();
            areas.SetSize(numFaces);

            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (Int32 ifa = range.Item1; ifa < range.Item2; ifa++)
                {
                    IwPolyFace face = localFaces[ifa];
                    Double area = face.GetArea(tolerance);
                    // GetArea is called again without the tolerance, so the area used for the
                    // small-face test can differ from the one used for the break-up test; each
                    // index is written by one partition only, so the slot writes do not overlap.
                    areas[ifa] = face.GetArea();
                    if (area < tolerance)
                    {
                        // This Add runs on several threads at once, and the faces end up in this
                        // list in no fixed order.
                        facesToBreakUp.Add(face);
                    }
                }
            });

            // With zero faces this divides by zero and gives NaN, and then no face counts as very
            // small.
            Double averageAreaOfFaces = areas.Sum() / localFaces.Size;
            const Double scale = 10.0;

            for (Int32 ifa = 0; ifa < areas.Size; ifa++)
            {
                // A face is very small when its area is under a tenth of the mean area; with faces
                // of areas 1, 1, 1 and 37 the mean is 10, so the three faces of area 1 are
                // flagged.
                if (areas[ifa] < averageAreaOfFaces/scale)
                {
                    verySmallFaces.Add(localFaces[ifa]);
                }
            }

            IwTArray<IwPolyEdge> polyEdges = subDCage.GetPolyEdges();
            Double totalLengthOfEdges = 0;

            foreach (IwPolyEdge polyEdge in polyEdges)
            {
                var edgeLength = polyEdge.Length();
                totalLengthOfEdges += edgeLength;
            }

            // Edges are weighted equally whatever their face, so with no edges the average and
            // lengthTolerance are NaN.
            Double averageLength = totalLengthOfEdges / polyEdges.Size;
            // Vertex pairs closer than a tenth of the mean edge length count as very short; a mean
            // of 5.0 gives 0.5.
            Double lengthTolerance = averageLength / scale;

            problems = new IwTArray<SubDCageProblem>();

            var vertAdjFaces = IwPolyFace.CreateArray();

            foreach (IwPolyVertex vert in subDCage.GetPolyVertices())
            {
                // Every face around a vertex of valence 9 or more is reported, so a face touching
                // two such vertices is added twice.
                if (vert.ComputeValence() > 8)
                {
                    vert.GetPolyFaces(vertAdjFaces);
                    highValenceFaces.Append(vertAdjFaces);
                }
            }

            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (Int32 ifa = range.Item1; ifa < range.Item2; ifa++)
                {
                    IwPolyFace face = localFaces[ifa];
                    IwPolyVertex[] polyVertices = face.GetPolyVertices();
                    Int32 faceValence = face.GetPolyVertexCount();

                    // The test is more than five sides, so pentagons are accepted.
                    if (faceValence > 5)
                    {
                        moreThanFiveSided.Add(face);
                    }

                    // Every pair of corners in the face is compared, diagonals as well as edges,
                    // and a face is added once for each close pair, so duplicates are possible.
                    for (Int32 ipv = 0; ipv < faceValence; ipv++)
                    {
                        IwVector3d vertex = polyVertices[ipv].GetPoint();
                        for (Int32 jpv = ipv + 1; jpv < faceValence; jpv++)
                        {
                            IwVector3d nextVertex = polyVertices[jpv].GetPoint();
                            if (vertex.DistanceBetween(nextVertex) < tolerance)
                            {
                                // tolerance and lengthTolerance are tested separately, so a
                                // near-zero pair usually lands in both lists.
                                zeroLengthEdges.Add(face);
                            }
                            if (vertex.DistanceBetween(nextVertex) < lengthTolerance)
                            {
                                veryShortEdges.Add(face);
                            }
                        }
                    }
                }
            });

            IwTArray<IwPolyEdge> laminaEdges = new IwTArray<IwPolyEdge>();
            subDCage.GetLaminaEdges(laminaEdges);

            // Very short edges, very small faces, twisted faces and triangles do not make the cage
            // invalid, and a cage with only these returns true with problemTopology still null.
            if ((laminaEdges.Size == 0)
                && (moreThanFiveSided.Size == 0)
                && (facesToBreakUp.Size == 0)
                && (overlappingFaces.Size == 0)
                && (zeroLengthEdges.Size == 0)
                && (sharpEdges.Size == 0)
                && (highValenceFaces.Size == 0))
            {
                return true;
            }

            // Past this point the method always returns false. Each problem is added together with
            // its face list at matching positions, so problems[i] describes problemTopology[i].
            problemTopology = new IwTArray<IwTArray<IwPolyFace>>();

            if (zeroLengthEdges.Size > 0)
            {
                problems.Add(SubDCageProblem.ZeroLengthEdges);
                problemTopology.Add(zeroLengthEdges);
            }
            if (veryShortEdges.Size > 0)
            {
                problems.Add(SubDCageProblem.VeryShortEdges);
                problemTopology.Add(veryShortEdges);
            }
            if (moreThanFiveSided.Size > 0)
            {
                problems.Add(SubDCageProblem.MoreThan5SidedFaces);
                problemTopology.Add(moreThanFiveSided);
            }
            if (facesToBreakUp.Size > 0)
            {
                problems.Add(SubDCageProblem.ConcaveFaces);
                problemTopology.Add(facesToBreakUp);
            }
            if (overlappingFaces.Size > 0)
            {
                problems.Add(SubDCageProblem.OverlappingFaces);
                problemTopology.Add(overlappingFaces);
            }
            if (twistedFaces.Size > 0)
            {
                problems.Add(SubDCageProblem.TwistedFaces);
                problemTopology.Add(twistedFaces);
            }
            if (verySmallFaces.Size > 0)
            {
                problems.Add(SubDCageProblem.VerySmallFaces);
                problemTopology.Add(verySmallFaces);
            }
            if (triangles.Size > 0)
            {
                problems.Add(SubDCageProblem.Triangles);
                problemTopology.Add(triangles);
            }
            if (sharpEdges.Size > 0)
            {
                problems.Add(SubDCageProblem.SharpEdges);
                problemTopology.Add(sharpEdges);
            }
            if (highValenceFaces.Size > 0)
            {
                problems.Add(SubDCageProblem.HighValenceVertices);
                problemTopology.Add(highValenceFaces);
            }
            if (laminaEdges.Size > 0)
            {
                // for each lamina edge in the subD control mesh create a list of composite faces that correspond to the edges
                var compositFaces = new IwTArray<IwPolyFace>();
                // AddUnique keeps each face only once even when the face has several open edges.
                var hashCompositeFaces = new IwHashArray<IwPolyFace>(compositFaces, 20);
                foreach (IwPolyEdge laminaEdge in laminaEdges)
                {
                    // Only edges with an owning face give a composite face; with none, the
                    // open-edges problem is left out even though the method still returns false.
                    IwPolyFace? polyFace = laminaEdge.PolyFace;
                    if (polyFace != null)
                    {
                        Boolean addedCompositeFace = hashCompositeFaces.AddUnique(polyFace);
                    }
                }
                if (compositFaces.Size > 0)
                {
                    problems.Add(SubDCageProblem.OpenEdges);
                    problemTopology.Add(compositFaces);
                }
            }

            return false;
        }

        /// <summary>
        /// Create the composite faces of the mesh.
        ///
        /// Looks at each face in turn and creates composite faces that extend outwards from
        /// each face using strips of faces. Faces around vertices that do not have a valence
        /// of four are left out.
        /// </summary>
        internal void BuildQuadPatchComposites()
        {
            // Faces touching a vertex whose valence is not four are seeded here so that strips
            // never grow through irregular corners.
            var alreadyInFace = new HashSet<IwPolyFace>();

            var alreadyInFaceTemp = new IwTArray<IwPolyFace>();
            foreach (IwPolyVertex vert in OriginalInputPolyBrep.GetPolyVertices())
            {
                if (vert.Attr().valence != 4)
                {
                    vert.GetPolyFaces(alreadyInFaceTemp);
                    foreach (IwPolyFace polyFace in alreadyInFaceTemp)
                    {
                        alreadyInFace.Add(polyFace);
                    }
                }
            }

            foreach (IwPolyFace face in OrigMesh.GetPolyFaces())
            {
                // Each face goes into at most one composite; the strip builder is given
                // alreadyInFace so it can skip the irregular faces.
                if (!IsFaceInComposite(face) && !alreadyInFace.Contains(face))
                {
                    var compositeFace = IwMTNCompositeFace.CreateQuadPatchCompositeUsingStrips(this, face, alreadyInFace);
                }
            }
        }

        /// <summary>
        /// Change extruding composite faces into planes for any faces that are planar.
        /// </summary>
        internal void ConvertPlanarExtrusions()
        {
            var faces = new IwTArray<IwPolyFace>();

            OrigMesh.GetPolyFaces(faces);
            foreach (IwPolyFace face in faces)
            {
                IwMTNCompositeFace? composite = this.GetCompositeFaceOfFace(face);
                if (composite != null)
                    {
                    composite.ChangePlanarExtrusionToPlane();
                }
            }
        }

        /// <summary>
        /// Calculate the radii of curvature for all edges.
        /// </summary>
        internal void ComputeEdgeCurvatureAttributes()
        {
            // Radii are clamped to 0..1/(4*BlendRadius) before being inverted; with BlendRadius
            // 0.5 the range is 0..0.5. A BlendRadius of zero makes the upper bound infinite.
            Double normalizedDenom = 1.0 / (BlendRadius*4.0);

            var normalizedRadii = new IwExtent1d(0.0, normalizedDenom);

            var origEdges = new IwTArray<IwPolyEdge>();
            OrigMesh.GetPolyEdges(origEdges);

            Double normalizedCurv = 0.0;
            Double normalizedCurvChange = 0.0;

            foreach (IwPolyEdge edge in origEdges)
            {
                Double averageCrossRadiusOfCurv;
                Double averageCrossRadiusOfCurvChange;
                // Edges with no radial edge come back with both statistics zero.
                GetEdgeCurvatureStats(edge, out averageCrossRadiusOfCurv, out averageCrossRadiusOfCurvChange);

                // Inversion writes into normalizedCurv through ref; the result is written back on
                // every pass because the variables are shared between loop passes.
                normalizedRadii.Inversion(normalizedRadii.ClampValue(averageCrossRadiusOfCurv), ref normalizedCurv);
                normalizedRadii.Inversion(normalizedRadii.ClampValue(averageCrossRadiusOfCurvChange), ref normalizedCurvChange);

                edge.Attr().averageCrossRadiusOfCurvatureNormalized = normalizedCurv;
                edge.Attr().averageCrossRadiusOfCurvatureChangeNormalized = normalizedCurvChange;
            }
        }

        /// <summary>
        /// Calculate the radii of curvature at an edge.  This is done by assuming
        /// that the 4 edges around the one called are on a circle.
        /// Radii of each edge -> 1/ R(edge)
        /// Average and difference of the opposite edges calcualated
        /// </summary>
        /// <param name="thisEdge">Edge to calc at</param>
        /// <param name="averageCrossRadiiOfCurv">Average of the two edges across the called edge</param>
        /// <param name="averageCrossRadiiOfCurvChange">Half the change of the radii of curvature acros thte poly vertices</param>
        internal static void GetEdgeCurvatureStats(IwPolyEdge thisEdge, out Double averageCrossRadiiOfCurv,
                                                   out Double averageCrossRadiiOfCurvChange)
        {
            averageCrossRadiiOfCurv = 0;
            averageCrossRadiiOfCurvChange = 0;

            IwPolyEdge edge0 = thisEdge.CCWPolyEdge;
            IwPolyEdge edge1 = thisEdge.CWPolyEdge;

            IwPolyEdge? radial = thisEdge.Radial;
            if (radial == null)
            {
                return;
            }
            IwPolyEdge edge4 = radial.CCWPolyEdge;
            IwPolyEdge edge3 = radial.CWPolyEdge;

            // Each value is the reciprocal of a stored radius, so it is really a curvature; a
            // radius of zero, which marks an inflection, gives infinity.
            Double edge0RadiusOfCurv = 1.0 / edge0.GetOrigEdgeRadiusOfCurvature();
            Double edge1RadiusOfCurv = 1.0 / edge1.GetOrigEdgeRadiusOfCurvature();
            Double edge2RadiusOfCurv = 1.0 / edge4.GetOrigEdgeRadiusOfCurvature();
            Double edge3RadiusOfCurv = 1.0 / edge3.GetOrigEdgeRadiusOfCurvature();

            averageCrossRadiiOfCurv =
                (edge0RadiusOfCurv + edge1RadiusOfCurv + edge2RadiusOfCurv + edge3RadiusOfCurv)/4.0;

            // The pairs 0 with 3 and 1 with 2 match the edges on opposite sides of the shared
            // vertices; curvatures 1, 2, 3 and 4 for edges 0, 1, 2 and 3 give (|1-4| + |2-3|)/2 =
            // 2.
            averageCrossRadiiOfCurvChange = (Math.Abs(edge0RadiusOfCurv - edge3RadiusOfCurv)
                                              + Math.Abs(edge1RadiusOfCurv - edge2RadiusOfCurv))/2.0;
        }

        /// <summary>
        /// Checks to see if this edge can be a T at either end of the edge.
        /// </summary>
        /// <param name="polyEdge">The edge to check.</param>
        /// <param name="isTAtCCWEnd">is T at CCW end.</param>
        /// <param name="isTAtCWEnd">is T at CW end.</param>
        /// <param name="angleTolerance">tolerance to exceed to determine successful</param>
        internal static void FindSmoothConnectors(IwPolyEdge polyEdge, out Boolean isTAtCCWEnd, out Boolean isTAtCWEnd,
                                                  Double angleTolerance = 0.1)
        {
            isTAtCCWEnd = false;
            isTAtCWEnd = false;

            IwPolyEdge? ccwConnector = GetCCWConnector(polyEdge);
            IwPolyEdge? cwConnector = GetCWConnector(polyEdge);

            IwVector3d polyEdgeCCWVector = polyEdge.CCWVector;
            if (ccwConnector != null)
            {
                IwVector3d connectorCCWVector = ccwConnector.CCWVector;
                Double angleBetween = connectorCCWVector.AngleBetweenInDegrees(polyEdgeCCWVector);
                // A connector at the CCW end that runs parallel to this edge marks a T at the
                // opposite, CW, end; the CW connector mirrors this.
                if (angleBetween < angleTolerance)
                {
                    isTAtCWEnd = true;
                }
            }

            if (cwConnector != null)
            {
                IwVector3d connectorCCWVector = cwConnector.CCWVector;
                Double angleBetween = connectorCCWVector.AngleBetweenInDegrees(polyEdgeCCWVector);
                if (angleBetween < angleTolerance)
                {
                    isTAtCCWEnd = true;
                }
            }
        }

        /// <summary>
        /// Calculate the radius of curvature of each edge in the control mesh from the
        /// vertex normals at its ends.
        /// </summary>
        internal void ComputeEdgeRadiiOfCurvature()
        {
            var origEdges = new IwTArray<IwPolyEdge>();
            OrigMesh.GetPolyEdges(origEdges);

            Double dropParam = 0.0;
            Double dropDot = 0.0;

            foreach (IwPolyEdge thisEdge in origEdges)
            {
                // Every original edge is assumed to have a face; an open edge with no face throws
                // here.
                IwVector3d faceNormal = thisEdge.PolyFace!.GetNormal();
                IwVector3d vAB = thisEdge.CCWVector;
                IwPolyEdge edgeCCW = thisEdge.CCWPolyEdge;
                IwPolyEdge edgeCW = thisEdge.CWPolyEdge;

                Double lengthEdge = vAB.Length();

                edgeCCW.DropPoint(thisEdge.StartPoint, ref dropParam, ref dropDot);

                // If the neighbouring edge does not project to at least 1/1.2 of this edge's
                // length, the edge vector is rebuilt from the dropped point so the chord lies
                // along the neighbour's direction.
                if (dropDot < lengthEdge/1.2) //the dot should be the same length as the edge
                {
                    //edge points in the wrong direction so have to calculate the corrected edge
                    IwVector3d pointOut = default;
                    thisEdge.EvaluatePoint(dropParam, ref pointOut);
                    vAB = pointOut - thisEdge.StartPoint;
                }
                else
                {
                    edgeCW.DropPoint(thisEdge.EndPoint, ref dropParam, ref dropDot);

                    if (dropDot < lengthEdge/1.2)
                    {
                        IwVector3d pointOut = default;
                        thisEdge.EvaluatePoint(dropParam, ref pointOut);
                        vAB = thisEdge.EndPoint - pointOut;
                    }
                }

                // The operator * on vectors gives the plane of the face normal and the edge; the
                // vertex normals are then projected into that plane.
                IwVector3d normal = faceNormal*vAB;

                Double averageRadius = 0.0; // Use radius 0

                normal.Unitize();
                IwPolyEdge mEdgeA = thisEdge;
                IwPolyEdge mEdgeB = thisEdge.CCWPolyEdge;
                IwVector3d aNormal = mEdgeA.Attr().startVertexNormal;
                IwVector3d bNormal = mEdgeB.Attr().startVertexNormal;

                IwGeometryUtilities.VectorProjectToPlane(aNormal, normal, ref aNormal);
                IwGeometryUtilities.VectorProjectToPlane(bNormal, normal, ref bNormal);

                // When a projected normal is near zero the angle is undefined, so the radius is
                // set to zero.
                if ((aNormal.LengthSquared() < 1.0e-24)
                    || (bNormal.LengthSquared() < 1.0e-24))
                {
                    mEdgeA.Attr().radiusOfCurvature = 0.0; // Inflection at vertex so use mimimum radius
                }
                else
                {
                    Double angle = aNormal.AngleBetweenInDegrees(bNormal);

                    // The chord formula R = (L/2)/sin(theta/2) is floored at 1e-6 so that parallel
                    // normals do not divide by zero; L = 2 with theta = 60 gives R = 2.
                    Double sinAngle = Math.Max(1.0e-6, Math.Sin(IwMath.DegreesToRadians(angle/2.0)));

                    averageRadius = (lengthEdge/2.0)/sinAngle;

                    mEdgeA.Attr().radiusOfCurvature = averageRadius;
                }
            }
        }

        /// <summary>
        /// Add the point parameters to the original edges that are high valence vertices
        /// or G1 creases.  This is a precursor to inserting point parameter values/
        /// </summary>
        /// <param name="addToRadius">True to use the radius of curvature information about the mesh.</param>
        internal void BlendCandidateEdges(Boolean addToRadius = false)
        {
            var args = new SmoothingPassState();
            args.Owner = this;
            args.AddToRadius = addToRadius;

            var origEdges = new IwTArray<IwPolyEdge>();
            var edges = new IwTArray<IwPolyEdge>();
            args.CreasePolyEdges = new IwTArray<IwPolyEdge>();
            OrigMesh.GetPolyEdges(origEdges);
            // Each start vertex is marked so it is handled once, however many edges leave it.
            Int32 markNumber = OrigMesh.NewMark();
            int NumberHighValenceVertices = 0;
            foreach (IwPolyEdge oEdge in origEdges)
            {
                if (!oEdge.StartVertex.IsMarked())
                {
                    oEdge.StartVertex.Mark();

                    if (!oEdge.StartVertex.IsLaminaVertex())
                    {
                        oEdge.StartVertex.GetPolyEdges(edges);

                        Boolean isGOneEdge = false;
                        foreach (IwPolyEdge edge in edges)
                        {
                            // A non-smooth manifold edge at the vertex makes it a G1 crease, and
                            // such a vertex is left out of the high-valence split.
                            if ((edge.IsManifold()) && (!edge.Attr().IsSmooth))
                            {
                                isGOneEdge = true;
                                break;
                            }
                        }
                        if (!isGOneEdge)
                        {
                            Int32 valence = oEdge.GetStartVertexValence();

                            if ((valence < 8) && (!oEdge.StartVertex.Attr().isTVertex))
                            {
                                if (valence > 4)
                                {
                                    NumberHighValenceVertices++;
                                }

                                // Valences 3 and 5 to 7 are candidates; valence 8 or more and T
                                // vertices are excluded by the test above.
                                if ((valence > 4) || (valence == 3))
                                {
                                    Double minBinormalAngle = 1.7976931348623158e+307;
                                    Double maxBinormalAngle = 0.0;

                                    foreach (IwPolyEdge edge in edges)
                                    {
                                        Double binormalAngle = edge.CalculateBinormalAngleInDegrees();

                                        minBinormalAngle = Math.Min(minBinormalAngle, binormalAngle);
                                        maxBinormalAngle = Math.Max(maxBinormalAngle, binormalAngle);
                                    }

                                    // The vertex is split only when the binormal angles around it
                                    // span 60 degrees or less.
                                    if (maxBinormalAngle - minBinormalAngle <= 60.0)
                                    {
                                        args.CreasePolyEdges.Add(oEdge);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // This counts the edges collected, not NumberHighValenceVertices, which also counts
            // vertices rejected by the 60 degree test and leaves out valence 3.
            args.NumberOfHigValenceVertices = args.CreasePolyEdges.Size;

            this.NumberHighValenceVertices = NumberHighValenceVertices;

            // add parameters to main input edges to split into patches at high V and G1 points
            args.ActualInsertions = 0;

            Console.WriteLine("Number of high valence vertices = {0}", args.NumberOfHigValenceVertices);

            // Insertions run in parallel, one per collected edge, and share args, so
            // AddPointParameterToHighValenceVertex must tolerate being called at the same time.
            Parallel.For(0, args.NumberOfHigValenceVertices, ParallelOptions, (i) => AddPointParameterToHighValenceVertex(args, i));
        }

        /// <summary>
        /// Add a point parameter actually down the edge to split into more patches at high V and G1 points.
        /// </summary>
        /// <param name="param">The parameter value to create the point at.</param>
        /// <param name="currentEdge">The edge to add the parameter to.</param>
        /// <returns>The edge created by the split.</returns>
        internal IwPolyEdge? SplitEdgeAtParameter(IwPolyEdge currentEdge, Double param)
        {
            IwCurve baseCurve = currentEdge.Attr().baseCurve;
            // param is a fraction from 0 to 1 of the edge's own span on baseCurve; a span of 2..6
            // with param 0.25 gives 3.
            Double curParam = currentEdge.Attr().startParameter +
                              param*(currentEdge.Attr().endParameter - currentEdge.Attr().startParameter);

            IwVector3d insertPoint = default;
            baseCurve.EvaluatePoint(curParam, ref insertPoint);

            IwVector3d startNormal = (currentEdge.Attr().startVertexNormal
                                      + currentEdge.CCWPolyEdge.Attr().startVertexNormal)/2.0;

            IwPolyEdge splitEdge;
            IwPolyVertex splitVertex;
            currentEdge.PolyFace!.MakeVertexSplitPolyEdge(currentEdge, insertPoint, out splitEdge, out splitVertex);

            // Each new edge and vertex gets a new slot at the end of the attribute arrays;
            // UserIndex1 has to be set before Attr() is called on them.
            splitEdge.UserIndex1 = m_polyEdgeAttributes.Size;
            m_polyEdgeAttributes.Add(new IwPolyEdgeMTNAttributes());

            splitVertex.UserIndex1 = m_polyVertexAttributes.Size;
            m_polyVertexAttributes.Add(new IwPolyVertexMTNAttributes());

            splitEdge.Attr().startParameter = curParam;
            splitEdge.Attr().endParameter = currentEdge.Attr().endParameter;
            splitEdge.Attr().baseCurve = baseCurve;
            splitEdge.Attr().startVertexNormal = startNormal;

            splitVertex.Attr().valence = 4;
            splitEdge.SetAuxData(new IwPolyVertAuxData(){m_vNormal = startNormal});

            // The original edge now stops at the split point, and the new edge covers the rest of
            // the old span.
            currentEdge.Attr().endParameter = curParam;

            IwPolyEdge? radial = currentEdge.Radial;
            if (radial != null)
            {
                // The radial edge gets a new attribute slot, and its parameters run opposite to
                // currentEdge's because it points the other way.
                radial.UserIndex1 = m_polyEdgeAttributes.Size;
                m_polyEdgeAttributes.Add(new IwPolyEdgeMTNAttributes());

                radial.Attr().startParameter = currentEdge.Attr().endParameter;
                radial.Attr().endParameter = currentEdge.Attr().startParameter;
                radial.Attr().baseCurve = baseCurve;
                radial.Attr().startVertexNormal = startNormal;
                radial.SetAuxData(new IwPolyVertAuxData() { m_vNormal = startNormal });
            }

            radial = splitEdge.Radial;
            if (radial != null)
            {
                radial.Attr().startParameter = splitEdge.Attr().endParameter;
                radial.Attr().endParameter = splitEdge.Attr().startParameter;
            }

            return splitEdge;
        }

        /// <summary>
        /// Find the first edge of the same type as currEdge starting at currEdge.CWPolyEdge and walking to that.
        /// </summary>
        /// <param name="currEdge">The edge to start from.</param>
        /// <returns>An edge.</returns>
        internal IwPolyEdge FindCWCurveBoundaryEdge(IwPolyEdge currEdge)
        {
            // Both walks loop for ever if every edge around the face shares one baseCurve.
            while (currEdge.Attr().baseCurve == currEdge.CWPolyEdge.Attr().baseCurve)
            {
                currEdge = currEdge.CWPolyEdge;
            }

            return currEdge.CWPolyEdge;
        }

        /// <summary>
        /// Find the last edge of the same type as currEdge starting at currEdge.CCWPolyEdge and walking to that.
        /// </summary>
        /// <param name="currEdge">The edge to start from.</param>
        /// <returns>The last edge of the same type that connects on the CCW end of currEdge.</returns>
        internal IwPolyEdge FindCCWCurveBoundaryEdge(IwPolyEdge currEdge)
        {
            while (currEdge.Attr().baseCurve == currEdge.CCWPolyEdge.Attr().baseCurve)
            {
                currEdge = currEdge.CCWPolyEdge;
            }

            return currEdge.CCWPolyEdge;
        }

        /// <summary>
        /// Find the normal at a vertex.
        /// </summary>
        /// <param name="polyVertex">The vertex to find the normal for.</param>
        /// <returns>The normal at that vertex.</returns>
        internal IwVector3d GetVertexNormal(IwPolyVertex polyVertex)
        {
            var polyEdges = new IwTArray<IwPolyEdge>();
            polyVertex.GetPolyEdges(polyEdges);

            foreach (IwPolyEdge polyEdge in polyEdges)
            {
                var edgeData = polyEdge.AuxillaryEdgeData as IwPolyVertAuxData;

                if (edgeData != null)
                {
                    return edgeData.m_vNormal;
                }
            }
            // Reaching here means no edge at the vertex carries normal aux data, which is set by
            // SplitEdgeAtParameter.
            IwAssert.Fails();
            return new IwVector3d(0.0, 0.0, 0.0);
        }

        /// <summary>
        /// Project the grid point's vector in the given direction onto the tangent plane of the surface.
        /// </summary>
        /// <param name="grid">The grid of points.</param>
        /// <param name="index">Index of the control point.</param>
        /// <param name="directionToMove">Direction associated with the control point.</param>
        /// <param name="uv">UV value to do the compare at.</param>
        /// <param name="surface">The surface to create the normal from.</param>
        internal void ProjectGridNormalsToSurface(IwHermiteSurfaceGrid grid, IwIntVector2d index,
                                                  IwSrfParamType directionToMove, IwVector2d uv, IwBSplineSurface surface)
        {
            IwSurfacePointData gridPoint = grid.GetGridPoint(index);
            IwVector3d directionOfMove = gridPoint.GetVectorInDirection(directionToMove);
            IwVector3d point = default;
            surface.EvaluatePoint(uv, ref point);

            Double distance = point.DistanceBetween(gridPoint.m_vP);
            Double maxDim = gridPoint.m_vP.MaxDimension;

            // Only grid points within ten times the geometry tolerance of the surface are changed;
            // points further off keep their vectors.
            if (distance > BrepGeometryTolerance*10.0)
            {
                return;
            }

            IwVector3d normal = default;
            surface.EvaluateNormal(uv, true, true, ref normal);
            directionOfMove = directionOfMove.ProjectToPlane(normal);

            gridPoint.SetVectorInDirection(directionToMove, directionOfMove);
            grid.SetGridPoint(index, gridPoint);
        }
    }
}
