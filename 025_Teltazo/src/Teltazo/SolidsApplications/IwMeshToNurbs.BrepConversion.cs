/*
 * Builds composite edges over the original poly mesh and their curves, measures how far the
 * resulting NURBS lies from the mesh, offers static entry points that turn a mesh into a brep, and
 * provides helpers that fit, snap and orient composite edge curves. CreateInterpolatedCurveGrid
 * groups and marks poly edges into composite edges and builds them through a shared state object.
 * It then stores start vertex normals at valence 4 vertices for later tangent work. The accuracy
 * checks each sample points on one model, solve for the closest point on the other, and keep the
 * largest gap. The intersection and snapping helpers write curves, UV curves and tangent surfaces
 * into pairs of matching radial composite edges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.File;
using Teltazo.SolidsSharp.Tool;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Utility;
using Teltazo.SolidsSharp.Creation;
using Teltazo.SolidsSharp.Draw;
using Teltazo.SolidsSharp.LawSurfaces;
using Adjacency;


namespace Teltazo.SolidsApplications
{
    /// <summary>
    /// A mesh to NURBS converter
    /// </summary>
    public partial class IwMeshToNurbs : IwAObject
    {
        /// <summary>
        /// Work runs in three stages: group unmarked poly edges into composite edges, build each
        /// one through state.BuildCompositeEdge inside Parallel.For, then rewrite start vertex
        /// normals around valence 4 vertices. Progress is reported at 0.05, 0.2 and 1. With a
        /// constraint brep the build runs on one thread; otherwise it uses this converter's
        /// ParallelOptions degree.
        /// </summary>
        public void CreateInterpolatedCurveGrid(bool hasConstraintBrep)
        {
            // The state object carries the composite edge list and its index range into the
            // parallel callback, and Owner gives that callback access to this converter.
            var state = new CompositeEdgeBuildState();
            state.Owner = this;


            // origEdges is reused further down as the buffer for each vertex's starting edges, so
            // its first contents matter only for the two loops above.
            IwTArray<IwPolyEdge> origEdges = new IwTArray<IwPolyEdge>();
            OrigMesh.GetPolyEdges(origEdges);

            var  markNum = OrigMesh.NewMark();

            HashSet<IwPolyVertex> geoCreaseVertices = new HashSet<IwPolyVertex>();
     

            foreach (var pe in origEdges)
                {

                double crease;
                // Only edges reporting a subD crease are considered, and only a crease value of at
                // least 100 counts. A value of 100 adds both end vertices; 99.9 adds neither. The
                // set keeps a vertex once even when several such edges meet at it.
                if (pe.IsSubDCrease(out crease))
                {
                  
                        if (crease >= 100)
                        {
                            geoCreaseVertices.Add(pe.StartVertex);
                            geoCreaseVertices.Add(pe.EndVertex);
                        }
                    }
                }

            ProgressTracker.UpdateCurrentTaskPercentageThreaded(0.05);

            //Create Composite Edges going through valance 4 vertices
            state.CompositeEdges = new IwTArray<IwMTNCompositeEdge>();
            IwTArray<IwPolyEdge> newMarkedEdges = new IwTArray<IwPolyEdge>();
            var newNumCompositeEdge = 0;
            foreach (var edge in origEdges)
            {
                // An edge marked by an earlier composite edge is skipped, so an edge that is
                // already covered never seeds a second composite edge.
                if (!edge.IsMarked())
                {
                    var ce = CreateCompositeEdgeThroughValence4Vertices(edge);
                    if (ce != null)
                    {
                        newNumCompositeEdge++;

                        state.CompositeEdges.Add(ce);
                        // CollectAdjacentFaces fills newMarkedEdges. Marking each of those edges
                        // and its radial twin stops the opposite half-edge from starting another
                        // composite edge in a later iteration.
                        ce.CollectAdjacentFaces(newMarkedEdges);
                        foreach (var markedE in newMarkedEdges)
                        {
                            markedE.Mark();
                            if (markedE.Radial != null)
                            {
                                markedE.Radial.Mark();
                            }
                        }
                    }
                }
            }

            // The parallel build covers indices StartIndex to EndIndex, with EndIndex exclusive,
            // so every composite edge collected above gets exactly one BuildCompositeEdge call.
            state.StartIndex = 0;
            ProgressTracker.UpdateCurrentTaskPercentageThreaded(0.2);

            state.EndIndex = state.CompositeEdges.Size;
            state.Count = 0;
            var parallelOptions = new ParallelOptions();

            parallelOptions.MaxDegreeOfParallelism = 1;
            if (!hasConstraintBrep)
                parallelOptions.MaxDegreeOfParallelism = this.ParallelOptions.MaxDegreeOfParallelism;
            Parallel.For(0, state.EndIndex, parallelOptions, state.BuildCompositeEdge);

            // Parallel.For returns only after every iteration has finished, so these Dispose calls
            // cannot overlap a build still in progress.
            for (int i = 0; i < state.CompositeEdges.Size; i++)
            {
                state.CompositeEdges[i].Dispose();
            }

            //Set up the tangent vector for EdgeCurve

            var newValence4Vertices = new IwTArray<IwPolyVertex>();
            OrigMesh.GetPolyVertices(newValence4Vertices);
            foreach (var vertex in newValence4Vertices)
            {
                // Only vertices whose attribute records valence 4 have their normals rewritten;
                // all other vertices keep theirs.
                if (vertex.Attr().valence == 4)
                {
                    // GetStartingPolyEdges refills origEdges with the edges leaving this vertex,
                    // and the first of them is the reference edge.
                    vertex.GetStartingPolyEdges(origEdges);
                    var fourthvertexselectededge = origEdges[0];
                    if (fourthvertexselectededge != null)
                    {
                        // The radial of the reference edge's clockwise neighbour supplies the
                        // second tangent direction at this vertex.
                        var oppositeCurve = fourthvertexselectededge.CWPolyEdge.Radial;
                        if (oppositeCurve != null)
                        {
                            var t1 = fourthvertexselectededge.Attr(). startParameter;
                            IwVector3d pnt1 = default(IwVector3d);
                            IwVector3d tan1 = default(IwVector3d);
                            if (fourthvertexselectededge.Attr().baseCurve != null && oppositeCurve.Attr().baseCurve != null)
                            {
                                // Evaluate1st writes the point and the first derivative. pnt1 is
                                // overwritten by the second evaluation, because only the two
                                // tangents are used.
                                fourthvertexselectededge.Attr().baseCurve.Evaluate1st(t1, true, ref pnt1, ref tan1);
                                var t2 = oppositeCurve.Attr().startParameter;
                                IwVector3d tan2 = default(IwVector3d);
                                oppositeCurve.Attr().baseCurve.Evaluate1st(t2, true, ref pnt1, ref tan2);
                                // A tangent with a squared length below 1e-24 (a length below
                                // 1e-12) only raises an assertion. Execution continues with that
                                // tangent.
                                if (tan1.LengthSquared() < 1e-24 || tan2.LengthSquared() < 1e-24)
                                {
                                    IwAssert.Fails();
                                }
                                var fourthEdgeVector = tan1 * tan2;
                                // When the product of the two tangents is nearly zero, the
                                // vertex's normals are left unchanged.
                                if (fourthEdgeVector.LengthSquared() >= 1e-24)
                                {
                                    fourthEdgeVector.Unitize();
                                    foreach (var pe in origEdges)
                                    {
                                        // The sign is chosen per edge so that each stored normal
                                        // stays on the same side as the normal it replaces. For
                                        // example, an old normal (0,0,1) and a product (0,0,-1)
                                        // give a dot of -1, so (0,0,1) is stored.
                                        if (fourthEdgeVector.Dot(pe.Attr().startVertexNormal) > 0)
                                        {
                                            pe.Attr().startVertexNormal = fourthEdgeVector;
                                        }
                                        else
                                        {
                                            pe.Attr().startVertexNormal = -fourthEdgeVector;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            ProgressTracker.UpdateCurrentTaskPercentageThreaded(1);
        }


        /// <summary>
        /// Every face computes its quality values before any face computes its total quality.
        /// Splitting the work into two loops keeps that order.
        /// </summary>
        public void ComputeQuadQuality()
        {
            var allfaces = GetCompositeFaces();
            foreach (var face in allfaces)
            {
                face.ComputeQualityValues();
            }
            foreach (var face in allfaces)
            {
                face.ComputeTotalQuality();

            }
        }

        /// <summary>
        /// Each mesh vertex is solved against the brep, using the brep's tolerance and a maximum
        /// distance near the double limit, so distance puts no practical bound on the search. The
        /// solution value is taken as the gap, and the largest gap is returned. A vertex whose
        /// solve does not give exactly one solution is ignored. An empty mesh returns 0.
        /// </summary>
        public double CheckMeshToNurbAccuracy(IwPolyBrep mesh, IwBrep nurb)
        {
            double maxGap = 0;

            IwSolutionArray aSolutions = new IwSolutionArray(16);
            double dAbsTol = nurb. Tolerance;

            IwTArray<IwPolyVertex> vertices = new IwTArray<IwPolyVertex>();
            mesh.GetPolyVertices(vertices);



            foreach (var vertex in vertices)
            {
                var point = vertex.Point;
                // Clearing the array first means Size == 1 describes only this vertex's solve.
                aSolutions.ReSet();
             
                IwTopologySolver.BrepPointSolve(nurb, point, IwSolverOperationType.SolveForPoint, IwSolutionRequestedType.One, dAbsTol, 1.7976931348623158e+307, null, aSolutions);


                if (aSolutions.Size == 1)
                {
                    var s = aSolutions[0];
                    var gap = s.m_vStart.m_dSolutionValue;
                    if (gap > maxGap)
                    {
                        maxGap = gap;
                    }
                }
            }
            return maxGap;
        }

        /// <summary>
        /// Each composite edge curve is sampled at its num - 1 interior parameters, so both ends
        /// are excluded. With num = 10 and the interval [0,1], the samples are 0.1 through 0.9.
        /// Each sample is solved against the mesh at tolerance 1e-8, and the largest solution value
        /// is returned. Edges with a lamina edge are skipped unless bSkipLaminaEdge is false.
        /// </summary>
        public double CheckCompositeEdgeCurveToMeshAccuracy(IwPolyBrep mesh, bool bSkipLaminaEdge = true)
        {
            double maxGap = 0;
            int num = 10;
            IwSolutionArray aSolutions = new IwSolutionArray(64);
            IwTArray<IwMTNCompositeEdge> ceList = new IwTArray<IwMTNCompositeEdge>();
            GetCompositeEdges(ceList);
            IwVector3d startPoint = default(IwVector3d);


            for (int i = 0; i < ceList.Size; i++)
            {
                var ce = ceList[i];
                if (bSkipLaminaEdge && ce.HasLaminaEdge())
                    continue;

                var curve = ce.Curve;
                // The samples are spread evenly over the curve's natural interval, so the result
                // does not depend on how that interval is parameterized.
                double startPara = curve.NaturalInterval.Min;
                var paraIncrement = curve.NaturalInterval.Length / num;

                for (int j = 1; j < num; j++)
                {
                    curve.EvaluatePoint(startPara + j * paraIncrement, ref startPoint);

                    IwPolySolver.PolyBrepPointSolve(mesh, startPoint, IwSolverOperationType.SolveForPoint, IwSolutionRequestedType.One, 1e-8, 1.7976931348623158e+307, null, aSolutions);


                    if (aSolutions.Size == 1)
                    {
                        var s = aSolutions[0];
                        var gap = s.m_vStart.m_dSolutionValue;
                        if (gap > maxGap)
                        {
                            maxGap = gap;
                        }
                    }
                }
            }
            return maxGap;
        }

        /// <summary>
        /// Each composite face reports its own largest distance and angle gap against its original
        /// faces. The outputs are the largest of these over all faces, and both are 0 when there
        /// are no composite faces. bDrawDiff is passed straight to every face.
        /// </summary>
        public void CheckCompositeFaceSurfaceToMeshAccuracy(IwPolyBrep mesh, bool bCheckPointSurface,
            out double maxGap, out double maxAngleDegreeGap,
            bool bDrawDiff = false)
        {


            double temp_max_gap = 0;
            double temp_max_angle_deg = 0;

            IwTArray<IwMTNCompositeFace> cfList = new IwTArray<IwMTNCompositeFace>();
            GetCompositeFaces(cfList);

            for (int i = 0; i < cfList.Size; i++)
            {
                var face = cfList[i];
                double u_max_gap_local = 0;
                double v_max_angle_gap_local = 0;
                face.ComputeSurfaceAccuracyFromOriginalFaces(bCheckPointSurface, out u_max_gap_local, out v_max_angle_gap_local, bDrawDiff);

                temp_max_gap = Math.Max(temp_max_gap, u_max_gap_local);
                temp_max_angle_deg = Math.Max(temp_max_angle_deg, v_max_angle_gap_local);
            }

            maxGap = temp_max_gap;
            maxAngleDegreeGap = temp_max_angle_deg;

        }

        #region Meshto Nurbs API, friendly to exsiting customers
        /// <summary>
        /// Dispatches on conversionType, giving the chosen converter only the cleanup angle. The
        /// organic and mechanical SubD cases produce resultingBrep; every other path leaves it
        /// null.
        /// </summary>
        public static void ConvertMeshToBrep(IwPolyBrep polygonalMesh, IwMTNConversionType conversionType, double blendScale, double cleanupAngle, out IwBrep resultingBrep)
        {

            HiPerfTimer meshToNurbsTimer = new HiPerfTimer();
            meshToNurbsTimer.Start();
            resultingBrep = null;
            try
            {
                switch (conversionType)
                {
                    case IwMTNConversionType.OrganicControlMesh:
                        {
                            IwQuadMeshToNurbs quadMTBBrep = new IwQuadMeshToNurbs();
                            quadMTBBrep.CleanUpAngle = cleanupAngle;
                            quadMTBBrep.ConvertOrganicSubDMeshToBrep(polygonalMesh, null, blendScale, out resultingBrep);


                            break;
                        }

                    case IwMTNConversionType.MechanicalSubDMesh:
                        {
                            IwQuadMeshToNurbs quadMTBBrep = new IwQuadMeshToNurbs();
                            quadMTBBrep.CleanUpAngle = cleanupAngle;
                            quadMTBBrep.ConvertMechanicalSubDMeshToBrep(polygonalMesh, blendScale, out resultingBrep);

                            break;

                        }

                    case IwMTNConversionType.MechanicalTriangleMesh:
                        {
                            var triMTB = new MechanicalMeshSettings();
                            triMTB.CleanUpAngle = cleanupAngle;
                            break;

                        }

                    default:
                        break;

                }
            }
            finally
            {
                // The timer report sits in finally, so it runs even when a conversion throws.
                meshToNurbsTimer.ShowAndReStart(EmbeddedResourceLoader.gt(13535));
            }
        }

        /// <summary>
        /// Works like the short overload, but also copies accuracy, turning angle, knot removal,
        /// high valence removal, sewing and tangency refinement settings to the converter. It then
        /// reads back the shell and high valence vertex counts.
        /// </summary>
        public static void ConvertMeshToBrep(IwPolyBrep polygonalMesh, IwMTNConversionType conversionType, double blendScale, double cleanupAngle, double accuracy, double maxTraverseAngle,
                                             bool knotRemoval, int minNumEdges, int ringsToExpand, bool welding, int fixTangenciesRefinementLevel, out IwBrep resultingBrep,
                                             out int numberShellsProcessed, out int numberHighValenceVertices)
        {

            HiPerfTimer meshToNurbsTimer = new HiPerfTimer();
            meshToNurbsTimer.Start();
            // The out values are set before the try block, so they already hold null and zeros on
            // any path that returns before a case assigns them.
            resultingBrep = null;
            numberShellsProcessed = 0;
            numberHighValenceVertices = 0;
            try
            {
                switch (conversionType)
                {
                    case IwMTNConversionType.OrganicControlMesh:
                        {
                            IwQuadMeshToNurbs quadMTBBrep = new IwQuadMeshToNurbs();
                            quadMTBBrep.CleanUpAngle = cleanupAngle;
                            quadMTBBrep.ToleranceScaleFactor = accuracy;
                            quadMTBBrep.QualitySquareMaxEdgeTurningAngle = maxTraverseAngle;
                            quadMTBBrep.KnotRemovalForHermite = knotRemoval;
                            quadMTBBrep.HighValenceVertexRemovalMinEdgeCount = minNumEdges;
                            quadMTBBrep.HighValenceVertexRemovalExpansionRings = ringsToExpand;
                            quadMTBBrep.ShouldDoSewing = welding;
                            quadMTBBrep.FixedTangenciesRefinementLevel = fixTangenciesRefinementLevel;

                            quadMTBBrep.ConvertOrganicSubDMeshToBrep(polygonalMesh, null, blendScale, out resultingBrep);

                            numberShellsProcessed = quadMTBBrep.NumberShellsProcessed;
                            numberHighValenceVertices = quadMTBBrep.NumberHighValenceVertices;
                            break;
                        }

                    case IwMTNConversionType.MechanicalSubDMesh:
                        {
                            IwQuadMeshToNurbs quadMTBBrep = new IwQuadMeshToNurbs();
                            quadMTBBrep.CleanUpAngle = cleanupAngle;
                            quadMTBBrep.ToleranceScaleFactor = accuracy;
                            quadMTBBrep.QualitySquareMaxEdgeTurningAngle = maxTraverseAngle;
                            quadMTBBrep.KnotRemovalForHermite = knotRemoval;
                            quadMTBBrep.HighValenceVertexRemovalMinEdgeCount = minNumEdges;
                            quadMTBBrep.HighValenceVertexRemovalExpansionRings = ringsToExpand;
                            quadMTBBrep.ShouldDoSewing = welding;
                            quadMTBBrep.FixedTangenciesRefinementLevel = fixTangenciesRefinementLevel;
                            quadMTBBrep.ConvertMechanicalSubDMeshToBrep(polygonalMesh, blendScale, out resultingBrep);

                            numberShellsProcessed = quadMTBBrep.NumberShellsProcessed;
                            numberHighValenceVertices = quadMTBBrep.NumberHighValenceVertices;

                            break;

                        }

                    case IwMTNConversionType.MechanicalTriangleMesh:
                        {
                            var triMTB = new MechanicalMeshSettings();
                            triMTB.CleanUpAngle = cleanupAngle;
                            triMTB.ToleranceScaleFactor = accuracy;
                            triMTB.QualitySquareMaxEdgeTurningAngle = maxTraverseAngle;
                            triMTB.KnotRemovalForHermite = knotRemoval;
                            triMTB.HighValenceVertexRemovalMinEdgeCount = minNumEdges;
                            triMTB.HighValenceVertexRemovalExpansionRings = ringsToExpand;
                            triMTB.ShouldDoSewing = welding;
                            triMTB.FixedTangenciesRefinementLevel = fixTangenciesRefinementLevel;

                            // In this case the counts come from the settings object itself,
                            // because no conversion call is made on it.
                            numberShellsProcessed = triMTB.NumberShellsProcessed;
                            numberHighValenceVertices = triMTB.NumberHighValenceVertices;

                            break;

                        }

                    default:
                        break;

                }
            }
            finally
            {
                meshToNurbsTimer.ShowAndReStart(EmbeddedResourceLoader.gt(13535));
            }
        }

        /// <summary>
        /// Intersects the point surfaces of the composite faces on both sides of ce and its
        /// matching radial edge. ce receives the curve, the left UV curve and the left surface; the
        /// radial edge receives a reversed copy of the curve and the reversed right UV curve. When
        /// there is no radial match, it returns with maxEndPointDist 0 and changes nothing.
        /// </summary>
        public void CreateIntersectionCurveOnCompositeEdge(IwMTNCompositeEdge ce, out double maxEndPointDist)
        {

            maxEndPointDist = 0;
            var surfaceLeft = ce.GetCompositeFace().PointSurface;
            IwMTNCompositeEdge toBeAppendedCE = ce.GetMatchingRadialEdge();

            if (toBeAppendedCE == null)
            {
                return;
            }

            var surfaceRight = toBeAppendedCE.GetCompositeFace().PointSurface;

            if (surfaceLeft == null || surfaceRight == null)
            {
                IwAssert.Fails();
                return;

            }
            // The composite edge's start and end points are passed to the intersection with the
            // surfaces.
            var drawEntities = new IwTArray<IwVector3d>();

            drawEntities.Add(ce.GetStartPoint());
            drawEntities.Add(ce.GetEndPoint());


            IwBSplineCurve curve = null;
            IwBSplineCurve leftUVCurve = null;
            IwBSplineCurve rightUVCurve = null;
            double dMaxEndPointDist = 0;

            // Only composite edges made of several poly edges are intersected, with
            // BrepGeometryTolerance and a 10 degree angle. When the first call yields no curve,
            // the same call is made a second time.
            if (ce.GetFirstEdge() != ce.GetLastEdge())
            {
                surfaceLeft.PointBasedSurfaceIntersect(surfaceRight, drawEntities, BrepGeometryTolerance, IwMath.DegreesToRadians(10.0), ref curve, ref leftUVCurve, ref rightUVCurve, ref dMaxEndPointDist);


                if (curve == null)
                {
                    surfaceLeft.PointBasedSurfaceIntersect(surfaceRight, drawEntities, BrepGeometryTolerance, IwMath.DegreesToRadians(10.0), ref curve, ref leftUVCurve, ref rightUVCurve, ref dMaxEndPointDist);

                }
            }
            if (curve == null)
            {
                // An edge made of a single poly edge falls back to a degree-3 straight segment
                // between its ends, dropped onto each surface to get its UV curve.
                if (ce.GetFirstEdge() == ce.GetLastEdge())
                {


                    IwBSplineCurve.CreateLineSegment(3, ce.GetStartPoint(), ce.GetEndPoint(), out var line);

                    curve = line;
                    surfaceLeft.DropCurve(curve, BrepGeometryTolerance, out var resultLeftCurve);
                    leftUVCurve = resultLeftCurve as IwBSplineCurve;
                    surfaceRight.DropCurve(curve, BrepGeometryTolerance, out var resultRightCurve);
                    rightUVCurve = resultRightCurve as IwBSplineCurve;

                }
                else
                {
                    // A multi-edge composite that still has no curve raises an assertion and
                    // returns, leaving both composite edges untouched.
                    IwAssert.Fails();
                    return;
                }
            }

            // Only the intersection path sets dMaxEndPointDist, so the straight segment fallback
            // reports 0.
            maxEndPointDist = dMaxEndPointDist;
            ce.Curve = curve;
            ce.UVCurveOfTanSurf = leftUVCurve;
            ce.TangentSurface = surfaceLeft;


            // The radial edge gets its own copy, reversed, so the two composite edges do not share
            // one curve object and each runs in its own direction.
            curve.Copy(out var temp);
            temp.ReverseParameterization();
            rightUVCurve.ReverseParameterization();

            toBeAppendedCE.Curve = temp;
            toBeAppendedCE.UVCurveOfTanSurf = rightUVCurve;
            toBeAppendedCE.TangentSurface = surfaceRight;


        }

        /// <summary>
        /// Searches the edges leaving origVertex for one that already has a brep edgeuse and
        /// returns that edgeuse's vertex. When only the radial twin has an edgeuse, the vertex is
        /// taken from the twin's mate, which starts at origVertex. Returns the first match found,
        /// or null when no edge around the vertex has an edgeuse.
        /// </summary>
        public IwVertex GetBrepVertexFromOrigVertex(IwPolyVertex origVertex)
        {

            IwTArray<IwPolyEdge> origPEOfVertex = new IwTArray<IwPolyEdge>();
            origVertex.GetStartingPolyEdges(origPEOfVertex);

            foreach (var pe in origPEOfVertex)
            {
                var edgeuse = GetEdgeuseOfOrigPolyEdge(pe);
                if (edgeuse != null)
                {
                    return edgeuse.Vertexuse.Vertex;

                }
                if (pe.Radial != null)
                {
                    var oe = GetEdgeuseOfOrigPolyEdge(pe.Radial);
                    if (oe != null)
                    {
                        return oe.Mate.Vertexuse.Vertex;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Looks up the start from the first poly edge's start vertex and the end from the last
        /// poly edge's end vertex. Either output may be null.
        /// </summary>
        public void GetStartEndBrepVertices(IwMTNCompositeEdge ce, out IwVertex startVertex, out IwVertex endVertex)
        {
            IwPolyVertex vertex = ce.GetFirstEdge().StartVertex;
            startVertex = GetBrepVertexFromOrigVertex(vertex);
            vertex = ce.GetLastEdge().EndVertex;
            endVertex = GetBrepVertexFromOrigVertex(vertex);
        }


        /// <summary>
        /// Moves each end of ce.Curve onto an existing brep vertex when one is found. true edits
        /// the start and false edits the end. ce.Curve must be an IwBSplineCurve here, since the as
        /// cast otherwise gives null.
        /// </summary>
        public void SnapCurveToExistingVertices(IwMTNCompositeEdge ce)
        {

            if (ce.Curve == null)
                return;

            IwPolyVertex vertex = ce.GetFirstEdge().StartVertex;
            IwVertex vertexStart = GetBrepVertexFromOrigVertex(vertex);
            if (vertexStart != null)
            {
                var cs = ce.Curve as IwBSplineCurve;
                cs.EditEndPoint(vertexStart.Point, true);

            }

            vertex = ce.GetLastEdge().EndVertex;
            vertexStart = this.GetBrepVertexFromOrigVertex(vertex);
            if (vertexStart != null)
            {
                (ce.Curve as IwBSplineCurve).EditEndPoint(vertexStart.Point, false);

            }



        }


        /// <summary>
        /// Measures how far the curve's ends are from the composite edge's end points, and reports
        /// the larger distance in maxEndPointDist.
        /// </summary>
        public void SnapCurveToEndsOfComposite(IwMTNCompositeEdge ce, out double maxEndPointDist)
        {
            maxEndPointDist = 0;

            if (ce.Curve == null)
                return;


            IwVector3d startPoint = default(IwVector3d);
            ce.Curve.EvaluatePoint(ce.Curve.NaturalInterval.Min, ref startPoint);
            IwVector3d endPoint = default(IwVector3d);
            ce.Curve.EvaluatePoint(ce.Curve.NaturalInterval.Max, ref endPoint);

            var startDist = startPoint.DistanceBetween(ce.GetStartPoint());
            var endDist = endPoint.DistanceBetween(ce.GetEndPoint());
            maxEndPointDist = Math.Max(startDist, endDist);

            // The tolerance scales with coordinate size. End points whose largest coordinates are
            // 100 and 50 give 1e-12 * 151 = 1.51e-10.
            double tol = 1e-12 * (1 + startPoint.MaxDimension + endPoint.MaxDimension);
            if (maxEndPointDist > tol)
            {
                // Both ends are edited and then measured again, so maxEndPointDist reports the gap
                // left after editing rather than the one before.
                var curve = ce.Curve as IwBSplineCurve;
                curve.EditEndPoint(ce.GetStartPoint(), true);
                curve.EditEndPoint(ce.GetEndPoint(), false);
                ce.Curve.EvaluatePoint(ce.Curve.NaturalInterval.Min, ref startPoint);
                ce.Curve.EvaluatePoint(ce.Curve.NaturalInterval.Max, ref endPoint);
                startDist = startPoint.DistanceBetween(ce.GetStartPoint());
                endDist = endPoint.DistanceBetween(ce.GetEndPoint());
                maxEndPointDist = Math.Max(startDist, endDist);
            }

            return;
        }

        #region internal helper fcn

        /// <summary>
        /// A vertex is constrained when the composite face on either side of the first edge has
        /// fewer than 3 original faces. A constrained vertex keeps the plain CCW vector. Otherwise
        /// the vector is rotated about the unitized start vertex normal, turning toward the middle
        /// of two measured angles. The end vertex case works from the last edge's radial and
        /// negates the result.
        /// </summary>
        public void CalculateOptimalTanVectors(IwTArray<IwPolyEdge> polyEdges, bool useStartVertex, out IwVector3d optimalVector)
        {
            var isConstrainedVertex = false;

            // The first edge is assumed to belong to a composite edge whose face is set, because
            // both are dereferenced without checks.
            var fistEdgeOfVertex = polyEdges.FirstElement;
            if (ExtensionMethodsMeshToNurbs.GetMTNCompositeEdge(fistEdgeOfVertex).GetCompositeFace().GetOriginalFaceCount() < 3)
            {
                isConstrainedVertex = true;
            }
            var opposite = fistEdgeOfVertex.Radial;
            if (opposite != null)
            {
                if (ExtensionMethodsMeshToNurbs.GetMTNCompositeEdge(opposite).GetCompositeFace().GetOriginalFaceCount() < 3)
                {
                    isConstrainedVertex = true;
                }
            }

            IwPolyVertex startVertex = polyEdges.FirstElement.StartVertex;
            IwPolyVertex endVertex = polyEdges.LastElement.EndVertex;

            if (startVertex == endVertex)
            {
                if (useStartVertex)
                {
                    IwPolyEdge CCWEdge = polyEdges.FirstElement;
                    optimalVector = CCWEdge.CCWVector;
                }
                else
                {
                    IwPolyEdge CCWEdge = polyEdges.LastElement;
                    optimalVector = CCWEdge.CCWVector;
                }
            }

            optimalVector = new IwVector3d(0, 0, 0);
            if (useStartVertex)
            {
                IwPolyEdge fistEdgeOfVertex2 = polyEdges.FirstElement;
                optimalVector = fistEdgeOfVertex2.CCWVector;

                if (!isConstrainedVertex)
                {
                    IwVector3d ccwVector = ExtensionMethodsMeshToNurbs.Attr(fistEdgeOfVertex2).startVertexNormal;
                    ccwVector.Unitize();

                    double using_start_vert_offset = fistEdgeOfVertex2.CalculatePositiveCCWAngleDeg(ccwVector);

                    // 90 degrees stands in for the opposite angle when the edge has no radial
                    // twin.
                    double using_opposite_vert_offset = 90.0;
                    if (fistEdgeOfVertex2.Radial != null)
                    {
                        using_opposite_vert_offset = fistEdgeOfVertex2.Radial.CCWPolyEdge.CalculatePositiveCCWAngleDeg(ccwVector);
                    }

                    // The rotation is half the distance to the middle angle, capped at 20 degrees,
                    // and happens only when the smaller angle is under 60. Angles of 30 and 90
                    // give a middle of 60 and a rotation of 15 degrees. Angles of 10 and 170 give
                    // a middle of 90, and the rotation of 40 is capped to 20.
                    if (using_start_vert_offset < 60 && using_opposite_vert_offset > using_start_vert_offset)
                    {

                        double middlevector = (using_start_vert_offset + using_opposite_vert_offset) / 2.0;
                        double rot_angle = Math.Min(20, (middlevector - using_start_vert_offset) / 2.0);
                        IwAxis2Placement axisRotation = new IwAxis2Placement(false);
                        axisRotation.RotateAboutAxisDegrees(-rot_angle, ccwVector);

                        optimalVector = axisRotation.TransformVector(optimalVector);
                    }
                    else if (using_opposite_vert_offset < 60 && using_start_vert_offset > using_opposite_vert_offset)
                    {
                        double middlevector = (using_start_vert_offset + using_opposite_vert_offset) / 2.0;
                        double rot_angle = Math.Min(20, (middlevector - using_opposite_vert_offset) / 2.0);

                        IwAxis2Placement axisRotation = new IwAxis2Placement(false);
                        axisRotation.RotateAboutAxisDegrees(rot_angle, ccwVector);

                        optimalVector = axisRotation.TransformVector(optimalVector);
                    }

                }
            }
            else
            {

                IwPolyEdge ccwEdgeOfVertex = polyEdges.LastElement;
                optimalVector = ccwEdgeOfVertex.CCWVector;

                // Without a radial twin the end vector stays the last edge's CCW vector, with no
                // rotation and no negation.
                if (ccwEdgeOfVertex.Radial == null)
                    return;

                if (!isConstrainedVertex)
                {
                    IwPolyEdge fistEdgeOfVertex2 = ccwEdgeOfVertex.Radial;
                    optimalVector = fistEdgeOfVertex2.CCWVector;

                    // On the end side the normal is read from the radial twin's CCW neighbour, not
                    // from the twin itself.
                    IwVector3d ccwVector = ExtensionMethodsMeshToNurbs.Attr(fistEdgeOfVertex2.CCWPolyEdge).startVertexNormal;
                    ccwVector.Unitize();

                    double using_start_vert_offset = fistEdgeOfVertex2.CalculatePositiveCCWAngleDeg(ccwVector);

                    double using_opposite_vert_offset = 90.0;
                    if (fistEdgeOfVertex2.Radial != null)
                    {
                        using_opposite_vert_offset = fistEdgeOfVertex2.Radial.CCWPolyEdge.CalculatePositiveCCWAngleDeg(ccwVector);
                    }
                    if (using_start_vert_offset < 60 && using_opposite_vert_offset > using_start_vert_offset)
                    {

                        double middlevector = (using_start_vert_offset + using_opposite_vert_offset) / 2.0;
                        double rot_angle = Math.Min(20, (middlevector - using_start_vert_offset) / 2.0);
                        IwAxis2Placement axisRotation = new IwAxis2Placement(false);
                        axisRotation.RotateAboutAxisDegrees(-rot_angle, ccwVector);

                        optimalVector = axisRotation.TransformVector(optimalVector);
                    }
                    else if (using_opposite_vert_offset < 60 && using_start_vert_offset > using_opposite_vert_offset)
                    {
                        double middlevector = (using_start_vert_offset + using_opposite_vert_offset) / 2.0;
                        double rot_angle = Math.Min(20, (middlevector - using_opposite_vert_offset) / 2.0);

                        IwAxis2Placement axisRotation = new IwAxis2Placement(false);
                        axisRotation.RotateAboutAxisDegrees(rot_angle, ccwVector);

                        optimalVector = axisRotation.TransformVector(optimalVector);
                    }


                    // Only the unconstrained end vector is negated; the constrained case returns
                    // the last edge's CCW vector as it is.
                    optimalVector = -optimalVector;
                }

            }



        }

      

        #endregion

        #endregion


    }
}
