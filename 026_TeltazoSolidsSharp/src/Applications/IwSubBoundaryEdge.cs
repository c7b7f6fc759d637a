/*
 * Holds a consecutive run of a boundary edge's poly edges that share one neighbour, together with
 * a target NewEdgeCount. It keeps Exec.EdgeToSubEdgeMap in step: every edge added maps to this
 * sub-edge, and edges removed or disposed lose their entries. AdjustToDesiredEdgeCount makes the
 * target real by squeezing or splitting edges. It then spaces the vertices evenly along the
 * boundary curve and rebuilds the mate sub-edge from the radials.
 */
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using System.Text;

namespace Teltazo.SolidsSharp.Applications;



internal class IwSubBoundaryEdge : IwAObject
{

    private static int Counter;



    internal IwTArray<IwPolyEdge> Edges { get; set; } = [];

    internal IwSubBoundaryEdge(IwBoundaryEdge boundaryEdge)
    {
        ++Counter;

        NodeNumber = Counter;
        boundaryEdge.SubEdges.Add(this);
        BoundaryEdge = boundaryEdge;

        // Sets the field directly; going through the setter with -1 against zero edges would raise
        // the message.
        m_NewEdgeCount = -1;
    }

    ///// <summary>
    ///// Dispose Unmanaged Resources
    ///// </summary>
    protected override void Dispose(bool disposing)
    {
        if (!IsDisposed)
        {
            if (disposing)
            {
                foreach (IwPolyEdge pe in Edges)
                {
                    BoundaryEdge.Area.Exec.EdgeToSubEdgeMap.Remove(pe);
                }
                Edges.ReSet();
                Edges.Dispose();
            }

            base.Dispose(disposing);
        }
    }




    internal double SpanWidth { get; set; }
    internal IwExtent1d Interval { get; set; }

    private int m_NewEdgeCount = -1;
    internal int NewEdgeCount
    {
        get => m_NewEdgeCount;
        set {
            // Values below the edge count are reported but still stored.
            if(value < Edges.Size)
            {
                IwAssert.Message("Big Issue");
            }
            m_NewEdgeCount = value;
        } 
    }

    internal IwBoundaryEdge BoundaryEdge { get; set; }
    internal IwSubBoundaryEdge MateSubEdge { get; set; }


    /// <summary>
    /// Unmapped subedges are not in the map any longer so have to figure out what they are
    /// </summary>
    /// <returns></returns>
    internal IwSubBoundaryEdge FindMateSubEdge()
    {
        if (Edges.Size == 0) return null;
        IwPolyEdge pe = Edges.FirstElement;
        // Only the first edge's radial is checked.
        if (!pe.IsManifold()) return null;

        IwPolyEdge radial = pe.Radial;
        if (!BoundaryEdge.Area.Exec.EdgeToSubEdgeMap.ContainsKey(radial)) return null;
        return BoundaryEdge.Area.Exec.EdgeToSubEdgeMap[radial];
    }



    internal void AdjustToDesiredEdgeCount(int desiredCount)
    {
        double totalLength = 0;
        bool changed = false;
        if (desiredCount < Edges.Size)
        {
            // The whole boundary edge's length, taken before the mesh changes, sets the spacing
            // tolerance to one thousandth of it.
            totalLength = BoundaryEdge.LengthOfPolyEdges();

            int count = Edges.Size;
            for (int i = desiredCount; i < count; i++)
            {
                IwPolyEdge last = Edges.LastElement;
                BoundaryEdge.Area.Exec.OrigPoly.SqueezeEdge(last, last.EndVertex, false, true);
                Edges.RemoveLast();
                BoundaryEdge.Area.Exec.EdgeToSubEdgeMap.Remove(last);
            }
            changed = true;
        }
        else if (desiredCount > Edges.Size)
        {
            totalLength = BoundaryEdge.LengthOfPolyEdges();
            for (int i = Edges.Size; i < desiredCount; ++i)
            {
                IwPolyEdge pe = Edges.FirstElement;

                IwVector3d pt = pe.Evaluate(0.9);
                BoundaryEdge.Area.Exec.OrigPoly.MakeVertexSplitPolyEdge(pe, pt, null, out IwPolyEdge newEdge, out IwPolyVertex newVertex);
                Edges.InsertAt(1, newEdge, 1);
                BoundaryEdge.Area.Exec.EdgeToSubEdgeMap.Add(newEdge, this);
            }
            changed = true;
        }


        if (changed)
        {
            NewEdgeCount = Edges.Size;

            // Now traverse the edges reseting the vertex points
            IwPolyVertex leftVertex = Edges.FirstElement.StartVertex; 
            IwPolyVertex rightVertex = Edges.LastElement.EndVertex;

            // Init with current vertices
            double interval0 = BoundaryEdge.BoundaryCurve.ClosestPoint(leftVertex.Point);
            double interval1 = BoundaryEdge.BoundaryCurve.ClosestPoint(rightVertex.Point);
            if (interval1 < interval0)
            {
                IwAssert.Fails();
            }

            int numPoints = Edges.Size;
            IwTArray<IwVector3d> points = [];
            // numPoints equals the edge count, so point i becomes the start of edge i; point 0 is
            // the unchanged start vertex.
            BoundaryEdge.BoundaryCurve.EquallySpacedPoints(interval0, interval1, numPoints, totalLength / 1000, points, null);
            // The first one is the same so skip it
            for (int i = 1; i < Edges.Size; ++i)
            {
                IwPolyEdge pe = Edges[i];
                pe.StartVertex.Point = points[i];
            }

            SyncronizeAndUpdateMateSubEdge();
        }

        // Runs even when nothing changed, so the boundary total always reflects the sub-edge
        // counts.
        BoundaryEdge.PullEdgeCountFromSubEdges();
    }


