using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Mesh;

namespace Teltazo.SolidsSharp.ApplicationsNew;

partial class IwQuadWrapOptimizer: IwAObject
{   
    /// <summary>
    /// Checks count consistency across every transition area: each sub edge must hold at least one
    /// poly edge and no more poly edges than its NewEdgeCount, and the sub edge counts of a
    /// boundary edge must add up to that boundary edge's NewEdgeCount. The first failure asserts
    /// and ends the whole check, so later mismatches go unreported.
    /// </summary>
    internal void ValidateCounts()
    {
        foreach (IwFlowTransitionArea fta in TransitionAreas)
        {
            foreach (IwBoundaryEdge boundaryEdge in fta.BoundaryEdges)
            {
                int sum = 0;
                foreach (IwSubBoundaryEdge subEdge in boundaryEdge.SubEdges)
                {
                    if (subEdge.PolyEdges.Size == 0)
                    {
                        IwAssert.Fails("Number of PolyEdges = 0 - ValidateCounts");
                        return;
                    }
                    // A sub edge can only be split to gain edges, never merged, so a target below
                    // the current poly edge count cannot be reached.
                    if (subEdge.PolyEdges.Size > subEdge.NewEdgeCount)
                    {
                        IwAssert.Fails("Number of PolyEdges > NewEdgeCount - ValidateCounts");                        
                        return;
                    }
                    sum += subEdge.NewEdgeCount;                    
                }
                // Example: sub edges with targets 2, 3 and 1 require the boundary edge target to
                // be 6.
                if (sum != boundaryEdge.NewEdgeCount)
                {
                    IwAssert.Fails("New Edge Count Mismatch in CheckNewCounts");
                    return;
                }
            }
        }
    }

    /* 
        Assumptions:
            Each of the boundary edges has either been synchronized with its opposite or connected, or is the only one
        between the faces

        Steps:
            (1) Splitting One Too Few Times - This is easy - just insert the point into the orig polybrep and keep track where it is in sub-divided    
            itself - similar to strings but a bit more complex because we need to update teh string as we've moved it lower    
        This is an iterative process - we need to look at all the edges in the boundary sets - since we're going to keep them parallel, we can
        basicallly rezone most of them to keep it at 1:1 ratios.
    */      
    internal void RetileSingleFTAWithNewCounts(IwFlowTransitionArea fta)
    {
        //Originaly Boundary Sequence = B0, B1, B2, B3 - Ccw Loop
        //B0 is horizontal - left to right
        //B1 is vertical - botom to top
        //B3 is vertical - top to bottom
        //B2 is horizonal - right to left
        //B0 Edgecount, Subedge Edgecounts already computed, New Edgecount already computed.        

        ValidateCounts();
        
        // Only four-sided areas are retiled; every other area keeps its edges unchanged.
        if (!fta.IsFourSided())
        {
            return;
        }
        
        // The boundary and sub edges are rebuilt before counting so that PolyEdges reflect splits
        // already made while retiling neighbouring areas.
        fta.UpdateCCWBoundaryEdges();
        fta.UpdateSubEdgesOfFTA();

        ValidateCounts();

        
        // Repeats the sum rule from ValidateCounts on this area only, but asserts without
        // returning, so every failing boundary edge is reported.
        foreach (IwBoundaryEdge boundaryEdge in fta.BoundaryEdges)
        {
            int newEdgeCount = boundaryEdge.NewEdgeCount;
            int sumOfSubEdgeNewCounts = 0;
            foreach (IwSubBoundaryEdge subBoundaryEdge in boundaryEdge.SubEdges)
            {
                sumOfSubEdgeNewCounts += subBoundaryEdge.NewEdgeCount;
            }
            if (sumOfSubEdgeNewCounts != newEdgeCount)
            {
                IwAssert.Fails();
            }
        }

        foreach (IwBoundaryEdge boundaryEdge in fta.BoundaryEdges)
        {
            foreach (IwSubBoundaryEdge subBoundaryEdge in boundaryEdge.SubEdges)
            {
                // The target may never be below the current count, because the loop below can only
                // add edges.
                if (subBoundaryEdge.NewEdgeCount < subBoundaryEdge.PolyEdges.Size)
                {
                    IwAssert.Fails();
                }
                // Sub edges already at their target are left alone; the rest are split until the
                // counts match.
                if (subBoundaryEdge.NewEdgeCount != subBoundaryEdge.PolyEdges.Size)
                {
                    IwTArray<IwVector3d> polyLinePoints = new IwTArray<IwVector3d>();
                    if (subBoundaryEdge.PolyEdges.Size == 0)
                    {
                        IwAssert.Fails();
                    }
                    // The polyline runs through the start of the first edge and the end of every
                    // edge, so n edges give n+1 points.
                    IwPolyEdge firstedge = subBoundaryEdge.PolyEdges.FirstElement;
                    polyLinePoints.Add(firstedge.StartPoint);
                    foreach (IwPolyEdge edge in subBoundaryEdge.PolyEdges)
                    {
                        polyLinePoints.Add(edge.EndPoint);
                    }
                    int totalNewEdgeCount = subBoundaryEdge.NewEdgeCount;
                    IwTArray<IwVector3d> pointsForSplit = new IwTArray<IwVector3d>();
                    // Uniform parameter points i/n for i = 1..n-1. For example, a target of 4
                    // gives the parameters 0.25, 0.5 and 0.75. The splitting loop below does not
                    // use these points.
                    for (int i = 1; i < totalNewEdgeCount; i++)
                    {
                        IwVector3d insertPoint = IwGeometryUtilities.PolyLineEvaluate(i*1.0/totalNewEdgeCount, polyLinePoints);
                        pointsForSplit.Add(insertPoint);
                    }

                    // This misses one due to rounding - go with a simpler method - split biggest with midpoint
                    
                    IwTArray<IwPolyEdge> polyEdgesToWorkWith = new IwTArray<IwPolyEdge>(subBoundaryEdge.PolyEdges);

                    // Each pass halves the longest remaining edge at its midpoint, which adds
                    // exactly one edge. The loop therefore stops when the size reaches the target.
                    // Because the entry check guarantees the size was below the target, the
                    // overshoot branch is only a guard.
                    while(true)
                    {
                        double biggestLength = 0.0;                        
                        int biggestLengthIndex = -1;
                        // The comparison is strict, so zero-length edges are never chosen; if
                        // every edge has zero length no index is found and the loop asserts and
                        // stops.
                        for (int i = 0; i < polyEdgesToWorkWith.Size; i++)
                        {
                            double length = polyEdgesToWorkWith[i].Length();
                            if (length > biggestLength)
                            {
                                biggestLength = length;
                                biggestLengthIndex = i;
                            }
                        }
                        if (biggestLengthIndex == -1)
                        {
                            IwAssert.Fails();
                            break;
                        }
                        IwPolyEdge edgeToSplit = polyEdgesToWorkWith[biggestLengthIndex];
                        IwVector3d midPoint = edgeToSplit.Evaluate(0.5);
                        IwPolyVertex insertedVertex;
                        IwPolyEdge insertedPolyEdge;
                        // The split happens in OrigPoly, so the radial edge on the neighbouring
                        // area is also split. The local list has to be updated by hand to stay in
                        // order along the boundary.
                        OrigPoly.MakeVertexSplitPolyEdge(edgeToSplit, midPoint, out insertedPolyEdge, out insertedVertex);                        
                        // The new edge is inserted right after the edge it came from, which keeps
                        // the working list ordered along the boundary.
                        polyEdgesToWorkWith.InsertAt(biggestLengthIndex+1, insertedPolyEdge);
                        if (polyEdgesToWorkWith.Size == subBoundaryEdge.NewEdgeCount)
                        {
                            break;
                        }
                        if (polyEdgesToWorkWith.Size > subBoundaryEdge.NewEdgeCount)
                        {
                            IwAssert.Fails();
                            break;
                        }
                    }
                }
            }
        }

        // The boundary data is refreshed so that PolyEdges include the vertices just inserted.
        fta.UpdateCCWBoundaryEdges();
        fta.UpdateSubEdgesOfFTA();
        
    }

