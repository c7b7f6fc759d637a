/*
 * Holds one blend section as a start edge with chains of edges on its counterclockwise and
 * clockwise sides. GetCCWOrderedEdges joins them into a single chain: the clockwise edges
 * reversed, then the start edge, then the counterclockwise edges. TraversalAngleDeg works on that
 * chain, and IncludesVertex walks the same order by index, counting from the clockwise end. The
 * BadSection flag starts false and is stored and reported here but not acted on.
 */
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsApplications
{
    public class IwMTNBlendSection
    {
        /// <summary>
        /// "blend" edge of "blend section"
        /// </summary>
        IwPolyEdge startEdge;

        IwTArray<IwPolyEdge> ccwEdges;

        IwTArray<IwPolyEdge> cwEdges;

        bool m_badSection;

        public IwMTNBlendSection(IwPolyEdge startEdge, IwTArray<IwPolyEdge> ccwEdges, IwTArray<IwPolyEdge> cwEdges)
        {
            this.BadSection = false;
            this.StartEdge = startEdge;
            this.CcwEdges = ccwEdges;
            this.CwEdges = cwEdges;
        }

        public IwPolyEdge StartEdge { get => startEdge; set => startEdge = value; }

        public IwTArray<IwPolyEdge> CcwEdges { get => ccwEdges; set => ccwEdges = value; }

        public IwTArray<IwPolyEdge> CwEdges { get => cwEdges; set => cwEdges = value; }

        public bool BadSection { get => m_badSection; set => m_badSection = value; }

        public void Draw()
        {
            // Colors are yellow for the start edge, cyan for the counterclockwise side and white
            // for the clockwise side.
            Gfx.Yellow();
            this.StartEdge.Draw();
            Gfx.Cyan();
            foreach (IwPolyEdge t in this.CcwEdges)
            {
                t.Draw();
            }

            Gfx.White();
            foreach (IwPolyEdge t in this.CwEdges)
            {
                t.Draw();
            }
        }

        public void GetCCWOrderedEdges(IwTArray<IwPolyEdge> orderedEdges)
        {
            // The caller's array is cleared first, so it ends up holding only this section's
            // chain.
            orderedEdges.ReSet();
            // Order is clockwise edges in reverse, then the start edge, then counterclockwise edges; both
            // traversal methods rely on this.
            for (int i = this.CwEdges.Size - 1; i >= 0; i--)
            {
                orderedEdges.Add(this.CwEdges[i]);
            }
            orderedEdges.Add(this.StartEdge);
            int result2 = orderedEdges.Append(this.CcwEdges);
        }

        public override string ToString()
        {
            // The counterclockwise count comes first, then the clockwise count.
            return
                $"{this.CcwEdges.Size}-side, {this.CwEdges.Size}-side, BadSection ={this.BadSection}";
        }

        public double TraversalAngleDeg()
        {
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            GetCCWOrderedEdges(edges);

            // The first edge's CCWVector is the reference, and each later edge adds the angle from
            // the previous vector. For example, turns of 30 and 45 degrees give 75, and a one-edge
            // chain gives 0.
            IwVector3d eRef = edges.FirstElement.CCWVector;
            edges.RemoveFirst();
            double angleTraversedDeg = 0.0;
            foreach (IwPolyEdge pe in edges)
            {
                IwVector3d end = pe.CCWVector;
                angleTraversedDeg += eRef.AngleBetweenInDegrees(end);
                eRef = end;
            }

            return angleTraversedDeg;
        }

        public bool IncludesVertex(IwPolyVertex vertex, out
                                                        int distFromCCWEnd, out int distFromCWEnd)
        {
            distFromCCWEnd = 0;
            distFromCWEnd = 0;
            // The chain has cw + ccw + 1 edges and one more vertex than that, so this is the
            // vertex count. For example, 2 clockwise and 1 counterclockwise edges give 4 edges and
            // 5 vertices.
            int blendEdgesSize = this.CcwEdges.Size + this.CwEdges.Size + 2;

            // The walk starts at the far clockwise end. At step k it tests the current edge's
            // start vertex, which lies k edges from that end, then moves to the next edge in chain
            // order.
            IwPolyEdge current = this.CwEdges.LastElement;
            int edgeCounter = 0;
            for (; edgeCounter < blendEdgesSize - 1; edgeCounter++)
            {
                if (current.StartVertex == vertex)
                {
                    distFromCWEnd = edgeCounter;
                    // With the example of 5 vertices, a match at step 1 gives 1 from the clockwise
                    // end and 3 from the counterclockwise end.
                    distFromCCWEnd = blendEdgesSize - edgeCounter - 1;
                    return true;
                }
                else if (edgeCounter < this.CwEdges.Size - 1)
                {
                    current =
                        this.CwEdges[this.CwEdges.Size - 2 - edgeCounter];
                }
                else if (edgeCounter == this.CwEdges.Size - 1)
                {
                    current = this.StartEdge;
                }
                else if (edgeCounter < blendEdgesSize - 2)
                {
                    // The counterclockwise edges are indexed from zero after the clockwise ones.
                    // In the example, step 2 selects CcwEdges[0].
                    current = this.CcwEdges[edgeCounter - this.CwEdges.Size];
                }
            }

            // After the loop, current is the last edge of the chain, and its end vertex is the
            // counterclockwise end. In the example it is found at 4 from the clockwise end and 0
            // from the other.
            if (current.EndVertex == vertex)
            {
                distFromCWEnd = edgeCounter;
                distFromCCWEnd = blendEdgesSize - edgeCounter - 1;
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
