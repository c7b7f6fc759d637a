/*
 * Rebuilds the quad mesh inside a flow transition area by deleting its interior edges and paving
 * rows of faces inward from its boundary sides. RepaveUnequalFourSided decides whether a
 * four-sided area needs rework, evens out the edge counts of opposite sides, and hands off to
 * RepaveSquareFourSided, which strips the interior and starts RecursivePave4Sided. Each recursive
 * paver scores every side with ComputePaveQualityScore and picks one. PaveOneBoundaryEdge then
 * builds a row of faces on that side from points given by ComputeNewPavingPoints, and replaces the
 * side's edge list with the row's inner edges before the next call. Small remaining holes are
 * closed by the MakeStar methods. All of them share and mutate fta.BoundaryEdges, fta.FacesInArea
 * and the OrigPoly mesh, so side lists must stay in step with the faces after every split or
 * paving step.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;

namespace Teltazo.SolidsSharp.ApplicationsNew;

internal partial class IwQuadWrapOptimizer : IwAObject
{
    internal void RepaveUnequalFourSided(IwFlowTransitionArea fta)
    {
        // Requires exactly four sides; the assertion does not stop execution, and later code
        // indexes sides 0 to 3 directly.
        if (fta.BoundaryEdges.Size != 4)
        {
            IwAssert.Fails();
        }
        int faceCount = 0;
        bool hasNonFourSided = false;
        // Classifies every face in the area. Triangles and faces with more than five edges mark
        // the area as non-quad. Any other non-quad face is accepted only if exactly one of its
        // corners has valence 3 at a nearly straight angle (150 to 210 degrees) and exactly four
        // corners have valence 4. This is a quad with one extra vertex lying along a side.
        foreach (IwPolyFace pf in fta.FacesInArea)
        {
            int numberOfEdges = pf.GetNumberOfPolyEdges();
            if (numberOfEdges == 3)
            {
                hasNonFourSided = true;
            }
            if (numberOfEdges != 4)
            {
                if (numberOfEdges > 5)
                {
                    hasNonFourSided = true;
                }
                IwTArray<IwPolyEdge> edges = pf.GetPolyEdges();
                int valance4count = 0;
                int valance3count = 0;
                foreach (IwPolyEdge pe in edges)
                {
                    int valance = pe.StartVertex.ComputeValence();
                    if (valance == 4)
                    {
                        valance4count++;
                    }
                    if (valance == 3)
                    {
                        double cornerAngle = pe.CalculatePositiveCCWAngleDeg();
                        if (cornerAngle >= 150.0 && cornerAngle <= 210.0)
                        {
                            valance3count++;
                        }
                    }
                }
                if (valance3count != 1 || valance4count != 4)
                {
                    hasNonFourSided = true;
                }
                else
                {
                    faceCount++;
                }
            }
        }
        // The area is left alone when it holds exactly one such quad-like face and nothing else
        // irregular.
        if (faceCount == 1 && !hasNonFourSided)
        {
            return;
        }
        int edge0Size = fta.BoundaryEdges[0].EdgesOfBoundary.Size;
        int edge1Size = fta.BoundaryEdges[1].EdgesOfBoundary.Size;
        int edge2Size = fta.BoundaryEdges[2].EdgesOfBoundary.Size;
        int edge3Size = fta.BoundaryEdges[3].EdgesOfBoundary.Size;
        // A combination is valid when two opposite sides have one edge each and the other two are
        // in a 2:1 ratio. For example, sizes 1,2,1,4 pass because 2 * 2 == 4, while sizes 1,3,1,4
        // do not.
        bool validCombination = false;
        if (edge0Size == 1 && edge2Size == 1)
        {
            if (edge1Size == 2 * edge3Size || edge1Size * 2 == edge3Size)
            {
                validCombination = true;
            }
        }
        if (edge1Size == 1 && edge3Size == 1)
        {
            if (edge0Size == 2 * edge2Size || edge0Size * 2 == edge2Size)
            {
                validCombination = true;
            }
        }
        if (validCombination)
        {
            // The flag becomes true as soon as any face lacks exactly five edges. The method
            // therefore returns early only when every face in the area, or no face at all, has
            // five edges.
            bool allTrianglesIn5Sided = false;
            foreach (IwPolyFace pf in fta.FacesInArea)
            {
                if (pf.GetNumberOfPolyEdges() != 5)
                {
                    allTrianglesIn5Sided = true;
                }
            }
            if (!allTrianglesIn5Sided)
            {
                return;
            }
        }
        // Opposite sides are given equal edge counts before repaving, so that the paving rows can
        // meet in a regular grid.
        SyncronizeBoundaryEdges(fta.BoundaryEdges[0], fta.BoundaryEdges[2]);
        SyncronizeBoundaryEdges(fta.BoundaryEdges[1], fta.BoundaryEdges[3]);
        RepaveSquareFourSided(fta);
    }

    /// <summary>
    /// Splits the largest edge on whichever side of the pair has fewer edges. The loops end only
    /// once the counts match, so each split must grow that side's list. Equal counts return
    /// immediately.
    /// </summary>
    internal void SyncronizeBoundaryEdges(IwBoundaryEdge edge, IwBoundaryEdge oppositeEdge)
    {
        if (edge.EdgesOfBoundary.Size == oppositeEdge.EdgesOfBoundary.Size)
        {
            return;
        }
        while (oppositeEdge.EdgesOfBoundary.Size < edge.EdgesOfBoundary.Size)
        {
            oppositeEdge.SplitLargestEdge();
        }
        while (oppositeEdge.EdgesOfBoundary.Size > edge.EdgesOfBoundary.Size)
        {
            edge.SplitLargestEdge();
        }
    }

    internal void RepaveSquareFourSided(IwFlowTransitionArea fta)
    {
        // The boundary edges are gathered into a set so the interior test below is a constant-time
        // lookup.
        HashSet<IwPolyEdge> boundaryEdges = new HashSet<IwPolyEdge>();
        foreach (IwBoundaryEdge bEdge in fta.BoundaryEdges)
        {
            foreach (IwPolyEdge pEdge in bEdge.EdgesOfBoundary)
            {
                boundaryEdges.Add(pEdge);
            }
        }
        HashSet<IwPolyEdge> edgesToRemove = new HashSet<IwPolyEdge>();
        IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
        foreach (IwPolyFace pf in fta.FacesInArea)
        {
            pf.GetPolyEdges(polyEdges);
            foreach (IwPolyEdge internalPe in polyEdges)
            {
                // Takes each interior edge that has a radial partner, but skips it when its
                // partner is already chosen. Each shared interior edge is therefore removed once,
                // and edges without a radial are kept.
                if (!boundaryEdges.Contains(internalPe) && internalPe.Radial != null && !edgesToRemove.Contains(internalPe.Radial))
                {
                    edgesToRemove.Add(internalPe);
                }
            }
        }
        // The area's faces are detached from the optimizer before the edges are removed.
        // FacesInArea is emptied afterwards so that RecursivePave4Sided can refill it, starting
        // from the face on the first boundary edge.
        fta.DisconnectFacesFromOptimizer();
        OrigPoly.RemoveEdges(edgesToRemove);

        fta.FacesInArea.Clear();
        RecursivePave4Sided(fta);
        fta.FindCCWBoundaryEdges(10000); // Make sure order is consistent
        // Smoothing runs only after the paving is complete and the boundary order has been
        // re-established.
        fta.SmoothVerticesOnMesh(10, 0.5);

        // After cleanup, triangles may remain that were not deleted in recursive pave.   
        foreach (IwPolyFace pf in fta.FacesInArea)
        {
            // A leftover triangle only triggers an assertion message; the face is not changed.
            if (pf.GetNumberOfPolyEdges() == 3)
            {
                IwAssert.Message("");
            }
        }
    }

    /// <summary>
    /// Paves one side per call and recurses until the hole is small. Each call first adds the face
    /// lying on the first side's first edge to the area. It stops when the sides total fewer than
    /// five edges, or when no side qualifies for paving.
    /// </summary>
    internal void RecursivePave4Sided(IwFlowTransitionArea fta)
    {
        int maxEdgeSize = 0;
        int minEdgeSize = 99999999;
        int totalMeshEdgesOnBoundary = 0;

        // An area with no sides, or whose first side is empty, gives no face to start from.
        if (fta.BoundaryEdges.Size == 0 || fta.BoundaryEdges.FirstElement.EdgesOfBoundary.Size == 0)
        {
            return;
        }

        IwPolyEdge firstEdge = fta.BoundaryEdges.FirstElement.EdgesOfBoundary.FirstElement;
        if (firstEdge == null)
        {
            return;
        }

        fta.AddFace(firstEdge.PolyFace);

        foreach (IwBoundaryEdge be in fta.BoundaryEdges)
        {
            int posSize = be.EdgesOfBoundary.Size;
            totalMeshEdgesOnBoundary += posSize;
        }

        // Four or fewer boundary edges in total means at most a single quad remains, so nothing
        // more is paved.
        if (totalMeshEdgesOnBoundary < 5)
        {
            return;
        }

        IwTArray<double> paveQuality = new IwTArray<double>();
        IwTArray<int> areaEdgesCount = new IwTArray<int>();
        foreach (IwBoundaryEdge be in fta.BoundaryEdges)
        {
            int posSize = be.EdgesOfBoundary.Size;
            areaEdgesCount.Add(posSize);
            paveQuality.Add(ComputePaveQualityScore(fta, fta.FindBoundaryEdgeIndex(be)));
            maxEdgeSize = Math.Max(maxEdgeSize, posSize);
            minEdgeSize = Math.Min(minEdgeSize, posSize);
        }

        // Four sides of two edges each form an eight-edged hole, which is closed with a centre
        // vertex instead of another row.
        if (minEdgeSize == 2 && maxEdgeSize == 2)
        {
            MakeStarInEightSided(fta, fta.BoundaryEdges[0].EdgesOfBoundary[1]);
            return;
        }

        int paveIndex = -1;
        // The starting value sits above any normal score. ComputePaveQualityScore returns this
        // same value for empty or unpavable sides, and the strict comparison below means such
        // sides are never chosen.
        double paveScoreMin = 1.7976931348623158e+307;
        // Make a transistion diamond if possibe first
        for (int i = 0; i < areaEdgesCount.Size; i++)
        {
            int previousEdgeSize = areaEdgesCount.GetWithWrapAround(i - 1);
            int nextEdgeSize = areaEdgesCount.GetWithWrapAround(i + 1);
            // A side qualifies only when neither neighbour has exactly two edges; among those, the
            // lowest score wins. For sizes [3,1,3,2], sides 1 and 3 qualify, and side 1 scores 0
            // because it has one edge, so it is chosen.
            if (previousEdgeSize != 2 && nextEdgeSize != 2 && paveQuality[i] < paveScoreMin)
            {
                paveIndex = i;
                paveScoreMin = paveQuality[i];
            }
        }

        // No qualifying side ends the recursion with the hole as it is.
        if (paveIndex == -1)
        {
            return;
        }
        PaveOneBoundaryEdge(fta, paveIndex);
        RecursivePave4Sided(fta);
    }

    /// <summary>
    /// Five-sided variant of the paver. It closes holes of 6, 8 or 10 edges with stars, pads 7- or
    /// 9-edge holes toward 10, and otherwise paves one side and recurses. It has two fallback
    /// selections before it gives up.
    /// </summary>
    internal void RecursivePave5Sided(IwFlowTransitionArea fta)
    {
        int maxEdgeSize = 0;
        int minEdgeSize = 99999999;
        int totalMeshEdgesOnBoundary = 0;
        IwPolyEdge firstEdge = null;
        foreach (IwBoundaryEdge be in fta.BoundaryEdges)
        {
            int posSize = be.EdgesOfBoundary.Size;
            if (be.EdgesOfBoundary.Size != 0)
            {
                IwPolyEdge currentEdge = be.EdgesOfBoundary.FirstElement;
                // firstEdge is the first edge of the first non-empty side. A face is added only
                // while the area has none, so repeated calls do not re-add the starting face.
                firstEdge ??= currentEdge;

                if (fta.FacesInArea.Count == 0 && posSize > 0)
                {
                    fta.AddFace(currentEdge.PolyFace);
                }
            }
            totalMeshEdgesOnBoundary += posSize;
        }

        if (totalMeshEdgesOnBoundary < 6)
        {
            return;
        }

        if (totalMeshEdgesOnBoundary == 6)
        {
            MakeStarInSixSided(fta, firstEdge);
            return;
        }

        if (totalMeshEdgesOnBoundary == 8)
        {
            MakeStarInEightSided(fta, firstEdge);
            return;
        }

        // With seven or nine edges and no side longer than two, sides with a single edge are split
        // until the total reaches ten. For example, sizes 2,2,1,1,1 split three sides and reach 10
        // = five sides of two edges each.
        if (totalMeshEdgesOnBoundary < 10)
        {
            bool shortStar = false;
            foreach (IwBoundaryEdge be in fta.BoundaryEdges)
            {
                if (be.EdgesOfBoundary.Size > 2)
                {
                    shortStar = true;
                }
            }
            if (!shortStar)
            {
                foreach (IwBoundaryEdge be in fta.BoundaryEdges)
                {
                    if (be.EdgesOfBoundary.Size == 1)
                    {
                        SplitEdgeInBoundaryEdge(fta, be, 0);
                        // The local total is incremented by hand because SplitEdge inserts exactly
                        // one new edge into the side's list when it finds the original edge there.
                        totalMeshEdgesOnBoundary++;
                    }
                    if (totalMeshEdgesOnBoundary == 10)
                    {
                        break;
                    }
                }
            }
        }

        // Sizes and scores are collected only now, so that they reflect any splits made just
        // above.
        IwTArray<double> paveQuality = new IwTArray<double>();
        IwTArray<int> areaEdgesCount = new IwTArray<int>();
        foreach (IwBoundaryEdge be in fta.BoundaryEdges)
        {
            int posSize = be.EdgesOfBoundary.Size;
            areaEdgesCount.Add(posSize);
            paveQuality.Add(ComputePaveQualityScore(fta, fta.FindBoundaryEdgeIndex(be)));
            maxEdgeSize = Math.Max(maxEdgeSize, posSize);
            minEdgeSize = Math.Min(minEdgeSize, posSize);
        }

        if (minEdgeSize == 2 && maxEdgeSize == 2)
        {
            // Five sides of two edges each form a ten-edged hole, which is closed with a star.
            MakeStarInTenSided(fta, fta.BoundaryEdges[0].EdgesOfBoundary[1]);
            return;
        }

        int paveIndex = -1;
        double paveScoreMin = 1.7976931348623158e+307;
        // Make a transistion diamond if possibe first
        for (int i = 0; i < areaEdgesCount.Size; i++)
        {
            int previousEdgeSize = areaEdgesCount.GetWithWrapAround(i - 1);
            int nextEdgeSize = areaEdgesCount.GetWithWrapAround(i + 1);
            if (previousEdgeSize != 2 && nextEdgeSize != 2 && paveQuality[i] < paveScoreMin)
            {
                paveIndex = i;
                paveScoreMin = paveQuality[i];
            }
        }

        // Make transition triangles after transistion diamonds
        if (paveIndex == -1 && minEdgeSize == 2) // If no boundary of edge size 1 and Edge1 == Edge2 == 2
        {
            paveScoreMin = 1.7976931348623158e+307;
            for (int i = 0; i < areaEdgesCount.Size; i++)
            {
                if (paveQuality[i] < paveScoreMin)
                {
                    int previousEdgeSize = areaEdgesCount.GetWithWrapAround(i - 1);
                    int nextEdgeSize = areaEdgesCount.GetWithWrapAround(i + 1);
                    if (previousEdgeSize > 2 || nextEdgeSize > 2)
                    {
                        paveIndex = i;
                        paveScoreMin = paveQuality[i];
                    }
                }
            }
            if (paveIndex != -1)
            {
                IwBoundaryEdge previousBedge = fta.BoundaryEdges.GetWithWrapAround(paveIndex - 1);
                IwBoundaryEdge nextBedge = fta.BoundaryEdges.GetWithWrapAround(paveIndex + 1);
                IwBoundaryEdge edgeToSplit = null;
                if (previousBedge.EdgesOfBoundary.Size == 2 && previousBedge.HasAllAdjacent4Sided())
                {
                    // Split this one
                    edgeToSplit = previousBedge;
                }
                if (edgeToSplit == null && nextBedge.EdgesOfBoundary.Size == 2 && nextBedge.HasAllAdjacent4Sided())
                {
                    edgeToSplit = nextBedge;
                }
                if (edgeToSplit != null)
                {
                    int splitIndex = 0;
                    // Of the two edges, the longer one is split; index 1 is used when the last
                    // edge is longer.
                    if (edgeToSplit.EdgesOfBoundary.LastElement.Length() > edgeToSplit.EdgesOfBoundary.FirstElement.Length())
                    {
                        splitIndex = 1;
                    }
                    
                    SplitEdgeInBoundaryEdge(fta, edgeToSplit, splitIndex);
                }
                else
                {
                    // Can't do this so repave the largest edge instead
                    paveIndex = -1;
                }
            }
        }

        // If no transitions left at all, just pave the shortest non-empty edge
        if (paveIndex == -1)
        {
            // Scans the sides in order and keeps a non-empty side. A later side replaces the
            // current pick only when it is both shorter and lower-scoring. With sizes [3,2] and
            // scores [10,20], side 0 is kept.
            double paveScoreMin2 = 1.7976931348623158e+307;
            int minPaveSize = 99999999;
            for (int i = 0; i < areaEdgesCount.Size; i++)
            {
                if (areaEdgesCount[i] < minPaveSize && areaEdgesCount[i] > 0 && paveQuality[i] < paveScoreMin2)
                {
                    minPaveSize = areaEdgesCount[i];
                    paveScoreMin2 = paveQuality[i];
                    paveIndex = i;
                }
            }
        }

        // The assertion does not stop execution, so the method still returns without paving.
        if (paveIndex == -1)
        {
            IwAssert.Fails("Unable to Pave any Boundaries");
            return;
        }
        PaveOneBoundaryEdge(fta, paveIndex);
        RecursivePave5Sided(fta);
    }

    /// <summary>
    /// Three-sided variant of the paver. The first side must hold at least one edge, since it is
    /// read without a check. Recursion continues only while a side is chosen; there is no further
    /// fallback.
    /// </summary>
    internal void RecursivePave3Sided(IwFlowTransitionArea fta)
    {
        int maxEdgeSize = 0;
        int minEdgeSize = 99999999;
        int totalMeshEdgesOnBoundary = 0;

        IwPolyEdge firstEdge = fta.BoundaryEdges.FirstElement.EdgesOfBoundary.FirstElement; // First size of boundary
        fta.AddFace(firstEdge.PolyFace);

        foreach (IwBoundaryEdge be in fta.BoundaryEdges)
        {
            int posSize = be.EdgesOfBoundary.Size;
            totalMeshEdgesOnBoundary += posSize;
        }

        // Fewer than six edges in total leaves the hole as it is.
        if (totalMeshEdgesOnBoundary < 6)
        {
            return;
        }

        IwTArray<double> paveQuality = new IwTArray<double>();
        IwTArray<int> areaEdgesCount = new IwTArray<int>();

        foreach (IwBoundaryEdge be in fta.BoundaryEdges)
        {
            int posSize = be.EdgesOfBoundary.Size;
            areaEdgesCount.Add(posSize);
            paveQuality.Add(ComputePaveQualityScore(fta, fta.FindBoundaryEdgeIndex(be)));
            maxEdgeSize = Math.Max(maxEdgeSize, posSize);
            minEdgeSize = Math.Min(minEdgeSize, posSize);
        }

        if (minEdgeSize == 2 && maxEdgeSize == 2)
        {
            // Three sides of two edges each form a six-edged hole, closed with a six-sided star.
            MakeStarInSixSided(fta, fta.BoundaryEdges[0].EdgesOfBoundary[1]); 
            return;
        }

        int paveIndex = -1;
        double paveScoreMin = 1.7976931348623158e+307;
        // Make a transistion diamond if possibe first
        for (int i = 0; i < areaEdgesCount.Size; i++)
        {
            int previousEdgeSize = areaEdgesCount.GetWithWrapAround(i - 1);
            int nextEdgeSize = areaEdgesCount.GetWithWrapAround(i + 1);
            // Unlike the other pavers, a qualifying side here must also have the smallest edge
            // count.
            if (previousEdgeSize != 2 && nextEdgeSize != 2 && paveQuality[i] < paveScoreMin && areaEdgesCount[i] == minEdgeSize)
            {
                paveIndex = i;
                paveScoreMin = paveQuality[i];
            }
        }

        // Make transition triangles after transistion diamonds
        if (paveIndex == -1 && minEdgeSize == 2) // If no boundary of edge size 1 and Edge1 == Edge2 == 2
        {
            paveScoreMin = 1.7976931348623158e+307;
            for (int i = 0; i < areaEdgesCount.Size; i++)
            {
                if (paveQuality[i] < paveScoreMin)
                {
                    int previousEdgeSize = areaEdgesCount.GetWithWrapAround(i - 1);
                    int nextEdgeSize = areaEdgesCount.GetWithWrapAround(i + 1);
                    if (previousEdgeSize > 2 || nextEdgeSize > 2)
                    {
                        paveIndex = i;
                        paveScoreMin = paveQuality[i];
                    }
                }
            }
            if (paveIndex != -1)
            {
                IwBoundaryEdge previousBedge = fta.BoundaryEdges.GetWithWrapAround(paveIndex - 1);
                IwBoundaryEdge nextBedge = fta.BoundaryEdges.GetWithWrapAround(paveIndex + 1);
                IwBoundaryEdge edgeToSplit = null;
                // Splits the previous neighbour if it has two edges, otherwise the next one. There
                // is no four-sided-faces check here, and when neither neighbour has two edges only
                // the assertion fires; the chosen side is still paved.
                if (previousBedge.EdgesOfBoundary.Size == 2)
                {
                    // Split this one
                    edgeToSplit = previousBedge;
                }
                else if (nextBedge.EdgesOfBoundary.Size == 2)
                {
                    edgeToSplit = nextBedge;
                }

                if (edgeToSplit != null)
                {
                    int splitIndex = 0;
                    if (edgeToSplit.EdgesOfBoundary.LastElement.Length() > edgeToSplit.EdgesOfBoundary.FirstElement.Length())
                    {
                        splitIndex = 1;
                    }
                    SplitEdgeInBoundaryEdge(fta, edgeToSplit, splitIndex);
                }
                else
                {
                    IwAssert.Fails();
                }
            }
        }

        if (paveIndex >= 0)
        {
            PaveOneBoundaryEdge(fta, paveIndex);
            RecursivePave3Sided(fta);
        }
    }

    /// <summary>
    /// edgeIndex must be a valid position in the side's list. The side is passed on so that the new
    /// half-edge is inserted right after the original one.
    /// </summary>
    internal void SplitEdgeInBoundaryEdge(IwFlowTransitionArea fta, IwBoundaryEdge be, int edgeIndex)
    {
        IwPolyEdge edgeToSplit = be.EdgesOfBoundary[edgeIndex];
        SplitEdge(edgeToSplit, fta, be);
    }

    /// <summary>
    /// Steps along the mesh from a start point in a direction for the desired length
    /// </summary>
    internal IwVector3d StepAlongMeshInDirection(IwVector3d startPoint, IwVector3d directionOfStep, double desiredLength)
    {
        // The largest double is used as the maximum step change, so that limit never applies.
        double maximumStepChange = 1.7976931348623158e+307;

        IwStepAlongMesh steppingAlongMesh =
            new IwStepAlongMesh(Mesh, startPoint, directionOfStep * desiredLength, maximumStepChange, desiredLength, desiredLength / 3);
        // MakeStep is called at most ten times. The last point reached is returned even if
        // stepping has not finished, so the result can fall short of desiredLength.
        for (int i = 0; i < 10; i++)// Just to avoid potential hang
        {
            steppingAlongMesh.MakeStep(0.2);
            if (steppingAlongMesh.m_doneStepping)
            {
                break;
            }
        }
        return steppingAlongMesh.m_steppedPoints.LastElement;
    }

    internal IwTArray<IwVector3d> ComputeNewPavingPoints(IwFlowTransitionArea fta, int boundaryEdgeToPave)
    {
        // Produces Size + 1 points for a side: the start of the edge before the side, one new
        // point for each interior vertex, and the end of the edge after the side. Returns null
        // when either end edge of the side has been disposed.
        IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
        IwBoundaryEdge be = fta.BoundaryEdges[boundaryEdgeToPave];
        // If the end edges of a boundary edge no longer exist, no need to pave
        if(be.EdgesOfBoundary.FirstElement.IsDisposed || be.EdgesOfBoundary.LastElement.IsDisposed)
        {
            return null;
        }

        IwPolyEdge edgeStart = be.EdgesOfBoundary.FirstElement.CWPolyEdge;
        IwPolyEdge edgeEnd = be.EdgesOfBoundary.LastElement.CCWPolyEdge;
        points.Add(edgeStart.StartPoint);
        double startLength = edgeStart.Length();
        // The row height is interpolated from the length of the edge before the side toward the
        // length of the edge after it.
        double incrementaLength = (edgeEnd.Length() - startLength)/be.EdgesOfBoundary.Size;

        for (int i = 1; i < be.EdgesOfBoundary.Size; i++)
        {
            IwPolyEdge nextBoundaryEdge = be.EdgesOfBoundary[i];
            IwVector3d directionOfStep = fta.ComputeUnpavedEdgeOptimalDirection(nextBoundaryEdge);

            // Just try desired length
            double desiredLength = startLength + incrementaLength * (i + 1);
            IwVector3d newPoint = nextBoundaryEdge.StartPoint + desiredLength * directionOfStep;

            IwVector3d n1 = IwVector3d.Zero;
            // Only the normal is kept from this call; the returned point is discarded.
            DropPointFindNormal(nextBoundaryEdge.StartPoint, out n1);
            IwVector3d n2 = IwVector3d.Zero;
            newPoint = DropPointFindNormal(newPoint, out n2); 
            double dProd = n2.AngleBetweenInDegrees(n1);
            double newPointLength = newPoint.DistanceBetween(nextBoundaryEdge.StartPoint);

            // A straight offset is rejected when the dropped point's normal turns more than 45
            // degrees from the start's normal, or its distance misses the desired length by more
            // than 20 percent. The point is then stepped along the mesh in the direction of the
            // dropped point instead.
            if (dProd > 45 || newPointLength < desiredLength * .8 || newPointLength > desiredLength * 1.2)
            {
                IwVector3d delta1 = newPoint - nextBoundaryEdge.StartPoint;
                // The length check keeps Unitize from being called on a zero vector; in that case
                // the dropped point is kept.
                if (delta1.LengthSquared() > 1e-24)
                {
                    delta1.Unitize();
                    newPoint = StepAlongMeshInDirection(nextBoundaryEdge.StartPoint, delta1, desiredLength);
                }
            }
            points.Add(newPoint);
        }

        points.Add(edgeEnd.EndPoint);
        return points;
    }

    /// <summary>
    /// Lower scores are paved first. An empty or unpavable side returns the largest double, and a
    /// single-edge side returns 0. Otherwise the score is the edge count, plus twice each edge's
    /// deviation from QuadSize as a ratio of at least 1, plus 100 for every earlier paving of this
    /// side.
    /// </summary>
    internal double ComputePaveQualityScore(IwFlowTransitionArea fta, int boundaryEdgeToPave)
    {
        IwBoundaryEdge be = fta.BoundaryEdges[boundaryEdgeToPave];
        if (be.EdgesOfBoundary.Size == 0)
        {
            return 1.7976931348623158e+307;
        }
        if (be.EdgesOfBoundary.Size == 1)
        {
            return 0;
        }

        IwTArray<IwVector3d> points = ComputeNewPavingPoints(fta, boundaryEdgeToPave);
        if (points == null)
        {
            return 1.7976931348623158e+307;
        }
        double dScore = be.EdgesOfBoundary.Size;
        for (int n = 0; n < be.EdgesOfBoundary.Size; n++)
        {
            double existingLength = be.EdgesOfBoundary[n].Length();

            double qualityMetric = existingLength / QuadSize;
            // The ratio is inverted when below 1, so that edges too short and edges too long are
            // penalised alike. With QuadSize 1 and lengths 1 and 2, the score is 2 + 0 + 2 = 4,
            // and 104 if the side was already paved once.
            if (qualityMetric < 1)
            {
                qualityMetric = 1.0 / qualityMetric;
            }
            dScore += (qualityMetric - 1) * 2;
        }
        return dScore + 100 * be.PavingLevel;
    }

    internal IwVector3d ComputeEdgeMidpointNormal(IwPolyEdge edgeToSplit)
    {
        // Both vertex normals are summed and then unitized. Opposite normals cancel, and the
        // result stays a zero vector.
        IwVector3d startNormal = edgeToSplit.StartVertex.ComputeAverageNormal(true);
        IwVector3d endNormal = edgeToSplit.EndVertex.ComputeAverageNormal(true);
        IwVector3d unitNormal = startNormal + endNormal;
        unitNormal.UnitizeIfNonZero();
        return unitNormal;
    }

    internal void SplitEdge(IwPolyEdge edgeToSplit, IwFlowTransitionArea fta, IwBoundaryEdge be)
    {
        // The midpoint is projected back onto the surface along the averaged edge normal before
        // the vertex is inserted.
        IwVector3d midpoint = edgeToSplit.Evaluate(0.5);
        midpoint = DropPointWithNormal(midpoint, ComputeEdgeMidpointNormal(edgeToSplit));

        IwPolyEdge edgeToAdd;
        IwPolyVertex vertexAdded;
        OrigPoly.MakeVertexSplitPolyEdge(edgeToSplit, midpoint, out edgeToAdd, out vertexAdded);
        if (be != null)
        {
            // The new half is inserted right after the original, so the side's list stays in
            // order. An edge not found in the list is silently left out.
            if (be.EdgesOfBoundary.FindElement(edgeToSplit, out int foundAt))
            {
                be.EdgesOfBoundary.InsertAt(foundAt + 1, edgeToAdd);
            }
            // Unable to add this edge to be - OK
        }
        IwPolyEdge radial = edgeToAdd.Radial;
        // When the face across the split also lies in the area, it has gained a vertex. The edge
        // two steps around from radialPrevious is split too, and the two new vertices are joined,
        // dividing that face into two. The extra face is added to the area.
        if (radial != null && fta.FacesInArea.Contains(radial.PolyFace))
        {
            IwPolyEdge radialPrevious = radial.CCWPolyEdge;
            IwPolyEdge splitAgainEdge = radialPrevious.CCWPolyEdge.CCWPolyEdge;
            midpoint = splitAgainEdge.Evaluate(0.5);
            midpoint = DropPointWithNormal(midpoint, ComputeEdgeMidpointNormal(splitAgainEdge));
            IwPolyEdge edgeToAdd2;
            IwPolyFace faceAdded;

            OrigPoly.MakeVertexSplitPolyEdge(splitAgainEdge, midpoint, out edgeToAdd2, out vertexAdded);
            radialPrevious.PolyFace.MakeManifoldEdge(radialPrevious, edgeToAdd2, false, out IwPolyEdge dummyPe, out IwPolyLoop dummyPl, out faceAdded, false);
            fta.AddFace(faceAdded);
        }
    }

    /// <summary>
    /// Builds one row of faces along a side. The side's own edge list then becomes the row's inner
    /// edges, so the next paving call works one row further in.
    /// </summary>
    internal void PaveOneBoundaryEdge(IwFlowTransitionArea fta, int boundaryEdgeToPave)
    {
        IwBoundaryEdge boundaryEdgeToPaveBe = fta.BoundaryEdges[boundaryEdgeToPave];
        // Each paving adds 100 to the side's future score, which steers later calls toward other
        // sides.
        boundaryEdgeToPaveBe.PavingLevel = boundaryEdgeToPaveBe.PavingLevel + 1;
        IwBoundaryEdge BumpOneBe = fta.BoundaryEdges.GetWithWrapAround(boundaryEdgeToPave - 1);
        IwBoundaryEdge BumpTwoBe = fta.BoundaryEdges.GetWithWrapAround(boundaryEdgeToPave + 1);

        // The neighbouring sides lose the edge touching this side, because the end faces of the
        // new row take over those corner edges. An empty neighbour passes the trim on to the side
        // two steps away.
        if (BumpOneBe.EdgesOfBoundary.Size > 0)
        {
            BumpOneBe.EdgesOfBoundary.RemoveLast();
        }
        else
        {
            BumpOneBe = fta.BoundaryEdges.GetWithWrapAround(boundaryEdgeToPave - 2);
            if (BumpOneBe.EdgesOfBoundary.Size > 0)
            {
                BumpOneBe.EdgesOfBoundary.RemoveLast();
            }
        }
        if (BumpTwoBe.EdgesOfBoundary.Size > 0)
        {
            BumpTwoBe.EdgesOfBoundary.RemoveFirst();
        }
        else
        {
            BumpTwoBe = fta.BoundaryEdges.GetWithWrapAround(boundaryEdgeToPave + 2);
            if (BumpTwoBe.EdgesOfBoundary.Size > 0)
            {
                BumpTwoBe.EdgesOfBoundary.RemoveFirst();
            }
        }

        IwTArray<IwPolyEdge> newBoundariesArray = new IwTArray<IwPolyEdge>();
        IwTArray<IwVector3d> newPavingPoints = ComputeNewPavingPoints(fta, boundaryEdgeToPave);
        // If unable to compute any paved boundary points for this edge due to a piving on a smaller boundary edge, 
        // just return - this boundary edge is paved
        if (newPavingPoints == null)
        {
            return;
        }
        // Start and end point do not need to build any faces above
        newPavingPoints.RemoveFirst();
        newPavingPoints.RemoveLast();

        // Every boundary edge except the last gets a new vertex at its paving point, joined by two
        // edges that cut a new face off along the boundary. The last edge is closed separately,
        // because its far corner already exists.
        for (int n = 0; n < boundaryEdgeToPaveBe.EdgesOfBoundary.Size - 1; n++)
        {
            IwPolyEdge existingBoundaryEdge = boundaryEdgeToPaveBe.EdgesOfBoundary[n];
            IwVector3d pointToAdd = newPavingPoints[n];
            existingBoundaryEdge.PolyFace.MakeSingleVertexLoop(pointToAdd, existingBoundaryEdge.Tolerance, out IwPolyVertex svAdded, out IwPolyEdge dummyPolyEdge, out IwPolyLoop dummyPolyLoop);
            existingBoundaryEdge.PolyFace.MakeEdgeToSingleVertexLoop(existingBoundaryEdge.CCWPolyEdge, svAdded, out IwPolyEdge peSvAdded);
            existingBoundaryEdge.PolyFace.MakeManifoldEdge(peSvAdded, existingBoundaryEdge.CWPolyEdge, false, out IwPolyEdge newBoundaryEdge, out IwPolyLoop newBoundaryLoop, out IwPolyFace newPolyFace, false);

            if (newPolyFace != null)
            {
                fta.AddFace(newPolyFace);
            }
            else
            {
                IwAssert.Fails();
            }

            bool needEdgeSplit = false;
            // An inner edge longer than MaximumQuadEdgeLength is split through its radial. No side
            // list is passed to that split, and both halves are recorded by hand below.
            if (newBoundaryEdge.Length() > MaximumQuadEdgeLength)
            {
                SplitEdge(newBoundaryEdge.Radial, fta, null);
                needEdgeSplit = true;
            }

            // Two steps CCW from the existing boundary edge, then across to its radial, lands on
            // the new row's inner edge as seen from the unpaved face.
            newBoundariesArray.Add(existingBoundaryEdge.CCWPolyEdge.CCWPolyEdge.Radial);
            if (needEdgeSplit)
            {
                newBoundariesArray.Add(existingBoundaryEdge.CCWPolyEdge.CCWPolyEdge.Radial.CCWPolyEdge);
            }
        }
        IwPolyEdge lastRealPolyEdge = boundaryEdgeToPaveBe.EdgesOfBoundary.LastElement;
        lastRealPolyEdge.PolyFace.MakeManifoldEdge(
            lastRealPolyEdge.CCWPolyEdge.CCWPolyEdge, lastRealPolyEdge.CWPolyEdge, false, out IwPolyEdge newRealEdge, out IwPolyLoop newRealLoop, out IwPolyFace newRealPolyFace, false);
        fta.AddFace(newRealPolyFace);

        bool needLastEdgeSplit = false;
        if (newRealEdge.Length() > MaximumQuadEdgeLength)
        {
            SplitEdge(newRealEdge.Radial, fta, null);
            needLastEdgeSplit = true;
        }

        newBoundariesArray.Add(lastRealPolyEdge.CCWPolyEdge.CCWPolyEdge.Radial);
        if (needLastEdgeSplit)
        {
            newBoundariesArray.Add(lastRealPolyEdge.CCWPolyEdge.CCWPolyEdge.Radial.CCWPolyEdge);
        }

        // Try to make triangle connection longer sides match quad side - 
        for (int i = 0; i < 5; i++)
        {
            for (int n = 1; n < newBoundariesArray.Size; n++)
            {
                IwPolyEdge p1 = newBoundariesArray[n - 1];
                IwPolyEdge p2 = newBoundariesArray[n];
                double L1 = p1.Length();
                double L2 = p2.Length();
                if (L1 > L2 * 1.2)
                {
                    // Move point towards line with p1-p2 to divide lines roughly equally
                    double s1 = ((L1 + L2) / 2) / L1;
                    IwVector3d a2 = p1.Evaluate(s1);
                    IwVector3d n2 = p2.StartVertex.ComputeAverageNormal(true);
                    a2 = DropPointWithNormal(a2, n2);
                    IwVector3d a3 = (a2 + p2.StartPoint) / 2;
                    a3 = DropPointWithNormal(a3, n2);
                    p2.StartVertex.Point = a3;
                }
                if (L2 > L1 * 1.2)
                {
                    double avL = (L1 + L2) / 2;
                    // For example, with L1 = 1 and L2 = 3, avL = 2 and s = 1/3, so the target lies
                    // 1 unit along p2. The vertex moves halfway there.
                    double s = 1.0 - avL / L2;
                    IwVector3d a22 = p2.Evaluate(s);
                    IwVector3d n22 = p2.StartVertex.ComputeAverageNormal(true);
                    a22 = DropPointWithNormal(a22, n22);
                    IwVector3d a33 = (a22 + p2.StartPoint) / 2;
                    a33 = DropPointWithNormal(a33, n22);
                    p2.StartVertex.Point = a33;
                }
            }
        }
        
        // The side's old edges are replaced by the inner edges collected above, in order.
        boundaryEdgeToPaveBe.EdgesOfBoundary.ReSet();
        boundaryEdgeToPaveBe.EdgesOfBoundary.Append(newBoundariesArray);
    }
        
    // We have a skinny tri
    internal void SplitSkinnyQuadFace(IwPolyFace face, IwFlowTransitionArea fta)
    {
        // Use first edge as base case - could be improved later
        IwPolyEdge pe0 = face.GetPolyEdges()[0];
        // l1 and l2 are the two diagonals of the face, measured from pe0's start and from the next
        // edge's start. A face is cut only when one diagonal is under half the other, anchored at
        // pe0 or at its CCW neighbour. Faces with comparable diagonals are left unchanged.
        IwVector3d v0 = pe0.StartPoint;
        double l1 = v0.DistanceBetween(pe0.CCWPolyEdge.EndPoint);
        IwVector3d v1 = pe0.CCWPolyEdge.StartPoint;
        double l2 = v1.DistanceBetween(pe0.CCWPolyEdge.CCWPolyEdge.EndPoint);
        if (l1 < l2 / 2)
        {
            pe0.PolyFace.MakeManifoldEdge(pe0, pe0.CCWPolyEdge.CCWPolyEdge, false, out IwPolyEdge edgeAdded, out IwPolyLoop newPolyLoop, out IwPolyFace newPolyFace, false);
            fta.AddFace(newPolyFace);
        }
        else if (l2 < l1 / 2)
        {
            pe0.PolyFace.MakeManifoldEdge(pe0.CCWPolyEdge, pe0.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge, false, out IwPolyEdge edgeAdded1, out IwPolyLoop newPolyLoop2, out IwPolyFace newPolyFace2, false);
            fta.AddFace(newPolyFace2);
        }
    }

    internal void MakeStarInEightSided(IwFlowTransitionArea fta, IwPolyEdge middleOfSide1)
    {
        // edge2, edge3 and edge4 lie two CCW steps apart, so on a face with two edges per side
        // each starts at the middle of a side.
        IwPolyEdge edge2 = middleOfSide1.CCWPolyEdge.CCWPolyEdge;
        IwPolyEdge edge3 = edge2.CCWPolyEdge.CCWPolyEdge;
        IwPolyEdge edge4 = edge3.CCWPolyEdge.CCWPolyEdge;
        IwPolyFace face = middleOfSide1.PolyFace;
        // The centre is averaged from only three side midpoints, and the normal from their three
        // vertices, before being projected onto the surface.
        IwVector3d midPoint = middleOfSide1.StartPoint + edge2.StartPoint + edge3.StartPoint;
        midPoint /= 3;
        IwVector3d normal = middleOfSide1.StartVertex.ComputeAverageNormal(true) + edge2.StartVertex.ComputeAverageNormal(true) +
                            edge3.StartVertex.ComputeAverageNormal(true);
        normal.UnitizeIfNonZero();
        midPoint = DropPointWithNormal(midPoint, normal);

        // A centre vertex is added and joined to middleOfSide1. Three more cuts, at edge2, edge3
        // and edge4, split the face into the original face plus three new faces around the centre.
        face.MakeSingleVertexLoop(midPoint, middleOfSide1.Tolerance, out IwPolyVertex vertexAdded, out IwPolyEdge dummyEdge, out IwPolyLoop dummyLoop);
        face.MakeEdgeToSingleVertexLoop(middleOfSide1, vertexAdded, out IwPolyEdge peAdded);
        face.MakeManifoldEdge(edge2, edge2.CWPolyEdge.CWPolyEdge.CWPolyEdge, false, out IwPolyEdge addedEdge, out IwPolyLoop newPolyLoop, out IwPolyFace addedFace, false);
        if (addedFace != null)
        {
            fta.AddFace(addedFace);
        }
        else
        {
            // The first two failures stop the star, leaving a partly split face. A third failure
            // only asserts.
            IwAssert.Fails();
            return;
        }
        edge3.PolyFace.MakeManifoldEdge(edge3, edge3.CWPolyEdge.CWPolyEdge.CWPolyEdge, false, out IwPolyEdge addedEdge1, out IwPolyLoop newPolyLoop1, out IwPolyFace addedFace1, false);
        if (addedFace1 != null)
        {
            fta.AddFace(addedFace1);
        }
        else
        {
            IwAssert.Fails();
            return;
        }
        edge4.PolyFace.MakeManifoldEdge(edge4, edge4.CWPolyEdge.CWPolyEdge.CWPolyEdge, false, out IwPolyEdge addedEdge2, out IwPolyLoop newPolyLoop2, out IwPolyFace addedFace2, false);
        if (addedFace2 != null)
        {
            fta.AddFace(addedFace2);
        }
        else
        {
            IwAssert.Fails();
        }
    }
}
