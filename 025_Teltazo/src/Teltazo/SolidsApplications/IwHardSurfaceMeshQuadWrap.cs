/*
 * Converts a polygonal hard-surface mesh into a quad retopology mesh. Feature edges are found
 * first, by dihedral angle and material change, and kept as visible flags on edges and vertices.
 * The faces are then split into composite faces bounded by those visible edges, and a curve is
 * fitted along each composite edge. Composite faces that match a plane, a linear sweep or a ruled
 * surface get that surface and are trimmed into FinalBrep; every other composite face gets a
 * boundary polygon sampled at QuadSize and is paved with quads. The steps share m_retopoMesh, the
 * visibility and mark flags, and the composite faces stored in the base class, so they must run in
 * the order ConvertHardSurfaceMeshToQuadWrap calls them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Teltazo.SolidsSharp.Attribute;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.CSGMesh;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Extrema;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Mesh.Messages;
using Teltazo.SolidsSharp.MeshOperations;
using Teltazo.SolidsSharp.Messages;
using Teltazo.SolidsSharp.Messages.Base;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;

using Teltazo.SolidsSharp;

namespace Teltazo.SolidsApplications
{
    /// <summary>
    /// Builds on IwMeshToNurbs, whose composite faces, QuadSize, BrepGeometryTolerance, OrigMesh
    /// and FinalBrep every method below reads or writes.
    /// </summary>
    public class IwHardSurfaceMeshQuadWrap : IwMeshToNurbs
    {
        /// <summary>
        /// The polygon brep being built. BuildReTopoFaces fills it with one boundary face per
        /// composite face, and PaveReTopoFaces then swaps in a new brep that holds the paved quads.
        /// </summary>
        IwPolyBrep m_retopoMesh;
        public IwHardSurfaceMeshQuadWrap()
        {
        }
        /// <summary>
        /// quadSizePercentage is a percent, not a fraction. The out brep is assigned twice: once as
        /// soon as it exists, and again at the end, because paving puts a different brep into
        /// m_retopoMesh.
        /// </summary>
        public void ConvertHardSurfaceMeshToQuadWrap(IwPolyBrep polygonalMesh, double quadSizePercentage, out IwPolyBrep retopoMesh)
        {
            // Stored as a fraction, so an input of 2.5 becomes 0.025.
            QuadSizePercentage = quadSizePercentage / 100.0;

            SetupMesh(polygonalMesh, false);

            // The retopo brep uses a tolerance one hundredth of the geometry tolerance; for
            // example 0.001 becomes 0.00001.
            m_retopoMesh = new IwPolyBrep(BrepGeometryTolerance / 100.0);
            retopoMesh = m_retopoMesh;

            AlwaysApproximateSurface = false;
            ProcessingTriangles = true;
            NumFaceExpansionRings = 0;
            IwTArray<IwPolyEdge> edgesFound = new IwTArray<IwPolyEdge>();
            // Collects feature edges from the dihedral angle limit EdgeDetectionFaceAngle and a
            // planarity limit of .01 degrees. Material boundaries are always reported, whatever
            // their angle.
            InputEdgesDetectionByFaceAngleAndPlanarity(polygonalMesh, EdgeDetectionFaceAngle, .01, edgesFound);
            HashSet<IwPolyEdge> detectedEdges = new HashSet<IwPolyEdge>();
            // Both halves of each found edge go into the set, so later membership tests work from
            // either face's side of the edge.
            foreach (IwPolyEdge pe in edgesFound)
            {
                bool isAdded = detectedEdges.Add(pe);
                if (pe.Radial != null)
                {
                    bool isAdded2 = detectedEdges.Add(pe.Radial);
                }
            }

            IwTArray<IwPolyVertex> allPolyVerts = new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyVertex> polyVertices = polygonalMesh.GetPolyVertices();
            IwTArray<IwPolyEdge> peArray = new IwTArray<IwPolyEdge>();
            // A vertex becomes visible, which marks it as a corner that stops composite-edge
            // tracing, when more than two feature edges meet there. A manifold edge is counted
            // only through the half that starts at the vertex, so each full edge counts once. A
            // vertex in the middle of a straight crease counts 2 and stays hidden; a box corner
            // counts 3 and becomes visible.
            foreach (IwPolyVertex vert in polyVertices)
            {
                vert.GetPolyEdges(peArray);
                int numDetected = 0;
                foreach (IwPolyEdge pe in peArray)
                {
                    if (detectedEdges.Contains(pe))
                    {
                        if (!pe.IsManifold() || pe.StartVertex == vert)
                        {
                            numDetected++;
                        }
                    }
                }
                if (numDetected > 2)
                {
                    vert.IsVisible = true;
                }
                else
                {
                    vert.IsVisible = false;
                }
            }
            IwTArray<IwPolyEdge> polyEdges = polygonalMesh.GetPolyEdges();
            // Only non-feature edges are changed here; feature edges keep whatever visibility they
            // already had.
            foreach (IwPolyEdge pe in polyEdges)
            {
                if (!detectedEdges.Contains(pe))
                {
                    pe.IsVisible = false;
                }
            }

            bool hasCulledAny = false;
            IwTArray<IwPolyEdge> visiblePolyEdges = new IwTArray<IwPolyEdge>();
            // Snapshot of the visible edges taken before pruning; the IsVisible test inside the
            // loop skips any edge that pruning has hidden since.
            foreach (IwPolyEdge pe in polyEdges)
            {
                if (pe.IsVisible)
                {
                    visiblePolyEdges.Add(pe);
                }
            }
            while (!hasCulledAny)
            {
                hasCulledAny = true;
                // Each still-visible edge offers its start vertex to TestAndRemoveStrutEdge, which
                // hides feature chains that end without reaching a corner or the open border.
                foreach (IwPolyEdge pe in visiblePolyEdges)
                {
                    if (pe.IsVisible)
                    {
                        TestAndRemoveStrutEdge(pe.StartVertex);
                    }
                }
            }

            // OrigMesh must be set before BuildAllCompositeFacesForShells, which reads its faces.
            OrigMesh = polygonalMesh;

            // Order matters: composite faces depend on the visibility flags, curves depend on the
            // composite edges, BuildBrepFaces needs both surfaces and curves, BuildReTopoFaces
            // samples the curves, and paving needs the retopo faces.
            BuildAllCompositeFacesForShells();
            RebuildCompositeEdgesAndCurves();
            CreateAnalyticSurfaces();
            BuildBrepFaces();
            BuildReTopoFaces();
            PaveReTopoFaces();

            // Assigned again because PaveReTopoFaces replaces m_retopoMesh with the sewn paving
            // brep.
            retopoMesh = m_retopoMesh;
        }
        /// <summary>
        /// Prunes a dangling chain by recursion. When the vertex has exactly one visible outgoing
        /// edge, that edge, its radial and the vertex are hidden, and the walk moves on to the
        /// edge's far end. For a tip A on a chain A-B-C joined to a corner: A-B is hidden, then at
        /// B only B-C is still visible, so it is hidden too, and so on until a vertex has zero or
        /// at least two visible edges. The recursion depth equals the chain length.
        /// </summary>
        public void TestAndRemoveStrutEdge(IwPolyVertex vertex)
        {
            IwTArray<IwPolyEdge> edgesOfVertex = new IwTArray<IwPolyEdge>();

            // Vertices on an open border are never pruned, so chains that run into the border
            // survive.
            if (vertex.IsLaminaVertex())
            {
                return;
            }
            vertex.GetStartingPolyEdges(edgesOfVertex);
            int numVisibleEdges = 0;
            IwPolyEdge visibleEdge = null;

            foreach (IwPolyEdge pe in edgesOfVertex)
            {
                if (pe.IsVisible)
                {
                    visibleEdge = pe;
                    numVisibleEdges++;
                }
            }

            // A count of exactly one guarantees that visibleEdge was set by the loop above.
            if (numVisibleEdges == 1)
            {
                vertex.IsVisible = false;
                visibleEdge.IsVisible = false;
                // The radial is hidden as well, so the next vertex no longer sees this edge as one
                // of its own visible outgoing edges.
                visibleEdge.Radial.IsVisible = false;
                TestAndRemoveStrutEdge(visibleEdge.EndVertex);
            }
        }
        /// <summary>
        /// Finds a composite face's boundary polygon through the first retopo edge of its first
        /// composite edge, since BuildReTopoFaces puts every retopo edge of a face into that face.
        /// Returns null when the face has no composite edges or the first one has no retopo edges.
        /// </summary>
        public IwPolyFace GetReTopoFaceOfCF(IwMTNCompositeFace cf)
        {
            if (cf.compositeEdges != null)
            {
                if (cf.compositeEdges.Size > 0)
                {
                    if (cf.compositeEdges[0].ReTopoEdges.Size > 0)
                    {
                        return cf.compositeEdges[0].ReTopoEdges[0].PolyFace;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Builds the final quad mesh. Boundary faces of composite faces that already have an
        /// analytic surface are deleted. Each remaining face is paved into a temporary brep, large
        /// or multi-loop leftovers are dropped, the patches are sewn, and the result becomes
        /// m_retopoMesh.
        /// </summary>
        public void PaveReTopoFaces()
        {
            IwPolyBrep temporaryPaveBrep = new IwPolyBrep(OriginalInputPolyBrep.Tolerance);
            IwTArray<IwMTNCompositeFace> workFaces = GetCompositeFaces();
            if (workFaces.Size == 0)
            {
                return;
            }
            // Composite faces that have a surface are covered by FinalBrep, so their boundary
            // polygon is removed from the retopo brep.
            foreach (IwMTNCompositeFace cf in workFaces)
            {
                IwPolyFace reTopoFaceOfCf = GetReTopoFaceOfCF(cf);
                if (cf.Surface != null)
                {
                    reTopoFaceOfCf.PolyBrep.DeletePolyFace(reTopoFaceOfCf);
                }
            }

            IwTArray<IwVector3d> vertsToAdd = new IwTArray<IwVector3d>();
            IwTArray<IwPolyEdge> polyEdges = m_retopoMesh.GetPolyEdges();
            IwTArray<IwPolyVertex> polyVertices = m_retopoMesh.GetPolyVertices();
            // Every edge and vertex still in the retopo brep is set to IsFrozen before any paving
            // reads from it.
            foreach (IwPolyEdge edge in polyEdges)
            {
                edge.IsFrozen = true;
            }
            foreach (IwPolyVertex vert in polyVertices)
            {
                vert.IsFrozen = true;
            }

            int _mxThreads = Environment.ProcessorCount;
            int count = workFaces.Size;
            var rangePartitioner = Partitioner.Create(0, count, Math.Max(1, count / _mxThreads));

            // index is the 1-based position of the face being paved. It appears in the message
            // when paving throws, and the loop then goes on with the next face, so one failure
            // leaves only that face unpaved.
            int index = 0;
            foreach (IwMTNCompositeFace cFace in workFaces)
            {
                ++index;
                try
                {
                    PaveCompositeFace(cFace, temporaryPaveBrep);
                }
                catch
                {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendFormat("debug message index = {0}", index);
                    IwAssert.Message(sb.ToString());
                }
                
            }

            IwTArray<IwPolyFace> toDelete = new IwTArray<IwPolyFace>();
            // Drops faces with more than five edges or more than one loop; for example a hexagon
            // is removed and a pentagon is kept.
            foreach (IwPolyFace pf in temporaryPaveBrep.GetPolyFaces())
            {
                if (pf.GetNumberOfPolyEdges() > 5 || pf.GetNumberOfLoops() > 1)
                {
                    toDelete.Add(pf);
                }
            }
            if (toDelete.Size > 0)
            {
                temporaryPaveBrep.DeletePolyFaces(toDelete);
            }
            int numFin = 0;
            int numSlivers = 0;
            // Sews the separately paved patches together along their shared boundaries at the brep
            // tolerance; the fin and sliver counts are not used.
            temporaryPaveBrep.Sew(temporaryPaveBrep.Tolerance, true, false, false, ref numFin, ref numSlivers);

            m_retopoMesh = temporaryPaveBrep;
        }
        /// <summary>
        /// Paves one composite face without a surface. Its original triangles are copied into a
        /// throwaway brep and turned into an IwMesh, which is the surface the quads are projected
        /// onto. Its boundary polygon from m_retopoMesh is then filled, and the result is appended
        /// to the shared allPavedBrep.
        /// </summary>
        public void PaveCompositeFace(IwMTNCompositeFace cf, IwPolyBrep allPavedBrep)
        {
            // Faces with an analytic surface are skipped; they are already represented in
            // FinalBrep.
            if (cf.Surface != null)
            {
                return;
            }

            using (IwPolyBrep subDFace = new IwPolyBrep(OriginalInputPolyBrep.Tolerance))
            {
                bool bCheckGeomPara = false;
                // Copies only the original faces of this composite, so the projection mesh is
                // limited to this patch.
                subDFace.CopyFacesFrom(OriginalInputPolyBrep, cf.FacesOfComposite, bCheckGeomPara, false, null, null, false, false);
                bool bDeleteShellsDontInVertList = false;
                bool bFindOrientedHandedness = false;
                using (IwMesh sourceMesh = subDFace.CreateMeshStructureFromPolyBrep(bDeleteShellsDontInVertList, bFindOrientedHandedness))
                {
                    IwPolyFace reTopoFaceOfCf = GetReTopoFaceOfCF(cf);

                    IwTArray<IwPolyFace> facesInMesh = new IwTArray<IwPolyFace>();
                    IwPolyBrep reTopoFaceToFill = m_retopoMesh;
                    int numberRings = 10000;
                    double maxProjectionScale = 1.0;
                    IwPolyFace faceToFill = reTopoFaceOfCf;
                    bool problemFound;
                    bool growingBoundaryProblem;
                    IwPolyBrep pavingBrep;
                    IwTArray<IwPolyFace> origFaces;

                    QuadFillFaceWithPaving(reTopoFaceToFill, sourceMesh, numberRings, maxProjectionScale, faceToFill, out problemFound, out growingBoundaryProblem, out pavingBrep, out origFaces);

                    if (cf.Surface != null)
                    {
                        foreach (IwPolyEdge pe in pavingBrep.GetPolyEdges())
                        {
                            if (!pe.IsLamina())
                            {
                                pe.IsVisible = false;
                            }
                        }
                        foreach (IwPolyVertex pv in pavingBrep.GetPolyVertices())
                        {
                            if (!pv.IsLaminaVertex())
                            {
                                pv.IsVisible = false;
                            }
                        }
                    }

                    // A face whose paving reported a problem adds nothing to the shared brep.
                    if (problemFound)
                    {

                        return;
                    }
                    // The lock serialises the copy into the shared brep when this method runs on
                    // several threads at once.
                    lock(allPavedBrep)
                    {
                    allPavedBrep.CopyFacesFrom(pavingBrep, pavingBrep.GetPolyFaces(), true, true, null, null, false, false);
                    }

                    // The paving brep is released once its faces have been copied out.
                    pavingBrep.Dispose();
                }
            }
        }
        /// <summary>
        /// Fills one polygon face with quads projected onto mesh. The target quad edge length is
        /// the mean length of the face's boundary edges. The face is copied into a new pavingBrep,
        /// paved by IwQuadTessHardSurface and then smoothed. If paving throws, problemFound is set
        /// and pavingBrep is null; callers must check problemFound before using it.
        /// </summary>
        public static void QuadFillFaceWithPaving(IwPolyBrep polyBrep, IwMesh mesh, int numberRings, double maxProjectionScale, IwPolyFace faceToFill, out bool problemFound, out bool growingBoundaryProblem, out IwPolyBrep pavingBrep, out IwTArray<IwPolyFace> origFaces)
        {
            IwVector3d cpOut = default(IwVector3d);
            IwVector3d uvOut = default(IwVector3d);
            bool stat = mesh.CanGetClosestPointOnMeshWithRadius(IwVector3d.Zero, 10.0, 1e-12, ref cpOut, ref uvOut);
            problemFound = false;
            growingBoundaryProblem = false;

            pavingBrep = null;
            origFaces = new IwTArray<IwPolyFace>();

            IwTArray<IwPolyEdge> peArray = new IwTArray<IwPolyEdge>();

            int numEdgeLengthSamples = 0;
            double edgeLength = 0.0;
            // The face's material id is kept so the cleanup step can give it to the new quads.
            int faceMaterialId = faceToFill.MaterialID;

            IwTArray<double> edgeLengths = new IwTArray<double>();

            faceToFill.GetPolyEdges(peArray);
            // Mean boundary edge length; for example edges 2, 2, 3 and 3 give 2.5. A face with no
            // edges would give 0/0, which is NaN for doubles.
            foreach (IwPolyEdge pe in peArray)
            {
                double length = pe.Length();
                edgeLength += length;
                edgeLengths.Add(length);
                numEdgeLengthSamples++;
            }
            edgeLength /= numEdgeLengthSamples;

            IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
            faces.Add(faceToFill);

            pavingBrep = new IwPolyBrep(polyBrep.Tolerance);

            // The cache is keyed by source objects. Indexing it with faceToFill below throws
            // KeyNotFoundException if that face is not a key.
            Dictionary<object, object> copiedAttributeCache = new Dictionary<object, object>();
            pavingBrep.CopyFacesFrom(polyBrep, faces, true, true, null, copiedAttributeCache, false, false);

            IwExtent3d bbox = new IwExtent3d();
            pavingBrep.CalculateBoundingBox(ref bbox);
            bbox.ExpandRelative(.2);

            object pFnd = copiedAttributeCache[faceToFill];
            // Any exception from paving counts as a problem: the half-built brep is disposed, null
            // is returned, and a second exception during disposal only produces a message.
            try
            {
                IwQuadTessHardSurface meshOp = new IwQuadTessHardSurface(mesh, numberRings, edgeLength, 180); // obvious 180 as we filled the face to create triangles got all edges around now.
                meshOp.PaveFacesOnMeshWithQuads(pavingBrep, ref problemFound, ref growingBoundaryProblem);
            }
            catch
            {
                problemFound = true;
                try
                {
                    pavingBrep.Dispose();
                }
                catch
                {
                    IwAssert.Message("quadtessretry");
                }
                pavingBrep = null;
                return;
            }
            // A growing-boundary problem returns the brep as paved, without the face deletion and
            // smoothing below.
            if (growingBoundaryProblem)
            {
                return;
            }

            // After a problem that is not a growing-boundary problem, faces with more than six
            // edges are removed before smoothing; a heptagon goes, a hexagon stays.
            if (problemFound)
            {
                IwTArray<IwPolyFace> pavingFaces = pavingBrep.GetPolyFaces();
                IwTArray<IwPolyFace> toDelete = new IwTArray<IwPolyFace>();
                foreach (IwPolyFace pf in pavingFaces)
                {
                    if (pf.GetNumberOfPolyEdges() > 6)
                    {
                        toDelete.Add(pf);
                    }
                }
                if (toDelete.Size > 0)
                {
                    pavingBrep.DeletePolyFaces(toDelete);
                }
            }

            // Smoothing and cleanup use the source mesh, the projection scale and the same target
            // edge length that drove the paving.
            IwQuadWrapWithOccTree.PostProcessSmoothingAndCleanup(pavingBrep, mesh, maxProjectionScale, edgeLength, faceMaterialId);
        }




        /// <summary>
        /// Builds one polygon face in m_retopoMesh per composite face, with one loop for each entry
        /// of compositeEdgeLoops. A composite edge whose radial neighbour was already sampled
        /// reuses that neighbour's retopo edges in reverse and glues to them. Otherwise its curve
        /// is sampled about every QuadSize, with extra points where the tangent turns sharply.
        /// Composite face order decides which side of a shared edge samples the curve.
        /// </summary>
        public void BuildReTopoFaces()
        {
            IwTArray<IwMTNCompositeFace> cFaces = GetCompositeFaces();
            IwTArray<IwVector3d> tempReFaceCornerVerts = new IwTArray<IwVector3d>();
            IwVector3d point0 = default(IwVector3d), point1 = default(IwVector3d), tangent0 = default(IwVector3d), tangent1 = default(IwVector3d);
            IwTArray<double> curveParams = new IwTArray<double>();
            foreach (IwMTNCompositeFace cf  in cFaces)
            {
                IwPolyFace reTopoFace = new IwPolyFace(m_retopoMesh.Tolerance, m_retopoMesh);
                int firstEdgeInLoop = 0;
                // compositeEdgeLoops holds the number of composite edges in each loop, and
                // firstEdgeInLoop is the running offset into compositeEdges. For loops {4, 2},
                // edges 0 to 3 form the first loop and edges 4 and 5 the second.
                foreach (int numInLoop in cf.compositeEdgeLoops)
                {
                    IwPolyLoop tempLoop;
                    reTopoFace.StartEdgeLoop(out tempLoop);
                    IwVector3d firstPoint = IwVector3d.Zero;
                    IwPolyVertex firstVert = null;
                    IwPolyVertex lastVert = null;
                    for (int i = firstEdgeInLoop; i < firstEdgeInLoop + numInLoop; i++)
                    {
                        IwMTNCompositeEdge ce = cf.compositeEdges[i];
                        IwMTNCompositeEdge ce2 = ce.GetRadialCompositeEdge();
                        if (ce2 != null)
                        {
                            // When the neighbour across this composite edge already has retopo
                            // edges, they are walked from the last to the first, and each is added
                            // with its end and start swapped. This makes both faces share the same
                            // vertices, and GlueSimple then pairs each new edge with its source as
                            // radials.
                            if (ce2.ReTopoEdges.Size > 0)
                            {
                                IwTArray<IwPolyEdge> radialEdges = new IwTArray<IwPolyEdge>(ce2.ReTopoEdges);

                                radialEdges.ReverseArray();

                                int j2 = 0;
                                while (j2 < radialEdges.Size)
                                {
                                    IwPolyEdge radialPe = radialEdges[j2];
                                    IwPolyEdge peAdded = null;
                                    IwPolyVertex pv = null;
                                    tempLoop.AddEdge(m_retopoMesh.Tolerance, radialPe.EndPoint, radialPe.StartPoint, radialPe.EndVertex, radialPe.StartVertex, m_retopoMesh, ref peAdded, ref firstPoint, pv, ref lastVert);
                                    ce.ReTopoEdges.Add(peAdded);
                                    if (firstVert == null)
                                    {
                                        firstVert = peAdded.StartVertex;
                                    }
                                    m_retopoMesh.GlueSimple(radialPe, peAdded);
                                    j2++;
                                }
                                // The curve sampling below is skipped for edges that were reused.
                                continue;
                            }
                        }
                        IwCurve curve = ce.Curve;
                        // The number of segments is the curve length divided by QuadSize,
                        // truncated. A curve shorter than QuadSize gives 0 segments, so only its
                        // two end points are used.
                        int maxNumPoint = (int)(curve.ApproximateLength(100) / QuadSize);
                        IwExtent1d extent1D = curve.NaturalInterval;
                        // Asks for maxNumPoint + 1 parameters. For example, a curve of approximate
                        // length 10 with QuadSize 3 gives maxNumPoint 3 and four parameters, that
                        // is, three spans.
                        curve.EquallySpacedPoints(extent1D.Min, extent1D.Max, maxNumPoint + 1, BrepGeometryTolerance * 10, null, curveParams);
                        // Samples are collected again for each composite edge.
                        tempReFaceCornerVerts.ReSet();
                        // For each span the tangent turn between its ends decides how many points
                        // are inserted: none up to 30 degrees, the midpoint below 60, the thirds
                        // below 90, and the quarters at 90 or more. A span that turns 75 degrees
                        // therefore becomes three retopo edges.
                        for (int j = 1; j < curveParams.Size; j++)
                        {
                            double param0 = curveParams[j - 1];
                            double param1 = curveParams[j];
                            curve.Evaluate1st(param0, true, ref point0, ref tangent0);
                            curve.Evaluate1st(param1, true, ref point1, ref tangent1);
                            // The start of the curve is added once, by the first span; after that
                            // each span adds only its inserted points and its end.
                            if (j == 1)
                            {
                                tempReFaceCornerVerts.Add(point0);
                            }

                            double angle = tangent0.AngleBetweenInDegrees(tangent1);
                            if (angle > 30)
                            {
                                if (angle < 60)
                                {
                                    curve.EvaluatePoint((param0 + param1) / 2, ref point0);
                                    tempReFaceCornerVerts.Add(point0);
                                }
                                else if (angle < 90)
                                {
                                    double deltaParam = param1 - param0;
                                    curve.EvaluatePoint(param0 + deltaParam / 3, ref point0);
                                    tempReFaceCornerVerts.Add(point0);
                                    curve.EvaluatePoint(param0 + 2 * deltaParam / 3, ref point0);
                                    tempReFaceCornerVerts.Add(point0);
                                }
                                else
                                {
                                    double deltaParam = param1 - param0;
                                    curve.EvaluatePoint(param0 + deltaParam / 4, ref point0);
                                    tempReFaceCornerVerts.Add(point0);
                                    curve.EvaluatePoint(param0 + 2 * deltaParam / 4, ref point0);
                                    tempReFaceCornerVerts.Add(point0);
                                    curve.EvaluatePoint(param0 + 3 * deltaParam / 4, ref point0);
                                    tempReFaceCornerVerts.Add(point0);
                                }
                            }
                            tempReFaceCornerVerts.Add(point1);
                        }

                        // Edges are added pairwise, from firstPoint to each later sample.
                        // firstPoint and lastVert are passed by ref, along with the mesh and the
                        // output edge, so that consecutive calls chain; n samples give n - 1
                        // edges, and a curve with 0 segments gives a single edge.
                        firstPoint = tempReFaceCornerVerts.FirstElement;

                        int numPoints = 1;
                        while (numPoints < tempReFaceCornerVerts.Size)
                        {
                            IwPolyEdge peAdded = null;
                            IwPolyVertex pv = null;
                            tempLoop.AddEdge(m_retopoMesh.Tolerance, firstPoint, tempReFaceCornerVerts[numPoints], lastVert, pv, m_retopoMesh, ref peAdded, ref firstPoint, pv, ref lastVert);
                            ce.ReTopoEdges.Add(peAdded);
                            if (firstVert == null)
                            {
                                firstVert = peAdded.StartVertex;
                            }
                            numPoints++;
                        }
                    }
                    // firstVert comes from the first edge this loop added, and FinishEdgeLoop
                    // closes the loop at its point. Each loop must therefore add at least one
                    // edge, or firstVert is null here.
                    firstEdgeInLoop += numInLoop;
                    tempLoop.FinishEdgeLoop(m_retopoMesh, firstVert.Point);
                }
            }
            // All edges of the retopo brep receive an edge weight of 100 through EdgeSubDAttr,
            // including edges added for earlier composite faces.
            IwTArray<IwPolyEdge> polyEdges = m_retopoMesh.GetPolyEdges();
            foreach (IwPolyEdge pe in polyEdges)
            {
                EdgeSubDAttr.ApplyEdgeWeight(pe, 100);
            }
        }
        /// <summary>
        /// Splits OrigMesh into composite faces. Each face not yet in a composite seeds a new one,
        /// grown across hidden edges, so visible edges become the borders between composite faces.
        /// </summary>
        public void BuildAllCompositeFacesForShells()
        {
            IwTArray<IwPolyFace> workFaces = new IwTArray<IwPolyFace>();

            OrigMesh.GetPolyFaces(workFaces);
            int numFaces = workFaces.Size;
            for (int i = 0; i < numFaces; i++)
            {
                IwPolyFace pf = workFaces[i];
                if (IsFaceInComposite(pf))
                {
                    continue;
                }
                IwMTNCompositeFace cf = new IwMTNCompositeFace(this);
                GrowSubDQuadsByFaceCollecting(cf, pf);
            }

            IwTArray<IwMTNCompositeFace> list = new IwTArray<IwMTNCompositeFace>();
            GetCompositeFaces(list);
        }
        /// <summary>
        /// Flood fill from startFace across edges that are not visible, going to the face on the
        /// radial side. Faces are marked when queued, so each face is collected once. Visible
        /// edges, open borders (no radial) and radials without a face stop the fill. The collected
        /// faces replace the composite's previous contents.
        /// </summary>
        public void GrowSubDQuadsByFaceCollecting(IwMTNCompositeFace cf, IwPolyFace startFace)
        {
            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyFace> facesToAdd = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyFace> facesToReturn = new IwTArray<IwPolyFace>();
            facesToAdd.Add(startFace);
            startFace.Mark();
            IwPolyFace popedPolyFace = null;
            while (facesToAdd.Pop(ref popedPolyFace))
            {
                facesToReturn.Add(popedPolyFace);
                popedPolyFace.GetPolyEdges(polyEdges);
                foreach (IwPolyEdge pe in polyEdges)
                {
                    if (pe.IsVisible)
                    {
                        continue;
                    }
                    IwPolyEdge radialEdge = pe.Radial;
                    if (radialEdge == null)
                    {
                        continue;
                    }
                    IwPolyFace radPolyFace = radialEdge.PolyFace;
                    if (radPolyFace == null)
                    {
                        continue;
                    }
                    if (radPolyFace.IsMarked())
                    {
                        continue;
                    }
                    facesToAdd.Add(radialEdge.PolyFace);
                    radPolyFace.Mark();
                }
            }
            cf.ClearAllFacesOfComposite();
            cf.AddFacesToComposite(facesToReturn);
        }
        /// <summary>
        /// Tests whether the quad vertices of the faces fit a cone-like grid. At each vertex the
        /// four edges are walked around through their radials, and the two edge pairs that cross at
        /// the vertex are compared. If neither pair is straight within 0.01 degrees, the test
        /// fails. For each straight pair, a circle is fitted through the vertex and its neighbours
        /// in the other direction; a failed circle fit also makes the test fail.
        /// </summary>
        public bool CanCalculateBestFitCone(IwTArray<IwPolyFace> faces, out IwVector3d centerPoint, out IwVector3d cylinderAxis, out double radius, out IwExtent1d intervalAlongAxis)
        {
            centerPoint = IwVector3d.Zero;
            cylinderAxis = IwVector3d.Zero;
            radius = 0.0;
            intervalAlongAxis = new IwExtent1d();

            var myfaces = new IwHashArray<IwPolyFace>(faces);
            int numFaces = faces.Size;
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            IwMatrix m = new IwMatrix(3, 3);
            HashSet<IwPolyEdge> usedEdges = new HashSet<IwPolyEdge>();
            HashSet<IwPolyVertex> usedVerts = new HashSet<IwPolyVertex>();
            IwExtent3d box = new IwExtent3d();
            box.Init();

            IwTArray<IwPolyVertex> QuadVerticesOfFaces = new IwTArray<IwPolyVertex>();
            GetQuadVerticesOfFaces(faces, QuadVerticesOfFaces);
            IwTArray<IwVector3d> corners = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> axes = new IwTArray<IwVector3d>();
            int i = 0;
            while (i < QuadVerticesOfFaces.Size)
            {
                IwPolyVertex vert = QuadVerticesOfFaces[i];
                vert.GetStartingPolyEdges(edges);
                // Requires each quad vertex to have at least one starting edge and radials around
                // it, which holds for a vertex surrounded by quads.
                IwPolyEdge startPE = edges[0];
                IwPolyEdge ccwPE1 = startPE.Radial.CCWPolyEdge;
                IwPolyEdge ccwPE2 = ccwPE1.Radial.CCWPolyEdge;
                IwPolyEdge ccwPE3 = ccwPE2.Radial.CCWPolyEdge;
                IwVector3d ccw0 = startPE.CCWVector;
                IwVector3d cw1 = ccwPE2.CWVector;
                double angle0 = ccw0.AngleBetweenInDegrees(cw1);

                IwVector3d ccw1 = ccwPE1.CCWVector;
                IwVector3d cw2 = ccwPE3.CWVector;
                double angle1 = ccw1.AngleBetweenInDegrees(cw2);

                if (angle0 > 0.01)
                {
                    if (angle1 > 0.01)
                    {
                        return false;
                    }
                }
                // The first pair is straight, so the circle runs through the end points of the
                // second pair's edges and the vertex. The axis is the unit cross product of the
                // two chords, that is, the normal of the circle's plane.
                if (angle0 < 0.01)
                {
                    IwVector3d p0 = ccwPE1.EndPoint;
                    IwVector3d p1 = vert.Point;
                    IwVector3d p2 = ccwPE3.EndPoint;
                    IwVector3d n0 = (p1 - p0);
                    IwVector3d n1 = (p2 - p0);
                    n0.Unitize();
                    n1.Unitize();
                    IwVector3d axis = (n0 * n1);
                    axis.Unitize();

                    IwVector3d circleCenter = default(IwVector3d);
                    bool isCircle = false;
                    IwGeometryUtilities.CircleCenterFrom3Points3D(p0, p1, p2, ref isCircle, ref circleCenter);
                    if (isCircle)
                    {
                        corners.Add(circleCenter);
                        axes.Add(axis);
                    }
                    else
                    {
                        return false;
                    }
                }
                // Same circle fit with the roles of the two pairs swapped.
                if (angle1 < 0.01)
                {
                    IwVector3d p0 = startPE.EndPoint;
                    IwVector3d p1 = vert.Point;
                    IwVector3d p2 = ccwPE2.EndPoint;
                    IwVector3d n0 = (p1 - p0);
                    IwVector3d n1 = (p2 - p0);
                    n0.Unitize();
                    n1.Unitize();
                    IwVector3d axis = (n0 * n1);
                    axis.Unitize();

                    IwVector3d circleCenter = default(IwVector3d);
                    bool isCircle = false;
                    IwGeometryUtilities.CircleCenterFrom3Points3D(p0, p1, p2, ref isCircle, ref circleCenter);
                    if (isCircle)
                    {
                        corners.Add(circleCenter);
                        axes.Add(axis);
                    }
                    else
                    {
                        return false;
                    }
                }
                i++;
            }
            return true;
        }
        /// <summary>
        /// Searches for a cylinder. Every hidden manifold edge shared by two quads in the set adds
        /// w·d·dᵀ to a 3x3 matrix, where d is the unit edge direction and w is the angle between
        /// the two face normals in radians times the edge length. Each eigenvector of the matrix is
        /// tried as the axis. A circle is fitted around it through the used vertices, and the first
        /// axis for which every vertex lies at the radius within 10x the tolerance wins.
        /// intervalAlongAxis is the span of the vertices' parameters along that axis.
        /// </summary>
        public bool CanCalculateBestFitCylinder(IwTArray<IwPolyFace> faces, out IwVector3d centerPoint, out IwVector3d cylinderAxis, out double radius, out IwExtent1d intervalAlongAxis)
        {
            centerPoint = IwVector3d.Zero;
            cylinderAxis = IwVector3d.Zero;
            radius = 0.0;
            intervalAlongAxis = new IwExtent1d();

            var myfaces = new IwHashArray<IwPolyFace>(faces);
            int numFaces = faces.Size;
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            IwMatrix m = new IwMatrix(3, 3);
            HashSet<IwPolyEdge> usedEdges = new HashSet<IwPolyEdge>();
            HashSet<IwPolyVertex> usedVerts = new HashSet<IwPolyVertex>();
            IwExtent3d box = new IwExtent3d();
            box.Init();
            for (int i = 0; i < numFaces; i++)
            {
                if (faces[i].GetNumberOfPolyEdges() != 4)
                {
                    continue;
                }
                faces[i].GetPolyEdges(edges);
                int num = edges.Size;
                for (int j = 0; j < num; j++)
                {
                    // Each half-edge is handled once; the radial is recorded as used too, so the
                    // shared edge is not visited again from the other face.
                    IwPolyEdge pe0 = edges[j];
                    if (usedEdges.Contains(pe0))
                    {
                        continue;
                    }
                    bool isAdded = usedEdges.Add(pe0);
                    if (pe0.IsVisible)
                    {
                        continue;
                    }
                    if (pe0.IsLamina())
                    {
                        continue;
                    }
                    IwPolyEdge pe1 = pe0.Radial;
                    bool isAdded2 = usedEdges.Add(pe1);

                    // Edges whose other face lies outside the set are skipped, but their radial
                    // stays in the used set.
                    if (!myfaces.Contains(pe1.PolyFace))
                    {
                        continue;
                    }
                    IwVector3d p0 = pe0.StartPoint;
                    IwVector3d p1 = pe0.EndPoint;

                    if (!usedVerts.Contains(pe0.StartVertex))
                    {
                        bool isAdded3 = usedVerts.Add(pe0.StartVertex);
                    }
                    if (!usedVerts.Contains(pe0.EndVertex))
                    {
                        bool isAdded4 = usedVerts.Add(pe0.EndVertex);
                    }

                    box.AddPoint3d(pe0.EndPoint);
                    box.AddPoint3d(pe0.StartPoint);

                    IwVector3d diff = p1 - p0;
                    double diffLength = diff.Length();
                    diff.Unitize();
                    IwVector3d n0 = pe0.PolyFace.GetNormal();
                    IwVector3d n1 = pe0.Radial.PolyFace.GetNormal();
                    // Weight example: an edge of length 2 whose faces meet at 10 degrees gives
                    // 0.1745 × 2 ≈ 0.349, so creases between faces that turn more weigh more in
                    // the matrix.
                    double angle = IwMath.DegreesToRadians(diff.CCWAngleBetweenInDegrees(n0, n1)) * diffLength;
                    m[0][0] += angle * diff.x * diff.x;
                    m[1][0] += angle * diff.x * diff.y;
                    m[2][0] += angle * diff.x * diff.z;

                    m[0][1] += angle * diff.y * diff.x;
                    m[1][1] += angle * diff.y * diff.y;
                    m[2][1] += angle * diff.y * diff.z;

                    m[0][2] += angle * diff.z * diff.x;
                    m[1][2] += angle * diff.z * diff.y;
                    m[2][2] += angle * diff.z * diff.z;
                }
            }
            IwTArray<IwVector3d> vertices = new IwTArray<IwVector3d>();
            foreach (IwPolyVertex v in usedVerts)
            {
                vertices.Add(v.Point);
            }
            IwVector3d centerOfBox = IwVector3d.Zero;
            int numVerts = vertices.Size;
            for (int i = 0; i < numVerts; i++)
            {
                centerOfBox += vertices[i];
            }
            // The circle fit is centred near the mean of all used vertices.
            centerOfBox /= numVerts;

            double[] L = new double[3];
            IwVector3d[] V = new IwVector3d[3];
            int numComeOut = 0;
            // numComeOut is the number of eigenvectors returned; none means no axis can be tried.
            m.Compute3x3EigenVectors(ref numComeOut, L, V);
            if (numComeOut == 0)
            {
                return false;
            }
            for (int i = 0; i < numComeOut; i++)
            {
                IwVector3d axis = V[i];
                axis.Unitize();
                // BestFitCircle returns true when the fit fails; then no cylinder is found.
                if (IwGeometryUtilities.BestFitCircle(vertices, null, centerOfBox, axis, ref centerPoint, ref radius))
                {
                    return false;
                }
                // Rejects nearly flat fits: with a bounding-box diagonal of 4, any radius above 20
                // fails.
                double maxRadius = box.DiagonalVector.Length() * 5.0;
                if (radius > maxRadius)
                {
                    return false;
                }
                cylinderAxis = axis;
                IwExtent1d intervalAlongAxis2 = new IwExtent1d();
                intervalAlongAxis2.Init();
                bool problemFound = false;
                for (int j = 0; j < numVerts; j++)
                {
                    double t;
                    IwVector3d point = vertices[j];
                    IwGeometryUtilities.LineClosestPoint(centerPoint, axis, point, out t);
                    intervalAlongAxis2.AddValue(t);
                    // Every vertex must lie within 10x the geometry tolerance of the circle around
                    // the axis, at its own position along the axis.
                    if (Math.Abs(((centerPoint + t * axis).DistanceBetween(point)) - radius) > BrepGeometryTolerance * 10)
                    {
                        problemFound = true;
                    }
                }
                // Only a residual failure moves on to the next eigenvector. A failed circle fit or
                // an oversized radius ends the search for all axes.
                if (!problemFound)
                {
                    intervalAlongAxis = intervalAlongAxis2;
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Collects the half-edges on a composite face's border: open-border edges and visible
        /// manifold edges of its faces. Hidden interior edges and non-manifold edges are left out.
        /// </summary>
        public void GetEdgesOnBorderOfCompositeFace(IwMTNCompositeFace cf, IwTArray<IwPolyEdge> faceEdges)
        {
            HashSet<IwPolyFace> polyFaceHash = new HashSet<IwPolyFace>();
            foreach (IwPolyFace pf in cf.FacesOfComposite)
            {
                bool isAdded = polyFaceHash.Add(pf);
            }
            IwTArray<IwPolyEdge> thesePolyEdges = new IwTArray<IwPolyEdge>();
            foreach (IwPolyFace pf in cf.FacesOfComposite)
            {
                pf.GetPolyEdges(thesePolyEdges);
                foreach (IwPolyEdge pe in thesePolyEdges)
                {
                    if (pe.IsLamina())
                    {
                        faceEdges.Add(pe);
                        continue;
                    }
                    else if (pe.IsManifold())
                    {
                        if (pe.IsVisible)
                        {
                            faceEdges.Add(pe);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Re-traces a composite face's border into composite edges and sorts them into loops.
        /// Without forceRebuild, a face with at most four border edges keeps its current composite
        /// edges. Each border edge not yet taken by an earlier trace seeds one call to
        /// BuildSingleCompositeEdge, which marks the edges it takes in usedPolyEdges.
        /// </summary>
        public void RebuildCompositeEdges(IwMTNCompositeFace cf, bool forceRebuild)
        {
            IwTArray<IwPolyEdge> faceEdges = new IwTArray<IwPolyEdge>();
            GetEdgesOnBorderOfCompositeFace(cf, faceEdges);

            if (forceRebuild)
            {
                cf.DeleteCompositeEdges();
            }
            if (faceEdges.Size <= 4 && !forceRebuild)
            {
                return;
            }

            // The border set is how the tracer tells which edges at a vertex can continue this
            // face's border.
            HashSet<IwPolyEdge> faceEdgesBoundary = new HashSet<IwPolyEdge>();
            foreach (IwPolyEdge pe in faceEdges)
            {
                bool isAdded = faceEdgesBoundary.Add(pe);
            }
            HashSet<IwPolyEdge> usedPolyEdges = new HashSet<IwPolyEdge>();

            foreach (IwPolyEdge pe in faceEdges)
            {
                if (!usedPolyEdges.Contains(pe))
                {
                    // Any composite edge still attached to the seed is disposed before a new one
                    // is traced from it.
                    IwMTNCompositeEdge dummyCE = pe.GetMTNCompositeEdge();
                    if (dummyCE != null) dummyCE.Dispose();
                    IwMTNCompositeEdge ce = BuildSingleCompositeEdge(cf, pe, faceEdgesBoundary, usedPolyEdges);
                    if (ce != null)
                    {
                        cf.AddCompositeEdge(ce);
                    }
                }
            }
            cf.SortCompositeEdgesIntoLoops();
        }
        /// <summary>
        /// Traces one composite edge in two walks from the seed. The forward walk appends edges
        /// through end vertices, and the backward walk prepends edges through start vertices. A
        /// walk stops at a used or already-owned edge, a visible corner vertex, a junction of too
        /// many border edges, or a turn above MaxEdgeAngleDeg. done is never set, so each walk ends
        /// only through a break. The total and largest turns are recorded on the result.
        /// </summary>
        public IwMTNCompositeEdge BuildSingleCompositeEdge(IwMTNCompositeFace cf, IwPolyEdge edgeToTrace, HashSet<IwPolyEdge> boundaryEdges, HashSet<IwPolyEdge> usedEdges)
        {
            bool isLamina = edgeToTrace.IsLamina();

            IwMTNCompositeEdge ce = new IwMTNCompositeEdge(cf.MeshToNurbs);
            IwPolyEdge workEdge = edgeToTrace;
            bool done = false;
            double maxAngle = 0;
            double edgesTurningAngle = 0;
            IwTArray<IwPolyEdge> polyEdgesArray = new IwTArray<IwPolyEdge>();

            while (!done)
            {
                if (usedEdges.Contains(workEdge))
                {
                    break;
                }
                if (workEdge.GetMTNCompositeEdge() != null)
                {
                    break;
                }
                bool edgeIsAdded = usedEdges.Add(workEdge);
                // Any attribute with id 10002 found on a traced edge triggers the assert and is
                // removed.
                IwAttribute attr1 = workEdge.FindAttribute(10002);
                if (attr1 != null)
                {
                    IwAssert.Fails();
                    workEdge.RemoveAttribute(attr1);
                }

                ce.AppendEdge(workEdge);

                IwVector3d workCCWVector = workEdge.CCWVector;

                // A visible end vertex is a corner, so the composite edge ends on it.
                if (workEdge.EndVertex.IsVisible)
                {
                    break;
                }
                IwPolyEdge nextPolyEdge = null;
                workEdge.EndVertex.GetStartingPolyEdges(polyEdgesArray);
                int numBoundaryEdges = 0;
                foreach (IwPolyEdge pe in polyEdgesArray)
                {
                    if (boundaryEdges.Contains(pe))
                    {
                        numBoundaryEdges++;
                    }
                }
                // An open-border edge has no radial in the set, so one extra count makes up for it
                // in the junction test.
                if (workEdge.IsLamina())
                {
                    numBoundaryEdges++;
                }

                if (numBoundaryEdges > 2)
                {
                    break;
                }
                // Continues along the first border edge leaving the vertex that is not the way
                // back across workEdge.
                foreach (IwPolyEdge pe in polyEdgesArray)
                {
                    if (boundaryEdges.Contains(pe))
                    {
                        if (pe.Radial != workEdge)
                        {
                            nextPolyEdge = pe;
                            break;
                        }
                    }
                }
                if (nextPolyEdge == null)
                {
                    IwAssert.Fails();
                    break;
                }
                IwVector3d nextCCWVector = nextPolyEdge.CCWVector;
                // The forward walk measures turns relative to the surface through
                // ComputeEdgesAngleRelativeToSurface, while the backward walk below compares CCW
                // vectors directly.
                double turningAngle = cf.MeshToNurbs.ComputeEdgesAngleRelativeToSurface(workEdge, nextPolyEdge);
                if (turningAngle > cf.MeshToNurbs.MaxEdgeAngleDeg)
                {
                    break;
                }
                edgesTurningAngle += turningAngle;
                maxAngle = Math.Max(maxAngle, turningAngle);
                workEdge = nextPolyEdge;
            }
            workEdge = edgeToTrace;
            while (!done)
            {
                // The seed was already appended by the forward walk, so only the edges before it
                // are prepended.
                if (workEdge != edgeToTrace)
                {
                    if (usedEdges.Contains(workEdge))
                    {
                        break;
                    }
                    IwMTNCompositeEdge ce2 = workEdge.GetMTNCompositeEdge();
                    if (ce2 != null)
                    {
                        if (ce2.m_edgeList != null)
                        {
                            if (ce2.m_edgeList.Size > 0)
                            {
                                break;
                            }
                        }
                    }
                    bool edgeIsAdded = usedEdges.Add(workEdge);
                    IwAttribute attr1 = workEdge.FindAttribute(10002);
                    if (attr1 != null)
                    {
                        IwAssert.Fails();
                        workEdge.RemoveAttribute(attr1);
                    }
                    ce.PrependEdge(workEdge);
                }

                IwVector3d workCCWVector = workEdge.CCWVector;
                // If no other border edge ends at the start vertex, prevEdge stays the previous
                // edge in the face's own loop.
                IwPolyEdge prevEdge = workEdge.CWPolyEdge;
                if (workEdge.StartVertex.IsVisible)
                {
                    break;
                }

                // All edges at the vertex are counted here, not only the ones starting there,
                // which is why the limit is 4 instead of the forward walk's 2.
                workEdge.StartVertex.GetPolyEdges(polyEdgesArray);
                int numBoundaryEdges = 0;
                foreach (IwPolyEdge pe in polyEdgesArray)
                {
                    if (boundaryEdges.Contains(pe))
                    {
                        numBoundaryEdges++;
                    }
                }
                if (numBoundaryEdges > 4)
                {
                    break;
                }

                foreach (IwPolyEdge pe in polyEdgesArray)
                {
                    if (pe.EndVertex == workEdge.StartVertex)
                    {
                        if (boundaryEdges.Contains(pe))
                        {
                            if (pe.Radial != workEdge)
                            {
                                prevEdge = pe;
                                break;
                            }
                        }
                    }
                }

                IwVector3d prevCCWVector = prevEdge.CCWVector;

                double turningAngle = workCCWVector.AngleBetweenInDegrees(prevCCWVector);
                if (turningAngle > cf.MeshToNurbs.MaxEdgeAngleDeg)
                {
                    break;
                }
                edgesTurningAngle += turningAngle;
                maxAngle = Math.Max(maxAngle, turningAngle);
                workEdge = prevEdge;
            }
            ce.ShapeType = IwMTNEdgeShapeType.Unknown;
            // Only a single-edge trace whose largest turn is below zeroAngleDeg is classified as
            // Linear; longer straight chains stay Unknown.
            if (maxAngle < zeroAngleDeg)
            {
                if (ce.GetEdgeCount() == 1)
                {
                    ce.ShapeType = IwMTNEdgeShapeType.Linear;
                }
            }
            ce.EdgeTurningAngleDeg = edgesTurningAngle;
            IwMTNCompositeEdge radialCE = ce.GetRadialCompositeEdge();
            if (radialCE != null)
            {
                // For a closed loop that has a neighbour across it, the edges are replaced by the
                // radials of the neighbour's edges in reverse order. Both sides then follow the
                // same path in opposite directions.
                if (ce.GetFirstEdge().StartVertex == ce.GetLastEdge().EndVertex)
                {
                    IwTArray<IwPolyEdge> radialEdgesArray = radialCE.CloneEdges();
                    radialEdgesArray.ReverseArray();
                    for (int i = 0; i < radialEdgesArray.Size; i++)
                    {
                        radialEdgesArray[i] = radialEdgesArray[i].Radial;
                    }
                    ce.SetEdges(radialEdgesArray);
                }
            }
            return ce;
        }
        /// <summary>
        /// Rebuilds every composite face's edges one face at a time, since tracing reads and
        /// changes which edges are owned. Curves are then fitted in parallel chunks; each task
        /// writes only the curves of its own composite edges. With 100 edges and 8 processors the
        /// chunk size is 12, giving ranges [0,12) through [96,100). With fewer edges than
        /// processors, Math.Max keeps the chunk size at 1.
        /// </summary>
        public void RebuildCompositeEdgesAndCurves()
        {
            IwTArray<IwMTNCompositeFace> cFaces = GetCompositeFaces();
            IwTArray<IwMTNCompositeEdge> allEdges = new IwTArray<IwMTNCompositeEdge>();
            foreach (IwMTNCompositeFace cf in cFaces)
            {
                RebuildCompositeEdges(cf, true);
                allEdges.Append(cf.compositeEdges);
            }
            int _mxThreads = Environment.ProcessorCount;
            int count = allEdges.Size;
            if (count == 0)
            {
                return;
            }
            var rangePartitioner = Partitioner.Create(0, count, Math.Max(1, count / _mxThreads));
            ParallelLoopResult result = Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int j = range.Item1; j < range.Item2; j++)
                {
                    IwMTNCompositeEdge ce = allEdges[j];
                    BuildCompositeEdgeCurve(ce);
                }
            });
        }
        /// <summary>
        /// Returns false at the first point that cannot be dropped onto the curve within 10x the
        /// geometry tolerance; an empty list returns true.
        /// </summary>
        public bool PointsAreOnCurve(IwTArray<IwVector3d> points, IwCurve curve)
        {
            foreach (IwVector3d point in points)
            {
                double dummy0 = 0, dummy1 = 0;
                bool result = false;
                curve.DropPoint(point, BrepGeometryTolerance * 10, ref result, ref dummy0, ref dummy1);
                if (!result)
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Fits a curve to the chain of points formed by the first edge's start and every edge's
        /// end, so n edges give n + 1 points. A degree-3 straight segment is tried first. Otherwise
        /// the points are interpolated with a centripetal degree-3 B-spline and approximated as a
        /// G2 NURBS curve, first at 10x the tolerance, then with a second call at 1x the tolerance.
        /// The curve stays null only if both approximations fail.
        /// </summary>
        public void BuildCompositeEdgeCurve(IwMTNCompositeEdge ce)
        {
            IwTArray<IwPolyEdge> pea = ce.CloneEdges();
            if (pea.Size == 0)
            {
                IwAssert.Fails();
                return;
            }

            IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
            points.Add(pea[0].StartPoint);
            foreach (IwPolyEdge pe in pea)
            {
                points.Add(pe.EndPoint);
            }
            IwVector3d startPoint = points[0];
            IwVector3d endPoint = points.LastElement;
            // The straight segment is tried only when the chain's ends are apart; a closed chain
            // goes on to interpolation.
            if (endPoint.DistanceBetween(startPoint) > (1e-12))
            {
                IwBSplineCurve curve;
                IwBSplineCurve.CreateLineSegment(3, startPoint, endPoint, out curve);
                // The segment is kept only if every sample lies on it; otherwise it is disposed
                // and the fit falls through to interpolation.
                if (PointsAreOnCurve(points, curve))
                {
                    ce.Curve = curve;
                }
                else
                {
                    curve.Dispose();
                }
            }
            if (ce.Curve == null)
            {
                IwVector3d sumPoints = IwVector3d.Zero;
                IwVector3d sumNormals = IwVector3d.Zero;
                int countNaturalNormals = 0;
                for (int i = 0; i < points.Size; i++)
                {
                    sumPoints += points[i];
                    if (i >= 2)
                    {
                        IwVector3d p0 = points[i - 1] - points[i - 2];
                        IwVector3d p1 = points[i] - points[i - 1];
                        IwVector3d cross = p0 * p1;
                        if (cross.LengthSquared() > 1.0e-24)
                        {
                            cross.Unitize();
                            sumNormals += cross;
                            countNaturalNormals++;
                        }
                    }
                }
            }
            if (ce.Curve == null)
            {
                bool isClosed = false;
                IwVector3d pt0 = points[0];
                // The interpolation is closed when the chain ends within the geometry tolerance of
                // where it starts.
                if (pt0.DistanceBetween(points.LastElement) < BrepGeometryTolerance)
                {
                    isClosed = true;
                }
                IwBSplineCurve curve0;
                IwBSplineCurve.InterpolatePoints(points, null, 3, null, null, isClosed, IwCurveParameterizationType.Centripetal, out curve0);
                IwBSplineCurve approximatedCurve;
                curve0.ApproximateNURBSCurveG2(BrepGeometryTolerance * 10, 3, IwCurveParameterizationType.Unset,out approximatedCurve);
                if (approximatedCurve != null && approximatedCurve.IsClosed())
                {
                    if (!approximatedCurve.IsPeriodic())
                    {
                        IwAssert.Message("HelpMePlease");
                    }
                }
                // Second attempt with the tighter geometry tolerance and the extra parameters 0
                // and 500.
                if (approximatedCurve == null)
                {
                    double maxError;
                    curve0.ApproximateNURBSCurveG2(BrepGeometryTolerance, 3, IwCurveParameterizationType.Unset, 0, 500, out approximatedCurve, out maxError);
                }
                // The curve is assigned only when an approximation was produced.
                if (approximatedCurve != null)
                {
                    ce.Curve = approximatedCurve;
                }
                else
                {
                    IwAssert.Fails();
                }
            }

        }
        public void CreateNurbsSurfaces()
        {
            IwTArray<IwMTNCompositeFace> cFaces = GetCompositeFaces();
            IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
            foreach (IwMTNCompositeFace cf in cFaces)
            {
                if (cf.Surface == null)
                {
                    if (cf.FacesOfComposite.Size >= 10)
                    {
                        GetPointsOfFaces(cf.FacesOfComposite, points);
                    }
                }
            }

        }
        /// <summary>
        /// Looks for one direction along which the composite face is straight. With fewer than
        /// three quad vertices, the aligned edges between quad faces vote for a direction.
        /// Otherwise, at every quad vertex with four edges, the straighter of the two crossing edge
        /// pairs adds to a running direction, and every vertex must then agree with it within 1
        /// degree. possibleRuledSurface tells the caller whether a ruled surface is still worth
        /// trying when this returns false.
        /// </summary>
        public bool HasLinearDirection(IwMTNCompositeFace cf, out IwVector3d linearDirection, out bool possibleRuledSurface)
        {
            possibleRuledSurface = false;
            linearDirection = IwVector3d.Zero;
            IwTArray<IwPolyVertex> polyVerts = new IwTArray<IwPolyVertex>();
            GetQuadVerticesOfFaces(cf.FacesOfComposite, polyVerts);
            IwVector3d dominate = IwVector3d.Zero;
            // Starts huge so the first real angle replaces it; if no vertex has four starting
            // edges it stays huge and the test fails.
            double maxDeltaAngle = 1.7976931348623158e+307;

            if (polyVerts.Size < 3) // there can be only two corner verts on degenerate spherical faces... but we want those...
            {
                possibleRuledSurface = true;
                IwTArray<IwPolyFace> quadPolyFaces = new IwTArray<IwPolyFace>();
                GetQuadFaces(cf.FacesOfComposite, quadPolyFaces);
                // At least four quad faces are needed for the edge vote.
                if (quadPolyFaces.Size < 4)
                {
                    return false;
                }

                HashSet<IwPolyFace> faceHash = new HashSet<IwPolyFace>();
                foreach (IwPolyFace face in quadPolyFaces)
                {
                    bool isAdded = faceHash.Add(face);
                }

                int numNotSides = 0;
                int numSides = 0;
                IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
                foreach (IwPolyFace face in quadPolyFaces)
                {
                    face.GetPolyEdges(polyEdges);
                    bool hasManifoldNeighbor = false;
                    foreach (IwPolyEdge pe in polyEdges)
                    {
                        if (pe.IsManifold())
                        {
                            IwVector3d verEdge = pe.CCWVector;
                            IwPolyFace oppFace = pe.Radial.PolyFace;
                            if (quadPolyFaces.Contains(oppFace))
                            {
                                if (dominate.Length() <= 0)
                                {
                                    dominate = verEdge;
                                    hasManifoldNeighbor = true;
                                }
                                else
                                {
                                    // Edges pointing against the running direction are flipped
                                    // before the comparison, so opposite sides of a strip add up
                                    // instead of cancelling.
                                    if (dominate.Dot(verEdge) < 0)
                                    {
                                        verEdge = -verEdge;
                                    }
                                    if (dominate.AngleBetweenInDegrees(verEdge) < 1)
                                    {
                                        hasManifoldNeighbor = true;
                                        dominate += verEdge;
                                    }
                                }
                            }

                        }
                    }
                    if (!hasManifoldNeighbor)
                    {
                        numNotSides++;
                    }
                    else
                    {
                        numSides++;
                    }
                }
                // Faces with an aligned neighbour edge must be at least twice as many as those
                // without. For example, 6 against 3 passes and 5 against 3 fails.
                if (numSides < 2 * numNotSides)
                {
                    return false;
                }
                if (dominate.LengthSquared() < 1.0e-24)
                {
                    return false;
                }
                dominate.Unitize();
                linearDirection = dominate;
                return true;
            }

            IwTArray<IwPolyEdge> usedEdges = new IwTArray<IwPolyEdge>();
            foreach (IwPolyVertex pv in polyVerts)
            {
                pv.GetStartingPolyEdges(usedEdges);
                if (usedEdges.Size == 4)
                {
                    IwPolyEdge edge0 = usedEdges[0];
                    IwPolyEdge edge1 = edge0.Radial.CCWPolyEdge;
                    IwPolyEdge edge2 = edge1.Radial.CCWPolyEdge;
                    IwPolyEdge edge3 = edge2.Radial.CCWPolyEdge;

                    IwVector3d ccw0 = edge0.CCWVector;
                    IwVector3d ccw1 = edge1.CCWVector;
                    IwVector3d cw2 = edge2.CWVector;
                    IwVector3d cw3 = edge3.CWVector;
                    double angle0 = ccw0.AngleBetweenInDegrees(cw2);
                    double angle1 = ccw1.AngleBetweenInDegrees(cw3);
                    double angle = Math.Min(angle0, angle1);
                    maxDeltaAngle = Math.Min(maxDeltaAngle, angle);
                    // The first pair is used unless its angle is at least 100 times the second's;
                    // each chosen sum is flipped to agree with the running total before being
                    // added.
                    if (angle0 < angle1 * 100)
                    {
                        if (dominate.Length() <= 0)
                        {
                            dominate = ccw0 + cw2;
                            continue;
                        }
                        if (ccw0.Dot(dominate) < 0)
                        {
                            dominate += -(ccw0 + cw2);
                            continue;
                        }
                        dominate += ccw0 + cw2;
                    }
                    else if (angle1 < angle0 * 100)
                    {
                        if (dominate.Length() <= 0)
                        {
                            dominate = ccw1 + cw3;
                            continue;
                        }
                        if (ccw1.Dot(dominate) < 0)
                        {
                            dominate += -(ccw1 + cw3);
                            continue;
                        }
                        dominate += ccw1 + cw3;
                    }
                }
            }
            // Passes when some vertex has a crossing pair that is straight within 1 degree, since
            // this value is the smallest such angle over all vertices.
            if (maxDeltaAngle > 1.0)
            {
                return false;
            }

            possibleRuledSurface = true;
            dominate.Unitize();
            double maxCompareAngle = 0;
            // Second pass: at every four-edge quad vertex, the crossing pair closer to the found
            // direction must lie within 1 degree of it, after both pair directions are turned to
            // the same side.
            foreach (IwPolyVertex pv in polyVerts)
            {
                pv.GetStartingPolyEdges(usedEdges);
                if (usedEdges.Size == 4)
                {
                    IwPolyEdge edge0 = usedEdges[0];
                    IwPolyEdge edge1 = edge0.Radial.CCWPolyEdge;
                    IwPolyEdge edge2 = edge1.Radial.CCWPolyEdge;
                    IwPolyEdge edge3 = edge2.Radial.CCWPolyEdge;

                    IwVector3d ccw0 = edge0.CCWVector;
                    IwVector3d ccw1 = edge1.CCWVector;
                    IwVector3d cw2 = edge2.CWVector;
                    IwVector3d cw3 = edge3.CWVector;

                    IwVector3d diff0 = ccw0 + cw2;
                    IwVector3d diff1 = ccw1 + cw3;

                    diff0.Unitize();
                    diff1.Unitize();

                    if (diff0.Dot(dominate) < 0)
                    {
                        diff0 = -diff0;
                    }
                    if (diff1.Dot(dominate) < 0)
                    {
                        diff1 = -diff1;
                    }

                    double angle0 = dominate.AngleBetweenInDegrees(diff0);
                    double angle1 = dominate.AngleBetweenInDegrees(diff1);
                    if (angle0 < angle1)
                    {
                        maxCompareAngle = Math.Max(angle0, maxCompareAngle);
                    }
                    else
                    {
                        maxCompareAngle = Math.Max(angle1, maxCompareAngle);
                    }
                }
            }

            if (maxCompareAngle > 1.0)
            {
                return false;
            }

            linearDirection = dominate;
            return true;
        }
        /// <summary>
        /// Sweeps one composite edge's B-spline curve along the direction and keeps the surface
        /// only if every vertex of the face lies on it. The curve copy is moved by a placement
        /// built from −linearDirection×maxDim and then swept over 2×maxDim; for a bounding-box
        /// diagonal of 10 the sweep is 20 long. A curve that is not a B-spline gives null.
        /// </summary>
        public IwBSplineSurface CreateAndTestLinearSweep(IwMTNCompositeFace cf, IwMTNCompositeEdge ce, IwVector3d linearDirection)
        {
            IwExtent3d bounds;
            cf.CalculateBoundingBox(out bounds);
            double maxDim = bounds.DiagonalVector.Length();

            IwBSplineCurve bspCurve = ce.Curve as IwBSplineCurve;
            if (bspCurve == null)
            {
                return null;
            }
            IwAxis2Placement placement = new IwAxis2Placement(-linearDirection * maxDim);
            IwBSplineCurve applCurve = new IwBSplineCurve(bspCurve);
            applCurve.Transform(placement);

            IwBSplineSurface bspSurface;
            IwBSplineSurface.CreateLinearSweep(applCurve, linearDirection * maxDim * 2, out bspSurface);
            applCurve.Dispose();  // we done with this one...
            if (!ArePointsOnSurfaceAndTrim(cf, bspSurface))
            {
                bspSurface.Dispose();
                return null; // this bad surface...
            }
            return bspSurface;
        }
        /// <summary>
        /// Projects every vertex of the composite face onto the surface. Any projection error above
        /// 10x the geometry tolerance rejects the surface. Vertices whose projection fails are
        /// ignored. On success the surface is trimmed to the projected UV box, enlarged by 5% and
        /// clipped to the natural domain. It is also reversed in U when more vertex normals point
        /// against the surface normal than with it.
        /// </summary>
        public bool ArePointsOnSurfaceAndTrim(IwMTNCompositeFace cf, IwBSplineSurface surface)
        {
            IwTArray<IwPolyVertex> vivs = new IwTArray<IwPolyVertex>();
            GetVerticesOfFaces(cf.FacesOfComposite, vivs);

            IwExtent2d siExt = new IwExtent2d();
            siExt.Init();
            int numWithNormInSame = 0;
            int numInOpp = 0;
            double maxError = 0.0;
            foreach (IwPolyVertex piv in vivs)
            {
                IwVector3d normal = piv.ComputeAverageNormal(false);
                bool bRes = false;
                double error = 0.0;
                IwVector2d param = default(IwVector2d);

                surface.ClosestPoint(piv.Point, ref bRes, ref error, ref param);
                if (bRes)
                {
                    IwVector3d srfNormal = default(IwVector3d);
                    surface.EvaluateNormal(param, true, true, ref srfNormal);

                    if (srfNormal.Dot(normal) > 0)
                    {
                        numWithNormInSame++;
                    }
                    else
                    {
                        numInOpp++;
                    }
                    maxError = Math.Max(maxError, error);
                    siExt.AddPoint2d(param);
                    if (maxError > (10 * BrepGeometryTolerance))
                    {
                        return false;
                    }
                }
            }
            if (maxError > (10 * BrepGeometryTolerance))
            {
                return false;
            }
            siExt.ExpandRelative(.05);
            IwExtent2d naturalDomain = surface.NaturalUVDomain;
            IwExtent2d trimDomain = new IwExtent2d();
            IwExtent2d intersectExtent = siExt.Intersect(naturalDomain, ref trimDomain);
            surface.TrimWithDomain(trimDomain);
            
            if (numInOpp > numWithNormInSame)
            {
                surface.Reverse(IwSrfParamType.IwSrfParamTypeU);
            }
            return true;
        }
        /// <summary>
        /// Builds a ruled surface between two copied rails. The second rail takes the first rail's
        /// parameter interval. Closed rails are first matched by closest points (20 samples) and
        /// then knot-synchronised, and open rails are only knot-synchronised. Differing knot counts
        /// trigger the assert but the surface is still built. Every working copy is disposed before
        /// returning.
        /// </summary>
        public IwBSplineSurface CreateRuledFromOrientedCurves(IwBSplineCurve curve1, IwBSplineCurve curve2)
        {
            IwBSplineCurve covCurve1, covCurve2;
            covCurve1 = new IwBSplineCurve(curve1);
            covCurve2 = new IwBSplineCurve(curve2);
            IwTArray<IwBSplineCurve> trimmedCurves = new IwTArray<IwBSplineCurve>();
            trimmedCurves.Add(covCurve1);
            covCurve2.EditParameterization(covCurve1.NaturalInterval);
            trimmedCurves.Add(covCurve2);

            IwTArray<IwBSplineCurve> finalCurves = new IwTArray<IwBSplineCurve>();
            if (curve1.IsClosed())
            {
                IwBSplineCurve.SyncronizeByClosestPoints(trimmedCurves, 20, finalCurves);
                IwBSplineCurve.SyncronizeKnotsOfCurves(finalCurves, 1e-6, 0);
                trimmedCurves.DisposeContents();
            }
            else
            {
                IwBSplineCurve.SyncronizeKnotsOfCurves(trimmedCurves, 1e-6, 0);
                finalCurves.Append(trimmedCurves);
            }
            if (finalCurves[0].NumberNaturalKnots != finalCurves[1].NumberNaturalKnots)
            {
                IwAssert.Fails();
            }
            IwBSplineSurface bspSurface = null;
            IwBSplineSurface.CreateRuledSurfaceFromSynchCurves(finalCurves[0], finalCurves[1],
                IwSrfParamType.IwSrfParamTypeU, ref bspSurface);
            finalCurves.DisposeContents();
            return bspSurface;
        }
        /// <summary>
        /// Tries a ruled surface between two composite edges' curves and keeps it only if the
        /// face's vertices lie on it. When both edges are closed loops, the second curve is split
        /// at the point closest to the first curve's start, so both rails begin in line. It is
        /// reversed if the two start tangents point apart.
        /// </summary>
        public IwBSplineSurface CreateAndTestRuledSurface(IwMTNCompositeFace cf, IwMTNCompositeEdge ce1, IwMTNCompositeEdge ce2)
        {
            IwCurve curve1;
            ce1.Curve.Copy(out curve1);
            IwCurve curve2;
            ce2.Curve.Copy(out curve2);
            IwBSplineSurface bspSurface;

            // start by seeing if we need to split one of the curves for adjoining
            // closed geometry...
            IwBSplineCurve bspCurve1 = curve1 as IwBSplineCurve;
            // Both curves are copies, so the split, reversal and disposal below leave the
            // composite edges' own curves untouched.
            IwBSplineCurve bspCurve2 = null;
            IwVector3d point0 = default(IwVector3d);
            double closestParam;
            if (ce1.IsClosedLoop())
            {
                if (ce2.IsClosedLoop())
                {
                    bspCurve1.EvaluatePointNormalized(0, ref point0);
                    closestParam = curve2.ClosestPoint(point0);
                    IwCurve splitCurveOut = null;
                    (curve2 as IwBSplineCurve).CreateBySplitAndJoinClosed(closestParam, ref splitCurveOut);
                    curve2.Dispose();
                    bspCurve2 = splitCurveOut as IwBSplineCurve;
                    IwExtent1d naturalIntervalCurve1 = bspCurve2.NaturalInterval;
                    IwVector3d startPntCurve1 = default(IwVector3d), startTanCurve1 = default(IwVector3d), startPntCurve0 = default(IwVector3d), startTanCurve0 = default(IwVector3d);
                    bspCurve2.Evaluate1st(naturalIntervalCurve1.Min, true, ref startPntCurve1, ref startTanCurve1);
                    IwExtent1d naturalIntervalCurve0 = bspCurve1.NaturalInterval;
                    bspCurve1.Evaluate1st(naturalIntervalCurve0.Min, true, ref startPntCurve0, ref startTanCurve0);
                    double dotTestResult = startTanCurve0.Dot(startTanCurve1);
                    // A negative dot product of the start tangents means the rails run in opposite
                    // directions.
                    if (dotTestResult < 0)
                    {
                        bspCurve2.ReverseParameterization();
                    }
                    bspSurface = CreateRuledFromOrientedCurves(bspCurve1, bspCurve2);
                    bspCurve1.Dispose();
                    bspCurve2.Dispose();
                    if (!ArePointsOnSurfaceAndTrim(cf, bspSurface))
                    {
                        bspSurface.Dispose();
                        return null; // this bad surface...
                    }
                    return bspSurface;
                }
            }
            // For open edges the second rail is reversed, because two sides of one face loop are
            // traversed in opposite directions.
            bspCurve2 = curve2 as IwBSplineCurve;
            bspCurve2.ReverseParameterization();

            bspSurface = CreateRuledFromOrientedCurves(bspCurve1, bspCurve2);

            if (!ArePointsOnSurfaceAndTrim(cf, bspSurface))
            {
                bspSurface.Dispose();
                return null; // this bad surface...
            }
            return bspSurface;
        }
        /// <summary>
        /// Tries a linear sweep of each ordered composite edge first, keeping the first that fits.
        /// Failing that, when the face may be ruled, it tries rail pairs by edge count: (0,1) for
        /// two edges; (0,1), then (1,2), then (2,0) for three; and the opposite pairs (0,2), then
        /// (1,3), for four. Other counts get no ruled surface.
        /// </summary>
        public void TryToBuildRuledSurface(IwMTNCompositeFace cf)
        {
            IwTArray<IwMTNCompositeEdge> ordOut = new IwTArray<IwMTNCompositeEdge>();
            cf.GetOrderdCompositeEdges(ordOut, true);
            IwVector3d linearDirection;
            bool possibleRuled;
            if (HasLinearDirection(cf, out linearDirection, out possibleRuled))
            {
                foreach (IwMTNCompositeEdge ce in ordOut)
                {
                    IwBSplineSurface surface = CreateAndTestLinearSweep(cf, ce, linearDirection);
                    if (surface != null)
                    {
                        cf.Surface = surface;
                        break;
                    }
                }
            }
            if (cf.Surface == null && possibleRuled)
            {
                if (ordOut.Size == 2)
                {
                    IwBSplineSurface surface = CreateAndTestRuledSurface(cf, ordOut[0], ordOut[1]);
                    if (surface != null)
                    {
                        cf.Surface = surface;
                        return;
                    }
                }
                if (ordOut.Size == 3)
                {
                    IwBSplineSurface surface = CreateAndTestRuledSurface(cf, ordOut[0], ordOut[1]);
                    if (surface == null)
                    {
                        surface = CreateAndTestRuledSurface(cf, ordOut[1], ordOut[2]);
                    }
                    if (surface == null)
                    {
                        surface = CreateAndTestRuledSurface(cf, ordOut[2], ordOut[0]);
                    }
                    if (surface != null)
                    {
                        cf.Surface = surface;
                        return;
                    }
                }
                if (ordOut.Size == 4)
                {
                    IwBSplineSurface surface = CreateAndTestRuledSurface(cf, ordOut[0], ordOut[2]);
                    if (surface == null)
                    {
                        surface = CreateAndTestRuledSurface(cf, ordOut[1], ordOut[3]);
                    }
                    if (surface != null)
                    {
                        cf.Surface = surface;
                        return;
                    }
                }
            }
        }
        /// <summary>
        /// Fits a sphere to a composite face with at least 20 quad vertices. Every quad vertex is
        /// dropped onto the fitted sphere, and the sphere is kept only if each lies within 10x the
        /// geometry tolerance of it.
        /// </summary>
        public void TryToBuildSphereSurface(IwMTNCompositeFace cf)
        {
            IwTArray<IwPolyVertex> polyVerts = new IwTArray<IwPolyVertex>();
            IwVector3d meanPoint = IwVector3d.Zero;
            IwVector3d meanNormal = IwVector3d.Zero;
            GetQuadVerticesOfFaces(cf.FacesOfComposite, polyVerts);
            if (polyVerts.Size < 20) // god forbid we have a spherical NURBS with of four vertices for a sphere...
            {
                return;
            }
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
            IwTArray<double> weights = new IwTArray<double>();
            foreach (IwPolyVertex v in polyVerts)
            {
                meanPoint += v.Point;
                points.Add(v.Point);
                weights.Add(1.0);
            }
            IwVector3d center = default(IwVector3d);
            double radius = 0.0;
            bool stat = IwGeometryUtilities.BestFitSphere(points, weights, ref center, ref radius);
            IwPeriodicUVDomain uvDom = new IwPeriodicUVDomain(new IwExtent2d(new IwVector2d(0, -90), new IwVector2d(360, 90)));


            IwSphere sphereSurface = new IwSphere(center, IwVector3d.UnitX, IwVector3d.UnitY, uvDom, radius, false, false);

            IwTArray<IwVector3d> allPoints = new IwTArray<IwVector3d>();
            GetPointsOfFaces(cf.FacesOfComposite, allPoints);
            // test for good surface....
            double maxError = 0;
            // Stops at the first vertex that is too far from the sphere, leaving cf.Surface
            // unchanged.
            foreach (IwPolyVertex v in polyVerts)
            {
                IwVector2d uv = default(IwVector2d);
                sphereSurface.DropPoint(v.Point, ref uv);
                IwVector3d onSurface = default(IwVector3d);
                sphereSurface.EvaluatePoint(uv, ref onSurface);
                maxError = Math.Max(v.Point.DistanceBetween(onSurface), maxError);
                if (maxError > (BrepGeometryTolerance * 10))
                {
                    return;
                }
            }
            if (maxError < (BrepGeometryTolerance * 10))
            {
                cf.Surface = sphereSurface;
                return; //phew passed all the tests!!
            }
        }
        /// <summary>
        /// Fits a plane to a composite face. With at most 10 quad vertices, the normal is the
        /// area-weighted sum of face normals and the origin is the mean of face points, so a face
        /// of area 2 counts twice as much as a face of area 1. With more, the normal is the sum of
        /// unit cross products of consecutive edges at each quad vertex, and the origin is the mean
        /// vertex position. The plane is kept only if the test points lie within 10x the geometry
        /// tolerance, and it is trimmed to the UV box of all face points.
        /// </summary>
        public void TryToBuildPlanarSurface(IwMTNCompositeFace cf)
        {
            IwTArray<IwPolyVertex> polyVerts = new IwTArray<IwPolyVertex>();
            IwVector3d applNormVec = IwVector3d.Zero;
            IwVector3d meanPoint = IwVector3d.Zero;
            GetQuadVerticesOfFaces(cf.FacesOfComposite, polyVerts);
            IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();

            IwVector3d normal = default(IwVector3d);
            IwVector3d pointAbout = default(IwVector3d);
            if (polyVerts.Size <= 10)
            {
                foreach (IwPolyFace polyFace in cf.FacesOfComposite)
                {
                    IwVector3d faceNormal = polyFace.GetNormal(true);
                    meanPoint += polyFace.GetPoint(true);
                    double faceArea = polyFace.ComputeArea();
                    applNormVec += faceNormal * faceArea;
                }
                meanPoint /= cf.FacesOfComposite.Size;
            }
            else
            {
                IwTArray<IwPolyEdge> useEdges = new IwTArray<IwPolyEdge>();
                foreach (IwPolyVertex piv in polyVerts)
                {
                    meanPoint += piv.Point;
                    points.Add(piv.Point);
                    piv.GetStartingPolyEdges(useEdges);
                    foreach (IwPolyEdge pe in useEdges)
                    {
                        IwVector3d vec0 = pe.CCWVector;
                        IwVector3d vec1 = pe.CWPolyEdge.CWVector;
                        IwVector3d normVec = vec0 * vec1;
                        if (normVec.LengthSquared() > (1e-24))
                        {
                            normVec.Unitize();
                            applNormVec += normVec;
                        }
                    }
                }
                meanPoint /= polyVerts.Size;
            }
            // If the summed normal cancels out, only the many-vertex branch has filled points, so
            // a best-fit plane is tried there and the few-vertex case gives up.
            if (applNormVec.LengthSquared() > (1e-24))
            {
                applNormVec.Unitize();
                normal = applNormVec;
                pointAbout = meanPoint;
            }
            else
            {
                if (points.Size > 10)
                {
                    IwGeometryUtilities.BestFitPlane(points, null, ref normal, ref pointAbout);
                }
                else
                {
                    return;
                }
            }
            IwBSPlane plane = new IwBSPlane(pointAbout, normal);

            // test for good surface....
            double maxError = 0;
            IwTArray<IwVector3d> cfPoints = new IwTArray<IwVector3d>();
            GetPointsOfFaces(cf.FacesOfComposite, cfPoints);
            // Many quad vertices are tested directly; for small faces every vertex of the
            // composite is tested instead.
            if (polyVerts.Size > 10)
            {
                foreach (var item in polyVerts)
                {
                    IwVector2d uv = default(IwVector2d);
                    plane.DropPoint(item.Point, ref uv);
                    IwVector3d onSurface = default(IwVector3d);
                    plane.EvaluatePoint(uv, ref onSurface);
                    maxError = Math.Max(item.Point.DistanceBetween(onSurface), maxError);
                    if (maxError > (BrepGeometryTolerance * 10))
                    {
                        return;
                    }
                }
            }
            else
            {
                foreach (var item in cfPoints)
                {
                    IwVector2d uv = default(IwVector2d);
                    plane.DropPoint(item, ref uv);
                    IwVector3d onSurface = default(IwVector3d);
                    plane.EvaluatePoint(uv, ref onSurface);
                    maxError = Math.Max(item.DistanceBetween(onSurface), maxError);
                    if (maxError > (BrepGeometryTolerance * 10))
                    {
                        return;
                    }
                }
            }
            // The trim box spans every vertex of the composite face, not only the quad vertices.
            IwExtent2d bounds = new IwExtent2d();
            bounds.Init();
            foreach (IwVector3d v in cfPoints)
            {
                IwVector2d uv = default(IwVector2d);
                plane.DropPoint(v, ref uv);
                bounds.AddPoint2d(uv);
            }
            plane.TrimWithDomain(bounds);
            if (maxError < (BrepGeometryTolerance * 10))
            {
                cf.Surface = plane;
                return; //phew passed all the tests!!
            }
        }
        /// <summary>
        /// Tries analytic surfaces in parallel, one composite face per iteration, for faces made of
        /// at least 10 mesh faces. A plane is tried first, then a sweep or ruled surface. Each
        /// iteration writes only its own cf.Surface.
        /// </summary>
        public void CreateAnalyticSurfaces()
        {
            IwTArray<IwMTNCompositeFace> cFaces = GetCompositeFaces();
            int count = cFaces.Size;
            ParallelLoopResult result = Parallel.For(0, count, ParallelOptions, ((i) =>
            {
                IwMTNCompositeFace cf = cFaces[i];
                if (cf.FacesOfComposite.Size < 10)
                {
                    return;
                }
                TryToBuildPlanarSurface(cf);
                if (cf.Surface == null)
                {
                    TryToBuildRuledSurface(cf);
                }
                IwSurface surf = cf.Surface;
            }));
        }
        /// <summary>
        /// Unique vertices of the faces in the order they are first seen; the output array is
        /// cleared first.
        /// </summary>
        public void GetVerticesOfFaces(IwTArray<IwPolyFace> faces, IwTArray<IwPolyVertex> vertsInCompFace)
        {
            HashSet<IwPolyVertex> hs = new HashSet<IwPolyVertex>();
            IwTArray<IwPolyVertex> polyVerts = new IwTArray<IwPolyVertex>();

            vertsInCompFace.ReSet();
            IwTArray<int> sizes = new IwTArray<int>();
            foreach (IwPolyFace pf in faces)
            {
                pf.GetPolyVertices(polyVerts);
                foreach (IwPolyVertex v in polyVerts)
                {
                    if (hs.Contains(v))
                    {
                        continue;
                    }
                    bool isAdded = hs.Add(v);
                    vertsInCompFace.Add(v);
                }
            }
        }
        /// <summary>
        /// Keeps only the faces with exactly four edges; the output array is cleared first.
        /// </summary>
        public void GetQuadFaces(IwTArray<IwPolyFace> faces, IwTArray<IwPolyFace> quadFaces)
        {
            quadFaces.ReSet();
            foreach (IwPolyFace pf in faces)
            {
                if (pf.GetNumberOfPolyEdges() == 4)
                {
                    quadFaces.Add(pf);
                }
            }
        }
        /// <summary>
        /// Keeps a vertex only if every face around it is a quad from the given set. A vertex
        /// touching a triangle, or touching a face outside the set, is left out.
        /// </summary>
        public void GetQuadVerticesOfFaces(IwTArray<IwPolyFace> faces, IwTArray<IwPolyVertex> quadVertsInCompFace)
        {
            quadVertsInCompFace.ReSet();
            IwTArray<IwPolyVertex> allVerts = new IwTArray<IwPolyVertex>();

            GetVerticesOfFaces(faces, allVerts);
            HashSet<IwPolyFace> qfHash = new HashSet<IwPolyFace>();
            IwTArray<IwPolyFace> quadFaces = new IwTArray<IwPolyFace>();
            foreach (IwPolyFace pf in faces)
            {
                if (pf.GetNumberOfPolyEdges() == 4)
                {
                    bool isAdded = qfHash.Add(pf);
                }
            }
            quadFaces = new IwTArray<IwPolyFace>();
            foreach (IwPolyVertex pv in allVerts)
            {
                pv.GetPolyFaces(quadFaces);
                bool allAreHashed = true;
                foreach (IwPolyFace pf in quadFaces)
                {
                    if (!qfHash.Contains(pf))
                    {
                        allAreHashed = false;
                    }
                }
                if (allAreHashed)
                {
                    quadVertsInCompFace.Add(pv);
                }
            }
        }
        /// <summary>
        /// Positions of the faces' unique vertices in the order they are first seen; the output
        /// array is cleared first.
        /// </summary>
        public void GetPointsOfFaces(IwTArray<IwPolyFace> faces, IwTArray<IwVector3d> pointsInCompFace)
        {
            HashSet<IwPolyVertex> hs = new HashSet<IwPolyVertex>();
            IwTArray<IwPolyVertex> polyVerts = new IwTArray<IwPolyVertex>();
            pointsInCompFace.ReSet();
            IwTArray<int> sizes = new IwTArray<int>();
            foreach (IwPolyFace pf in faces)
            {
                pf.GetPolyVertices(polyVerts);

                foreach (IwPolyVertex v in polyVerts)
                {
                    if (hs.Contains(v))
                    {
                        continue;
                    }
                    bool isAdded = hs.Add(v);
                    pointsInCompFace.Add(v.Point);
                }

            }
        }
        /// <summary>
        /// Detects feature edges. Each manifold edge pair is visited once: pairs with a material
        /// change are reported directly, and pairs that turn by at least angleOfEdgeDeg become
        /// candidates. Non-manifold edges are skipped along with all their radials. A candidate is
        /// dropped when an adjacent corner angle is below 1 degree. It is kept, with its radial,
        /// only when another detected edge at one of its ends points more than 90 degrees away from
        /// it.
        /// </summary>
        public static void InputEdgesDetectionByFaceAngleAndPlanarity(IwPolyBrep polyBrep, double angleOfEdgeDeg, double angleOfPlanarity, IwTArray<IwPolyEdge> edgesFound)
        {
            HashSet<IwPolyEdge> planarEdges = new HashSet<IwPolyEdge>();
            edgesFound.ReSet();

            IwTArray<IwPolyEdge> undersirableEdges = new IwTArray<IwPolyEdge>();

            int solidState = polyBrep.NewMark();

            IwTArray<IwPolyEdge> polyEdges = polyBrep.GetPolyEdges();
            IwTArray<IwPolyEdge> peArray = new IwTArray<IwPolyEdge>();

            // Marks make sure each pair of radial half-edges is examined through only one of its
            // halves.
            foreach (IwPolyEdge pe1 in polyEdges)
            {
                if (pe1.IsMarked())
                {
                    continue;
                }
                pe1.Mark();
                if (!pe1.IsManifold())
                {
                    pe1.GetAllRadials(peArray);
                    foreach (IwPolyEdge pe in peArray)
                    {
                        pe.Mark();
                    }
                    continue;
                }
                pe1.Radial.Mark();
                double angle = pe1.GetRadialAngleInDegrees();
                if (angle < angleOfPlanarity)
                {
                    bool isAdded = planarEdges.Add(pe1);
                    bool isAdded2 = planarEdges.Add(pe1.Radial);
                }

                // A material change is reported whatever the angle, and only through this half of
                // the edge.
                if (pe1.PolyFace.MaterialID != pe1.Radial.PolyFace.MaterialID)
                {
                    edgesFound.Add(pe1);
                }
                else if (angle >= angleOfEdgeDeg)
                {
                    undersirableEdges.Add(pe1);
                    pe1.GetAllRadials(peArray);
                    foreach (IwPolyEdge pe in peArray)
                    {
                        pe.Mark();
                    }
                }
            }
            HashSet<IwPolyEdge> detectedEdges = new HashSet<IwPolyEdge>();
            double foldAngleDeg = 1;
            // Candidates next to a fold, where a corner angle on either face is below 1 degree,
            // are skipped.
            foreach (IwPolyEdge pe in undersirableEdges)
            {
                double ccwAngle = pe.CalculatePositiveCCWAngleDeg();
                double ccwAngle2 = pe.CCWPolyEdge.CalculatePositiveCCWAngleDeg();
                if (ccwAngle < foldAngleDeg || ccwAngle2 < foldAngleDeg)
                {
                    // there is no practical way to remove (preserve) the fold...
                    continue;
                }
                if (pe.Radial != null)
                {
                    if (pe.Radial.PolyFace != null)
                    {
                        double ccwAngle3 = pe.Radial.CalculatePositiveCCWAngleDeg();
                        double ccwAngle4 = pe.Radial.CCWPolyEdge.CalculatePositiveCCWAngleDeg();
                        if (ccwAngle3 < foldAngleDeg || ccwAngle4 < foldAngleDeg)
                        {
                            // there is no practical way to remove (preserve) the fold...
                            continue;
                        }
                    }
                }
                bool isAdded3 = detectedEdges.Add(pe);
                if (pe.Radial != null)
                {
                    bool isAdded = detectedEdges.Add(pe);
                }
            }
            HashSet<IwPolyEdge> detectedEdgesToKeep = new HashSet<IwPolyEdge>();
            IwTArray<IwPolyEdge> edgesArray = new IwTArray<IwPolyEdge>();
            // A candidate is kept only if some other detected edge at its start vertex, or ending
            // at its end vertex, makes an angle above 90 degrees with it. For example, 120 degrees
            // keeps it and 60 degrees does not.
            foreach (IwPolyEdge pe in detectedEdges)
            {
                bool locallyPlanar = false;
                pe.StartVertex.GetStartingPolyEdges(edgesArray);

                foreach (IwPolyEdge pe2 in edgesArray)
                {
                    if (pe2 == pe)
                    {
                        continue;
                    }
                    if (!detectedEdges.Contains(pe2) && !detectedEdges.Contains(pe2.Radial))
                    {
                        continue;
                    }
                    IwVector3d ccwVector = pe2.CCWVector;
                    if (ccwVector.AngleBetweenInDegrees(pe.CCWVector) > 90)
                    {
                        locallyPlanar = true;
                        break;
                    }
                }
                if (!locallyPlanar)
                {
                    pe.EndVertex.GetStartingPolyEdges(edgesArray);
                    foreach (IwPolyEdge pe2 in edgesArray)
                    {
                        if (pe2.Radial == pe)
                        {
                            continue;
                        }
                        if (!detectedEdges.Contains(pe2) && !detectedEdges.Contains(pe2.Radial))
                        {
                            continue;
                        }
                        IwVector3d ccwVector = pe2.CCWVector;
                        if (ccwVector.AngleBetweenInDegrees(pe.CWVector) > 90)
                        {
                            locallyPlanar = true;
                            break;
                        }
                    }
                }
                if (locallyPlanar)
                {
                    // Both halves are stored together, and a pair already stored through either
                    // half is not added again.
                    if (!detectedEdgesToKeep.Contains(pe))
                    {
                        if (!detectedEdgesToKeep.Contains(pe.Radial))
                        {
                            bool isAdded = detectedEdgesToKeep.Add(pe);
                            bool isAdded2 = detectedEdgesToKeep.Add(pe.Radial);
                        }
                    }
                }
            }
            foreach (IwPolyEdge pe in detectedEdgesToKeep)
            {
                edgesFound.Add(pe);
            }
        }
        /// <summary>
        /// Trims a copy of the composite face's surface with copies of its composite edge curves,
        /// grouped into loops by compositeEdgeLoops and with unknown orientations. Returns null
        /// when the face has no surface or any of its composite edges has no curve.
        /// </summary>
        public IwBrep BuildCFBrep(IwMTNCompositeFace cf)
        {
            IwBrep brep = null;
            IwTArray<IwVector3d> unigVerts = new IwTArray<IwVector3d>();
            IwTArray<IwCurve> crvs = new IwTArray<IwCurve>();
            IwTArray<IwOrientationType> orientations = new IwTArray<IwOrientationType>();
            if (cf.Surface == null)
            {
                return null;
            }
            bool isSet = true;
            foreach (IwMTNCompositeEdge ce in cf.compositeEdges)
            {
                if (ce.Curve == null)
                {
                    isSet = false;
                    break;
                }
                IwCurve copyCurve;
                ce.Curve.Copy(out copyCurve);
                crvs.Add(copyCurve);
                orientations.Add(IwOrientationType.Unknown);
            }
            if (!isSet)
            {
                return null;
            }
            IwSurface suf;
            cf.Surface.Copy(out suf);
            IwTrimmingTools.TrimSurfaceWithModelSpaceCurves(BrepGeometryTolerance, cf.compositeEdgeLoops, crvs, orientations, unigVerts, suf, suf.NaturalUVDomain, IwOrientationType.Unknown, false, true, true, ref brep);
            return brep;
        }
        /// <summary>
        /// Builds FinalBrep with 10x the geometry tolerance from the trimmed face of every
        /// composite face that has a surface, then sews the copied faces together at that
        /// tolerance.
        /// </summary>
        public void BuildBrepFaces()
        {
            FinalBrep = new IwBrep();
            FinalBrep.SetTolerance(BrepGeometryTolerance * 10);
            int numMinEdgesTewaked = 0;
            int numSlivers = 0;
            double outerTolerance = 0.0;
            double maxToleranceDelta = 0.0;
            foreach (IwMTNCompositeFace cf in GetCompositeFaces())
            {
                IwBrep brep = BuildCFBrep(cf);
                if (brep != null)
                {
                    IwTArray<IwFace> allFaces = brep.GetFaces();
                    brep.CopyFaces(allFaces, FinalBrep);
                }
            }
            FinalBrep.SewFaces(FinalBrep.Tolerance, ref numMinEdgesTewaked, ref numSlivers, ref outerTolerance, ref maxToleranceDelta);
        }
    }
}
