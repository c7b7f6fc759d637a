/*
 * Models one side of a traced area as an ordered run of polygon edges, grouped into sub-edges by
 * which neighbouring boundary edge lies across each edge's radial. BuildSubEdges creates the
 * groups, span widths and a starting NewEdgeCount. The equalize and push methods then try to give
 * this side and its opposite side the same target count, split the count over the sub-edges by
 * length, and copy it to mate sub-edges on neighbouring areas. Lookups of neighbours, the
 * edge-to-sub-edge map and the mesh itself all go through Area.Exec, so Area must be set before
 * most methods run.
 */
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using System.Text;

namespace Teltazo.SolidsSharp.Applications;



internal class IwBoundaryEdge : IwAObject
{ 
    /// <summary>
    /// Shared by all instances; each constructor pre-increments it, so the first boundary edge
    /// created gets NodeNumber 1.
    /// </summary>
    private static int Counter;

    /// <summary>
    /// Backing list for Edges; once sub-edges exist, its contents are overwritten on every read of
    /// Edges.
    /// </summary>
    private IwTArray<IwPolyEdge> m_edges;






    internal int PavingLevel { get; set; }
    internal IwTracedArea Area { get; set; }

    internal IwTArray<IwPolyEdge> Edges
    {
        // When sub-edges exist, the list is emptied and refilled from each sub-edge in SubEdges
        // order, so splits and squeezes made through sub-edges show up here. In that case, changes
        // made directly to the returned list last only until the next read.
        get
        {
            // If we have subedges use them to rebuild
            if (SubEdges.Size > 0)
            {
                m_edges.ReSet();
                foreach (var subEdge in SubEdges)
                    m_edges.Append(subEdge.Edges);
            }
            return m_edges;
        }
        set => m_edges = value;
    }

    internal IwBSplineCurve BoundaryCurve { get; set; }


    /// <summary>
    /// Sum of the sub-edge span widths, set by UpdateSubEdgeSpanWidths.
    /// </summary>
    internal double SpanWidth { get; set; }

    internal IwTArray<IwSubBoundaryEdge> SubEdges { get; set; } = [];

    /// <summary>
    /// Target edge count for this side: Edges.Size after BuildSubEdges, or the sum of sub-edge
    /// counts after PullEdgeCountFromSubEdges.
    /// </summary>
    internal int NewEdgeCount { get; set; }



    /// <summary>
    /// Two counter-clockwise hops; on an area with four sides this reaches the side across. Null if
    /// the first hop finds nothing.
    /// </summary>
    internal IwBoundaryEdge OppositeBoundaryEdge
    {
        get {
            var ccw = CCWBoundaryEdge();
            if (ccw == null) return null;
            return ccw.CCWBoundaryEdge(); 
        }
    }

    internal bool HasGoodRatio { get; set; } = true;





    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="edges"></param>
    internal IwBoundaryEdge(IwTArray<IwPolyEdge> edges)
    {
        ++Counter;
        NodeNumber = Counter;
        // Goes through the setter, which stores a copy of the caller's array.
        Edges = new IwTArray<IwPolyEdge>(edges);

    }

    /// <summary>
    /// Constructor
    /// </summary>
    internal IwBoundaryEdge(IwTracedArea fta)
    {
        ++Counter;
        NodeNumber = Counter;
        Area = fta;
        // This constructor starts with no edges; they are filled in later through the Edges
        // setter.
        Edges = [];
    }

    ///// <summary>
    ///// Dispose Unmanaged Resources
    ///// </summary>
    protected override void Dispose(bool disposing)
    {
        // Disposes the backing list directly, not through the getter, so it is not rebuilt first.
        // Each sub-edge's Dispose removes its edges from the shared edge-to-sub-edge map. SubEdges
        // is left null afterwards.
        if(!IsDisposed)
        {
            if (disposing)
            {

                m_edges?.Dispose();

                if (SubEdges != null)
                {
                    SubEdges.DisposeContents<IwSubBoundaryEdge>();
                    SubEdges.ReSet();
                    SubEdges.Dispose();
                    SubEdges = null;

                }
            }
            base.Dispose(disposing);
        }

    }

