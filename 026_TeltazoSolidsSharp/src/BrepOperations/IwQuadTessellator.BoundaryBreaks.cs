/*
 * Splits the uv-space boundary edges of tessellated faces so that breakpoints on opposite sides of
 * a face's parameter rectangle line up, and separately tries to fill such a face with a structured
 * quad mesh. SplitPolyEdgesAtBoundaryBreaks collects vertex positions on each side of the domain
 * and turns them into per-side break lists through AdjustP. It then inserts new vertices in 3D
 * along edges lying on those sides, and repeats this on naturally trimmed neighbours that share a
 * split edge. FillNaturallyTrimmedSurfaceWithQuads sorts a uv loop's edges into four sides by
 * their corners and passes side counts to the poly-brep's structured quad builder. Two checks
 * compare loop edge counts, and a pair of instance methods saves each vertex's UserIndex1 and
 * later writes it back, so they must be called in that order.
 */
using System;
using System.Collections.Generic;

using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.BrepOperations
{
    public partial class IwQuadTessellator : IwQuadTessellatorCommon
    {
        /// <summary>
        /// Returns true only when at least one split left a non-null remaining edge piece. The face
        /// is read from the first poly edge's TessAux, so the face needs at least one edge carrying
        /// that data.
        /// </summary>
        private static bool SplitPolyEdgesAtBoundaryBreaks(IwPolyFace polyFace, double tolerance, IwTess tess)
        {
            bool didSplit = false;
            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
            ParameterBreaks vBreaks = new ParameterBreaks();
            ParameterBreaks uBreaks = new ParameterBreaks();
            polyFace.GetPolyEdges(polyEdges);
            IwFace face = (polyEdges[0].AuxillaryEdgeData as TessAux).edgeuse.Face;
            IwExtent2d domain = face.UVDomain;
            IwSrfParamType singularityType;
            // A singular corner at either end of the domain means no work: nothing is split and
            // false is returned.
            if (face.Surface.IsSingularity(domain.Min, out singularityType) || face.Surface.IsSingularity(domain.Max, out singularityType))
            {
                return didSplit;
            }
            // startIndex marks an edge that turns from a mainly downward run into a mainly
            // horizontal one; the split walk is later rotated to begin there, so it starts at a
            // corner rather than partway along a side.
            int startIndex = -1;
            for (int edgeIndex = 0; edgeIndex < polyEdges.Size; edgeIndex++)
            {
                TessAux aux = polyEdges[edgeIndex].m_pAuxData as TessAux;
                IwVector3d startPoint = aux.uvPolyEdge.StartPoint;
                IwVector3d ccwVector = aux.uvPolyEdge.CCWVector;
                IwVector3d previousCcwVector = aux.uvPolyEdge.CWPolyEdge.CCWVector;
                // Dominant-component test: |y| < |x| means the edge runs more along u than v. With
                // edge (0.9, 0.1) after a previous edge (0.05, -1), the previous one is mainly
                // downward, so this index is recorded; a later match overwrites an earlier one.
                if (Math.Abs(ccwVector.y) < Math.Abs(ccwVector.x))
                {
                    if (Math.Abs(previousCcwVector.y) > Math.Abs(previousCcwVector.x) && previousCcwVector.y < 0)
                    {
                        startIndex = edgeIndex;
                    }
                }
                double vertexTolerance = aux.uvPolyEdge.StartVertex.Tolerance;
                // Corner vertices are skipped. Each other axis-aligned edge adds its start
                // coordinate: downward edges to vBreaks.Array1, upward to vBreaks.Array2,
                // rightward to uBreaks.Array1, leftward to uBreaks.Array2. An edge with neither a
                // zero x nor a zero y adds nothing.
                if (!domain.IsPoint2dAtCorner(new IwVector2d(startPoint), vertexTolerance))
                {
                    if (IwMath.IsZero(ccwVector.x) && ccwVector.y < 0)
                    {
                        IwTess.my_insert_sorted_breaks(vBreaks.Array1, startPoint.y);
                    }
                    if (IwMath.IsZero(ccwVector.x) && ccwVector.y > 0)
                    {
                        IwTess.my_insert_sorted_breaks(vBreaks.Array2, startPoint.y);
                    }
                    if (IwMath.IsZero(ccwVector.y) && ccwVector.x > 0)
                    {
                        IwTess.my_insert_sorted_breaks(uBreaks.Array1, startPoint.x);
                    }
                    if (IwMath.IsZero(ccwVector.y) && ccwVector.x < 0)
                    {
                        IwTess.my_insert_sorted_breaks(uBreaks.Array2, startPoint.x);
                    }
                }
            }
            // Without such a turn the loop has no recognisable starting corner, which is reported
            // as invalid data.
            if (startIndex == -1)
            {
                IwAssert.Fails();
                IwAssert.Throw(IwThrowExceptions.InvalidData);
            }
            ParameterBreaks vBoundaryBreaks, uBoundaryBreaks;
            // AdjustP turns each pair of raw lists into the break lists used for splitting; the
            // assertions that follow check the raw lists, requiring as many starts on a side as on
            // its opposite.
            vBoundaryBreaks = AdjustP(vBreaks, tolerance, IwSrfParamType.VDirection, face);
            uBoundaryBreaks = AdjustP(uBreaks, tolerance, IwSrfParamType.UDirection, face);
            IwAssert.IsTrue(vBreaks.Array1.Size == vBreaks.Array2.Size);
            IwAssert.IsTrue(uBreaks.Array1.Size == uBreaks.Array2.Size);
            // No breaks in either direction leaves the face as it is and returns false.
            if (vBoundaryBreaks.IsEmpty())
            {
                if (uBoundaryBreaks.IsEmpty())
                {
                    return didSplit;
                }
            }
            polyEdges.RotateArray(startIndex);
            Dictionary<DomainBoundaryType, IEnumerator<double>> breakEnumerators = new Dictionary<DomainBoundaryType, IEnumerator<double>>();
            // The lists built from downward and leftward edges are reversed, so each of the four
            // enumerators yields breaks in the order its side is walked.
            vBoundaryBreaks.Array1.ReverseArray();
            uBoundaryBreaks.Array2.ReverseArray();
            breakEnumerators[DomainBoundaryType.MinU] = vBoundaryBreaks.Array1.GetEnumerator();
            breakEnumerators[DomainBoundaryType.MaxU] = vBoundaryBreaks.Array2.GetEnumerator();
            breakEnumerators[DomainBoundaryType.MinV] = uBoundaryBreaks.Array1.GetEnumerator();
            breakEnumerators[DomainBoundaryType.MaxV] = uBoundaryBreaks.Array2.GetEnumerator();
            // Each enumerator is advanced once so Current holds the first break of its side before
            // any edge is tested.
            foreach (IEnumerator<double> enumerator in breakEnumerators.Values)
            {
                enumerator.MoveNext();
            }
            IwTArray<IwPolyFace> neighbourFaces = new IwTArray<IwPolyFace>();
            // Only parameters strictly inside this range cause a split, so a break lying at an
            // edge's endpoint produces no new vertex.
            IwExtent1d interior = new IwExtent1d(2e-12, 0.999999999998);
            for (int edgeIndex = 0; edgeIndex < polyEdges.Size; edgeIndex++)
            {
                IwPolyEdge polyEdge = polyEdges[edgeIndex];
                bool keepSplitting = true;
                // One edge can hold several breaks, so after each split the remaining piece is
                // tested again against the next break.
                while (keepSplitting)
                {
                    keepSplitting = false;
                    TessAux aux = (polyEdge.m_pAuxData as TessAux);
                    IwVector3d startPoint = aux.uvPolyEdge.StartPoint;
                    IwVector3d ccwVector = aux.uvPolyEdge.CCWVector;
                    // Sentinel far outside interior; it stays when the edge does not lie along a
                    // domain side, so no split happens.
                    double splitParameter = 1.7976931348623158e+307;
                    IEnumerator<double> breakEnumerator = null;
                    if (IwMath.AreSame(startPoint.x, domain.Min.x) && IwMath.IsZero(ccwVector.x))
                    {
                        // Position of the break along the edge: an edge starting at v = 1.0 with
                        // direction y = -1.0 and a break at 0.4 gives (0.4 - 1.0) / -1.0 = 0.6,
                        // inside interior, so the edge is split 60% along.
                        splitParameter = (breakEnumerators[DomainBoundaryType.MinU].Current - startPoint.y) / ccwVector.y;
                        if (interior.ContainsValue(splitParameter))
                        {
                            breakEnumerator = breakEnumerators[DomainBoundaryType.MinU];
                        }
                    }
                    else if (IwMath.AreSame(startPoint.x, domain.Max.x) && IwMath.IsZero(ccwVector.x))
                    {
                        splitParameter = (breakEnumerators[DomainBoundaryType.MaxU].Current - startPoint.y) / ccwVector.y;
                        if (interior.ContainsValue(splitParameter))
                        {
                            breakEnumerator = breakEnumerators[DomainBoundaryType.MaxU];
                        }
                    }
                    else if (IwMath.AreSame(startPoint.y, domain.Min.y) && IwMath.IsZero(ccwVector.y))
                    {
                        splitParameter = (breakEnumerators[DomainBoundaryType.MinV].Current - startPoint.x) / ccwVector.x;
                        if (interior.ContainsValue(splitParameter))
                        {
                            breakEnumerator = breakEnumerators[DomainBoundaryType.MinV];
                        }
                    }
                    else if (IwMath.AreSame(startPoint.y, domain.Max.y) && IwMath.IsZero(ccwVector.y))
                    {
                        splitParameter = (breakEnumerators[DomainBoundaryType.MaxV].Current - startPoint.x) / ccwVector.x;
                        if (interior.ContainsValue(splitParameter))
                        {
                            breakEnumerator = breakEnumerators[DomainBoundaryType.MaxV];
                        }
                    }
                    if (interior.ContainsValue(splitParameter))
                    {
                        IwPolyEdge firstPart, secondPart;
                        IwPolyVertex newVertex;
                        // The uv parameter is mapped to the 3D edge's parameter through the
                        // TessAux, and the 3D edge is split into two pieces with a new vertex.
                        double parameter3d = aux.Get3DParameter(splitParameter);
                        IwTess.MakeVertexSplitPolyEdge3D(null, polyFace.PolyBrep, polyEdge, parameter3d, out firstPart, out secondPart, out newVertex);
                        keepSplitting = true;
                        IwPolyEdge radialEdge = polyEdge.Radial;
                        // A partner edge on another face now meets the new vertex; if that face is
                        // naturally trimmed it is queued so its own boundaries are processed too.
                        if (radialEdge != null && radialEdge.PolyFace != polyFace)
                        {
                            if ((radialEdge.AuxillaryEdgeData as TessAux).edgeuse.Face.IsNaturallyTrimmed())
                            {
                                neighbourFaces.AddUnique(polyEdge.Radial.PolyFace);
                            }
                        }
                        // Which piece continues the walk depends on the edge use's orientation:
                        // the second piece for the same orientation, otherwise the first.
                        if (aux.edgeuse.Orientation == IwOrientationType.SameOrientation)
                        {
                            polyEdge = secondPart;
                        }
                        else
                        {
                            polyEdge = firstPart;
                        }
                        if (polyEdge == null)
                        {
                            keepSplitting = false;
                        }
                        else
                        {
                            didSplit = true;
                        }
                        // The used break is passed over, so the retry on the remaining piece tests
                        // the next break of the same side.
                        breakEnumerator.MoveNext();
                    }
                    else
                    {
                        keepSplitting = false;
                    }
                }
            }
            // Queued neighbours are processed recursively with the same tolerance; their results
            // do not affect this face's return value.
            foreach (IwPolyFace neighbourFace in neighbourFaces)
            {
                SplitPolyEdgesAtBoundaryBreaks(neighbourFace, tolerance, tess);
            }
            return didSplit;
        }
        /// <summary>
        /// Returns false on a singular corner, true at once for a uv loop of exactly four edges,
        /// and otherwise the structured quad builder's result.
        /// </summary>
        public static bool FillNaturallyTrimmedSurfaceWithQuads(IwFace face, IwPolyFace uvPolyFace)
        {
            IwTArray<IwVector3d> corners = new IwTArray<IwVector3d>();
            corners.SetSize(4);
            IwExtent2d domain = face.UVDomain;
            IwSrfParamType srfParamType;
            if (face.Surface.IsSingularity(domain.Min, out srfParamType) || face.Surface.IsSingularity(domain.Max, out srfParamType))
            {
                return false;
            }
            // corners[i * 2 + j] holds domain.Evaluate(i, j), so index 0 comes from (0,0), 1 from
            // (0,1), 2 from (1,0) and 3 from (1,1).
            for (int i = 0; i < 2; i++)
            {
                for (int j = 0; j < 2; j++)
                {
                    IwVector2d uvp = domain.Evaluate(i, j);
                    corners[i * 2 + j] = uvp;
                }
            }

            // Each side is keyed to one corner; at the first corner met, the side whose key corner
            // lies nearest that vertex becomes current.
            Dictionary<DomainBoundaryType, IwVector3d> cornerPoints = new Dictionary<DomainBoundaryType, IwVector3d>();
            cornerPoints.Add(DomainBoundaryType.MinU, corners[1]);
            cornerPoints.Add(DomainBoundaryType.MinV, corners[0]);
            cornerPoints.Add(DomainBoundaryType.MaxU, corners[2]);
            cornerPoints.Add(DomainBoundaryType.MaxV, corners[3]);

            Dictionary<DomainBoundaryType, IwTArray<IwPolyEdge>> boundaryEdges = new Dictionary<DomainBoundaryType, IwTArray<IwPolyEdge>>();
            boundaryEdges.Add(DomainBoundaryType.MinU, new IwTArray<IwPolyEdge>());
            boundaryEdges.Add(DomainBoundaryType.MinV, new IwTArray<IwPolyEdge>());
            boundaryEdges.Add(DomainBoundaryType.MaxU, new IwTArray<IwPolyEdge>());
            boundaryEdges.Add(DomainBoundaryType.MaxV, new IwTArray<IwPolyEdge>());
            // Undefined until the first direction change; sides are then stepped with (value + 1)
            // % 4, which requires the four side values to be 0 to 3 in the order the walk meets
            // them.
            DomainBoundaryType currentBoundaryType = DomainBoundaryType.Undefined;
            IwTArray<IwPolyEdge> firstPolyEdges = new IwTArray<IwPolyEdge>();
            uvPolyFace.GetPolyEdges(firstPolyEdges);
            // Four edges already form one quad, so nothing needs dividing.
            if (firstPolyEdges.Size == 4)
            {
                return true;
            }
            IwTArray<IwPolyEdge> otherModelEdges = new IwTArray<IwPolyEdge>();
            IwPolyEdge edgeStart = firstPolyEdges[0];
            IwPolyEdge currentPolyEdge = edgeStart;
            do
            {
                IwVector3d ccwVector = currentPolyEdge.CCWVector;
                IwVector3d previousCcwVector = currentPolyEdge.CWPolyEdge.CCWVector;
                IwSrfParamType paramType;
                IwSrfParamType paramType2;
                // The edge and its predecessor are classed as U or V by their larger component; a
                // change of class marks a corner at this edge's start.
                if (Math.Abs(ccwVector.x) > Math.Abs(ccwVector.y))
                {
                    paramType = IwSrfParamType.UDirection;
                }
                else
                {
                    paramType = IwSrfParamType.VDirection;
                }
                if (Math.Abs(previousCcwVector.x) > Math.Abs(previousCcwVector.y))
                {
                    paramType2 = IwSrfParamType.UDirection;
                }
                else
                {
                    paramType2 = IwSrfParamType.VDirection;
                }

                if (paramType2 != paramType)
                {
                    // Only the first corner is matched by nearest squared distance; every later
                    // corner moves to the next side.
                    if (currentBoundaryType == DomainBoundaryType.Undefined)
                    {
                        double minDistance = 1.7976931348623158e+307;
                        DomainBoundaryType nearestBoundaryType = DomainBoundaryType.Undefined;
                        foreach (DomainBoundaryType boundaryType in cornerPoints.Keys)
                        {
                            IwVector3d corner = cornerPoints[boundaryType];
                            double distance = corner.DistanceBetweenSquared(currentPolyEdge.StartPoint);
                            if (distance < minDistance)
                            {
                                minDistance = distance;
                                currentBoundaryType = boundaryType;
                                nearestBoundaryType = boundaryType;
                            }
                        }
                        currentBoundaryType = nearestBoundaryType;
                    }
                    else
                    {
                        currentBoundaryType = (DomainBoundaryType)(((int)currentBoundaryType + 1) % 4);
                    }
                }
                // Edges met before the first corner have no side yet and are held aside.
                if (currentBoundaryType != DomainBoundaryType.Undefined)
                {
                    boundaryEdges[currentBoundaryType].Add(currentPolyEdge);
                }
                else
                {
                    otherModelEdges.Add(currentPolyEdge);
                }
                currentPolyEdge = currentPolyEdge.CCWPolyEdge;
            }
            while (currentPolyEdge != firstPolyEdges[0]);
            // The held-aside edges close the loop, so they join the side current when the walk
            // returns to the first edge; in a six-edge loop whose first corner is at edge 1, edge
            // 0 ends up on the last side.
            boundaryEdges[currentBoundaryType].Append(otherModelEdges);
            int currentSideSize = boundaryEdges[currentBoundaryType].Size;
            int nextSideSize = boundaryEdges[(DomainBoundaryType)(((int)currentBoundaryType + 1) % 4)].Size;
            // The builder starts from the first corner vertex: the end of the last held-aside
            // edge, or the first edge's start when the loop began at a corner. It gets the edge
            // counts of the next side and of the current side.
            IwPolyVertex extendStartVertexTo = (otherModelEdges.Size == 0) ? firstPolyEdges[0].StartVertex : otherModelEdges.LastElement.EndVertex;
            return uvPolyFace.PolyBrep.TryMakeStructuredQuadMeshFromFace(uvPolyFace, extendStartVertexTo, Tuple.Create<int, int>(nextSideSize, currentSideSize));
        }
        /// <summary>
        /// Diagnostic only: for each 3D loop whose first edge has a uv counterpart, compares its
        /// edge count with the uv loop's and raises an assertion failure when they differ. Loops
        /// without a uv edge are skipped, and nothing is returned or changed.
        /// </summary>
        public static void CheckMismatchBetween3dAnd2dEdgeCount(IwPolyBrep coveringPolyBrep)
        {
            IwTArray<IwPolyFace> polyFaces = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyLoop> polyLoops = new IwTArray<IwPolyLoop>();
            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> uvPolyEdges = new IwTArray<IwPolyEdge>();
            coveringPolyBrep.GetPolyFaces(polyFaces);
            foreach (IwPolyFace polyFace in polyFaces)
            {
                polyFace.GetPolyLoops(polyLoops);
                foreach (IwPolyLoop polyLoop in polyLoops)
                {
                    polyLoop.GetPolyEdges(polyEdges);
                    TessAux tessAux = polyEdges[0].AuxillaryEdgeData as TessAux;
                    if (tessAux.uvPolyEdge != null)
                    {
                        tessAux.uvPolyEdge.PolyLoop.GetPolyEdges(uvPolyEdges);
                        if (polyEdges.Size != uvPolyEdges.Size)
                        {
                            IwAssert.Fails();
                        }
                    }
                }
            }
        }
        /// <summary>
        /// A region covered only by quads must have an even number of boundary edges. An odd 3D
        /// loop only triggers an assertion failure; an odd uv loop returns false at once.
        /// </summary>
        private static bool AllLoopsHaveEvenEdgeCount(IwPolyBrep polyBrep)
        {
            IwTArray<IwPolyFace> polyFaces = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyLoop> polyLoops = new IwTArray<IwPolyLoop>();
            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> uvPolyEdges = new IwTArray<IwPolyEdge>();
            polyBrep.GetPolyFaces(polyFaces);
            foreach (IwPolyFace polyFace in polyFaces)
            {
                polyFace.GetPolyLoops(polyLoops);
                foreach (IwPolyLoop polyLoop in polyLoops)
                {
                    polyLoop.GetPolyEdges(polyEdges);
                    if (polyEdges.Size % 2 == 1)
                    {
                        IwAssert.Fails();
                    }
                    TessAux tessAux = polyEdges[0].AuxillaryEdgeData as TessAux;
                    if (tessAux.uvPolyEdge != null)
                    {
                        tessAux.uvPolyEdge.PolyLoop.GetPolyEdges(uvPolyEdges);
                        if (uvPolyEdges.Size % 2 == 1)
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Records every vertex's UserIndex1 and resets it to -1 so later code can use the field as
        /// its own marker. Each call replaces the dictionary, so saving twice before a restore
        /// loses the first saved values.
        /// </summary>
        private void SaveAndResetVertexUserIndices()
        {
            m_savedVertexUserIndices = new Dictionary<IwPolyVertex, int>();
            IwTArray<IwPolyVertex> polyVertices = new IwTArray<IwPolyVertex>();
            PolyBrep.GetPolyVertices(polyVertices);
            foreach (IwPolyVertex polyVertex in polyVertices)
            {
                m_savedVertexUserIndices.Add(polyVertex, polyVertex.UserIndex1);
                polyVertex.UserIndex1 = -1;
            }
        }
        /// <summary>
        /// Needs SaveAndResetVertexUserIndices to have run first; vertices created since then are
        /// not in the dictionary and keep their current index.
        /// </summary>
        private void RestoreVertexUserIndices()
        {
            foreach (KeyValuePair<IwPolyVertex, int> savedIndex in m_savedVertexUserIndices)
            {
                IwPolyVertex key = savedIndex.Key;
                int value = savedIndex.Value;
                key.UserIndex1 = value;
            }
        }
    }
}