    /// <summary>
    /// First turns the poly edges of unmated sub edges into lamina edges, then retiles every area.
    /// Cutting the radial link first keeps a split on one side from also splitting the unrelated
    /// neighbour.
    /// </summary>
    internal void RetileFTAsWithNewCounts()
    {        
        /* 
            Connect edges which have no mate - it's faster to do it here to check the connections
            that to count each time we insert vertices into the threeSidedFacesPolyBrep
        */
        foreach (IwFlowTransitionArea tempFTA in TransitionAreas)
        {
            foreach (IwBoundaryEdge edge in tempFTA.BoundaryEdges)
            {
                foreach (IwSubBoundaryEdge subEdge in edge.SubEdges)
                {
                    // Mated sub edges keep their manifold link so that splits stay matched on both
                    // sides.
                    if (subEdge.MateSubEdge != null)
                    {
                        continue;
                    }
                    foreach (IwPolyEdge polyEdge in subEdge.PolyEdges)
                    {
                        if (polyEdge.IsManifold())
                        {
                            polyEdge.MakeLaminaAndSplitVertices();
                        }
                    }
                }
            }
        }
        // Retiling happens only after every unmated edge has been detached.
        foreach (IwFlowTransitionArea tempFTA in TransitionAreas)
        {
            RetileSingleFTAWithNewCounts(tempFTA);
        }
    }

    /// <summary>
    /// Asserts that every face of an area maps back to that area, and that every boundary poly edge
    /// resolves to the boundary edge that lists it.
    /// </summary>
    internal void ValidateFaceToAreaMap()
    {
        foreach (IwFlowTransitionArea fta in TransitionAreas)
        {
            foreach (IwPolyFace polyFace in fta.FacesInArea)
            {
                // The indexer throws if a face is missing from the map, so RefreshFaceToAreaMap
                // must run before this check.
                IwFlowTransitionArea checkfta = FaceToAreaMap[polyFace];
                if (fta != checkfta)
                {
                    IwAssert.Fails();
                }
            }

            foreach (IwBoundaryEdge boundaryEdge in fta.BoundaryEdges)
            {
                foreach (IwPolyEdge polyEdge in boundaryEdge.EdgesOfBoundary)
                {
                    if (GetBoundaryEdge(polyEdge) != boundaryEdge)
                    {
                        IwAssert.Fails();
                    }
                }
            }
        }        
    }

    /// <summary>
    /// Rebuilds the face to area map from scratch. When a face is listed by more than one area, the
    /// area iterated last wins. A repeat within the same area is skipped.
    /// </summary>
    internal void RefreshFaceToAreaMap()
    {
        FaceToAreaMap.Clear();
        foreach (IwFlowTransitionArea fta in TransitionAreas)
        {
            foreach (IwPolyFace polyFace in fta.FacesInArea)
            {
                if (FaceToAreaMap.ContainsKey(polyFace))
                {
                    if (FaceToAreaMap[polyFace] == fta)
                    {
                        continue;
                    }
                    else
                    {
                        FaceToAreaMap.Remove(polyFace);
                    }
                }
                FaceToAreaMap.Add(polyFace, fta);
            }
        }
    }



