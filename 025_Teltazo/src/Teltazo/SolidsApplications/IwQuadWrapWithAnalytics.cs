/*
 * Turns a prepared mesh into a quad polygon brep, then reworks that result so its boundary,
 * creases and faces follow the reference geometry. The constructor builds an OrganicMeshContext.
 * QuadWrapWithCurvature wraps the context's string-carrying mesh and stores the absolute quad size
 * in SubDEdgeLength, along with the subdivided mesh. Most distance tests afterwards scale by that
 * size, so the wrap has to run first, or SubDEdgeLength has to be set.
 * FixOpenBoundariesAndCreaseEdges and SmoothSubDResult map each result vertex to nearby classified
 * geometry through MeshPrep.SnapPointToClassifications and keep that map in a shared dictionary,
 * which the crease and crossing passes then index directly. Boundary work shares a second kind of
 * state: BrepConstraintAttribute objects under one attribute id, which SetupBrepConstraints
 * attaches and the lamina cleanup, equalizing and splitting methods read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Trim;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using Adjacency;

namespace Teltazo.SolidsApplications
{
    /// <summary>
    /// Holds the mesh context, the quad size and subdivided mesh from the last wrap, and the vertex
    /// classification map; every call to QuadWrapWithCurvature overwrites the quad size and the
    /// subdivided mesh.
    /// </summary>
    public class IwQuadWrapWithAnalytics
    {
        /// <summary>
        /// Id used for the FindAttribute lookups of BrepConstraintAttribute throughout this class;
        /// AddAttributeToVertex and AddAttributeToEdge look up by the attribute's own AttributeId
        /// instead, so both agree only when that value equals this constant.
        /// </summary>
        private const int BrepConstraintAttributeId = 325;

        /// <summary>
        /// Backing field for MeshPrep, set by the constructor and read for the prepared mesh, the
        /// context edge length and every snapping query.
        /// </summary>
        OrganicMeshContext meshPrep;

        /// <summary>
        /// Builds the OrganicMeshContext at once from the mesh, the reference breps and the five
        /// tuning values, which are forwarded unchanged; no wrapping happens until
        /// QuadWrapWithCurvature is called.
        /// </summary>
        public IwQuadWrapWithAnalytics(IwMesh mesh, IwTArray<IwBrep> breps, double toleranceScale, double edgeCoincidenceSnappingDistanceScale, double subDEdgeLengthPercent, double maxFaceRemovalPercent, double edgeSmoothingFactor)
        {
            MeshPrep = new OrganicMeshContext(mesh, breps, toleranceScale, edgeCoincidenceSnappingDistanceScale, subDEdgeLengthPercent, maxFaceRemovalPercent, edgeSmoothingFactor);
        }

        internal OrganicMeshContext MeshPrep
        {
            get { return meshPrep; }
            set { meshPrep = value; }
        }

        /// <summary>
        /// The prepared mesh with its strings, on which the quad wrap is built.
        /// </summary>
        public IwMesh Mesh { get { return MeshPrep.ResultMeshWithStrings; } }
        /// <summary>
        /// Subdivided mesh taken over from the quad wrap; FillInNSidedFaces passes it to the paving
        /// step, and it stays null until QuadWrapWithCurvature has run.
        /// </summary>
        IwMesh subdividedMesh;
        public IwMesh SubdividedMesh
        {
            get { return subdividedMesh; }
            set { subdividedMesh = value; }
        }

        /// <summary>
        /// Absolute quad size from the last wrap, zero before that. Search radii and thresholds
        /// throughout scale by it. For example, with 2.0 the classification radius is 6.0 and the
        /// near-snap limit in SetupBrepConstraints is about 0.67.
        /// </summary>
        double subDEdgeLength;
        /// <summary>
        /// Set from the quad size used when QuadWrapWithCurvature is called.
        /// </summary>
        public double SubDEdgeLength
        {
            get { return subDEdgeLength; }
            set { subDEdgeLength = value; }
        }

        /// <summary>
        /// Filled by BuildSubDVertexClassifications; a null value means nothing was found within
        /// the search radius. Readers index it directly, so a vertex added after the map was built
        /// makes lookups throw KeyNotFoundException unless it is added here, as
        /// FixEdgeCrossingFaces does for the vertices it splits in.
        /// </summary>
        Dictionary<IwPolyVertex, PointClassification> subDVertexClassifications;
        /// <summary>
        /// SubDVertexClassifications stores the mapping between an IwPolyVertex resulting from the QuadWrap call and an entity on the reference geometry.
        /// </summary>
        private Dictionary<IwPolyVertex, PointClassification> SubDVertexClassifications
        {
            get { return subDVertexClassifications; }
            set { subDVertexClassifications = value; }
        }

        /// <summary>
        /// Draws for debugging.
        /// </summary>
        public void DrawSubDClass()
        {
            // Requires the classification map to be built first; null entries are not drawn, curve
            // vertices are drawn red and point or surface vertices blue.
            foreach (var item in SubDVertexClassifications)
            {
                if (item.Value != null)
                {
                    if (item.Value.EntityType == RoutingMode.Curve)
                        Gfx.Red();
                    else
                        Gfx.Blue();

                    item.Key.Point.Draw();
                }
            }
            Gfx.Show(false);
        }

        /// <summary>
        /// Maps each vertex of the quad wrap result to the closest classification (string, curve or point) of the prepared mesh.
        /// </summary>
        /// <param name="result1"></param>
        internal Dictionary<IwPolyVertex, PointClassification> BuildSubDVertexClassifications(IwPolyBrep result1)
        {
            // Each vertex is addressed by index below, so classes is sized to match and filled
            // slot by slot.
            IwTArray<IwPolyVertex> vertices = result1.GetPolyVertices();
            // An empty result is reported through the assertion.
            if (vertices.Size == 0)
                IwAssert.Fails();

            IwTArray<PointClassification> classes = new IwTArray<PointClassification>();
            classes.SetSize(vertices.Size);
            int n = vertices.Size;
            // Work is split into index ranges of about n divided by the core count, at least one
            // per range. For example, 10 vertices on 4 cores give five ranges of 2, and 3 vertices
            // on 8 cores give ranges of 1. Each index belongs to exactly one range, so each slot
            // of classes is written once and results stay in vertex order.
            int numCore = Environment.ProcessorCount;
            // Multithread this operation - each iteration is independent

            Parallel.ForEach(
                              Partitioner.Create(0, Math.Max(1, n), Math.Max(1, n / numCore)),
                              (range, loopstate) =>
                              {
                                  for (int i = range.Item1; i < range.Item2; i++)
                                  {
                                      IwPolyVertex current = vertices[i];

                                      // The search radius is three quad sizes, e.g. 1.5 for a quad
                                      // size of 0.5; a vertex with nothing inside it gets null,
                                      // which later passes treat as unclassified.
                                      PointClassification closest = MeshPrep.SnapPointToClassifications(current.Point, SubDEdgeLength * 3);

                                      classes[i] = closest;
                                  }
                              });

            // Dictionary.Add throws on a repeated key, so this relies on GetPolyVertices listing
            // each vertex once.
            Dictionary<IwPolyVertex, PointClassification> vertextToClassification = new Dictionary<IwPolyVertex, PointClassification>();
            for (int i = 0; i < vertices.Size; i++)
                vertextToClassification.Add(vertices[i], classes[i]);

            return vertextToClassification;
        }

        /// <summary>
        /// Calls IwQuadWrapWithCurvature.QuadWrapMesh with the quad size determined by MeshPrep and keeps the resulting quad size and subdivided mesh.
        /// </summary>
        /// <returns></returns>
        public IwPolyBrep QuadWrapWithCurvature()
        {
            // Starts from the edge length the mesh context derived; the wrap may settle on a
            // different absolute size, which is why QuadSizeAbsolute is read back below.
            double edgeLength = MeshPrep.SubDEdgeLength;
            IwQuadWrapWithCurvature quadWrap = new IwQuadWrapWithCurvature(Mesh, edgeLength, false, false, 60);
            IwPolyBrep result1 = quadWrap.QuadWrapMesh(null, null);

            // Later thresholds in this class use this returned size, not the requested edgeLength.
            SubDEdgeLength = quadWrap.QuadSizeAbsolute;
            SubdividedMesh = quadWrap.SubdividedMesh;
            quadWrap.SubdividedMesh = null; // keep the subdivided mesh when disposing
            quadWrap.Dispose();
            return result1;
        }

        /// <summary>
        /// Gets edges of five sided faces that start at the only valence 3 vertex of the face.
        /// </summary>
        /// <param name="poly"></param>
        public IwTArray<IwPolyEdge> GetTEdges(IwPolyBrep poly)
        {
            IwTArray<IwPolyEdge> res = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
            foreach (IwPolyFace face in poly.GetPolyFaces())
            {
                // Only pentagons are examined; the valence of each corner is read through the edge
                // that starts at it.
                if (face.GetNumberOfPolyEdges() == 5)
                {
                    face.GetPolyEdges(polyEdges);
                    int numCreases = 0;
                    int valence3 = 0;
                    IwPolyEdge valence3Edge = null;
                    foreach (IwPolyEdge e in polyEdges)
                    {
                        int valence = e.StartVertex.ComputeValence();
                        if (valence == 3)
                        {
                            valence3++;
                            valence3Edge = e;
                        }
                        if (valence == 4)
                            numCreases++;
                    }
                    // A pentagon with corner valences 4, 4, 3, 4, 4 yields the edge leaving the
                    // valence 3 corner; a face with none or several valence 3 corners yields
                    // nothing.
                    if (valence3 == 1)
                    {
                        res.Add(valence3Edge);
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Cleans up boundary triangles, classifies the result, fixes edges crossing faces, puts creases on the result and removes flat valence 2 and 3 vertices.
        /// </summary>
        /// <param name="result"></param>
        public void FixOpenBoundariesAndCreaseEdges(IwPolyBrep result)
        {
            // Runs before classification because it splits edges and moves vertices; building the
            // map afterwards means the map covers the vertices present when the next two steps
            // index it.
            RemoveTrianglesFromBoundary(result);
            SubDVertexClassifications = BuildSubDVertexClassifications(result);
            // Reads the fresh map and registers the vertices it splits in, so PutCreasesOnResult
            // finds entries for those new vertices too.
            FixEdgeCrossingFaces(result);
            PutCreasesOnResult(result);
            // Runs after the crease pass; it deletes vertices and merges faces, so the
            // classification map no longer matches the poly afterwards.
            FixValence2and3VerticesThatAreFlat(result);
        }

        /// <summary>
        /// Removes triangles from boundaries of SubD result mesh.
        /// </summary>
        /// <param name="result"></param>
        public void RemoveTrianglesFromBoundary(IwPolyBrep result)
        {
            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> allEdges = result.GetPolyEdges();
            HashSet<IwPolyEdge> edgesToDelete = new HashSet<IwPolyEdge>();

            // Most removals are only queued in this pass and carried out by the final loop, while
            // splits and new edges are made inline as cases are found.
            foreach (IwPolyEdge edge in allEdges)
            {
                // Only open boundary edges start a case.
                if (!edge.IsLamina())
                    continue;

                // Case one, a boundary triangle: ccw is the edge after the boundary edge and cw
                // the one after that, the triangle's third side.
                if (edge.PolyFace.GetNumberOfPolyEdges() == 3)
                {
                    IwPolyEdge ccw = edge.CCWPolyEdge;
                    IwPolyEdge ccwRadial = ccw.Radial;

                    IwPolyEdge cw = ccw.CCWPolyEdge;
                    IwPolyEdge cwRadial = cw.Radial;

                    // If the face across either inner side is also a triangle, removing that
                    // shared side merges the pair into a quad, and nothing more is done for this
                    // edge.
                    if (ccwRadial != null && ccwRadial.PolyFace != null && ccwRadial.PolyFace.GetNumberOfPolyEdges() == 3)
                    {
                        bool added = edgesToDelete.Add(ccw);
                        continue;
                    }
                    if (cwRadial != null && cwRadial.PolyFace != null && cwRadial.PolyFace.GetNumberOfPolyEdges() == 3)
                    {
                        bool added = edgesToDelete.Add(cw);
                        continue;
                    }

                    // Otherwise a side is chosen by comparing the angles at the boundary edge and
                    // at ccw, measured about the face normal: a smaller angle at the boundary edge
                    // sends the work to the cw side, otherwise to the ccw side.
                    IwVector3d normal = edge.PolyFace.GetNormal(true);
                    double ccwAngle = edge.CalculatePositiveCCWAngleDeg(normal);
                    double cwAngle = ccw.CalculatePositiveCCWAngleDeg(normal);

                    if (ccwAngle < cwAngle)
                    {
                        if (cwRadial != null)
                        {
                            // Both halves of the shared side are checked so that a side already
                            // queued from the neighbouring face is not worked on twice.
                            if (!edgesToDelete.Contains(cw))
                            {
                                if (!edgesToDelete.Contains(cwRadial))
                                {
                                    // The neighbour's edge after the shared side is split at its
                                    // midpoint, and the new vertex is marked as constrained to the
                                    // reference. A manifold edge then cuts the neighbour from the
                                    // split, so removing cw later joins the triangle to one piece
                                    // of the neighbour.
                                    IwPolyEdge cwNext = cwRadial.CCWPolyEdge;

                                    IwPolyEdge edgeBefore;
                                    IwPolyVertex vert;
                                    result.MakeVertexSplitPolyEdge(cwNext, cwNext.Evaluate(0.5), out edgeBefore, out vert);

                                    vert.IsConstrainedToReference = true;
                                    IwPolyLoop pl;
                                    IwPolyFace face;
                                    cwNext.PolyFace.MakeManifoldEdge(edgeBefore, edgeBefore.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge, false, out edgeBefore, out pl, out face);
                                    bool added = edgesToDelete.Add(cw);
                                }
                            }
                        }
                    }
                    else
                    {
                        if (ccwRadial != null)
                        {
                            if (!edgesToDelete.Contains(ccw))
                            {
                                if (!edgesToDelete.Contains(ccwRadial))
                                {
                                    // Mirror of the branch above, using the neighbour's edge
                                    // before the shared side.
                                    IwPolyEdge cwNext = ccwRadial.CWPolyEdge;

                                    IwPolyEdge edgeBefore;
                                    IwPolyVertex vert;
                                    result.MakeVertexSplitPolyEdge(cwNext, cwNext.Evaluate(0.5), out edgeBefore, out vert);

                                    vert.IsConstrainedToReference = true;
                                    IwPolyLoop pl;
                                    IwPolyFace face;
                                    cwNext.PolyFace.MakeManifoldEdge(cwNext.CCWPolyEdge, cwNext.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge, false, out edgeBefore, out pl, out face);
                                    bool added = edgesToDelete.Add(ccw);
                                }
                            }
                        }
                    }

                    // Boundary triangles never reach the valence test below.
                    continue;
                }

                // Case two, the boundary edge's face is not a triangle: the vertex it runs into is
                // examined, and three starting edges there mark a valence 3 vertex.
                edge.EndVertex.GetStartingPolyEdges(polyEdges);

                if (polyEdges.Size == 3)
                {
                    // Triangle close to boundary - try removing.
                    IwPolyEdge boundary = null;
                    foreach (IwPolyEdge starting in polyEdges)
                    {
                        if (starting.IsLamina())
                            boundary = starting;
                    }

                    // The corner is reworked only when a boundary edge leaves that vertex, both
                    // faces meeting there are quads, and the face across the boundary edge's
                    // previous side is a triangle.
                    if (boundary != null)
                    {
                        IwPolyEdge radialShared = boundary.CWPolyEdge.Radial;

                        if (radialShared != null)
                        {
                            if (edge.PolyFace.GetNumberOfPolyEdges() == 4)
                            {
                                if (boundary.PolyFace.GetNumberOfPolyEdges() == 4)
                                {
                                    if (radialShared.PolyFace.GetNumberOfPolyEdges() == 3)
                                    {
                                        // The two edges' total length is shared out in proportion
                                        // to three far sides. For example, edge and boundary of 1
                                        // each give 2; far sides of 1, 1 and 2 give totalCheck 4,
                                        // so both desired lengths are 0.5.
                                        double valence3Len = edge.Length() + boundary.Length();

                                        IwPolyEdge ccw = edge.CCWPolyEdge.CCWPolyEdge;
                                        IwPolyEdge ccw2 = boundary.CCWPolyEdge.CCWPolyEdge;

                                        double totalCheck = ccw.Length() + ccw2.Length() + radialShared.CCWPolyEdge.Length();

                                        double desiredCCWLength = ccw.Length() / totalCheck * valence3Len;

                                        double desiredCCWLength2 = ccw2.Length() / totalCheck * valence3Len;

                                        IwVector3d vect = edge.CCWVector;
                                        vect.Unitize();

                                        // The interior end of edge is moved along edge's own
                                        // direction to the desired distance from its start.
                                        edge.EndVertex.Point = edge.StartPoint + desiredCCWLength * vect;

                                        IwVector3d vect2 = boundary.CCWVector;
                                        vect2.Unitize();

                                        // The boundary edge is split at the desired distance back
                                        // from its end, the new vertex is joined to the boundary
                                        // face's previous edge, and the triangle's shared side is
                                        // then queued.
                                        IwVector3d desiredPoint = boundary.EndPoint - desiredCCWLength2 * vect2;

                                        IwPolyEdge stub;
                                        IwPolyVertex end;
                                        result.MakeVertexSplitPolyEdge(boundary, desiredPoint, out stub, out end);

                                        IwPolyLoop tempPL;
                                        IwPolyFace tempPF;
                                        boundary.PolyFace.MakeManifoldEdge(boundary.CWPolyEdge, stub, false, out stub, out tempPL, out tempPF);

                                        bool added = edgesToDelete.Add(radialShared);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Queued edges may already have been disposed by an earlier removal in this loop, or
            // turned into wires; both are skipped instead of removed.
            foreach (IwPolyEdge bad in edgesToDelete)
            {
                if (bad.IsDisposed)
                    continue;

                if (bad.IsWire())
                    continue;

                bool deleted = result.RemoveEdgeBetweenCoplanarFaces(bad, true, null);
            }
        }

        /// <summary>
        /// Fixes valence 2 and valence 3 vertices that have triangles attached to them, where the attached faces are nearly flat.
        /// </summary>
        /// <param name="result"></param>
        public void FixValence2and3VerticesThatAreFlat(IwPolyBrep result)
        {
            IwTArray<IwPolyVertex> allVerts = result.GetPolyVertices();

            foreach (IwPolyVertex vert in allVerts)
            {
                // Boundary vertices are never deleted here.
                if (vert.IsLaminaVertex())
                    continue;

                // An interior valence 2 vertex whose two faces have normals less than 30 degrees
                // apart is deleted, which merges the nearly flat pair.
                if (vert.ComputeValence() == 2)
                {
                    IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
                    vert.GetStartingPolyEdges(polyEdges);

                    IwPolyFace face1 = polyEdges[0].PolyFace;
                    IwPolyFace face2 = polyEdges[1].PolyFace;

                    IwVector3d face1Normal = face1.ComputeFaceNormal(true, true);
                    IwVector3d face2Normal = face2.ComputeFaceNormal(true, true);

                    IwTArray<IwPolyEdge> deletedPolyEdges = new IwTArray<IwPolyEdge>();
                    if (face1Normal.AngleBetweenInDegrees(face2Normal) < 30)
                        result.DeleteTopologicalVertex(vert, deletedPolyEdges);
                }
            }

            // The second phase repeats whole passes until a pass changes nothing.
            bool fixedAll = false;

            while (!fixedAll)
            {
                fixedAll = true;

                IwTArray<IwVector3d> vertexNormals = new IwTArray<IwVector3d>();
                IwTArray<IwPolyEdge> startingEdges = new IwTArray<IwPolyEdge>();
                IwTArray<IwPolyVertex> allVertices = result.GetPolyVertices();
                // Vertices around a merged vertex are marked and skipped for the rest of the pass
                // because their faces have just changed; the next pass reads them again from a
                // fresh vertex list.
                HashSet<IwPolyVertex> springPoints = new HashSet<IwPolyVertex>();
                foreach (IwPolyVertex polyVert in allVertices)
                {
                    if (springPoints.Contains(polyVert))
                        continue;

                    if (polyVert.IsLaminaVertex())
                        continue;

                    // Candidates are interior valence 3 vertices surrounded by three triangles, or
                    // by two triangles and a quad.
                    if (polyVert.ComputeValence() == 3)
                    {
                        polyVert.GetStartingPolyEdges(startingEdges);

                        int valence3 = 0;
                        int valence4 = 0;

                        vertexNormals.ReSet();

                        foreach (IwPolyEdge starting in startingEdges)
                        {
                            int value = starting.PolyFace.GetNumberOfPolyEdges();
                            if (value == 3)
                                valence3++;

                            if (value == 4)
                                valence4++;
                        }

                        if (valence3 == 3 || (valence3 == 2 && valence4 == 1))
                        {
                            // Face normals are summed into an average, and the vertex is merged
                            // only if no face normal is more than 20 degrees from it. For example,
                            // normals 5, 10 and 15 degrees off pass, while one at 25 degrees
                            // blocks the merge.
                            IwVector3d normal = IwVector3d.Zero;
                            foreach (IwPolyEdge starting in startingEdges)
                            {
                                int value = starting.PolyFace.GetNumberOfPolyEdges();
                                if (value == 3)
                                    valence3++;

                                if (value == 4)
                                    valence4++;

                                IwVector3d faceNormal = starting.PolyFace.GetNormal(true);
                                normal += faceNormal;
                                vertexNormals.Add(faceNormal);
                            }

                            // When the normals cancel out, as on a fold, there is no usable
                            // average direction and the vertex is skipped.
                            if (normal.LengthSquared() < 0.000000000000000000000001)
                                continue;

                            normal.Unitize();

                            double maxAngle = 0;
                            foreach (IwVector3d vectNorm in vertexNormals)
                            {
                                maxAngle = Math.Max(vectNorm.AngleBetweenInDegrees(normal), maxAngle);
                            }

                            if (maxAngle > 20)
                                continue;

                            fixedAll = false;

                            foreach (IwPolyEdge polyEdge in startingEdges)
                            {
                                bool addSpring = springPoints.Add(polyEdge.EndVertex);
                                bool addSpring2 = springPoints.Add(polyEdge.CCWPolyEdge.EndVertex);
                            }

                            // Removing each edge that leaves the vertex merges its flat faces into
                            // one.
                            foreach (IwPolyEdge polyEdge in startingEdges)
                            {
                                // Remove the edges around the vertex to merge the flat faces.
                                bool stillExists = result.RemoveEdgeBetweenCoplanarFaces(polyEdge, true, null);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Performs various steps to remove faces that cross over edges and add back missed topology.
        /// </summary>
        /// <param name="result"></param>
        public void FixEdgeCrossingFaces(IwPolyBrep result)
        {
            IwTArray<IwPolyFace> faces = result.GetPolyFaces();
            IwTArray<IwPolyEdge> starting = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> startingCurveEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();

            // For each face, polyEdges gathers edges starting on a curve or point vertex.
            // startingCurveEdges gathers edges whose two ends are classified to different surface
            // entities, so a boundary between entities runs across them.
            foreach (IwPolyFace face in faces)
            {
                face.GetPolyEdges(starting);

                polyEdges.ReSet();
                startingCurveEdges.ReSet();

                foreach (IwPolyEdge edge in starting)
                {
                    IwPolyVertex start = edge.StartVertex;
                    // Direct indexing needs every face vertex in the map, which holds when the map
                    // was rebuilt after the last topology change and split vertices were added to
                    // it.
                    PointClassification startVertClass = SubDVertexClassifications[start];

                    // An unclassified start vertex puts its edge in neither list.
                    if (startVertClass == null)
                        continue;

                    IwPolyVertex end = edge.EndVertex;
                    PointClassification endVertClass = SubDVertexClassifications[end];

                    if (startVertClass.EntityType == RoutingMode.Curve || startVertClass.EntityType == RoutingMode.Point)
                        polyEdges.Add(edge);

                    if (endVertClass != null)
                    {
                        if (startVertClass.EntityType == RoutingMode.Surface)
                        {
                            if (endVertClass.EntityType == RoutingMode.Surface)
                            {
                                if (startVertClass.Entity != endVertClass.Entity)
                                    startingCurveEdges.Add(edge);
                            }
                        }
                    }
                }

                // With one crossing edge and one curve or point vertex, the face lacks a second
                // vertex on the curve to cut along, so one is placed on the crossing edge.
                if (startingCurveEdges.Size == 1)
                {
                    if (polyEdges.Size == 1)
                    {
                        // One inside vertex should split and one vertex on the face must be inserted
                        IwPolyEdge edge = startingCurveEdges[0];
                        IwVector3d middle = edge.Evaluate(0.5);

                        // The crossing edge's midpoint is snapped within twice the edge's length,
                        // e.g. 2.0 for an edge of 1.0.
                        PointClassification splitVert = MeshPrep.SnapPointToClassifications(middle, edge.Length() * 2.0);
                        if (splitVert != null)
                        {
                            IwVector3d splitLoc = splitVert.ClosestPointToClassification();
                            double distToSplit = splitLoc.DistanceBetween(edge.StartPoint);
                            double distToSplit2 = splitLoc.DistanceBetween(edge.EndPoint);
                            double distToSplit3 = splitLoc.DistanceBetween(middle);

                            // If the snapped point is nearer the midpoint than to either end, the
                            // edge is split there; otherwise the nearer end is moved onto the
                            // point and reclassified.
                            if (distToSplit3 < distToSplit && distToSplit3 < distToSplit2)
                            {
                                IwPolyEdge deleted;
                                IwPolyVertex addedPV;
                                result.MakeVertexSplitPolyEdge(edge, splitLoc, out deleted, out addedPV);

                                // Registering the new vertex keeps later map lookups valid. Adding
                                // the returned edge brings polyEdges from one entry to two, which
                                // lets the block below run for this face.
                                SubDVertexClassifications.Add(addedPV, splitVert);
                                polyEdges.Add(deleted);

                            }
                            else if (distToSplit < distToSplit2)
                            {
                                edge.StartVertex.Point = splitLoc;
                                // Removing then adding replaces the moved vertex's entry.
                                bool removed = SubDVertexClassifications.Remove(edge.StartVertex);
                                SubDVertexClassifications.Add(edge.StartVertex, splitVert);
                            }
                            else
                            {
                                edge.EndVertex.Point = splitLoc;
                                bool removed = SubDVertexClassifications.Remove(edge.EndVertex);
                                SubDVertexClassifications.Add(edge.EndVertex, splitVert);
                            }
                        }
                    }
                }
                // Exactly two curve or point vertices in a face are joined by a new manifold edge
                // when no edge links them yet. For example, quad A, B, C, D with A and C on a
                // curve gains the diagonal A to C, while an adjacent pair A and B finds its
                // existing edge and nothing changes.
                if (polyEdges.Size == 2)
                {
                    IwPolyVertex poly0 = polyEdges[0].StartVertex;
                    IwPolyVertex poly1 = polyEdges[1].StartVertex;
                    IwPolyEdge exists;

                    poly0.FindPolyEdgeBetween(poly1, out exists);

                    if (exists == null)
                    {
                        // Connect the two vertices with a new edge.
                        IwPolyEdge newEdge;
                        IwPolyLoop op;
                        IwPolyFace np;
                        polyEdges[0].PolyFace.MakeManifoldEdge(polyEdges[0], polyEdges[1], false, out newEdge, out op, out np);
                    }
                }
            }
        }

        /// <summary>
        /// Smooths the vertices of the result that are not on curves, points or T-edges.
        /// </summary>
        /// <param name="result"></param>
        /// <param name="edgeSize"></param>
        public void SmoothSubDResult(IwPolyBrep result, double edgeSize)
        {
            // The map is rebuilt first because the poly may have changed since it was last built.
            SubDVertexClassifications = BuildSubDVertexClassifications(result);
            IwTArray<IwPolyEdge> tEdges = GetTEdges(result);

            HashSet<IwPolyVertex> excludeFromSmoothing = new HashSet<IwPolyVertex>();

            // Around each T-edge, the valence 3 corner, the next corner and the previous corner
            // are held in place.
            foreach (IwPolyEdge t in tEdges)
            {
                bool addStart = excludeFromSmoothing.Add(t.StartVertex);
                bool addEnd = excludeFromSmoothing.Add(t.EndVertex);
                bool addStart2 = excludeFromSmoothing.Add(t.CWPolyEdge.StartVertex);
            }

            IwTArray<IwPolyVertex> verticesToSmooth = new IwTArray<IwPolyVertex>();

            foreach (IwPolyVertex poly in result.GetPolyVertices())
            {
                if (excludeFromSmoothing.Contains(poly))
                    continue;

                // Vertices on curves or points are also held; surface and unclassified vertices
                // are smoothed.
                PointClassification reference = SubDVertexClassifications[poly];

                if (reference != null)
                {
                    if (reference.EntityType == RoutingMode.Curve || reference.EntityType == RoutingMode.Point)
                        continue;
                }

                verticesToSmooth.Add(poly);
            }

            IwMeshClassReferenceGeometryContainer refGeomHolder = new IwMeshClassReferenceGeometryContainer(Mesh);

            // The tolerance is one percent of edgeSize, e.g. 0.02 for 2.0, and the smoother works
            // against the prepared mesh as reference geometry.
            double tol = edgeSize / 100.0;
            IwMeshSmoother.SmoothVerticesAveraging(verticesToSmooth, tol, 10, null, refGeomHolder);
        }

        /// <summary>
        /// Puts SubD creases on edges whose vertices lie on reference curves or points.
        /// </summary>
        /// <param name="result"></param>
        public void PutCreasesOnResult(IwPolyBrep result)
        {
            IwTArray<IwPolyVertex> polyVerts = result.GetPolyVertices();
            IwTArray<IwPolyEdge> polyEdges = result.GetPolyEdges();

            // Existing SubD attributes are cleared first so that creases from an earlier
            // classification do not remain.
            foreach (IwPolyEdge edge in polyEdges)
                edge.RemoveSubDAttribute();

            foreach (IwPolyVertex p in polyVerts)
                p.RemoveSubDAttribute();

            // One attribute object is shared by every creased edge.
            EdgeSubDAttr edgeSubDAttr = new EdgeSubDAttr();
            edgeSubDAttr.CreaseStrength = 100;
            edgeSubDAttr.Style = EdgeSubDStyle.Crease;
            foreach (IwPolyEdge edge in polyEdges)
            {
                IwPolyVertex start = edge.StartVertex;
                IwPolyVertex end = edge.EndVertex;

                PointClassification startClass = SubDVertexClassifications[start];

                // An edge is creased only when both ends are classified and neither is on a
                // surface, so curve to curve, curve to point and point to point. Curve ends on
                // different entities are reported but still creased.
                if (startClass != null)
                {
                    if (startClass.EntityType != RoutingMode.Surface)
                    {
                        PointClassification endClass = SubDVertexClassifications[end];

                        if (endClass != null)
                        {
                            if (endClass.EntityType != RoutingMode.Surface)
                            {
                                if (startClass.EntityType == RoutingMode.Curve && endClass.EntityType == RoutingMode.Curve)
                                {
                                    if (startClass.Entity != endClass.Entity)
                                        IwAssert.Message("Case not handled.");
                                }

                                edge.AddSubDAttribute(edgeSubDAttr);

                                // Ends classified to a point also get a full-strength vertex
                                // crease.
                                if (startClass.EntityType == RoutingMode.Point)
                                {
                                    VertexSubDAttr vsa = new VertexSubDAttr();
                                    vsa.CreaseStrength = 100;
                                    start.AddSubDAttribute(vsa);
                                }
                                if (endClass.EntityType == RoutingMode.Point)
                                {
                                    VertexSubDAttr vsa = new VertexSubDAttr();
                                    vsa.CreaseStrength = 100;
                                    end.AddSubDAttribute(vsa);
                                }
                            }
                        }
                    }
                }
            }

            // Remove the longest edge of fully creased triangles
            IwTArray<IwPolyFace> faces = result.GetPolyFaces();
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            // A triangle with all three sides creased loses its longest side. For example, sides
            // 1.0, 1.0 and 1.4 lose the 1.4 side, which merges the triangle into its neighbour.
            foreach (IwPolyFace face in faces)
            {
                if (face.GetNumberOfPolyEdges() <= 3)
                {
                    face.GetPolyEdges(edges);

                    int numCreases = 0;
                    foreach (IwPolyEdge tedge in edges)
                    {
                        double crease;
                        if (tedge.IsSubDCrease(out crease))
                            numCreases++;
                    }
                    if (numCreases == 3)
                    {
                        // maxLength starts at zero, so a triangle whose sides all have zero length
                        // selects nothing.
                        double maxLength = 0;
                        IwPolyEdge toRemove = null;
                        foreach (IwPolyEdge tedge in edges)
                        {
                            double tempLength = tedge.Length();

                            if (tempLength > maxLength)
                            {
                                maxLength = tempLength;
                                toRemove = tedge;
                            }
                        }

                        if (toRemove != null)
                        {
                            bool done = result.RemoveEdgeBetweenCoplanarFaces(toRemove, true, null);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds a mapping from a poly vertex to a brep vertex unless the poly vertex is already mapped.
        /// </summary>
        /// <param name="vertexMap"></param>
        /// <param name="vert"></param>
        /// <param name="brepVert"></param>
        public void AddVertexRelationship(Dictionary<IwPolyVertex, IwVertex> vertexMap, IwPolyVertex vert, IwVertex brepVert)
        {
            // An existing mapping is left unchanged; only a vertex not yet in the map is added
            // with brepVert.
            if (vertexMap.ContainsKey(vert))
            {
                IwVertex result = vertexMap[vert];
            }
            else
                vertexMap.Add(vert, brepVert);
        }

        /// <summary>
        /// Tests whether the previous lamina edge lies on the same curve as this one and, if their lengths differ a lot, moves the shared vertex along the reference curve.
        /// </summary>
        /// <param name="currentLamina"></param>
        /// <param name="referenceGeometry"></param>
        public void FixPreviousLaminaEdgeOnSameCurve(IwPolyEdge currentLamina, IwBrep referenceGeometry)
        {
            double crease;
            // A creased start vertex is never moved.
            if (currentLamina.StartVertex.IsSubDCrease(out crease))
                return;

            IwPolyEdge previousLamina = currentLamina.PreviousLaminaEdge();
            if (previousLamina == null)
                return;

            double lenCurrent = currentLamina.Length();
            double lenPrevious = previousLamina.Length();

            // Lengths within 10 percent of each other need no change.
            double ratioLengths = lenCurrent / lenPrevious;

            if (ratioLengths > 0.9 && ratioLengths < 1.1)
                return;

            BrepConstraintAttribute constraintAttributesCurrent = currentLamina.FindAttribute(BrepConstraintAttributeId) as BrepConstraintAttribute;
            BrepConstraintAttribute constraintAttributesPrevious = previousLamina.FindAttribute(BrepConstraintAttributeId) as BrepConstraintAttribute;

            BrepConstraintAttribute constraintVertex = currentLamina.StartVertex.FindAttribute(BrepConstraintAttributeId) as BrepConstraintAttribute;
            // A start vertex tied to a reference vertex is not moved.
            if (constraintVertex != null)
            {
                if (constraintVertex.PointVertexID != 0)
                    return;
            }

            // Both edges must carry constraints naming the same reference curve edge.
            if (constraintAttributesCurrent == null || constraintAttributesPrevious == null)
                return;

            if (constraintAttributesCurrent.CurveEdgeID != constraintAttributesPrevious.CurveEdgeID)
                return;

            IwEdge referenceEdge = referenceGeometry.GetEdgeFromID(constraintAttributesPrevious.CurveEdgeID);

            // Only a difference over 20 percent moves the vertex, so ratios between 1.1 and 1.2
            // pass the first test and still leave it unchanged.
            if (lenCurrent > 1.2 * lenPrevious || lenPrevious > 1.2 * lenCurrent)
            {
                // The target is halfway between the shared vertex and the midpoint of the two
                // outer ends, projected onto the reference edge. For example, previous from 0 to 1
                // and current from 1 to 4 on a line give lengths 1 and 3; the target is (2 + 1) /
                // 2 = 1.5, leaving lengths 1.5 and 2.5.
                IwVector3d avg = ((currentLamina.EndPoint + previousLamina.StartPoint) / 2 + currentLamina.StartPoint) / 2;
                referenceEdge.ClosestPoint(avg, out bool bRes, out double t, out double dist);
                // If the projection fails the vertex stays where it is.
                if (bRes)
                {
                    IwVector3d points = new IwVector3d();
                    referenceEdge.Curve.EvaluatePoint(t, ref points);
                    currentLamina.StartVertex.Point = points;
                }
            }
        }

        /// <summary>
        /// Tests whether the next lamina edge lies on the same curve as this one and, if their lengths differ a lot, moves the shared vertex along the reference curve.
        /// </summary>
        /// <param name="currentLamina"></param>
        /// <param name="referenceGeometry"></param>
        public void FixNextLaminaEdgeOnSameCurve(IwPolyEdge currentLamina, IwBrep referenceGeometry)
        {
            double crease;
            // Mirror of FixPreviousLaminaEdgeOnSameCurve, working on the end vertex and the
            // following boundary edge.
            if (currentLamina.EndVertex.IsSubDCrease(out crease))
                return;

            IwPolyEdge nextLamina = currentLamina.NextLaminaEdge();
            if (nextLamina == null)
                return;

            double lenCurrent = currentLamina.Length();
            double lenNext = nextLamina.Length();

            double ratioLengths = lenCurrent / lenNext;

            if (ratioLengths > 0.9 && ratioLengths < 1.1)
                return;

            BrepConstraintAttribute constraintAttributesCurrent = currentLamina.FindAttribute(BrepConstraintAttributeId) as BrepConstraintAttribute;
            BrepConstraintAttribute constraintAttributesNext = nextLamina.FindAttribute(BrepConstraintAttributeId) as BrepConstraintAttribute;

            BrepConstraintAttribute constraintVertex = currentLamina.EndVertex.FindAttribute(BrepConstraintAttributeId) as BrepConstraintAttribute;
            if (constraintVertex != null)
            {
                if (constraintVertex.PointVertexID != 0)
                    return;
            }

            if (constraintAttributesCurrent == null || constraintAttributesNext == null)
                return;

            if (constraintAttributesCurrent.CurveEdgeID != constraintAttributesNext.CurveEdgeID)
                return;

            IwEdge referenceEdge = referenceGeometry.GetEdgeFromID(constraintAttributesNext.CurveEdgeID);

            if (lenCurrent > 1.2 * lenNext || lenNext > 1.2 * lenCurrent)
            {
                // For example, current from 0 to 3 and next from 3 to 4 give lengths 3 and 1; the
                // target is ((0 + 4) / 2 + 3) / 2 = 2.5, leaving lengths 2.5 and 1.5.
                IwVector3d avg = ((currentLamina.StartPoint + nextLamina.EndPoint) / 2 + currentLamina.EndPoint) / 2;
                referenceEdge.ClosestPoint(avg, out bool bRes, out double t, out double dist);
                if (bRes)
                {
                    IwVector3d points = new IwVector3d();
                    referenceEdge.Curve.EvaluatePoint(t, ref points);
                    currentLamina.EndVertex.Point = points;
                }
            }
        }

        /// <summary>
        /// Squeezes short manifold edges next to constrained lamina edges when they end in a valence 2 vertex.
        /// </summary>
        /// <param name="poly"></param>
        /// <param name="referenceGeometry"></param>
        public void RemoveValence2VerticesAdjacentToLaminaBoundary(IwPolyBrep poly, IwBrep referenceGeometry)
        {
            IwTArray<IwPolyEdge> laminas = new IwTArray<IwPolyEdge>();

            poly.GetLaminaEdges(laminas);

            // Only boundary edges carrying a constraint are considered.
            foreach (IwPolyEdge current in laminas)
            {
                BrepConstraintAttribute lam0 = current.FindAttribute(BrepConstraintAttributeId) as BrepConstraintAttribute;
                if (lam0 == null)
                    continue;


                // iter is the next edge round the face from the boundary edge and must be
                // interior.
                IwPolyEdge iter = current.CCWPolyEdge;

                if (!iter.IsManifold())
                    continue;

                // When iter ends in a valence 2 vertex, the distance from iter's start to the end
                // of the edge after it spans the two edges around that vertex. For example, with a
                // quad size of 1, a span of 0.8 collapses iter onto its start vertex and a span of
                // 1.5 does not.
                if (iter.EndVertex.ComputeValence() == 2)
                {
                    IwPolyEdge iterNext = iter.CCWPolyEdge;// to next one along mesh to get a sense of scale
                    IwVector3d iterEnd = iter.StartPoint;

                    if (iterEnd.DistanceBetween(iterNext.EndPoint) < SubDEdgeLength * 1.1)
                        poly.SqueezeEdge(iter, iter.StartVertex, false, false);
                }
            }
        }

        /// <summary>
        /// Removes manifold edges around constrained boundary vertices whose faces or angles are irregular.
        /// </summary>
        /// <param name="poly"></param>
        /// <param name="referenceGeometry"></param>
        public void RemoveProblematicEdgesAroundLaminaBoundary(IwPolyBrep poly, IwBrep referenceGeometry)
        {
            IwTArray<IwPolyEdge> manifoldPass1Edges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> starting = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> laminaEdges = new IwTArray<IwPolyEdge>();
            poly.GetLaminaEdges(laminaEdges);

            // The first phase flags constrained boundary vertices with irregular surroundings.
            foreach (IwPolyEdge lamina in laminaEdges)
            {
                BrepConstraintAttribute constraintLamina = lamina.FindAttribute(BrepConstraintAttributeId) as BrepConstraintAttribute;
                if (constraintLamina == null)
                    continue;

                // The edge must follow a reference curve, its previous boundary edge must also be
                // constrained, and its start vertex must be constrained to a curve or a point.
                if (constraintLamina.CurveEdgeID == 0)
                    continue;

                IwPolyEdge previousLamina = lamina.PreviousLaminaEdge();
                if (previousLamina == null)
                    continue;

                if (!(previousLamina.FindAttribute(BrepConstraintAttributeId) is BrepConstraintAttribute))
                    continue;

                BrepConstraintAttribute constraintAttributesVertexOnEdge = lamina.StartVertex.FindAttribute(BrepConstraintAttributeId) as BrepConstraintAttribute;

                if (constraintAttributesVertexOnEdge == null)
                    continue;

                if (constraintAttributesVertexOnEdge.CurveEdgeID == 0 && constraintAttributesVertexOnEdge.PointVertexID == 0)
                    continue;

                // The vertex is flagged when the boundary face is not a quad or when other than
                // exactly one interior edge leaves the start vertex.
                bool find1 = false;
                if (lamina.PolyFace.GetNumberOfPolyEdges() != 4)
                    find1 = true;

                lamina.StartVertex.GetStartingPolyEdges(starting);
                int manifold = 0;
                foreach (IwPolyEdge startEdge in starting)
                {
                    if (startEdge.IsManifold())
                        manifold++;
                }

                if (manifold != 1)
                    find1 = true;

                // It is also flagged when the corner angle here and the angle at the interior edge
                // across the face's previous side differ by more than 20 percent. For example, 90
                // and 60 degrees give a ratio of 1.5 and flag; 90 and 80 give 1.125 and do not.
                double angleRad = lamina.CalculatePositiveCCWAngleDeg();

                IwPolyEdge onBoundary = lamina.CWPolyEdge.Radial;

                if (onBoundary != null)
                {
                    if (onBoundary.IsManifold())
                    {
                        double angleRadRad = onBoundary.CalculatePositiveCCWAngleDeg();

                        double ratioAngles = angleRad / angleRadRad;

                        if (ratioAngles < 0.8 || ratioAngles > 1.2)
                            find1 = true;
                    }
                }

                // starting still holds the edges leaving this start vertex, so the interior ones
                // among them are collected.
                if (find1)
                {
                    foreach (IwPolyEdge startEdge in starting)
                    {
                        if (startEdge.IsManifold())
                            manifoldPass1Edges.Add(startEdge);
                    }
                }
            }

            HashSet<IwPolyEdge> remove = new HashSet<IwPolyEdge>();

            // The second phase also queues the interior edges leaving the far end of each flagged
            // edge, skipping any whose other half is already queued so each shared edge is removed
            // from one side.
            foreach (IwPolyEdge first in manifoldPass1Edges)
            {
                bool add = remove.Add(first);
                first.EndVertex.GetStartingPolyEdges(starting);
                foreach (IwPolyEdge other in starting)
                {
                    if (!other.IsManifold())
                        continue;

                    if (remove.Contains(other.Radial))
                        continue;

                    bool add2 = remove.Add(other);
                }
            }

            // A disposed entry was consumed by an earlier removal in this loop.
            foreach (IwPolyEdge bad in remove)
            {
                if (bad.IsDisposed)
                    continue;

                bool deleted = poly.RemoveEdgeBetweenCoplanarFaces(bad, true, null);
            }

            // The removals can leave edges with the same face on both sides, which are cleared
            // next.
            DeleteIsthmasAndStrutEdges(poly);
        }

        /// <summary>
        /// Removes interior edges that have the same face on both sides.
        /// </summary>
        /// <param name="poly"></param>
        public void DeleteIsthmasAndStrutEdges(IwPolyBrep poly)
        {
            HashSet<IwPolyEdge> polyEdgesToDelete = new HashSet<IwPolyEdge>();
            polyEdgesToDelete.Clear();
            // Get Isthmas
            IwTArray<IwPolyEdge> edges = poly.GetPolyEdges();
            // An interior edge with the same face on both sides and neither end on the boundary is
            // queued, and only one of its two halves goes in the set.
            foreach (IwPolyEdge e in edges)
            {
                if (!e.IsManifold())
                    continue;

                if (e.StartVertex.IsLaminaVertex() || e.EndVertex.IsLaminaVertex())
                    continue;

                if (e.PolyFace == e.Radial.PolyFace)
                {
                    if (!polyEdgesToDelete.Contains(e.Radial))
                    {
                        bool added = polyEdgesToDelete.Add(e);
                    }
                }
            }

            // Entries disposed by an earlier removal in this loop are skipped.
            foreach (IwPolyEdge stripEdge in polyEdgesToDelete)
            {
                if (stripEdge.IsDisposed)
                    continue;

                bool removed = poly.RemoveEdgeBetweenCoplanarFaces(stripEdge, true, null);
            }
        }

        /// <summary>
        /// Adds strut edges from constrained lamina vertices into the mesh in the direction of their binormals, then cleans up the faces around them.
        /// </summary>
        /// <param name="poly"></param>
        /// <param name="laminaEdgeBinormals"></param>
        public void MakeStrutEdgesOnEmptyLaminaEdges(IwPolyBrep poly, Dictionary<IwPolyEdge, IwVector3d> laminaEdgeBinormals)
        {
            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> laminaEdges = new IwTArray<IwPolyEdge>();
            poly.GetLaminaEdges(laminaEdges);

            // The first pass grows a strut into the face at the start of a boundary edge whose
            // previous edge in the face is also on the boundary. The edge must follow a reference
            // curve, and its start vertex must lie on that curve or on a reference vertex.
            foreach (IwPolyEdge lamina in laminaEdges)
            {
                IwPolyVertex start = lamina.StartVertex;

                IwPolyEdge cw = lamina.CWPolyEdge;
                if (!cw.IsLamina())
                    continue;

                IwPolyEdge cwCW = cw.CWPolyEdge;
                if (!cwCW.IsLamina())
                    cwCW = null;

                IwPolyEdge ccw = lamina.CCWPolyEdge;
                if (!ccw.IsLamina())
                    ccw = null;

                BrepConstraintAttribute constraintLamina = lamina.FindAttribute(BrepConstraintAttributeId) as BrepConstraintAttribute;
                if (constraintLamina != null)
                {
                    if (constraintLamina.CurveEdgeID != 0)
                    {
                        BrepConstraintAttribute constraintAttributesVertexOnEdge = start.FindAttribute(BrepConstraintAttributeId) as BrepConstraintAttribute;

                        if (constraintAttributesVertexOnEdge.CurveEdgeID == constraintLamina.CurveEdgeID || constraintAttributesVertexOnEdge.PointVertexID != 0)
                        {
                            double fromLength = Math.Min(lamina.Length(), cw.Length());
                            if (cwCW != null)
                                fromLength = Math.Min(fromLength, 1.5 * cwCW.Length());

                            if (ccw != null)
                                fromLength = Math.Min(fromLength, 1.5 * ccw.Length());

                            fromLength = SubDEdgeLength;

                            // The direction is the average of the two boundary edges' stored
                            // binormals. For example, (0,1,0) and (1,0,0) give (0.707,0.707,0)
                            // after unitizing. Both edges must already be keys of
                            // laminaEdgeBinormals or the lookup throws.
                            IwVector3d binScaled = (laminaEdgeBinormals[lamina] + laminaEdgeBinormals[cw]) / 2;
                            binScaled.Unitize();
                            IwVector3d desiredLoc = start.Point + fromLength * binScaled;
                            bool found = false;
                            IwVector3d found2 = new IwVector3d();

                            // The target is pulled onto the prepared mesh. If that brings it
                            // closer to start than 90 percent of fromLength, it is re-aimed from
                            // start through the snapped point at full length and snapped again, up
                            // to ten retries. For example, fromLength 1 and a snapped distance of
                            // 0.6 trigger a retry.
                            Mesh.ClosestPoint(desiredLoc, poly.Tolerance, ref found, ref found2);
                            if (found)
                                desiredLoc = found2;

                            double closeness = desiredLoc.DistanceBetween(start.Point);
                            int problems = 0;
                            while (closeness < 0.9 * fromLength)
                            {
                                problems++;

                                if (problems > 10)
                                    break;

                                IwVector3d newVect = desiredLoc - start.Point;
                                newVect.Unitize();

                                desiredLoc = start.Point + fromLength * newVect;

                                Mesh.ClosestPoint(desiredLoc, poly.Tolerance, ref found, ref found2);

                                if (found)
                                    desiredLoc = found2;

                                closeness = desiredLoc.DistanceBetween(start.Point);

                                if (closeness < 0.9 * fromLength)
                                    IwAssert.Message("Case not handled.");
                            }

                            IwPolyEdge pe;
                            IwPolyVertex pv;
                            IwPolyLoop pl;
                            // The strut is a new single-vertex loop at the target inside the
                            // boundary face, joined to start by an edge.
                            lamina.PolyFace.MakeSingleVertexLoop(desiredLoc, poly.Tolerance, out pv, out pe, out pl);
                            IwPolyEdge n = null;
                            lamina.PolyFace.MakeEdgeToSingleVertexLoop(start, pv, true, ref n);
                        }
                    }
                }
            }

            // The second pass looks at the end of each boundary edge's next edge: when that end is
            // interior and of valence 1, it is a strut tip.
            HashSet<IwPolyEdge> polyEdgesToDelete = new HashSet<IwPolyEdge>();
            poly.GetLaminaEdges(laminaEdges);

            foreach (IwPolyEdge lamina in laminaEdges)
            {
                IwPolyEdge ccw = lamina.CCWPolyEdge;

                if (ccw.EndVertex.IsLaminaVertex())
                    continue;

                if (ccw.EndVertex.ComputeValence() != 1)
                    continue;

                double minLength = ccw.Length();
                IwVector3d ccwPt = ccw.EndPoint;

                // Interior edges of the same face that are neither isthmuses nor touching the
                // boundary are queued, one half per pair, when they pass within half the strut's
                // length of the tip. For example, a strut of 1.0 queues edges passing within 0.5.
                lamina.PolyFace.GetPolyEdges(polyEdges);
                foreach (IwPolyEdge polyEdge in polyEdges)
                {
                    if (!polyEdge.IsManifold())
                        continue;

                    if (polyEdge.PolyFace == polyEdge.Radial.PolyFace)
                        continue;

                    if (polyEdge.StartVertex.IsLaminaVertex())
                        continue;

                    if (polyEdge.EndVertex.IsLaminaVertex())
                        continue;

                    IwGeometryUtilities.SegmentPointDistance(polyEdge.StartPoint, polyEdge.EndPoint, ccwPt, out double distToEdge, out double t);
                    if (distToEdge < minLength / 2)
                    {
                        if (!polyEdgesToDelete.Contains(polyEdge.Radial))
                        {
                            bool added = polyEdgesToDelete.Add(polyEdge);
                        }
                    }
                }
            }

            foreach (IwPolyEdge bad in polyEdgesToDelete)
            {
                bool deleted = poly.RemoveEdgeBetweenCoplanarFaces(bad, true, null);
            }

            // The removals can create isthmuses, which are cleared before the third pass.
            DeleteIsthmasAndStrutEdges(poly);

            poly.GetLaminaEdges(laminaEdges);
            // The third pass makes up to 20 tries per boundary edge. ac runs from the start of the
            // previous edge to the end of the next edge, the side opposite the boundary edge, and
            // cc is the boundary edge's CCWVector.
            foreach (IwPolyEdge weird in laminaEdges)
            {
                int counter = 0;
                while (true)
                {
                    counter++;
                    if (counter > 20)
                    {
                        break;
                    }

                    IwVector3d cc = weird.CCWVector;
                    IwVector3d cw = weird.CWPolyEdge.StartPoint;

                    IwVector3d ac = weird.CCWPolyEdge.EndPoint - cw;

                    bool bRes = false;

                    // The loop stops once the opposite side points the same way as cc and the two
                    // lengths are within a factor of 1.5 of each other.
                    if (ac.Dot(cc) < 0)
                        bRes = true;

                    bool long_length = false;

                    if (ac.Length() > 1.5 * cc.Length() || 1.5 * ac.Length() < cc.Length())
                        long_length = true;

                    if (!bRes && !long_length)
                        break;

                    double lengthTo = weird.CWPolyEdge.Length();
                    double lengthToFrom = weird.CCWPolyEdge.Length();

                    // When one neighbour is over 10 percent longer, its far vertex is moved until
                    // both neighbours match. For example, 2.0 and 1.0 give ratio 0.5, so the
                    // longer edge's start moves to its midpoint and leaves it at 1.0.
                    if (lengthTo > lengthToFrom * 1.1)
                    {
                        double ratio = lengthToFrom / lengthTo;
                        double ratio2 = 1 - ratio;
                        weird.CWPolyEdge.StartVertex.Point = weird.CWPolyEdge.Evaluate(ratio2);
                    }
                    else if (lengthToFrom > lengthTo * 1.1)
                    {
                        double ratio = lengthTo / lengthToFrom;
                        weird.CCWPolyEdge.EndVertex.Point = weird.CCWPolyEdge.Evaluate(ratio);
                    }

                    weird.CWPolyEdge.StartVertex.Point = weird.CWPolyEdge.Evaluate(0.2);
                    weird.CCWPolyEdge.EndVertex.Point = weird.CCWPolyEdge.Evaluate(0.8);
                }
            }
        }

        /// <summary>
        /// Removes edges between large faces and adjacent interior triangles.
        /// </summary>
        /// <param name="poly"></param>
        public void RemoveTrianglesInsideLargeFaces(IwPolyBrep poly)
        {
            IwTArray<IwPolyFace> faces = poly.GetPolyFaces();
            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> otherEdges = new IwTArray<IwPolyEdge>();

            HashSet<IwPolyEdge> commonEdgesNear = new HashSet<IwPolyEdge>();

            // Only faces with six or more edges act as hosts.
            foreach (IwPolyFace face in faces)
            {
                if (face.GetNumberOfPolyEdges() < 6)
                    continue;

                face.GetPolyEdges(polyEdges);

                foreach (IwPolyEdge edge in polyEdges)
                {
                    if (edge.IsLamina())
                        continue;

                    // A neighbouring triangle is absorbed only if none of its edges is on the
                    // boundary and none of them starts at a boundary vertex.
                    IwPolyEdge radial = edge.Radial;
                    if (radial.PolyFace.GetNumberOfPolyEdges() != 3)
                        continue;

                    radial.PolyFace.GetPolyEdges(otherEdges);

                    bool toAdd = false;
                    foreach (IwPolyEdge other in otherEdges)
                    {
                        if (other.IsLamina() || other.StartVertex.IsLaminaVertex())
                            toAdd = true;
                    }

                    if (toAdd)
                        continue;

                    // Checking the other half keeps each shared edge in the set once.
                    if (commonEdgesNear.Contains(radial))
                        continue;

                    bool added = commonEdgesNear.Add(edge);
                }
            }

            IwTArray<IwPolyFace> nonQuads = new IwTArray<IwPolyFace>();

            // Each removal merges the triangle into the large face, and isthmuses left over are
            // cleared afterwards.
            foreach (IwPolyEdge edge in commonEdgesNear)
            {
                bool deleted = poly.RemoveEdgeBetweenCoplanarFacesAndDeletePolyEdgesFace(edge, true, nonQuads);
            }

            DeleteIsthmasAndStrutEdges(poly);
        }

        /// <summary>
        /// Combines adjacent large faces that share at least two edges, unless both touch the boundary.
        /// </summary>
        /// <param name="poly"></param>
        public void CombineAdjacentLargeFaces(IwPolyBrep poly)
        {
            IwTArray<IwPolyFace> faces = poly.GetPolyFaces();
            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> otherEdges = new IwTArray<IwPolyEdge>();

            HashSet<IwPolyEdge> commonEdgesNear = new HashSet<IwPolyEdge>();

            foreach (IwPolyFace face in faces)
            {
                if (face.GetNumberOfPolyEdges() < 6)
                    continue;

                face.GetPolyEdges(polyEdges);

                // lamina records whether this large face touches the boundary.
                bool lamina = false;
                foreach (IwPolyEdge edge in polyEdges)
                {
                    if (edge.IsLamina())
                        lamina = true;
                }

                foreach (IwPolyEdge edge in polyEdges)
                {
                    if (!edge.IsManifold())
                        continue;

                    // The neighbour must have five or more edges.
                    if (edge.Radial.PolyFace.GetNumberOfPolyEdges() < 5)
                        continue;

                    bool toAdd = false;
                    edge.Radial.PolyFace.GetPolyEdges(otherEdges);

                    // notIntersect counts the neighbour's edges shared with this face. The pair is
                    // skipped when fewer than two edges are shared or when both faces touch the
                    // boundary. For example, a hexagon and a pentagon sharing two edges, with only
                    // one of them on the boundary, are merged.
                    int notIntersect = 0;
                    foreach (IwPolyEdge other in otherEdges)
                    {
                        if (other.IsLamina())
                            toAdd = true;
                        else if (other.Radial.PolyFace == face)
                            notIntersect++;
                    }

                    if ((toAdd && lamina) || notIntersect < 2)
                        continue;

                    if (commonEdgesNear.Contains(edge.Radial))
                        continue;

                    bool added = commonEdgesNear.Add(edge);
                }
            }

            IwTArray<IwPolyFace> nonQuads = new IwTArray<IwPolyFace>();

            foreach (IwPolyEdge edge in commonEdgesNear)
            {
                bool deleted = poly.RemoveEdgeBetweenCoplanarFacesAndDeletePolyEdgesFace(edge, true, nonQuads);
            }

            DeleteIsthmasAndStrutEdges(poly);
        }

        /// <summary>
        /// Reports non manifold edges, zero length edges and degenerate faces.
        /// </summary>
        /// <param name="poly"></param>
        public void ValidatePoly(IwPolyBrep poly)
        {
            // Reports through messages only and leaves the poly unchanged.
            IwAssert.Message("Validating poly with solid attributes.");

            if (poly.GetNonManifoldEdges().Size > 0)
                IwAssert.Message("Non manifold edges found");

            if (poly.FindZeroLengthEdges().Size > 0)
                IwAssert.Message("Zero Length Edges Found");

            if (poly.FindDegenerateFaces().Size > 0)
                IwAssert.Message("Degenerate Faces Found");
        }
        /// <summary>
        /// Cleans up the boundary of the result so that extraordinary points stay away from corners and quads are maximized.
        /// </summary>
        /// <param name="poly"></param>
        public void MakeLaminaBoundariesNiceQuads(IwPolyBrep poly, IwBrep referenceGeometry)
        {
            // Binormals of the boundary edges as they stand now; the strut step looks edges up
            // here, so boundary edges created by the steps in between have no entry.
            Dictionary<IwPolyEdge, IwVector3d> laminaEdgeBinormals = new Dictionary<IwPolyEdge, IwVector3d>();
            IwTArray<IwPolyEdge> laminaEdges = new IwTArray<IwPolyEdge>();
            poly.GetLaminaEdges(laminaEdges);

            foreach (IwPolyEdge lamina in laminaEdges)
            {
                IwVector3d normal = lamina.PolyFace.GetNormal(true);
                IwVector3d binormal = lamina.ComputeBinormal();
                binormal.Unitize();
                laminaEdgeBinormals.Add(lamina, binormal);
            }

            Gfx.Show(false);

            // The constrained corners and valence 2 spans are cleaned and large faces merged and
            // absorbed before struts are grown and connected. Triangles are absorbed again and the
            // remaining large faces filled before degenerate faces are removed.
            RemoveProblematicEdgesAroundLaminaBoundary(poly, referenceGeometry);

            RemoveValence2VerticesAdjacentToLaminaBoundary(poly, referenceGeometry);

            CombineAdjacentLargeFaces(poly);

            RemoveTrianglesInsideLargeFaces(poly);

            MakeStrutEdgesOnEmptyLaminaEdges(poly, laminaEdgeBinormals);

            ConnectStrutEdgesOnBoundaries(poly);

            RemoveTrianglesInsideLargeFaces(poly);

            FillInNSidedFaces(poly);

            poly.RemoveDegenerateFaces(360);
        }

        /// <summary>
        /// Fill in sharp corners of n-sided faces with triangles.
        /// </summary>
        /// <param name="poly"></param>
        /// <param name="maxCornerAngle"></param>
        public void FillInNSidedCornersWithTriangles(IwPolyBrep poly, double maxCornerAngle)
        {
            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
            bool failed = true;
            // Each pass stops scanning a face after one cut, because the cut changes that face;
            // passes repeat until one makes no cut.
            while (failed)
            {
                failed = false;
                IwTArray<IwPolyFace> poyyFacess = poly.GetPolyFaces();
                int numERror = 0;
                foreach (IwPolyFace face in poyyFacess)
                {
                    // Faces with fewer than five edges are left alone.
                    if (face.GetNumberOfPolyEdges() < 5)
                        continue;

                    face.GetPolyEdges(polyEdges);
                    foreach (IwPolyEdge edge in polyEdges)
                    {
                        IwVector3d ccw = edge.CCWVector;
                        // A corner counts as sharp when the angle between this edge's CCWVector
                        // and the previous edge's CWVector is below maxCornerAngle.
                        if (ccw.AngleBetweenInDegrees(edge.CWPolyEdge.CWVector) < maxCornerAngle)
                        {
                            try
                            {
                                // No cut is made when the previous and next edges start at the
                                // same vertex, since the new edge would join that vertex to
                                // itself.
                                if (edge.CWPolyEdge.StartVertex == edge.CCWPolyEdge.StartVertex)
                                    continue;

                                numERror++;
                                IwPolyEdge res;
                                IwPolyLoop op;
                                IwPolyFace ip;
                                // The new edge joins the start of the previous edge to the start
                                // of the next edge, cutting off the triangle formed with this
                                // edge; an exception from the cut is caught and that corner is
                                // passed over.
                                face.MakeManifoldEdge(edge.CWPolyEdge, edge.CCWPolyEdge, false, out res, out op, out ip);
                                if (poly.FindZeroLengthEdges().Size > 0)
                                    IwAssert.Fails();
                                failed = true;
                                break;
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills faces of six or more edges by paving. Corners sharper than 40 degrees are cut off
        /// first, and the vertices of the remaining large faces are projected onto the prepared
        /// mesh. Each connected cluster of large faces is then paved from SubdividedMesh and either
        /// requadized in place or replaced by the paved faces and sewn.
        /// </summary>
        public void FillInNSidedFaces(IwPolyBrep poly)
        {
            FillInNSidedCornersWithTriangles(poly, 40);

            IwTArray<IwPolyFace> allFaces = poly.GetPolyFaces();
            IwTArray<IwPolyFace> facesToModify = new IwTArray<IwPolyFace>();
            HashSet<IwPolyVertex> vertexes = new HashSet<IwPolyVertex>();
            IwTArray<IwPolyEdge> tempEdges = new IwTArray<IwPolyEdge>();

            foreach (IwPolyFace face in allFaces)
            {
                if (face.GetNumberOfPolyEdges() < 6)
                    continue;

                facesToModify.Add(face);

                face.GetPolyEdges(tempEdges);
                foreach (IwPolyEdge edge in tempEdges)
                {
                    bool added = vertexes.Add(edge.StartVertex);
                }
            }

            bool foundPoint = false;
            IwVector3d pointOnSurface = new IwVector3d();
            foreach (IwPolyVertex v in vertexes)
            {
                // A found point is accepted only within half a quad size, e.g. 0.5 for a quad size
                // of 1, and then replaces the vertex position; otherwise the assertion fires.
                Mesh.ClosestPoint(v.Point, Mesh.Tolerance, ref foundPoint, ref pointOnSurface);

                if (!foundPoint)
                    IwAssert.Fails("Cannot find point on surface.");
                else
                {
                    if ((v.Point.DistanceBetween(pointOnSurface) > SubDEdgeLength / 2.0))
                        IwAssert.Fails("Cannot find point on surface.");
                    else
                        v.Point = pointOnSurface;
                }
            }
            allFaces.Dispose();
            allFaces = poly.GetPolyFaces();

            int numLaminaEdgesBefore = poly.GetNumberLaminaEdges();

            IwTArray<IwPolyFace> edgeConnectedFaces = new IwTArray<IwPolyFace>();
            int sewCount1 = 0, sewCount2 = 0;
            for (int i = 0; i < facesToModify.Size; i++)
            {
                IwPolyFace test = facesToModify[i];
                // A face may have been changed by an earlier cluster's replacement, so its edge
                // count is checked again.
                if (test.GetNumberOfPolyEdges() >= 6)
                {
                    edgeConnectedFaces.ReSet();

                    edgeConnectedFaces.Add(test);
                    bool foundProblem = false;
                    // The cluster grows until stable: each face with more than five edges that
                    // shares a vertex with a face already in the cluster is added.
                    while (!foundProblem)
                    {
                        foundProblem = true;

                        foreach (IwPolyFace face in edgeConnectedFaces)
                        {
                            face.GetPolyEdges(tempEdges);
                            foreach (IwPolyEdge edge in tempEdges)
                            {
                                IwTArray<IwPolyFace> result = new IwTArray<IwPolyFace>();
                                edge.StartVertex.GetPolyFaces(result);

                                foreach (IwPolyFace adjacentFace in result)
                                {
                                    if (adjacentFace.GetNumberOfPolyEdges() > 5)
                                    {
                                        if (!edgeConnectedFaces.DoesContainElement(adjacentFace))
                                        {
                                            foundProblem = false;
                                            edgeConnectedFaces.Add(adjacentFace);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Delete these faces and replace
                    IwTArray<IwPolyFace> addBack = new IwTArray<IwPolyFace>();
                    double totalLengh = 0;
                    int totalEdges = 0;
                    IwTArray<double> edgeLengths = new IwTArray<double>();

                    foreach (IwPolyFace face in edgeConnectedFaces)
                    {
                        IwTArray<IwPolyEdge> pel = face.GetPolyEdges();
                        foreach (IwPolyEdge e in pel)
                        {
                            double len = e.Length();
                            edgeLengths.Add(len);
                            totalLengh += len;
                        }

                        totalEdges += pel.Size;
                        IwTArray<IwPolyFace> connected = new IwTArray<IwPolyFace>();
                        // addBack gathers the cluster plus each face adjacent to it; these are the
                        // faces deleted when the paved faces are spliced in.
                        face.GetAdjacentPolyFaces(true, 0, connected);
                        bool added1 = addBack.AddUnique(face);

                        foreach (IwPolyFace f in connected)
                        {
                            bool added2 = addBack.AddUnique(f);
                        }
                    }

                    bool useEllipticConstraint = true;

                    IwPolyBrep intermediate;

                    // Paving reports whether it enforced planarity or non-planarity; either flag
                    // selects in-place requadizing below instead of the splice.
                    IwQuadPaving.QuadFillFacesWithPaving(poly, SubdividedMesh, 0, 1.0, edgeConnectedFaces, true, false, out bool enforcePlanarity, out bool enforceNonPlanarity, out intermediate, out IwTArray<IwPolyFace> pavedFaces, useEllipticConstraint);

                    IwTArray<IwPolyEdge> istpup = new IwTArray<IwPolyEdge>();

                    #region TEst Code
                    // Checks only: edges shorter than 10 percent of the context edge length are
                    // reported, and a boundary edge whose end vertex has no boundary edge leaving
                    // it asserts.
                    foreach (IwPolyEdge edge in intermediate.GetPolyEdges())
                    {
                        if (edge.Length() < 0.1 * MeshPrep.SubDEdgeLength)
                            IwAssert.Message("tiny edge as test for the case of error.");

                        if (edge.IsLamina())
                        {
                            edge.EndVertex.GetStartingPolyEdges(istpup);
                            int numLaminas = 0;

                            foreach (IwPolyEdge startsup in istpup)
                            {
                                if (startsup.IsLamina())
                                    numLaminas++;
                            }

                            if (numLaminas == 0)
                                IwAssert.Fails();
                        }
                    }
                    #endregion

                    // Planar depth smoothing is applied to the paved faces only in the case where
                    // they are then spliced in.
                    if (!enforcePlanarity && !enforceNonPlanarity)
                        Mesh.PlanarDepthVertexSmoothing(intermediate, 10);

                    if (enforceNonPlanarity || enforcePlanarity)
                    {
                        IwStatus status = poly.RequadizeFaces(edgeConnectedFaces, 0);
                    }

                    else
                    {
                        // The splice deletes the old faces, copies every paved face into poly and
                        // sews within poly's tolerance; the sew counters accumulate across
                        // clusters.
                        poly.DeletePolyFaces(addBack, false, true, true);

                        // Add back the intermediate faces and sew.
                        addBack = intermediate.GetPolyFaces();
                        Dictionary<object, object> dictObjects = new Dictionary<object, object>();
                        poly.CopyFacesFrom(intermediate, addBack, true, true, null, dictObjects, true, false);
                        poly.Sew(poly.Tolerance, true, false, false, ref sewCount1, ref sewCount2, false, false, null, true);
                    }
                }
            }
        }

        /// <summary>
        /// For each boundary edge in a face of five or more edges, first evens out its two
        /// neighbours. It then cuts the face from the next edge's end to the previous edge's start,
        /// leaving the boundary edge in a quad with its neighbours. Finally it evens out both sides
        /// of each new edge and removes neighbouring edges that crowd them.
        /// </summary>
        public void ConnectStrutEdgesOnBoundaries(IwPolyBrep poly)
        {
            IwTArray<IwPolyEdge> laminaEdges = new IwTArray<IwPolyEdge>();
            poly.GetLaminaEdges(laminaEdges);

            HashSet<IwPolyEdge> uniqueModified = new HashSet<IwPolyEdge>();

            foreach (IwPolyEdge lamina in laminaEdges)
            {
                if (lamina.PolyFace.GetNumberOfPolyEdges() < 5)
                    continue;

                IwPolyLoop newLoop = null;
                IwPolyFace newFace = null;
                IwPolyEdge e1 = null, e2 = null, newEdge = null;
                IwPolyEdge ledge1 = lamina.CWPolyEdge;
                IwPolyEdge ledge2 = lamina.CCWPolyEdge;

                // Shorten the longer neighbour until both are of similar length
                while (ledge1.Length() > 1.5 * ledge2.Length())
                {
                    // Each step moves the far vertex 10 percent along, shrinking the longer edge
                    // to 90 percent. Steps stop once it is under 1.5 times the other or no longer
                    // above a third of the quad size. For example, 3.0 against 1.0 with a quad
                    // size of 3 goes 2.7, 2.43, 2.19, 1.97, 1.77, 1.59, 1.43.
                    if (ledge1.Length() > (SubDEdgeLength / 3))
                        ledge1.StartVertex.Point = ledge1.Evaluate(0.1);
                    else
                        break;
                }

                while (ledge2.Length() > 1.5 * ledge1.Length())
                {
                    if (ledge2.Length() > (SubDEdgeLength / 3))
                        ledge2.EndVertex.Point = ledge2.Evaluate(0.9);
                    else
                        break;
                }

                // If the cut cannot be made, the assertion fires and the face is left uncut.
                if (lamina.PolyFace.CanMakeManifoldEdgeNonPlanar(ledge2.EndVertex, ledge1.StartVertex, ref e1, ref e2))
                {
                    lamina.PolyFace.MakeManifoldEdgeAdvanced(poly, e1, e2, false, false, false, ref newEdge, ref newLoop, ref newFace, false);
                    bool added = uniqueModified.Add(newEdge);
                }
                else
                {
                    IwAssert.Fails();
                }
            }
            // Make lengths the same of each side of the new edge. 
            foreach (IwPolyEdge edge in uniqueModified)
            {
                // The same evening-out on the two sides of each new edge, here moving the new
                // edge's own ends 10 percent along the longer side.
                IwPolyEdge ledge1 = edge.CWPolyEdge;
                IwPolyEdge ledge2 = edge.CCWPolyEdge;
                // Shorten the longer neighbour until both are of similar length
                while (ledge1.Length() > 1.5 * ledge2.Length())
                {
                    if (ledge1.Length() > (SubDEdgeLength / 3))
                        edge.StartVertex.Point = ledge1.Evaluate(0.9);
                    else
                        break;
                }

                while (ledge2.Length() > 1.5 * ledge1.Length())
                {
                    if (ledge2.Length() > (SubDEdgeLength / 3))
                        edge.EndVertex.Point = ledge2.Evaluate(0.1);
                    else
                        break;
                }
            }

            // Now, delete neighboring faces to the new edges that are too close - in the interest of less topological modifications.
            RemoveFacesTooCloseToNewEdgesOnLargeFaces(poly, uniqueModified);
        }

        /// <summary>
        /// Removes edges of large faces that crowd the new edges. The face examined is the new
        /// edge's own face, or the face across it when its own has fewer than six edges, and
        /// nothing is done unless that face has six or more.
        /// </summary>
        public void RemoveFacesTooCloseToNewEdgesOnLargeFaces(IwPolyBrep poly, HashSet<IwPolyEdge> newEdges)
        {
            HashSet<IwPolyEdge> removeEdges = new HashSet<IwPolyEdge>();
            IwTArray<IwPolyEdge> edgesOfFace = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> edgesOfNeighboringFace = new IwTArray<IwPolyEdge>();
            foreach (IwPolyEdge ne in newEdges)
            {
                IwPolyFace faceToCheck = ne.PolyFace;
                if (faceToCheck.GetNumberOfPolyEdges() < 6)
                {
                    if (ne.IsManifold())
                        faceToCheck = ne.Radial.PolyFace;
                }

                if (faceToCheck.GetNumberOfPolyEdges() >= 6)
                {
                    double averageEdgeLength = 0;
                    faceToCheck.GetPolyEdges(edgesOfFace);

                    foreach (IwPolyEdge temp in edgesOfFace)
                        averageEdgeLength += temp.Length();

                    // The average edge length of the large face sets the closeness limit, e.g. six
                    // edges totalling 6.0 give 1.0 and a limit of 0.5.
                    double averageLength = averageEdgeLength / edgesOfFace.Size;
                    // The new edge, its two neighbours, other new edges and non-manifold edges are
                    // never removed here.
                    foreach (IwPolyEdge neighbor in edgesOfFace)
                    {
                        if (newEdges.Contains(neighbor))
                            continue;

                        if (neighbor == ne)
                            continue;

                        if (neighbor == ne.CCWPolyEdge)
                            continue;

                        if (neighbor == ne.CWPolyEdge)
                            continue;

                        if (!neighbor.IsManifold())
                            continue;

                        {
                            IwPolyFace face = neighbor.Radial.PolyFace;
                            // An edge is removed when the quad across it shares more than two
                            // edges with the large face and none with the boundary, so the quad
                            // merges in.
                            if (face.GetNumberOfPolyEdges() == 4)
                            {
                                face.GetPolyEdges(edgesOfNeighboringFace);

                                int connections = 0;
                                int lams = 0;
                                foreach (IwPolyEdge check in edgesOfNeighboringFace)
                                {
                                    if (check.IsManifold())
                                    {
                                        if (check.Radial.PolyFace == faceToCheck)
                                            connections++;
                                    }
                                    else if (check.IsLamina())
                                        lams++;
                                }

                                if (lams > 0)
                                    continue;

                                if (connections > 2)
                                {
                                    if (ne.IsManifold() && removeEdges.Contains(ne.Radial))
                                        continue;

                                    bool added = removeEdges.Add(neighbor);
                                    continue;
                                }
                            }

                            // Otherwise the edge is removed when its start vertex projects
                            // strictly inside the new edge's segment within the closeness limit.
                            IwGeometryUtilities.SegmentPointDistance(ne.StartPoint, ne.EndPoint, neighbor.StartPoint, out var distToEdge1, out var t1);

                            if (distToEdge1 < averageLength / 2)
                            {
                                if (t1 > 0 && t1 < 1)
                                {
                                    if (!ne.IsManifold() || !removeEdges.Contains(ne.Radial))
                                    {
                                        bool added = removeEdges.Add(neighbor);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            foreach (IwPolyEdge bad in removeEdges)
            {
                if (bad.IsDisposed)
                    continue;

                // Removal goes through the poly the edge belongs to.
                bool deleted = bad.PolyFace.PolyBrep.RemoveEdgeBetweenCoplanarFaces(bad, true, null);
            }
            DeleteIsthmasAndStrutEdges(poly);
        }

        /// <summary>
        /// Runs both adjustments on each boundary edge in turn, next then previous, so a vertex can
        /// be moved once from each of its two edges.
        /// </summary>
        public void EqualizeLaminaEdgeLengthsOnCurve(IwPolyBrep poly, IwBrep referenceGeometry)
        {
            IwTArray<IwPolyEdge> laminaEdges = new IwTArray<IwPolyEdge>();
            poly.GetLaminaEdges(laminaEdges);

            foreach (IwPolyEdge currentLamina in laminaEdges)
            {
                FixNextLaminaEdgeOnSameCurve(currentLamina, referenceGeometry);
                FixPreviousLaminaEdgeOnSameCurve(currentLamina, referenceGeometry);
            }
        }

        /// <summary>
        /// Check only: a boundary edge without a constraint is reported when either end vertex
        /// carries one; nothing is changed.
        /// </summary>
        public void FixLaminaOffEdge(IwPolyBrep poly, IwBrep referenceGeometry)
        {
            IwTArray<IwPolyEdge> laminaEdges = new IwTArray<IwPolyEdge>();
            poly.GetLaminaEdges(laminaEdges);

            foreach (IwPolyEdge currentLamina in laminaEdges)
            {
                if (currentLamina.FindAttribute(BrepConstraintAttributeId) is BrepConstraintAttribute)
                    continue;

                BrepConstraintAttribute constrainAttribAtEdgeStart = currentLamina.StartVertex.FindAttribute(BrepConstraintAttributeId) as BrepConstraintAttribute;
                BrepConstraintAttribute constrainAttribAtEdgeEnd = currentLamina.EndVertex.FindAttribute(BrepConstraintAttributeId) as BrepConstraintAttribute;

                if (constrainAttribAtEdgeStart != null)
                    IwAssert.Message("Case should not happen.");

                if (constrainAttribAtEdgeEnd != null)
                    IwAssert.Message("Case should not happen.");
            }
        }

        /// <summary>
        /// For each curve-constrained boundary edge whose counterclockwise corner angle exceeds 135
        /// degrees, an edge is added at its start through MakeEdgeAtStartOfLamina.
        /// </summary>
        public void InsertEdgesInLargeAngleCorners(IwPolyBrep poly, IwBrep referenceGeometry)
        {
            IwTArray<IwPolyEdge> laminaEdges = new IwTArray<IwPolyEdge>();
            poly.GetLaminaEdges(laminaEdges);

            foreach (IwPolyEdge currentLamina in laminaEdges)
            {
                BrepConstraintAttribute bca = currentLamina.FindAttribute(BrepConstraintAttributeId) as BrepConstraintAttribute;
                if (bca == null)
                    continue;

                if (bca.CurveEdgeID == 0)
                    continue;

                double ccwAngle = currentLamina.CalculatePositiveCCWAngleDeg();
                if (ccwAngle > 135)
                {
                    IwPolyEdge edgeToFill = MakeEdgeAtStartOfLamina(currentLamina);
                }
            }
        }

        /// <summary>
        /// Splits curve-constrained boundary edges along which the reference curve turns
        /// noticeably.
        /// </summary>
        public void SplitLaminaEdgesWithLargeCurveAngle(IwPolyBrep poly, IwBrep referenceGeometry)
        {
            IwTArray<IwPolyEdge> laminaEdges = new IwTArray<IwPolyEdge>();
            poly.GetLaminaEdges(laminaEdges);

            foreach (IwPolyEdge currentLamina in laminaEdges)
            {
                BrepConstraintAttribute constraintAttributesCurrent = currentLamina.FindAttribute(BrepConstraintAttributeId) as BrepConstraintAttribute;

                if (constraintAttributesCurrent == null)
                    continue;

                if (constraintAttributesCurrent.CurveEdgeID == 0)
                    continue;

                IwEdge referenceEdge = referenceGeometry.GetEdgeFromID(constraintAttributesCurrent.CurveEdgeID);
                // The edge's ends are projected onto its reference edge to get curve parameters; a
                // failed projection asserts and skips the edge.
                referenceEdge.ClosestPoint(currentLamina.StartPoint, out bool foundStart, out double startT, out double startDist);
                if (!foundStart)
                {
                    IwAssert.Fails();
                    continue;
                }
                referenceEdge.ClosestPoint(currentLamina.EndPoint, out bool foundEnd, out double endT, out double endDist);
                if (!foundEnd)
                {
                    IwAssert.Fails();
                    continue;
                }

                IwCurve curve = referenceEdge.Curve;
                IwVector3d startPoint = new IwVector3d(), startDeriv1 = new IwVector3d();
                IwVector3d endPoint = new IwVector3d(), endDeriv1 = new IwVector3d();
                curve.Evaluate1st(startT, true, ref startPoint, ref startDeriv1);
                curve.Evaluate1st(endT, true, ref endPoint, ref endDeriv1);

                // The middle parameter is the average of the two end parameters. On a closed curve
                // the edge midpoint is projected instead, because averaging can land across the
                // seam. For example, with parameters from 0 to 1, ends at 0.95 and 0.05 average to
                // 0.5, the opposite side.
                double middle = (startT + endT) / 2;

                if (curve.IsClosed())
                {
                    referenceEdge.ClosestPoint(currentLamina.Evaluate(0.5), out foundStart, out middle, out startDist);
                    if (!foundStart)
                    {
                        IwAssert.Fails();
                        continue;
                    }
                }

                IwVector3d midPoint = new IwVector3d(), midDeriv1 = new IwVector3d();
                curve.Evaluate1st(middle, true, ref midPoint, ref midDeriv1);

                // Turning is the angle from the start tangent to the middle tangent plus the angle
                // from middle to end. For example, 20 plus 15 degrees exceeds 30, and with a quad
                // size of 1 a chord over 0.25 then triggers the split.
                double angleStart = startDeriv1.AngleBetweenInDegrees(midDeriv1);
                double angleEnd = midDeriv1.AngleBetweenInDegrees(endDeriv1);

                double distBetween = startPoint.DistanceBetween(endPoint);

                if (angleStart + angleEnd > 30)
                {
                    if (distBetween > SubDEdgeLength / 4)
                    {
                        // The face is split at this boundary edge. The returned edge and its start
                        // vertex take the same constraint, and that vertex is placed at the
                        // curve's middle point.
                        IwPolyEdge newEdge = null;
                        // Go along edge if too high of a curvature.
                        poly.SplitLaminaFace(currentLamina, true, ref newEdge);
                        newEdge.AddAttribute(constraintAttributesCurrent);
                        newEdge.StartVertex.Point = midPoint;
                        newEdge.StartVertex.AddAttribute(constraintAttributesCurrent);
                    }
                }
            }
        }

        /// <summary>
        /// Finds the boundary edge nearest pnt within maxDist and returns its nearer end vertex if
        /// that lies within vertexTol, otherwise the edge; both outputs stay null when no edge is
        /// that close. For example, maxDist 1 and vertexTol 0.01 with pnt 0.005 from an end return
        /// that vertex.
        /// </summary>
        public void FindClosestLamina(IwTArray<IwPolyEdge> laminas, IwVector3d pnt, double maxDist, double vertexTol, out IwPolyVertex foundVert, out IwPolyEdge foundEdge)
        {
            foundVert = null;
            foundEdge = null;
            // Starts far above any distance met, so the first edge within maxDist becomes the
            // candidate.
            double minDist = 1.7976931348623158e+307;
            IwPolyEdge closestLamina = null;
            double t = 0, distTo = 0;
            foreach (IwPolyEdge lamina in laminas)
            {
                lamina.DropPoint(pnt, ref t, ref distTo);
                if (distTo < minDist)
                {
                    if (distTo < maxDist)
                    {
                        minDist = distTo;
                        closestLamina = lamina;
                    }
                }
            }

            if (closestLamina == null)
                return;

            double distLamStart = closestLamina.StartPoint.DistanceBetween(pnt);
            double distLamEnd = closestLamina.EndPoint.DistanceBetween(pnt);

            if (distLamStart < distLamEnd)
            {
                if (distLamStart < vertexTol)
                {
                    foundVert = closestLamina.StartVertex;
                    return;
                }
            }
            else
            {
                if (distLamEnd < vertexTol)
                {
                    foundVert = closestLamina.EndVertex;
                    return;
                }
            }

            foundEdge = closestLamina;
        }

        /// <summary>
        /// Ties the result's boundary to the reference brep. Reference vertices are matched to
        /// nearby boundary vertices or split into boundary edges, and boundary vertices are pulled
        /// onto nearby classified geometry, with triangles added where one stays off while its
        /// neighbours land. Curve constraints then go on boundary edges and vertices, crease
        /// attributes on constrained corners and matched vertices, and single-edge boundary spurs
        /// get an extra edge.
        /// </summary>
        public void SetupBrepConstraints(IwPolyBrep poly, IwBrep referenceGeometry)
        {
            IwTArray<IwBrep> refGeoms = new IwTArray<IwBrep>();
            refGeoms.Add(referenceGeometry);
            MeshPrep.GetVertexPairs(refGeoms);
            IwExtent3d box = new IwExtent3d();
            poly.CalculateBoundingBox(ref box);

            IwTArray<IwPolyEdge> laminaEdges = new IwTArray<IwPolyEdge>();
            poly.GetLaminaEdges(laminaEdges);

            IwTArray<IwVertex> brepverts = referenceGeometry.GetVertices();
            Dictionary<IwPolyVertex, IwVertex> vertexMap = new Dictionary<IwPolyVertex, IwVertex>();

            foreach (IwVertex brepVert in brepverts)
            {
                // The search reaches one quad size, and an end counts as a vertex match within 1
                // percent of it, e.g. 0.01 for a quad size of 1.
                FindClosestLamina(laminaEdges, brepVert.Point, SubDEdgeLength, SubDEdgeLength / 100.0, out IwPolyVertex vert, out IwPolyEdge edge);

                if (vert == null && edge == null)
                {
                    // No special handling here - it does not need to match a corner 
                    continue;
                }

                if (vert != null)
                {
                    // A boundary vertex already matched keeps its first reference vertex.
                    if (vertexMap.ContainsKey(vert))
                        continue;

                    vert.Point = brepVert.Point;
                    vertexMap.Add(vert, brepVert);
                }

                if (edge != null)
                {
                    double t = 0, dist = 0;
                    edge.DropPoint(brepVert.Point, ref t, ref dist);

                    // A drop parameter in the first third snaps the start vertex and one in the
                    // last third snaps the end vertex, unless that vertex is already matched.
                    // Otherwise the face is split and the edge's end vertex moved onto the
                    // reference vertex. For example, t 0.2 moves the start vertex and t 0.5
                    // splits.
                    if (t < 0.3333333333333333)
                    {

                        if (!vertexMap.ContainsKey(edge.StartVertex))
                        {
                            edge.StartVertex.Point = brepVert.Point;
                            vertexMap.Add(edge.StartVertex, brepVert);
                            continue;
                        }
                    }
                    else if (t > 0.6666666666666666)
                    {
                        if (!vertexMap.ContainsKey(edge.EndVertex))
                        {
                            edge.EndVertex.Point = brepVert.Point;
                            vertexMap.Add(edge.EndVertex, brepVert);
                            continue;
                        }
                    }

                    IwPolyEdge newEdge = null;
                    poly.SplitLaminaFace(edge, true, ref newEdge);

                    // The new edge is appended so later reference vertices can match it too.
                    laminaEdges.Add(newEdge);

                    edge.EndVertex.Point = brepVert.Point;
                    vertexMap.Add(edge.EndVertex, brepVert);
                }
            }

            HashSet<IwPolyVertex> baseCorners = new HashSet<IwPolyVertex>();
            HashSet<IwPolyVertex> weirdVerts = new HashSet<IwPolyVertex>();

            poly.GetLaminaEdges(laminaEdges);

            // Each boundary edge's start vertex is classified within three quad sizes; edges with
            // no classification are left out.
            IwDictionary<IwPolyEdge, PointClassification> edgeToClosest = new IwDictionary<IwPolyEdge, PointClassification>();

            // Prep for vertex creation on Mesh/Brep boundaries later. 
            for (int i = 0; i < laminaEdges.Size; i++)
            {
                IwPolyEdge edge = laminaEdges[i];
                IwPolyVertex poly0 = edge.StartVertex;
                if (!edgeToClosest.ContainsKey(edge))
                {
                    PointClassification closest = MeshPrep.SnapPointToClassifications(poly0.Point, SubDEdgeLength * 3);
                    if (closest != null)
                        edgeToClosest.Add(edge, closest);
                }
            }
            // Snap close vertices first.
            foreach (KeyValuePair<IwPolyEdge, PointClassification> keyValue in edgeToClosest)
            {
                IwPolyEdge laminaEdge = keyValue.Key;
                PointClassification value = keyValue.Value;
                if (value != null)
                {
                    // The first pass snaps starts closer than a third of the quad size and zeroes
                    // their distance so the next pass treats them as on target. For example, with
                    // a quad size of 1, a distance of 0.2 snaps and 0.4 does not.
                    if (value.Distance < SubDEdgeLength / 3)
                    {
                        laminaEdge.StartVertex.Point = value.ClosestPointToClassification();
                        value.Distance = 0;
                    }
                }
            }

            IwTArray<IwPolyEdge> result = new IwTArray<IwPolyEdge>();
            foreach (KeyValuePair<IwPolyEdge, PointClassification> keyValue in edgeToClosest)
            {
                IwPolyEdge laminaEdge = keyValue.Key;

                if (!laminaEdge.IsLamina())// Destroyed by an earlier step of this process. 
                    continue;

                PointClassification value = keyValue.Value;

                if (value != null)
                {
                    // A start vertex at least a twentieth of the quad size off, whose previous and
                    // next boundary neighbours are both closer than that, is an outlier. It is
                    // snapped if within half a quad size and classified to a curve or point.
                    // Otherwise a triangle through this edge's end, its start and the previous
                    // edge's start is glued on.
                    if (value.Distance >= SubDEdgeLength / 20)
                    {
                        IwPolyEdge lamPrev = laminaEdge.PreviousLaminaEdge();
                        IwPolyEdge lamNext = laminaEdge.NextLaminaEdge();

                        if (lamPrev != null && lamNext != null)
                        {
                            PointClassification valPrev = edgeToClosest[lamPrev];
                            PointClassification valNext = edgeToClosest[lamNext];

                            if (valPrev != null && valNext != null)
                            {
                                if (valPrev.Distance < SubDEdgeLength / 20 && valNext.Distance < SubDEdgeLength / 20)
                                {
                                    if (value.Distance < SubDEdgeLength / 2)
                                    {
                                        if (value.EntityType != RoutingMode.Surface)
                                        {
                                            laminaEdge.StartVertex.Point = value.ClosestPointToClassification();
                                            continue;
                                        }
                                    }

                                    // This edge can really benefit from additional tri-faces for this vertex.
                                    IwTArray<IwVector3d> facePoints = new IwTArray<IwVector3d>();
                                    IwTArray<IwPolyVertex> faceVerts = new IwTArray<IwPolyVertex>();
                                    faceVerts.Add(laminaEdge.EndVertex);
                                    faceVerts.Add(laminaEdge.StartVertex);
                                    faceVerts.Add(lamPrev.StartVertex);
                                    facePoints.Add(faceVerts[0].Point);
                                    facePoints.Add(faceVerts[1].Point);
                                    facePoints.Add(faceVerts[2].Point);

                                    IwPolyFace added = poly.CreateFaceAndGlueEdges(facePoints, faceVerts, ref result);
                                }
                            }
                        }
                    }
                }
            }
            poly.GetLaminaEdges(laminaEdges);

            for (int i = 0; i < laminaEdges.Size; i++)
            {
                IwPolyEdge edge = laminaEdges[i];
                IwPolyVertex polyVertex = edge.StartVertex;
                // Boundary vertices above valence 3 become corner candidates, and those below 3
                // become spur candidates.
                int valence = polyVertex.ComputeValence();
                if (valence > 3)
                    baseCorners.Add(polyVertex);

                if (valence < 3)
                    weirdVerts.Add(polyVertex);

                IwVector3d start = edge.StartPoint;
                IwVector3d end = edge.EndPoint;
                // The edge midpoint is classified within one quad size; when it lands on a curve,
                // a constraint carrying that reference edge's id is built.
                PointClassification closest = MeshPrep.SnapPointToClassifications((start + end) / 2, SubDEdgeLength);
                if (closest != null)
                {
                    if (closest.EntityType == RoutingMode.Curve)
                    {
                        BrepConstraintAttribute bca = new BrepConstraintAttribute(default(ConstraintType), OneOffConstraintType.None);
                        IwEdge brepEdge = closest.Entity as IwEdge;
                        bca.CurveEdgeID = brepEdge.UniqueId;
                        bca.SurfaceFaceID = 0;

                        // Vertices matched to a reference vertex keep their position. For any
                        // other start vertex both ends must classify, or the edge gets no
                        // constraint at all; then the start moves onto its classification and
                        // takes the constraint.
                        if (!vertexMap.ContainsKey(edge.StartVertex))
                        {
                            PointClassification striar = MeshPrep.SnapPointToClassifications(start, SubDEdgeLength);
                            PointClassification striar2 = MeshPrep.SnapPointToClassifications(end, SubDEdgeLength);

                            if (striar == null || striar2 == null)
                                continue;

                            edge.StartVertex.Point = striar.ClosestPointToClassification();

                            AddAttributeToVertex(edge.StartVertex, bca);
                        }

                        // The same attribute object ends up on the edge, its other half and
                        // possibly the start vertex.
                        AddAttributeToEdge(edge, bca);
                    }
                }
            }

            // Crease corners that carry constraints
            IwTArray<IwPolyEdge> starting = new IwTArray<IwPolyEdge>();
            // Corner candidates carrying a constraint get a full-strength vertex crease.
            foreach (IwPolyVertex basecorner in baseCorners)
            {
                if (basecorner.FindAttribute(BrepConstraintAttributeId) is BrepConstraintAttribute)
                {
                    VertexSubDAttr vertexSubDAttr = new VertexSubDAttr();
                    vertexSubDAttr.CreaseStrength = 100;
                    basecorner.AddSubDAttribute(vertexSubDAttr);
                }
            }
            // Matched vertices without a constraint yet get a point constraint with the reference
            // vertex's id and a full-strength crease.
            foreach (KeyValuePair<IwPolyVertex, IwVertex> keyValue in vertexMap)
            {
                IwPolyVertex polyVertex = keyValue.Key;
                IwVertex vertex = keyValue.Value;

                if (!(polyVertex.FindAttribute(BrepConstraintAttributeId) is BrepConstraintAttribute))
                {
                    BrepConstraintAttribute constraint = new BrepConstraintAttribute(default(ConstraintType), OneOffConstraintType.None);
                    constraint.PointVertexID = vertex.UniqueId;
                    AddAttributeToVertex(polyVertex, constraint);

                    VertexSubDAttr vertexSubDAttr = new VertexSubDAttr();
                    vertexSubDAttr.CreaseStrength = 100;
                    polyVertex.AddSubDAttribute(vertexSubDAttr);
                }
            }

            // Place edges on spurs
            foreach (IwPolyVertex spur in weirdVerts)
            {
                // A spur vertex whose single leaving edge is on the boundary gets an edge added at
                // its start.
                spur.GetStartingPolyEdges(starting);
                if (starting.Size == 1)
                {
                    IwPolyEdge single = starting[0];
                    if (single.IsLamina())
                    {
                        IwPolyEdge edge = single;

                        IwPolyEdge edgeToFill = MakeEdgeAtStartOfLamina(edge);
                    }
                }
            }
        }

        /// <summary>
        /// Marks every vertex as constrained to the reference, then releases boundary vertices and
        /// some interior neighbours. A neighbour reached by an interior edge from a boundary vertex
        /// is released when it is not of valence 4, or when that boundary vertex has more than two
        /// leaving edges.
        /// </summary>
        public void RemoveMeshConstraintsNearBrepConstraints(IwPolyBrep poly)
        {
            foreach (IwPolyVertex vert in poly.GetPolyVertices())
            {
                vert.IsConstrainedToReference = true;
            }

            IwTArray<IwPolyEdge> laminaEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> starting = new IwTArray<IwPolyEdge>();
            poly.GetLaminaEdges(laminaEdges);

            for (int i = 0; i < laminaEdges.Size; i++)
            {
                IwPolyEdge edge = laminaEdges[i];
                edge.StartVertex.IsConstrainedToReference = false;
                edge.EndVertex.IsConstrainedToReference = false;

                edge.StartVertex.GetStartingPolyEdges(starting);
                bool removeConstraint = false;
                if (starting.Size > 2)
                    removeConstraint = true;

                foreach (IwPolyEdge edge2 in starting)
                {
                    if (edge2.IsLamina())
                        continue;

                    if (edge2.EndVertex.ComputeValence() != 4)
                        edge2.EndVertex.IsConstrainedToReference = false;

                    if (removeConstraint)
                        edge2.EndVertex.IsConstrainedToReference = false;
                }
            }
        }

        /// <summary>
        /// Adds an interior edge joining the boundary edge's start vertex to the start of the edge
        /// two steps further round the face. A triangle's next edge is first split at its midpoint,
        /// so in that case the new edge ends at the midpoint vertex. If the split yields no edge,
        /// the assertion fires and null is returned.
        /// </summary>
        public IwPolyEdge MakeEdgeAtStartOfLamina(IwPolyEdge laminaEdge)
        {
            IwPolyFace face = laminaEdge.PolyFace;
            // Split a triangle first so that the new edge makes a quad.
            if (face.GetNumberOfPolyEdges() == 3)
            {
                IwPolyEdge ccw = laminaEdge.CCWPolyEdge;

                face.MakeVertexSplitPolyEdge(ccw, ccw.Evaluate(0.5), out IwPolyEdge spurEdge, out IwPolyVertex extraV);

                if (spurEdge == null)
                {
                    IwAssert.Fails();
                    return null;
                }
            }

            IwPolyEdge addDiagnoalLine = laminaEdge.CCWPolyEdge.CCWPolyEdge;
            face.MakeManifoldEdge(laminaEdge, addDiagnoalLine, false, out IwPolyEdge res, out IwPolyLoop ql, out IwPolyFace newf);
            return res;
        }

        /// <summary>
        /// Any attribute with the same id is removed first, so the vertex carries one such
        /// constraint at a time.
        /// </summary>
        public void AddAttributeToVertex(IwPolyVertex vert, BrepConstraintAttribute bca)
        {
            IwAttribute test = vert.FindAttribute(bca.AttributeId);
            if (test != null)
            {
                vert.RemoveAttribute(test);
            }

            vert.AddAttribute(bca);
        }

        /// <summary>
        /// The same replacement happens on both halves of the edge, which then share one attribute
        /// object; an edge with no other half gets it alone.
        /// </summary>
        public void AddAttributeToEdge(IwPolyEdge edge, BrepConstraintAttribute bca)
        {
            IwAttribute test = edge.FindAttribute(bca.AttributeId);

            if (test != null)
            {
                edge.RemoveAttribute(test);
            }

            if (edge.Radial != null)
            {
                IwAttribute test2 = edge.Radial.FindAttribute(bca.AttributeId);

                if (test2 != null)
                {
                    edge.Radial.RemoveAttribute(test2);
                }
            }

            edge.AddAttribute(bca);

            if (edge.Radial != null)
                edge.Radial.AddAttribute(bca);
        }

        /// <summary>
        /// Snaps crease vertices onto the mesh strings and extends creases that stop inside the
        /// surface. It returns at once when the mesh has no strings; otherwise the string search
        /// tree is rebuilt before any query.
        /// </summary>
        public void SnapAndCleanEdgesAroundStrings(IwPolyBrep poly)
        {
            if (Mesh.StringEdges == null)
                return;

            Mesh.ClearStringTree();
            Mesh.SetupStringTree();
            HashSet<IwPolyVertex> verticesToSnap = new HashSet<IwPolyVertex>();

            foreach (IwPolyEdge edge in poly.GetPolyEdges())
            {
                double creaseStrength;
                // Each creased edge's start vertex is snapped once to the nearest string within
                // two quad sizes, e.g. 2.0 for a quad size of 1, and stays put if none is found.
                if (edge.IsSubDCrease(out creaseStrength))
                {
                    IwPolyVertex start = edge.StartVertex;
                    if (!verticesToSnap.Contains(start))
                    {
                        bool addSnapped = verticesToSnap.Add(start);
                        // Snap to the closest string.
                        IwVector3d point = start.Point;

                        double minDist = 0, retNearSt = 0;
                        IwStringEdge found = Mesh.FindClosestString(point, SubDEdgeLength * 2, ref minDist, ref retNearSt);
                        if (found != null)
                        {
                            IwVector3d newLocation = found.EvaluatePoint(retNearSt, Mesh);
                            start.Point = newLocation;
                        }
                    }
                }
            }

            // Clean up edges around the snapped vertices.

            IwTArray<IwPolyEdge> startingEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> startingEdges2 = new IwTArray<IwPolyEdge>();
            foreach (IwPolyVertex vert in verticesToSnap)
            {
                vert.GetStartingPolyEdges(startingEdges);
                int numCreases = 0;
                IwPolyEdge crease = null;
                foreach (IwPolyEdge edge in startingEdges)
                {
                    double creaseStrength;
                    if (edge.IsSubDCrease(out creaseStrength))
                    {
                        if (crease == null)
                            crease = edge;

                        numCreases++;
                    }
                }

                // A crease ending inside the surface: try to continue it along a nearby string.
                if (numCreases == 1)
                {
                    // Only a manifold crease is extended. Each other leaving edge whose end lies
                    // within a third of a quad size of a string has that end snapped, and the edge
                    // is creased on both halves.
                    if (crease.IsManifold())
                    {
                        bool wasCreaseMade = false;
                        foreach (IwPolyEdge nonCrease in startingEdges)
                        {
                            if (nonCrease != crease)
                            {
                                IwPolyVertex vEnd = nonCrease.EndVertex;
                                IwVector3d point = vEnd.Point;

                                double minDist = 0, retNearSt = 0;
                                IwStringEdge found = Mesh.FindClosestString(point, SubDEdgeLength / 3, ref minDist, ref retNearSt);
                                if (found != null)
                                {
                                    IwVector3d pointOut = found.EvaluatePoint(retNearSt, Mesh);
                                    vEnd.Point = pointOut;
                                    EdgeSubDAttr eta = new EdgeSubDAttr();
                                    eta.CreaseStrength = 100;
                                    eta.Style = EdgeSubDStyle.Crease;

                                    nonCrease.AddSubDAttribute(eta);

                                    if (nonCrease.Radial != null)
                                    {
                                        nonCrease.Radial.AddSubDAttribute(eta);
                                        wasCreaseMade = true;
                                    }
                                }
                            }
                        }

                        // If no edge was creased on both halves, faces around the vertex other
                        // than the two beside the crease are searched. An edge not touching the
                        // vertex whose start lies near a string is sought; the face is cut from
                        // the leaving edge to it and the new edge creased.
                        if (!wasCreaseMade)
                        {
                            if (crease.Radial != null)
                            {
                                if (crease.Radial.PolyFace != null)
                                {
                                    IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
                                    faces.Add(crease.PolyFace);
                                    faces.Add(crease.Radial.PolyFace);

                                    bool wasCreaseMade2 = false;
                                    foreach (IwPolyEdge lamina in startingEdges)
                                    {
                                        if (lamina.IsManifold())
                                        {
                                            if (!faces.DoesContainElement(lamina.PolyFace))
                                            {
                                                lamina.PolyFace.GetPolyEdges(startingEdges2);

                                                foreach (IwPolyEdge edgeOfFace in startingEdges2)
                                                {
                                                    if (edgeOfFace.StartVertex == vert)
                                                        continue;

                                                    if (edgeOfFace.EndVertex == vert)
                                                        continue;

                                                    IwVector3d point = edgeOfFace.StartPoint;
                                                    double minDist = 0, retNearSt = 0;
                                                    IwStringEdge found = Mesh.FindClosestString(point, SubDEdgeLength / 3, ref minDist, ref retNearSt);

                                                    if (found != null)
                                                    {
                                                        IwPolyEdge newEdge;
                                                        IwPolyLoop newLoop;
                                                        IwPolyFace newFace;
                                                        lamina.PolyFace.MakeManifoldEdge(lamina, edgeOfFace, false, out newEdge, out newLoop, out newFace);

                                                        EdgeSubDAttr eta = new EdgeSubDAttr();
                                                        eta.CreaseStrength = 100;
                                                        eta.Style = EdgeSubDStyle.Crease;

                                                        newEdge.AddSubDAttribute(eta);
                                                        newEdge.Radial.AddSubDAttribute(eta);
                                                        wasCreaseMade2 = true;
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

            // Vertices that still end exactly one crease get a full-strength vertex crease, which
            // pins the crease end.
            foreach (IwPolyVertex vert in verticesToSnap)
            {
                vert.GetStartingPolyEdges(startingEdges);
                int numCreases = 0;
                IwPolyEdge crease = null;
                foreach (IwPolyEdge edge in startingEdges)
                {
                    double creaseStrength;
                    if (edge.IsSubDCrease(out creaseStrength))
                    {
                        if (crease == null)
                            crease = edge;

                        numCreases++;
                    }
                }

                if (numCreases == 1)
                {
                    VertexSubDAttr eta = new VertexSubDAttr();
                    eta.CreaseStrength = 100;
                    vert.AddSubDAttribute(eta);
                }
            }

        }
    }
}
