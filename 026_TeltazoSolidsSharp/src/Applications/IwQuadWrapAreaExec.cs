/*
 * Groups the faces of a traced polygonal brep into traced areas walled by frozen poly edges,
 * splits each area's boundary edges into sub edges, and balances the poly-edge counts of opposite
 * and mated sides. Areas, FaceToAreaMap, EdgeToSubEdgeMap and CornerVertices are shared state.
 * BuildFlowTransitionAreas clears and rebuilds them from TracerExec's trees, so it has to follow
 * every retrace, and each repair method cuts or removes poly edges and then retraces. Sub edges
 * are built and paired before counts are propagated. CreatePreciseSurfaces runs last: it aligns
 * grid points where areas meet, makes one surface per four-sided area, sews them and fills
 * four-edge lamina loops with corner blends.
 */
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Teltazo.SolidsSharp.Applications
{
    /// <summary>
    /// Holds the traced areas of one run together with the maps that tie poly faces and poly edges
    /// back to their area and sub boundary edge. The methods read or rebuild these shared
    /// collections, and ClearFlowTransitionAreas empties them together.
    /// </summary>
    internal class IwQuadWrapAreaExec : IwAObject
    {
        internal int FixedTangenciesRefinementLevel { get; set; } = 0;
        /// <summary>
        /// Set in the constructor. It supplies the working poly, the mesh, the tracing trees and
        /// the EdgeToBranchMap that the methods below read.
        /// </summary>
        internal IwQuadWrapTracerExec TracerExec { get; set; }
        /// <summary>
        /// OrigPoly and Mesh are not stored here but read through TracerExec on every access. When
        /// SubdivideControlPoly assigns a new poly to TracerExec.OrigPoly, every later call in this
        /// class works on that new poly.
        /// </summary>
        internal IwPolyBrep OrigPoly { get { return TracerExec.OrigPoly; } }
        internal IwMesh Mesh { get { return TracerExec.Mesh; } }
        /// <summary>
        /// Set once in the constructor to the mean poly-edge length of the input poly.
        /// MaximumQuadEdgeLength, the collapse limit in ChangeToPoly and the ray range in
        /// DropPointWithNormal all scale from it.
        /// </summary>
        internal double QuadSize { get; set; }
        internal double MaximumQuadEdgeLength { get { return 2.0 * QuadSize; } }
        /// <summary>
        /// Absolute tolerance for the breps built in CreateBrep and CreatePreciseSurfaces. The
        /// constructor fixes it relative to the model size.
        /// </summary>
        internal double BrepGeometryTolerance { get; set; }
        internal IwBrep ResultingBrep { get; set; }
        internal HashSet<IwTracedArea> Areas { get; set; } = new HashSet<IwTracedArea>();
        /// <summary>
        /// Maps each poly face to the area that holds it. BuildFlowTransitionAreas skips faces
        /// already present here, and GetBoundaryEdge returns null for faces missing here. Validate
        /// expects its count to equal the total of FacesInArea over all areas.
        /// </summary>
        internal Dictionary<IwPolyFace, IwTracedArea> FaceToAreaMap { get; set; } = new Dictionary<IwPolyFace, IwTracedArea>();
        /// <summary>
        /// Origin vertices of tracing trees whose origin type is not Unknown. A corner set like
        /// this is what GetConnectedEdgeSet stops a chain at.
        /// </summary>
        internal HashSet<IwPolyVertex> CornerVertices { get; set; } = new HashSet< IwPolyVertex>();
        /// <summary>
        /// Maps each boundary-edge start vertex to the valence that CreatePreciseSurfaces uses when
        /// aligning grid points. The two Compute methods replace its whole content, while
        /// AddOriginalVertexValence only adds keys that are not yet present.
        /// </summary>
        internal Dictionary<IwPolyVertex, int> OriginalVertexValence = new Dictionary<IwPolyVertex, int>();
        /// <summary>
        /// Maps each poly edge to the sub boundary edge that contains it. Validate requires every
        /// poly edge of every sub edge to map back to that sub edge, and the entry count to equal
        /// the total poly-edge count of all sub edges, so each poly edge belongs to exactly one sub
        /// edge.
        /// </summary>
        internal Dictionary<IwPolyEdge, IwSubBoundaryEdge> EdgeToSubEdgeMap = new Dictionary<IwPolyEdge, IwSubBoundaryEdge>();
        /// <summary>
        /// Starts at 1.5. TryToFixEdgeCountsOfAreas raises it to 2.5, and nothing in this class
        /// sets it back, so later reads see 2.5.
        /// </summary>
        internal double RatioForMinMaxEdgeSize { get; set; } = 1.5;
        /// <summary>
        /// A count of poly edges along one boundary edge, not a length.
        /// SubdivideFlowTransitionAreas splits boundary edges that hold more than this many poly
        /// edges.
        /// </summary>
        internal int MaxEdgeLengthBeforeSubdivide { get; set; } = 200;
        /// <summary>
        /// Scratch set shared by PropigateEdgeCounts and TryToFixEdgeCountsOfAreas.
        /// TryToFixEdgeCountsOfAreas clears it at its start. PropigateEdgeCounts clears it only
        /// after its spreading phase, so areas left in it beforehand count as processed during that
        /// phase.
        /// </summary>
        internal HashSet<IwTracedArea> ProcessedAreas { get; } = new HashSet<IwTracedArea>();
        /// <summary>
        /// Boundary edges whose count could not be matched to the opposite side.
        /// PropigateEdgeCounts adds both sides of a pair and then skips them. No method here
        /// removes entries, so a pair marked once stays skipped in later calls on the same object.
        /// </summary>
        internal HashSet<IwBoundaryEdge> FailedToEqualize { get; } = new HashSet<IwBoundaryEdge>();
        /// <summary>
        /// TracerExec must be set before the bounding box is taken, because OrigPoly is read
        /// through it. QuadSize comes from the origPoly argument before TracerExec exists. Example:
        /// four poly edges of lengths 1, 2, 3 and 2 give QuadSize 2.0 and MaximumQuadEdgeLength
        /// 4.0.
        /// </summary>
        internal IwQuadWrapAreaExec(IwPolyBrep origPoly, IwMesh mesh)
        {
            IwTArray<IwPolyEdge> polyEdges = origPoly.GetPolyEdges();
            double radius  = 0.0;
            foreach(IwPolyEdge edge in polyEdges)
            {
                radius += edge.Length();
            }
            // A double divided by the integer edge count. A poly with no edges gives 0.0 / 0,
            // which is NaN, and every size derived from QuadSize inherits it.
            QuadSize = radius / (polyEdges.Size);

            TracerExec = new IwQuadWrapTracerExec(origPoly, mesh);

            IwExtent3d extent = new IwExtent3d();
            OrigPoly.CalculateBoundingBox(ref extent);
            // One hundred-thousandth of the bounding-box diagonal. Example: a box from (0,0,0) to
            // (30,40,0) has a diagonal of 50, giving a tolerance of 0.0005.
            BrepGeometryTolerance = extent.DiagonalVector.Length() * 1.0e-5;
        }
        /// <summary>
        /// First write wins. A second call for the same vertex leaves the stored valence unchanged.
        /// </summary>
        internal void AddOriginalVertexValence(IwPolyVertex v, int valence)
        {
            if(OriginalVertexValence.ContainsKey(v) == false)
            {
                OriginalVertexValence.Add(v, valence);
            }
        }
        #region Surface Line Creation
        /// <summary>
        /// Draws every control point, then one polyline per u index running through v and one per v
        /// index running through u, so the net shows as a grid. The single pts array is reset
        /// before each line and reused.
        /// </summary>
        internal static void DrawCpts(IwVector3d[,] cpts, int numU, int numV)
        {
            IwTArray<IwVector3d> pts = new IwTArray<IwVector3d>();
            for(int i=0; i<numU; i++)
            {
                pts.ReSet();
                for(int j=0;j<numV; j++)
                {
                    cpts[i, j].Draw();
                    pts.Add(cpts[i, j]);
                }
                Gfx.DrawPolyLine(pts);
            }
            for(int j=0; j<numV; j++)
            {
                pts.ReSet();
                for (int i = 0; i < numU; i++)
                {
                    pts.Add(cpts[i, j]);
                }
                Gfx.DrawPolyLine(pts);
            }
            Gfx.Show(false);
        }
        #endregion
        internal void FixSurfaceTangenciesPrecise()
        {

        }
        /// <summary>
        /// Lamina vertices are left out and stay in place. Every other vertex of OrigPoly is
        /// smoothed with intersection against Mesh.
        /// </summary>
        internal void SmoothOrigBrep()
        {
            IwTArray<IwPolyVertex> rimVertices = new IwTArray<IwPolyVertex>();
            foreach(IwPolyVertex v in OrigPoly.GetPolyVertices())
            {
                if(v.IsLaminaVertex() == false)
                {
                    rimVertices.Add(v);
                }
            }
            OrigPoly.SmoothVerticesWithIntersection(rimVertices, null, 10, 0.5, Mesh);
        }
        /// <summary>
        /// Every area rebuilds its boundary edges with the same limit argument that
        /// BuildFlowTransitionAreas and ConsolidateNonValenceWithinRings pass.
        /// </summary>
        internal void RebuildBoundaryEdges()
        {
            foreach (IwTracedArea area in Areas)
            {
                area.CreateBoundaryEdges(10000);
            }
        }
        /// <summary>
        /// Walks across a strip of faces. From the current edge it collects one chain with
        /// GetConnectedEdgeSet, takes two clockwise steps to the edge whose radial continues the
        /// strip, and crosses into that radial face to seed the next chain. The walk ends early
        /// when either step or the radial is unmarked. When the radial is missing, lies outside
        /// faceHash or is edgeToStart, one last chain is collected from the stepped-to edge with
        /// the traversal flag inverted and tagged OppositeOrientation. It always returns Success;
        /// results are read from polyLines.
        /// </summary>
        internal IwStatus ExtractDirectionalPolyEdges(HashSet<IwPolyFace> nonQuadFaces, bool backwardTraverseOnly, HashSet<IwPolyFace> faceHash, IwPolyEdge edgeToStart, HashSet<object> markedObjects, HashSet<IwPolyVertex> cornerVertices, IwTArray<IwTArray<IwPolyEdge>> polyLines, IwTArray<IwOrientationType> polyLineOrientations)
        {
            // Both output arrays are emptied first, so they hold only this walk, and
            // polyLineOrientations stays index-aligned with polyLines.
            polyLines.ReSet();
            polyLineOrientations.ReSet();

            bool reversed = false;
            //trace over the surface until we close onto ourselves
            IwPolyEdge cpolyEdge = edgeToStart;
            // The loop has no count limit. It ends only through a break or through the branch that
            // sets reversed, so it depends on marked edges running out or the strip closing.
            while (reversed == false)
            {
                IwTArray<IwPolyEdge> connectedEdgeList = new IwTArray<IwPolyEdge>();
                GetConnectedEdgeSet(nonQuadFaces, cpolyEdge, backwardTraverseOnly, markedObjects, cornerVertices, connectedEdgeList);
                polyLines.Add(connectedEdgeList);
                polyLineOrientations.Add(IwOrientationType.SameOrientation);
                // Two clockwise steps from cpolyEdge give secondPolyEdgeGCW, the edge whose radial
                // continues the strip. Both the step in between and that edge must be marked;
                // otherwise the walk stops with only the chains already collected.
                IwPolyEdge firstPolyEdgeGCW = cpolyEdge.CWPolyEdge;
                if (markedObjects.Contains(firstPolyEdgeGCW) == false)
                {
                    break;
                }
                IwPolyEdge secondPolyEdgeGCW = firstPolyEdgeGCW.CWPolyEdge;
                if (markedObjects.Contains(secondPolyEdgeGCW) == false)
                    {
                    break;
                }
                IwPolyEdge radialPolyEdge = secondPolyEdgeGCW.Radial;
                if(radialPolyEdge != null)
                {
                    // A radial whose face is null or lies outside faceHash is treated as if there
                    // were no neighbor, which sends control to the closing branch below.
                    if ((radialPolyEdge.PolyFace == null) || (faceHash.Contains(radialPolyEdge.PolyFace) == false))
                    {
                        radialPolyEdge = null;
                    }
                }
                // Three cases share this branch. No usable neighbor, or a marked return to
                // edgeToStart, closes the walk with a reversed chain. A neighbor that exists but
                // is unmarked, edgeToStart included, ends the walk with no reversed chain.
                if (radialPolyEdge == null || radialPolyEdge == edgeToStart || markedObjects.Contains(radialPolyEdge) == false)
                {
                    if(radialPolyEdge != null)
                    {
                        if(markedObjects.Contains(radialPolyEdge) == false)
                        {
                            break;
                        }
                    }
                    reversed = true;
                    connectedEdgeList = new IwTArray<IwPolyEdge>();
                    // The closing chain uses the opposite traversal flag. When the caller passed
                    // backwardTraverseOnly as true, this chain gets both the forward and the
                    // backward phase; when it was false, this chain gets only the backward phase.
                    GetConnectedEdgeSet(nonQuadFaces, secondPolyEdgeGCW, !backwardTraverseOnly, markedObjects, cornerVertices, connectedEdgeList);
                    polyLines.Add(connectedEdgeList);
                    polyLineOrientations.Add(IwOrientationType.OppositeOrientation);
                    break;
                }
                // The radial edge lies in the next face of the strip and seeds the next chain.
                cpolyEdge = radialPolyEdge;
            }
            return IwStatus.Success;
        }
        /// <summary>
        /// Builds the longest chain of marked poly edges through edgeToStart. Unless
        /// backwardTraverseOnly is set, it first extends the tail with counterclockwise connectors,
        /// then extends the head with clockwise connectors. An end stops at a corner vertex, at
        /// valence above 4, at valence 3 when the radial face is not in nonQuadFaces, at a null or
        /// unmarked connector, or at a connector with no face or in the end edge's face. Reaching
        /// edgeToStart again means a closed loop, and the method returns at once.
        /// </summary>
        internal virtual void GetConnectedEdgeSet(HashSet<IwPolyFace> nonQuadFaces, IwPolyEdge edgeToStart, bool backwardTraverseOnly, HashSet<object> markedObjects, HashSet<IwPolyVertex> cornerVertices, IwTArray<IwPolyEdge> connectedEdgeList)
        {
            // The list is reset and seeded, so whichever stop condition fires, it holds at least
            // edgeToStart.
            connectedEdgeList.ReSet();
            connectedEdgeList.Add(edgeToStart);
            bool done = false;
            if (backwardTraverseOnly == false)
            {
                while (done == false)
                {
                    IwPolyEdge lastPolyEdge = connectedEdgeList.LastElement;
                    // Valence 4 and lower never stop the tail by themselves. Valence 3 stops it
                    // only when the tail has a radial whose face is not in nonQuadFaces.
                    int valence = lastPolyEdge.EndVertex.ComputeValence();
                    // if tri then end polyEdge
                    if (valence == 3 && lastPolyEdge.Radial != null && nonQuadFaces.Contains(lastPolyEdge.Radial.PolyFace) == false)
                    {
                        break;
                    }
                    else if (valence > 4 || cornerVertices.Contains(lastPolyEdge.EndVertex) == true)
                    {
                        break;
                    }
                    IwPolyEdge nextOnCurve = IwMeshToNurbs.GetCCWConnectorOnCurve(lastPolyEdge);
                    if (nextOnCurve == null)
                    {
                        break;
                    }
                    else
                    {
                        // Only marked edges can join the chain, so the tail stops where the marked
                        // set ends.
                        if(markedObjects.Contains(nextOnCurve) == false)
                        {
                            break;
                        }
                        else
                        {
                            // Returning here also skips the backward phase. The list already holds
                            // the whole loop, from edgeToStart round to the edge before it.
                            if (nextOnCurve == edgeToStart)
                            {
                                // done with a loop
                                return;
                            }
                            else if (nextOnCurve.PolyFace == null || nextOnCurve.PolyFace == connectedEdgeList.LastElement.PolyFace)
                            {
                                break;
                            }
                            else
                            {
                                connectedEdgeList.Add(nextOnCurve);
                            }
                        }
                    }
                }
            }
            // The backward phase also runs after a forward phase that ended with a break. done is
            // set only by the valence-3 test below, so every other stop leaves through break as
            // well.
            while(done == false)
            {
                IwPolyEdge firstPolyEdge = connectedEdgeList.FirstElement;
                int valence = firstPolyEdge.StartVertex.ComputeValence();
                // if tri then end set
                if (valence == 3 && firstPolyEdge.Radial != null && nonQuadFaces.Contains(firstPolyEdge.Radial.PolyFace) == false)
                {
                    done = true;
                    break;
                }
                else if (valence > 4 || cornerVertices.Contains(firstPolyEdge.StartVertex) == true)
                {
                    break;
                }

                // Head extension mirrors the tail. The clockwise connector must exist, be marked,
                // differ from the current head, have a face and lie in a different face from the
                // head.
                IwPolyEdge prevOnCurve = IwMeshToNurbs.GetCWConnectorOnCurve(firstPolyEdge);
                if(prevOnCurve == null || markedObjects.Contains(prevOnCurve) == false ||
                    prevOnCurve == connectedEdgeList.FirstElement || prevOnCurve.PolyFace == null || prevOnCurve.PolyFace == connectedEdgeList.FirstElement.PolyFace)
                {
                    break;
                }
                // Meeting edgeToStart from the head side means the chain closed during the
                // backward phase. The list is returned as built, without adding edgeToStart twice.
                if(prevOnCurve == edgeToStart)
                {
                    return;
                }
                // Prepending keeps the list ordered from head to tail, so FirstElement is the edge
                // tested on the next pass.
                connectedEdgeList.InsertAt(0, prevOnCurve);
            }
        }
        /// <summary>
        /// Replaces the working poly with a Catmull-Clark subdivision of it at the given level,
        /// with no symmetry. The vertex, edge and face maps are filled by the conversion but not
        /// kept. Areas and maps built earlier still refer to the old poly's faces, so
        /// BuildFlowTransitionAreas has to run again before area methods see the new faces.
        /// </summary>
        internal void SubdivideControlPoly(int subdivisions)
        {
            SymmetryDescription symmetry = new SymmetryDescription();
            symmetry.SymmetryType = IwSymmetryType.NoSymmetry;
            IwSSBrep iwSSBrep = IwSSExec.SubdivideControlMeshRemoveMirrors(subdivisions, IwSubdivisionSurfaceType.PixarCatmulClark, OrigPoly, symmetry, false, out _);
            Dictionary<IwSSVertex, IwPolyVertex> vertexMap = new Dictionary<IwSSVertex, IwPolyVertex>();
            Dictionary<IwSSEdge, IwPolyEdge> polyEdgeMap = new Dictionary<IwSSEdge, IwPolyEdge>();
            Dictionary<IwSSFace, IwPolyFace> faceMap = new Dictionary<IwSSFace, IwPolyFace>();
            IwPolyBrep tmpPoly = IwSSBrep.CreatePolyBrepFrom(iwSSBrep, IwSubdivisionSurfaceType.PixarCatmulClark, OrigPoly.Tolerance, true, false, vertexMap, polyEdgeMap, faceMap);
            TracerExec.OrigPoly = tmpPoly;
        }
        /// <summary>
        /// Every vertex of OrigPoly, whatever its valence, is copied into a fresh array and handed
        /// to TracerExec.SmoothVerticesOnMesh; no filter is applied here.
        /// </summary>
        internal void SmoothValence4Vertices()
        {
            IwTArray<IwPolyVertex> srcVertices = OrigPoly.GetPolyVertices();
            IwTArray<IwPolyVertex> tmpPolyVertices = new IwTArray<IwPolyVertex>();
            foreach(IwPolyVertex v in srcVertices)
            {
                tmpPolyVertices.Add(v);
            }
            TracerExec.SmoothVerticesOnMesh(tmpPolyVertices);
        }
        /// <summary>
        /// First, four-sided areas are repaved one after another. With repaveNonQuadFaces set, only
        /// those whose boundary edges do not match are repaved, passing true; otherwise every
        /// four-sided area is repaved, passing false. Areas of other types are never repaved here.
        /// Second, the interior vertices of all areas are smoothed in parallel.
        /// </summary>
        internal void RepaveWithFaces(bool repaveNonQuadFaces)
        {
            IwTArray<IwTracedArea> areas = new IwTArray<IwTracedArea>(Areas);
            for(int i=0; i<areas.Size; i++)
            {
                IwTracedArea area = areas[i];
                if(repaveNonQuadFaces == true)
                {
                    if(area.TypeOfArea == AreaType.FourSided && area.HasMatchingBoundaryEdges() == false)
                    {
                        area.RepaveWithFaces(true);
                    }
                }
                else if (area.TypeOfArea == AreaType.FourSided)
                {
                    area.RepaveWithFaces(false);
                }
            }
            // The partition size is the area count divided by the core count, at least 1. Example:
            // 10 areas on 4 cores give chunks of 2 and five ranges; 3 areas on 8 cores give chunks
            // of 1. The list is copied again after repaving, so it reflects Areas at that point.
            int coreCount = Environment.ProcessorCount;
            IwTArray<IwTracedArea> areaList = new IwTArray<IwTracedArea>(Areas);
            Parallel.ForEach(Partitioner.Create(0, areaList.Size, Math.Max(1, areaList.Size / coreCount)), range =>
            {
                for (int i = range.Item1, len = range.Item2; i < len; i++)
                {
                    areaList[i].SmoothInteriorVertices();
                }
            });
        }
        /// <summary>
        /// Builds a brep from whatever FinalSurface each area already holds, each over its natural
        /// UV domain, and sews them at BrepGeometryTolerance. Areas without a surface are skipped,
        /// and the sew outputs are discarded.
        /// </summary>
        internal IwBrep CreateBrep()
        {
            IwBrep iwBrep = new IwBrep();
            iwBrep.SetTolerance(BrepGeometryTolerance, false);
            foreach (IwTracedArea area in Areas)
            {
                if (area.FinalSurface != null)
                {
                    iwBrep.CreateFaceFromSurface(area.FinalSurface, area.FinalSurface.NaturalUVDomain, out IwFace _);
                }
            }
            iwBrep.SewFaces(BrepGeometryTolerance, out _, out _, out _, out _);
            return iwBrep;
        }
        /// <summary>
        /// Finds the area and subset edge on the other side of an edge of myArea's subset. The edge
        /// goes through myArea.OrigToSubsetRel to a poly edge, back through GetFirst, then across
        /// its radial. From there EdgeToSubEdgeMap gives the owning sub edge and its area, and that
        /// area's relation gives the edge. Returns false, with both outputs null, when the first
        /// lookup yields no poly edge or there is no radial.
        /// </summary>
        internal bool CanGetAdjacentAreaEdge(IwTracedArea myArea, IwPolyEdge myEdge, out IwTracedArea adjArea, out IwPolyEdge adjEdge)
        {
            adjArea = null;
            adjEdge = null;
            IwPolyEdge origPolyEdge = myArea.OrigToSubsetRel[myEdge] as IwPolyEdge;
            if(origPolyEdge == null)
            {
                return false;
            }
            IwPolyEdge myNeighborPolyEdge = myArea.OrigToSubsetRel.GetFirst(origPolyEdge) as IwPolyEdge;
            IwPolyEdge origNeighborPolyEdge = myNeighborPolyEdge.Radial;
            if(origNeighborPolyEdge == null)
            {
                return false;
            }
            IwSubBoundaryEdge subEdge = EdgeToSubEdgeMap[origNeighborPolyEdge];
            if(subEdge == null)
            {
                IwAssert.Fails();
                return false;
            }
            adjArea = subEdge.BoundaryEdge.Area;
            adjEdge = adjArea.OrigToSubsetRel[myNeighborPolyEdge] as IwPolyEdge;
            return true;
        }
        /// <summary>
        /// Stores, for the start vertex of each area's boundary edges, its poly valence at the time
        /// of the call, computed once per vertex. The map is then replaced as a whole, so vertices
        /// that no longer start a boundary edge lose their entry.
        /// </summary>
        internal void ComputeOriginalVertexValencesBeforeEdgeRemoval()
        {
            Dictionary<IwPolyVertex, int> localValenceMap = new Dictionary<IwPolyVertex, int>();
            foreach (IwTracedArea area in Areas)
            {
                foreach (IwBoundaryEdge boundaryEdge in area.BoundaryEdges)
                {
                    IwPolyVertex origPolyVertex = boundaryEdge.Edges.FirstElement.StartVertex;
                    if (localValenceMap.ContainsKey(origPolyVertex) == false)
                    {
                        int valence = origPolyVertex.ComputeValence();
                        localValenceMap.Add(origPolyVertex, valence);
                    }
                }
            }
            OriginalVertexValence.Clear();
            foreach (KeyValuePair<IwPolyVertex, int> kp in localValenceMap)
            {
                OriginalVertexValence.Add(kp.Key, kp.Value);
            }
        }
        /// <summary>
        /// We compute the valence of the vertices before the boundary edges are shortened. This is important because we are increasing
        /// the number of faces at the valence 5 vertex, and if we do it after the shortening, then it would end up being a valence 7 vertex
        /// or higher. We need its original valence when we actually go to wouble it.
        /// </summary>
        internal void ComputeOriginalVertexValences()
        {
            // Counts how many boundary edges, over all areas, start at each vertex; this counts
            // area corners at the vertex rather than its poly-edge valence. Example: a vertex
            // where five areas each start one boundary edge ends with 5. The count is raised by
            // removing and re-adding the entry.
            Dictionary<IwPolyVertex, int> localValenceMap = new Dictionary<IwPolyVertex, int>();
            foreach (IwTracedArea area in Areas)
            {
                foreach(IwBoundaryEdge boundaryEdge in area.BoundaryEdges)
                {
                    IwPolyVertex origPolyVertex = boundaryEdge.Edges.FirstElement.StartVertex;
                    if (localValenceMap.ContainsKey(origPolyVertex) == false)
                    {
                        localValenceMap.Add(origPolyVertex, 1);
                    }
                    else
                    {
                        int save = localValenceMap[origPolyVertex];
                        localValenceMap.Remove(origPolyVertex);
                        localValenceMap.Add(origPolyVertex, save + 1);
                    }
                }
            }
            OriginalVertexValence.Clear();
            foreach (KeyValuePair<IwPolyVertex, int> kp in localValenceMap)
            {
                OriginalVertexValence.Add(kp.Key, kp.Value);
            }
        }
        /// <summary>
        /// Final surface pass. After valences are tabulated, faces of non-four-sided areas are
        /// gathered so the grids ignore them. Each area gets its index as NodeNumber, and
        /// four-sided areas build a surface grid. Next, at the start vertex of each sub edge of
        /// each four-sided area, points next to that vertex are moved so neighboring areas agree,
        /// with separate rules for valence 3, 4, and 5 and up. Finally surfaces are made from the
        /// grids, sewn, and four-edge lamina loops are filled; the brep is drawn and stored in
        /// ResultingBrep.
        /// </summary>
        internal void CreatePreciseSurfaces()
        {
            // tabulate start vertex valences
            ComputeOriginalVertexValences();

            //Get all the faces that are not within 4 sided areas
            HashSet<IwPolyFace> toBeIgnoredPolyFaces = new HashSet<IwPolyFace>();

            foreach (IwTracedArea area in Areas)
            {
                if (area.TypeOfArea != AreaType.FourSided)
                {
                    toBeIgnoredPolyFaces.UnionWith(area.FacesInArea);
                }
            }
            IwTArray<IwTracedArea> tracedAreas = new IwTArray<IwTracedArea>(Areas);
            for (int i =0; i < tracedAreas.Size; i++)
            {
                IwTracedArea area = tracedAreas[i];
                area.NodeNumber = i;
                if (area.TypeOfArea == AreaType.FourSided)
                {
                    area.CreateSurfaceGrid(toBeIgnoredPolyFaces);
                }
            }

            // originEdgeList is shared by every vertex and handed to GetStartingPolyEdgesCCW each
            // time. visitedOrigPolyVertices makes the valence-4 and valence-5 rules run once per
            // vertex, although a vertex is reached from several sub edges and areas.
            IwTArray<IwPolyEdge> originEdgeList = new IwTArray<IwPolyEdge>();
            HashSet<IwPolyVertex> visitedOrigPolyVertices = new HashSet<IwPolyVertex>();
            for (int j = 0; j < tracedAreas.Size; j++)
            {
                IwTracedArea area = tracedAreas[j];
                if (area.TypeOfArea == AreaType.FourSided)
                {
                    foreach (IwBoundaryEdge boundaryEdge in area.BoundaryEdges)
                    {
                        foreach (IwSubBoundaryEdge subEdge in boundaryEdge.SubEdges)
                        {
                            // The first poly edge of the sub edge supplies the vertex to align:
                            // its start vertex is where the sub edge begins on the original poly.
                            IwPolyEdge origEdge = subEdge.Edges[0];
                            IwPolyVertex origStartPolyVertex = origEdge.StartVertex;
                            origStartPolyVertex.GetStartingPolyEdgesCCW(originEdgeList);
                            IwTArray<IwTracedArea> neighbors = new IwTArray<IwTracedArea>();
                            // get all the tracedAreas that have this common origPolyVertex and collect all the remaining edges near this
                            for (int i=0; i < originEdgeList.Size; i++)
                            {
                                // Each starting edge and its radial are both looked up in
                                // EdgeToSubEdgeMap, so an area is found whichever side of the edge
                                // it lies on. AddUnique keeps each four-sided neighbor once, and
                                // areas of other types are left out.
                                IwPolyEdge es = originEdgeList[i];
                                if (EdgeToSubEdgeMap.ContainsKey(es))
                                {
                                    IwTracedArea ra = EdgeToSubEdgeMap[es].BoundaryEdge.Area;
                                    if (ra.TypeOfArea != AreaType.FourSided)
                                    {
                                        continue;
                                    }
                                    neighbors.AddUnique(ra);
                                }
                                IwPolyEdge esr = es.Radial;
                                if(esr != null)
                                {
                                    if (EdgeToSubEdgeMap.ContainsKey(esr))
                                    {
                                        IwTracedArea raa = EdgeToSubEdgeMap[esr].BoundaryEdge.Area;
                                        if (raa.TypeOfArea == AreaType.FourSided)
                                        {
                                            neighbors.AddUnique(raa);
                                        }
                                    }
                                }
                            }
                            // The live valence is only a fallback; the tabulated count replaces
                            // it. A count of 1 or 2 becomes 4, so such a vertex gets the valence-4
                            // treatment. A vertex missing from the table asserts and keeps its
                            // live valence.
                            int valence = origEdge.StartVertex.ComputeValence();
                            if(OriginalVertexValence.ContainsKey(origEdge.StartVertex) == true)
                            {
                                valence = OriginalVertexValence[origEdge.StartVertex];
                                if(valence <= 2)
                                {
                                    valence = 4;
                                }
                            }
                            else
                            {
                                IwAssert.Fails();
                            }
                            // Valence-3 rule. Starting edges at the area's copy of the vertex are
                            // split into those ending on a lamina vertex and those that map back
                            // to an original edge. Then, for every original starting edge with no
                            // counterpart among the second group, each lamina-ending edge has its
                            // end moved onto that original edge's end point. If the vertex after
                            // it has valence 2, it is placed one CCW vector beyond.
                            if (valence == 3)
                            {
                                IwPolyEdge edge = area.OrigToSubsetRel[origEdge] as IwPolyEdge;
                                if(edge == null)
                                {
                                    IwAssert.Fails();
                                }
                                else
                                {
                                    IwTArray<IwPolyEdge> tmpEdges1 = new IwTArray<IwPolyEdge>();// will get ComplexQuadTriangle type edges
                                    IwTArray<IwPolyEdge> sameSurfaceEdges1 = new IwTArray<IwPolyEdge>();
                                    IwTArray<IwPolyEdge> radialEdges1 = new IwTArray<IwPolyEdge>();
                                    edge.StartVertex.GetStartingPolyEdges(tmpEdges1);
                                    foreach (IwPolyEdge ed in tmpEdges1)
                                    {
                                        if (ed.EndVertex.IsLaminaVertex())
                                        {
                                            radialEdges1.Add(ed); continue;
                                        }
                                        IwPolyEdge eds = area.OrigToSubsetRel.GetFirst(ed) as IwPolyEdge;
                                        sameSurfaceEdges1.Add(eds);
                                    }
                                    origEdge.StartVertex.GetStartingPolyEdges(tmpEdges1);
                                    foreach(IwPolyEdge sme in tmpEdges1)
                                    {
                                        if (sameSurfaceEdges1.DoesContainElement(sme))
                                        {
                                            continue;
                                        }
                                        foreach(IwPolyEdge rme in radialEdges1)
                                        {
                                            rme.EndVertex.Point = sme.EndPoint;
                                            if(rme.CCWPolyEdge.EndVertex.ComputeValence() == 2)
                                            {
                                                rme.CCWPolyEdge.EndVertex.Point = rme.EndPoint + rme.CCWVector;
                                            }
                                        }
                                    }
                                }
                            }
                            else if(valence >= 5)
                            {
                                // Valence 5 and up, once per vertex. For each starting edge whose
                                // radial is also mapped, with four-sided areas on both sides, the
                                // ends of the two edges following the shared edge are copied
                                // across so both areas agree. This is done for the pair e1/e2 and
                                // for their radials e3/e4. Then the end of e7 is moved to a
                                // midpoint.
                                if (visitedOrigPolyVertices.Contains(origStartPolyVertex) == false)
                                {
                                    visitedOrigPolyVertices.Add(origStartPolyVertex);
                                    origStartPolyVertex.GetStartingPolyEdgesCCW(originEdgeList);
                                    for (int k = 0; k < originEdgeList.Size; k++)
                                    {
                                        IwPolyEdge es = originEdgeList[k];
                                        if (EdgeToSubEdgeMap.ContainsKey(es))
                                        {
                                            IwTracedArea tA1 = EdgeToSubEdgeMap[es].BoundaryEdge.Area;
                                            IwPolyEdge e1 = tA1.OrigToSubsetRel[es] as IwPolyEdge;
                                            IwPolyEdge es1 = es.Radial;
                                            if (es1 != null && EdgeToSubEdgeMap.ContainsKey(es1))
                                            {
                                                IwTracedArea tA2 = EdgeToSubEdgeMap[es1].BoundaryEdge.Area;
                                                IwPolyEdge e2 = tA2.OrigToSubsetRel[es] as IwPolyEdge;
                                                if(tA1.TypeOfArea == AreaType.FourSided && tA2.TypeOfArea == AreaType.FourSided)
                                                {
                                                    // Points flow from tA1's side to tA2's along e1 and
                                                    // e2, but from e4's side to e3's across their
                                                    // radials.
                                                    e2.CCWPolyEdge.EndVertex.Point = e1.CCWPolyEdge.EndPoint;
                                                    e2.CCWPolyEdge.CCWPolyEdge.EndVertex.Point = e1.CCWPolyEdge.CCWPolyEdge.EndPoint;
                                                    IwPolyEdge e3 = e1.Radial;
                                                    IwPolyEdge e4 = e2.Radial;
                                                    e3.CCWPolyEdge.EndVertex.Point = e4.CCWPolyEdge.EndPoint;
                                                    e3.CCWPolyEdge.CCWPolyEdge.EndVertex.Point = e4.CCWPolyEdge.CCWPolyEdge.EndPoint;
                                                    IwPolyEdge e5 = e1.CWPolyEdge.Radial.CWPolyEdge.Radial; // thisis the valence 5 polyEdge
                                                    IwPolyEdge e7 = e5.CCWPolyEdge;
                                                    // Example: if e7 starts at (0,0,0) and the edge
                                                    // after it ends at (2,2,0), e7's end vertex goes to
                                                    // (1,1,0).
                                                    e7.EndVertex.Point = (e7.StartPoint + e7.CCWPolyEdge.EndPoint)/2.0;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            else if(valence == 4)
                            {
                                // Valence-4 rule, once per vertex. Each neighbor area lists the
                                // starting edges at its copy of the vertex in counterclockwise
                                // order. The lists are rotated into a common order keyed by the
                                // first neighbor's edges. Edges at the same position then have
                                // their ends equalized, along with the counterclockwise edge after
                                // each.
                                if(visitedOrigPolyVertices.Contains(origStartPolyVertex) == false)
                                {
                                    visitedOrigPolyVertices.Add(origStartPolyVertex);
                                    origStartPolyVertex.GetStartingPolyEdgesCCW(originEdgeList);
                                    IwTArray<IwTArray<IwPolyEdge>> rotatedList = new IwTArray<IwTArray<IwPolyEdge>>();
                                    IwTArray<IwPolyEdge> sortedOrigPolyEdgeList = new IwTArray<IwPolyEdge>();
                                    for(int k=0; k < neighbors.Size; k++)
                                    {
                                        IwTracedArea na = neighbors[k];
                                        IwPolyVertex vertex = na.OrigToSubsetRel[origStartPolyVertex] as IwPolyVertex;
                                        IwTArray<IwPolyEdge> neighborsEdges = new IwTArray<IwPolyEdge>();
                                        vertex.GetStartingPolyEdgesCCW(neighborsEdges);
                                        // The first neighbor fixes the reference order. Each of
                                        // its starting edges is mapped back to an original edge,
                                        // or to null when the relation has none, so later lists
                                        // can be aligned by position.
                                        if(rotatedList.Size == 0)
                                        {
                                            rotatedList.Add(neighborsEdges);
                                            for(int r=0; r < neighborsEdges.Size; r++)
                                            {
                                                if(na.OrigToSubsetRel.ContainsValue(neighborsEdges[r]) == true)
                                                {
                                                    IwPolyEdge edge = na.OrigToSubsetRel.GetFirst(neighborsEdges[r]) as IwPolyEdge;
                                                    sortedOrigPolyEdgeList.Add(edge);
                                                }
                                                else
                                                {
                                                    sortedOrigPolyEdgeList.Add(null);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            for(int r=0; r< neighborsEdges.Size; r++)
                                            {
                                                IwPolyEdge edgeToMatch = neighborsEdges[r];
                                                if(na.OrigToSubsetRel.ContainsValue(edgeToMatch) == true)
                                                {
                                                    IwPolyEdge edgeToMatch2 = na.OrigToSubsetRel.GetFirst(edgeToMatch) as IwPolyEdge;
                                                    if(edgeToMatch2== null)
                                                    {
                                                        IwAssert.Fails();
                                                        continue;
                                                    }
                                                    // When the r-th edge of this neighbor maps to the
                                                    // original edge at position matchingIndex of the
                                                    // reference, the list is rotated by r. Then its last
                                                    // element is moved to the front matchingIndex times.
                                                    // A neighbor with no matching edge adds no list, so
                                                    // rotatedList can be shorter than neighbors.
                                                    if(sortedOrigPolyEdgeList.FindElement((IwPolyEdge)edgeToMatch2, out int matchingIndex))
                                                    {
                                                        neighborsEdges.RotateArray(r);
                                                        for(int s=0; s<matchingIndex; s++)
                                                        {
                                                            neighborsEdges.InsertAt(0, neighborsEdges.LastElement);
                                                            neighborsEdges.RemoveLast();
                                                        }
                                                        rotatedList.Add(neighborsEdges);
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    // now that we have all the edgeLists in the correct order, we can move forward and get groups of matching edges
                                    // and then equalize them at their ends.
                                    for (int k = 0; k < rotatedList[0].Size; k++) // go down the list
                                    {
                                        // For position k, one edge is taken from each rotated list
                                        // together with its area, and the counterclockwise
                                        // successor of each edge is gathered as well.
                                        IwTArray<IwPolyEdge> matchingEdges = new IwTArray<IwPolyEdge>();
                                        IwTArray<IwTracedArea> matchingAreas = new IwTArray<IwTracedArea>();
                                        IwTArray<IwPolyEdge> matchingEdgesCCW = new IwTArray<IwPolyEdge>();
                                        for(int r=0; r<neighbors.Size; r++)
                                        {
                                            IwTracedArea nei = neighbors[r];
                                            if(r >= rotatedList.Size)
                                            {
                                                IwAssert.Fails();
                                                continue;
                                            }
                                            IwPolyEdge ed = rotatedList[r][k];
                                            if (ed != null)
                                            {
                                                matchingEdges.Add(ed);
                                                matchingAreas.Add(nei);
                                                matchingEdgesCCW.Add(ed.CCWPolyEdge);
                                            }
                                            else
                                            {
                                                IwAssert.Fails();
                                            }
                                        }
                                        // The first call pulls together the ends of the matched
                                        // edges, the second those of their successors. Both use
                                        // the same area list, so each area's AveragedVertices
                                        // record is updated by both.
                                        EqualizeEndPointsOfMatchingEdges(matchingEdges, matchingAreas);
                                        EqualizeEndPointsOfMatchingEdges(matchingEdgesCCW, matchingAreas);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            double tolerance = BrepGeometryTolerance;

            IwBrep finalBrep = new IwBrep();
            finalBrep.SetTolerance(tolerance, false);
            // Only four-sided areas become faces. The other areas' faces were passed as
            // toBeIgnoredPolyFaces and leave openings bounded by lamina edges, which the pass
            // below examines.
            for(int i =0; i < tracedAreas.Size; i++)
            {
                IwTracedArea area = tracedAreas[i];
                if (area.TypeOfArea == AreaType.FourSided)
                {
                    area.MakeSurfaceFromGrid(toBeIgnoredPolyFaces);
                    finalBrep.CreateFaceFromSurface(area.FinalSurface, area.FinalSurface.NaturalUVDomain, out IwFace face);
                }
            }
            finalBrep.SewFaces(tolerance, out _, out _, out _, out _);
            // find the boundary edges on the laminar wireframe patterns
            IwTArray<IwEdge> laminaEdges = new IwTArray<IwEdge>();
            // Each lamina edge starts a walk unless an earlier walk already took it in.
            finalBrep.GetLaminaEdges(laminaEdges);
            HashSet<IwEdge> doneLaminaEdges = new HashSet<IwEdge>();
            foreach (IwEdge edge in laminaEdges)
            {
                if (doneLaminaEdges.Contains(edge) == true)
                {
                    continue;
                }
                // eus holds the same-oriented edge uses of the loop in walk order; ivs holds the
                // vertex reached before each, starting with the vertex of the first use.
                IwTArray<IwEdgeuse> eus = new IwTArray<IwEdgeuse>();
                IwTArray<IwVertex> ivs = new IwTArray<IwVertex>();
                eus.Add(edge.SameOrientedEdgeuse);
                ivs.Add(edge.SameOrientedEdgeuse.Vertexuse.Vertex);
                doneLaminaEdges.Add(edge);
                // Each step moves to the other vertex of the last edge and takes the first lamina
                // edge there other than the one just used. The walk stops when it returns to its
                // first vertex, after dropping the repeated closing entry, or once five uses are
                // held. Example: a loop of four ends with five entries, the last repeating the
                // first; the closing test drops it, leaving 4. A loop of three leaves 3, and a
                // loop of five or more stops at 5.
                do
                {
                    IwEdgeuse eu = eus.LastElement;
                    IwVertex v = eu.Edge.GetOtherVertex(ivs.LastElement);
                    foreach (IwEdge edgem in v.GetEdges())
                    {
                        if (edgem.IsLamina() == true && edgem != eu.Edge)
                        {
                            doneLaminaEdges.Add(edgem);
                            eus.Add(edgem.SameOrientedEdgeuse);
                            ivs.Add(v); break;
                        }
                    }
                    if (ivs.FirstElement == ivs.LastElement)
                    {
                        eus.RemoveLast();
                        ivs.RemoveLast();
                        break;
                    }
                } while (eus.Size <= 4);
                
                // Only a loop of exactly four lamina edges qualifies. The corner blend is asked
                // for with a 15-degree angle, and a result with more or fewer than one surface is
                // dropped.
                if (eus.Size == 4)
                {
                    IwTArray<IwSurface> sfss = new IwTArray<IwSurface>();
                    finalBrep.CreateCornerBlend(eus, null, tolerance, IwMath.DegreesToRadians(15.0), sfss);
                    if (sfss.Size == 1)
                    {
                        // The single blend surface is reversed in U before it becomes a face. The
                        // brep is sewn after each added blend and once more at the end.
                        sfss.FirstElement.Reverse(IwSrfParamType.UDirection);
                        finalBrep.CreateFaceFromSurface(sfss.FirstElement, sfss.FirstElement.NaturalUVDomain, out _);
                        finalBrep.SewFaces(tolerance, out _, out _, out _, out _);
                    }
                }
            }
            finalBrep.SewFaces(tolerance, out _, out _, out _, out _);
            // The result is erased and redrawn at mode 2 before it is stored, so this method
            // always changes the display.
            Gfx.Erase();
            finalBrep.Draw(2);
            Gfx.Show(false);
            ResultingBrep = finalBrep;

        }

        /// <summary>
        /// Makes the end vertices of two matching edges in different areas coincide, preferring
        /// original-poly positions. If both ends relate to original vertices, nothing moves, and
        /// differing originals assert. If only one relates, the other end snaps to that original
        /// point. Otherwise both go to their midpoint: ends at (0,0,0) and (2,0,0) both become
        /// (1,0,0).
        /// </summary>
        internal void EqualizeTwoEdgesEnds(IwTracedArea area1, IwPolyEdge edgeArea1,
            IwTracedArea area2, IwPolyEdge edgeArea2)
        {
            IwPolyVertex origA1Vertex1 = area1.OrigToSubsetRel.GetFirst(edgeArea1.EndVertex) as IwPolyVertex;
            IwPolyVertex origA1Vertex2 = area2.OrigToSubsetRel.GetFirst(edgeArea2.EndVertex) as IwPolyVertex;
            if(origA1Vertex1 != null && origA1Vertex2 != null)
            {
                if(origA1Vertex1 != origA1Vertex2)
                {
                    IwAssert.Fails();
                }
                return;
            }
            else if(origA1Vertex1 != null)
            {
                edgeArea2.EndVertex.Point = origA1Vertex1.Point;
                return;
            }
            else if(origA1Vertex2 != null)
            {
                edgeArea1.EndVertex.Point = origA1Vertex2.Point;
                return;
            }
            // if neither come to an original vertex, then we just average their points
            IwVector3d newEnd = (edgeArea1.EndPoint+ edgeArea2.EndPoint)/2.0;
            edgeArea1.EndVertex.Point = newEnd;
            edgeArea2.EndVertex.Point = newEnd;
        }
        /// <summary>
        /// Pulls the end vertices of matching edges from several areas onto one point. If any end
        /// relates to an original vertex, every end moves to that point and is related to it in its
        /// area. Otherwise every end moves to the average and is recorded in AveragedVertices. A
        /// later call that meets one of those vertices snaps its whole group there instead of
        /// averaging again. Example: ends at x = 0, 3 and 6 with no original vertex all move to x =
        /// 3.
        /// </summary>
        internal void EqualizeEndPointsOfMatchingEdges(IwTArray<IwPolyEdge> matchingEdges, IwTArray<IwTracedArea> matchingAreas)
        {
            IwPolyVertex origEnd = null;
            IwVector3d endElement = IwVector3d.Zero;
            // The sum and the original-vertex search share one pass. Two different original
            // vertices among the ends assert, and the method returns before anything moves.
            for (int i = 0; i < matchingEdges.Size; i++)
            {
                IwPolyEdge edge = matchingEdges[i];
                IwTracedArea area = matchingAreas[i];
                endElement += edge.EndPoint;
                IwPolyVertex endVertex = edge.EndVertex;
                IwPolyVertex origVertex = area.OrigToSubsetRel.GetFirst(endVertex) as IwPolyVertex;
                if (origVertex != null)
                {
                    if (origEnd != null)
                    {
                        if (origEnd != origVertex)
                        {
                            IwAssert.Fails();
                            return;
                        }
                    }
                    origEnd = origVertex;
                }
            }
            // An end already in its area's AveragedVertices overrides the original vertex found
            // above. When several ends qualify, the last one in list order wins.
            for (int i = 0; i < matchingEdges.Size; i++)
            {
                IwPolyEdge edge = matchingEdges[i];
                if (matchingAreas[i].AveragedVertices.Contains(edge.EndVertex) == true)
                {
                    origEnd = edge.EndVertex;
                }
            }
            // With an empty list this divides by zero, but the loop below then runs no times, so
            // nothing moves.
            endElement /= (double)matchingEdges.Size;
            for (int i = 0; i < matchingEdges.Size; i++)
            {
                IwPolyEdge edge = matchingEdges[i];
                IwTracedArea area = matchingAreas[i];
                if (origEnd != null)
                {
                    edge.EndVertex.Point = origEnd.Point;
                    // A relation is added only when the end vertex is not yet a value in this
                    // area's relation, so repeated calls do not pair it twice. origEnd may be an
                    // averaged vertex chosen above, and then that vertex is the one related.
                    if (area.OrigToSubsetRel.ContainsValue(edge.EndVertex) == false)
                    {
                        area.OrigToSubsetRel.RelatePair(origEnd, edge.EndVertex);
                    }
                }
                else
                {
                    // Recording the averaged vertex lets a later group that shares this end reuse
                    // its position through the override above.
                    area.AveragedVertices.Add(edge.EndVertex);
                    edge.EndVertex.Point = endElement;
                }
            }
        }
        /// <summary>
        /// Builds a bicubic B-spline over a numU by numV net with integer knots. Each direction
        /// gets knot 0 with multiplicity 4, interior knots 1 up to count minus 4 with multiplicity
        /// 1, and a last knot with multiplicity 4. Example: numU = 6 gives 0,0,0,0,1,2,3,3,3,3, ten
        /// knots, which is control count plus order. Each direction needs at least 4 control
        /// points. Knots are then removed within knotTol unless removeKnots is false.
        /// </summary>
        internal static IwBSplineSurface BuildSurface(IwVector3d[,] cpts, int numU, int numV, double knotTol, bool removeKnots = true)
        {
            IwBSplineSurface nurbSurface = null;
            IwTArray<int> multU = new IwTArray<int>();
            IwTArray<int> multV = new IwTArray<int>();
            IwTArray<double> knotsU = new IwTArray<double>();
            IwTArray<double> knotsV = new IwTArray<double>();
            multU.Add(4);
            knotsU.Add(0.0);
            for (int i = 0; i < numU - 4; i++)
            {
                knotsU.Add(i + 1);
                multU.Add(1);
            }
            knotsU.Add(numU - 4 + 1);
            multU.Add(4);

            multV.Add(4);
            knotsV.Add(0.0);
            for (int i = 0; i < numV - 4; i++)
            {
                knotsV.Add(i + 1);
                multV.Add(1);
            }
            knotsV.Add(numV - 4 + 1);
            multV.Add(4);
            IwBSplineSurface.CreateCanonical(3, 3, cpts, IwBSplineSurfaceForm.Unspecified, multU, multV, knotsU, knotsV, IwKnotType.UnclamppedKnots,
                null, null, out nurbSurface);
            if(removeKnots == true)
            {
                RemoveSurfaceKnots(nurbSurface, knotTol);
            }
            return nurbSurface;
        }
        internal static void RemoveSurfaceKnots(IwBSplineSurface nurbSurface, double knotTol)
        {
            nurbSurface.RemoveKnots(knotTol, true, true);
        }
        /// <summary>
        /// Rewrites the ends of a cubic B-spline control net in place. In each adjusted line the
        /// first point becomes (P0 + 4 P1 + P2) / 6, where the uniform cubic curve starts, and the
        /// second becomes (2 P1 + P2) / 3. The last two points get the mirrored formulas. Example:
        /// P0 = 0, P1 = 6, P2 = 12 give a new first point of 6 and a new second point of 8. Each
        /// adjusted direction needs at least three points.
        /// </summary>
        internal static void ClampKnots(IwVector3d[,] cpts, int numU, int numV, bool clampU = true, bool clampV = true)
        {
            // newcpts starts as a full copy, so every point not rewritten below keeps its value.
            IwVector3d[,] newcpts = new IwVector3d[numU, numV];
            for (int i = 0; i < numU; i++)
            {
                for (int j = 0; j < numV; j++)
                {
                    newcpts[i, j] = cpts[i, j];
                }
            }
            // clampU adjusts along the second index and reads only the input values. Its result is
            // written back before the clampV pass, which adjusts along the first index and reads
            // the updated values, so the corners receive both adjustments.
            if (clampU == true)
            {
                for (int i = 0; i < numU; i++)
                {
                    IwVector3d newp = (cpts[i, 0] + 4.0 * cpts[i, 1] + cpts[i, 2]) / 6.0;
                    IwVector3d newpx = (2.0 * cpts[i, 1] + cpts[i, 2]) / 3.0;
                    // The end formulas read cpts, not newcpts. With exactly three points, index 1
                    // is written by both ends, and the start formula, assigned last, wins.
                    newcpts[i, numV - 2] = (cpts[i, numV - 3] + 2.0 * cpts[i, numV - 2]) / 3.0;
                    newcpts[i, numV - 1] = (cpts[i, numV - 3] + 4.0 * cpts[i, numV - 2] + cpts[i, numV - 1]) / 6.0;
                    newcpts[i, 0] = newp;
                    newcpts[i, 1] = newpx;
                }
            }
            for (int i = 0; i < numU; i++)
            {
                for (int j = 0; j < numV; j++)
                {
                    cpts[i, j] = newcpts[i, j];
                }
            }
            if (clampV == true)
            {
                for (int i = 0; i < numV; i++)
                {
                    IwVector3d newp = (newcpts[0, i] + 4.0 * newcpts[1, i] + newcpts[2, i]) / 6.0;
                    IwVector3d newpx = (2.0 * newcpts[1, i] + newcpts[2, i]) / 3.0;
                    cpts[numU - 2, i] = (newcpts[numU - 3, i] + 2.0 * newcpts[numU - 2, i]) / 3.0;
                    cpts[numU - 1, i] = (newcpts[numU - 3, i] + 4.0 * newcpts[numU - 2, i] + newcpts[numU - 1, i]) / 6.0;
                    cpts[0, i] = newp;
                    cpts[1, i] = newpx;
                }
            }
        }
        /// <summary>
        /// Sorts in place by SpanWidth, widest first. A swap happens only on a strict increase, so
        /// equal widths keep their order, and a pass with no swap ends the sort. Example: widths 2,
        /// 5, 3 become 5, 3, 2 in the first pass, and the second pass finds no swap.
        /// </summary>
        internal void BubbleSortSubEdgesDecending(IwTArray<IwSubBoundaryEdge> subEdges)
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
                if (swapped == false)
                {
                    break;
                }
            }
        }
        /// <summary>
        /// Checks the shared maps and reports through asserts. Every face of an area must map back
        /// to it. Each boundary edge's NewEdgeCount must be 0 or its poly-edge count, and its
        /// opposite must point back to it. Mated sub edges must have equal poly-edge counts, and
        /// each poly edge of a sub edge must map back to that sub edge. The totals then show the
        /// two maps hold no extra entries. Some failures return at once; others only assert and
        /// carry on.
        /// </summary>
        internal void Validate()
        {
            int subEdgesAreas = EdgeToSubEdgeMap.Count;
            int numFaceMaps = FaceToAreaMap.Count;
            int totalFaces = 0;
            int numSubEdges = 0;
            foreach (IwTracedArea area in Areas)
            {
                totalFaces+= area.FacesInArea.Count;
                foreach(IwPolyFace face in area.FacesInArea)
                {
                    if(FaceToAreaMap[face] != area)
                    {
                        IwAssert.Fails();
                        return;
                    }
                }
                foreach(IwBoundaryEdge bEdge in area.BoundaryEdges)
                {
                    if(bEdge.NewEdgeCount != 0 && bEdge.NewEdgeCount != bEdge.Edges.Size)
                    {
                        IwAssert.Fails();
                    }
                    if(bEdge.OppositeBoundaryEdge.OppositeBoundaryEdge != bEdge)
                    {
                        IwAssert.Fails();
                    }
                    foreach(IwSubBoundaryEdge subEdge in bEdge.SubEdges)
                    {
                        if(subEdge.MateSubEdge != null && subEdge.MateSubEdge.Edges.Size != subEdge.Edges.Size)
                        {
                            IwAssert.Fails();
                            return;
                        }
                        numSubEdges += subEdge.Edges.Size;
                        foreach(IwPolyEdge polyEdge in subEdge.Edges)
                        {
                            if(EdgeToSubEdgeMap[polyEdge] != subEdge)
                            {
                                IwAssert.Fails();
                                return;
                            }
                        }
                    }
                }
            }
            if(numFaceMaps != totalFaces)
            {
                IwAssert.Fails();
            }
            if(subEdgesAreas != numSubEdges)
            {
                IwAssert.Fails();
            }
        }
        /// <summary>
        /// Pairs each unpaired sub edge with the mate FindMateSubEdge returns. The pairing is set
        /// in both directions, so the mate is skipped when its own turn comes. Pairing needs equal
        /// NewEdgeCount; a mismatch asserts and leaves both unpaired. After its sub edges are
        /// handled, each boundary edge takes its count from them.
        /// </summary>
        internal void ConnectSubEdges()
        {
            foreach (IwTracedArea area in Areas)
            {
                foreach (IwBoundaryEdge bEdge in area.BoundaryEdges)
                {
                    foreach(IwSubBoundaryEdge subEdge in bEdge.SubEdges)
                    {
                        if(subEdge.MateSubEdge == null)
                        {
                            IwSubBoundaryEdge mateSubEdge = subEdge.FindMateSubEdge();
                            if (mateSubEdge != null)
                            {
                                if (mateSubEdge.NewEdgeCount == subEdge.NewEdgeCount)
                                {
                                    mateSubEdge.MateSubEdge = subEdge;
                                    subEdge.MateSubEdge = mateSubEdge;
                                }
                                else
                                {
                                    IwAssert.Fails("Edge Count MisMatch");
                                }
                            }
                        }
                    }
                    bEdge.PullEdgeCountFromSubEdges();
                }
            }
        }
        /// <summary>
        /// Balances NewEdgeCount on opposite sides of four-sided areas in three phases. First,
        /// areas are flooded from the unprocessed four-sided area with the most boundary poly
        /// edges. Each side is equalized with its opposite, and the work spreads to mated areas
        /// with good ratios; sides that cannot be matched go into FailedToEqualize. Second,
        /// unbalanced sides with a good ratio whose mate is also unbalanced are pushed up to the
        /// opposite count. Two calls of TryToFixEdgeCountsOfAreas finish.
        /// </summary>
        internal void PropigateEdgeCounts()
        {
            // Ratio flags are set once up front; HasGoodEdgeRatios and HasGoodRatio read them
            // below.
            foreach(IwTracedArea area  in Areas)
            {
                if (area.TypeOfArea == AreaType.FourSided)
                {
                    area.SetGoodRatioFlags();
                }
             }

            while (true)
            {
                IwTracedArea startingArea = null;
                int maxEdges = 0;
                // The seed is the unprocessed four-sided area with the largest sum of poly edges
                // over its first four boundary edges. Ties keep the first area met. An area whose
                // sum is 0 is never picked, because maxEdges starts at 0. Example: sides of 5, 3,
                // 5 and 3 edges give 16.
                foreach(IwTracedArea area in Areas)
                {
                    if(area.TypeOfArea != AreaType.FourSided)
                    {
                        continue;
                    }
                    if (ProcessedAreas.Contains(area) == true)
                    {
                        continue;
                    }
                    int totalEdges = area.BoundaryEdges[0].Edges.Size + area.BoundaryEdges[1].Edges.Size +
                        area.BoundaryEdges[2].Edges.Size + area.BoundaryEdges[3].Edges.Size;
                    if(totalEdges > maxEdges)
                    {
                        maxEdges = totalEdges;
                        startingArea = area;
                    }
                }
                // No seed left means every four-sided area with edges has been processed.
                if(startingArea == null)
                {
                    break;
                }
                // areaList works as a queue: new areas go in at the front and the next one comes
                // off the back, so mated areas are visited breadth-first from the seed. areaHash
                // keeps an area from being queued twice in one flood.
                IwTArray<IwTracedArea> areaList = new IwTArray<IwTracedArea>();
                areaList.Add(startingArea);
                HashSet<IwTracedArea> areaHash = new HashSet<IwTracedArea>();
                areaHash.Add(startingArea);
                while (areaList.Size > 0)
                {
                    IwTracedArea area = areaList.PopLastElement();
                    bool allDone = false;
                    // The body repeats while a pass leveled an unbalanced side. allDone is cleared
                    // only after a successful re-equalization, which can change counts that
                    // earlier sides saw.
                    do
                    {
                        allDone = true;
                        foreach(IwBoundaryEdge bEdge in area.BoundaryEdges)
                        {
                            // Sides recorded as failed are left alone, both here and in later
                            // floods.
                            if(FailedToEqualize.Contains(bEdge) == true)
                            { continue; }
                            // the first thing we do is to get the max at both edges
                            HashSet<IwBoundaryEdge> edgeHash = new HashSet<IwBoundaryEdge>();
                            bEdge.EqualizeOppositeNewEdgeCounts(edgeHash);
                            foreach (IwSubBoundaryEdge subEdge in bEdge.SubEdges)
                            {
                                IwSubBoundaryEdge mateSubEdge = subEdge.MateSubEdge;
                                if (mateSubEdge == null)
                                {
                                    continue;
                                }
                                // Mates in non-four-sided areas, or in areas without good ratios,
                                // are neither queued nor adjusted.
                                if(mateSubEdge.BoundaryEdge.Area.TypeOfArea != AreaType.FourSided)
                                {
                                    continue;
                                }
                                if(mateSubEdge.BoundaryEdge.Area.HasGoodEdgeRatios() == false)
                                {
                                    continue;
                                }
                                // An unprocessed mate area is queued, and its side is equalized
                                // against its own opposite so a count pushed across the shared sub
                                // edge carries through that area. A processed mate is not changed
                                // again. If this side still differs from its opposite, the area is
                                // marked unable to convert, and both sides are recorded as failed
                                // once.
                                if (ProcessedAreas.Contains(mateSubEdge.BoundaryEdge.Area) == false)
                                {
                                    if (areaHash.Contains(mateSubEdge.BoundaryEdge.Area) == false)
                                    {
                                        areaList.InsertAt(0, mateSubEdge.BoundaryEdge.Area);
                                        areaHash.Add(mateSubEdge.BoundaryEdge.Area);
                                    }
                                    HashSet<IwBoundaryEdge> newHash = new HashSet<IwBoundaryEdge>();
                                    mateSubEdge.BoundaryEdge.EqualizeOppositeNewEdgeCounts(newHash);
                                }
                                else
                                {
                                    if(subEdge.BoundaryEdge.NewEdgeCount != subEdge.BoundaryEdge.OppositeBoundaryEdge.NewEdgeCount &&
                                        FailedToEqualize.Contains(subEdge.BoundaryEdge) == false)
                                    {
                                        area.CanConvertToQuads = false;
                                        IwAssert.Message("Failed to Equalize boundary Edges");
                                        FailedToEqualize.Add(subEdge.BoundaryEdge);
                                        FailedToEqualize.Add(subEdge.BoundaryEdge.OppositeBoundaryEdge);
                                    }
                                }
                                // we want to make sure the assigned corner edgeCoutn was shared properly on the other edge
                                if(bEdge.NewEdgeCount != bEdge.OppositeBoundaryEdge.NewEdgeCount)
                                {
                                    HashSet<IwBoundaryEdge> newHash2 = new HashSet<IwBoundaryEdge>();
                                    bEdge.EqualizeOppositeNewEdgeCounts(newHash2);
                                    if(bEdge.NewEdgeCount == bEdge.OppositeBoundaryEdge.NewEdgeCount)
                                    {
                                        allDone= false;
                                    }
                                    else
                                    {
                                        // A second failed attempt records the pair as failed, and
                                        // this side's area is marked unable to convert; the pair
                                        // is skipped on later passes.
                                        FailedToEqualize.Add(bEdge);
                                        FailedToEqualize.Add(bEdge.OppositeBoundaryEdge);
                                        bEdge.Area.CanConvertToQuads = false;
                                        IwAssert.Message("Failed to Equalize Opposite Boundary Edges - " + bEdge.NewEdgeCount + "!=" + bEdge.OppositeBoundaryEdge.NewEdgeCount);
                                    }
                                }
                            }
                        }
                    } while (allDone == false);
                    // Once an area is processed, sides 0 and 1 of every processed area are
                    // equalized with their opposites again, so counts pushed from this area reach
                    // areas processed earlier.
                    ProcessedAreas.Add(area);

                    foreach(IwTracedArea area2 in ProcessedAreas)
                    {
                        HashSet<IwBoundaryEdge> newHash2 = new HashSet<IwBoundaryEdge>();
                        area2.BoundaryEdges[0].EqualizeOppositeNewEdgeCounts(newHash2);
                        HashSet<IwBoundaryEdge> newHash3 = new HashSet<IwBoundaryEdge>();
                        area2.BoundaryEdges[1].EqualizeOppositeNewEdgeCounts(newHash3);
                    }
                }
            }
            // The next phase starts with a cleared processed set and resets CanConvertToQuads to
            // true on each four-sided area, so flags set to false above do not survive this call.
            ProcessedAreas.Clear();
            foreach(IwTracedArea area in Areas)
            {
                if(area.TypeOfArea != AreaType.FourSided)
                {
                    continue;
                }
                area.CanConvertToQuads = true;
                foreach (IwBoundaryEdge bEdge in area.BoundaryEdges)
                {
                    if(bEdge.NewEdgeCount == bEdge.OppositeBoundaryEdge.NewEdgeCount)
                    {
                        continue;
                    }
                    // Unbalanced sides without a good ratio are left as they are.
                    if(bEdge.HasGoodRatio == false)
                    {
                        continue;
                    }
                    foreach(IwSubBoundaryEdge subEdge in bEdge.SubEdges)
                    {
                        // Sub edges of an unbalanced side that have no mate are skipped.
                        if(subEdge.MateSubEdge == null)
                        {
                            continue;
                        }
                        // Action is taken only when the mate's boundary edge is unbalanced too.
                        // With one sub edge, the whole side is pushed up to the opposite count.
                        // With two, only this sub edge takes the difference. More sub edges are
                        // reported and left. A side already larger than its opposite is never
                        // reduced.
                        IwBoundaryEdge mateBoundaryEdge = subEdge.MateSubEdge.BoundaryEdge;
                        if(mateBoundaryEdge.NewEdgeCount != mateBoundaryEdge.OppositeBoundaryEdge.NewEdgeCount)
                        {
                            if(bEdge.SubEdges.Size == 1)
                            {
                                HashSet<IwBoundaryEdge> newHash = new HashSet<IwBoundaryEdge>();
                                if (bEdge.NewEdgeCount < bEdge.OppositeBoundaryEdge.NewEdgeCount)
                                {
                                    bEdge.PushNewEdgeCountToBoundaryEdge(bEdge.OppositeBoundaryEdge.NewEdgeCount, newHash);
                                }
                            }
                            else if(bEdge.SubEdges.Size == 2)
                            {
                                if (bEdge.NewEdgeCount < bEdge.OppositeBoundaryEdge.NewEdgeCount)
                                {
                                    if(bEdge.PushNewEdgeCountToOnlySubEdges(bEdge.OppositeBoundaryEdge.NewEdgeCount, subEdge) != IwStatus.Success)
                                    {
                                        IwAssert.Message("Unable to push new edge count");
                                    }
                                }
                            } 
                            else
                            {
                                IwAssert.Message("Unable to Fix Bad area");
                            }
                        }
                    }
                }
            }
            // Called twice. The second call starts from the counts the first left behind.
            TryToFixEdgeCountsOfAreas();
            TryToFixEdgeCountsOfAreas();
        }
        /// <summary>
        /// Balances opposite sides of areas with at least four boundary edges whose opposite sides
        /// are close in length. Areas already balanced on both pairs are marked processed first.
        /// Each pass then equalizes sides 1 and 2 of the rest, marks an area when a pair comes
        /// level, and re-equalizes the opposite counts of all marked areas. The loop stops after a
        /// pass that marks nothing.
        /// </summary>
        internal void TryToFixEdgeCountsOfAreas()
        {
            // The assignment stays on the object, so RatioForMinMaxEdgeSize reads 2.5 after this
            // call.
            RatioForMinMaxEdgeSize = 2.5;
            ProcessedAreas.Clear();
            // Any area with four or more boundary edges is considered here, not only four-sided
            // ones. Sides 0/2 and 1/3 are the opposite pairs.
            foreach(IwTracedArea area in Areas)
            {
                if(area.BoundaryEdges.Size < 4)
                {
                    continue;
                }
                IwBoundaryEdge be = area.BoundaryEdges[0];
                IwBoundaryEdge be180 = area.BoundaryEdges[2];
                IwBoundaryEdge be90 = area.BoundaryEdges[1];
                IwBoundaryEdge be270 = area.BoundaryEdges[3];
                int e0Count = be.NewEdgeCount;
                int e180Count = be180.NewEdgeCount;
                int e90Count = be90.NewEdgeCount;
                int e270Count = be270.NewEdgeCount;
                if(e0Count == e180Count && e270Count == e90Count)
                {
                    ProcessedAreas.Add(area);
                }
            }
            while (true)
            {
                int numberProcessed = 0;
                foreach (IwTracedArea area in Areas)
                {
                    if (ProcessedAreas.Contains(area) == true)
                    {
                        continue;
                    }
                    if (area.BoundaryEdges.Size < 4) { continue; }
                    IwBoundaryEdge be = area.BoundaryEdges[0];
                    IwBoundaryEdge be90 = area.BoundaryEdges[1];
                    IwBoundaryEdge be180 = area.BoundaryEdges[2];
                    IwBoundaryEdge be270 = area.BoundaryEdges[3];
                    int e0Count = be.NewEdgeCount;
                    int e180Count = be180.NewEdgeCount;
                    int e90Count = be90.NewEdgeCount;
                    int e270Count = be270.NewEdgeCount;
                    double len0 = be.LengthOfPolyEdges();
                    double len90 = be90.LengthOfPolyEdges();
                    double len180 = be180.LengthOfPolyEdges();
                    double len270 = be270.LengthOfPolyEdges();
                    // Relative difference of opposite side lengths against their mean. Example:
                    // lengths 10 and 7 give 3 / 8.5, about 0.353, over 0.35, so the area is
                    // skipped; 10 and 8 give about 0.222 and pass. Two zero lengths give NaN,
                    // Math.Max then returns NaN, and NaN > 0.35 is false, so such an area is not
                    // skipped.
                    double ratio1 = (Math.Abs(len0 - len180)/((len0+len180)/2.0));
                    double ratio2 = (Math.Abs(len90 - len270) / ((len90 + len270)/2.0));
                    if (Math.Max(ratio1, ratio2) > 0.35)
                    {
                        continue;
                    }
                    // The counts were read before either equalization. An area with both pairs
                    // uneven can add to numberProcessed twice, once per pair that comes level; the
                    // loop only tests it for zero.
                    if (e270Count != e90Count)
                    {
                        HashSet<IwBoundaryEdge> newHash = new HashSet<IwBoundaryEdge>();
                        be90.EqualizeNewEdgeCount(newHash);
                        if (be90.NewEdgeCount == be270.NewEdgeCount)
                        {
                            ProcessedAreas.Add(area);
                            numberProcessed++;
                        }
                    }
                    if (e180Count != e0Count)
                    {
                        HashSet<IwBoundaryEdge> newHash = new HashSet<IwBoundaryEdge>();
                        be180.EqualizeNewEdgeCount(newHash);
                        if (be180.NewEdgeCount == be.NewEdgeCount)
                        {
                            ProcessedAreas.Add(area);
                            numberProcessed++;
                        }
                    }
                }
                // A pass that levels no pair ends the loop.
                if(numberProcessed == 0)
                {
                    break;
                }
                foreach (IwTracedArea ar in ProcessedAreas)
                {
                    HashSet<IwBoundaryEdge> newHash2 = new HashSet<IwBoundaryEdge>();
                    ar.BoundaryEdges[0].EqualizeOppositeNewEdgeCounts(newHash2);
                    HashSet<IwBoundaryEdge> newHash3 = new HashSet<IwBoundaryEdge>();
                    ar.BoundaryEdges[1].EqualizeOppositeNewEdgeCounts(newHash3);
                }
            }
        }
        /// <summary>
        /// Sub edges are built for every area before any mate is searched, so FindMateSubEdge has
        /// both sides' sub edges to look at. Then, for four-sided areas only, it asserts that each
        /// mate found has as many poly edges as its sub edge. Mates are not stored here;
        /// ConnectSubEdges stores them.
        /// </summary>
        internal void BuildSubEdges()
        {
            foreach(IwTracedArea area in Areas)
            {
                area.BuildSubEdges();
            }
            foreach (IwTracedArea area in Areas)
            {
                if (area.IsFourSided() == false)
                {
                    continue;
                }
                foreach (IwBoundaryEdge boundaryEdge in area.BoundaryEdges)
                {
                    foreach (IwSubBoundaryEdge subEdge in boundaryEdge.SubEdges)
                    {
                        IwSubBoundaryEdge mateEdge = subEdge.FindMateSubEdge();
                        if (mateEdge != null)
                        {
                            if (mateEdge.Edges.Size != subEdge.Edges.Size)
                            {
                                IwAssert.Fails();
                            }
                        }
                    }

                }
            }
        }
        /// <summary>
        /// Flood fill from startFace across non-frozen manifold edges. Frozen edges act as walls,
        /// and non-manifold edges are never crossed. A non-frozen edge whose radial is frozen
        /// asserts and is not crossed. done serves as a stack. The result is copied from the hash
        /// set, so face order follows set enumeration, not visiting order.
        /// </summary>
        internal void CollectFacesInArea(IwPolyFace startFace, IwTArray<IwPolyFace> areaFaces)
        {
            areaFaces.ReSet();
            IwTArray<IwPolyFace> done = new IwTArray<IwPolyFace>();
            HashSet<IwPolyFace> hash = new HashSet<IwPolyFace>();
            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
            done.Add(startFace);
            hash.Add(startFace);
            while (done.Size > 0)
            {
                IwPolyFace polyFace = done.PopLastElement();
                polyFace.GetPolyEdges(polyEdges);
                foreach (IwPolyEdge polyEdge in polyEdges)
                {
                    if (polyEdge.IsFrozen == true)
                    {
                        continue;
                    }
                    if (polyEdge.IsManifold() == true)
                    {
                        if(polyEdge.Radial.IsFrozen == true)
                        {
                            IwAssert.Fails();
                        }
                        else
                        {
                            IwPolyFace radialPolyFace = polyEdge.Radial.PolyFace;
                            if (hash.Contains(radialPolyFace) == false)
                            {
                                hash.Add(radialPolyFace);
                                done.Add(radialPolyFace);
                            }
                        }
                    }
                }
            }
            foreach (IwPolyFace face in hash)
            {
                areaFaces.Add(face);
            }
        }
        /// <summary>
        /// Returns the boundary edge on the far side of edge, or null when edge is not manifold or
        /// its radial has no face or an unmapped face.
        /// </summary>
        internal IwBoundaryEdge GetAdjacentBoundaryEdge(IwPolyEdge edge)
        {
            if (edge.IsManifold() == false)
            {
                return null;
            }
            IwPolyEdge radialEdge = edge.Radial;
            return GetBoundaryEdge(radialEdge);
        }
        /// <summary>
        /// Null when the edge has no face or its face belongs to no area; otherwise the owning area
        /// finds which of its boundary edges contains the edge.
        /// </summary>
        internal IwBoundaryEdge GetBoundaryEdge(IwPolyEdge edge)
        {
            IwPolyFace face = edge.PolyFace;
            if (face == null)
            {
                return null;
            }
            if (FaceToAreaMap.ContainsKey(face) == false)
            {
                return null;
            }
            return FaceToAreaMap[face].GetBoundaryEdgeOfEdge(edge);
        }
        /// <summary>
        /// Moves the area with the most faces to index 0, with ties keeping the first area met.
        /// Then every area's approximating surface is built in parallel, partitioned as in
        /// RepaveWithFaces. Index 0 only places that area at the start of the first range; ranges
        /// run concurrently.
        /// </summary>
        internal void CreateApproximatingSurfaces()
        {
            IwTracedArea firstArea = null;
            foreach(IwTracedArea area in Areas)
            {
                if(firstArea == null)
                {
                    firstArea = area;
                }
                else
                {
                    if(area.FacesInArea.Count > firstArea.FacesInArea.Count)
                    {
                        firstArea = area;
                    }
                }
            }
            IwTArray<IwTracedArea> areaList = new IwTArray<IwTracedArea>(Areas);
            areaList.FindElement(firstArea, out int index);
            areaList.RemoveAt(index, 1);
            areaList.InsertAt(0, firstArea);

            int coreCount = Environment.ProcessorCount;
            Parallel.ForEach(Partitioner.Create(0, areaList.Size, Math.Max(1, areaList.Size / coreCount)), range =>
            {
                for (int i = range.Item1, len = range.Item2; i < len; i++)
                {
                    areaList[i].CreateApproximatingSurface();
                }
            });
        }
        /// <summary>
        /// Removes each manifold edge of OrigPoly that no tracing branch uses, then rebuilds
        /// FaceToAreaMap on the reduced poly. Each area walks the poly edges of its first boundary
        /// edge until it finds a face not yet mapped, and keeps that single face as FacesInArea.
        /// Every already-mapped face met on the way flags both this area and the face's owner for
        /// removal. Standalone vertices are deleted at the end.
        /// </summary>
        internal void RemoveInteriorEdges()
        {
            IwTArray<IwPolyEdge> edges = OrigPoly.GetPolyEdges();
            IwTArray<IwPolyEdge> PolyEdgesToRemove = new IwTArray<IwPolyEdge>();
            IwTArray<IwTracedArea> areasToRemove = new IwTArray<IwTracedArea>();
            foreach (IwPolyEdge edge in edges)
            {
                if (TracerExec.EdgeToBranchMap.ContainsKey(edge) == false)
                {
                    if (edge.IsManifold() == true)
                    {
                        PolyEdgesToRemove.Add(edge);
                    }
                }
            }
            OrigPoly.RemoveEdges(PolyEdgesToRemove);
            FaceToAreaMap.Clear();
            foreach (IwTracedArea area in Areas)
            {
                foreach (IwBoundaryEdge boundaryEdge in area.BoundaryEdges)
                {
                    foreach (IwPolyEdge pEdge in boundaryEdge.Edges)
                    {
                        IwPolyFace face = pEdge.PolyFace;
                        if (FaceToAreaMap.ContainsKey(face) == true)
                        {
                            areasToRemove.Add(area);
                            areasToRemove.Add(FaceToAreaMap[face]);
                        }
                        else
                        {
                            FaceToAreaMap.Add(face, area);
                            area.FacesInArea.Clear();
                            area.FacesInArea.Add(face);
                            break;
                        }
                    }
                    // This break limits the search to each area's first boundary edge. An area
                    // with no boundary edges keeps its old FacesInArea and gets no map entry.
                    break;
                }
            }
            // Flagged areas are removed after the loop, because removing items from Areas during
            // the foreach over it would break the enumeration. An area can be flagged twice; the
            // second Remove finds nothing.
            foreach (IwTracedArea area in areasToRemove)
            {
                Areas.Remove(area);
            }
            OrigPoly.DeleteStandalonePolyVertices();
        }
        /// <summary>
        /// First deletes each valence-2 vertex of OrigPoly as a topological vertex. Then it
        /// repeatedly collapses edges shorter than twice QuadSize: the start vertex moves to the
        /// edge midpoint, and the edge is squeezed into it. The loop ends when a scan finds no
        /// short edge.
        /// </summary>
        internal void ChangeToPoly()
        {
            #region TEST
            IwTArray<IwPolyVertex> polyVertices = new IwTArray<IwPolyVertex>();
            foreach(IwPolyVertex v in OrigPoly.GetPolyVertices())
            {
                if(v.ComputeValence() == 2)
                {
                    polyVertices.Add(v);
                }
            }
            IwTArray<IwPolyEdge> edeltb = new IwTArray<IwPolyEdge>();
            foreach(IwPolyVertex vt in polyVertices)
            {
                OrigPoly.DeleteTopologicalVertex(vt, edeltb);
            }
            while (true)
            {
                IwTArray<IwPolyEdge> smallPolyEdges = new IwTArray<IwPolyEdge>();
                IwTArray<IwPolyEdge> edges = OrigPoly.GetPolyEdges();
                HashSet<IwPolyEdge> polyEdgeHash = new HashSet<IwPolyEdge>();
                foreach (IwPolyEdge edge in edges)
                {
                    // Adding the radial as well keeps the two sides of one edge from being
                    // collapsed twice in a pass.
                    if (polyEdgeHash.Contains(edge)) { continue; }
                    if (edge.Length() < QuadSize*2.0)
                    {
                        smallPolyEdges.Add(edge);
                        polyEdgeHash.Add(edge);
                        if (edge.Radial != null)
                        {
                            polyEdgeHash.Add(edge.Radial);
                        }
                    }
                }
                if (smallPolyEdges.Size == 0)
                {
                    break;
                }
                foreach (IwPolyEdge edge in smallPolyEdges)
                {
                    // Length is tested again because earlier collapses in the same pass move
                    // vertices; an edge that has grown to 2 * QuadSize or more is left. Example
                    // with QuadSize 1: an edge from (0,0,0) to (1.5,0,0) collapses to one vertex
                    // at (0.75,0,0).
                    if (edge.Length() >= QuadSize * 2.0)
                    {
                        continue;
                    }
                    edge.StartVertex.Point = (edge.StartVertex.Point + edge.EndVertex.Point) / 2.0;
                     OrigPoly.SqueezeEdge(edge, edge.StartVertex, false, false);
                 }
            }
            #endregion
        }
        internal void AdjustSubEdgesToNewCount()
        {
            foreach(IwTracedArea area in Areas)
            {
                area.AdjustSubEdgesToNewCount();
            }
        }
        /// <summary>
        /// Sub edges are rebuilt and paired first, so each area adjusts sub edges whose mates match
        /// the current boundary edges.
        /// </summary>
        internal void AdjustSubEdgesToQuadSize()
        {
            BuildSubEdges();
            ConnectSubEdges();
            foreach (IwTracedArea area in Areas)
            {
                area.AdjustSubEdgesToQuadSize();
            }
        }
        /// <summary>
        /// Boundary edges with more polyEdges than MaxEdgeLengthBeforeSubdivide are split by tracing again from a valence 4 vertex
        /// at their middle, after which the areas are rebuilt.
        /// </summary>
        internal void SubdivideFlowTransitionAreas()
        {
            // Each pass collects at most one seed per pair of opposite boundary edges over the
            // limit, reruns the precise trace with those seeds, and rebuilds all areas. The loop
            // ends on a pass with no seed.
            while (true)
            {
                IwTArray<IwPolyEdge> edgesToAddToTracer = new IwTArray<IwPolyEdge>();
                HashSet<IwBoundaryEdge> doneFordingBoundaryEdges = new HashSet<IwBoundaryEdge>();
                foreach (IwTracedArea area in Areas)
                {
                    foreach (IwBoundaryEdge edge in area.BoundaryEdges)
                    {
                        if (doneFordingBoundaryEdges.Contains(edge) == true)
                        {
                            continue;
                        }
                        if (edge.Edges.Size > MaxEdgeLengthBeforeSubdivide)
                        {
                            // The middle poly edge by index; for example, 201 poly edges give
                            // index 100.
                            IwPolyEdge halfWayPolyEdge = edge.Edges[edge.Edges.Size / 2];
                            // A seed needs a valence-4 vertex at the middle edge. At the start
                            // vertex, the seed is the radial of the clockwise neighbor; failing
                            // that, at the end vertex it is the counterclockwise neighbor. A long
                            // edge with neither gets no seed and does not keep the loop going.
                            if (halfWayPolyEdge.StartVertex.ComputeValence() == 4)
                            {
                                if (halfWayPolyEdge.CWPolyEdge.Radial != null)
                                {
                                    edgesToAddToTracer.Add(halfWayPolyEdge.CWPolyEdge.Radial);
                                    doneFordingBoundaryEdges.Add(edge);
                                    doneFordingBoundaryEdges.Add(edge.OppositeBoundaryEdge);
                                }
                            }
                            else if (halfWayPolyEdge.EndVertex.ComputeValence() == 4)
                            {
                                edgesToAddToTracer.Add(halfWayPolyEdge.CCWPolyEdge);
                                doneFordingBoundaryEdges.Add(edge);
                                doneFordingBoundaryEdges.Add(edge.OppositeBoundaryEdge);
                            }
                        }
                    }
                }
                if (edgesToAddToTracer.Size == 0) break;
                // Unlike the other callers here, which pass true and null, this trace gets false
                // and the collected seeds. BuildFlowTransitionAreas follows to rebuild areas from
                // the new trees.
                TracerExec.EdgeDetectionByValenceTracePrecise(false, edgesToAddToTracer);
                BuildFlowTransitionAreas();
            }        
        }
        /// <summary>
        /// Disposes each area from a copy, so the loop stays valid even if disposing changes Areas,
        /// then empties Areas and both maps. CornerVertices and OriginalVertexValence are left as
        /// they are.
        /// </summary>
        internal void ClearFlowTransitionAreas()
        {
            IwTArray<IwTracedArea> areas = new IwTArray<IwTracedArea>(Areas);
            foreach (IwTracedArea area in areas)
            {
                area.Dispose();
            }
            Areas.Clear();
            EdgeToSubEdgeMap.Clear();
            FaceToAreaMap.Clear();
        }
        /// <summary>
        /// Sub edges of a single polyEdge between two valence 4 vertices are slid across the larger neighboring area,
        /// the old connecting polyEdges are removed and the areas are rebuilt.
        /// </summary>
        internal void FixLongSmallSubEdgesBySliding()
        {
            // Starts from a fresh trace, rebuilt areas and paired sub edges, since the search
            // below reads MateSubEdge and EdgeToSubEdgeMap.
            TracerExec.EdgeDetectionByValenceTracePrecise(true, null);
            BuildFlowTransitionAreas();
            BuildSubEdges();
            ConnectSubEdges();

            IwTArray<IwPolyEdge> polyEdgeToRemove = new IwTArray<IwPolyEdge>();
            HashSet<IwTracedArea> donSubEdgeAreas = new HashSet<IwTracedArea>();

            foreach (IwTracedArea area in Areas)
            {
                if (donSubEdgeAreas.Contains(area) == true)
                {
                    continue;
                }
                if(area.BoundaryEdges.Size != 4)
                {
                    continue;
                }
                foreach (IwBoundaryEdge boundaryEdge in area.BoundaryEdges)
                {
                    foreach (IwSubBoundaryEdge subEdge in boundaryEdge.SubEdges)
                    {
                        // A candidate is a sub edge of exactly one poly edge, with valence-4
                        // vertices at both ends, on a boundary edge of more than three poly edges,
                        // whose mate lies on a boundary edge of at least three.
                        if (subEdge.Edges.Size != 1) { continue; } // only do the 1 subEdges that are incident on valence 4 vertices
                        if(boundaryEdge.Edges.Size <= 3) { continue; }
                        IwPolyEdge cSubPEdge = subEdge.Edges.FirstElement;
                        if(cSubPEdge.StartVertex.ComputeValence() != 4) { continue; }
                        if(cSubPEdge.EndVertex.ComputeValence() != 4) { continue; }
                        IwSubBoundaryEdge mateSubEdge = subEdge.MateSubEdge;

                        if (mateSubEdge == null)
                        {
                            continue;
                        }
                        if (mateSubEdge.BoundaryEdge.Edges.Size < 3)
                        {
                            continue;
                        }

                        // These are the poly edges next to the mate and next to the candidate. The
                        // two blocks below look for neighboring boundary edges on the
                        // counterclockwise side and on the clockwise side.
                        IwPolyEdge toMateEdge1 = mateSubEdge.Edges.FirstElement;
                        IwPolyEdge toMateEdge2 = toMateEdge1.CCWPolyEdge;
                        IwPolyEdge toMatePolyEdge1 = toMateEdge1.CWPolyEdge;

                        IwPolyEdge toSubEdge1 = cSubPEdge.CCWPolyEdge;
                        IwPolyEdge toSubPEdge1 =cSubPEdge.CWPolyEdge;
                        IwPolyEdge neighborEdgeToRemove = null;
                        IwPolyEdge smallEdgeToRemove = null;
                        IwTracedArea firstArea = null;
                        IwPolyEdge firstEdgeOfNeighboringArea = null;
                        IwPolyEdge firstEdgeOfSmallArea = null;
                        if (EdgeToSubEdgeMap.ContainsKey(toSubEdge1) && EdgeToSubEdgeMap.ContainsKey(toMateEdge2))
                        {
                            IwBoundaryEdge bEdge1 = EdgeToSubEdgeMap[toSubEdge1].BoundaryEdge;
                            IwBoundaryEdge bEdge2 = bEdge1.CCWBoundaryEdge();
                            IwBoundaryEdge bEdge3 = EdgeToSubEdgeMap[toMateEdge2].BoundaryEdge; 
                            IwBoundaryEdge bEdge5 = bEdge3.CCWBoundaryEdge();

                            // The side whose boundary edge has more poly edges supplies firstArea,
                            // the two start vertices of the new cut and the two edges to remove.
                            // When both the counterclockwise and the clockwise tests pass, the
                            // clockwise block runs second and its choice is kept.
                            if (bEdge1.Edges.Size > bEdge3.Edges.Size)
                            {
                                firstEdgeOfNeighboringArea = bEdge2.Edges.FirstElement;
                                firstEdgeOfSmallArea = cSubPEdge;
                                neighborEdgeToRemove = firstEdgeOfNeighboringArea.CWPolyEdge;
                                smallEdgeToRemove = firstEdgeOfSmallArea.CWPolyEdge;
                                firstArea = bEdge1.Area;
                            }
                            else
                            {
                                firstEdgeOfNeighboringArea = bEdge5.Edges.FirstElement;
                                firstEdgeOfSmallArea = mateSubEdge.Edges.FirstElement;
                                neighborEdgeToRemove = firstEdgeOfNeighboringArea.CWPolyEdge;
                                smallEdgeToRemove = firstEdgeOfSmallArea.CWPolyEdge;
                                firstArea = bEdge5.Area;
                            }
                        }

                        if (EdgeToSubEdgeMap.ContainsKey(toSubPEdge1) && EdgeToSubEdgeMap.ContainsKey(toMatePolyEdge1))
                        {
                            IwBoundaryEdge bEdge1 = EdgeToSubEdgeMap[toSubPEdge1].BoundaryEdge;
                            IwBoundaryEdge bEdge2 = bEdge1.CWBoundaryEdge();
                            IwBoundaryEdge bEdge3 = EdgeToSubEdgeMap[toMatePolyEdge1].BoundaryEdge;
                            IwBoundaryEdge bEdge5 = bEdge3.CWBoundaryEdge();

                            if (bEdge1.Edges.Size > bEdge3.Edges.Size)
                            {
                                firstArea = bEdge1.Area;
                                firstEdgeOfNeighboringArea = bEdge1.Edges.FirstElement;
                                firstEdgeOfSmallArea = cSubPEdge.CCWPolyEdge;
                                neighborEdgeToRemove = firstEdgeOfNeighboringArea;
                                smallEdgeToRemove = firstEdgeOfSmallArea;
                            }
                            else
                            {
                                firstArea = bEdge3.Area;
                                firstEdgeOfNeighboringArea = bEdge3.Edges.FirstElement;
                                firstEdgeOfSmallArea = mateSubEdge.Edges.FirstElement.CCWPolyEdge;
                                neighborEdgeToRemove = firstEdgeOfNeighboringArea;
                                smallEdgeToRemove = firstEdgeOfSmallArea;
                            }
                        }
                        // need to invalidate these areas sections due to changes
                        if (firstArea != null)
                        {
                            // Each area is cut at most once per call. Its approximating surface is
                            // rebuilt and its vertices dropped to UV, so the cut can be placed in
                            // parameter space.
                            if (donSubEdgeAreas.Contains(firstArea) == false)
                            {
                                firstArea.CreateApproximatingSurface();
                                Dictionary<IwPolyVertex, IwVector2d> polyVertexToUVMap = new Dictionary<IwPolyVertex, IwVector2d>();
                                firstArea.DropVerticesToSurface(polyVertexToUVMap);
                                IwTArray<IwVector2d> newUVPolyline = new IwTArray<IwVector2d>();
                                IwVector2d cUV1 = polyVertexToUVMap[firstEdgeOfNeighboringArea.StartVertex];
                                IwVector2d cUV2 = polyVertexToUVMap[firstEdgeOfSmallArea.StartVertex];
                                // create two new uvPointst that are displaced by a small distance from the original topology
                                IwVector2d newUV1 = cUV1 + 0.999 * (cUV2 - cUV1);
                                // Example: cUV1 = (0,0) and cUV2 = (1,0) give a polyline from
                                // (0.001,0) to (0.999,0).
                                IwVector2d newUV2 = cUV1 + 0.001 * (cUV2 - cUV1);
                                newUVPolyline.Add(newUV2);
                                newUVPolyline.Add(newUV1);
                                firstArea.IntersectAndCleaupWithUVPolyline(polyVertexToUVMap, newUVPolyline, firstEdgeOfNeighboringArea, firstEdgeOfSmallArea);
                                // Edges already disposed by the intersection are not queued. The
                                // removal loop below checks IsDisposed again before each removal.
                                if (neighborEdgeToRemove.IsDisposed == false)
                                {
                                    polyEdgeToRemove.Add(neighborEdgeToRemove);
                                }
                                if (smallEdgeToRemove.IsDisposed == false)
                                {
                                    polyEdgeToRemove.Add(smallEdgeToRemove);
                                }

                                donSubEdgeAreas.Add(firstArea);
                            }
                        }
                    }
                }
            }
            // Queued edges are removed only after every cut is made. Vertices are then smoothed on
            // Mesh, retraced, and the areas rebuilt.
            foreach (IwPolyEdge polyEdge in polyEdgeToRemove)
            {
                if (polyEdge.IsDisposed == false)
                {
                    OrigPoly.RemoveEdgeBetweenCoplanarFaces(polyEdge, true, null);
                }
            }
            polyEdgeToRemove.ReSet();
            TracerExec.SmoothVerticesOnMesh(OrigPoly.GetPolyVertices());
            TracerExec.EdgeDetectionByValenceTracePrecise(true, null);
            BuildFlowTransitionAreas();
        }
        /// <summary>
        /// Widens the short bottom side of skinny four-sided areas by cutting into a neighboring
        /// area with spare edges. It then removes the recorded edges, smooths, retraces and
        /// rebuilds, as FixLongSmallSubEdgesBySliding does.
        /// </summary>
        internal void FixLongSmallBoundaryEdgesBySliding()
        {
            TracerExec.EdgeDetectionByValenceTracePrecise(true, null);
            BuildFlowTransitionAreas();
            BuildSubEdges();
            ConnectSubEdges();

            IwTArray<IwPolyEdge> polyEdgeToRemove = new IwTArray<IwPolyEdge>();
            HashSet<IwTracedArea> donSubEdgeAreas = new HashSet<IwTracedArea>();
            IwTArray<IwPolyEdge> edgesOnNeighboringArea = new IwTArray<IwPolyEdge>();


            foreach (IwTracedArea area in Areas)
            {
                if (donSubEdgeAreas.Contains(area) == true)
                {
                    continue;
                }
                if (area.BoundaryEdges.Size != 4)
                {
                    continue;
                }
                // After this call, BottomEdge is the smallest side, and the top, left and right
                // values are read relative to it.
                area.MoveSmallestBoundaryEdgeToBottom();
                // test if the face is too skinny
                if (area.BottomEdgeCount < 4 && area.BottomEdgeCount * 2 <= area.TopEdgeCount)
                {
                    // An area counts as skinny when its bottom has fewer than 4 edges and its top
                    // has at least twice as many. Example: bottom 2 and top 5 pass, since 4 <= 5,
                    // and amountToIncrease is 3.
                    int amountToIncrease = area.TopEdgeCount - area.BottomEdgeCount;
                    IwBoundaryEdge rightBoundary = area.RightEdge;
                    IwBoundaryEdge leftBoundary = area.LeftEdge;
                    // The mate of the right side's first sub edge, and of the left side's last sub
                    // edge, lead to the neighboring boundary edges. Their counterclockwise and
                    // clockwise neighbors are the sides compared below.
                    IwSubBoundaryEdge rightBoundarySubEdge = rightBoundary.SubEdges[0].MateSubEdge;
                    IwSubBoundaryEdge leftBoundarySubEdge = leftBoundary.SubEdges.LastElement.MateSubEdge;
                    IwBoundaryEdge rightBoundaryCCW = rightBoundarySubEdge.BoundaryEdge;
                    IwBoundaryEdge leftBoundaryCCW = leftBoundarySubEdge.BoundaryEdge;

                    IwBoundaryEdge crightBoundaryCCW = rightBoundaryCCW.CCWBoundaryEdge();
                    IwBoundaryEdge crightBoundaryCW = rightBoundaryCCW.CWBoundaryEdge();
                    IwBoundaryEdge cleftBoundaryCW = leftBoundaryCCW.CWBoundaryEdge();
                    IwBoundaryEdge cleftBoundaryCCW = leftBoundaryCCW.CCWBoundaryEdge();

                    // we need to know that the side is low on edges and that there
                    // is an adjacent area of large edges that can be used to increase the 
                    // number of edges along the target edge
                    int rightSecondVertexValence = area.BottomEdge.Edges.LastElement.EndVertex.ComputeValence();
                    // Valences are taken at the two ends of the bottom side. A side is a candidate
                    // only when its corner vertex has valence 4.
                    int leftSecondVertexValence = area.BottomEdge.Edges.FirstElement.StartVertex.ComputeValence();
                    // to increase the edge number we have to match it with an equal valence vertex at both ends of the adjacent area
                    double leftCandidateForIncrease = 0.0;
                    double rightCandidateForIncrease = 0.0;
                    
                    // Right score: with a difference of at least amountToIncrease, it is 1 plus
                    // the surplus; for example, CCW 10 edges, CW 6 and amount 3 give diff 4 and
                    // score 2. A smaller difference scores 0.5 when the CCW side is longer in
                    // length, else 0. A CCW side with fewer than twice amountToIncrease edges
                    // scores 0. The left side is scored the same way with CW and CCW swapped.
                    if(rightSecondVertexValence == 4 && crightBoundaryCW.Edges.Size <= crightBoundaryCCW.Edges.Size)
                    {
                        int diff = crightBoundaryCCW.Edges.Size - crightBoundaryCW.Edges.Size;
                        if (diff >= amountToIncrease)
                        {
                            rightCandidateForIncrease = 1.0 + diff - amountToIncrease;
                        }
                        else
                        {
                            double lenTarget = crightBoundaryCCW.LengthOfPolyEdges();
                            double lencw = crightBoundaryCW.LengthOfPolyEdges();
                            if(lenTarget > lencw)
                            {
                                rightCandidateForIncrease = 0.5;
                            }
                        }
                        if(crightBoundaryCCW.Edges.Size < 2*amountToIncrease) {rightCandidateForIncrease = 0.0; }
                    }
                    if(leftSecondVertexValence == 4 && cleftBoundaryCCW.Edges.Size <= cleftBoundaryCW.Edges.Size)
                    {
                        int diff = cleftBoundaryCW.Edges.Size - cleftBoundaryCCW.Edges.Size;
                        if (diff >= amountToIncrease)
                        {
                            leftCandidateForIncrease = 1.0 + diff - amountToIncrease;
                        }
                        else
                        {
                            double lenTarget = cleftBoundaryCW.LengthOfPolyEdges();
                            double lenCGW = cleftBoundaryCCW.LengthOfPolyEdges();
                            if(lenTarget > lenCGW)
                            {
                                leftCandidateForIncrease = 0.5;
                            }
                        }
                        if (cleftBoundaryCW.Edges.Size < 2 * amountToIncrease) { leftCandidateForIncrease = 0.0; }
                    }
                    // Right wins only with a positive score strictly above the left score, so a
                    // tie goes to the left. For the right, the two neighbor edges are recorded for
                    // removal; for the left, the edges clockwise of them are recorded instead.
                    if (rightCandidateForIncrease > 0.0 && rightCandidateForIncrease > leftCandidateForIncrease)
                    {
                        // Edges[amountToIncrease] lies amountToIncrease poly edges along the CCW
                        // side; with an amount of 3, it is the fourth edge.
                        IwPolyEdge leftSideEdge = crightBoundaryCCW.Edges[amountToIncrease];
                        IwPolyEdge rightSideEdge = crightBoundaryCW.Edges.LastElement.CCWPolyEdge;
                        edgesOnNeighboringArea.Add(leftSideEdge); edgesOnNeighboringArea.Add(rightSideEdge);
                        crightBoundaryCCW.Area.ConnectWithIntersectionsOffsetAlongEdges(leftBoundary.Edges, leftSideEdge, rightSideEdge);
                    }
                    else if(leftCandidateForIncrease > 0)
                    {
                        IwPolyEdge rightSideEdge = cleftBoundaryCW.Edges[cleftBoundaryCW.Edges.Size-amountToIncrease];
                        IwPolyEdge leftSideEdge = cleftBoundaryCCW.Edges.FirstElement;
                        edgesOnNeighboringArea.Add(rightSideEdge.CWPolyEdge); edgesOnNeighboringArea.Add(leftSideEdge.CWPolyEdge);
                        cleftBoundaryCW.Area.ConnectWithIntersectionsOffsetAlongEdges(rightBoundary.Edges, rightSideEdge, leftSideEdge);
                    }
                }
                polyEdgeToRemove.Append(edgesOnNeighboringArea);
            }
            foreach (IwPolyEdge polyEdge in polyEdgeToRemove)
            {
                if (polyEdge.IsDisposed == false)
                {
                    OrigPoly.RemoveEdgeBetweenCoplanarFaces(polyEdge, true, null);
                }
            }
            polyEdgeToRemove.ReSet();
            TracerExec.SmoothVerticesOnMesh(OrigPoly.GetPolyVertices());
            TracerExec.EdgeDetectionByValenceTracePrecise(true, null);
            BuildFlowTransitionAreas();
        }

        /// <summary>
        /// Repairs small or long-and-skinny four-sided areas under a threshold that starts at 1 and
        /// rises by one after each pass. The loop ends once the threshold reaches 6, so passes run
        /// with thresholds 1 to 5. Each pass retraces, rebuilds and draws the areas, lets
        /// qualifying areas connect corners or fix small shapes, removes the returned edges and
        /// smooths vertices on Mesh. A final retrace and rebuild follow.
        /// </summary>
        internal void FixLongAndSkinnyAreas()
        {
            int maxCornerValence = 1;
            int maxCornerValenceLimit = 6;
            int count = 0;
            do
            {
                TracerExec.EdgeDetectionByValenceTracePrecise(true, null);
                BuildFlowTransitionAreas();
                Gfx.Erase();
                Draw(1);
                Gfx.Show(false);
                IwTArray<IwPolyEdge> polyEdgeToRemove = new IwTArray<IwPolyEdge>();

                HashSet<IwTracedArea> donSubEdgeAreas = new HashSet<IwTracedArea>();
                IwTArray<IwPolyEdge> edgesOnNeighboringArea = new IwTArray<IwPolyEdge>();

                foreach (IwTracedArea area in Areas)
                {
                    if (donSubEdgeAreas.Contains(area) == true)
                    {
                        continue;
                    }
                    // Cleared for each area, so each area appends only its own returned edges.
                    edgesOnNeighboringArea.ReSet();
                    if (area.BoundaryEdges.Size != 4)
                    {
                        continue;
                    }
                    area.MoveSmallestBoundaryEdgeToBottom();
                    // test if the face is too skinny
                    int maxEdgeCount = Math.Max(area.BottomEdgeCount, area.TopEdgeCount);
                    // maxEdgeCount is the longer of bottom and top, and minEdgeCount the shorter
                    // of left and right. Long and skinny means maxEdgeCount within the threshold
                    // and minEdgeCount more than twice it. Example: bottom 1, top 2 and sides 5
                    // and 6 qualify at threshold 2, since 5 > 4.
                    int minEdgeCount = Math.Min(area.LeftEdgeCount, area.RightEdgeCount);
                    if (maxEdgeCount <= maxCornerValence && minEdgeCount > maxEdgeCount * 2)
                    {
                        count++;
                        area.TryToConnectNonValenceCorners(edgesOnNeighboringArea, 2);
                    }
                    else if (maxEdgeCount <= maxCornerValence && area.FacesInArea.Count < 10 && area.FacesInArea.Count >= 4)
                    {
                        // An area within the threshold that is not skinny but holds 4 to 9 faces
                        // goes to TryToFixSmallAreas.
                        count++;
                        area.TryToFixSmallAreas(edgesOnNeighboringArea, 2);
                    }
                    // Areas across the returned edges are marked done, so they are not changed
                    // again in this pass before those edges are removed.
                    foreach (IwPolyEdge edge in edgesOnNeighboringArea)
                    {
                        IwPolyEdge radialEdge = edge.Radial;
                        if (radialEdge != null)
                        {
                            IwPolyFace radialPolyFace = radialEdge.PolyFace;
                            if (FaceToAreaMap.ContainsKey(radialPolyFace) == true)
                            {
                                IwTracedArea adjacentArea = FaceToAreaMap[radialPolyFace];
                                donSubEdgeAreas.Add(adjacentArea);
                            }
                        }
                    }
                    if (edgesOnNeighboringArea.Size > 0)
                    {
                        polyEdgeToRemove.Append(edgesOnNeighboringArea);
                    }
                }
                if (maxCornerValence <= maxCornerValenceLimit)
                {
                    maxCornerValence += 1;
                }
                foreach (IwPolyEdge polyEdge in polyEdgeToRemove)
                {
                    if (polyEdge.IsDisposed == false)
                    {
                        OrigPoly.RemoveEdgeBetweenCoplanarFaces(polyEdge, true, null);
                    }
                }
                polyEdgeToRemove.ReSet();
                TracerExec.SmoothVerticesOnMesh(OrigPoly.GetPolyVertices());
            } while (maxCornerValence != maxCornerValenceLimit);
            TracerExec.EdgeDetectionByValenceTracePrecise(true, null);
            BuildFlowTransitionAreas();
            Gfx.Erase();
            Draw(1);
            Gfx.Show(false);
        }
        /// <summary>
        /// Builds a trial area around each vertex of valence above 4 that is neither a lamina
        /// vertex nor a T vertex, growing outward by numberRings rings, and then disposes it.
        /// The outer loop makes a single pass.
        /// </summary>
        internal void ConsolidateNonValenceWithinRings(int numberRings)
        {
            // seedFaces is reused for each vertex. The faces around the vertex are grown by
            // numberRings rings, and the seeds are appended to the result.
            IwTArray<IwPolyFace> seedFaces = new IwTArray<IwPolyFace>();
            while (true)
            {
                foreach (IwPolyVertex vertex in OrigPoly.GetPolyVertices())
                {
                    if(vertex.ComputeValence() <= 4) { continue; }
                    if(vertex.IsLaminaVertex()) { continue; }
                    if(vertex.IsTVertex() == true) { continue; }
                    vertex.GetPolyFaces(seedFaces);
                    IwTArray<IwPolyFace> outFaces = IwPolyBrep.RingExpandFaceGroup(OrigPoly, seedFaces, numberRings);
                    outFaces.Append(seedFaces);
                    IwTracedArea area = new IwTracedArea(this, outFaces);
                    area.FillConcaveCorners();
                    area.CreateBoundaryEdges(10000);
                    // The trial area is disposed as soon as its boundary edges are built, and
                    // nothing else from it is kept here.
                    area.Dispose();
                }
                break;
            }
        }
        /// <summary>
        /// Rebuilds all areas from scratch. The maps are cleared, and CornerVertices is refilled
        /// from trees with a known origin type. Each face not yet in FaceToAreaMap seeds a flood
        /// fill whose faces form a new area. Boundary edges are then created, and the areas are
        /// tallied by type and written to the console.
        /// </summary>
        internal void BuildFlowTransitionAreas()
        {
            ClearFlowTransitionAreas();
            CornerVertices.Clear(); // list of valence 5 and up vertices(along with some valence 3)
            foreach (TracingTree tree in TracerExec.Trees)
            {
                if (tree.OriginType != TracingOriginType.Unknown)
                {
                    CornerVertices.Add(tree.OriginatingVertex);
                }
            }
            IwTArray<IwPolyFace> origFaces = OrigPoly.GetPolyFaces();
            IwTArray<IwPolyFace> areaFaces = new IwTArray<IwPolyFace>();
            int num4 = 0;
            int num5 = 0;
            int num3 = 0;
            int numOther = 0;
            int total = 0;
            foreach (IwPolyFace face in origFaces)
            {
                if (FaceToAreaMap.ContainsKey(face) == false)
                {
                    CollectFacesInArea(face, areaFaces);
                    // The new area is not kept in a local; the loop below reads Areas, and the
                    // FaceToAreaMap test above skips faces already listed there.
                    IwTracedArea area = new IwTracedArea(this, areaFaces);
                }
            }
            foreach (IwTracedArea area in Areas)
            {
                area.CreateBoundaryEdges(10000);
                total++;
                if (area.TypeOfArea == AreaType.FourSided)
                {
                    num4++;
                }
                else if (area.TypeOfArea == AreaType.FiveSided)
                {
                    num5++;
                }
                else if (area.TypeOfArea == AreaType.ThreeSided)
                {
                    num3++;
                }
                else
                {
                    numOther++;
                }
            }
            System.Console.WriteLine("Total = " + total + "  4 Sided = " + num4 + "  3 Sided = " + num3 + "  5 Sided = " + num5 + " other = " + numOther);
        }
        /// <summary>
        /// Debug drawing by mode. Mode 6 draws subset brep edges without erasing. Otherwise
        /// OrigPoly is drawn first, then: 5 colors the sub edges of areas with an unbalanced side,
        /// 4 colors every sub edge, 3 draws every area, 2 draws non-four-sided areas, 0 draws every
        /// area at style 1, and 1 draws the tracing trees with each branch's last edge in cyan.
        /// Modes 3 and 2 return before the final Show.
        /// </summary>
        internal void Draw(int mode = 0)
        {
            if (mode == 6)
            {
                foreach (IwTracedArea area in Areas)
                {
                    if (area.SubsetBrep != null)
                    {
                        area.SubsetBrep.DrawEdges();
                    }                 
                }
                Gfx.Show(false);
                return;
            }
            Gfx.Erase();
            OrigPoly.DrawAndShow();
            if (mode == 5)
            {
                foreach (IwTracedArea area in Areas)
                {
                    bool good = false;
                    // A side counts as unbalanced when it has at least 1.5 times the poly edges of
                    // its opposite: 6 against 4 qualifies, 5 against 4 does not. Each area needs
                    // four boundary edges here.
                    if (area.BoundaryEdges[0].Edges.Size >= area.BoundaryEdges[2].Edges.Size * 1.5)
                    {
                        good = true;
                    }
                    if (area.BoundaryEdges[2].Edges.Size >= area.BoundaryEdges[0].Edges.Size * 1.5)
                    {
                        good = true;
                    }
                    if (area.BoundaryEdges[1].Edges.Size >= area.BoundaryEdges[3].Edges.Size * 1.5)
                    {
                        good = true;
                    }
                    if (area.BoundaryEdges[3].Edges.Size >= area.BoundaryEdges[1].Edges.Size * 1.5)
                    {
                        good = true;
                    }
                    if (good == true)
                    {
                        foreach (IwBoundaryEdge boundaryEdge in area.BoundaryEdges)
                        {
                            foreach (IwSubBoundaryEdge subEdge in boundaryEdge.SubEdges)
                            {
                                Gfx.ChangeCurrentColor();
                                subEdge.Draw();
                            }
                        }
                    }
                }
            }
            if (mode == 4)
            {
                foreach (IwTracedArea area in Areas)
                {
                    foreach (IwBoundaryEdge boundaryEdge in area.BoundaryEdges)
                    {
                        foreach (IwSubBoundaryEdge subEdge in boundaryEdge.SubEdges)
                        {
                            Gfx.ChangeCurrentColor();
                            subEdge.Draw();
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
                    if (area.TypeOfArea == AreaType.FourSided) { continue; }
                    Gfx.ChangeCurrentColor();
                    area.Draw(1);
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
            // Branch edges are colored by their tree's origin: red for valence 5, yellow for
            // valence 3, green for any other.
            if (mode == 1)
            {
                foreach (TracingTree tree in TracerExec.Trees)
                {
                    if (tree.OriginType == TracingOriginType.Valence5Vertex)
                    {
                        Gfx.Red();
                    }
                    else if (tree.OriginType == TracingOriginType.Valence3Vertex)
                    {
                        Gfx.Yellow();
                    }
                    else
                    {
                        Gfx.Green();
                    }
                    foreach (TracingBranch branch in tree.Branches)
                    {
                        foreach (IwPolyEdge edge in branch.Edges)
                        {
                            edge.Draw();
                        }
                    }
                }
                Gfx.Cyan();
                foreach (TracingTree tree in TracerExec.Trees)
                {
                    foreach (TracingBranch branch in tree.Branches)
                    {
                        if (branch.Edges.Size > 0)
                        {
                            branch.Edges.LastElement.Draw();
                        }
                    }
                }
            }
            Gfx.Show(false);
        }
        /// <summary>
        /// Returns the closest point on Mesh and the normal found there. A miss asserts, but cPoint
        /// is still returned as the call left it.
        /// </summary>
        internal IwVector3d DropPointFindNormal(IwVector3d pnt, out IwVector3d normal)
        {
            Mesh.ClosestPointFindFaceNormal(pnt, Mesh.Tolerance, null, out bool found, out IwVector3d cPoint, out _, out _, out normal);
            if (found == false)
            {
                IwAssert.Fails("DropPointFindNormal");
            }
            return cPoint;
        }

        /// <summary>
        /// A normal whose squared length is below 1e-24, that is, length under 1e-12, falls back to
        /// DropPoint. Otherwise a ray is fired along the normal on Mesh with QuadSize * 3.0 as the
        /// range argument, and a miss also falls back to DropPoint.
        /// </summary>
        internal IwVector3d DropPointWithNormal(IwVector3d pnt, IwVector3d normal)
        {
            if (normal.LengthSquared() < 1.0e-24)
            {
                return DropPoint(pnt);
            }
            Mesh.RayFireUpDownOnMesh(pnt, normal, Mesh.Tolerance, QuadSize * 3.0, out bool found, out IwVector3d cpPoint);
            if (found == false)
            {
                return DropPoint(pnt);
            }
            return cpPoint;
        }
        /// <summary>
        /// Closest point on Mesh, or pnt unchanged when none is found, so a point is always
        /// returned.
        /// </summary>
        internal IwVector3d DropPoint(IwVector3d pnt)
        {
            Mesh.ClosestPoint(pnt, Mesh.Tolerance, out bool found, out IwVector3d cp);
            if (found == true)
            {
                return cp;
            }
            return pnt;
        }
    }
}