    /// <summary>
    /// Tests, and optionally applies, raising subEdgeToModify to newEdgeCount, following the change
    /// through the opposite boundary edge and on into the mates of its sub edges. The result is the
    /// smallest edge length after the change divided by QuadSize, or 0 when the change is rejected.
    /// A value of 0 is the signal that makes callers stop.
    /// </summary>
    internal void RecursiveComputeMergeWeight(
            ref double currentMinEdgeLengthAfterMerge, 
            IwSubBoundaryEdge subEdgeToModify,
            int newEdgeCount, 
            HashSet<IwSubBoundaryEdge> touchedSubEdges, 
            bool saveMinEdgeCounts
            )
    {
        // get boundary edge and new ec
        IwBoundaryEdge boundaryEdge = subEdgeToModify.BoundaryEdge;
        IwFlowTransitionArea fta = boundaryEdge.OwningFTA;
        
        // Example: a sub edge going from 2 to 5 gives a delta of 3, so a boundary edge at 10 goes
        // to 13.
        int deltaEC = newEdgeCount - subEdgeToModify.NewEdgeCount;
        int newEdgeCountOfBoundaryEdge = boundaryEdge.NewEdgeCount + deltaEC;
        // MinimumSpanWidth is the shorter span of the two opposite boundary edges, so this value
        // is the worst-case edge length on either side.
        double minEdgeLengthAfterChange = boundaryEdge.MinimumSpanWidth / newEdgeCountOfBoundaryEdge;
        // The change is rejected when edges would fall below a fifth of QuadSize. For example,
        // with a span of 10, a count of 13 and QuadSize 4, the length is about 0.77, which is
        // under the limit of 0.8.
        if (minEdgeLengthAfterChange < (QuadSize/5.0))
        {            
            // bust - leave it alone
            // we have to 'remove' it
            if (subEdgeToModify.MateSubEdge != null)
            {
                // A rejected sub edge is unmated on both sides, so it is never treated as
                // connected again. This happens even when the count is not saved.
                subEdgeToModify.MateSubEdge.MateSubEdge = null;
                subEdgeToModify.MateSubEdge = null;
            }
            
            currentMinEdgeLengthAfterMerge = 0.0;
            return;
        }
        
        // The running minimum is kept as a ratio to QuadSize, so callers can compare weights
        // across chains.
        currentMinEdgeLengthAfterMerge = Math.Min(currentMinEdgeLengthAfterMerge, minEdgeLengthAfterChange / QuadSize);        

        // NOW the mate
        IwTArray<int> mateEdgeCounts = new IwTArray<int>();
        IwBoundaryEdge mateBoundaryEdge = boundaryEdge.OppositeBoundaryEdge;
        if (mateBoundaryEdge == null)
        {
            currentMinEdgeLengthAfterMerge = 0.0;
            return;
        }
       
        // The opposite boundary edge must take the same new total; this call splits that total
        // among its sub edges into mateEdgeCounts.
        IwStatus status = mateBoundaryEdge.ComputeTennativeNewSubEdgeCounts(newEdgeCountOfBoundaryEdge, mateEdgeCounts);
        if (status != IwStatus.Success)
        {
            currentMinEdgeLengthAfterMerge = 0.0;
            return;
        }

        // Check for cycling
        foreach (var mateSubEdge in mateBoundaryEdge.SubEdges)
        {
            if (touchedSubEdges.Contains(mateSubEdge))
            {
                currentMinEdgeLengthAfterMerge = 0;
                return;
            }
        }

        // Counts are written only on the applying pass; the weighing pass changes nothing except
        // the unmating above.
        if (saveMinEdgeCounts)
        {
            subEdgeToModify.NewEdgeCount = newEdgeCount;
            boundaryEdge.NewEdgeCount = newEdgeCountOfBoundaryEdge;
            mateBoundaryEdge.NewEdgeCount = newEdgeCountOfBoundaryEdge;
            int mateEdgeCountSubIndex = 0;
            foreach (var mateSubEdge in mateBoundaryEdge.SubEdges)
            {
                // mateEdgeCounts is read in the same order as mateBoundaryEdge.SubEdges and must
                // have one entry per sub edge.
                int whichNewEdgeCount = mateEdgeCounts[mateEdgeCountSubIndex++];
                mateSubEdge.NewEdgeCount = whichNewEdgeCount;
            }
            ValidateCounts();
        }
        // dig if required
        int mateEdgeCountIndex = 0;
        foreach (var mateSubEdge in mateBoundaryEdge.SubEdges)
        {
            // The same sub edge is added again on every iteration; this is harmless for a set.
            touchedSubEdges.Add(subEdgeToModify);
            int whichNewEdgeCount = mateEdgeCounts[mateEdgeCountIndex++];                        
            IwSubBoundaryEdge mateSubEdgeMate = mateSubEdge.FindMateSubEdge();
            // Reaching a sub edge already visited means there is a cycle, so the chain is
            // rejected.
            if (touchedSubEdges.Contains(mateSubEdgeMate))
            {
                currentMinEdgeLengthAfterMerge = 0;
                return;
            }
            if (mateSubEdgeMate != null)
            {   
                // The recursion only raises counts. A mate already at or above its new count is
                // left unchanged. The second condition always holds when the first does.
                if ((mateSubEdgeMate.NewEdgeCount < whichNewEdgeCount) && (whichNewEdgeCount != mateSubEdgeMate.NewEdgeCount))
                {
                     // we have to recurse to cover multiple mates
                    RecursiveComputeMergeWeight(ref currentMinEdgeLengthAfterMerge, mateSubEdgeMate, whichNewEdgeCount, touchedSubEdges, saveMinEdgeCounts);                    
                    // if any send me back we're done
                    if (currentMinEdgeLengthAfterMerge == 0)
                    {
                        return;
                    }
                }
            }
        }

    }

    /// <summary>
    /// First mates every pair of sub edges whose counts already match. It then repeatedly picks the
    /// unmated sub edge whose larger count can be pushed to its smaller mate with the biggest merge
    /// weight, applies the change, and mates the pair. This repeats until no candidate has a
    /// nonzero weight.
    /// </summary>
    internal void ConnectSubEdges()
    {
        foreach (IwFlowTransitionArea fta in TransitionAreas)
        {
            foreach (IwBoundaryEdge boundaryEdge in fta.BoundaryEdges)
            {
                foreach (IwSubBoundaryEdge subEdge in boundaryEdge.SubEdges)
                {
                    // if there's a null mate and the edge count work - check if we can connect                                
                    if (subEdge.MateSubEdge != null)
                    {
                        continue;
                    }
                    IwSubBoundaryEdge mate = subEdge.FindMateSubEdge();
                    if (mate == null)
                    {
                        continue;
                    }
                    // Pairs with different counts stay unmated here and are handled by the
                    // weighted loop below.
                    if (mate.NewEdgeCount == subEdge.NewEdgeCount)
                    {
                        mate.MateSubEdge = subEdge;
                        subEdge.MateSubEdge = mate;
                        continue;
                    }
                }
            }
        }
        ValidateCounts();
        
        HashSet<IwSubBoundaryEdge> touchedSubEdges = new HashSet<IwSubBoundaryEdge>();
        
        // Every round mates one pair or ends the loop. Since mated sub edges are skipped in later
        // rounds, the loop ends after a finite number of rounds.
        while (true)
        {
            IwSubBoundaryEdge bestSubBoundaryEdge = null;
            double bestMergeWeight = 0.0;
            foreach (IwFlowTransitionArea fta in TransitionAreas)
            {
                foreach (IwBoundaryEdge boundaryEdge in fta.BoundaryEdges)
                {
                    foreach (IwSubBoundaryEdge subEdge in boundaryEdge.SubEdges)
                    {
                        // if there's a null mate and the edge count work - check if we can connect                                
                        if (subEdge.MateSubEdge != null)
                        {
                            continue;
                        }
                        IwSubBoundaryEdge mate = subEdge.FindMateSubEdge();
                        if (mate == null)
                        {
                            continue;
                        }                        
                        // mate boundary edge has less edges than boundary edge, so let's minimize so make the mostly
                        //  equal count of boundary edge pass through and be distributed in the opposite boundary edge                        
                        // if we'd make it too small on eitehrt he current boundary edge or any of its continuations, then don't
                        // Only do this after the filter which filters only those fill-able - so if we DO have mates and their size
                        //  is less than us, we can sort all those out - 

                        // if the mates are less than us though, do this                          
                        if (mate.NewEdgeCount < subEdge.NewEdgeCount)
                        {
                            touchedSubEdges.Clear();                                                                                       
                            touchedSubEdges.Add(subEdge);
                            // The weight starts near the maximum double, so the first Math.Min
                            // inside the recursion always takes the real value.
                            double currentMergeWeight = 1.7976931348623158e+307;
                            RecursiveComputeMergeWeight(ref currentMergeWeight, mate, subEdge.NewEdgeCount, touchedSubEdges, false);
                            if (currentMergeWeight != 0)
                            {
                                // The largest weight wins, which means the change that leaves the
                                // shortest resulting edge longest compared with QuadSize.
                                if (currentMergeWeight > bestMergeWeight)
                                {
                                    bestMergeWeight = currentMergeWeight;
                                    bestSubBoundaryEdge = subEdge;
                                }
                            }
                            // do it again for real                            
                            continue;
                        }                        
                    }
                }
            }
            if (bestSubBoundaryEdge == null)
            {
                break;
            }
            
            // The applying pass starts its minimum near the maximum double, as the weighing pass
            // does; only the saved counts matter.
            double currentMergeWeightBest = 1.7976931348623158e+307;
            {
                IwSubBoundaryEdge anotherBestSubBoundaryEdge = bestSubBoundaryEdge.FindMateSubEdge();
                touchedSubEdges.Clear();                
                touchedSubEdges.Add(bestSubBoundaryEdge);
                // The mate is marked up front, so the recursion does not run back into it.
                touchedSubEdges.Add(anotherBestSubBoundaryEdge);
                RecursiveComputeMergeWeight(ref currentMergeWeightBest, anotherBestSubBoundaryEdge, bestSubBoundaryEdge.NewEdgeCount, touchedSubEdges, true);
                // The pair is mated even if the applying pass rejected the change. A rejection may
                // also have cleared this sub edge's earlier mate inside the recursion.
                anotherBestSubBoundaryEdge.MateSubEdge = bestSubBoundaryEdge;
                bestSubBoundaryEdge.MateSubEdge = anotherBestSubBoundaryEdge;
                ValidateCounts();
            }  
        }
    }