    /// <summary>
    /// Finds the longest edge (the first one on ties, because the test is strict) and splits it at
    /// its midpoint. The midpoint is first projected along the face normal, averaged with the
    /// radial face normal for manifold edges. The new edge is inserted right after the split one,
    /// and the new vertex is returned.
    /// </summary>
    internal IwPolyVertex SplitLargestEdge()
    {
 
        int loc = -1;
        double dist = 0;
        for (int i = 0; i < Edges.Size; ++i)
        {
            double d = Edges[i].Length();
            if (d > dist)
            {
                dist = d;
                loc = i;
            }
        }

        // Still -1 when there are no edges or every length is zero.
        if (loc == -1)
        {
            IwAssert.Fails();
            return null;
        }

        IwPolyEdge bigEdge = Edges[loc];

        IwVector3d pt = bigEdge.Evaluate(0.5);
        IwVector3d normal = bigEdge.PolyFace.GetNormal();
        if (bigEdge.IsManifold())
        {
            // Adding the neighbour's normal before unitizing gives the average direction of the
            // two faces.
            normal += bigEdge.Radial.PolyFace.GetNormal();
        }
        normal.Unitize();
        pt = Area.Exec.DropPointWithNormal(pt, normal);
        bigEdge.PolyBrep.MakeVertexSplitPolyEdge(bigEdge, pt, out IwPolyEdge newEdge, out IwPolyVertex newVertex);
        Edges.InsertAt(loc + 1, newEdge);
        return newVertex;
    }

    internal void UnsewAndDisconnect()
    {
        Area.Exec.OrigPoly.SplitMeshAtEdges(Edges);
        foreach (IwSubBoundaryEdge subEdge in SubEdges)
            subEdge.MateSubEdge = null;
    }

    /// <summary>
    /// n edges give n+1 points: the start of each edge plus the end of the last one. For example, 3
    /// edges give 4 points. These are fitted by a cubic curve with chord-length parameters.
    /// AdjustToDesiredEdgeCount in the sub-edges needs this curve.
    /// </summary>
    internal void CreateBoundaryEdgeCurve()
    {
        // Array of points to interpolate
        IwTArray<IwVector3d> vertexPoints = new ();
        foreach(IwPolyEdge edge in Edges)
        {
            vertexPoints.Add(edge.StartPoint);
        }
        vertexPoints.Add(Edges.LastElement.EndPoint);

        IwBSplineCurve curve;
        IwBSplineCurve.InterpolatePoints(vertexPoints, null, 3, null, null, false, 
            IwCurveParameterizationType.ChordLength,  out curve);

        // Disposes any earlier curve before replacing it.
        if(BoundaryCurve != null)
            BoundaryCurve.Dispose();

        BoundaryCurve = curve;
    }


    internal void BuildSubEdges()
    {
        // Disposing the old sub-edges removes their map entries before new ones are added.
        SubEdges.DisposeContents<IwSubBoundaryEdge>();
        SubEdges.ReSet();   

        // Takes a copy because reading Edges while new sub-edges fill up would rebuild the list
        // from them.
        IwTArray<IwPolyEdge> tsEdges = new (Edges);

        // The constructor registers the sub-edge in SubEdges. With no edges, one empty sub-edge
        // stays registered and the method returns before widths and counts are set.
        IwSubBoundaryEdge subEdge = new (this);

        if (tsEdges.Size == 0) return;

        subEdge.AddPolyEdge(tsEdges.FirstElement);

        IwBoundaryEdge currentAdjFTA = null;
        if (tsEdges.FirstElement.IsManifold())
        {
            currentAdjFTA = Area.Exec.GetBoundaryEdge(subEdge.Edges.FirstElement.Radial);
        }

        // A new sub-edge starts whenever the neighbour across the radial changes. Non-manifold
        // edges give a null neighbour, so consecutive ones group together. For example, neighbours
        // A, A, B, null, null give sub-edges of 2, 1 and 2 edges.
        for (int i = 1; i < tsEdges.Size; ++i)
        {
            IwPolyEdge currentEdge = tsEdges[i];

            // current adjacent fta
            IwBoundaryEdge cafta = null;

            if (currentEdge.IsManifold())
            {
                cafta = Area.Exec.GetBoundaryEdge(currentEdge.Radial);
            }

            if (currentAdjFTA == cafta)
                subEdge.AddPolyEdge(currentEdge);
            else
            {
                subEdge = new (this);
                subEdge.AddPolyEdge(currentEdge);
                currentAdjFTA = cafta;
            }
        }

        UpdateSubEdgeSpanWidths();

        NewEdgeCount = Edges.Size;
    }