    internal void SyncronizeAndUpdateMateSubEdge()
    {
        if (MateSubEdge == null) return;

        IwTArray<IwPolyEdge> orig = [];
        foreach (IwPolyEdge pe in Edges)
        {
            orig.Add(pe.Radial);
        }
        orig.ReverseArray();    

        foreach (IwPolyEdge pe in MateSubEdge.Edges)
        {
            BoundaryEdge.Area.Exec.EdgeToSubEdgeMap.Remove(pe);
        }

        MateSubEdge.Edges.ReSet();
        MateSubEdge.Edges.Append(orig);
        MateSubEdge.NewEdgeCount = MateSubEdge.Edges.Size;

        foreach (IwPolyEdge pe in MateSubEdge.Edges)
        {
            BoundaryEdge.Area.Exec.EdgeToSubEdgeMap.Add(pe, MateSubEdge);
        }
    }

    internal void AddPolyEdge(IwPolyEdge edge)
    {
        Edges.Add(edge);
        if (BoundaryEdge.Area.Exec.EdgeToSubEdgeMap.ContainsKey(edge))
        {
            BoundaryEdge.Area.Exec.EdgeToSubEdgeMap.Remove(edge);
        }
        BoundaryEdge.Area.Exec.EdgeToSubEdgeMap.Add(edge, this);
    }

    internal void Draw()
    {

        if(!BoundaryEdge.HasGoodRatio)
        {
            Gfx.DarkGray();
        }
        // size adjust color
        else if (BoundaryEdge.OppositeBoundaryEdge != null && BoundaryEdge.NewEdgeCount != BoundaryEdge.OppositeBoundaryEdge.NewEdgeCount)
        {
            Gfx.Black();
        }


        // Draw binormal indicator
        foreach(IwPolyEdge e in Edges)
        {
            double d = e.Length();
            IwVector3d binormal = e.ComputeBinormal(); 
            binormal = binormal * d / 20;
            IwVector3d p0 = e.StartPoint + binormal;
            IwVector3d p1 = e.EndPoint + binormal;
            p0.Draw(); 
            Gfx.DrawLine(p0, p1);

        }
        // Draw indicator for numbers
        IwPolyEdge pick = Edges.FirstElement;
        // With more than 5 edges the label sits near the middle; with 8 edges, for example, it
        // uses index 3.
        if (Edges.Size > 5) pick = Edges[Edges.Size / 2 - 1];
        double scalar = pick.Length(); 
        IwVector3d opposite = BoundaryEdge.Edges.FirstElement.CWPolyEdge.CWVector + BoundaryEdge.Edges.LastElement.CCWPolyEdge.CCWVector;
        // Returns before the label if the two neighbouring directions cancel out.
        if (opposite.IsZeroVector()) return;
        opposite.Unitize(); 
        opposite = opposite * scalar / 4;

        IwVector3d dir = pick.CCWVector;
        dir.Unitize();
        IwVector3d loc = (pick.StartPoint + pick.EndPoint) / 2 + opposite;


        IwAxis2Placement Cs = new IwAxis2Placement(loc, dir, opposite);

        IwBoundaryEdge be = BoundaryEdge.OppositeBoundaryEdge;

        if (MateSubEdge != null && MateSubEdge.NewEdgeCount != NewEdgeCount)
            Gfx.Cyan();     
        if(be == null) be = BoundaryEdge;

        // The label shows this target, then the edge count in brackets, then the boundary total
        // over the opposite side's total.
        Gfx.DrawString(NewEdgeCount.ToString() + " (" + Edges.Size.ToString() + ") " + BoundaryEdge.NewEdgeCount.ToString() + "/" + be.NewEdgeCount.ToString(), Cs, scalar / 4);

        Gfx.Cyan();

        // The last edge gets a cyan marker offset by 1/6 of its length.
        IwPolyEdge lastPoly = Edges.LastElement;
        double eleng = lastPoly.Length();
        IwVector3d binormal2 = lastPoly.ComputeBinormal();
        binormal2 = binormal2 * eleng / 6;
        IwVector3d q0 = lastPoly.StartPoint + binormal2;
        IwVector3d q2 = lastPoly.EndPoint + binormal2;
        q0.Draw(); 
        Gfx.DrawLine(q0, q2);

    }


    public override string ToString()
    {
        StringBuilder sb = new ();

        bool hasMate = MateSubEdge != null;

        int opIndex = 0;
        int subIndex = 0; 
        IwSubBoundaryEdge op = FindMateSubEdge();
        if(op != null)
        {
            opIndex = op.NodeNumber;
            IwTracedArea ta = op.BoundaryEdge.Area;
            if(ta != null) subIndex = ta.NodeNumber;
        }


        sb.AppendFormat("SubE {0}, {1}, Orig Count {2}, *_{3}_*, Mate FTA = {4}, Mate SubE = {5} ", 
            NodeNumber, hasMate, Edges.Size, NewEdgeCount, subIndex, opIndex);
        return sb.ToString();
    }
}