    /// <summary>
    /// Numbers the four-sided areas and their boundary edges for display and counts the unmated sub
    /// edges. The text that is built is never output.
    /// </summary>
    internal void PrintCounts()
    {
        int connectionsDisonnected = 0;
        // Node numbers start at 1.
        int numberOfAreas = 1;
        int numberOfBoundaryEdges = 1;
        System.Text.StringBuilder stringB = new System.Text.StringBuilder();
        foreach (IwFlowTransitionArea tempFTA in TransitionAreas)
        {
            if (tempFTA.IsFourSided())
            {
                foreach (IwBoundaryEdge edge in tempFTA.BoundaryEdges)
                {
                    edge.NodeNumber = numberOfBoundaryEdges++;
                    foreach (IwSubBoundaryEdge subEdge in edge.SubEdges)
                    {
                        if (subEdge.MateSubEdge == null)
                        {
                            connectionsDisonnected++;
                        }
                    }
                }
                
                tempFTA.NodeNumber = numberOfAreas++;
                stringB.AppendLine(tempFTA.ToString());
            }
        }
        stringB.AppendLine(" Disconnected = " + connectionsDisonnected.ToString());        
    }

    /*
        Goes through the boundaryEdges and gets ALL their polyEdges, splits the sub edges
    */
    internal void BuildSubEdgesOfBoundaryEdge(IwBoundaryEdge be)
    {
        // Old sub edges are disposed before the list is reset, so rebuilding does not keep them
        // alive.
        be.SubEdges.DisposeContents<IwSubBoundaryEdge>();

        be.SubEdges.ReSet();                

        // Judging by the loop below, the constructor registers the new sub edge with be; it is
        // never added to be.SubEdges here.
        IwSubBoundaryEdge currentSubEdge = new IwSubBoundaryEdge(be);
        
        IwTArray<IwPolyEdge> boundaryPolyEdges = be.EdgesOfBoundary;
        // An empty boundary edge returns with no sub edges and with its span width and counts left
        // unchanged.
        if (boundaryPolyEdges.Size == 0)
        {
            return;
        }
        currentSubEdge.AddPolyEdge(boundaryPolyEdges.FirstElement);        

        IwBoundaryEdge currentFirstEdgeBoundary = null;
        // A sub edge is a run of consecutive poly edges whose radial edges belong to the same
        // boundary edge. Lamina edges have no radial, so a run of them groups under null.
        if (boundaryPolyEdges.FirstElement.IsManifold())
        {                    
            currentFirstEdgeBoundary = GetBoundaryEdge(currentSubEdge.PolyEdges.FirstElement.Radial);
        }
        

        for (int j = 1; j < boundaryPolyEdges.Size; j++)
        {
            IwPolyEdge currentPolyEdge = boundaryPolyEdges[j];
            IwBoundaryEdge radialBoundaryEdge = null;
            if (currentPolyEdge.IsManifold())
            {
                radialBoundaryEdge = GetBoundaryEdge(currentPolyEdge.Radial);
            }
            if (radialBoundaryEdge == currentFirstEdgeBoundary) // if its the same, then add it
            {
                currentSubEdge.AddPolyEdge(currentPolyEdge);
            }            
            else
            {
                currentSubEdge = new IwSubBoundaryEdge(be);
                currentSubEdge.AddPolyEdge(currentPolyEdge);
                currentFirstEdgeBoundary = radialBoundaryEdge;
            }
        }
        double edgeTotalLength = 0;
        foreach (IwSubBoundaryEdge subEdge in be.SubEdges)
        {
            double subEdgeLength = 0.0;
            foreach (IwPolyEdge polyEdge in subEdge.PolyEdges)
            {
                subEdgeLength += polyEdge.Length();
            }
            subEdge.SpanWidth = subEdgeLength;
            // The new targets start at the current counts, so nothing is split until counts are
            // balanced later.
            subEdge.NewEdgeCount = subEdge.PolyEdges.Size;
            edgeTotalLength += subEdgeLength;
        }
        be.SpanWidth = edgeTotalLength;        
        be.NewEdgeCount = be.EdgesOfBoundary.Size;
    }