    /// <summary>
    /// Also resets each sub-edge's NewEdgeCount to its current edge count, which discards any
    /// pushed targets.
    /// </summary>
    internal void UpdateSubEdgeSpanWidths()
    {
        double totalSpan = 0;
        foreach (IwSubBoundaryEdge subBoundaryEdge in SubEdges)
        {
            double spanWidth = 0;
            foreach (var edge in subBoundaryEdge.Edges)
            {
                spanWidth = edge.Length() + spanWidth;
            }

            subBoundaryEdge.SpanWidth = spanWidth;
            subBoundaryEdge.NewEdgeCount = subBoundaryEdge.Edges.Size;
            totalSpan = totalSpan + spanWidth;
        }
        SpanWidth = totalSpan;
    }


    /// <summary>
    /// Same sum as SpanWidth, but with no side effects; 0 when there are no sub-edges.
    /// </summary>
    internal double LengthOfPolyEdges()
    {
        double length = 0;
        foreach (IwSubBoundaryEdge subBoundaryEdge in SubEdges)
        {
            foreach (var edge in subBoundaryEdge.Edges)
            {
                length = edge.Length() + length;
            }
        }
        return length;
    }


    /// <summary>
    /// Both sides are marked as touched before any counts are pushed. Recursion through
    /// PushNewEdgeCountToBoundaryEdge and the mates' EqualizeOppositeNewEdgeCounts therefore stops
    /// at each pair already visited.
    /// </summary>
    internal void EqualizeOppositeNewEdgeCounts(HashSet<IwBoundaryEdge> touchedEdges)
    {
        IwBoundaryEdge oppospite = OppositeBoundaryEdge;
        if (touchedEdges.Contains(this)) return;
        if (oppospite == null) return;
        if (touchedEdges.Contains(oppospite)) return;

        touchedEdges.Add(this); 
        touchedEdges.Add(oppospite);

        PullEdgeCountFromSubEdges();
        oppospite.PullEdgeCountFromSubEdges();

        this.EqualizeNewEdgeCount(touchedEdges);
    }



    /// <summary>
    /// Only ever raises the smaller count, to the larger one, and only if that side can take it. If
    /// neither side can, the counts stay unequal. The opposite is read without a null check;
    /// EqualizeOppositeNewEdgeCounts calls this only after finding one.
    /// </summary>
    internal void EqualizeNewEdgeCount(HashSet<IwBoundaryEdge> touchedEdges)
    {
        IwBoundaryEdge opposite = OppositeBoundaryEdge;
        
        if (opposite.NewEdgeCount == NewEdgeCount) return;

        // SpecialCase if opposite can take my count exactly push that
        if (opposite.NewEdgeCount < NewEdgeCount && opposite.CanPushNewEdgeCountToBoundaryEdges(NewEdgeCount))
        {
            opposite.PushNewEdgeCountToBoundaryEdge(NewEdgeCount, touchedEdges);
            return;
        }
        if (NewEdgeCount < opposite.NewEdgeCount && CanPushNewEdgeCountToBoundaryEdges(opposite.NewEdgeCount))
        {
            PushNewEdgeCountToBoundaryEdge(opposite.NewEdgeCount, touchedEdges);
            return;
        }
    }

