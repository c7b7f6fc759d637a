/*
 * Holds the boundary sides of a flow transition area and works out how many new poly edges each
 * side and its pieces should get. An IwBoundaryEdge owns an ordered run of poly edges and a list
 * of IwSubBoundaryEdge pieces, and each piece registers its poly edges in the optimizer's
 * EdgeToSubEdgeMap. A piece finds its mate across the boundary through that map by way of the
 * radial poly edge. Counts move in three ways: pulled up from the pieces, pushed down to them in
 * proportion to span width, or copied across to a mate piece. IwBoundaryEdgeSorter keeps boundary
 * edges ordered by MergeCost, which must not change while an edge is in the tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Sorting;

namespace Teltazo.SolidsSharp.ApplicationsNew
{

    /// <summary>
    /// Sorted set of boundary edges, ordered by IwBoundaryEdge.CompareTo, which compares MergeCost
    /// alone.
    /// </summary>
    internal class IwBoundaryEdgeSorter : IwAObject
    {
        internal void Add( IwBoundaryEdge de )
        {
            // Equal MergeCost compares as a duplicate in the tree, so the cost is nudged up by a
            // relative 1e-12 (the smallest double when that is zero) until it is unique. The key
            // must not change while the item is in the tree, or Remove will not find it.
            while (m_treeSort.Contains( de ))
            {
                double bump = de.MergeCost * 1e-12;
                de.MergeCost = de.MergeCost + (bump != 0.0 ? bump : double.Epsilon);
            }
            m_treeSort.Add( de );
        }
        /// <summary>
        /// The tree finds the item by MergeCost, so the cost must be the same as when Add stored
        /// it.
        /// </summary>
        internal void Remove( IwBoundaryEdge de )
        {
            m_treeSort.Remove( de );
        }
        internal int Count { get { return m_treeSort.Count; } }
        /// <summary>
        /// Returns the item ordered first by CompareTo, which is the one with the lowest MergeCost.
        /// </summary>
        internal IwBoundaryEdge First()
        {
            return m_treeSort.First();
        }
        internal bool Contains( IwBoundaryEdge de )
        {
            return m_treeSort.Contains( de );
        }
        internal TreeBag<IwBoundaryEdge> m_treeSort = new TreeBag<IwBoundaryEdge>();
    }

    /// <summary>
    /// One piece of a boundary edge, made of poly edges that share the same mate piece across the
    /// boundary.
    /// </summary>
    internal class IwSubBoundaryEdge : IwAObject
    {

        /// <summary>
        /// Shared by every sub edge and counted apart from IwBoundaryEdge's counter, so NodeNumber
        /// is unique only among sub edges.
        /// </summary>
        private static int Counter = 0;

        internal IwTArray<IwPolyEdge> PolyEdges { get; set; } = new IwTArray<IwPolyEdge>();

        /// <summary>
        /// Adds itself to edge.SubEdges, so making a sub edge is enough to attach it.
        /// BoundaryEdge.OwningFTA must be set before AddPolyEdge, FindMateSubEdge or Dispose run,
        /// because each of them goes through its optimizer.
        /// </summary>
        internal IwSubBoundaryEdge( IwBoundaryEdge edge )
        {

            Counter++;
            NodeNumber = Counter;
            edge.SubEdges.Add( this );
            BoundaryEdge = edge;

        }

        protected override void Dispose( bool disposing )
        {

            if (IsDisposed)
                return;

            if (disposing == true)
            {

                // Takes each poly edge out of the shared map, so no later lookup can return this
                // disposed piece.
                foreach (IwPolyEdge pedge in PolyEdges)
                {

                    BoundaryEdge.OwningFTA.Optimizer.EdgeToSubEdgeMap.Remove( pedge );

                }
                PolyEdges.ReSet();
                PolyEdges.Dispose();

            }

            base.Dispose( disposing );

        }
        internal double SpanWidth { get; set; }

        internal int NewEdgeCount { get { return m_NewEdgeCount; } set { m_NewEdgeCount = value; } }

        internal int OldEdgeCount { get; set; }

        internal IwBoundaryEdge BoundaryEdge { get; set; }

        internal IwSubBoundaryEdge MateSubEdge { get; set; }

        /// <summary>
        /// Looks only at the first poly edge. Its radial is the same edge seen from the face
        /// across, and the map gives the piece that owns that radial. Returns null when the piece
        /// has no poly edges, the first edge is not manifold, or the radial has no piece.
        /// </summary>
        internal IwSubBoundaryEdge FindMateSubEdge()
        {

            if (PolyEdges.Size == 0)
            {
                return null;
            }
            IwPolyEdge pedge = PolyEdges.FirstElement;
            if (pedge.IsManifold() == false)
            {
                return null;
            }
            IwPolyEdge matePedge = pedge.Radial;
            if (!BoundaryEdge.OwningFTA.Optimizer.EdgeToSubEdgeMap.ContainsKey( matePedge ))
            {
                return null;
            }
            return BoundaryEdge.OwningFTA.Optimizer.EdgeToSubEdgeMap[matePedge];

        }

        /// <summary>
        /// A poly edge maps to the last piece that added it. The old entry is removed first so the
        /// map's Add never meets a key that is already there.
        /// </summary>
        internal void AddPolyEdge( IwPolyEdge edge )
        {
            PolyEdges.Add( edge );
            if (BoundaryEdge.OwningFTA.Optimizer.EdgeToSubEdgeMap.ContainsKey( edge ))
            {
                BoundaryEdge.OwningFTA.Optimizer.EdgeToSubEdgeMap.Remove( edge );
            }
            BoundaryEdge.OwningFTA.Optimizer.EdgeToSubEdgeMap.Add( edge, this );
        }

        /// <summary>
        /// Copies this piece's count onto the mate and keeps the mate's previous count in
        /// OldEdgeCount. Nothing happens when MateSubEdge is unset.
        /// </summary>
        internal void PushNewSubEdgeCountAcrossBoundary()
        {

            IwSubBoundaryEdge matedSubEdge = MateSubEdge;
            if (matedSubEdge == null)
            {
                return;

            }

            matedSubEdge.OldEdgeCount = matedSubEdge.NewEdgeCount;
            matedSubEdge.NewEdgeCount = NewEdgeCount;

        }

        /// <summary>
        /// Shifts each poly edge along its binormal by a tenth of its length, so the piece is drawn
        /// beside the mesh edge and not on top of it.
        /// </summary>
        internal void Draw()
        {
            foreach (IwPolyEdge pedge in PolyEdges)
            {

                double len = pedge.Length();
                IwVector3d binormal = pedge.ComputeBinormal();
                binormal = binormal * len / 10.0;
                IwVector3d s = pedge.StartPoint + binormal;
                IwVector3d e = pedge.EndPoint + binormal;
                s.Draw();
                Gfx.DrawLine( s, e );

            }
        }

        public override string ToString()
        {

            StringBuilder sbdr = new StringBuilder();

            // Reports the stored MateSubEdge, while the mate numbers below come from a fresh map
            // lookup, so the two can disagree.
            bool hasMateSubEdge = MateSubEdge != null;
            int ownerFTANumber = 0;
            int mateSubBoundaryEdgeNumber = 0;
            IwSubBoundaryEdge mateSubBoundaryEdge = FindMateSubEdge();
            if (mateSubBoundaryEdge != null)
            {
                mateSubBoundaryEdgeNumber = mateSubBoundaryEdge.NodeNumber;
                IwFlowTransitionArea ownerFTA = mateSubBoundaryEdge.BoundaryEdge.OwningFTA;
                if (ownerFTA != null)
                {
                    ownerFTANumber = ownerFTA.NodeNumber;
                }
            }

            sbdr.AppendFormat( "SubE {0}, {1}, Orig Count {2}, **_{3}_**, Mate FTA = {4}, Mate SubE = {5} ",
                this.NodeNumber, hasMateSubEdge, this.PolyEdges.Size, this.NewEdgeCount, ownerFTANumber,
                mateSubBoundaryEdgeNumber );

            return sbdr.ToString();

        }

        private int m_NewEdgeCount;

    }
    /// <summary>
    /// One side of a flow transition area. It is an ordered run of poly edges from its first start
    /// point to its last end point, split into sub edges.
    /// </summary>
    internal class IwBoundaryEdge : IwAObject, IComparable<IwBoundaryEdge>
    {

        internal IwTArray<IwPolyEdge> EdgesOfBoundary;
        private static int Counter = 0;

        internal IwFlowTransitionArea OwningFTA { get; set; }

        internal double MergeCost { get; set; }

        internal IwCurve BoundaryCurve { get; set; }

        internal int PavingLevel { get; set; }

        internal double MinimumSpanWidth { get; set; }

        internal double SpanWidth { get; set; }

        internal int NewEdgeCount { get; set; }

        internal IwTArray<IwSubBoundaryEdge> SubEdges { get; set; } = new IwTArray<IwSubBoundaryEdge>();

        /// <summary>
        /// Takes two counter-clockwise steps round the area. It throws if the first step returns
        /// null.
        /// </summary>
        internal IwBoundaryEdge OppositeBoundaryEdge
        {

            get
            {

                return this.CCWBoundaryEdge().CCWBoundaryEdge();

            }

        }

        /// <summary>
        /// OwningFTA is not set here. It must be assigned before any method that reaches the
        /// optimizer is called.
        /// </summary>
        internal IwBoundaryEdge( IwTArray<IwPolyEdge> edges )
        {

            Counter++;
            NodeNumber = Counter;
            EdgesOfBoundary = new IwTArray<IwPolyEdge>( edges );
            // A very large start cost puts an edge with no computed cost after every edge whose
            // cost has been computed.
            MergeCost = 1.7976931348623158e+307;

        }

        internal IwBoundaryEdge( IwFlowTransitionArea fta )
        {

            Counter++;
            NodeNumber = Counter;

            this.OwningFTA = fta;

            EdgesOfBoundary = new IwTArray<IwPolyEdge>();
            MergeCost = 1.7976931348623158e+307;

        }

        /// <summary>
        /// Gives the chord from the first start point to the last end point, not the sum of the
        /// edges.
        /// </summary>
        internal IwVector3d ComputeCCWVector()
        {

            return EdgesOfBoundary.LastElement.EndPoint - EdgesOfBoundary.FirstElement.StartPoint;

        }

        protected override void Dispose( bool disposing )
        {

            if (IsDisposed)
                return;

            if (disposing == true)
            {

                if (SubEdges != null)
                {
                    // The sub edges are disposed while OwningFTA is still set, because each one
                    // uses it to clear its map entries.
                    SubEdges.DisposeContents();
                    SubEdges.ReSet();
                    SubEdges.Dispose();
                    SubEdges = null;
                }


                if (EdgesOfBoundary != null)
                {

                    EdgesOfBoundary.Dispose();

                }
            }

            base.Dispose( disposing );

        }

        /// <summary>
        /// The boundary count becomes the sum of its pieces' counts. For example, pieces with 3 and
        /// 2 give 5.
        /// </summary>
        internal void PullEdgeCountFromSubEdges()
        {

            int sizeOfSubEdges = 0;
            foreach (IwSubBoundaryEdge ssbe in this.SubEdges)
            {
                sizeOfSubEdges += ssbe.NewEdgeCount;
            }
            NewEdgeCount = sizeOfSubEdges;

        }

        /// <summary>
        /// Spreads newCount over the pieces in proportion to SpanWidth / this.SpanWidth, never
        /// giving a piece fewer than its poly edges. The result goes into newSubEdgeCounts in
        /// SubEdges order. It returns Error when newCount is below the current NewEdgeCount or the
        /// shares cannot be made to sum to newCount.
        /// </summary>
        internal IwStatus ComputeTennativeNewSubEdgeCounts( int newCount, IwTArray<int> newSubEdgeCounts )
        {

            newSubEdgeCounts.ReSet();

            foreach (IwSubBoundaryEdge ssbe in this.SubEdges)
            {
                // Starts from the current counts, so any piece not overwritten at the end keeps
                // its count.
                newSubEdgeCounts.Add( ssbe.NewEdgeCount );
            }

            IwTArray<int> sizes = new IwTArray<int>();
            sizes.SetSize( newSubEdgeCounts.Size );

            // The sizes array is indexed in this sorted order. The loop at the end maps it back to
            // SubEdges order.
            IwTArray<IwSubBoundaryEdge> descendingShortSubEdges = new IwTArray<IwSubBoundaryEdge>( SubEdges );
            OwningFTA.Optimizer.BubbleSortSubEdgesDecending( descendingShortSubEdges );
            if (newCount > this.NewEdgeCount)
            {

                int sum = 0;
                int indx = 0;
                foreach (IwSubBoundaryEdge subedge in descendingShortSubEdges)
                {

                    // First pass rounds down. For example, with spans 7 and 3 of 10 and newCount
                    // 5, floor(3.5)=3 and floor(1.5)=1, so the sum is 4.
                    int noOfPatches = (int)System.Math.Floor( subedge.SpanWidth / this.SpanWidth * newCount );
                    if (noOfPatches < subedge.PolyEdges.Size)
                    {
                        noOfPatches = subedge.PolyEdges.Size;
                    }
                    sum += noOfPatches;
                    sizes[indx++] = noOfPatches;

                }

                // Second pass rounds to nearest and stops as soon as the sum is met. In the
                // example, 0.5+3.5 gives 4, the sum becomes 4-3+4=5, and the loop breaks.
                if (sum < newCount)
                {

                    indx = 0;
                    foreach (IwSubBoundaryEdge subedge in descendingShortSubEdges)
                    {

                        double ratio = subedge.SpanWidth / this.SpanWidth;
                        sum -= sizes[indx];
                        int noOfPatches = (int)System.Math.Floor( 0.5 + ratio * newCount );
                        if (noOfPatches < subedge.PolyEdges.Size)
                        {
                            noOfPatches = subedge.PolyEdges.Size;
                        }
                        sum += noOfPatches;
                        sizes[indx++] = noOfPatches;

                        if (sum == newCount)
                        {
                            break;
                        }

                    }

                    // Third pass rounds up, again one piece at a time until the sum matches.
                    if (sum < newCount)
                    {

                        indx = 0;
                        foreach (IwSubBoundaryEdge subedge in descendingShortSubEdges)
                        {

                            double ratio = subedge.SpanWidth / this.SpanWidth;
                            sum -= sizes[indx];
                            int noOfPatches = (int)System.Math.Ceiling( ratio * newCount );
                            if (noOfPatches < subedge.PolyEdges.Size)
                            {
                                noOfPatches = subedge.PolyEdges.Size;
                            }
                            sum += noOfPatches;
                            sizes[indx++] = noOfPatches;

                            if (sum == newCount)
                            {
                                break;
                            }

                        }

                    }

                }

                // Raising pieces to their poly edge minimum can overshoot. One pass then takes a
                // single patch off each piece that is above its current count, until the sum
                // matches.
                if (sum > newCount)
                {

                    indx = 0;
                    foreach (IwSubBoundaryEdge subedge in descendingShortSubEdges)
                    {

                        if (sizes[indx] > subedge.NewEdgeCount)
                        {

                            sizes[indx]--;
                            sum--;

                            if (sum == newCount)
                            {
                                break;
                            }

                        }

                        indx++;

                    }

                }

                // Any mismatch left after the passes is reported as an error, not spread further.
                if (sum != newCount)
                {

                    return IwStatus.Error;

                }

            }

            // Shrinking a boundary is not supported. The same error is returned whether or not the
            // growth branch ran.
            if (newCount < this.NewEdgeCount)
            {

                return IwStatus.Error;

            }

            // Finds each sorted piece's position in SubEdges by reference, so its size lands in
            // the right slot.
            for (int iii = 0; iii < descendingShortSubEdges.Size; iii++)
            {
                IwSubBoundaryEdge subedge = descendingShortSubEdges[iii];
                int newCountEntry = sizes[iii];
                for (int kkk = 0; kkk < this.SubEdges.Size; kkk++)
                {
                    if (subedge == this.SubEdges[kkk])
                    {
                        newSubEdgeCounts[kkk] = newCountEntry;
                        break;
                    }
                }

            }

            return IwStatus.Success;

        }

        /// <summary>
        /// Applies the counts only when every piece can be sized. On failure it asserts and leaves
        /// all counts unchanged.
        /// </summary>
        internal IwStatus PushNewEdgeCountToBoundaryEdge( int newCount )
        {

            IwTArray<int> newSubEdgeCounts = new IwTArray<int>();
            IwStatus ss = ComputeTennativeNewSubEdgeCounts( newCount, newSubEdgeCounts );
            if (ss != IwStatus.Success)
            {

                IwAssert.Fails();
                return ss;

            }

            int indx = 0;
            foreach (IwSubBoundaryEdge subedge in this.SubEdges)
            {
                subedge.NewEdgeCount = newSubEdgeCounts[indx++];
            }
            NewEdgeCount = newCount;

            return IwStatus.Success;

        }

        /// <summary>
        /// Splits the longest poly edge; on ties the first one wins because the test is a strict
        /// greater-than. Returns the new vertex, or asserts and returns null when the run is empty
        /// or every edge has zero length.
        /// </summary>
        internal IwPolyVertex SplitLargestEdge()
        {

            int index = -1;
            double maxlength = 0.0;
            for (int i = 0; i < EdgesOfBoundary.Size; i++)
            {

                double len = EdgesOfBoundary[i].Length();
                if (len > maxlength)
                {

                    maxlength = len;
                    index = i;

                }

            }

            if (index == -1)
            {

                IwAssert.Fails();
                return null;

            }

            var pedge = EdgesOfBoundary[index];
            var middle = pedge.Evaluate( 0.5 );
            // On a manifold edge the two face normals are added before unitizing, so the point is
            // dropped along their average direction.
            var normal = pedge.PolyFace.GetNormal();
            if (pedge.IsManifold() == true)
                normal += pedge.Radial.PolyFace.GetNormal();

            normal.Unitize();

            middle = this.OwningFTA.Optimizer.DropPointWithNormal( middle, normal );
            pedge.PolyBrep.MakeVertexSplitPolyEdge( pedge, middle, out IwPolyEdge newFwdPedge, out IwPolyVertex newV );
            // The new forward half goes right after the split edge, which keeps the run in order
            // from start to end.
            EdgesOfBoundary.InsertAt( index + 1, newFwdPedge );

            return newV;

        }

        internal double Length()
        {

            double len = 0.0;
            foreach (IwPolyEdge pedge in EdgesOfBoundary)
            {
                len += pedge.Length();
            }

            return len;

        }

        /// <summary>
        /// Steps from the last poly edge to its counter-clockwise neighbour and asks the optimizer
        /// for the boundary edge that owns it. If none owns it, it crosses to the radial and steps
        /// counter-clockwise again. It gives up and returns null after 100 passes.
        /// </summary>
        internal IwBoundaryEdge CCWBoundaryEdge()
        {

            if (EdgesOfBoundary.Size == 0)
            {
                return null;
            }

            IwPolyEdge ccwedge = EdgesOfBoundary.LastElement.CCWPolyEdge;
            var ccwBoundaryEdge = this.OwningFTA.Optimizer.GetBoundaryEdge( ccwedge );
            int count = 0;
            while (ccwBoundaryEdge == null)
            {

                // When the radial is null the edge stays the same, so the loop just counts up to
                // the 100-pass limit.
                if (ccwedge.Radial != null)
                {

                    IwPolyEdge matededge = ccwedge.Radial.CCWPolyEdge;
                    ccwBoundaryEdge = this.OwningFTA.Optimizer.GetBoundaryEdge( matededge );
                    ccwedge = matededge;

                }
                count++;
                if (count >= 100)
                {
                    return null;
                }

            }

            return ccwBoundaryEdge;

        }
        /// <summary>
        /// Mirror of CCWBoundaryEdge. It starts from the first poly edge and steps clockwise.
        /// </summary>
        internal IwBoundaryEdge CWBoundaryEdge()
        {

            if (EdgesOfBoundary.Size == 0)
            {
                return null;
            }

            IwPolyEdge cw = EdgesOfBoundary.FirstElement.CWPolyEdge;
            var cwBoundaryEdge = this.OwningFTA.Optimizer.GetBoundaryEdge( cw );
            int count = 0;
            while (cwBoundaryEdge == null)
            {

                // A boundary poly edge has no radial, so no neighbour is found.
                if (cw.Radial == null)
                {
                    return null;
                }
                var matedcw = cw.Radial.CWPolyEdge;
                cwBoundaryEdge = this.OwningFTA.Optimizer.GetBoundaryEdge( matedcw );
                cw = matedcw;
                count++;
                if (count >= 100)
                {
                    return null;
                }
            }

            return cwBoundaryEdge;

        }

        /// <summary>
        /// An empty run returns true, because no edge fails the test.
        /// </summary>
        internal bool HasAllAdjacent4Sided()
        {

            foreach (IwPolyEdge edge in EdgesOfBoundary)
            {

                if (edge.Radial == null)
                {
                    return false;
                }

                if (edge.Radial.PolyFace.GetNumberOfPolyEdges() != 4)
                {
                    return false;
                }

            }

            return true;

        }

        /// <summary>
        /// Collects the boundary edges across this side, merging only runs that follow one another.
        /// For example, A, A, B, A gives A, B, A. Returns false as soon as one poly edge has no
        /// neighbour, or when the run is empty.
        /// </summary>
        internal bool CanGetAdjacentBoundaryEdges( IwTArray<IwBoundaryEdge> adjacentEdges )
        {

            adjacentEdges.ReSet();

            foreach (IwPolyEdge edge in EdgesOfBoundary)
            {

                var boundaryEdge = this.OwningFTA.Optimizer.GetAdjacentBoundaryEdge( edge );
                if (boundaryEdge == null)
                {
                    return false;
                }

                if (adjacentEdges.Size == 0)
                {
                    adjacentEdges.Add( boundaryEdge );
                }
                else if (adjacentEdges.LastElement != boundaryEdge)
                {
                    adjacentEdges.Add( boundaryEdge );
                }


            }

            if (adjacentEdges.Size == 0)
            {
                return false;
            }

            return true;

        }

        /// <summary>
        /// The order depends only on MergeCost, so two edges with equal costs compare as equal.
        /// That is why the sorter nudges costs apart.
        /// </summary>
        public int CompareTo( IwBoundaryEdge that )
        {

            return this.MergeCost.CompareTo( that.MergeCost );

        }
        internal void DrawAndShow()
        {
            Gfx.Cyan();
            this.Draw();
            Gfx.Red();
            this.DrawCurve();
        }
        /// <summary>
        /// Draws the boundary curve here too, so DrawAndShow draws it a second time in red, over
        /// the cyan.
        /// </summary>
        internal void Draw()
        {
            foreach (IwPolyEdge pedge in EdgesOfBoundary)
            {

                pedge.Draw();

            }

            this.DrawCurve();
            foreach (IwSubBoundaryEdge subedge in SubEdges)
            {
                Gfx.ChangeCurrentColor();
                subedge.Draw();
            }

        }
        internal void DrawCurve()
        {
            if (BoundaryCurve != null)
            {
                BoundaryCurve.Draw();
            }
        }

        public override string ToString()
        {

            StringBuilder sbdr = new StringBuilder();

            sbdr.AppendFormat( "Boundary Edge {0} - Edges - {1}, ##_{2}_##, Span = {3}, SubEdges - {4}",
                this.NodeNumber, this.EdgesOfBoundary.Size, this.NewEdgeCount, this.SpanWidth, this.SubEdges.Size );

            sbdr.AppendLine();
            for (int i = 0; i < this.SubEdges.Size; i++)
            {
                sbdr.AppendFormat( "        {0}) ", i );
                IwSubBoundaryEdge subEdge = this.SubEdges[i];
                sbdr.Append( subEdge.ToString() );
                sbdr.AppendLine();

            }

            return sbdr.ToString();

        }

    }

}