    /*
        This maps the boundaryEdges to the sub boundary edges
    */
    internal void BuildSubEdgesOfFTA(IwFlowTransitionArea fta)
    {
        foreach (IwBoundaryEdge edge in fta.BoundaryEdges)
        {
            BuildSubEdgesOfBoundaryEdge(edge);
        }
    }



    /*
    This method goes through the arrays and connects up sub boundaries - ie divides boundaires that are on one edge
    into scalable sub-boundarie and then connects those together.
    */
    internal void BuildSubEdges()
    {     
        // Clears and redraws the original mesh for display before the sub edges are built.
        Gfx.Erase();
        
        OrigPoly.DrawAndShow();
        
        // The map has to be current before GetBoundaryEdge and the radial grouping are used.
        RefreshFaceToAreaMap();
        
        ValidateFaceToAreaMap();
        
        // At this point, we've (a) created the "Transition Set", and
        // (2) Created the face counts, and (3) Created the boundary edges, (4) computed the rough edge counts
        //  And (5) split the faces with three edges
        //  NOW, we have to connect all the boundary edges, and then finely tune it

        foreach (IwFlowTransitionArea fta in TransitionAreas)
        {
            if (fta.IsFourSided())
            {
                BuildSubEdgesOfFTA(fta);
            }
        }
        // now how do we connect them?
        // the traveling loop needs to average the edge counts to get the exact behavior you want
        // so we need to build sub boundary edges that behave and can be connected
        // so what i propose is that we imbed the whole thing into the boundary edges - ie go through
        // each of the patches,  get the boundary edges, divide them into sub edges, where each sub edge
        // is a string that shares the same opposite boundary edge        
        // Assume the boundary edges were built going counter clock wise
        //  since we closed off counter-clockwise from lower-left corner
        foreach (IwFlowTransitionArea fta in TransitionAreas)
        {
            if (fta.IsFourSided())
            {
                foreach (IwBoundaryEdge boundaryEdge in fta.BoundaryEdges)
                {
                    // Every four-sided area is expected to have an opposite for each of its
                    // boundary edges; a missing opposite asserts and is skipped.
                    IwBoundaryEdge oppEdge = boundaryEdge.OppositeBoundaryEdge;
                    if (oppEdge == null)
                    {
                        IwAssert.Fails();
                        continue;
                    }
                    // Both opposite edges share the smaller span, so edge lengths computed later
                    // stay valid on the shorter side.
                    double minimumSpanWidth = Math.Min(boundaryEdge.SpanWidth, oppEdge.SpanWidth);
                    boundaryEdge.MinimumSpanWidth = minimumSpanWidth;
                    oppEdge.MinimumSpanWidth = minimumSpanWidth;                    
                }
            }
        }
        
        // Now do a sort so we go through the least complicated ones first.
        IwTArray<IwFlowTransitionArea> tempFTAArray = new IwTArray<IwFlowTransitionArea>(TransitionAreas);

        // The sort and reverse fix the order in which areas are equalized. Since counts spread
        // between neighbours, this order changes the result.
        BubbleSortFTAArray(tempFTAArray);
        tempFTAArray.ReverseArray();

        foreach (IwFlowTransitionArea fta in tempFTAArray)
        {
            if (fta.IsFourSided())
            {
                // Boundary edges 0 and 1 are handled. EqualizeNewEdgeCount also changes the
                // opposite edge, so this covers 2 and 3 as well.
                EqualizeEdgeCountInsideFTA(fta.BoundaryEdges.FirstElement);
                EqualizeEdgeCountInsideFTA(fta.BoundaryEdges[1]);
                // check for sanity
                foreach (IwBoundaryEdge eachBE in fta.BoundaryEdges)
                {
                    foreach (IwSubBoundaryEdge eachSB in eachBE.SubEdges)
                    {
                        IwSubBoundaryEdge mateSB = eachSB.FindMateSubEdge();
                        if (mateSB != null)
                        {
                            // Mated sub edges must have the same current poly edge count.
                            if (mateSB.PolyEdges.Size != eachSB.PolyEdges.Size)
                            {
                                IwAssert.Fails();
                            }
                        }
                    }
                }
            }
        }
        
    }

    /// <summary>
    /// Refreshes the counts of the boundary edge and its opposite from their sub edges, then raises
    /// the lower to match the higher. Without an opposite, nothing is changed.
    /// </summary>
    internal void EqualizeEdgeCountInsideFTA(IwBoundaryEdge boundaryEdge)
    {
        IwBoundaryEdge oppBE = boundaryEdge.OppositeBoundaryEdge;
        if (oppBE == null)
        {
            return;
        }
        

        // pull edge counts
        boundaryEdge.PullEdgeCountFromSubEdges();
        oppBE.PullEdgeCountFromSubEdges();

        EqualizeNewEdgeCount(boundaryEdge);

    }