    /// <summary>
    /// Splits newCount over the sub-edges in proportion to span width. No sub-edge goes below 1 or
    /// below its current edge count. The pass order is the Exec descending sort, and the results
    /// are written back in SubEdges order. Example: spans 6 and 4, with 3 and 2 edges, NewEdgeCount
    /// 5 and newCount 7. The floor pass gives 4 and 2 (total 6). The rounding pass gives
    /// floor(4.7)=4 and floor(3.3)=3, so the total reaches 7.
    /// </summary>
    internal IwStatus ComputeTennativeNewSubEdgeCounts(int newCount, IwTArray<int> newSubEdgeCounts)
    {
        UpdateSubEdgeSpanWidths();
        newSubEdgeCounts.ReSet();

        foreach (IwSubBoundaryEdge subEdge in SubEdges)
        {
            newSubEdgeCounts.Add(subEdge.NewEdgeCount);

        }

        // SetSize, ReSet and Append together leave adjustedCounts as a copy of the current counts.
        IwTArray<int> adjustedCounts = [];
        adjustedCounts.SetSize(newSubEdgeCounts.Size);
        adjustedCounts.ReSet();
        adjustedCounts.Append(newSubEdgeCounts);

        IwTArray<IwSubBoundaryEdge> sortedSubEdges = new (SubEdges);
        Area.Exec.BubbleSortSubEdgesDecending(sortedSubEdges);


        int runningTotal = 0;
        int loc = 0;
        foreach(IwSubBoundaryEdge subEdge in sortedSubEdges)
        {
            int desiredNewCount = (int)Math.Floor(subEdge.SpanWidth / SpanWidth * newCount );
            // This is the total count of the other sub-edges, not of the opposite side. The cap
            // keeps this sub-edge plus the others from going over newCount.
            int opposite = NewEdgeCount - subEdge.NewEdgeCount;
            if (desiredNewCount + opposite > newCount)
            {
                desiredNewCount = newCount - opposite;
            }

            if (desiredNewCount < 1)
                desiredNewCount = 1;

            if (desiredNewCount < subEdge.Edges.Size)
                desiredNewCount = subEdge.Edges.Size;


            runningTotal = runningTotal + desiredNewCount;
            adjustedCounts[loc++] = desiredNewCount;
        }

        // Second pass with rounding to nearest; it stops as soon as the total matches.
        if (runningTotal < newCount)
        {
            loc = 0;
            foreach(IwSubBoundaryEdge subEdge in sortedSubEdges)
            {
                double subChunk = subEdge.SpanWidth / SpanWidth;
                runningTotal -= adjustedCounts[loc];
                int fa = (int)Math.Floor(0.5 + subChunk * newCount );
                if (fa < 1)
                    fa = 1;

                if (fa < subEdge.Edges.Size)
                    fa = subEdge.Edges.Size;

                runningTotal += fa;
                adjustedCounts[loc++] = fa;

                if (runningTotal == newCount) break;    

            }

        }

        // Third pass rounds up and applies no minimums.
        if (runningTotal < newCount)
        {
            loc = 0;
            
            foreach (IwSubBoundaryEdge subEdge in sortedSubEdges) {
                double subChunk = subEdge.SpanWidth / SpanWidth;
                runningTotal -= adjustedCounts[loc];
                int fa = (int)Math.Ceiling(subChunk * newCount );
                runningTotal += fa;
                adjustedCounts[loc++] = fa;

                if (runningTotal == newCount) break;
            }
        }


        // A single trimming pass. It takes one away from each entry that is above its sub-edge's
        // current count; the first entry may lose a second one while it exceeds the next entry by
        // more than 2. If the total is still too high, the check below returns Error.
        if (runningTotal > newCount)
        {
            loc = 0;
            foreach (IwSubBoundaryEdge subEdge in sortedSubEdges)
            {
                if(adjustedCounts[loc] > subEdge.NewEdgeCount)
                {
                    adjustedCounts[loc] = adjustedCounts[loc] - 1;
                    --runningTotal;
                    if (runningTotal == newCount)
                        break;

                    if (loc == 0)
                    {
                        // Dont leave first one with only one without taking both
                        if(adjustedCounts.Size > 1)
                        {
                            if(adjustedCounts[0] > adjustedCounts[1] + 2)
                            {
                                adjustedCounts[loc] = adjustedCounts[loc] - 1;
                                --runningTotal;
                                if (runningTotal == newCount)
                                    break;

                            }
                        }
                    }
                }

                ++loc;
            }
        }

        if (runningTotal != newCount)
            return IwStatus.Error;

        // one last check for singles per boundary edge
        for(int i = 0; i < sortedSubEdges.Size; i++)
        {
            IwSubBoundaryEdge subEdge = sortedSubEdges[i];

            if(adjustedCounts[i] == 0)
            {
                adjustedCounts[i] = 1;
                adjustedCounts[0] = adjustedCounts[0] - 1;
                if(adjustedCounts[0] == 0)
                {
                    IwAssert.Fails();
                }
            }


        }


        // Renormalize back to Subedge order
        for(int i = 0; i < sortedSubEdges.Size; i++) { 
            
            IwSubBoundaryEdge curent = sortedSubEdges[i];
            int newCounter = adjustedCounts[i];

            for(int j = 0; j  < SubEdges.Size; j++) {

                if (curent == SubEdges[j])
                {
                    newSubEdgeCounts[j] = newCounter;
                    break;
                }
            }
        }

        return IwStatus.Success;
    }


