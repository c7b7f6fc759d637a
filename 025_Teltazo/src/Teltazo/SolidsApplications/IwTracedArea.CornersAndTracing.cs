/*
 * Treats a traced area as a set of mesh faces (FacesInArea) bounded by an ordered list of boundary
 * edge runs (BoundaryEdges), and edits the shared mesh in Exec.OrigPoly. TraceSingleBoundary
 * builds each run by walking counterclockwise from a start edge, using IsEdgeVertexACorner or
 * IsEdgeVertexACornerBigFace to decide where the run stops. Other methods work on the traced area:
 * they repave four-sided areas with faces, move or squeeze out vertices, smooth interior vertices,
 * merge areas and compute direction vectors and corner points. Exec.FaceToAreaMap maps each face
 * to its owning area and is kept in step by Disconnect/ReconnectFacesToOptimizer, MergeWith and
 * Dispose. Methods that index BoundaryEdges[0..3] expect a four-run area: 0 and 2 are one pair of
 * opposite sides, and 1 and 3 are the other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.File;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Topology;
using AdvancedSorting;

namespace Teltazo.SolidsApplications
{

    public partial class IwTracedArea:IwAObject
    {
        /// <summary>
        /// Only for areas of type FourSided, and not the other four-sided types. At each run's
        /// first vertex whose valence exceeds 4, the method works on that vertex's counterpart in
        /// OrigToSubsetRel. Each radial edge that maps back to an original edge and ends at a
        /// lamina vertex is dropped from the relation, and its end vertex is moved to the edge
        /// start plus a neighbouring edge vector. After the loop, one extra outside vertex may also
        /// be moved.
        /// </summary>
        public void FixNonValence4Corners()
        {
            if (TypeOfArea != AreaType.FourSided)
                return;

            // Declared once and refilled by GetStartingPolyEdges for each corner vertex that
            // qualifies.
            IwTArray<IwPolyEdge> radialEdges = new IwTArray<IwPolyEdge>();
            foreach (var boundary in BoundaryEdges)
            {
                // The start vertex of a run's first edge is the vertex checked for excess valence.
                // For example, valence 5 qualifies and valence 4 does not.
                IwPolyVertex startVertex = boundary.Edges.FirstElement.StartVertex;

                if (startVertex.ComputeValence() > 4)
                {
                    // A corner with no counterpart in the relation is left untouched.
                    IwPolyVertex subsetVertex = OrigToSubsetRel[startVertex] as IwPolyVertex;

                    if (subsetVertex == null)
                        continue;

                    subsetVertex.GetStartingPolyEdges(radialEdges);

                    IwPolyEdge lastEdge = null;
                    foreach (var edge in radialEdges)
                    {
                        // Radial edges that have no original counterpart in the relation are
                        // skipped.
                        var origEdge = OrigToSubsetRel.GetFirst(edge) as IwPolyEdge;

                        if (origEdge == null)
                            continue;


                        // Only radial edges whose far end is a lamina vertex are moved. Edges that
                        // end at interior vertices keep their geometry.
                        if (!edge.EndVertex.IsLaminaVertex())
                            continue;

                        // The edge, its radial partner and its end vertex are all removed from the
                        // relation before that end vertex is repositioned.
                        OrigToSubsetRel.RemoveFirst(edge);
                        OrigToSubsetRel.RemoveFirst(edge.Radial);
                        OrigToSubsetRel.RemoveFirst(edge.EndVertex);

                        // If the next vertex counterclockwise has valence 2, the two edges meeting
                        // at it and the vertex itself are also removed from the relation.
                        if (edge.CCWPolyEdge.EndVertex.ComputeValence() == 2)
                        {
                            IwPolyEdge deletePolyEdge = edge.CCWPolyEdge;
                            IwPolyEdge deletePolyEdgeLast = deletePolyEdge.CCWPolyEdge;

                            OrigToSubsetRel.RemoveFirst(deletePolyEdge);
                            OrigToSubsetRel.RemoveFirst(deletePolyEdgeLast);
                            OrigToSubsetRel.RemoveFirst(deletePolyEdge.EndVertex);                            
                        }

                        // The offset comes from stepping clockwise, crossing to the radial and
                        // stepping clockwise again. The moved vertex ends up at the edge start
                        // displaced by that neighbouring edge's vector.
                        IwVector3d vectToDiffBoundaryEdgeVertex = edge.CWPolyEdge.Radial.CWPolyEdge.CCWVector;

                        edge.EndVertex.Point = edge.StartPoint + vectToDiffBoundaryEdgeVertex;

                        IwPolyVertex diffBoundaryEdgeVertex = edge.CCWPolyEdge.EndVertex;

                        // lastEdge keeps only the last qualifying edge in iteration order. That
                        // edge's valence-2 lamina neighbour is the one adjusted after the loop.
                        if (diffBoundaryEdgeVertex.ComputeValence() == 2 &&
                            diffBoundaryEdgeVertex.IsLaminaVertex())
                        {
                            lastEdge = edge;
                        }                        
                    }

                    if (lastEdge != null)
                    {
                        // The extra vertex is placed at lastEdge's end point plus its clockwise
                        // neighbour's CW vector.
                        IwPolyVertex extraOutsideVertex = lastEdge.CCWPolyEdge.EndVertex;

                        IwVector3d vectToDiffBoundaryVertex = lastEdge.CWPolyEdge.CWVector;
                        extraOutsideVertex.Point = lastEdge.EndPoint + vectToDiffBoundaryVertex;
                    }
                }
            }
        }      

        /// <summary>
        /// Compares opposite runs by edge count: run 1 with run 3, and run 0 with run 2. Sizes
        /// 3,5,3,5 return true; sizes 3,5,4,5 return false.
        /// </summary>
        public bool HasMatchingBoundaryEdges()
        {
            IwBoundaryEdge ccwOfBottomEdge = BoundaryEdges[0];
            IwBoundaryEdge cwOfBottomEdge = BoundaryEdges[1];
            IwBoundaryEdge ccwOfTopEdge = BoundaryEdges[2];
            IwBoundaryEdge cwOfTopEdge = BoundaryEdges[3];

            if (cwOfBottomEdge.Edges.Size == cwOfTopEdge.Edges.Size)
            {
                if (ccwOfBottomEdge.Edges.Size == ccwOfTopEdge.Edges.Size)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The area is repaved only when it is of type FourSided and its opposite runs match. In
        /// every other case, RepaveNonQuadWithFaces runs if doNonQuadFaces is set, and the method
        /// returns. A matching four-sided area with doNonQuadFaces set is left unchanged. Otherwise
        /// the rows come from RepaveAllButTopRow, and the loop below then cuts the remaining strip
        /// into separate faces.
        /// </summary>
        public void RepaveWithFaces(bool doNonQuadFaces)
        {
            IwBoundaryEdge ccwOfBottomEdge = BoundaryEdges[0];
            IwBoundaryEdge cwOfBottomEdge = BoundaryEdges[1];
            IwBoundaryEdge ccwOfTopEdge = BoundaryEdges[2];
            IwBoundaryEdge cwOfTopEdge = BoundaryEdges[3];
            
            if (TypeOfArea != AreaType.FourSided || !HasMatchingBoundaryEdges())
            {
                if (doNonQuadFaces)
                {
                    RepaveNonQuadWithFaces();
                }
                return; //  It's not safe to pave anything other than 4 sided faces!
            }

            if (doNonQuadFaces)
                return;

            RepaveAllButTopRow(cwOfBottomEdge, cwOfTopEdge, ccwOfBottomEdge, 99999999);

            // One cut is made per interior point of run 0. For example, a run of 4 edges gives 3
            // cuts.
            int colSize = ccwOfBottomEdge.Edges.Size - 1;

            // The cuts start from the last edge of run 1.
            IwPolyEdge currCWBottomOfCWEdge = cwOfBottomEdge.Edges.LastElement;
            for (int j = 0; j < colSize; j++)
            {
                IwPolyEdge cwTopOfCWEdge;
                IwPolyFace newFace;
                IwPolyLoop newLoop;

                // Each call links the vertex two edges counterclockwise from the current edge with
                // the clockwise edge, splitting the current face. The new edge comes back in
                // cwTopOfCWEdge, and the new face comes back in newFace.
                currCWBottomOfCWEdge.PolyFace.MakeManifoldEdge(
                    currCWBottomOfCWEdge.CCWPolyEdge.CCWPolyEdge,
                    currCWBottomOfCWEdge.CWPolyEdge, false, out cwTopOfCWEdge, out newLoop, out newFace, false);
                // The split-off face must join this area, or later face-based passes such as
                // smoothing and validation would not see it.
                AddFace(newFace);

                // Following the new edge's radial moves to the face on its other side. The next
                // cut is made from that face.
                currCWBottomOfCWEdge = cwTopOfCWEdge.Radial;
            }
        }

        /// <summary>
        /// Smooths the area's interior vertices, but keeps fixed every vertex of a face with more
        /// than five edges. SmoothVerticesWithIntersection runs twice. The first call uses
        /// ApproximatingSurface when there is one and no surface otherwise. The second call always
        /// uses Exec.Mesh.
        /// </summary>
        public void SmoothInteriorVertices()
        {
            IwTArray<IwPolyFace> polyFacesWithExtraEdges = new IwTArray<IwPolyFace>();
            foreach (var polyFace in FacesInArea)
            {
                if (polyFace.GetNumberOfPolyEdges() > 5)
                {
                    polyFacesWithExtraEdges.Add(polyFace);
                }
            }

            // This set starts as all interior vertices. Once the vertices of large faces are taken
            // out, it is the set that gets smoothed.
            HashSet<IwPolyVertex> exclusionSet = GetInteriorVertices();

            foreach (var polyFace in polyFacesWithExtraEdges)
            {
                foreach (var polyEdge in polyFace.GetPolyEdges())
                {
                    if (exclusionSet.Contains(polyEdge.StartVertex))
                    {
                        exclusionSet.Remove(polyEdge.StartVertex);
                    }
                }
            }

            IwTArray<IwPolyVertex> interiorVertices = new IwTArray<IwPolyVertex>(exclusionSet);

            if (ApproximatingSurface != null)
            {
                Exec.OrigPoly.SmoothVerticesWithIntersection(interiorVertices, ApproximatingSurface, 5, 1, null);
            }
            else
            {
                Exec.OrigPoly.SmoothVerticesWithIntersection(interiorVertices, null, 50, 1, null);
            }
            Exec.OrigPoly.SmoothVerticesWithIntersection(interiorVertices, null, 5, .5, Exec.Mesh);
        }

        /// <summary>
        /// Merges every face of the area into one face. FindInteriorAndBoundaryEdgesOfFaces sorts
        /// the edges into ones shared between area faces, which are removed from the mesh, and ones
        /// on the outline. The area's face list is then replaced by the single surviving face.
        /// </summary>
        public void RemoveInteriorEdges()
        {
            IwTArray<IwPolyEdge> edgesToRemove = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> newBoundaryList = new IwTArray<IwPolyEdge>();
            // A copy is taken so the old faces can be walked while RemoveFace updates the area's
            // own face set.
            IwTArray<IwPolyFace> facesToMerge = new IwTArray<IwPolyFace>(FacesInArea);

            IwPolyBrep.FindInteriorAndBoundaryEdgesOfFaces(facesToMerge, edgesToRemove, newBoundaryList);

            Exec.OrigPoly.RemoveEdges(edgesToRemove);

            foreach (var polyFace in facesToMerge)
            {
                RemoveFace(polyFace);
            }

            // Once the shared edges are gone, the face that owns the first outline edge is the
            // merged face.
            IwPolyFace mergedPolyFace = newBoundaryList[0].PolyFace;
            AddFace(mergedPolyFace);
        }

        /// <summary>
        /// Returns every start vertex of the area's face edges that is not a start vertex of any
        /// run edge. Only start vertices of run edges count as boundary. The end of a run is
        /// excluded only if it also starts an edge in some run.
        /// </summary>
        public HashSet<IwPolyVertex> GetInteriorVertices()
        {
            HashSet<IwPolyVertex> interiorVertices = new HashSet<IwPolyVertex>();

            HashSet<IwPolyVertex> boundaryVertices = new HashSet<IwPolyVertex>();

            foreach (var boundaryEdge in BoundaryEdges)
            {
                foreach (var edge in boundaryEdge.Edges)
                {
                    boundaryVertices.Add(edge.StartVertex);
                }
            }

            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
            foreach (var face in FacesInArea)
            {
                face.GetPolyEdges(polyEdges);

                foreach (var edge in polyEdges)
                {
                    IwPolyVertex currentVertex = edge.StartVertex;
                    if (!boundaryVertices.Contains(currentVertex))
                    {
                        interiorVertices.Add(currentVertex);
                    }
                }
            }

            return interiorVertices;
        }

        /// <summary>
        /// Linear search over all runs by reference equality. Returns the first run that lists the
        /// edge, or null when there are no runs or no run lists it.
        /// </summary>
        public IwBoundaryEdge GetBoundaryEdgeOfEdge(IwPolyEdge edge)
        {
            if (BoundaryEdges == null)
                return null;

            foreach (var boundary in BoundaryEdges)
            {
                foreach (IwPolyEdge boundaryEdge in boundary.Edges)
                {
                    if (boundaryEdge == edge)
                        return boundary;
                }
            }

            return null;
        }

        /// <summary>
        /// Runs once, because IsDisposed is set after the base call. When disposing, it unregisters
        /// the area, drops face mappings, and disposes each run and then the run collection.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    Exec.Areas.Remove(this);

                    foreach (var iwPolyFace in FacesInArea)
                    {
                        // Only entries still pointing at this area are removed. A face that
                        // another area has already taken over keeps its mapping.
                        if (Exec.FaceToAreaMap.ContainsKey(iwPolyFace) && Exec.FaceToAreaMap[iwPolyFace] == this)
                            Exec.FaceToAreaMap.Remove(iwPolyFace);
                    }

                    FacesInArea = null;

                    foreach (var boundaryEdge in BoundaryEdges)
                    {
                        boundaryEdge.Dispose();
                    }

                    BoundaryEdges.Dispose();
                    BoundaryEdges = null;
                }
                base.Dispose(disposing);
                IsDisposed = true;
            }
        }

        /// <summary>
        /// Moves all faces of ftaToMerge into this area and then disposes ftaToMerge. Its faces are
        /// unmapped first, and its face set is cleared before Dispose, so its Dispose has no faces
        /// left to walk.
        /// </summary>
        public void MergeWith(IwTracedArea ftaToMerge)
        {
            ftaToMerge.DisconnectFacesFromOptimizer();

            foreach (var polyFace in ftaToMerge.FacesInArea)
            {
                AddFace(polyFace);
            }

            ftaToMerge.FacesInArea.Clear();

            ftaToMerge.Dispose();            
        }

        /// <summary>
        /// Gives a header such as "7) Type: FourSided Faces: 12****". When there are exactly four
        /// runs, each run follows on its own indented line.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(NodeNumber.ToString() + ") Type: " + TypeOfArea.ToString() + " Faces: " +
                          FacesInArea.Count.ToString() + "****");
            if (BoundaryEdges.Size == 4)
            {
                IwBoundaryEdge ccwOfBottomEdge = BoundaryEdges[0];
                IwBoundaryEdge cwOfBottomEdge = BoundaryEdges[1];
                IwBoundaryEdge ccwOfTopEdge = BoundaryEdges[2];
                IwBoundaryEdge cwOfTopEdge = BoundaryEdges[3];
                sb.AppendLine("    " + ccwOfBottomEdge.ToString());
                sb.AppendLine("    " + cwOfBottomEdge.ToString());
                sb.AppendLine("    " + ccwOfTopEdge.ToString());
                sb.AppendLine("    " + cwOfTopEdge.ToString());
            }
            return sb.ToString();
        }


        /// <summary>
        /// True for all three four-sided types. RepaveWithFaces and FixNonValence4Corners accept
        /// only FourSided.
        /// </summary>
        public bool IsFourSided()
        {
            if (TypeOfArea == AreaType.FourSided)
                return true;
            if (TypeOfArea == AreaType.FourSidedNatural)
                return true;
            if (TypeOfArea == AreaType.FourSidedWithCorner)
                return true;
            return false;
        }


        /// <summary>
        /// For each run, scans from index 1 for an edge whose start vertex has valence 2. It
        /// squeezes that edge into its end vertex, deletes it from the run and restarts the scan. A
        /// run is finished when a full scan finds nothing.
        /// </summary>
        public void RemoveValence2VerticesFromBoundaries()
        {
            foreach (IwBoundaryEdge edges in BoundaryEdges)
            {
                bool removed = false;

                while (removed == false)
                {
                    removed = true;

                    // Index 0 is skipped, so the start vertex of each run's first edge is never
                    // squeezed away.
                    for (int i = 1; i < edges.Edges.Size; i++)
                    {
                        IwPolyEdge edge = edges.Edges[i];
                        if (edge.StartVertex.ComputeValence() == 2)
                        {
                            Exec.OrigPoly.SqueezeEdge(edge, edge.EndVertex, false, true);
                            edges.Edges.RemoveAt(i);
                            removed = false;
                            // The scan restarts after every squeeze because the run has shifted
                            // and the mesh around it has changed.
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Collects each distinct valence-2 vertex found on the area's faces, boundary faces
        /// included. Every candidate is gathered before any squeeze is made. Each vertex is then
        /// removed by squeezing its first edge into that edge's end vertex.
        /// </summary>
        public void RemoveValence2VerticesFromInside()
        {
            HashSet<IwPolyFace> faces = FacesInArea;

            IwTArray<IwPolyVertex> vertices = new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            foreach (IwPolyFace polyFace in faces)
            {
                polyFace.GetPolyEdges(edges);

                foreach (IwPolyEdge polyEdge in edges)
                {
                    if (polyEdge.StartVertex.ComputeValence() == 2)
                        vertices.AddUnique(polyEdge.StartVertex);
                }
            }

            if (vertices.Size > 0)
            {
                foreach (IwPolyVertex vertex in vertices)
                {
                    Exec.OrigPoly.SqueezeEdge(vertex.FirstPolyEdge, vertex.FirstPolyEdge.EndVertex, false, true);
                }

                // The runs are rebuilt only when something was squeezed, because the squeezes
                // change the edges the runs list.
                CreateBoundaryEdges(10000);
            }
        }


        /// <summary>
        /// Removes each face's entry from Exec.FaceToAreaMap, whichever area it maps to. This must
        /// be done before another area claims the faces.
        /// </summary>
        public void DisconnectFacesFromOptimizer()
        {
            foreach (var face in FacesInArea)
            {
                Exec.FaceToAreaMap.Remove(face);
            }
        }

        /// <summary>
        /// Maps every face back to this area. A face that is already mapped raises an assertion,
        /// and its existing entry is kept.
        /// </summary>
        public void ReconnectFacesToOptimizer()
        {
            foreach (var face in FacesInArea)
            {
                if (!Exec.FaceToAreaMap.ContainsKey(face))
                {
                    Exec.FaceToAreaMap.Add(face, this);
                }
                else
                {
                    IwAssert.Fails("ReconnectFacesToOptimizer");
                }
            }
        }

        /// <summary>
        /// Decides whether the start vertex of ccwOfCurrEdge ends a run when tracing a big face. A
        /// vertex inside the area is not a corner. A vertex whose recorded original valence is not
        /// 4 always is. Among the rest, valence 2 or less is not a corner, and valence 3 is a
        /// corner only under 135 degrees. Valence 4 or more is always a corner, since both exits
        /// return true.
        /// </summary>
        public bool IsEdgeVertexACornerBigFace(IwPolyEdge currEdge, IwPolyEdge ccwOfCurrEdge)
        {
            // If the radial face of either edge belongs to the area, the vertex lies inside the
            // area rather than on its edge.
            if (ccwOfCurrEdge.IsManifold())
            {
                IwPolyFace radialFace = ccwOfCurrEdge.Radial.PolyFace;

                if (FacesInArea.Contains(radialFace))
                {
                    return false;
                }
            }

            if (currEdge.IsManifold())
            {
                IwPolyFace radialFace = currEdge.Radial.PolyFace;

                if (FacesInArea.Contains(radialFace))
                {
                    return false;
                }
            }

            IwVector3d cwVect = currEdge.CWVector;
            IwVector3d ccwVect = ccwOfCurrEdge.CCWVector;

            // For example, a valence-3 vertex at 120 degrees is a corner, and one at 150 degrees
            // is not.
            double angle = cwVect.AngleBetweenInDegrees(ccwVect);

            int valence = ccwOfCurrEdge.StartVertex.ComputeValence();

            if (Exec.OriginalVertexValence.ContainsKey(ccwOfCurrEdge.StartVertex))
            {
                int origValence = Exec.OriginalVertexValence[ccwOfCurrEdge.StartVertex];

                if (origValence != 4)
                {
                    return true;
                }
            }

            if (valence <= 2)
            {
                return false;
            }

            if (valence <= 3)
            {
                if (angle < 135.0)
                    return true;
                else
                    return false;
            }

            if (valence >= 4)
            {
                if (!ccwOfCurrEdge.StartVertex.IsLaminaVertex())
                {
                    return true;
                }
            }

            return true;
        }

        /// <summary>
        /// Decides whether the start vertex of ccwOfCurrEdge is a corner between runs. Interior
        /// vertices and T-vertex edges are rejected. At a quad whose own area and both neighbouring
        /// areas are known, the vertex is a corner only if all three areas differ. Otherwise the
        /// positive CCW angle at ccwOfCurrEdge decides.
        /// </summary>
        public bool IsEdgeVertexACorner(IwPolyEdge currEdge, IwPolyEdge ccwOfCurrEdge, bool skipAngleTest = false)
        {            
            if (ccwOfCurrEdge.IsManifold())
            {
                IwPolyFace radialFace = ccwOfCurrEdge.Radial.PolyFace;

                if (FacesInArea.Contains(radialFace))
                {
                    return false;
                }
            }

            if (currEdge.IsManifold())
            {
                IwPolyFace radialFace = currEdge.Radial.PolyFace;

                if (FacesInArea.Contains(radialFace))
                {
                    return false;
                }
            }

            // The area check applies only when both edges have radials and currEdge's face has
            // four edges. If any of the three areas is unknown, the angle tests below decide
            // instead.
            if (ccwOfCurrEdge.IsManifold() && currEdge.IsManifold())
            {
                IwPolyFace pfTest = currEdge.PolyFace;
                if (pfTest.GetNumberOfPolyEdges() == 4)
                {
                    IwTracedArea checkThisArea = Exec.FaceToAreaMap[pfTest];
                    IwPolyFace radialFace = currEdge.Radial.PolyFace;
                    IwTracedArea radialArea = null;
                    if (Exec.FaceToAreaMap.ContainsKey(radialFace))
                    {
                        radialArea = Exec.FaceToAreaMap[radialFace];
                    }
                    IwPolyFace ccwRadialFace = ccwOfCurrEdge.Radial.PolyFace;
                    IwTracedArea ccwRadialArea = null;
                    if (Exec.FaceToAreaMap.ContainsKey(ccwRadialFace))
                    {
                        ccwRadialArea = Exec.FaceToAreaMap[ccwRadialFace];
                    }

                    if (checkThisArea != null && ccwRadialArea != null && radialArea != null)
                    {
                        if (checkThisArea == ccwRadialArea || checkThisArea == radialArea ||
                            ccwRadialArea == radialArea)
                        {
                            return false;
                        }
                        else
                        {
                            return true;
                        }
                    }
                }
            }

            if (ccwOfCurrEdge.IsTVertexEdge(30.0))
            {
                return false;
            }            

            IwVector3d cwVect = currEdge.CWVector;
            IwVector3d ccwVect = ccwOfCurrEdge.CCWVector;

            IwVector3d ccwNormal = ccwOfCurrEdge.PolyFace.GetNormal(true);

            double angle = ccwOfCurrEdge.CalculatePositiveCCWAngleDeg();

            double angleOther = cwVect.AngleBetweenInDegrees(ccwVect);

            int valence = ccwOfCurrEdge.StartVertex.ComputeValence();
            // For valence 3, the cutoff is 110 degrees when skipAngleTest is set and 160 degrees
            // otherwise. For example, 150 degrees is not a corner with the flag set, but is a
            // corner without it.
            if (valence == 3)
            {
                if (skipAngleTest)
                {
                    if (angle > 110.0)
                    {
                        return false;
                    }
                    else
                    {
                        return true;
                    }
                }
                else
                {
                    if (angle > 160.0)
                    {
                        return false;
                    }
                    else
                    {
                        return true;
                    }
                }
            }

            // A valence-4 vertex that is not lamina is always a corner. Every other case is a
            // corner only below 135 degrees.
            if (valence == 4)
            {
                if (!ccwOfCurrEdge.StartVertex.IsLaminaVertex())
                {
                    return true;
                }
            }

            if (angle >= 135.0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Rebuilds the run starting from firstPolyEdge alone and appends counterclockwise edges
        /// until a corner is found. nextCornerEdge returns the edge leaving that corner, or null if
        /// the walk stalls. The outer loop also stops as soon as an iteration adds no edge. The
        /// non-big-face path ends the run on reaching the first vertex of the next run
        /// counterclockwise.
        /// </summary>
        public void TraceSingleBoundary(IwBoundaryEdge boundary, IwPolyEdge firstPolyEdge, out IwPolyEdge nextCornerEdge,
            bool bigFace)
        {
            IwBoundaryEdge ccwBoundary = boundary.CCWBoundaryEdge();
            IwPolyVertex ccwBoundaryEdgeStart = null;
            if (ccwBoundary != null && ccwBoundary.Edges.Size > 0)
            {
                ccwBoundaryEdgeStart = ccwBoundary.Edges.FirstElement.StartVertex;
            }

            // The earlier length is kept so a run that comes out shorter than before can be
            // flagged at the end.
            int originalBoundarySize = 0;
            if (boundary.Edges.Size > 0)
                originalBoundarySize = boundary.Edges.Size;

            boundary.Edges.ReSet();
            boundary.Edges.Add(firstPolyEdge);

            nextCornerEdge = null;

            int originalSize = -1;

            // originalSize is compared with the run size after each iteration. An iteration that
            // appends nothing therefore ends the trace instead of repeating forever.
            while (nextCornerEdge == null && originalSize != boundary.Edges.Size)
            {
                originalSize = boundary.Edges.Size;

                IwPolyEdge currEdge = boundary.Edges.LastElement;

                IwPolyEdge ccwOfCurrEdge = currEdge.CCWPolyEdge;

                if (bigFace)
                {
                    if (IsEdgeVertexACornerBigFace(currEdge, ccwOfCurrEdge))
                    {
                        nextCornerEdge = ccwOfCurrEdge;
                        break;
                    }

                    // On big faces, every non-corner step appends exactly one edge, so the run
                    // grows until a corner is found.
                    boundary.Edges.Add(ccwOfCurrEdge);
                }
                else
                {

                    if (ccwOfCurrEdge.StartVertex == ccwBoundaryEdgeStart)
                    {
                        nextCornerEdge = ccwOfCurrEdge;
                        break;
                    }


                    if (IsEdgeVertexACorner(currEdge, ccwOfCurrEdge, false))
                    {
                        nextCornerEdge = ccwOfCurrEdge;
                        break;
                    }


                    // Attach edges until the path starts and we know that it has hit a corner
                    bool rightAngle = false;

                    // When the CCW edge's radial face belongs to the area, nothing is appended and
                    // the edge pair advances by one. After 100 such steps the trace stops with
                    // nextCornerEdge null.
                    int safety = 0;
                    while (true)
                    {
                        safety++;
                        if (safety > 100)
                        {
                            nextCornerEdge = null;
                            return;
                        }
                        // Where both edges lie on the open mesh boundary, both directions are
                        // projected onto the vertex's tangent plane. A turn of more than 45
                        // degrees marks the corner.
                        if (!ccwOfCurrEdge.IsManifold() && !currEdge.IsManifold())
                        {
                            IwVector3d vect1 = ccwOfCurrEdge.CCWVector;
                            IwVector3d vect2 = currEdge.CCWVector;
                            IwVector3d normal = ccwOfCurrEdge.StartVertex.ComputeAverageNormalNoRecompute(true);

                            IwGeometryUtilities.VectorProjectToPlane(vect1, normal, ref vect1);
                            IwGeometryUtilities.VectorProjectToPlane(vect2, normal, ref vect2);

                            if (vect1.AngleBetweenInDegrees(vect2) > 45.0)
                            {
                                // Attach the end edge and the corner has been hit.
                                nextCornerEdge = ccwOfCurrEdge;
                                rightAngle = true;
                                break;
                            }
                            else
                            {
                                boundary.Edges.Add(ccwOfCurrEdge);
                                break;
                            }
                        }
                        else
                        {
                            // Free edge. Weird configuration so cut the boundary here.
                            IwPolyEdge edgeToInspect = ccwOfCurrEdge.Radial;
                            if (edgeToInspect == null)
                            {
                                boundary.Edges.Add(ccwOfCurrEdge);
                                break;
                            }
                            IwPolyFace radialFace = edgeToInspect.PolyFace;


                            if (!FacesInArea.Contains(radialFace))
                            {
                                IwVector3d normal = ccwOfCurrEdge.StartVertex.ComputeAverageNormalNoRecompute(true);

                                // The squared-length test of 1e-24 means a normal shorter than
                                // 1e-12. Before giving up, the code tries a fresh average normal
                                // and then the other averaging option.
                                if (normal.LengthSquared() < 1e-24)
                                {
                                    normal = ccwOfCurrEdge.StartVertex.ComputeAverageNormal(true);

                                    if (normal.LengthSquared() < 1e-24)
                                    {
                                        normal = ccwOfCurrEdge.StartVertex.ComputeAverageNormal(false);
                                    }
                                }

                                if (normal.LengthSquared() < 1e-24)
                                {
                                    IwAssert.Fails();
                                    break;
                                }

                                else if (Exec.CornerVertices.Contains(ccwOfCurrEdge.StartVertex))
                                {
                                    // Attach the end edge and the corner has been hit.
                                    nextCornerEdge = ccwOfCurrEdge;
                                    rightAngle = true;
                                    break;
                                }
                                else
                                {
                                    boundary.Edges.Add(ccwOfCurrEdge);
                                    break;
                                }
                            }
                        }
                        currEdge = ccwOfCurrEdge;
                        ccwOfCurrEdge = currEdge.CCWPolyEdge;
                    }

                    if (rightAngle)
                    {
                        break;
                    }
                }
            }
            // A retrace that leaves the run shorter than it was before raises an assertion.
            if (originalBoundarySize > boundary.Edges.Size)
            {
                IwAssert.Fails();
            }
        }

        /// <summary>
        /// Checks that every edge of an area face whose radial face lies outside the area is listed
        /// in some run. The first missing edge asserts and returns false. Edges without a radial
        /// are not checked.
        /// </summary>
        public bool ValidateBoundaryEdges()
        {
            HashSet<IwPolyEdge> polyEdgesMentioned = new HashSet<IwPolyEdge>();
            foreach (var boundary in BoundaryEdges)
            {
                foreach (var iwPolyEdge in boundary.Edges)
                {
                    polyEdgesMentioned.Add(iwPolyEdge);
                }
            }

            IwTArray<IwPolyEdge> faceEdges = new IwTArray<IwPolyEdge>();
            foreach (var face in FacesInArea)
            {
                face.GetPolyEdges(faceEdges);

                foreach (var polyEdge in faceEdges)
                {
                    if (polyEdge.IsManifold())
                    {
                        IwPolyFace radialFace = polyEdge.Radial.PolyFace;

                        if (!FacesInArea.Contains(radialFace))
                        {
                            if (!polyEdgesMentioned.Contains(polyEdge))
                            {
                                IwAssert.Fails();
                                return false;
                            }
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Bisects the corner at the edge's start by rotating its CCW vector about the vertex
        /// normal through half the positive CCW angle. For example, a 90-degree corner gives a
        /// 45-degree rotation. At a valence-3 vertex that has a radial and is not lamina, the
        /// bisector is averaged with the radial side's CW direction. If the local angle is under
        /// 135 degrees, that radial direction is used alone.
        /// </summary>
        public IwVector3d ComputeUnpavedEdgeOptimalDirection(IwPolyEdge edge)
        {
            IwVector3d vertexNormal = edge.StartVertex.ComputeAverageNormal(true);

            double angle = edge.CalculatePositiveCCWAngleDeg(vertexNormal);

            IwVector3d ccwEdgeVect = edge.CCWVector;
            IwAxis2Placement backToNat = new IwAxis2Placement(false);

            backToNat.RotateAboutAxisDegrees(angle / 2.0, vertexNormal);

            IwVector3d resultVect = backToNat.TransformVector(ccwEdgeVect);

            resultVect.Unitize();

            if (edge.Radial != null)
            {
                if (edge.StartVertex.ComputeValence() == 3)
                {
                    if (!edge.StartVertex.IsLaminaVertex())
                    {
                        double angle1 = edge.CCWVector.AngleBetweenInDegrees(edge.CWPolyEdge.CWVector);

                        bool useOriginalVect = false;
                        if (angle1 < 135.0)
                        {
                            useOriginalVect = true;
                        }

                        IwVector3d radialCWVector = edge.Radial.CCWPolyEdge.CWVector;
                        radialCWVector.Unitize();

                        IwVector3d averageVect = (radialCWVector + resultVect) / 2.0;
                        if (useOriginalVect)
                        {
                            averageVect = radialCWVector;
                        }

                        averageVect.Unitize();
                        return averageVect;
                    }
                }
            }

            return resultVect;
        }

        /// <summary>
        /// Returns the edge's unit CCW vector when there is no radial or the vertex normal is near
        /// zero. Otherwise the vector is rotated by minus half the gap between the two CCW angles.
        /// For example, 80 and 100 degrees give posAngleNeeded = 90 - 80 = 10, so the rotation is
        /// -10 degrees.
        /// </summary>
        public IwVector3d ComputeEdgeOptimalDirection(IwPolyEdge edge)
        {
            IwVector3d vertexNormal = edge.StartVertex.ComputeAverageNormal(true);

            if (edge.Radial == null)
            {
                IwVector3d ccwEdgeVect1 = edge.CCWVector;
                ccwEdgeVect1.Unitize();
                return ccwEdgeVect1;
            }

            if (vertexNormal.LengthSquared() < 1e-24)
            {
                IwVector3d ccwEdgeVect = edge.CCWVector;
                ccwEdgeVect.Unitize();
                return ccwEdgeVect;
            }

            double angle = edge.CalculatePositiveCCWAngleDeg(vertexNormal);
            double angleRadial = edge.Radial.CCWPolyEdge.CalculatePositiveCCWAngleDeg(vertexNormal);

            double posAngleNeeded = ((angle + angleRadial) / 2.0) - angle;

            IwAxis2Placement backToNat = new IwAxis2Placement(false);


            backToNat.RotateAboutAxisDegrees(-posAngleNeeded, vertexNormal);
            IwVector3d resultVect = backToNat.TransformVector(edge.CCWVector);

            resultVect.Unitize();

            // At valence 4, the result is added to the unit direction of the opposite edge and
            // renormalized, giving the bisector of the two unit vectors.
            if (edge.StartVertex.ComputeValence() == 4)
            {
                IwPolyEdge oppositeEdge = edge.CWPolyEdge.Radial;

                if (oppositeEdge != null)
                {
                    IwVector3d oppResultVect = oppositeEdge.CWPolyEdge.CCWVector;
                    oppResultVect.Unitize();
                    resultVect = resultVect + oppResultVect;
                    resultVect.Unitize();
                }
            }

            return resultVect;
        }

        /// <summary>
        /// Casts a line from each edge's start along its optimal direction. LineLineClosestPoint
        /// returns the parameters of the closest points on the two lines. The result is the
        /// midpoint of those two points.
        /// </summary>
        public IwVector3d ComputeOptimalCornerPoint(IwPolyEdge sideEdge, IwPolyEdge otherSide)
        {
            IwVector3d vect1 = ComputeEdgeOptimalDirection(sideEdge);
            IwVector3d vect2 = ComputeEdgeOptimalDirection(otherSide);

            double min = 0.0;
            double max = 0.0;

            IwGeometryUtilities.LineLineClosestPoint(sideEdge.StartPoint, vect1, otherSide.StartPoint, vect2, out min,
                out max);

            // For example, lines meeting exactly give the same point twice, so the average is the
            // intersection itself.
            return (sideEdge.StartPoint + min * vect1 + otherSide.StartPoint + max * vect2) / 2.0;
        }
    }
}
