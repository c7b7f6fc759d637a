/*
 * Tracks a contiguous run of polygon edges along one boundary edge and keeps its count and vertex
 * spacing in step with a mating run across the shared edges. Every edge that is added, split or
 * removed is also recorded in or dropped from the executor's EdgeToSubEdgeMap, and FindMateSubEdge
 * uses that map to reach the sub edge that owns a radial edge. AdjustToDesiredEdgeCount splits or
 * squeezes edges, respaces the interior vertices along the boundary curve, copies the reversed
 * radial edges into MateSubEdge and then lets the boundary edge recompute its total. Draw and
 * ToString show the counts for inspection.
 */
using System.Text;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Gfx = Teltazo.SolidsSharp.Core.Gfx;

namespace Teltazo.SolidsApplications
{
    public class IwSubBoundaryEdge : IwAObject
    {
        /// <summary>
        /// Shared by all instances; each construction takes the next value as its NodeNumber, so
        /// the first sub edge is numbered 1.
        /// </summary>
        private static int Counter;

        /// <summary>
        /// Ordered run of edges; each entry should map back to this object in EdgeToSubEdgeMap, and
        /// Dispose, AdjustToDesiredEdgeCount and SyncronizeAndUpdateMateSubEdge keep that map
        /// matching the array.
        /// </summary>
        public IwTArray<IwPolyEdge> Edges { get; set; } = new IwTArray<IwPolyEdge>();

        public IwSubBoundaryEdge(IwBoundaryEdge boundaryEdge)
        {
            ++Counter;
            NodeNumber = Counter;
            // The parent's SubEdges list gains this object before any edges are added.
            boundaryEdge.SubEdges.Add(this);
            BoundaryEdge = boundaryEdge;
            // Writes the field directly, so the setter's comparison with Edges.Size is bypassed;
            // -1 marks a count that has not been set.
            m_NewEdgeCount = -1;
        }

        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    // Map entries are removed before the array is cleared, because afterwards the
                    // edges could no longer be found.
                    foreach (var polyEdge in Edges)
                    {
                        BoundaryEdge.Area.Exec.EdgeToSubEdgeMap.Remove(polyEdge);
                    }

                    Edges.ReSet();
                    Edges.Dispose();
                }