    /// <summary>
    /// The smaller side is always raised to the larger, never the other way. The second test runs
    /// after the first may have changed counts, so at most one push takes effect. The caller must
    /// ensure that an opposite edge exists.
    /// </summary>
    internal void EqualizeNewEdgeCount(IwBoundaryEdge boundaryEdge)
    {
        IwBoundaryEdge oppBE = boundaryEdge.OppositeBoundaryEdge;

        if (oppBE.NewEdgeCount == boundaryEdge.NewEdgeCount)
        {
            return;
        }

        if (oppBE.NewEdgeCount < boundaryEdge.NewEdgeCount)
        {
            oppBE.PushNewEdgeCountToBoundaryEdge(boundaryEdge.NewEdgeCount);
        }

        if (boundaryEdge.NewEdgeCount < oppBE.NewEdgeCount)
        {
            boundaryEdge.PushNewEdgeCountToBoundaryEdge(oppBE.NewEdgeCount);
        }
    }

    
    /* 
    Assumes that we have a two faced surface consisting of threeFace ----- thornOff5Face -----
    From above: 
    
        /|---------/------
       / |        /      |
      /  |       /       |
     /   |      /        |
    /    |     /         |
    ------------         |
         |      \        |
    ------------         |
    \    |       \       |
     \   |        \      |
      \  |         \     |
       \ |          \    |
        \|----------\----

        Splitting is kind of difficult - both faces are in two different arrays, and when you split
        an edge on a manifold for the thornOff5Face, then it will get split on the opposite        
        into a 6 sided face

        What we have to do is to walk the boundary, without moving the edge (but perhaps 
        making sure that the edges are completely directed so that the walking around is reasonable)        
        and imbeding them back into control mesh for later consolidation
        I believe taht we need it to be directed to the exterior of the patch.  Then, when we've
        collected them all up, we can flip links and consolidate, leaving the links that are directed
        towards the inside of the patch.
        Then, we can build the whole thing up again.

        Instead of building to edge strings, we will build to the transition area, since it's easier.

        The faces that are affected are the ones sharing any of the polyEdges on the FTAs that are
        three sided.
        So, we need to have a list of polyEdges that are three sided, and then go through the mesh
        again and create a dictionary of which faces are part of this in a dictionary that knows
        which FTA we're in separately. Build a array of these.

        Mesh faces don't get built inside this object, so we don't need to special case the building.

        After we do this, we need to check the boundaries to see that they're all the same.  I think
        this is going to be stable since we're not changing anything on the outside bondary.
        
    */    
    internal void ConsolidateOpposing5SidedFaces()
    {
        // Get Faces and Edge Strings
        Dictionary<IwPolyEdge, TVertexEdgeString> stringOfTEdgesDictionary = BuildTVertexEdgeStrings(OrigPoly);
        
        // This will keep from trying to consolidate twice
        //  by if the edge in not in this array (for example if we try one set and it didn't work because
        //  the other set modified it, then we keep it out until everyone has been drained, or the area has
        //  changed enought o be redrained.
        HashSet<IwPolyEdge>leftOverDisconnectedPolyEdges = new HashSet<IwPolyEdge>();

        // Strings that have already been merged are tracked here so no string is processed twice.
        HashSet<TVertexEdgeString> consolidatedVEdgeStrings = new HashSet<TVertexEdgeString>();

        foreach (IwFlowTransitionArea fta in TransitionAreas)
        {
            foreach (IwBoundaryEdge boundaryEdge in fta.BoundaryEdges)
            {
                for (int j = 0; j < boundaryEdge.EdgesOfBoundary.Size; j++)
                {
                    IwPolyEdge polyEdgeBoundaryEdge = boundaryEdge.EdgesOfBoundary[j];
                    if (stringOfTEdgesDictionary.ContainsKey(polyEdgeBoundaryEdge) == false)
                    {
                        continue;
                    }
                    TVertexEdgeString vEdgeString = stringOfTEdgesDictionary[polyEdgeBoundaryEdge];
                    // Only strings of one or two T edges qualify for merging.
                    if (vEdgeString.StringOfTEdges.Size > 2)
                    {
                        // count must be at most 2 and not already been consolidated
                        continue;
                    }
                    if (consolidatedVEdgeStrings.Contains(vEdgeString))
                    {
                        continue;
                    }

                    // We're looking for the polyEdgeBoundaryEdge polyEdge with both ends split twice
                    //  that's what this should look like
                    /*
                         /
                        /   <----------- we're on this edge - we're looking for the FTAs of both
                       /                 the ends (have to cover multiple counts of FTAS because not sheered)
                         ---------------     <--- check if the opp array is part of vEdgeString,
                         ---------------         this means we have to look for both edges in this picture, but
                                                 up to a count of 2
                             ----------------------------
                    // we must have two faces to "consolidate" as this algorithm is limited 
                    //  to only merging the FTA 5 sided faces - ie if the opposite edge is
                    //  always of a band count of 2.
                    */
                    

                    // ok - find out whether this is a 5 sided with two on the opposite side
                    // to start, we're going to have to split a bunch of vertices and then
                    // go back and make the links correct.
                    
                    if (j > 0)
                    {
                        // if we're running down an FTA band where the FTA isn't it - ie it looks like
                        /*
                        |    \   |   \->---------  <- we're here - it's connected to a triangle
                        |     \  |    \   
                        |      \ |     \
                        |       \|      \|
                        */
                        // in this case, we don't want the edge in the middle, but the FIRST edge, 
                        IwPolyEdge LastEdge = boundaryEdge.EdgesOfBoundary[j-1];
                        if (LastEdge.IsManifold())
                        {
                            IwPolyEdge oppPolyEdgeBoundaryEdge = LastEdge.Radial;
                            if (stringOfTEdgesDictionary.ContainsKey(oppPolyEdgeBoundaryEdge))
                            {
                                TVertexEdgeString vEdgeString2 = stringOfTEdgesDictionary[oppPolyEdgeBoundaryEdge];
                                // ok - this is the case if we find the actual split
                                // ie both strings are right to merge
                                if (vEdgeString2.StringOfTEdges.Size == 2)
                                {
                                    // those are the split faces                                            
                                    IwPolyEdge lastEdgeOfCurrentString = vEdgeString.StringOfTEdges.LastElement;
                                    IwPolyEdge lastEdgeOfOppositeString = vEdgeString2.StringOfTEdges.LastElement;
                                    // Three CCW steps from the last edge of a string give the edge
                                    // on the far side of the five-sided face that gets cut.
                                    IwPolyEdge poly2FromLastEdge = lastEdgeOfCurrentString.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge;
                                    IwPolyEdge poly2FromLastOppEdge = lastEdgeOfOppositeString.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge;
                                    IwFlowTransitionArea fta2 = FaceToAreaMap[lastEdgeOfCurrentString.PolyFace];                                        
                                    IwFlowTransitionArea fta3 = FaceToAreaMap[lastEdgeOfOppositeString.PolyFace];                                                                            
                                    IwPolyFace newFace1;
                                    IwPolyFace newFace2;
                                    IwPolyEdge newPolyEdge;
                                    IwPolyLoop newPolyLoop;
                                    // Each five-sided face is cut by a new manifold edge. The new
                                    // face must be registered with its area before the old face's
                                    // edge is removed, so the area's face list stays complete.
                                    lastEdgeOfCurrentString.PolyFace.MakeManifoldEdge(lastEdgeOfCurrentString,
                                        poly2FromLastEdge, false, out newPolyEdge, out newPolyLoop, out newFace1, false);                                                                            
                                    fta2.AddFace(newFace1);
                                    lastEdgeOfOppositeString.PolyFace.MakeManifoldEdge(lastEdgeOfOppositeString,
                                        poly2FromLastOppEdge, false, out newPolyEdge, out newPolyLoop, out newFace2, false);
                                    fta3.AddFace(newFace2);
                                    fta2.RemoveFace(poly2FromLastEdge.PolyFace);
                                    fta3.RemoveFace(poly2FromLastOppEdge.PolyFace);                                            
                                    // Removing the edge merges the two faces across it and deletes
                                    // the face of the given edge. That face was already dropped
                                    // from the area above.
                                    OrigPoly.RemoveEdgeBetweenCoplanarFacesAndDeletePolyEdgesFace(poly2FromLastEdge, true, null);
                                    OrigPoly.RemoveEdgeBetweenCoplanarFacesAndDeletePolyEdgesFace(poly2FromLastOppEdge, true, null);                                            
                                    consolidatedVEdgeStrings.Add(vEdgeString);
                                    consolidatedVEdgeStrings.Add(vEdgeString2);
                                }
                            }
                        }
                    }
                    if ((j+2) < boundaryEdge.EdgesOfBoundary.Size)
                    {
                        IwPolyEdge Next2Edge = boundaryEdge.EdgesOfBoundary[j+2];
                        if (Next2Edge.IsManifold())
                        {
                            IwPolyEdge oppPolyEdgeBoundaryEdge = Next2Edge.Radial;
                            if (stringOfTEdgesDictionary.ContainsKey(oppPolyEdgeBoundaryEdge))
                            {
                                TVertexEdgeString vEdgeString2 = stringOfTEdgesDictionary[oppPolyEdgeBoundaryEdge];
                            }
                        }
                    }                    
                }
            }
        }

    }

