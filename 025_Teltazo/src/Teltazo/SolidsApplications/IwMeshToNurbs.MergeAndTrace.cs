/*
 * Merges neighbouring composite faces of the mesh-to-NURBS converter and traces chains of poly
 * edges into composite edges. Each merge method repeatedly fetches composite faces or square
 * composite edges, tests adjacent pairs and calls DeleteSharedCompositeEdge. After a merge it
 * starts a fresh scan, because the composite lists it was iterating have changed.
 * ComputeVertexValences writes valence and T-vertex flags into the vertex attributes of OrigMesh.
 * ComputeTransitionEdgeRatioViolations and the trace helpers read those valences.
 * GetConnectedTraceEdgesWithMark walks counterclockwise and clockwise from a start edge, marking
 * edges, and CreateCompositeEdgeThroughValence4Vertices turns that ordered chain into a composite
 * edge.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Nurbs;
using Teltazo.SolidsSharp.Polygon;
using System.Collections.Generic;
using System.Linq;

namespace Teltazo.SolidsApplications
{
    public partial class IwMeshToNurbs : IwAObject
    {
        /// <summary>
        /// Each pass refetches the composite faces and, for each one, computes an average normal
        /// and a maximum off-angle from its original faces. The outer loop ends after any pass that
        /// leaves stop true.
        /// </summary>
        public void MergeCoplanarFacesWithSharedCompositeEdge(double angleTolDeg)
        {
            #region Coplanar Face Merge
            IwTArray<IwMTNCompositeFace> compFaces = new IwTArray<IwMTNCompositeFace>();
            IwTArray<IwMTNCompositeEdge> compEdges = new IwTArray<IwMTNCompositeEdge>();
            IwTArray<IwPolyFace> origFaces = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyFace> origFacesOfFaceToDelete = new IwTArray<IwPolyFace>();

            HashSet<IwMTNCompositeFace> notMergedYet = new HashSet<IwMTNCompositeFace>();

            bool stop = false;
            while (!stop)
            {
                stop = true;
                GetCompositeFaces(compFaces);

                foreach (var compFace in compFaces)
                {
                    compFace.GetOriginalFaces(origFaces);
                    double maxAngle;
                    // The helper fills maxAngle, and its second vector output is discarded through
                    // the discard pattern.
                    IwVector3d avgNormal = IwMTNCompositeFace.ComputeAverageNormAndOffAngle(origFaces,
                        false, out maxAngle, out IwVector3d _);

                    if (!stop)
                        break;
                }
            }
            #endregion
        }

        /// <summary>
        /// This will merge all of the finer faces that share a common surface constraint. The effect of
        /// this is that the edges that used to be interior edges will not actually split the faces.
        /// </summary>
        public void MergeConstrainedFacesWithSharedCompositeEdge()
        {
            #region Constrained Face Merge
            // Holds the composite faces of the current pass; GetCompositeFaces refills it at the
            // start of every pass.
            IwTArray<IwMTNCompositeFace> compFaces = new IwTArray<IwMTNCompositeFace>();
            IwTArray<IwMTNCompositeEdge> compEdges = new IwTArray<IwMTNCompositeEdge>();
            IwTArray<IwPolyFace> origFaces = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyFace> origFacesOfFaceToDelete = new IwTArray<IwPolyFace>();

            HashSet<IwMTNCompositeFace> notMergedYet = new HashSet<IwMTNCompositeFace>();

            bool stop = false;
            // Restart loop: after a merge, both foreach loops break and the faces are refetched,
            // because DeleteSharedCompositeEdge changes the faces and edges being iterated. The
            // loop ends once a full pass merges nothing.
            while (!stop)
            {
                // Stop is assumed until a merge clears it, so a pass with no deletion is the last
                // one.
                stop = true;
                GetCompositeFaces(compFaces);

                foreach (var compFace in compFaces)
                {
                    compFace.GetOriginalFaces(origFaces);
                    // A composite face without original faces has no attribute to compare and is
                    // skipped.
                    if (origFaces.Size == 0)
                        continue;

                    // Only the first original face is asked for the attribute with id 325, and its
                    // constraint stands for the whole composite face.
                    BrepConstraintAttribute brepConst = origFaces[0].FindAttribute(325) as BrepConstraintAttribute;
                    if (brepConst == null)
                        continue;

                    // A face merges only through a surface constraint, so faces whose attribute
                    // carries none are left as they are.
                    if (brepConst.SurfaceConstraint == null)
                        continue;

                    compFace.GetAdjacentCompositeEdges(compEdges);
                    foreach (var compEdge in compEdges)
                    {
                        // An adjacent edge whose owning face is compFace itself gives nothing to
                        // merge with, so only edges owned by another face are considered.
                        IwMTNCompositeFace other = compEdge.GetCompositeFace();
                        if (other == compFace)
                            continue;

                        other.GetOriginalFaces(origFacesOfFaceToDelete);
                        if (origFacesOfFaceToDelete.Size == 0)
                            continue;

                        BrepConstraintAttribute brepConstOther = origFacesOfFaceToDelete[0].FindAttribute(325) as BrepConstraintAttribute;
                        if (brepConstOther == null)
                            continue;

                        // The two faces merge only when their surface constraints compare equal;
                        // any other pair keeps its shared edge.
                        if (brepConstOther.SurfaceConstraint != brepConst.SurfaceConstraint)
                            continue;

                        // deleted reports whether the shared edge was removed, and merged is the
                        // composite face that results.
                        DeleteSharedCompositeEdge(compEdge, out bool deleted, out IwMTNCompositeFace merged);
                        if (deleted)
                        {
                            // The merged face is tagged Planar whatever its earlier shape type,
                            // and clearing stop forces a fresh pass over the new faces.
                            merged.ShapeType = IwMTNFaceShapeType.Planar;
                            stop = false;
                        }

                        if (!stop)
                            break;
                    }

                    // Breaking the outer foreach as well avoids iterating a face list that the
                    // merge has made stale.
                    if (!stop)
                        break;
                }

            }
            #endregion
        }


        /// <summary>
        /// This will merge faces that are planar or square if the local parameterization lines up
        /// </summary>
        public void MergeSquareFacesWithSharedCompositeEdge()
        {
            #region Square and Planar Merge
            // Find the composite edges that are square
            IwTArray<IwMTNCompositeEdge> compEdges = new IwTArray<IwMTNCompositeEdge>();
            IwTArray<IwMTNCompositeFace> compFaces = new IwTArray<IwMTNCompositeFace>();
            IwTArray<IwMTNCompositeEdge> compEdgesOfFaceToDelete = new IwTArray<IwMTNCompositeEdge>();

            // Candidates are the square composite edges; the list is refilled after each pass that
            // merged something.
            GetSquareCompositeEdges(compEdges);

            bool stop = false;
            while (!stop)
            {
                stop = true;
                foreach (var compEdge in compEdges)
                {
                    // Edges disposed by an earlier merge in this same pass are still in the list,
                    // so they are skipped.
                    if (compEdge.IsDisposed)
                        continue;

                    if (compEdge.GetEdgeCount() == 0)
                        continue;

                    // Edges whose CrossCurvatureChange reaches this very large threshold are never
                    // merged across.
                    if (compEdge.CrossCurvatureChange >= 1.7976931348623158e+307)
                        continue;

                    // The neighbouring edge that matches this one radially gives the other face of
                    // the candidate merge; without it there is no pair.
                    IwMTNCompositeEdge other = compEdge.GetMatchingRadialEdge();
                    if (other == null)
                        continue;

                    // The filters that follow require the same fillet type on both faces, neither
                    // face frozen, a neighbour pairing, no material change and an edge that can
                    // extend a quad.
                    if (compEdge.GetCompositeFace().FilletType != other.GetCompositeFace().FilletType)
                        continue;

                    if (compEdge.GetCompositeFace().Frozen || other.GetCompositeFace().Frozen)
                        continue;

                    if (!compEdge.IsPairedWithNeighbor())
                        continue;

                    if (compEdge.HasMaterialChange())
                        continue;

                    if (!compEdge.IsQuadExtendable())
                        continue;

                    // Counts conflicts on compEdge's face: one per adjacent edge owned by the
                    // neighbour's face and one per repeated start vertex. For example, four edges
                    // with distinct starts and none owned by the neighbour give 0.
                    IwTArray<IwMTNCompositeEdge> compEdges4 = new IwTArray<IwMTNCompositeEdge>();
                    compEdge.GetCompositeFace().GetAdjacentCompositeEdges(compEdges4);
                    int counter = 0;

                    HashSet<IwPolyVertex> usedStarts = new HashSet<IwPolyVertex>();
                    foreach (var comp in compEdges4)
                    {
                        if (comp.GetCompositeFace() == other.GetCompositeFace())
                            counter++;

                        if (comp.m_edgeList.Size == 0)
                            continue;

                        IwPolyVertex peStart = comp.GetFirstEdge().StartVertex;
                        if (usedStarts.Contains(peStart))
                            counter++;

                        usedStarts.Add(peStart);
                    }
                    // With the shared edge's own endpoints removed, usedStarts holds only the
                    // other corners of this face, so the second count finds the extra vertices the
                    // neighbour also starts an edge at.
                    usedStarts.Remove(compEdge.GetStartVertex());
                    usedStarts.Remove(compEdge.GetEndVertex());

                    // More than one conflict on this face skips the pair.
                    if (counter > 1) continue;

                    int counter2 = 0;
                    other.GetCompositeFace().GetAdjacentCompositeEdges(compEdges4);

                    foreach (var comp in compEdges4)
                    {
                        if (comp.m_edgeList.Size <= 0)
                            continue;

                        IwPolyVertex peStart = comp.GetFirstEdge().StartVertex;
                        if (usedStarts.Contains(peStart))
                            counter2++;
                    }

                    // More than one other shared start vertex means the faces touch beyond the
                    // shared edge, and they are left unmerged.
                    if (counter2 > 1) continue;

                    if (compEdge.m_edgeList.Size == 0) continue;
                    // Edges that begin or end at a SubD corner are kept, so that corner still
                    // bounds a face.
                    if (compEdge.GetFirstEdge().StartVertex.IsSubDCorner) continue;
                    if (compEdge.GetLastEdge().EndVertex.IsSubDCorner) continue;

                    DeleteSharedCompositeEdge(compEdge, out bool deleted, out IwMTNCompositeFace merged);
                    // A merged face with exactly four composite edges becomes a quad patch; any
                    // other count gives Unknown.
                    if (merged.compositeEdges.Size != 4)
                    {
                        merged.ShapeType = IwMTNFaceShapeType.Unknown;
                    }
                    else
                    {
                        merged.ShapeType = IwMTNFaceShapeType.Quadpatch;
                    }

                    if (deleted)
                    {
                        stop = false;
                    }
                }

                if (!stop)
                {
                    // After a pass with merges, the composites are rebuilt and the square edges
                    // fetched again, because the list iterated in this pass can hold edges that
                    // the merges replaced.
                    BuildOrUpdateComposites(-1, true, false, true, false);

                    GetSquareCompositeEdges(compEdges);
                }
            }
            #endregion
        }

        /// <summary>
        /// The first pass sets valence to the count of edges starting at each vertex and raises
        /// irregular vertices so traces stop there. The second pass keeps one T-vertex flag where
        /// both ends of an edge carry it.
        /// </summary>
        public void ComputeVertexValences(bool markTVertices)
        {
            IwTArray<bool> edgeFlags = new IwTArray<bool>();
            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> polyEdgesOfVertex = new IwTArray<IwPolyEdge>();

            OrigMesh.GetPolyEdges(polyEdges);

            int markValence = OrigMesh.NewMark();
            HashSet<IwPolyVertex> verticesWithLaminaStart = new HashSet<IwPolyVertex>();

            foreach (var polyEdge in polyEdges)
            {
                IwPolyEdge currentPolyEdge = polyEdge;
                // Marks ensure each vertex is handled once even though it is the start of several
                // edges.
                if (currentPolyEdge.StartVertex.IsMarked())
                    continue;
                currentPolyEdge.StartVertex.Mark();

                currentPolyEdge.StartVertex.GetStartingPolyEdges(polyEdgesOfVertex);
                currentPolyEdge.StartVertex.Attr().valence = polyEdgesOfVertex.Size;
                // A four-edge vertex counts as regular unless it is a lamina vertex or has an edge
                // that is neither manifold nor lamina. Either case raises it to 5, and the traces,
                // which need valence 4, then stop at it.
                if (polyEdgesOfVertex.Size == 4)
                {
                    if (currentPolyEdge.StartVertex.IsLaminaVertex())
                    {
                        currentPolyEdge.StartVertex.Attr().valence = 5;
                        continue;
                    }

                    // The angle between consecutive CCW vectors is computed around the vertex,
                    // starting from the last edge so that the first comparison wraps around.
                    IwVector3d lastPolyEdgeCCWVector = polyEdgesOfVertex.LastElement.CCWVector;
                    foreach (var polyEdgeFromStart in polyEdgesOfVertex)
                    {
                        if (!polyEdgeFromStart.IsManifold())
                            if (!polyEdgeFromStart.IsLamina())
                                currentPolyEdge.StartVertex.Attr().valence = 5;

                        IwVector3d ccwVector = polyEdgeFromStart.CCWVector;
                        double check = ccwVector.AngleBetweenInDegrees(lastPolyEdgeCCWVector);
                        lastPolyEdgeCCWVector = ccwVector;
                    }
                }
                else if (polyEdgesOfVertex.Size == 3)
                {
                    foreach (var polyEdgeFromStart in polyEdgesOfVertex)
                    {
                        if (!polyEdgeFromStart.IsManifold())
                            currentPolyEdge.StartVertex.Attr().valence = 4;
                    }
                }
                else if (polyEdgesOfVertex.Size == 1)
                {
                    // A single lamina edge, on a face of more than four edges, with a positive CCW
                    // angle above 135 degrees marks a T-vertex when markTVertices is set. For
                    // example, 170 degrees on a five-sided face qualifies, while 120 degrees does
                    // not.
                    if (polyEdgesOfVertex[0].IsLamina())
                    {
                        if (polyEdgesOfVertex[0].PolyFace.GetNumberOfPolyEdges() > 4)
                        {
                            if (polyEdgesOfVertex[0].CalculatePositiveCCWAngleDeg() > 135.0)
                            {
                                if (markTVertices)
                                    currentPolyEdge.StartVertex.Attr().isTVertex = true;
                            }
                        }
                    }
                }

                // SubD corners are forced to 5 after all other rules, overriding whatever those
                // set.
                if (currentPolyEdge.StartVertex.IsSubDCorner)
                    currentPolyEdge.StartVertex.Attr().valence = 5;
            }

            foreach (var polyEdge in polyEdges)
            {
                IwPolyEdge currentPolyEdge = polyEdge;
                // Where both ends of an edge are T-vertices, one flag is cleared. If markTVertices
                // is set and this edge's CCW angle exceeds its CCW neighbour's, the end vertex
                // loses the flag; otherwise the start vertex does.
                if (currentPolyEdge.StartVertex.IsTVertex())
                {
                    if (currentPolyEdge.EndVertex.IsTVertex())
                    {
                        double ccwAngle = currentPolyEdge.CalculatePositiveCCWAngleDeg();
                        double theirAngle = currentPolyEdge.CCWPolyEdge.CalculatePositiveCCWAngleDeg();
                        if (ccwAngle > theirAngle && markTVertices)
                        {
                            currentPolyEdge.EndVertex.Attr().isTVertex = false;
                        }
                        else
                        {
                            currentPolyEdge.StartVertex.Attr().isTVertex = false;
                        }
                    }
                }
            }

            foreach (var polyVert in verticesWithLaminaStart)
                polyVert.Attr().valence = 5;
        }

        /// <summary>
        /// Compares the longer edge against the shorter one times MaxSubDTransitionEdgeRatio. With
        /// a ratio of 2, lengths 5 and 2 violate (5 &gt; 4), while 3 and 2 do not. Equal lengths
        /// never violate when the ratio is at least 1.
        /// </summary>
        public bool EdgesViolateMaxSubDTransitionEdgeRatio(IwPolyEdge currentEdge, IwPolyEdge nextEdge)
        {
            double length1 = currentEdge.Length();
            double length2 = nextEdge.Length();
            if (length1 > length2)
            {
                if (length1 > length2 * MaxSubDTransitionEdgeRatio)
                    return true;
            }
            else if (length2 > length1 * MaxSubDTransitionEdgeRatio)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Moves to the CW neighbour within the face, crosses to the adjacent face through its
        /// radial, and returns that edge's CW neighbour. Returns null when the CW neighbour has no
        /// radial.
        /// </summary>
        public static IwPolyEdge GetCWConnector(IwPolyEdge edge)
        {
            IwPolyEdge radial = edge.CWPolyEdge.Radial;
            if (radial == null)
                return null;
            return radial.CWPolyEdge;
        }

        /// <summary>
        /// Flags an edge at a valence-4 vertex whose length differs too much from its CW connector.
        /// With doFilletsAlso, it also flags the edge when one of the two faces is not a fillet and
        /// the other is a fillet edge boundary, in either order.
        /// </summary>
        public void ComputeTransitionEdgeRatioViolations(bool doFilletsAlso)
        {
            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
            OrigMesh.GetPolyEdges(polyEdges);
            foreach (var edge1 in polyEdges)
            {
                if (edge1.StartVertex.Attr().valence != 4)
                    continue;

                IwPolyEdge edge2 = GetCWConnector(edge1);
                if (edge2 == null)
                    continue;

                // The flag is only ever set here, never cleared, so flags from earlier calls
                // remain.
                if (EdgesViolateMaxSubDTransitionEdgeRatio(edge1, edge2))
                    edge1.Attr().violatesMaxSubDTransitionEdgeRatio = true;

                if (doFilletsAlso)
                {
                    IwMTNCompositeFace compFace1 = GetCompositeFaceOfFace(edge1.PolyFace);
                    IwMTNCompositeFace compFace2 = GetCompositeFaceOfFace(edge2.PolyFace);
                    if (compFace1.FilletType == IwMTNQuadFilletType.NotAFillet)
                    {
                        if (compFace2.FilletType == IwMTNQuadFilletType.FilletEdgeBoundary)
                            edge1.Attr().violatesMaxSubDTransitionEdgeRatio = true;
                    }
                    if (compFace1.FilletType == IwMTNQuadFilletType.FilletEdgeBoundary)
                    {
                        if (compFace2.FilletType == IwMTNQuadFilletType.NotAFillet)
                            edge1.Attr().violatesMaxSubDTransitionEdgeRatio = true;
                    }
                }
            }
        }

        /// <summary>
        /// Builds the curve of each composite edge independently across the ParallelOptions
        /// threads. Parallel.For returns only after every iteration has run.
        /// </summary>
        public void CreateSubDCurves(bool createOffsetsAlso)
        {
            IwTArray<IwMTNCompositeEdge> compEdges = new IwTArray<IwMTNCompositeEdge>();
            GetCompositeEdges(compEdges);
            int n = compEdges.Size;
            System.Threading.Tasks.ParallelLoopResult result = System.Threading.Tasks.Parallel.For(0, n, ParallelOptions, i =>
            {
                IwMTNCompositeEdge compEdge = compEdges[i];
                // Null entries and composite edges without poly edges have no curve to build and
                // are skipped.
                if (compEdge == null)
                    return;
                if (compEdge.GetEdgeCount() == 0)
                    return;
                compEdge.BuildSubDCurve(createOffsetsAlso);
            });
        }

        /// <summary>
        /// Mirror of GetCWConnector: CCW neighbour, its radial, then that edge's CCW neighbour, or
        /// null when there is no radial.
        /// </summary>
        public static IwPolyEdge GetCCWConnector(IwPolyEdge edge)
        {
            IwPolyEdge radial = edge.CCWPolyEdge.Radial;
            if (radial == null)
                return null;
            return radial.CCWPolyEdge;
        }

        /// <summary>
        /// Unlike the Find methods, an accepted step is recorded: the connector, its radial and its
        /// start vertex go into the used sets, so later calls cannot pass through them again.
        /// </summary>
        public bool CanGetCCWTrace(IwPolyEdge currentEdge, HashSet<IwPolyEdge> usedEdges, HashSet<IwPolyVertex> usedVertices, out IwPolyEdge ccwTrace)
        {
            ccwTrace = null;
            IwPolyEdge ccwConnector = GetCCWConnector(currentEdge);
            if (ccwConnector == null)
                return false;

            // A trace never crosses into a face with a different material ID.
            if (ccwConnector.PolyFace.MaterialID != currentEdge.PolyFace.MaterialID)
                return false;

            IwPolyEdge ccwPolyEdge = ccwConnector;
            bool skip = false;

            if (ccwPolyEdge.StartVertex.Attr().valence != 4)
                skip = true;
            if (usedEdges.Contains(ccwConnector))
                skip = true;
            if (usedVertices.Contains(ccwConnector.StartVertex))
                skip = true;
            // Radial is non-null here because GetCCWConnector returned a connector through it.
            // Both sides of the crossed edge must be smooth for the trace to continue.
            if (!currentEdge.CCWPolyEdge.Attr().IsSmooth || !currentEdge.CCWPolyEdge.Radial.Attr().IsSmooth)
                skip = true;

            if (skip)
                return false;

            ccwTrace = ccwConnector;

            if (!usedEdges.Contains(ccwTrace))
                usedEdges.Add(ccwTrace);
            if (ccwTrace.Radial != null)
                if (!usedEdges.Contains(ccwTrace.Radial))
                    usedEdges.Add(ccwTrace.Radial);
            if (!usedVertices.Contains(ccwTrace.StartVertex))
                usedVertices.Add(ccwTrace.StartVertex);
            return true;
        }

        /// <summary>
        /// Lamina edges need valence 2 at the connector's start, while other edges need valence 4.
        /// Here stopWhenHitMark checks the smooth attribute of the crossed edge pair, not the
        /// marks.
        /// </summary>
        public bool FindCCWTracedEdge2(IwPolyEdge currentEdge,
                                       bool stopWhenHitMark, out IwPolyEdge ccwTrace)
        {
            ccwTrace = null;
            bool laminaCheck = false;

            if (currentEdge.IsLamina())
                laminaCheck = true;

            IwPolyEdge ccwConnector = GetCCWConnector(currentEdge);
            if (ccwConnector == null)
                return false;

            IwPolyEdge ccwPolyEdge = ccwConnector;

            if (!laminaCheck)
            {
                if (ccwPolyEdge.StartVertex.Attr().valence != 4)
                    return false;
            }
            else
            {
                if (ccwPolyEdge.StartVertex.Attr().valence != 2)
                    return false;
            }

            if (stopWhenHitMark)
            {
                IwPolyEdge checkMark1 = currentEdge.CCWPolyEdge;
                IwPolyEdge checkMark2 = checkMark1.Radial;

                if (!checkMark1.Attr().IsSmooth || !checkMark2.Attr().IsSmooth)
                    return false;
            }
            // A connector that ends at the current edge's start vertex would turn back on it, so
            // it is rejected.
            if (ccwConnector.EndVertex == currentEdge.StartVertex)
                return false;

            ccwTrace = ccwConnector;
            return true;
        }

        /// <summary>
        /// Mirror of FindCCWTracedEdge2, except that the valence test is applied to the start
        /// vertex of currentEdge itself rather than of the connector.
        /// </summary>
        public bool FindCWTracedEdge2(IwPolyEdge currentEdge,
                                      bool stopWhenHitMark, out IwPolyEdge cwTrace)
        {
            cwTrace = null;
            bool laminaCheck = false;

            // the user should insure the currentEdges is part of a valence = 4 vertex

            if (currentEdge.IsLamina())
                laminaCheck = true;

            IwPolyEdge cwConnector = GetCWConnector(currentEdge);
            if (cwConnector == null)
                return false;

            IwPolyEdge cwPolyEdge = currentEdge;
            if (!laminaCheck)
            {
                if (cwPolyEdge.StartVertex.Attr().valence != 4)
                    return false;
            }
            else
            {
                if (cwPolyEdge.StartVertex.Attr().valence != 2)
                    return false;
            }

            if (stopWhenHitMark)
            {
                IwPolyEdge checkMark1 = currentEdge.CWPolyEdge;
                IwPolyEdge checkMark2 = checkMark1.Radial;

                if (!checkMark1.Attr().IsSmooth || !checkMark2.Attr().IsSmooth)
                    return false;
            }
            // A connector that starts at the current edge's end vertex would turn back on it, so
            // it is rejected.
            if (cwConnector.StartVertex == currentEdge.EndVertex)
                return false;

            cwTrace = cwConnector;
            return true;
        }

        /// <summary>
        /// For a lamina edge, it walks around the vertex through radials until it reaches the next
        /// lamina edge. That edge is rejected if it turns more than 90 degrees, or more than 40
        /// degrees when it is the immediate CCW neighbour. For example, 60 degrees is kept only
        /// when found after crossing at least one radial.
        /// </summary>
        public bool FindCCWTracedEdge(IwPolyEdge currentEdge, bool stopWhenHitMark, out IwPolyEdge ccwTrace)
        {
            ccwTrace = null;
            bool laminaCheck = false;

            if (currentEdge.IsLamina())
                laminaCheck = true;

            IwPolyEdge ccwConnector = null;
            if (laminaCheck)
            {
                IwPolyEdge laminaConnect = currentEdge.CCWPolyEdge;
                // The walk ends at the first lamina edge found around the vertex.
                while (!laminaConnect.IsLamina())
                {
                    laminaConnect = laminaConnect.Radial.CCWPolyEdge;
                }

                if (laminaConnect.IsLamina())
                {
                    ccwConnector = laminaConnect;

                    IwVector3d currentCCWVector = currentEdge.CCWVector;
                    double check = currentCCWVector.AngleBetweenInDegrees(ccwConnector.CCWVector);
                    if (check > 90.0)
                    {
                        ccwConnector = null;
                    }

                    if (check > 40.0)
                    {
                        if (laminaConnect == currentEdge.CCWPolyEdge)
                            ccwConnector = null;
                    }
                }
            }
            else
            {
                ccwConnector = GetCCWConnector(currentEdge);
            }

            if (ccwConnector == null)
                return false;

            // A trace from an interior edge does not step onto a lamina edge.
            if (ccwConnector.IsLamina() && !laminaCheck)
                return false;

            // With stopWhenHitMark, the connector must already be marked, and the crossed edge
            // pair must be unmarked.
            if (stopWhenHitMark)
                if (!ccwConnector.IsMarked())
                    return false;

            IwPolyEdge ccwPolyEdge = ccwConnector;
            if (!laminaCheck)
            {
                if (ccwPolyEdge.StartVertex.Attr().valence != 4)
                    return false;
            }
            else
            {
                // Lamina traces accept any start valence up to 5; interior traces need exactly 4.
                if (ccwPolyEdge.StartVertex.Attr().valence > 5)
                    return false;
            }

            if (stopWhenHitMark)
            {
                IwPolyEdge checkMark1 = currentEdge.CCWPolyEdge;
                IwPolyEdge checkMark2 = checkMark1.Radial;
                if (checkMark1.IsMarked() || checkMark2.IsMarked())
                    return false;
            }
            // Rejects a connector that returns to the current edge's start vertex.
            if (ccwConnector.EndVertex == currentEdge.StartVertex)
                return false;

            ccwTrace = ccwConnector;
            return true;
        }

        /// <summary>
        /// Mirror of FindCCWTracedEdge using CW neighbours. Note that the valence test reads
        /// currentEdge's start vertex, while the angle test still compares CCW vectors.
        /// </summary>
        public bool FindCWTracedEdge(IwPolyEdge currentEdge, bool stopWhenHitMark, out IwPolyEdge cwTrace)
        {
            cwTrace = null;
            bool laminaCheck = false;

            if (currentEdge.IsLamina())
                laminaCheck = true;

            IwPolyEdge cwConnector = null;
            if (laminaCheck)
            {
                IwPolyEdge laminaConnect = currentEdge.CWPolyEdge;
                while (!laminaConnect.IsLamina())
                {
                    laminaConnect = laminaConnect.Radial.CWPolyEdge;
                }

                if (laminaConnect.IsLamina())
                {
                    cwConnector = laminaConnect;

                    IwVector3d currentCCWVector = currentEdge.CCWVector;
                    double check = currentCCWVector.AngleBetweenInDegrees(cwConnector.CCWVector);
                    if (check > 90.0)
                    {
                        cwConnector = null;
                    }

                    if (check > 40.0)
                    {
                        if (laminaConnect == currentEdge.CWPolyEdge)
                            cwConnector = null;
                    }
                }
            }
            else
            {
                cwConnector = GetCWConnector(currentEdge);
            }

            if (cwConnector == null)
                return false;

            if (cwConnector.IsLamina() && !laminaCheck)
                return false;

            if (stopWhenHitMark)
                if (!cwConnector.IsMarked())
                    return false;

            IwPolyEdge cwPolyEdge = currentEdge;
            if (!laminaCheck)
            {
                if (cwPolyEdge.StartVertex.Attr().valence != 4)
                    return false;
            }
            else
            {
                if (cwPolyEdge.StartVertex.Attr().valence > 5)
                    return false;
            }

            if (stopWhenHitMark)
            {
                IwPolyEdge checkMark1 = currentEdge.CWPolyEdge;
                IwPolyEdge checkMark2 = checkMark1.Radial;
                if (checkMark1.IsMarked() || checkMark2.IsMarked())
                    return false;
            }
            if (cwConnector.StartVertex == currentEdge.EndVertex)
                return false;

            cwTrace = cwConnector;
            return true;
        }

        /// <summary>
        /// tracedEdges is cleared and refilled. The CCW walk appends edges until there is no
        /// connector, a marked edge closes a loop, a SubD corner is reached, or the length ratio is
        /// exceeded.
        /// </summary>
        public void GetConnectedTraceEdgesWithMark(IwPolyEdge startOfTrace, IwTArray<IwPolyEdge> tracedEdges)
        {
            tracedEdges.ReSet();
            tracedEdges.Add(startOfTrace);
            startOfTrace.Mark();

            IwPolyEdge ccwEdge;
            while (FindCCWTracedEdge(tracedEdges.LastElement, false, out ccwEdge))
            {
                if (ccwEdge.IsMarked())
                    break;

                if (ccwEdge.StartVertex.IsSubDCorner)
                    break;

                if (EdgesViolateMaxSubDTransitionEdgeRatio(tracedEdges.LastElement, ccwEdge))
                    break;

                ccwEdge.Mark();
                tracedEdges.Add(ccwEdge);
            }

            // The CW walk collects edges separately, starting from the first traced edge, so they
            // can be placed before it.
            using (IwTArray<IwPolyEdge> tempTrace = new IwTArray<IwPolyEdge>())
            {
                tempTrace.Add(tracedEdges.FirstElement);
                IwPolyEdge cwEdge;
                while (FindCWTracedEdge(tempTrace.LastElement, false, out cwEdge))
                {
                    if (cwEdge.IsMarked())
                        break;

                    // The CW walk checks EndVertex for a SubD corner because it runs against the
                    // edge direction.
                    if (cwEdge.EndVertex.IsSubDCorner)
                        break;

                    if (EdgesViolateMaxSubDTransitionEdgeRatio(tempTrace.LastElement, cwEdge))
                        break;

                    cwEdge.Mark();
                    tempTrace.Add(cwEdge);
                }
                // After reversal, the start edge added first is last, and RemoveLast drops that
                // duplicate. For example, [s, c1, c2] becomes [c2, c1].
                tempTrace.ReverseArray();
                tempTrace.RemoveLast();

                if (tempTrace.Size > 0)
                {
                    // Appending the forward trace to the reversed CW part and copying it back
                    // gives, for example, [c2, c1, s, a1, a2] in tracedEdges.
                    int newSize = tempTrace.Append(tracedEdges);
                    tracedEdges.ReSet();
                    var info = tracedEdges.Append(tempTrace);
                }
            }
        }

        /// <summary>
        /// This function will march off of a starting PolyEdge that is attached to a valence 4 vertex. It will form a
        /// IwMTNCompositeEdge that has all of the PolyVertices corresponding to the boundary/feature curve.
        /// </summary>
        /// <param name="edgeToStart">The edge to start the SubD curve from.</param>
        /// <returns>The SubD curve.</returns>
        public IwMTNCompositeEdge CreateCompositeEdgeThroughValence4Vertices(IwPolyEdge edgeToStart)
        {
            // The trace marks every edge it takes, so edges already used by an earlier composite
            // edge stop later traces.
            IwTArray<IwPolyEdge> orderedEdges = new IwTArray<IwPolyEdge>();

            GetConnectedTraceEdgesWithMark(edgeToStart, orderedEdges);
            if (orderedEdges.Size < 1)
                return null;

            IwMTNCompositeEdge boundaryComp = new IwMTNCompositeEdge(this);
            // Edges are appended in trace order, so the composite edge runs from the CW end of the
            // chain to its CCW end.
            foreach (var orderedEdge in orderedEdges)
            {
                boundaryComp.AppendEdge(orderedEdge);
            }

            return boundaryComp;
        }
    }

}