                base.Dispose(disposing);
            }
        }

        public double SpanWidth { get; set; }

        public IwExtent1d Interval { get; set; }

        private int m_NewEdgeCount = -1;

        public int NewEdgeCount
        {
            get { return m_NewEdgeCount; }
            set
            {
                // A value below the current edge count only raises an assertion message; the value
                // is still stored.
                if (value < Edges.Size)
                {
                    IwAssert.Message("Big Issue");
                }

                m_NewEdgeCount = value;
            }
        }

        public IwBoundaryEdge BoundaryEdge { get; set; }

        public IwSubBoundaryEdge MateSubEdge { get; set; }

        public IwSubBoundaryEdge FindMateSubEdge()
        {
            if (Edges.Size == 0)
            {
                return null;
            }

            // Only the first edge's radial is looked up; null comes back for an empty run, a
            // non-manifold first edge, or a radial that no sub edge owns.
            var edge = Edges.FirstElement;

            if (!edge.IsManifold())
            {
                return null;
            }

            var radialEdge = edge.Radial;

            if (BoundaryEdge.Area.Exec.EdgeToSubEdgeMap.ContainsKey(radialEdge))
            {
                var subEdge = BoundaryEdge.Area.Exec.EdgeToSubEdgeMap[radialEdge];

                return subEdge;
            }

            return null;
        }

        public void AdjustToDesiredEdgeCount(int desiredCount)
        {
            // Length is measured before the edges change and later sets the point-spacing
            // tolerance to a thousandth of it.
            double length = 0.0;
            bool taskDone = false;

            if (desiredCount < Edges.Size)
            {
                length = BoundaryEdge.LengthOfPolyEdges();

                // Removes Size - desiredCount edges from the end; for example, 5 edges with
                // desiredCount 3 squeezes two. Each one is collapsed in the polygon and then
                // dropped from the array and the map.
                for (int j = Edges.Size, i = desiredCount; i < j; ++i)
                {
                    var polyEdge1 = Edges.LastElement;
                    BoundaryEdge.Area.Exec.OrigPoly.SqueezeEdge(polyEdge1, polyEdge1.EndVertex, false, true);
                    Edges.RemoveLast();
                    BoundaryEdge.Area.Exec.EdgeToSubEdgeMap.Remove(polyEdge1);
                }

                taskDone = true;
            }
            else if (desiredCount > Edges.Size)
            {
                length = BoundaryEdge.LengthOfPolyEdges();

                // Adds desiredCount - Size edges, each made by splitting the current first edge at
                // parameter 0.9.
                for (int j = Edges.Size, i = j; i < desiredCount; ++i)
                {
                    var polyEdge1 = Edges.FirstElement;

                    var pnt = polyEdge1.Evaluate(0.9);

                    IwPolyVertex polyVert;
                    IwPolyEdge newPolyEdge;

                    BoundaryEdge.Area.Exec.OrigPoly.MakeVertexSplitPolyEdge(polyEdge1, pnt, true, out newPolyEdge, out polyVert);

                    // The new edge goes in at index 1, directly after the first, so the first edge
                    // is again the one split on the next pass.
                    Edges.InsertAt(1, newPolyEdge, 1);

                     BoundaryEdge.Area.Exec.EdgeToSubEdgeMap.Add(newPolyEdge, this);
                }

                taskDone = true;
            }

            if (taskDone)
            {
                // Set after resizing, so the setter's check against Edges.Size passes.
                NewEdgeCount = Edges.Size;

                var pntStart = Edges.FirstElement.StartVertex;
                var pntEnd   = Edges.LastElement.EndVertex;
               
                var uStart  = BoundaryEdge.BoundaryCurve.ClosestPoint(pntStart.Point);
                var uEnd    = BoundaryEdge.BoundaryCurve.ClosestPoint(pntEnd.Point);

                // Curve parameters must increase from the run's start to its end; otherwise the
                // assertion fails.
                if (uEnd < uStart)
                {
                    IwAssert.Fails();
                }

                int count = Edges.Size;

                var points = new IwTArray<IwVector3d>();

                // Asks for Edges.Size points from uStart to uEnd, with a tolerance of length/1000;
                // for example, a length of 10.0 gives 0.01.
                BoundaryEdge.BoundaryCurve.EquallySpacedPoints(uStart, uEnd, count, length / 1000, points, null);

                // Starting at 1 leaves the run's first start vertex and last end vertex in place
                // and moves only the interior vertices to points[i].
                for (int i = 1; i < Edges.Size; ++i)
                {
                    Edges[i].StartVertex.Point = points[i];
                }

                // The mate is refreshed only when the edge count changed.
                SyncronizeAndUpdateMateSubEdge();
            }

            // Runs even when the count already matched, so the boundary edge always recomputes its
            // total from its sub edges.
            BoundaryEdge.PullEdgeCountFromSubEdges();
        }

        public void SyncronizeAndUpdateMateSubEdge()
        {
            if (MateSubEdge == null)
            {
                return;
            }

            // Radials are collected in this run's order and then reversed before they become the
            // mate's run.
            var tmpArray = new IwTArray<IwPolyEdge>();

            foreach (var edge1 in Edges)
            {
                tmpArray.Add(edge1.Radial);
            }

            tmpArray.ReverseArray();

            // The mate's old edges leave the map before its array is cleared; the new ones are
            // then registered, leaving each radial mapped to MateSubEdge.
            foreach (var edge2 in MateSubEdge.Edges)
            {
                BoundaryEdge.Area.Exec.EdgeToSubEdgeMap.Remove(edge2);
            }

            MateSubEdge.Edges.ReSet();
            MateSubEdge.Edges.Append(tmpArray);

            // Assigned after Append, so the new count is not below Edges.Size.
            MateSubEdge.NewEdgeCount = MateSubEdge.Edges.Size;

            foreach (var edge in  MateSubEdge.Edges)
            {
                BoundaryEdge.Area.Exec.EdgeToSubEdgeMap.Add(edge, MateSubEdge);
            }
        }

        public void AddPolyEdge(IwPolyEdge edge)
        {
            Edges.Add(edge);

            // An edge that is already mapped, even to another sub edge, is remapped to this one;
            // the array itself is not checked for duplicates.
            if (BoundaryEdge.Area.Exec.EdgeToSubEdgeMap.ContainsKey(edge))
            {
                BoundaryEdge.Area.Exec.EdgeToSubEdgeMap.Remove(edge);
            }

            BoundaryEdge.Area.Exec.EdgeToSubEdgeMap.Add(edge,this);
        }

        public void Draw()
        {
            // Dark gray marks a boundary edge without a good ratio, and black marks a count that
            // differs from the opposite boundary edge; otherwise the current colour is kept.
            if (!BoundaryEdge.HasGoodRatio)
            {
                Gfx.DarkGray();
            }
            else if (BoundaryEdge.OppositeBoundaryEdge != null && (BoundaryEdge.NewEdgeCount != BoundaryEdge.OppositeBoundaryEdge.NewEdgeCount))
            {
                Gfx.Black();
            }

            foreach (var edge in Edges)
            {           
                double len = (edge.Length());

                var binormal = edge.ComputeBinormal();

                // Each edge is drawn offset along its binormal by a twentieth of its length.
                binormal = binormal * len / 20;

                var start = edge.StartPoint + binormal;
                var end   = edge.EndPoint   + binormal;

                start.Draw();

                Gfx.DrawLine(start, end);
            }

            var text = Edges.FirstElement;

            // Runs of more than five edges get their label near the middle, e.g. index 3 for 8
            // edges; shorter runs use the first edge.
            if (Edges.Size > 5)
            {
                text = Edges[(Edges.Size / 2) - 1];
            }

            double textlen = text.Length();

            // Combines the neighbouring edges' vectors at both ends of the parent boundary edge; a
            // zero sum returns early and skips both the label and the last-edge highlight.
            var dirVec = this.BoundaryEdge.Edges.FirstElement.CWPolyEdge.CWVector + this.BoundaryEdge.Edges.LastElement.CCWPolyEdge.CCWVector;

            if (dirVec.IsZeroVector())
            {
                return;
            }

            dirVec.Unitize();
            
            dirVec = dirVec * textlen / 4;
         
            var zdir  = text.CCWVector;

            zdir.Unitize();

            var pnt   = (text.StartPoint + text.EndPoint) / 2;

            pnt = pnt + dirVec;

            var axisPlc = new IwAxis2Placement(pnt, zdir, dirVec);

            var oppositeEdge = BoundaryEdge.OppositeBoundaryEdge;

            // Cyan flags a mate whose target count differs from this one.
            if (MateSubEdge != null && MateSubEdge.NewEdgeCount != NewEdgeCount )
            {
                Gfx.Cyan();
            }

            // Without an opposite edge, the parent's own count fills both sides of the slash.
            if (oppositeEdge == null )
            {
                oppositeEdge = BoundaryEdge;
            }

            // The label reads the target count, the actual edge count in brackets, then the parent
            // and opposite targets, e.g. "4 (3) 6/6".
            Gfx.DrawString(NewEdgeCount.ToString() + " (" + Edges.Size.ToString() +  ") " + BoundaryEdge.NewEdgeCount.ToString() + "/" + oppositeEdge.NewEdgeCount.ToString(), axisPlc, textlen / 4);

            Gfx.Cyan();

            // The last edge is redrawn in cyan with a larger offset, a sixth of its length, to
            // mark the end of the run.
            var edge1 = Edges.LastElement;

            double edgeLength1 = (edge1.Length());

            var binormal1 = edge1.ComputeBinormal();

            binormal1 = binormal1 * edgeLength1 / 6;

            var start1 = edge1.StartPoint + binormal1;
            var end1   = edge1.EndPoint + binormal1;

            start1.Draw();

            Gfx.DrawLine(start1, end1);
        }

        public override string ToString()
        {
            var strBuild = new StringBuilder();

            // lhs reports whether MateSubEdge is set, while the mate numbers come from the map
            // lookup in FindMateSubEdge, so the two can disagree.
            bool lhs     = MateSubEdge!= null;

            int num      = 0;
            // Both stay 0 when no mate is found or when the mate's area is null.
            int areaNum  = 0;

            var mateEnd  = FindMateSubEdge();

            if (mateEnd != null)
            {
                num = mateEnd.NodeNumber;

                var area = mateEnd.BoundaryEdge.Area ;

                if (area != null)
                {
                    areaNum = area.NodeNumber;
                }
            }

            strBuild.AppendFormat("SubE {0}, {1}, Orig Count {2}, *_{3}_*, Mate FTA = {4}, Mate SubE = {5} ",
            
                NodeNumber, lhs, Edges.Size, NewEdgeCount, areaNum, num);

            return strBuild.ToString();
        }
    }
}