    /// <summary>
    /// Collects T-vertex edge strings from every face with more than four edges, keyed by each poly
    /// edge in a string.
    /// </summary>
    internal Dictionary<IwPolyEdge, TVertexEdgeString> BuildTVertexEdgeStrings(IwPolyBrep controlMesh)
    {
        Dictionary<IwPolyEdge, TVertexEdgeString> edgeStringDictionary = new Dictionary<IwPolyEdge, TVertexEdgeString>();        
        foreach (IwPolyFace polyFace in controlMesh.GetPolyFaces())
        {
            int numberOfPolyEdgesOnFace = polyFace.GetNumberOfPolyEdges();
            if (numberOfPolyEdgesOnFace > 4)
            {                
                FindEdgeStringsOnFace(polyFace, edgeStringDictionary);                
            }            
        }
        return edgeStringDictionary;
    }

    /// <summary>
    /// Puts the interior vertices of each string evenly along the line between its end vertices.
    /// Without a supplied dictionary, the strings are rebuilt from the mesh. The set of valence-3
    /// vertices is filled but never read.
    /// </summary>
    internal void UpdateStartVertexMovementsForAllEdgeStrings(IwPolyBrep controlMesh, Dictionary<IwPolyEdge, TVertexEdgeString> optEdgeStrings = null)
    {
        Dictionary<IwPolyEdge, TVertexEdgeString> edgeStringsDictionaryFromControlMesh = null;
        if (optEdgeStrings == null)
        {
            edgeStringsDictionaryFromControlMesh = BuildTVertexEdgeStrings(controlMesh);
        }
        else
        {
            edgeStringsDictionaryFromControlMesh = optEdgeStrings;
        }
        HashSet<IwPolyVertex> allVerticesMovedAlready = new HashSet<IwPolyVertex>();
        foreach (KeyValuePair<IwPolyEdge, TVertexEdgeString> kvp in edgeStringsDictionaryFromControlMesh)
        {
            IwPolyEdge polyEdge = kvp.Key;
            TVertexEdgeString edgeString = kvp.Value;
            UpdateStartVertexMovement(polyEdge, edgeString);            
            if (polyEdge.StartVertex.ComputeValence() == 3)
            {
                allVerticesMovedAlready.Add(polyEdge.StartVertex);
            }
            if (polyEdge.EndVertex.ComputeValence() == 3)
            {
                allVerticesMovedAlready.Add(polyEdge.EndVertex);
            }
        }
    }

    // Takes the control mesh, which is then converted to a polyBrep row and col edge tables
    // which then gets displaced                
    internal Dictionary<IwPolyEdge, IwVector3d> SmoothOptimizedSubDVertices(IwPolyBrep controlMesh, 
        IwMesh optionalMesh,
        IEnumerable<IwPolyVertex> verticesToSmooth,
        int smoothingPasses,
        double moveIncrement,
        bool relaxByVertexEdgePermimeter
        )
    {   
        // Firts go through and displace the start edge positioning of all of the string of 5(n) vertices
        // Then we go through and find the 3 vertices
        // Then do the relaxation with an exception for the 3 valence vertices, which
        //  we don't touch    
        UpdateStartVertexMovementsForAllEdgeStrings(controlMesh);


        // The strings are rebuilt after the vertices have moved, to find the valence-3 vertices
        // that smoothing must leave fixed.
        Dictionary<IwPolyEdge, TVertexEdgeString> edgeStringsDictionaryFromControlMesh = BuildTVertexEdgeStrings(controlMesh);
               
        HashSet<IwPolyVertex> skipVertexMovementsSet = new HashSet<IwPolyVertex>();
        foreach (KeyValuePair<IwPolyEdge, TVertexEdgeString> kvp in edgeStringsDictionaryFromControlMesh)
        {
            IwPolyEdge polyEdge = kvp.Key;
            TVertexEdgeString edgeString = kvp.Value;
            
            if (polyEdge.StartVertex.ComputeValence() == 3)
            {
                skipVertexMovementsSet.Add(polyEdge.StartVertex);
            }
            if (polyEdge.EndVertex.ComputeValence() == 3)
            {
                skipVertexMovementsSet.Add(polyEdge.EndVertex);
            }
        }
                
        // Shows each string in its own colour for inspection before smoothing.
        Gfx.Erase();
        controlMesh.DrawAndShow();
        foreach (KeyValuePair<IwPolyEdge, TVertexEdgeString> kvp in edgeStringsDictionaryFromControlMesh)
        {
            Gfx.ChangeCurrentColor();
            foreach (IwPolyEdge polyEdge in kvp.Value.StringOfTEdges)
            {
                polyEdge.Draw();
            }
        }       
        Gfx.Show(false);

        IwTArray<IwPolyVertex> actualVerticesForRelaxation = new IwTArray< IwPolyVertex>();
        foreach (IwPolyVertex polyVertex in verticesToSmooth)
        {
            // Vertices at the ends of strings are excluded, so relaxation does not pull the evenly
            // spaced strings out of line.
            if (skipVertexMovementsSet.Contains(polyVertex) == false)
            {
                actualVerticesForRelaxation.Add(polyVertex);
            }
        }
        return controlMesh.SmoothSubDVertices(optionalMesh, actualVerticesForRelaxation, smoothingPasses, 
            moveIncrement, relaxByVertexEdgePermimeter);
    }