    internal bool CanPushNewEdgeCountToBoundaryEdges(int newCount)
    {
        // Example: with 4 edges and a ratio of 2, newCount may be at most 8. Lowering the current
        // count is never allowed.
        double maxLimit = Edges.Size * Area.Exec.RatioForMinMaxEdgeSize;
        if (newCount > maxLimit) return false;
        if (newCount < NewEdgeCount) return false;
        return true;
    }



    internal IwStatus PushNewEdgeCountToOnlySubEdges(int newCount, IwSubBoundaryEdge subEdge)
    {
        IwTArray<int> counts = [];

        int existingCount = 0;
        foreach (IwSubBoundaryEdge se in SubEdges)
            if (se != subEdge) 
                existingCount += se.NewEdgeCount;

        int justsub = newCount - existingCount;
        if (justsub > subEdge.Edges.Size * Area.Exec.RatioForMinMaxEdgeSize)
            return IwStatus.Error;

        subEdge.NewEdgeCount = justsub;
        PullEdgeCountFromSubEdges();

        subEdge.MateSubEdge.NewEdgeCount = subEdge.NewEdgeCount;
        subEdge.MateSubEdge.BoundaryEdge.PullEdgeCountFromSubEdges();


        return IwStatus.Success;

    }


    internal IwStatus PushNewEdgeCountToBoundaryEdge(int newCount, HashSet<IwBoundaryEdge> touchedEdges)
    {

        IwTArray<int> counts = [];
        IwStatus status = ComputeTennativeNewSubEdgeCounts( newCount, counts);
        if (status != IwStatus.Success)
        {
            IwAssert.Fails();
            return status;
        }





        int loc = 0;
        foreach (IwSubBoundaryEdge subEdge in SubEdges)
        {
            subEdge.NewEdgeCount = counts[loc++];
            if(subEdge.MateSubEdge != null)
            {
                subEdge.MateSubEdge.NewEdgeCount = subEdge.NewEdgeCount;
                subEdge.MateSubEdge.BoundaryEdge.PullEdgeCountFromSubEdges();
                if(Area.Exec.ProcessedAreas.Contains(subEdge.MateSubEdge.BoundaryEdge.Area))
                {
                    subEdge.MateSubEdge.BoundaryEdge.EqualizeOppositeNewEdgeCounts(touchedEdges);
                }
            }
        }

        // Set last, to the requested value rather than the recomputed sum.
        NewEdgeCount = newCount;
        return IwStatus.Success;
    }




    internal void PullEdgeCountFromSubEdges()
    {
        int total = 0;
        foreach (IwSubBoundaryEdge subEdge in SubEdges)
            total += subEdge.NewEdgeCount;
        NewEdgeCount = total;
    }


    
    internal IwBoundaryEdge CCWBoundaryEdge()
    {

        if (Edges.Size == 0) return null;

        IwPolyEdge lastPolyEdge = Edges.LastElement;
        IwPolyEdge currentPolyeEdge = lastPolyEdge.CCWPolyEdge;

        // Get the boundary edge for the next ccw poly edge
        IwBoundaryEdge currentBoundaryEdge = Area.Exec.GetBoundaryEdge(currentPolyeEdge);

        int count = 0;
        while (currentBoundaryEdge == null)
        {
            // go up the ccw adjacent edge dancing around manifolds until there are not one
            if(currentPolyeEdge.Radial != null)
            {
                IwPolyEdge nextRadialccwEdge = currentPolyeEdge.Radial.CCWPolyEdge;
                currentBoundaryEdge = Area.Exec.GetBoundaryEdge(nextRadialccwEdge);
                currentPolyeEdge = nextRadialccwEdge;
            }

            ++count;
            if (count >= 10000)
                return null;
        }


        return currentBoundaryEdge;
    }


