/*
 * Turns a polygonal brep (OrigPoly, held by TracerExec) into surface patches. Traced edges split
 * the poly into traced areas, and the counts of new edges on opposite and mating boundaries are
 * balanced. Long, skinny or small areas are reshaped by cutting or squeezing and retracing. Each
 * four-sided area then yields a cubic B-spline surface, and these are sewn into an IwBrep. Areas,
 * FaceToAreaMap, EdgeToSubEdgeMap, ProcessedAreas and FailedToEqualize are shared by all steps.
 * BuildFlowTransitionAreas rebuilds areas after each trace, and BuildSubEdges then ConnectSubEdges
 * come before edge-count propagation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Teltazo.SolidsApplications
{
	/// <summary>
	/// Holds the quad-wrap state for one poly and mesh pair: the tracer, the traced areas, lookup
	/// maps from faces and edges to areas and sub boundary edges, and the tolerances and size
	/// limits that the reshaping and surface steps read.
	/// </summary>
	public class IwQuadWrapAreaExec : IwAObject
    {
        public int FixedTangenciesRefinementLevel { get; set; }
        public IwBrep ResultingBrep { get; set; }
        public IwQuadWrapTracerExec TracerExec { get; set; }
        public HashSet<IwTracedArea> Areas { get; set; } = new HashSet<IwTracedArea>();
        public Dictionary<IwPolyFace, IwTracedArea> FaceToAreaMap { get; set; } = new Dictionary<IwPolyFace, IwTracedArea>();
        /// <summary>
        /// Vertices where a tracing tree starts with a known origin type; BuildFlowTransitionAreas
        /// refills this set after every trace.
        /// </summary>
        public HashSet<IwPolyVertex> CornerVertices { get; set; } = new HashSet<IwPolyVertex>();
        /// <summary>
        /// OrigPoly and Mesh both forward to TracerExec, so replacing TracerExec.OrigPoly, as
        /// SubdivideControlPoly does, changes the poly that every method here works on.
        /// </summary>
        public IwPolyBrep OrigPoly { get { return TracerExec.OrigPoly; } }
        public IwMesh Mesh { get { return TracerExec.Mesh; } }
        /// <summary>
        /// Set by the constructor to the mean edge length of the poly. ChangeToPoly squeezes edges
        /// shorter than twice this value, and DropPointWithNormal fires rays up to three times this
        /// far.
        /// </summary>
        public double QuadSize { get; set; }
        public double MaximumQuadEdgeLength { get { return QuadSize * 2; } }
        /// <summary>
        /// Not read in the code shown; TryToFixEdgeCountsOfAreas overwrites it with 2.5 on every
        /// call.
        /// </summary>
        public double RatioForMinMaxEdgeSize { get; set; } = 1.5;
        /// <summary>
        /// A boundary with more poly edges than this, for example 201 against the default 200,
        /// makes SubdivideFlowTransitionAreas start a new trace from the middle of that boundary.
        /// </summary>
        public int MaxEdgeLengthBeforeSubdivide { get; set; } = 200;
        /// <summary>
        /// Areas already balanced during a propagation pass. PropigateEdgeCounts and
        /// TryToFixEdgeCountsOfAreas clear and refill it, so it carries no meaning between those
        /// calls.
        /// </summary>
        public HashSet<IwTracedArea> ProcessedAreas { get; } = new HashSet<IwTracedArea>();
        /// <summary>
        /// Boundary edges whose new edge count could not be made equal to their opposite. A
        /// boundary and its opposite are always added together, and later passes skip them.
        /// </summary>
        public HashSet<IwBoundaryEdge> FailedToEqualize { get; } = new HashSet<IwBoundaryEdge>();
        public double BrepGeometryTolerance { get; set; }
        /// <summary>
        /// Vertex to valence table that CreatePreciseSurfaces reads to pick how grid points at a
        /// vertex are adjusted. Both Compute methods clear and refill it, and
        /// AddOriginalVertexValence only adds.
        /// </summary>
        public Dictionary<IwPolyVertex, int> OriginalVertexValence = new Dictionary<IwPolyVertex, int>();
        /// <summary>
        /// Maps each poly edge to the sub boundary edge that contains it. Nothing here adds to it;
        /// it is only read, checked by Validate, and cleared by ClearFlowTransitionAreas.
        /// </summary>
        public Dictionary<IwPolyEdge, IwSubBoundaryEdge> EdgeToSubEdgeMap = new Dictionary<IwPolyEdge, IwSubBoundaryEdge>();

        /// <summary>
        /// QuadSize becomes the average poly edge length. For example, edges of length 1, 2 and 3
        /// give 2. A poly with no edges divides 0.0 by 0 and yields NaN.
        /// </summary>
        public IwQuadWrapAreaExec(IwPolyBrep origPoly, IwMesh mesh)
        {
            IwTArray<IwPolyEdge> edges = origPoly.GetPolyEdges();
            double sum = 0.0;
            foreach (IwPolyEdge edge in edges)
            {
                sum += edge.Length();
            }
            QuadSize = sum / edges.Size;
            TracerExec = new IwQuadWrapTracerExec(origPoly, mesh);
            // OrigPoly reads TracerExec, so the bounding box can only be taken after the tracer is
            // created on the line above.
            IwExtent3d extents = new IwExtent3d();
            (OrigPoly as IwPolyBrep).CalculateBoundingBox(ref extents);
            // The brep tolerance scales with the model size. For example, a bounding box diagonal
            // of 200 gives 200 × 0.00001 = 0.002.
            BrepGeometryTolerance = extents.DiagonalVector.Length() * 0.00001;
        }

        /// <summary>
        /// The first valence stored for a vertex wins; a later call for the same vertex is ignored
        /// rather than overwriting it.
        /// </summary>
        public void AddOriginalVertexValence(IwPolyVertex v, int valence)
        {
            if (!OriginalVertexValence.ContainsKey(v))
                OriginalVertexValence.Add(v, valence);
        }

        /// <summary>
        /// Debug drawing of a numU by numV control grid. Each point is drawn and each row of fixed
        /// i is joined as a polyline, then each column of fixed j, and the view is shown once at
        /// the end.
        /// </summary>
        public static void DrawCpts(IwVector3d[,] cpts, int numU, int numV)
        {
            var arr = new IwTArray<IwVector3d>();
            for (var i = 0; i < numU; i++)
            {
                // One array is reused for every polyline, so it is reset before each row and
                // before each column.
                arr.ReSet();
                for (var j = 0; j < numV; j++)
                {
                    cpts[i, j].Draw();
                    arr.Add(cpts[i, j]);
                }
                Gfx.DrawPolyLine(arr);
            }
            for (var j = 0; j < numV; j++)
            {
                arr.ReSet();
                for (var i = 0; i < numU; i++)
                {
                    arr.Add(cpts[i, j]);
                }
                Gfx.DrawPolyLine(arr);
            }
            Gfx.Show(false);
        }

        public void FixSurfaceTangenciesPrecise()
        {

        }

        /// <summary>
        /// Collects every vertex for which IsLaminaVertex is false and smooths only those against
        /// Mesh, so lamina vertices keep their positions.
        /// </summary>
        public void SmoothOrigBrep()
        {
            var tanVerts = new IwTArray<IwPolyVertex>();
            foreach (IwPolyVertex v in OrigPoly.GetPolyVertices())
            {
                if (!v.IsLaminaVertex())
                    tanVerts.Add(v);
            }
            OrigPoly.SmoothVerticesWithIntersection(tanVerts, null, 10, 0.5, Mesh);
        }

        /// <summary>
        /// Recreates the boundary edges of every area with the same 10000 argument used by
        /// BuildFlowTransitionAreas.
        /// </summary>
        public void RebuildBoundaryEdges()
        {
            foreach (IwTracedArea area in Areas)
            {
                area.CreateBoundaryEdges(10000);
            }
        }

        /// <summary>
        /// Fills polyLines with edge lines grown from edgeToStart, with one orientation per line.
        /// Counter-clockwise lines come from GetConnectedEdgeSet at the current edge, after which
        /// the walk steps to CWPolyEdge twice and across the radial. It keeps going while that
        /// radial is marked, lies in faceHash and is not edgeToStart. The result is always
        /// IW_SUCCESS.
        /// </summary>
        public IwStatus ExtractDirectionalPolyEdges(HashSet<IwPolyFace> nonQuadFaces, bool backwardTraverseOnly, HashSet<IwPolyFace> faceHash, IwPolyEdge edgeToStart, HashSet<object> markedObjects, HashSet<IwPolyVertex> cornerVertices, IwTArray<IwTArray<IwPolyEdge>> polyLines, IwTArray<IwOrientationType> polyLineOrientations)
        {
            polyLines.ReSet();
            polyLineOrientations.ReSet();
            bool done = false;
            IwPolyEdge nextEdge = edgeToStart;
            while (!done)
            {
                IwTArray<IwPolyEdge> edgeList = new IwTArray<IwPolyEdge>();
                GetConnectedEdgeSet(nonQuadFaces, nextEdge, backwardTraverseOnly, markedObjects, cornerVertices, edgeList);
                polyLines.Add(edgeList);
                polyLineOrientations.Add(IwOrientationType.iw_orientation_type_counter_clockwise);

                // The two clockwise steps must both land on marked edges; if either is unmarked,
                // the collection stops with only the counter-clockwise lines gathered so far.
                var cwEdge = nextEdge.CWPolyEdge;
                if (!markedObjects.Contains(cwEdge))
                    break;
                var ccwOnCw = cwEdge.CWPolyEdge;
                if (!markedObjects.Contains(ccwOnCw))
                    break;
                // A radial whose face is outside faceHash, or that has no face, is treated as
                // absent, so the walk never leaves the face set it was given.
                var checkForBackTrack = ccwOnCw.Radial; //its a lamina edge so check for move backwards and keep growing line
                if (checkForBackTrack != null)
                {
                    if (checkForBackTrack.PolyFace == null || !faceHash.Contains(checkForBackTrack.PolyFace))
                        checkForBackTrack = null;
                }
                // This block ends the walk. A radial that exists but is unmarked ends it with no
                // extra line. A missing radial, or a return to edgeToStart, adds one last line
                // from ccwOnCw, traversed with the backward flag flipped and tagged clockwise.
                if (checkForBackTrack == null || checkForBackTrack == edgeToStart || !markedObjects.Contains(checkForBackTrack)) //we are done going forward so set up the next search
                {
                    //lets look and see if we have add backwards line
                    if (checkForBackTrack != null && !markedObjects.Contains(checkForBackTrack))
                        break;
                    done = true;
                    edgeList = new IwTArray<IwPolyEdge>();
                    GetConnectedEdgeSet(nonQuadFaces, ccwOnCw, !backwardTraverseOnly, markedObjects, cornerVertices, edgeList);
                    polyLines.Add(edgeList);
                    polyLineOrientations.Add(IwOrientationType.iw_orientation_type_clockwise);
                    break;
                }
                // The radial is marked and is not the start edge, so the next pass grows another
                // counter-clockwise line from it.
                nextEdge = checkForBackTrack;
            }
            return IwStatus.IW_SUCCESS;
        }

        /// <summary>
        /// Builds one chain of marked edges through edgeToStart. Unless backwardTraverseOnly is
        /// set, it first appends CCW connectors at each end vertex, then prepends CW connectors at
        /// each start vertex. Each walk stops at a corner vertex, at valence above 4, or at valence
        /// 3 where the face across the edge is a quad face. It also stops at an unmarked or
        /// faceless connector, or one in the same face as the current end edge.
        /// </summary>
        public virtual void GetConnectedEdgeSet(HashSet<IwPolyFace> nonQuadFaces, IwPolyEdge edgeToStart, bool backwardTraverseOnly, HashSet<object> markedObjects, HashSet<IwPolyVertex> cornerVertices, IwTArray<IwPolyEdge> connectedEdgeList)
        {
            connectedEdgeList.ReSet();
            connectedEdgeList.Add(edgeToStart);
            bool done = false;
            if (!backwardTraverseOnly)
            {
                while (!done)
                {
                    var edge = connectedEdgeList.LastElement;
                    var valence = edge.EndVertex.ComputeValence();
                    // At valence 3 the walk stops only when the radial face is not in
                    // nonQuadFaces. Valence 4 and below passes, so a chain runs straight through
                    // regular vertices.
                    if ((valence == 3 && edge.Radial != null && !nonQuadFaces.Contains(edge.Radial.PolyFace)) || valence > 4 || cornerVertices.Contains(edge.EndVertex)) //not a quad, we are done
                        break;
                    var connector = IwMeshToNurbs.GetCCWConnectorOnCurve(edge);
                    if (connector == null || edge == null || !markedObjects.Contains(connector))
                        break;
                    // Reaching edgeToStart again means the chain is a closed loop, so the method
                    // returns at once and the backward walk is skipped.
                    if (connector == edgeToStart)
                        return;
                    if (connector.PolyFace == null || (connector.PolyFace == connectedEdgeList.LastElement.PolyFace))
                        break;
                    //This edge it connected and has not been removed from previous processing
                    connectedEdgeList.Add(connector);
                }
            }
            while (!done)
            {
                var edge = connectedEdgeList.FirstElement;
                var valence = edge.StartVertex.ComputeValence();
                // && binds tighter than ||, so this test groups the same way as the forward test
                // above.
                if (valence == 3 && (edge.Radial != null && !nonQuadFaces.Contains(edge.Radial.PolyFace)) || valence > 4 || cornerVertices.Contains(edge.StartVertex)) //not a quad, we are done
                    break;
                var connector = IwMeshToNurbs.GetCWConnectorOnCurve(edge);
                if (connector == null || !markedObjects.Contains(connector) || connector == connectedEdgeList.FirstElement || connector.PolyFace == null || connector.PolyFace == connectedEdgeList.FirstElement.PolyFace)
                    break;
                //This edge it connected and has not been removed from previous processing
                if (connector == edgeToStart)
                    return;
                // Prepending keeps the list ordered from the chain's first edge to its last, with
                // edgeToStart somewhere inside.
                connectedEdgeList.InsertAt(0, connector);
            }
        }

        /// <summary>
        /// Applies Catmull-Clark subdivision to OrigPoly the given number of times with no
        /// symmetry, converts the result back to a poly brep, and installs it as the tracer's
        /// OrigPoly. The vertex, edge and face maps are filled but then dropped, and existing Areas
        /// and maps still point at the previous poly until they are rebuilt.
        /// </summary>
        public void SubdivideControlPoly(int subdivisions)
        {
            SymmetryDescription symType = new SymmetryDescription();
            symType.SymmetryType = IwSymmetryType.iw_symmetry_none;
            var garb = IwSSExec.SubdivideControlMeshRemoveMirrors(null, subdivisions, IwSubdivisionSurfaceType.iw_subdivision_surface_type_catmull_clark, OrigPoly, symType, false, out IwPolyBrep subdBrepUnused);

            var vertMap = new Dictionary<IwSSVertex, IwPolyVertex>();
            var edgeMap = new Dictionary<IwSSEdge, IwPolyEdge>();
            var faceMap = new Dictionary<IwSSFace, IwPolyFace>();
            IwPolyBrep newPoly = IwSSBrep.CreatePolyBrepFrom(garb, IwSubdivisionSurfaceType.iw_subdivision_surface_type_catmull_clark, OrigPoly.Tolerance, true, false, vertMap, edgeMap, faceMap);
            TracerExec.OrigPoly = newPoly;
        }

        /// <summary>
        /// Copies every vertex of OrigPoly, whatever its valence, into an array and hands it to the
        /// tracer for smoothing on the mesh.
        /// </summary>
        public void SmoothValence4Vertices()
        {
            var allVertices = OrigPoly.GetPolyVertices();
            var verts = new IwTArray<IwPolyVertex>();
            foreach (var vert in allVertices)
            {
                verts.Add(vert);
            }
            TracerExec.SmoothVerticesOnMesh(verts);
        }

        /// <summary>
        /// Repaves four-sided areas one at a time. With repaveNonQuadFaces set, only areas whose
        /// boundary edges do not match are repaved, passing true; otherwise every four-sided area
        /// is repaved, passing false. Interior smoothing then runs in parallel over all areas.
        /// </summary>
        public void RepaveWithFaces(bool repaveNonQuadFaces)
        {
            var areaArr = new IwTArray<IwTracedArea>(Areas);
            for (int i = 0; i < areaArr.Size; i++)
            {
                IwTracedArea area = areaArr[i];
                if (repaveNonQuadFaces)
                {
                    if (area.TypeOfArea == AreaType.FourSided && !area.HasMatchingBoundaryEdges())
                        area.RepaveWithFaces(true);
                }
                else
                {
                    if (area.TypeOfArea == AreaType.FourSided)
                        area.RepaveWithFaces(false);
                }
            }

            // Chunk size is the area count divided by the processor count, at least 1. For
            // example, 10 areas on 4 processors give chunks of 2, so five ranges.
            // Partitioner.Create rejects an empty range, so this step expects at least one area.
            int procCount = System.Environment.ProcessorCount;
            var areas = new IwTArray<IwTracedArea>(Areas);
            System.Threading.Tasks.Parallel.ForEach(
                Partitioner.Create(0, areas.Size, Math.Max(1, areas.Size / procCount)),
                (range) =>
                {
                    for (int i = range.Item1, end = range.Item2; i < end; i++)
                    {
                        areas[i].SmoothInteriorVertices();
                    }
                });
        }

        /// <summary>
        /// Adds one face per area that has a FinalSurface, over that surface's natural UV domain,
        /// then sews all faces at BrepGeometryTolerance; the sewing counts are discarded.
        /// </summary>
        public IwBrep CreateBrep()
        {
            var brep = new IwBrep();
            brep.SetTolerance(BrepGeometryTolerance);
            IwFace face = null;
            foreach (IwTracedArea area in Areas)
            {
                if (area.FinalSurface != null)
                    brep.CreateFaceFromSurface(area.FinalSurface, area.FinalSurface.NaturalUVDomain, ref face);
            }
            brep.SewFaces(BrepGeometryTolerance, out int num, out int droppedFaces, out double fernia, out double weird);
            return brep;
        }

        /// <summary>
        /// Finds the area across the original edge behind myEdge. myEdge is mapped to its subset
        /// edge and back to the first original edge, then that edge's radial gives the neighbouring
        /// sub boundary through EdgeToSubEdgeMap. The returned adjacent edge is the neighbour's
        /// subset counterpart of origEdge. The method returns false when the subset edge or the
        /// radial is missing.
        /// </summary>
        public bool CanGetAdjacentAreaEdge(IwTracedArea myArea, IwPolyEdge myEdge, out IwTracedArea adjArea, out IwPolyEdge adjEdge)
        {
            adjArea = null;
            adjEdge = null;
            var subEdge = myArea.OrigToSubsetRel[myEdge] as IwPolyEdge;
            if (subEdge == null)
                return false;
            var origEdge = myArea.OrigToSubsetRel.GetFirst(subEdge) as IwPolyEdge;
            var adjEdgeOrig = origEdge.Radial;
            if (adjEdgeOrig == null)
                return false;
            // The Dictionary indexer throws for a radial with no entry, so the null test below
            // only catches a null stored in the map.
            IwSubBoundaryEdge subBoundary = EdgeToSubEdgeMap[adjEdgeOrig];
            if (subBoundary == null)
            {
                IwAssert.Fails();
                return false;
            }
            adjArea = subBoundary.BoundaryEdge.Area;
            adjEdge = adjArea.OrigToSubsetRel[origEdge] as IwPolyEdge;
            return true;
        }

        /// <summary>
        /// Stores, for each vertex where some boundary edge starts, the valence that vertex has in
        /// the poly right now. It is taken once per vertex even when several boundaries start
        /// there.
        /// </summary>
        public void ComputeOriginalVertexValencesBeforeEdgeRemoval()
        {
            var orderedMap = new Dictionary<IwPolyVertex, int>();
            foreach (IwTracedArea area in Areas)
            {
                foreach (IwBoundaryEdge boundary in area.BoundaryEdges)
                {
                    IwPolyVertex v = boundary.Edges.FirstElement.StartVertex;
                    if (!orderedMap.ContainsKey(v))
                    {
                        int value = v.ComputeValence();
                        orderedMap.Add(v, value);
                    }
                }
            }
            // The dictionary is cleared and refilled rather than replaced, so any code holding a
            // reference to OriginalVertexValence sees the new values.
            OriginalVertexValence.Clear();
            foreach (KeyValuePair<IwPolyVertex, int> entry in orderedMap)
            {
                OriginalVertexValence.Add(entry.Key, entry.Value);
            }
        }

        /// <summary>
        /// Counts, for each vertex, how many boundary edges across all areas start there. For
        /// example, an interior vertex where four areas meet, each with one boundary starting at
        /// it, gets 4. A border vertex between two areas gets 2, which CreatePreciseSurfaces then
        /// treats as 4.
        /// </summary>
        public void ComputeOriginalVertexValences()
        {
            var valenceMap = new Dictionary<IwPolyVertex, int>();
            foreach (IwTracedArea area in Areas)
            {
                foreach (IwBoundaryEdge boundary in area.BoundaryEdges)
                {
                    IwPolyVertex v = boundary.Edges.FirstElement.StartVertex;
                    if (!valenceMap.ContainsKey(v))
                    {
                        valenceMap.Add(v, 1);
                    }
                    else
                    {
                        // Removing and re-adding the key just raises the stored count by one.
                        int number = valenceMap[v];
                        valenceMap.Remove(v);
                        valenceMap.Add(v, number + 1);
                    }
                }
            }
            OriginalVertexValence.Clear();
            foreach (KeyValuePair<IwPolyVertex, int> entry in valenceMap)
            {
                OriginalVertexValence.Add(entry.Key, entry.Value);
            }
        }
        /// <summary>
        /// Builds the final surfaces. After counting valences, each four-sided area gets a surface
        /// grid and its number in the ordered array. Grid points at each sub-edge start vertex are
        /// then aligned across neighbouring four-sided areas by that vertex's recorded valence.
        /// Next, each grid becomes a surface and face and the faces are sewn. Holes ringed by four
        /// lamina edges are filled with corner blends, and the sewn brep is drawn and stored in
        /// ResultingBrep.
        /// </summary>
        public void CreatePreciseSurfaces()
        {
            ComputeOriginalVertexValences();
            // Faces of every area that is not four-sided; the grid and surface builders receive
            // this set.
            var nonQuadFaces = new HashSet<IwPolyFace>();
            foreach (IwTracedArea area in Areas)
            {
                if (area.TypeOfArea != AreaType.FourSided)
                    nonQuadFaces.UnionWith(area.FacesInArea);
            }

            IwTArray<IwTracedArea> orderedArray = new IwTArray<IwTracedArea>(Areas);
            for (int i = 0; i < orderedArray.Size; i++)
            {
                IwTracedArea area = orderedArray[i];
                area.NodeNumber = i;
                if (area.TypeOfArea == AreaType.FourSided)
                    area.CreateSurfaceGrid(nonQuadFaces);
            }
            var creationOfEdgeMap = new IwRelation<IwPolyVertex, IwPolyVertex>(IwRelationCardinalityType.iw_relation_cardinality_type_many_to_many);
            var averagedVertices = new IwDictionary<IwPolyVertex, IwTracedArea>();
            var pointsAreAveraged = new HashSet<IwPolyVertex>();
            var startEdges = new IwTArray<IwPolyEdge>();
            // Vertices already handled by the valence 4 or valence 5+ branch, so each shared
            // vertex is aligned only once even though several sub edges start there.
            var averagedVertHash = new HashSet<IwPolyVertex>();
            for (int i = 0; i < orderedArray.Size; i++)
            {
                IwTracedArea area = orderedArray[i];
                if (area.TypeOfArea == AreaType.FourSided)
                {
                    foreach (IwBoundaryEdge bEdge in area.BoundaryEdges)
                    {
                        foreach (IwSubBoundaryEdge subEdge in bEdge.SubEdges)
                        {
                            // The first poly edge of the sub edge; its start vertex is the
                            // junction whose neighbouring grids are aligned below.
                            IwPolyEdge edge = subEdge.Edges[0];
                            IwPolyVertex startVertex = edge.StartVertex;
                            startVertex.GetStartingPolyEdgesCCW(startEdges);
                            var adjQuads = new IwTArray<IwTracedArea>();
                            // Collects the distinct four-sided areas on each edge leaving the
                            // vertex and on that edge's radial. A non-four-sided area on the
                            // outgoing edge hits continue, which skips the radial check for that
                            // edge too.
                            for (int j = 0; j < startEdges.Size; j++)
                            {
                                IwPolyEdge adjEdge = startEdges[j];
                                if (EdgeToSubEdgeMap.ContainsKey(adjEdge))
                                {
                                    IwTracedArea adjArea = EdgeToSubEdgeMap[adjEdge].BoundaryEdge.Area;
                                    if (adjArea.TypeOfArea != AreaType.FourSided)
                                        continue;
                                    adjQuads.AddUnique(adjArea);
                                }
                                var radial = adjEdge.Radial;
                                if (radial != null && EdgeToSubEdgeMap.ContainsKey(radial))
                                {
                                    IwTracedArea adjArea = EdgeToSubEdgeMap[radial].BoundaryEdge.Area;
                                    if (adjArea.TypeOfArea != AreaType.FourSided)
                                        continue;
                                    adjQuads.AddUnique(adjArea);
                                }
                            }
                            // The vertex's current valence is only a default. The stored valence
                            // replaces it, and a stored value of 2 or less (a border count) is
                            // treated as a regular valence of 4. A vertex missing from the table
                            // asserts.
                            int originalValence = edge.StartVertex.ComputeValence();
                            if (OriginalVertexValence.ContainsKey(edge.StartVertex))
                            {
                                originalValence = OriginalVertexValence[edge.StartVertex];
                                if (originalValence <= 2)
                                    originalValence = 4;
                            }
                            else
                                IwAssert.Fails();
                            // Valence 3: from the subset counterpart of the edge, outgoing edges
                            // ending on lamina vertices go to allOfThem, and the rest are mapped
                            // back to original edges in currentEdges. For each original edge at
                            // the junction not in currentEdges, each lamina edge's end vertex is
                            // moved to that edge's end point. A valence 2 vertex after it is moved
                            // to that end plus CCWVector.
                            if (originalValence == 3)
                            {
                                IwPolyEdge startEdge = area.OrigToSubsetRel[edge] as IwPolyEdge;
                                if (startEdge == null)
                                {
                                    IwAssert.Fails();
                                    continue;
                                }
                                IwTArray<IwPolyEdge> valence3edges = new IwTArray<IwPolyEdge>();
                                IwTArray<IwPolyEdge> currentEdges = new IwTArray<IwPolyEdge>();
                                IwTArray<IwPolyEdge> allOfThem = new IwTArray<IwPolyEdge>();
                                startEdge.StartVertex.GetStartingPolyEdges(valence3edges);
                                foreach (IwPolyEdge startEdgeVal3 in valence3edges)
                                {
                                    if (startEdgeVal3.EndVertex.IsLaminaVertex())
                                    {
                                        allOfThem.Add(startEdgeVal3);
                                    }
                                    else
                                    {
                                        currentEdges.Add(area.OrigToSubsetRel.GetFirst(startEdgeVal3) as IwPolyEdge);
                                    }
                                }
                                edge.StartVertex.GetStartingPolyEdges(valence3edges);
                                foreach (IwPolyEdge startEdgeVal3 in valence3edges)
                                {
                                    if (!currentEdges.DoesContainElement(startEdgeVal3))
                                    {
                                        foreach (IwPolyEdge edgeToAdjust in allOfThem)
                                        {
                                            edgeToAdjust.EndVertex.Point = startEdgeVal3.EndPoint;
                                            if (edgeToAdjust.CCWPolyEdge.EndVertex.ComputeValence() == 2)
                                                edgeToAdjust.CCWPolyEdge.EndVertex.Point = edgeToAdjust.EndPoint + (edgeToAdjust.CCWVector);
                                        }
                                    }
                                }
                            }
                            else if (originalValence >= 5)
                            {
                                if (!averagedVertHash.Contains(startVertex))
                                {
                                    averagedVertHash.Add(startVertex);
                                    startVertex.GetStartingPolyEdgesCCW(startEdges);
                                    for (int j = 0; j < startEdges.Size; j++)
                                    {
                                        IwPolyEdge adjEdge = startEdges[j];
                                        if (EdgeToSubEdgeMap.ContainsKey(adjEdge))
                                        {
                                            IwTracedArea adjArea = EdgeToSubEdgeMap[adjEdge].BoundaryEdge.Area;
                                            IwPolyEdge transEdge = adjArea.OrigToSubsetRel[adjEdge] as IwPolyEdge;
                                            IwPolyEdge radial = adjEdge.Radial;
                                            if (EdgeToSubEdgeMap.ContainsKey(radial))
                                            {
                                                IwTracedArea adjAreaRad = EdgeToSubEdgeMap[radial].BoundaryEdge.Area;
                                                IwPolyEdge transEdgeRad = adjAreaRad.OrigToSubsetRel[adjEdge] as IwPolyEdge;
                                                if (adjArea.TypeOfArea == AreaType.FourSided && adjAreaRad.TypeOfArea == AreaType.FourSided)
                                                {
                                                    transEdgeRad.CCWPolyEdge.EndVertex.Point = transEdge.CCWPolyEdge.EndPoint;
                                                    transEdgeRad.CCWPolyEdge.CCWPolyEdge.EndVertex.Point = transEdge.CCWPolyEdge.CCWPolyEdge.EndPoint;
                                                    IwPolyEdge transRad = transEdge.Radial;
                                                    IwPolyEdge transRadRad = transEdgeRad.Radial;
                                                    transRad.CCWPolyEdge.EndVertex.Point = transRadRad.CCWPolyEdge.EndPoint;
                                                    transRad.CCWPolyEdge.CCWPolyEdge.EndVertex.Point = transRadRad.CCWPolyEdge.CCWPolyEdge.EndPoint;
                                                    IwPolyEdge transRadRadCWCWRadRad = transEdge.CWPolyEdge.Radial.CWPolyEdge.Radial;
                                                    IwPolyEdge transRadRadCWCW = transRadRadCWCWRadRad.CWPolyEdge;
                                                    IwPolyEdge transRadRadCWCWRadRadCWRad = transRadRadCWCWRadRad.CCWPolyEdge;
                                                    // This vertex is set to the midpoint of its start
                                                    // point and its CCW edge's end point. For example,
                                                    // (0,0,0) and (2,0,0) give (1,0,0).
                                                    transRadRadCWCWRadRadCWRad.EndVertex.Point = (transRadRadCWCWRadRadCWRad.StartPoint + transRadRadCWCWRadRadCWRad.CCWPolyEdge.EndPoint) / 2;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            else if (originalValence == 4 && !averagedVertHash.Contains(startVertex))
                            {
                                averagedVertHash.Add(startVertex);
                                startVertex.GetStartingPolyEdgesCCW(startEdges);
                                var areaToEdgesMap = new IwTArray<IwTArray<IwPolyEdge>>();
                                var sharedOrderEdges = new IwTArray<IwPolyEdge>();
                                for (int j = 0; j < adjQuads.Size; j++)
                                {
                                    IwTracedArea adjArea = adjQuads[j];
                                    IwPolyVertex subVert = adjArea.OrigToSubsetRel[startVertex] as IwPolyVertex;
                                    IwTArray<IwPolyEdge> subEdges = new IwTArray<IwPolyEdge>();
                                    subVert.GetStartingPolyEdgesCCW(subEdges);
                                    // The first area sets the reference order. sharedOrderEdges
                                    // keeps, per position, the original edge behind each subset
                                    // edge, or null when the subset edge has no original.
                                    if (areaToEdgesMap.Size == 0)
                                    {
                                        areaToEdgesMap.Add(subEdges);
                                        for (int k = 0; k < subEdges.Size; k++)
                                        {
                                            if (adjArea.OrigToSubsetRel.ContainsValue(subEdges[k]))
                                            {
                                                IwPolyEdge e = adjArea.OrigToSubsetRel.GetFirst(subEdges[k]) as IwPolyEdge;
                                                sharedOrderEdges.Add(e);
                                            }
                                            else
                                                sharedOrderEdges.Add(null);
                                        }
                                    }
                                    else
                                    {
                                        for (int k = 0; k < subEdges.Size; k++)
                                        {
                                            IwPolyEdge subE = subEdges[k];
                                            if (adjArea.OrigToSubsetRel.ContainsValue(subE))
                                            {
                                                IwPolyEdge e = adjArea.OrigToSubsetRel.GetFirst(subE) as IwPolyEdge;
                                                if (e == null)
                                                {
                                                    IwAssert.Fails();
                                                }
                                                else if (sharedOrderEdges.FindElement(e, out int index))
                                                {
                                                    // After RotateArray(k), the loop moves the last
                                                    // element to the front index times. For example,
                                                    // index 2 turns [a,b,c,d] into [c,d,a,b]. An area
                                                    // whose edges match no reference entry is never
                                                    // added, which is why areaToEdgesMap can be shorter
                                                    // than adjQuads.
                                                    subEdges.RotateArray(k);
                                                    for (int qua = 0; qua < index; qua++)
                                                    {
                                                        subEdges.InsertAt(0, subEdges.LastElement);
                                                        subEdges.RemoveLast();
                                                    }
                                                    areaToEdgesMap.Add(subEdges);
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                                for (int j = 0; j < areaToEdgesMap[0].Size; j++)
                                {
                                    IwTArray<IwPolyEdge> matchingEdges = new IwTArray<IwPolyEdge>();
                                    IwTArray<IwTracedArea> matchingAreas = new IwTArray<IwTracedArea>();
                                    IwTArray<IwPolyEdge> matchingEdges90 = new IwTArray<IwPolyEdge>();
                                    for (int k = 0; k < adjQuads.Size; k++)
                                    {
                                        IwTracedArea area2 = adjQuads[k];
                                        // areaToEdgesMap holds only the areas that matched, so an
                                        // index beyond it asserts and that area is left out of
                                        // this position.
                                        if (k >= areaToEdgesMap.Size)
                                        {
                                            IwAssert.Fails();
                                            continue;
                                        }
                                        IwPolyEdge edge1 = areaToEdgesMap[k][j];
                                        if (edge1 != null)
                                        {
                                            matchingEdges.Add(edge1);
                                            matchingAreas.Add(area2);
                                            matchingEdges90.Add(edge1.CCWPolyEdge);
                                        }
                                        else
                                        {
                                            IwAssert.Fails();
                                        }
                                    }
                                    EqualizeEndPointsOfMatchingEdges(matchingEdges, matchingAreas);
                                    EqualizeEndPointsOfMatchingEdges(matchingEdges90, matchingAreas);
                                }
                            }
                        }
                    }
                }
            }
            // Surfaces are built from the adjusted grids only after all vertex alignment above, so
            // every shared grid point has its final position first.
            var brep = new IwBrep();
            brep.SetTolerance(BrepGeometryTolerance);
            IwFace face = null;
            for (int j = 0; j < orderedArray.Size; j++)
            {
                IwTracedArea area3 = orderedArray[j];
                if (area3.TypeOfArea == AreaType.FourSided)
                {
                    IwStatus status = area3.MakeSurfaceFromGrid(nonQuadFaces);
                    brep.CreateFaceFromSurface(area3.FinalSurface, area3.FinalSurface.NaturalUVDomain, ref face);
                }
            }
            brep.SewFaces(BrepGeometryTolerance, out int num2, out int droppedFaces, out double fernia, out double weird);
            // Walks lamina edges from vertex to vertex, at each vertex taking the first lamina
            // edge other than the one it arrived on, until the walk returns to its first vertex or
            // passes 4 edges. edgePairs keeps each edge in at most one walk.
            IwTArray<IwEdge> laminaEdges = new IwTArray<IwEdge>();
            brep.GetLaminaEdges(laminaEdges);
            var edgePairs = new HashSet<IwEdge>();
            foreach (IwEdge edge in laminaEdges)
            {
                if (!edgePairs.Contains(edge))
                {
                    var edgeList = new IwTArray<IwEdgeuse>();
                    var vertList = new IwTArray<IwVertex>();
                    edgeList.Add(edge.SameOrientedEdgeuse);
                    vertList.Add(edge.SameOrientedEdgeuse.Vertexuse.Vertex);
                    edgePairs.Add(edge);
                    for (; ; )
                    {
                        var lastEdgeUse = edgeList.LastElement;
                        var lastVert = vertList.LastElement;
                        var nextVert = lastEdgeUse.Edge.GetOtherVertex(lastVert);
                        var potentialEdges = nextVert.GetEdges();
                        foreach (var pedge in potentialEdges)
                        {
                            if (pedge.IsLamina() && pedge != lastEdgeUse.Edge)
                            {
                                edgePairs.Add(pedge);
                                edgeList.Add(pedge.SameOrientedEdgeuse);
                                vertList.Add(nextVert);
                                break;
                            }
                        }
                        // On closing, the walk has re-added its first edge and vertex, so both are
                        // dropped. For example, a square hole gives vertices v0..v3 then v0 again,
                        // leaving 4 edges. A 5-edge hole exceeds 4 before closing and gets no
                        // blend.
                        if (vertList.FirstElement == vertList.LastElement)
                        {
                            edgeList.RemoveLast();
                            vertList.RemoveLast();
                            break;
                        }
                        if (edgeList.Size > 4)
                            break;
                    }
                    if (edgeList.Size == 4)
                    {
                        IwTArray<IwSurface> cornerBlendSurface = new IwTArray<IwSurface>();
                        // A corner blend is tried for each closed 4-edge loop with a 15 degree
                        // angle given in radians. The result is used only when exactly one surface
                        // comes back; its u direction is reversed, it is added as a face, and the
                        // brep is sewn again.
                        brep.CreateCornerBlend(edgeList, null, BrepGeometryTolerance, IwMath.DegreesToRadians(15), cornerBlendSurface);
                        if (cornerBlendSurface.Size == 1)
                        {
                            cornerBlendSurface.FirstElement.Reverse(IwSrfParamType.iw_srfparamtype_u);
                            brep.CreateFaceFromSurface(cornerBlendSurface.FirstElement, cornerBlendSurface.FirstElement.NaturalUVDomain, ref face);
                            brep.SewFaces(BrepGeometryTolerance, out int droppedEdges, out num2, out fernia, out weird);
                        }
                    }
                }
            }
            // A last sew covers all blend faces. The brep is drawn, then kept in ResultingBrep.
            brep.SewFaces(BrepGeometryTolerance, out num2, out droppedFaces, out fernia, out weird);
            Gfx.Erase();
            brep.Draw(2);
            Gfx.Show(false);
            ResultingBrep = brep;
        }

        /// <summary>
        /// Makes the end vertices of two edges from two areas coincide. If both ends relate to an
        /// arrived vertex, those must be the same vertex and nothing moves. If one does, the other
        /// end snaps to it. Otherwise both go to their midpoint; for example, (0,0,0) and (2,2,0)
        /// give (1,1,0).
        /// </summary>
        internal void EqualizeTwoEdgesEnds(IwTracedArea area1, IwPolyEdge edgeArea1, IwTracedArea area2, IwPolyEdge edgeArea2)
        {
            var arrived1 = area1.OrigToSubsetRel.GetFirst(edgeArea1.EndVertex) as IwPolyVertex;
            var arrived2 = area2.OrigToSubsetRel.GetFirst(edgeArea2.EndVertex) as IwPolyVertex;
            if (arrived1 != null && arrived2 != null)
            {
                if (arrived1 != arrived2)
                    IwAssert.Fails();
                return;
            }
            if (arrived1 != null)
            {
                edgeArea2.EndVertex.Point = arrived1.Point;
                return;
            }
            if (arrived2 != null)
            {
                edgeArea1.EndVertex.Point = arrived2.Point;
                return;
            }
            var avgPoint = (edgeArea1.EndPoint + edgeArea2.EndPoint) / 2;
            edgeArea1.EndVertex.Point = avgPoint;
            edgeArea2.EndVertex.Point = avgPoint;
        }

        /// <summary>
        /// Moves the end vertices of parallel lists of edges and areas to one shared point. An
        /// arrived vertex found through an area's relation wins; conflicting arrived vertices
        /// assert and move nothing. Otherwise all ends move to the average. For example, ends at x
        /// = 0, 2 and 4 all go to x = 2.
        /// </summary>
        internal void EqualizeEndPointsOfMatchingEdges(IwTArray<IwPolyEdge> matchingEdges, IwTArray<IwTracedArea> matchingAreas)
        {
            IwPolyVertex arrived = null;
            var average = IwVector3d.Zero;
            //get averages and see if there is an arrived vertex
            for (int i = 0; i < matchingEdges.Size; i++)
            {
                var edge = matchingEdges[i];
                var mat = matchingAreas[i];
                average += edge.EndPoint;
                var edgeEndVert = edge.EndVertex;
                var arrivedVert = mat.OrigToSubsetRel.GetFirst(edgeEndVert) as IwPolyVertex;
                if (arrivedVert != null)
                {
                    if (arrived != null && arrived != arrivedVert)
                    {
                        IwAssert.Fails();
                        return;
                    }
                    arrived = arrivedVert;
                }
            }
            for (int i = 0; i < matchingEdges.Size; i++)
            {
                var edge = matchingEdges[i];
                // An end vertex already averaged by an earlier call becomes the target, and the
                // last one found wins. Because of this, a vertex shared by several calls is
                // snapped to the earlier result instead of being averaged again.
                if (matchingAreas[i].AveragedVertices.Contains(edge.EndVertex))
                    arrived = edge.EndVertex;
            }
            average = average / matchingEdges.Size;
            for (int i = 0; i < matchingEdges.Size; i++)
            {
                var edge = matchingEdges[i];
                var area = matchingAreas[i];
                if (arrived != null)
                {
                    edge.EndVertex.Point = arrived.Point;
                    // The moved vertex is related to the arrived vertex unless it is already a
                    // value in the relation, so later lookups through GetFirst find the arrived
                    // vertex.
                    if (!area.OrigToSubsetRel.ContainsValue(edge.EndVertex))
                        area.OrigToSubsetRel.RelatePair(arrived, edge.EndVertex);
                }
                else
                {
                    // Recording the vertex as averaged lets the check above treat it as fixed in
                    // later calls.
                    area.AveragedVertices.Add(edge.EndVertex);
                    edge.EndVertex.Point = average;
                }
            }
        }

        /// <summary>
        /// Builds a nonperiodic cubic B-spline from the control grid. The knots run 0, 1, ..., n-3,
        /// with multiplicity 4 at each end and 1 inside. For example, numU = 6 gives values
        /// [0,1,2,3] with multiplicities [4,1,1,4], 10 knots, which is 6 + 3 + 1. Weights are null,
        /// and knots are removed within knotTol when removeKnots is set.
        /// </summary>
        internal static IwBSplineSurface BuildSurface(IwVector3d[,] cpts, int numU, int numV, double knotTol, bool removeKnots = true)
        {
            var lengthU = new IwTArray<int> { 4 };
            var lengthV = new IwTArray<int>();
            var arrU = new IwTArray<double> { 0 };
            var arrV = new IwTArray<double>();
            for (var i = 0; i < numU - 4; i++)
            {
                arrU.Add(i + 1);
                lengthU.Add(1);
            }
            arrU.Add(numU - 4 + 1);
            lengthU.Add(4);
            lengthV.Add(4);
            arrV.Add(0);
            for (var i = 0; i < numV - 4; i++)
            {
                arrV.Add(i + 1);
                lengthV.Add(1);
            }
            arrV.Add(numV - 4 + 1);
            lengthV.Add(4);
            IwBSplineSurface.CreateCanonical(3, 3, cpts,
                IwBSplineSurfaceForm.iw_bsplinesurface_form_nonperiodic, 
                lengthU, lengthV, arrU, arrV, 
                IwKnotType.iw_knottype_uniform,
                null, null, out IwBSplineSurface nurbSurface);
            if (removeKnots)
                RemoveSurfaceKnots(nurbSurface, knotTol);
            return nurbSurface;
        }

        internal static void RemoveSurfaceKnots(IwBSplineSurface nurbSurface, double knotTol)
        {
            nurbSurface.RemoveKnots(knotTol);
        }

        /// <summary>
        /// Rewrites the first two and last two control points along each grid line. The end point
        /// becomes (P0+4P1+P2)/6, the point a uniform cubic B-spline passes through at its first
        /// interior knot. The next point becomes (2P1+P2)/3. For example, 1D values 0, 6, 12 become
        /// 6 and 8. The first pass changes the second index; the second pass changes the first.
        /// </summary>
        internal static void ClampKnots(IwVector3d[,] cpts, int numU, int numV, bool clampU = true, bool clampV = true)
        {
            // Works on a copy so each pass reads only unmodified neighbours; numU and numV must
            // both be at least 3 for the indices to exist.
            var qCpts = new IwVector3d[numU, numV];
            for (int i = 0; i < numU; i++)
            {
                for (int j = 0; j < numV; j++)
                {
                    qCpts[i, j] = cpts[i, j];
                }
            }
            if (clampU)
            {
                // Clamp next to extra cpts along U
                for (var i = 0; i < numU; i++)
                {
                    var clampedCpt = (cpts[i, 0] + 4.0 * cpts[i, 1] + cpts[i, 2]) / 6.0;
                    var clampSecondCpt = (2.0 * cpts[i, 1] + cpts[i, 2]) / 3.0;
                    qCpts[i, numV - 2] = (cpts[i, numV - 3] + 2.0 * (cpts[i, numV - 2])) / 3.0; //last extra cpt
                    qCpts[i, numV - 1] = (cpts[i, numV - 3] + 4.0 * cpts[i, numV - 2] + cpts[i, numV - 1]) / 6.0; //last cpt
                    qCpts[i, 0] = clampedCpt;
                    qCpts[i, 1] = clampSecondCpt;
                }
            }
            // The first pass's results are copied back before the second pass, which reads qCpts
            // and writes into cpts. The second pass therefore starts from points already clamped
            // in the first, or from the originals when clampU is false.
            for (int i = 0; i < numU; i++)
            {
                for (int j = 0; j < numV; j++)
                {
                    cpts[i, j] = qCpts[i, j];
                }
            }
            if (clampV)
            {
                // Clamp next to extra cpts along V
                for (var i = 0; i < numV; i++)
                {
                    var clampedCpt = (qCpts[0, i] + 4.0 * qCpts[1, i] + qCpts[2, i]) / 6.0;
                    var clampSecondCpt = (2.0 * qCpts[1, i] + qCpts[2, i]) / 3.0;
                    cpts[numU - 2, i] = (qCpts[numU - 3, i] + 2.0 * (qCpts[numU - 2, i])) / 3.0; //last extra cpt
                    cpts[numU - 1, i] = (qCpts[numU - 3, i] + 4.0 * qCpts[numU - 2, i] + qCpts[numU - 1, i]) / 6.0; //last cpt
                    cpts[0, i] = clampedCpt;
                    cpts[1, i] = clampSecondCpt;
                }
            }
        }

        /// <summary>
        /// Sorts sub edges by SpanWidth from widest to narrowest and stops once a pass makes no
        /// swap. The strict comparison keeps equal widths in their original order; for example,
        /// widths [1,3,2] become [3,2,1].
        /// </summary>
        public void BubbleSortSubEdgesDecending(IwTArray<IwSubBoundaryEdge> subEdges)
        {
            for (int i = 0; i < subEdges.Size - 1; i++)
            {
                bool swapped = false;
                for (int j = 0; j < subEdges.Size - 1; j++)
                {
                    IwSubBoundaryEdge edge1 = subEdges[j];
                    IwSubBoundaryEdge edge2 = subEdges[j + 1];
                    if (edge2.SpanWidth > edge1.SpanWidth)
                    {
                        swapped = true;
                        subEdges[j] = edge2;
                        subEdges[j + 1] = edge1;
                    }
                }
                if (!swapped)
                    break;
            }
        }

        /// <summary>
        /// Consistency check of the shared maps. Every area face must map back to its area. A
        /// boundary's NewEdgeCount must be 0 or its edge count, and opposites must point at each
        /// other. Mated sub edges need equal sizes, and each sub-edge poly edge must map to that
        /// sub edge. The totals must equal the map sizes, so no stale entries remain. Some failures
        /// return early and skip the total checks.
        /// </summary>
        public void Validate()
        {
            var subEdgeCount = EdgeToSubEdgeMap.Count;
            var faceEdgeCount = FaceToAreaMap.Count;
            int numEdgesInSub = 0;
            int numEdgesInFace = 0;
            foreach (IwTracedArea area in Areas)
            {
                numEdgesInFace += area.FacesInArea.Count;
                foreach (IwPolyFace face in area.FacesInArea)
                {
                    if (FaceToAreaMap[face] != area)
                    {
                        IwAssert.Fails();
                        return;
                    }
                }
                foreach (IwBoundaryEdge bEdge in area.BoundaryEdges)
                {
                    if (bEdge.NewEdgeCount != 0 && bEdge.NewEdgeCount != bEdge.Edges.Size)
                        IwAssert.Fails();
                    if (bEdge.OppositeBoundaryEdge.OppositeBoundaryEdge != bEdge)
                        IwAssert.Fails();
                    foreach (IwSubBoundaryEdge subEdge in bEdge.SubEdges)
                    {
                        if (subEdge.MateSubEdge != null && subEdge.MateSubEdge.Edges.Size != subEdge.Edges.Size)
                        {
                            IwAssert.Fails();
                            return;
                        }
                            
                        numEdgesInSub += subEdge.Edges.Size;
                        foreach (IwPolyEdge edge in subEdge.Edges)
                        {
                            if (EdgeToSubEdgeMap[edge] != subEdge)
                            {
                                IwAssert.Fails();
                                return;
                            }
                        }
                    }
                }
            }
            if (faceEdgeCount != numEdgesInFace)
                IwAssert.Fails();
            if (subEdgeCount != numEdgesInSub)
                IwAssert.Fails();
        }

        /// <summary>
        /// Pairs each unmated sub edge with the mate FindMateSubEdge returns, setting both links so
        /// the mate is skipped later. Unequal NewEdgeCount asserts and leaves both unmated. After a
        /// boundary's sub edges are handled, the boundary takes its count from them.
        /// </summary>
        public void ConnectSubEdges()
        {
            foreach (IwTracedArea area in Areas)
            {
                foreach (IwBoundaryEdge bEdge in area.BoundaryEdges)
                {
                    foreach (IwSubBoundaryEdge subEdge in bEdge.SubEdges)
                    {
                        if (subEdge.MateSubEdge == null)
                        {
                            IwSubBoundaryEdge mateEdge = subEdge.FindMateSubEdge();
                            if (mateEdge != null)
                            {
                                if (mateEdge.NewEdgeCount == subEdge.NewEdgeCount)
                                {
                                    mateEdge.MateSubEdge = subEdge;
                                    subEdge.MateSubEdge = mateEdge;
                                }
                                else
                                    IwAssert.Fails("Edge Count MisMatch");
                            }
                        }
                    }
                    bEdge.PullEdgeCountFromSubEdges();
                }
            }
        }

        /// <summary>
        /// Balances new edge counts across the mesh. Starting from the unprocessed four-sided area
        /// with the most boundary edges, it spreads area by area through mates in four-sided,
        /// good-ratio areas, equalizing opposite boundaries. It then pushes counts onto boundaries
        /// that are still unequal, and finishes with two rounds of TryToFixEdgeCountsOfAreas.
        /// </summary>
        public void PropigateEdgeCounts()
        {
            foreach (var area in Areas)
            {
                if (area.TypeOfArea == AreaType.FourSided)
                    area.SetGoodRatioFlags();
            }
            for (; ; )
            {
                IwTracedArea largestQuadArea = null;
                int largest = 0;
                foreach (var area in Areas)
                {
                    if (area.TypeOfArea == AreaType.FourSided && !ProcessedAreas.Contains(area))
                    {
                        // Reads boundaries 0 to 3 directly, so four-sided areas are assumed to
                        // have four boundaries. Because largest starts at 0, an area whose sum is
                        // 0 is never chosen as a start.
                        int sum = area.BoundaryEdges[0].Edges.Size + area.BoundaryEdges[1].Edges.Size + area.BoundaryEdges[2].Edges.Size + area.BoundaryEdges[3].Edges.Size;
                        if (sum > largest)
                        {
                            largest = sum;
                            largestQuadArea = area;
                        }
                    }
                }
                if (largestQuadArea == null)
                    break;
                IwTArray<IwTracedArea> areaStack = new IwTArray<IwTracedArea>();
                areaStack.Add(largestQuadArea);
                HashSet<IwTracedArea> hash = new HashSet<IwTracedArea>();
                hash.Add(largestQuadArea);
                while (areaStack.Size > 0)
                {
                    // Popping from the end while new areas go in at the front makes areaStack a
                    // queue, so areas are visited in breadth-first order from the start area.
                    IwTracedArea currentArea = areaStack.PopLastElement();
                    bool done;
                    // Sweeps the area's boundaries again whenever a retried equalize succeeds, and
                    // ends once a full sweep changes nothing.
                    do
                    {
                        done = true;
                        foreach (IwBoundaryEdge boundary in currentArea.BoundaryEdges)
                        {
                            if (FailedToEqualize.Contains(boundary))
                                continue;
                            HashSet<IwBoundaryEdge> attemptedAdjustments = new HashSet<IwBoundaryEdge>();
                            boundary.EqualizeOppositeNewEdgeCounts(attemptedAdjustments);
                            foreach (IwSubBoundaryEdge subBoundary in boundary.SubEdges)
                            {
                                var mate = subBoundary.MateSubEdge;
                                if (mate != null && mate.BoundaryEdge.Area.TypeOfArea == AreaType.FourSided && mate.BoundaryEdge.Area.HasGoodEdgeRatios())
                                {
                                    if (!ProcessedAreas.Contains(mate.BoundaryEdge.Area))
                                    {
                                        if (!hash.Contains(mate.BoundaryEdge.Area))
                                        {
                                            areaStack.InsertAt(0, mate.BoundaryEdge.Area);
                                            hash.Add(mate.BoundaryEdge.Area);
                                        }
                                        //push new edge counts to adj areas
                                        HashSet<IwBoundaryEdge> attemptedToAdjustSets = new HashSet<IwBoundaryEdge>();
                                        mate.BoundaryEdge.EqualizeOppositeNewEdgeCounts(attemptedToAdjustSets);
                                    }
                                    else
                                    {
                                        // The mate's area is already processed and its counts
                                        // still differ, so this boundary and its opposite are
                                        // recorded as failed and the area is marked as not
                                        // convertible.
                                        if (subBoundary.BoundaryEdge.NewEdgeCount != subBoundary.BoundaryEdge.OppositeBoundaryEdge.NewEdgeCount && !FailedToEqualize.Contains(subBoundary.BoundaryEdge))
                                        {
                                            currentArea.CanConvertToQuads = false;
                                            IwAssert.Message("Failed to Equalize boundary Edges");
                                            FailedToEqualize.Add(subBoundary.BoundaryEdge);
                                            FailedToEqualize.Add(subBoundary.BoundaryEdge.OppositeBoundaryEdge);
                                        }
                                    }
                                    if (boundary.NewEdgeCount != boundary.OppositeBoundaryEdge.NewEdgeCount)
                                    {
                                        HashSet<IwBoundaryEdge> attemptedAdjustments2 = new HashSet<IwBoundaryEdge>();
                                        boundary.EqualizeOppositeNewEdgeCounts(attemptedAdjustments2);
                                        if (boundary.NewEdgeCount != boundary.OppositeBoundaryEdge.NewEdgeCount)
                                        {
                                            //area is probably done if its opposite is done
                                            FailedToEqualize.Add(boundary);
                                            FailedToEqualize.Add(boundary.OppositeBoundaryEdge);
                                            boundary.Area.CanConvertToQuads = false;
                                            IwAssert.Message("Failed to Equalize Opposite Boundary Edges - " + boundary.NewEdgeCount.ToString() + "!=" + boundary.OppositeBoundaryEdge.NewEdgeCount.ToString());
                                        }
                                        else
                                            done = false;
                                    }
                                }
                            }
                        }
                    } while (!done);
                    // After each area is finished, boundaries 0 and 1 of every processed area are
                    // equalized again, each with a fresh attempt set.
                    ProcessedAreas.Add(currentArea);
                    foreach (var area in ProcessedAreas)
                    {
                        var attemptedAdjustments = new HashSet<IwBoundaryEdge>();
                        area.BoundaryEdges[0].EqualizeOppositeNewEdgeCounts(attemptedAdjustments);
                        var attemptedAdjustments2 = new HashSet<IwBoundaryEdge>();
                        area.BoundaryEdges[1].EqualizeOppositeNewEdgeCounts(attemptedAdjustments2);
                    }
                }
            }
            ProcessedAreas.Clear();
            foreach (IwTracedArea area in Areas)
            {
                if (area.TypeOfArea == AreaType.FourSided)
                {
                    // CanConvertToQuads is reset to true for every four-sided area, replacing any
                    // false set during propagation.
                    area.CanConvertToQuads = true;
                    foreach (IwBoundaryEdge boundary in area.BoundaryEdges)
                    {
                        if (boundary.NewEdgeCount != boundary.OppositeBoundaryEdge.NewEdgeCount && boundary.HasGoodRatio)
                        {
                            foreach (IwSubBoundaryEdge subBoundary in boundary.SubEdges)
                            {
                                // A border sub-edge with no mate is skipped.
                                if (subBoundary.MateSubEdge == null)
                                    continue;
                                var adj = subBoundary.MateSubEdge.BoundaryEdge;
                                if (adj.NewEdgeCount != adj.OppositeBoundaryEdge.NewEdgeCount)
                                {
                                    // Only a boundary with good ratio whose mate's boundary is
                                    // also unbalanced is changed here. A single sub edge is raised
                                    // to the opposite count. With two sub edges, the opposite
                                    // count is pushed only into this sub edge. More sub edges just
                                    // log a message.
                                    if (boundary.SubEdges.Size == 1)
                                    {
                                        var attemptedAdjustments = new HashSet<IwBoundaryEdge>();
                                        if (boundary.NewEdgeCount < boundary.OppositeBoundaryEdge.NewEdgeCount)
                                            boundary.PushNewEdgeCountToBoundaryEdge(boundary.OppositeBoundaryEdge.NewEdgeCount, attemptedAdjustments);
                                    }
                                    else if (boundary.SubEdges.Size == 2)
                                    {
                                        if (boundary.NewEdgeCount < boundary.OppositeBoundaryEdge.NewEdgeCount)
                                        {
                                            if (boundary.PushNewEdgeCountToOnlySubEdges(boundary.OppositeBoundaryEdge.NewEdgeCount, subBoundary) != IwStatus.IW_SUCCESS)
                                                IwAssert.Message("Unable to push new edge count");
                                        }
                                    }
                                    else
                                        IwAssert.Message("Unable to Fix Bad area");
                                }
                            }
                        }
                    }
                }
            }
            TryToFixEdgeCountsOfAreas();
            TryToFixEdgeCountsOfAreas();
        }

        /// <summary>
        /// Second-chance balancing with a looser ratio. Areas whose opposite counts already match
        /// are marked done first. Each round then tries to equalize unbalanced areas whose opposite
        /// sides are close in length, and re-equalizes opposites on all done areas. Rounds stop
        /// once a round makes no change.
        /// </summary>
        public void TryToFixEdgeCountsOfAreas()
        {
            RatioForMinMaxEdgeSize = 2.5;
            //Prepopulate already matching areas
            ProcessedAreas.Clear();
            foreach (IwTracedArea area in Areas)
            {
                if (area.BoundaryEdges.Size >= 4)
                {
                    IwBoundaryEdge bEdge1 = area.BoundaryEdges[0];
                    IwBoundaryEdge bEdge2 = area.BoundaryEdges[1];
                    IwBoundaryEdge bEdge3 = area.BoundaryEdges[2];
                    IwBoundaryEdge bEdge4 = area.BoundaryEdges[3];
                    int v1 = bEdge1.NewEdgeCount;
                    int v2 = bEdge3.NewEdgeCount;
                    int v3 = bEdge2.NewEdgeCount;
                    int v4 = bEdge4.NewEdgeCount;
                    if (v1 == v2 && v4 == v3)
                        ProcessedAreas.Add(area);
                }
            }
            for (;;)
            {
                int numTransitionsMade = 0;
                foreach (IwTracedArea area in Areas)
                {
                    if (!ProcessedAreas.Contains(area) && area.BoundaryEdges.Size >= 4)
                    {
                        IwBoundaryEdge bEdge1 = area.BoundaryEdges[0];
                        IwBoundaryEdge bEdge2 = area.BoundaryEdges[1];
                        IwBoundaryEdge bEdge3 = area.BoundaryEdges[2];
                        IwBoundaryEdge bEdge4 = area.BoundaryEdges[3];
                        int v1 = bEdge1.NewEdgeCount;  
                        int v2 = bEdge3.NewEdgeCount;   
                        int v3 = bEdge2.NewEdgeCount;
                        int v4 = bEdge4.NewEdgeCount;
                        double l1 = bEdge1.LengthOfPolyEdges();
                        double l2 = bEdge2.LengthOfPolyEdges();
                        double l3 = bEdge3.LengthOfPolyEdges();
                        double l4 = bEdge4.LengthOfPolyEdges();
                        // Relative difference of opposite side lengths. For example, lengths 10
                        // and 8 give 2/9 ≈ 0.22, which passes; 10 and 6 give 4/8 = 0.5, which
                        // fails. Written as !(ratio > 0.35), the test also lets a NaN ratio
                        // through, such as two zero-length sides.
                        double ratio1 = Math.Abs(l1 - l3) / ((l1 + l3) / 2.0);
                        double ratio2 = Math.Abs(l2 - l4) / ((l2 + l4) / 2.0);
                        double ratio = Math.Max(ratio1, ratio2);
                        if (!(ratio > 0.35))
                        {
                            if (v4 != v3)
                            {
                                var attemptedToAdjustSets = new HashSet<IwBoundaryEdge>();
                                bEdge2.EqualizeNewEdgeCount(attemptedToAdjustSets);
                                if (bEdge2.NewEdgeCount == bEdge4.NewEdgeCount)
                                {
                                    numTransitionsMade++;
                                    ProcessedAreas.Add(area);
                                }
                            }
                            if (v1 != v2)
                            {
                                var attemptedToAdjustSets = new HashSet<IwBoundaryEdge>();
                                bEdge3.EqualizeNewEdgeCount(attemptedToAdjustSets);
                                if (bEdge3.NewEdgeCount == bEdge1.NewEdgeCount)
                                {
                                    numTransitionsMade++;
                                    ProcessedAreas.Add(area);
                                }
                            }
                        }
                    }
                }
                if (numTransitionsMade == 0)
                    break;
                foreach (var area in ProcessedAreas)
                {
                    HashSet<IwBoundaryEdge> attemptedToAdjustSets3 = new HashSet<IwBoundaryEdge>();
                    area.BoundaryEdges[0].EqualizeOppositeNewEdgeCounts(attemptedToAdjustSets3);
                    HashSet<IwBoundaryEdge> attemptedToAdjustSets4 = new HashSet<IwBoundaryEdge>();
                    area.BoundaryEdges[1].EqualizeOppositeNewEdgeCounts(attemptedToAdjustSets4);
                }
            }
        }
        /// <summary>
        /// Every area builds its sub edges before any mate lookup, so the check that follows sees
        /// all areas' sub edges. Mated sub edges of four-sided areas with different sizes only
        /// assert; nothing is changed.
        /// </summary>
        public void BuildSubEdges()
        {
            foreach (IwTracedArea area in Areas)
            {
                area.BuildSubEdges();
            }
            foreach (IwTracedArea area in Areas)
            {
                if (area.IsFourSided())
                {
                    foreach (IwBoundaryEdge boundary in area.BoundaryEdges)
                    {
                        foreach (IwSubBoundaryEdge subBoundary in boundary.SubEdges)
                        {
                            var mate = subBoundary.FindMateSubEdge();
                            if (mate != null && mate.Edges.Size != subBoundary.Edges.Size)
                                IwAssert.Fails();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Flood-fills from startFace across manifold edges that are not frozen, so frozen edges
        /// bound the area. A frozen radial on an unfrozen edge asserts and is skipped. The output
        /// order follows HashSet enumeration, not visiting order.
        /// </summary>
        public void CollectFacesInArea(IwPolyFace startFace, IwTArray<IwPolyFace> areaFaces)
        {
            areaFaces.ReSet();
            var faceToCheckStack = new IwTArray<IwPolyFace>();
            var faceHash = new HashSet<IwPolyFace>();
            var edgeArray = new IwTArray<IwPolyEdge>();
            faceToCheckStack.Add(startFace);
            faceHash.Add(startFace);
            while (faceToCheckStack.Size > 0)
            {
                var face = faceToCheckStack.PopLastElement();
                face.GetPolyEdges(edgeArray);
                foreach (var edge in edgeArray)
                {
                    if (edge.IsFrozen)
                        continue;
                    if (!edge.IsManifold())
                        continue;
                    if (edge.Radial.IsFrozen)
                    {
                        IwAssert.Fails();
                        continue;
                    }
                    var newFace = edge.Radial.PolyFace;
                    if (faceHash.Contains(newFace))
                        continue;
                    faceHash.Add(newFace);
                    faceToCheckStack.Add(newFace);
                }
            }
            foreach (var face in faceHash)
            {
                areaFaces.Add(face);
            }
        }

        /// <summary>
        /// Returns the boundary edge on the far side of a manifold edge, or null for a non-manifold
        /// edge.
        /// </summary>
        public IwBoundaryEdge GetAdjacentBoundaryEdge(IwPolyEdge edge)
        {
            if (!edge.IsManifold())
                return null;
            return GetBoundaryEdge(edge.Radial);
        }

        /// <summary>
        /// Returns null for an edge with no face or a face that belongs to no area; otherwise the
        /// owning area resolves the boundary edge.
        /// </summary>
        public IwBoundaryEdge GetBoundaryEdge(IwPolyEdge edge)
        {
            var myFace = edge.PolyFace;
            if (myFace == null)
                return null;
            if (!FaceToAreaMap.ContainsKey(myFace))
                return null;
            return FaceToAreaMap[myFace].GetBoundaryEdgeOfEdge(edge);
        }

        /// <summary>
        /// Moves the area with the most faces to index 0, keeping the first one found on ties since
        /// the test is strict. Every area then fits its approximating surface in parallel chunks,
        /// as in RepaveWithFaces.
        /// </summary>
        public void CreateApproximatingSurfaces()
        {
            IwTracedArea largestArea = null;
            foreach (IwTracedArea area in Areas)
            {
                if (largestArea == null)
                {
                    largestArea = area;
                    continue;
                }
                if (area.FacesInArea.Count > largestArea.FacesInArea.Count)
                    largestArea = area;
            }
            var orderedArray = new IwTArray<IwTracedArea>(Areas);
            orderedArray.FindElement(largestArea, out int index);
            orderedArray.RemoveAt(index, 1);
            orderedArray.InsertAt(0, largestArea);

            int procCount = System.Environment.ProcessorCount;
            System.Threading.Tasks.Parallel.ForEach(
                Partitioner.Create(0, orderedArray.Size, Math.Max(1, orderedArray.Size / procCount)),
                (range) =>
                {
                    for (int i = range.Item1, end = range.Item2; i < end; i++)
                    {
                        orderedArray[i].CreateApproximatingSurface();
                    }
                });
        }

        /// <summary>
        /// Removes every manifold edge not on a traced branch, so each area collapses into one
        /// face. The face-to-area map is rebuilt from the first boundary of each area. Areas that
        /// land on a face already claimed are removed together with the area holding it, and
        /// standalone vertices are deleted.
        /// </summary>
        public void RemoveInteriorEdges()
        {
            var edges = OrigPoly.GetPolyEdges();
            var edgesToRemove = new IwTArray<IwPolyEdge>();
            foreach (var edge in edges)
            {
                if (!TracerExec.EdgeToBranchMap.ContainsKey(edge) && edge.IsManifold())
                    edgesToRemove.Add(edge);
            }
            OrigPoly.RemoveEdges(edgesToRemove);
            FaceToAreaMap.Clear();
            var removeAreaPairs = new IwTArray<IwTracedArea>();
            foreach (var area in Areas)
            {
                foreach (var bEdge in area.BoundaryEdges)
                {
                    // Scans the first boundary's edges for a face not yet mapped; the first such
                    // face becomes the area's only face. Each clash along the way queues both
                    // areas for removal.
                    foreach (var edge in bEdge.Edges)
                    {
                        var aFace = edge.PolyFace;
                        if (FaceToAreaMap.ContainsKey(aFace))
                        {
                            removeAreaPairs.Add(area);
                            removeAreaPairs.Add(FaceToAreaMap[aFace]);
                        }
                        else
                        {
                            FaceToAreaMap.Add(aFace, area);
                            area.FacesInArea.Clear();
                            area.FacesInArea.Add(aFace);
                            break;
                        }
                    }
                    // Only the first boundary edge of each area is consulted.
                    break;
                }
            }
            foreach (var area in removeAreaPairs)
            {
                Areas.Remove(area);
            }
            OrigPoly.DeleteStandalonePolyVertices();
        }

        /// <summary>
        /// Deletes every valence 2 vertex, then repeatedly collapses edges shorter than 2 ×
        /// QuadSize into their start vertex, moved to the edge midpoint. For example, QuadSize 1.5
        /// collapses an edge of length 2.5. It stops only when a full pass finds no short edge.
        /// </summary>
        public void ChangeToPoly()
        {
            var val2Vert = new IwTArray<IwPolyVertex>();
            foreach (var vertex in OrigPoly.GetPolyVertices())
            {
                if (vertex.ComputeValence() == 2)
                    val2Vert.Add(vertex);
            }
            var dummyArr = new IwTArray<IwPolyEdge>();
            foreach (var vertex in val2Vert)
            {
                OrigPoly.DeleteTopologicalVertex(vertex, dummyArr);
            }
            for (; ; )
            {
                var edgesToSqueeze = new IwTArray<IwPolyEdge>();
                var edges = OrigPoly.GetPolyEdges();
                var shortEdgeHash = new HashSet<IwPolyEdge>();
                foreach (var edge in edges)
                {
                    if (shortEdgeHash.Contains(edge))
                        continue;
                    if (edge.Length() < QuadSize * 2)
                    {
                        edgesToSqueeze.Add(edge);
                        shortEdgeHash.Add(edge);
                        // The radial is marked too, so each edge pair is collapsed at most once
                        // per pass.
                        if (edge.Radial != null)
                            shortEdgeHash.Add(edge.Radial);
                    }
                }
                if (edgesToSqueeze.Size == 0)
                    break;
                foreach (var edge in edgesToSqueeze)
                {
                    // Length is checked again because earlier collapses in the same pass move
                    // vertices and can lengthen this edge.
                    if (!(edge.Length() >= QuadSize * 2))
                    {
                        edge.StartVertex.Point = (edge.StartVertex.Point + edge.EndVertex.Point) / 2.0;
                        OrigPoly.SqueezeEdge(edge, edge.StartVertex);
                    }
                }
            }
        }

        public void AdjustSubEdgesToNewCount()
        {
            foreach (var area in Areas)
            {
                area.AdjustSubEdgesToNewCount();
            }
        }

        /// <summary>
        /// Sub edges are rebuilt and mated before each area adjusts them to the quad size.
        /// </summary>
        public void AdjustSubEdgesToQuadSize()
        {
            BuildSubEdges();
            ConnectSubEdges();
            foreach (var area in Areas)
            {
                area.AdjustSubEdgesToQuadSize();
            }
        }

        /// <summary>
        /// Splits areas with very long boundaries by tracing new edges, then rebuilds areas and
        /// repeats until no boundary has more than MaxEdgeLengthBeforeSubdivide edges that can
        /// start a trace.
        /// </summary>
        public void SubdivideFlowTransitionAreas()
        {
            for (; ; )
            {
                var edgesToStartTraces = new IwTArray<IwPolyEdge>();
                var processedB = new HashSet<IwBoundaryEdge>();
                foreach (var area in Areas)
                {
                    foreach (var boundary in area.BoundaryEdges)
                    {
                        if (!processedB.Contains(boundary) && boundary.Edges.Size > MaxEdgeLengthBeforeSubdivide)
                        {
                            // Takes the middle edge, index Size/2, so 250 edges give index 125. A
                            // trace starts across its CW edge when the start vertex has valence 4,
                            // else from its CCW edge when the end vertex has valence 4. Otherwise
                            // nothing is traced for this boundary.
                            var edge = boundary.Edges[boundary.Edges.Size / 2];
                            if (edge.StartVertex.ComputeValence() == 4)
                            {
                                if (edge.CWPolyEdge.Radial != null)
                                {
                                    edgesToStartTraces.Add(edge.CWPolyEdge.Radial);
                                    processedB.Add(boundary);
                                    // Marking the opposite boundary too gives at most one new
                                    // trace per opposite pair in each round.
                                    processedB.Add(boundary.OppositeBoundaryEdge);
                                }
                            }
                            else if (edge.EndVertex.ComputeValence() == 4)
                            {
                                edgesToStartTraces.Add(edge.CCWPolyEdge);
                                processedB.Add(boundary);
                                processedB.Add(boundary.OppositeBoundaryEdge);
                            }
                        }
                    }
                }
                if (edgesToStartTraces.Size == 0)
                    break;
                TracerExec.EdgeDetectionByValenceTracePrecise(false, edgesToStartTraces);
                BuildFlowTransitionAreas();
            }
        }

        /// <summary>
        /// Disposes each area over a copy of Areas, so changes to Areas during disposal do not
        /// disturb the loop. It then clears the set and both lookup maps.
        /// </summary>
        public void ClearFlowTransitionAreas()
        {
            foreach (var area in new IwTArray<IwTracedArea>(Areas))
            {
                area.Dispose();
            }
            Areas.Clear();
            EdgeToSubEdgeMap.Clear();
            FaceToAreaMap.Clear();
        }

        /// <summary>
        /// Retraces and rebuilds, then looks for single-edge sub edges between two valence 4
        /// vertices on boundaries longer than 3 edges, whose mate boundary has at least 3 edges.
        /// For each, the larger neighbouring area is cut along a UV line and the cut edges are
        /// queued. The queued edges are later removed between coplanar faces, and the poly is
        /// smoothed, retraced and rebuilt.
        /// </summary>
        public void FixLongSmallSubEdgesBySliding()
        {
            TracerExec.EdgeDetectionByValenceTracePrecise(true, null);
            BuildFlowTransitionAreas();
            BuildSubEdges();
            ConnectSubEdges();
            var edgesToStartTraces = new IwTArray<IwPolyEdge>();
            var processedAreas = new HashSet<IwTracedArea>();
            foreach (IwTracedArea area in Areas)
            {
                if (processedAreas.Contains(area))
                    continue;
                if (area.BoundaryEdges.Size != 4)
                    continue;
                foreach (IwBoundaryEdge boundary in area.BoundaryEdges)
                {
                    foreach (IwSubBoundaryEdge subBoundary in boundary.SubEdges)
                    {
                        if (subBoundary.Edges.Size == 1 && boundary.Edges.Size > 3)
                        {
                            var edge = subBoundary.Edges.FirstElement;
                            if (edge.StartVertex.ComputeValence() == 4 && edge.EndVertex.ComputeValence() == 4)
                            {
                                var matingBoundary = subBoundary.MateSubEdge;
                                if (matingBoundary != null && matingBoundary.BoundaryEdge.Edges.Size >= 3)
                                {
                                    //Now do sliding
                                    var matingEdge = matingBoundary.Edges.FirstElement;

                                    var matingEdgeCCW = matingEdge.CCWPolyEdge;
                                    var matingEdgeCW = matingEdge.CWPolyEdge;

                                    var edgeCCW = edge.CCWPolyEdge;
                                    var edgeCW = edge.CWPolyEdge;
                                    IwPolyEdge edgeToCut = null;
                                    IwPolyEdge cutPath = null;
                                    IwTracedArea cutArea = null;
                                    IwPolyEdge targetEnd = null;
                                    IwPolyEdge targetBeg = null;

                                    // The CCW neighbours pick the cut area from whichever side has
                                    // the longer boundary. When the CW neighbours also qualify,
                                    // the block below overwrites that choice.
                                    if (EdgeToSubEdgeMap.ContainsKey(edgeCCW) && EdgeToSubEdgeMap.ContainsKey(matingEdgeCCW))
                                    {
                                        IwBoundaryEdge boundCCW = EdgeToSubEdgeMap[edgeCCW].BoundaryEdge;
                                        IwBoundaryEdge boundCCWCCW = boundCCW.CCWBoundaryEdge();
                                        IwBoundaryEdge matingBoundCCW = EdgeToSubEdgeMap[matingEdgeCCW].BoundaryEdge;
                                        IwBoundaryEdge matingBoundCCWCCW = matingBoundCCW.CCWBoundaryEdge();
                                        if (boundCCW.Edges.Size > matingBoundCCW.Edges.Size)
                                        {
                                            targetEnd = boundCCWCCW.Edges.FirstElement;
                                            targetBeg = edge;

                                            edgeToCut = targetEnd.CWPolyEdge;
                                            cutPath = targetBeg.CWPolyEdge;
                                            cutArea = boundCCW.Area;
                                        }
                                        else
                                        {
                                            targetEnd = matingBoundCCWCCW.Edges.FirstElement;
                                            targetBeg = matingEdge;

                                            edgeToCut = targetEnd.CWPolyEdge;
                                            cutPath = targetBeg.CWPolyEdge;
                                            cutArea = matingBoundCCWCCW.Area;
                                           
                                        }
                                    }
                                    if (EdgeToSubEdgeMap.ContainsKey(edgeCW) && EdgeToSubEdgeMap.ContainsKey(matingEdgeCW))
                                    {
                                        IwBoundaryEdge boundCW = EdgeToSubEdgeMap[edgeCW].BoundaryEdge;
                                        boundCW.CWBoundaryEdge();
                                        IwBoundaryEdge matingBoundCW = EdgeToSubEdgeMap[matingEdgeCW].BoundaryEdge;
                                        matingBoundCW.CWBoundaryEdge();
                                        if (boundCW.Edges.Size > matingBoundCW.Edges.Size)
                                        {
                                            cutArea = boundCW.Area;
                                            targetEnd = boundCW.Edges.FirstElement;
                                            targetBeg = edge.CCWPolyEdge;
                                            edgeToCut = targetEnd;
                                            cutPath = targetBeg;
                                        }
                                        else
                                        {
                                            cutArea = matingBoundCW.Area;
                                            targetEnd = matingBoundCW.Edges.FirstElement;
                                            targetBeg = matingEdge.CCWPolyEdge;
                                            edgeToCut = targetEnd;
                                            cutPath = targetBeg;
                                        }
                                    }
                                    if (cutArea != null && !processedAreas.Contains(cutArea))
                                    {
                                        cutArea.CreateApproximatingSurface();
                                        var cptMapping = new Dictionary<IwPolyVertex, IwVector2d>();
                                        cutArea.DropVerticesToSurface(cptMapping);
                                        var cutPts = new IwTArray<IwVector2d>();
                                        var one = cptMapping[targetEnd.StartVertex];
                                        var two = cptMapping[targetBeg.StartVertex];
                                        // The cut runs from 0.1% to 99.9% of the way between the
                                        // two UV points. For example, (0,0) and (1,0) give
                                        // (0.001,0) then (0.999,0), so it stays clear of both end
                                        // vertices.
                                        var cut1 = one + 0.999 * (two - one);
                                        var cut2 = one + 0.001 * (two - one);
                                        cutPts.Add(cut2);
                                        cutPts.Add(cut1);
                                        cutArea.IntersectAndCleaupWithUVPolyline(cptMapping, cutPts, targetEnd, targetBeg);
                                        if (!edgeToCut.IsDisposed)
                                            edgesToStartTraces.Add(edgeToCut);
                                        if (!cutPath.IsDisposed)
                                            edgesToStartTraces.Add(cutPath);
                                        // Only the cut area is marked, so each area is cut at most
                                        // once per call.
                                        processedAreas.Add(cutArea);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            foreach (var edge in edgesToStartTraces)
            {
                if (!edge.IsDisposed)
                    OrigPoly.RemoveEdgeBetweenCoplanarFaces(edge);
            }
            edgesToStartTraces.ReSet();
            TracerExec.SmoothVerticesOnMesh(OrigPoly.GetPolyVertices());
            TracerExec.EdgeDetectionByValenceTracePrecise(true, null);
            BuildFlowTransitionAreas();
        }

        /// <summary>
        /// For each four-sided area whose smallest side has fewer than 4 edges and at most half the
        /// top count, scores a cut on the right and on the left. It makes the higher-scoring cut,
        /// queues the cut edges for removal, then smooths, retraces and rebuilds. For example,
        /// bottom 2 and top 5 qualify with dif = 3.
        /// </summary>
        public void FixLongSmallBoundaryEdgesBySliding()
        {
            TracerExec.EdgeDetectionByValenceTracePrecise(true, null);
            BuildFlowTransitionAreas();
            BuildSubEdges();
            ConnectSubEdges();
            var edgesToStartTraces = new IwTArray<IwPolyEdge>();
            var processedAreas = new HashSet<IwTracedArea>();
            var toCut = new IwTArray<IwPolyEdge>();
            foreach (IwTracedArea area in Areas)
            {
                if (processedAreas.Contains(area))
                    continue;
                if (area.BoundaryEdges.Size != 4)
                    continue;
                area.MoveSmallestBoundaryEdgeToBottom();
                if (area.BottomEdgeCount < 4 && area.BottomEdgeCount * 2 <= area.TopEdgeCount)
                {
                    var dif = area.TopEdgeCount - area.BottomEdgeCount;
                    var right = area.RightEdge.SubEdges[0].MateSubEdge;
                    var left = area.LeftEdge.SubEdges.LastElement.MateSubEdge;
                    var rightEdge = right.BoundaryEdge;
                    var leftEdge = left.BoundaryEdge;
                    var rightEdgeCCW = rightEdge.CCWBoundaryEdge();
                    var rightEdgeCW = rightEdge.CWBoundaryEdge();
                    var leftEdgeCW = leftEdge.CWBoundaryEdge();
                    var leftEdgeCCW = leftEdge.CCWBoundaryEdge();
                    var topVertexValence = area.BottomEdge.Edges.LastElement.EndVertex.ComputeValence();
                    var bottomVertexValence = area.BottomEdge.Edges.FirstElement.StartVertex.ComputeValence();

                    //handle right CCW
                    double ruture = 0.0;
                    double luture = 0.0;
                    // Right score, only at a valence 4 top vertex and when the CW neighbour has no
                    // more edges than the CCW one. A count surplus at or above dif scores 1 +
                    // (surplus − dif). A smaller surplus scores 0.5 if the CCW side is longer. For
                    // example, CCW 10 and CW 4 with dif 3 score 1 + 3 = 4. Any score is zeroed
                    // when the CCW side has fewer than 2 × dif edges.
                    if (topVertexValence == 4)
                    {
                        if (rightEdgeCW.Edges.Size <= rightEdgeCCW.Edges.Size)
                        {
                            var sum = rightEdgeCCW.Edges.Size - rightEdgeCW.Edges.Size;
                            if (sum >= dif)
                                ruture = 1.0 + (sum - dif);
                            else
                            {
                                var bCCW = rightEdgeCCW.LengthOfPolyEdges();
                                var bCW = rightEdgeCW.LengthOfPolyEdges();
                                if (bCCW > bCW)
                                    ruture = 0.5;
                            }
                            if (rightEdgeCCW.Edges.Size < 2 * dif)
                                ruture = 0;
                        }
                    }
                    // The left score follows the same rules at the bottom vertex, with CW and CCW
                    // neighbours swapped.
                    if (bottomVertexValence == 4)
                    {
                        if (leftEdgeCCW.Edges.Size <= leftEdgeCW.Edges.Size)
                        {
                            var sum = leftEdgeCW.Edges.Size - leftEdgeCCW.Edges.Size;
                            if (sum >= dif)
                                luture = 1.0 + (sum - dif);
                            else
                            {
                                var bCCW = leftEdgeCW.LengthOfPolyEdges();
                                var bCW = leftEdgeCCW.LengthOfPolyEdges();
                                if (bCCW > bCW)
                                    luture = 0.5;
                            }
                            if (leftEdgeCW.Edges.Size < 2.0 * dif)
                                luture = 0.0;
                        }
                    }
                    // The right cut needs a strictly higher score, so a tie goes to the left
                    // whenever its score is positive.
                    if (ruture > 0 && ruture > luture)
                    {
                        var matingEdge = rightEdgeCCW.Edges[dif];
                        var edgeToCut = rightEdgeCW.Edges.LastElement.CCWPolyEdge;
                        toCut.Add(matingEdge);
                        toCut.Add(edgeToCut);
                        rightEdgeCCW.Area.ConnectWithIntersectionsOffsetAlongEdges(area.LeftEdge.Edges, matingEdge, edgeToCut);
                    }
                    else if (luture > 0)
                    {
                        var matingEdge = leftEdgeCW.Edges[leftEdgeCW.Edges.Size - dif];
                        var edgeToCut = leftEdgeCCW.Edges.FirstElement;
                        toCut.Add(matingEdge.CWPolyEdge);
                        toCut.Add(edgeToCut.CWPolyEdge);
                        leftEdgeCW.Area.ConnectWithIntersectionsOffsetAlongEdges(area.RightEdge.Edges, matingEdge, edgeToCut);
                    }
                }
                edgesToStartTraces.Append(toCut);
            }
            foreach (var edge in edgesToStartTraces)
            {
                if (!edge.IsDisposed)
                    OrigPoly.RemoveEdgeBetweenCoplanarFaces(edge);
            }
            edgesToStartTraces.ReSet();
            TracerExec.SmoothVerticesOnMesh(OrigPoly.GetPolyVertices());
            TracerExec.EdgeDetectionByValenceTracePrecise(true, null);
            BuildFlowTransitionAreas();
        }

        /// <summary>
        /// Repeats retrace, rebuild, draw and repair passes with a size limit that grows from 1.
        /// With the limit at 6 the passes use limits 1 through 5, so there are five passes. Areas
        /// whose longer end has at most the limit edges, with both sides over twice that, get their
        /// corners connected. Other areas within the limit that have 4 to 9 faces get small-area
        /// fixes.
        /// </summary>
        public void FixLongAndSkinnyAreas()
        {
            var rotateThrowUtil = 1;
            int option = 6;
            int dif = 0;
            do
            {
                TracerExec.EdgeDetectionByValenceTracePrecise(true, null);
                BuildFlowTransitionAreas();
                Gfx.Erase();
                Draw(1);
                Gfx.Show(false);
                var edgesToStartTraces = new IwTArray<IwPolyEdge>();
                var processedAreas = new HashSet<IwTracedArea>();
                var toCut = new IwTArray<IwPolyEdge>();
                foreach (IwTracedArea area in Areas)
                {
                    if (processedAreas.Contains(area))
                        continue;
                    toCut.ReSet();
                    if (area.BoundaryEdges.Size == 4)
                    {
                        area.MoveSmallestBoundaryEdgeToBottom();
                        // For example, bottom 1, top 2, left 6 and right 5 at limit 2: val 2 ≤ 2
                        // and otherVal 5 > 4, so corners are connected.
                        int val = Math.Max(area.BottomEdgeCount, area.TopEdgeCount);
                        int otherVal = Math.Min(area.LeftEdgeCount, area.RightEdgeCount);
                        if (val <= rotateThrowUtil && otherVal > val * 2)
                        {
                            dif++;
                             area.TryToConnectNonValenceCorners(toCut, 2);
                        }
                        else if (val <= rotateThrowUtil && area.FacesInArea.Count < 10 && area.FacesInArea.Count >= 4)
                        {
                            dif++;
                             area.TryToFixSmallAreas(toCut, 2);
                        }
                        // Areas across each cut edge are marked, so a neighbour just cut is not
                        // cut again in the same pass.
                        foreach (var edge in toCut)
                        {
                            var rad = edge.Radial;
                            if (rad != null)
                            {
                                var newFace = rad.PolyFace;
                                if (FaceToAreaMap.ContainsKey(newFace))
                                {
                                    var otherA = FaceToAreaMap[newFace];
                                    processedAreas.Add(otherA);
                                }
                            }
                        }
                        if (toCut.Size > 0)
                            edgesToStartTraces.Append(toCut);
                    }
                }
                if (rotateThrowUtil <= option)
                    rotateThrowUtil++;
                foreach (var edge in edgesToStartTraces)
                {
                    if (!edge.IsDisposed)
                        OrigPoly.RemoveEdgeBetweenCoplanarFaces(edge);
                }
                edgesToStartTraces.ReSet();
                TracerExec.SmoothVerticesOnMesh(OrigPoly.GetPolyVertices());
            } while (rotateThrowUtil != option);
            TracerExec.EdgeDetectionByValenceTracePrecise(true, null);
            BuildFlowTransitionAreas();
            Gfx.Erase();
            Draw(1);
            Gfx.Show(false);
        }

        /// <summary>
        /// Builds a temporary area around each interior non-regular vertex, not on a T junction,
        /// from its faces plus numberRings rings. It fills its concave corners and boundaries, then
        /// disposes it. The outer for(;;) runs a single pass.
        /// </summary>
        public void ConsolidateNonValenceWithinRings(int numberRings)
        {
            var faceGroup = new IwTArray<IwPolyFace>();
            for (;;)
            {
                foreach (var vertex in OrigPoly.GetPolyVertices())
                {
                    // Only valence above 4 qualifies; valence 3 vertices are passed over.
                    if (vertex.ComputeValence() > 4 && !vertex.IsLaminaVertex() && !vertex.IsTVertex())
                    {
                        vertex.GetPolyFaces(faceGroup);
                        var ringFaces = IwPolyBrep.RingExpandFaceGroup(OrigPoly, faceGroup, numberRings);
                        ringFaces.Append(faceGroup);
                        IwTracedArea area = new IwTracedArea(this, ringFaces);
                        area.FillConcaveCorners();
                        area.CreateBoundaryEdges(10000);
                        area.Dispose();
                    }
                }
                break;
            }
        }

        /// <summary>
        /// Rebuilds all areas from the current trace. The old areas and maps are cleared, and
        /// CornerVertices is refilled from trees with a known origin. Faces are grouped into areas,
        /// each area gets its boundary edges, and counts by side type are printed.
        /// </summary>
        public void BuildFlowTransitionAreas()
        {
            ClearFlowTransitionAreas();
            CornerVertices.Clear();
            foreach (TracingTree tree in TracerExec.Trees)
            {
                if (tree.OriginType != TracingOriginType.Unknown)
                    CornerVertices.Add(tree.OriginatingVertex);
            }
            var polyFaces = OrigPoly.GetPolyFaces();
            var faceGroup = new IwTArray<IwPolyFace>();
            int fourSided = 0;
            int fiveSided = 0;
            int threeSided = 0;
            int otherSided = 0;
            int totalSides = 0;
            foreach (var face in polyFaces)
            {
                // A face already present in FaceToAreaMap is skipped, so each grouping starts from
                // a face not yet covered. The new area is not kept in a local; the loop below
                // reads it from Areas.
                if (FaceToAreaMap.ContainsKey(face))
                    continue;
                CollectFacesInArea(face, faceGroup);
                new IwTracedArea(this, faceGroup);
            }
            foreach (var area in Areas)
            {
                area.CreateBoundaryEdges(10000);
                totalSides++;
                if (area.TypeOfArea == AreaType.FourSided)
                    fourSided++;
                else if (area.TypeOfArea == AreaType.FiveSided)
                    fiveSided++;
                else if (area.TypeOfArea == AreaType.ThreeSided)
                    threeSided++;
                else
                    otherSided++;
            }
            Console.WriteLine("Total = " + totalSides.ToString() + "  4 Sided = " + fourSided.ToString() + "  3 Sided = " + threeSided.ToString() + "  5 Sided = " + fiveSided.ToString() + " other = " + otherSided.ToString());
        }

        /// <summary>
        /// Debug views chosen by mode. Mode 6 draws subset brep edges without erasing. The other
        /// modes erase and draw OrigPoly first. Mode 5 draws sub edges of areas where one side has
        /// at least 1.5 times the edges of its opposite. Mode 4 draws every sub edge. Modes 3 and 2
        /// draw areas and return without Show. Mode 0 draws every area.
        /// </summary>
        public void Draw(int mode = 0)
        {
            if (mode == 6)
            {
                foreach (IwTracedArea area in Areas)
                {
                    if (area.SubsetBrep != null)
                        area.SubsetBrep.DrawEdges();
                }
                Gfx.Show(false);
                return;
            }

            Gfx.Erase();
            OrigPoly.Draw();
            if (mode == 5)
            {
                foreach (IwTracedArea area in Areas)
                {
                    bool draw = false;
                    // For example, 6 edges on boundary 0 against 4 on boundary 2 gives 6 ≥ 6, so
                    // the area is drawn.
                    if (area.BoundaryEdges[0].Edges.Size >= area.BoundaryEdges[2].Edges.Size * 1.5)
                        draw = true;
                    if (area.BoundaryEdges[2].Edges.Size >= area.BoundaryEdges[0].Edges.Size * 1.5)
                        draw = true;
                    if (area.BoundaryEdges[1].Edges.Size >= area.BoundaryEdges[3].Edges.Size * 1.5)
                        draw = true;
                    if (area.BoundaryEdges[3].Edges.Size >= area.BoundaryEdges[1].Edges.Size * 1.5)
                        draw = true;
                    if (draw)
                    {
                        foreach (IwBoundaryEdge boundary in area.BoundaryEdges)
                        {
                            foreach (IwSubBoundaryEdge subBoundary in boundary.SubEdges)
                            {
                                Gfx.ChangeCurrentColor();
                                subBoundary.Draw();
                            }
                        }
                    }
                }
            }
            if (mode == 4)
            {
                foreach (IwTracedArea area in Areas)
                {
                    foreach (IwBoundaryEdge boundary in area.BoundaryEdges)
                    {
                        foreach (IwSubBoundaryEdge subBoundary in boundary.SubEdges)
                        {
                            Gfx.ChangeCurrentColor();
                            subBoundary.Draw();
                        }
                    }
                }
            }
            if (mode == 3)
            {
                foreach (IwTracedArea area in Areas)
                {
                    Gfx.ChangeCurrentColor();
                    area.Draw(3);
                }
                return;
            }
            if (mode == 2)
            {
                foreach (IwTracedArea area in Areas)
                {
                    if (area.TypeOfArea != AreaType.FourSided)
                    {
                        Gfx.ChangeCurrentColor();
                        area.Draw(1);
                    }
                }
                return;
            }
            if (mode == 0)
            {
                foreach (IwTracedArea area in Areas)
                {
                    Gfx.ChangeCurrentColor();
                    area.Draw(1);
                }
            }
            // Mode 1 colours trees by origin, red for valence 5 and yellow for valence 3 with
            // green for the rest, then draws the last edge of each non-empty branch in cyan.
            if (mode == 1)
            {
                foreach (var tree in TracerExec.Trees)
                {
                    if (tree.OriginType == TracingOriginType.Valence5Vertex)
                        Gfx.Red();
                    else if (tree.OriginType == TracingOriginType.Valence3Vertex)
                        Gfx.Yellow();
                    else
                        Gfx.Green();
                    foreach (var branch in tree.Branches)
                    {
                        foreach (var edge in branch.Edges)
                        {
                            edge.Draw();
                        }
                    }
                }
                Gfx.Cyan();
                foreach (var tree in TracerExec.Trees)
                {
                    foreach (var branch in tree.Branches)
                    {
                        if (branch.Edges.Size > 0)
                            branch.Edges.LastElement.Draw();
                    }
                }
            }
            Gfx.Show(false);
        }

        /// <summary>
        /// Closest point on the mesh with that face's normal in normal. A failed lookup asserts but
        /// still returns whatever rePoint holds.
        /// </summary>
        public IwVector3d DropPointFindNormal(IwVector3d pnt, out IwVector3d normal)
        {
            bool retVal = false;
            IwVector3d rePoint = default(IwVector3d);
            double distOut = 0.0;
            int faceIndex = 0;
            normal = default(IwVector3d);
            Mesh.ClosestPointFindFaceNormal(pnt, Mesh.Tolerance, null, ref retVal, ref rePoint, ref distOut, ref faceIndex, ref normal);
            if (!retVal)
                IwAssert.Fails("DropPointFindNormal");
            return rePoint;
        }

        /// <summary>
        /// A normal whose squared length is below 1e-24 (length under 1e-12) is treated as no
        /// normal. Otherwise a ray fires up and down along it within 3 × QuadSize, for example 6
        /// when QuadSize is 2. A miss falls back to the closest point.
        /// </summary>
        public IwVector3d DropPointWithNormal(IwVector3d pnt, IwVector3d normal)
        {
            if (normal.LengthSquared() < 0.000000000001 * 0.000000000001)
                return DropPoint(pnt);
            bool retVal = false;
            IwVector3d rePoint = default(IwVector3d);
            Mesh.RayFireUpDownOnMesh(pnt, normal, Mesh.Tolerance, 3 * QuadSize, ref retVal, ref rePoint);
            if (!retVal)
                return DropPoint(pnt);
            return rePoint;
        }

        /// <summary>
        /// Returns the closest mesh point, or the input point unchanged when the lookup fails.
        /// </summary>
        public IwVector3d DropPoint(IwVector3d pnt)
        {
            bool retVal = false;
            IwVector3d rePoint = default(IwVector3d);
            Mesh.ClosestPoint(pnt, Mesh.Tolerance, ref retVal, ref rePoint);
            if (retVal)
                return rePoint;
            return pnt;
        }
    }
}