    // Here, we're spreading evenly between the two, dividing the each edge evenly
    //  according to the polyFace weights.  This should make us robust even to real 6-sided faces
    internal void UpdateStartVertexMovement(IwPolyEdge edge, TVertexEdgeString edgeString, 
        Dictionary<IwPolyEdge, IwVector3d> movements = null )
    {
        // Finds where the edge sits in its string; the first edge is skipped because its start
        // vertex is the fixed end of the string.
        int whichEdge = -1;
        for (int i = 0; i < edgeString.StringOfTEdges.Size; i++)
        {
            IwPolyEdge element = edgeString.StringOfTEdges[i];
            if (edge == element)
            {
                whichEdge = i;
                break;
            }
        }
        if (whichEdge == 0)
        {
            return;
        }
        // Example: in a string of 4 edges, the edge at index 2 gets its start vertex placed
        // halfway between the string's end points.
        int totalCount = edgeString.StringOfTEdges.Size;
        IwPolyVertex startVertex = edgeString.StringOfTEdges.FirstElement.StartVertex;
        IwPolyVertex endVertex = edgeString.StringOfTEdges.LastElement.EndVertex;

        IwVector3d startPoint = startVertex.Point;
        IwVector3d endPoint = endVertex.Point;
        // Pending movements of the end vertices are added, so the placement uses their new
        // positions.
        if (movements != null)
        {
            if (movements.ContainsKey(startVertex.FirstPolyEdge))
            {
                startPoint += movements[startVertex.FirstPolyEdge];
            }
            if (movements.ContainsKey(endVertex.FirstPolyEdge))
            {
                endPoint += movements[endVertex.FirstPolyEdge];
            }
        }

        double fraction = (1.0*whichEdge/totalCount);
        IwVector3d newEdgePoint = startPoint + fraction*(endPoint-startPoint);
        if (movements != null)
        {
            // With a movement map, the offset is recorded under the vertex's first poly edge and
            // any earlier entry is replaced; without one, the vertex is moved at once.
            IwVector3d movementVector = newEdgePoint - edge.StartPoint; 
            if (movements.ContainsKey(edge.StartVertex.FirstPolyEdge))
            {
                movements.Remove(edge.StartVertex.FirstPolyEdge);            
            }
            movements.Add(edge.StartVertex.FirstPolyEdge, movementVector);
        }
        else
        {
            edge.StartVertex.Point = newEdgePoint;
        }
        
    }
    
    /// <summary>
    /// Finds pairs of T edges that face each other across a manifold edge. Where both ends have
    /// valence 3 and both faces are five-sided, the edge is squeezed to a point at its midpoint,
    /// and both faces become quads.
    /// </summary>
    internal void SqueezeEdgesBetweenOppositeValence3BoundaryVertices()
    {
        Dictionary<IwPolyEdge, TVertexEdgeString> edgeStringsDictionaryFromControlMesh = BuildTVertexEdgeStrings(OrigPoly);
        Dictionary<IwPolyEdge, IwPolyEdge> opposingTEdgesDictionary = new Dictionary<IwPolyEdge,IwPolyEdge>();
        foreach (KeyValuePair<IwPolyEdge, TVertexEdgeString> kvp in edgeStringsDictionaryFromControlMesh)
        {                        
            IwPolyEdge polyEdge = kvp.Key;
            if (polyEdge.IsManifold())
            {
                // we only keep one edge of each opposing pair, so we don't handle it twice
                IwPolyEdge oppPolyEdge = polyEdge.Radial;
                if (edgeStringsDictionaryFromControlMesh.ContainsKey(oppPolyEdge))
                {
                    // Only one direction of each radial pair is kept, so a pair is squeezed once.
                    if (opposingTEdgesDictionary.ContainsKey(oppPolyEdge))
                    {
                        continue;
                    }
                    opposingTEdgesDictionary.Add(polyEdge, oppPolyEdge);
                }
            }
        }



        foreach (KeyValuePair<IwPolyEdge, IwPolyEdge> kvp in opposingTEdgesDictionary)
        {                        
            IwPolyEdge polyEdge = kvp.Key;
            IwPolyEdge oppPolyEdge = kvp.Value;
            // at this point, that means that both are a T Vertex or not
            if ((polyEdge.StartVertex.ComputeValence() == 3) && (polyEdge.EndVertex.ComputeValence() == 3) &&
                (polyEdge.PolyFace.GetNumberOfPolyEdges() == 5) && (oppPolyEdge.PolyFace.GetNumberOfPolyEdges() == 5)) 
            {
                // Move its valence 3 vertex to the middle
                polyEdge.StartVertex.Point = (polyEdge.StartPoint + polyEdge.EndPoint) * 0.5;
                // Squeeze it
                OrigPoly.SqueezeEdge(polyEdge, polyEdge.StartVertex, false, true);                        
            }
        }
    }
    

    /*
    Not a string end vertex, but on a three sided face
    or end-vertex with a polyedge on a rectangle where the edge
    is a really wide angle - because it will make all the other vertices blow out since it has no choice
    */
    internal bool IsEdgePartOfTVertexString(IwPolyEdge edge)
    {
        // Only the start vertex is tested. A vertex that is not valence 3 cannot be a T vertex.
        if (edge.StartVertex.ComputeValence() != 3)
        {
            return false;
        }
        double ccwInteriorAngle = edge.CalculatePositiveCCWAngleDeg();
        // Below 125 degrees the vertex is not treated as part of a string.
        if (ccwInteriorAngle < 125.0)
        {
            // smaller angle - no so important to relax
            return false;
        }
        IwTArray<IwPolyEdge> polyEdgesAtVertices = new IwTArray<IwPolyEdge>();
        edge.StartVertex.GetPolyEdges(polyEdgesAtVertices);
        IwTArray<IwFlowTransitionArea> touchedFTAArray = new IwTArray<IwFlowTransitionArea>();
        foreach (IwPolyEdge polyEdgeAtStartVertex in polyEdgesAtVertices)
        {
            if (FaceToAreaMap.ContainsKey(polyEdgeAtStartVertex.PolyFace))
            {                
                IwFlowTransitionArea fta = FaceToAreaMap[polyEdgeAtStartVertex.PolyFace];
                touchedFTAArray.AddUnique(fta);
            }
        }
        // Where three areas meet at the vertex, the threshold is raised to 145 degrees.
        if (touchedFTAArray.Size == 3)
        {
            if (ccwInteriorAngle < 145.0)
            {
                return false;
            }
        }
        return true;
    }


}