    /// <summary>
    /// Mirror of CCWBoundaryEdge but with a limit of 100. A missing radial returns null.
    /// </summary>
    internal IwBoundaryEdge CWBoundaryEdge()
    {
        if (Edges.Size == 0) return null;

        IwPolyEdge firstPolyEdge = Edges.FirstElement;
        IwPolyEdge currentPolyeEdge = firstPolyEdge.CWPolyEdge;

        // Get the boundary edge for the next cw poly edge
        IwBoundaryEdge currentBoundaryEdge = Area.Exec.GetBoundaryEdge(currentPolyeEdge);

        int count = 0;
        while (currentBoundaryEdge == null)
        {
            // go up the cw adjacent edge dancing around manifolds until there are not one
            if (currentPolyeEdge.Radial == null)
                return null;
            IwPolyEdge nextRadialccwEdge = currentPolyeEdge.Radial.CWPolyEdge;
            currentBoundaryEdge = Area.Exec.GetBoundaryEdge(nextRadialccwEdge);
            currentPolyeEdge = nextRadialccwEdge;


            ++count;
            if (count >= 100)
                return null;
        }


        return currentBoundaryEdge;
    }



    internal bool HasAllAdjacent4Sided()
    {
        foreach (IwPolyEdge pe in Edges)
        {
            if (pe.Radial == null) return false;
            if (pe.Radial.PolyFace.GetNumberOfPolyEdges() != 4)
                return false;
        }

        return true;
    }


    internal bool CanGetAdjacentBoundaryEdges(IwTArray<IwBoundaryEdge> adjacentEdges)
    {
        adjacentEdges.ReSet();
        foreach (IwPolyEdge pe in Edges)
        {
          IwBoundaryEdge fta = Area.Exec.GetAdjacentBoundaryEdge(pe);
          if (fta == null) return false;

            if (adjacentEdges.Size == 0)
                adjacentEdges.Add(fta);
            else if (adjacentEdges.LastElement != fta)
                adjacentEdges.Add(fta);

        }

        if (adjacentEdges.Size == 0) return false;
        return true;
    }





    internal void DrawAndShow()
    {
        Gfx.Cyan(); 
        this.Draw();
        Gfx.Red();
        this.DrawCurve();   


    }
    internal void Draw(int type =0)
    {
        
        if( type == 1)
        {
            foreach (IwPolyEdge pe in Edges)
            {
                pe.Draw();

            }
            return;
        }


        int total = 0;
        foreach (IwSubBoundaryEdge subBoundaryEdge in SubEdges)
        {
            total = total + subBoundaryEdge.NewEdgeCount;
        }

        if(!Area.CanConvertToQuads)
        {
            Gfx.DarkGray();
        }
        else if (total != NewEdgeCount)
        {
            Gfx.Cyan();
            if(Area.ApproximatingSurface != null)
                Area.ApproximatingSurface.DrawUV(3,3);

        }
        else if (OppositeBoundaryEdge != null && NewEdgeCount != OppositeBoundaryEdge.NewEdgeCount)
        {
            Gfx.Black();
        }

        foreach (IwPolyEdge pe in Edges)
        {
            pe.Draw();
        }


        foreach (IwSubBoundaryEdge purdy in SubEdges)
        {
            if (Area.CanConvertToQuads)
                Gfx.ChangeCurrentColor();

            purdy.Draw();
        }


    }


    internal void DrawCurve()
    {
        if(BoundaryCurve != null) BoundaryCurve.Draw();
    }

    public override string ToString()
    {
        StringBuilder sb = new ();
        sb.AppendFormat("Boundary Edge {0} - Edges - {1}, ##_{2}_##, Span = {3}, SubEdges - {4}",
            NodeNumber, Edges.Size, NewEdgeCount, SpanWidth, SubEdges.Size);
        sb.AppendLine();
        for (int i = 0; i < SubEdges.Size; ++i)
        {
            IwSubBoundaryEdge se = SubEdges[i];
            sb.AppendFormat("        {0}) ", i);
            sb.Append(se.ToString() );
            sb.AppendLine();

        }
        return sb.ToString();
    }








}
