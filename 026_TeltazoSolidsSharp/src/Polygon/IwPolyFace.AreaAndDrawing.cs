using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Linq;

using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Polygon
{
    /// <summary>
    /// A bounded facet of an object that may or may not form part of a
    /// closed surface.
    /// </summary>
    /// <remarks>
    /// <para>Polyhedral objects tend to express more of their
    /// complexity through their faces than through their edges and
    /// vertices.</para>
    /// <para>Each polyface has a normal vector. If the polyface is
    /// part of a closed solid, the convention is that its normal should
    /// point away from the enclosed region. Its normal, together with
    /// the polyface's active loop, which is there to bound it, defines
    /// an entire plane.</para>
    /// </remarks>
    public partial class IwPolyFace : IwListOwner
    {
        #region Area, Normal, Triangulation

        /// <summary>
        /// Finds the area of the given face IF the face is planar. There
        /// IS no check for planarity.
        /// </summary>
        /// <remarks>
        /// We compute by triangulating the face on an edge by edge
        /// basis. Recall that a face is unbounded by knot points. It
        /// is well defined in space, but it is a fixed size.
        /// </remarks>
        public double AreaOf2DPlanarFace()
        {
            // The edges are gathered into a fresh array, so an edgeless face leaves it empty and
            // the index below fails.
            IwTArray<IwPolyEdge> PolyEdges = new IwTArray<IwPolyEdge>();

            GetPolyEdges(PolyEdges);

            // Each edge spans a triangle with this fixed first point; the first and last edges
            // touch it, so their triangles have zero area.
            IwVector3d vFirst = PolyEdges[0].StartPoint;

            double dTotalArea = 0.0;

            foreach (IwPolyEdge Edge in PolyEdges)
            {
                IwVector3d vNextEdge = Edge.StartPoint - vFirst;
                IwVector3d vLastEdge = Edge.EndPoint - vFirst;

                // The operator * here is the cross product, whose length is twice the triangle's
                // area.
                IwVector3d vCross = vNextEdge * vLastEdge;
                double dArea = 1.0;
                // The sign comes from the z component only, so this is a signed area in the XY
                // plane; a face lying in a vertical plane gives near-zero cross z values and an
                // unreliable sign.
                if (vCross.z < 0.0) dArea = -1.0;

                // Example: the start point (0,0,0) with an edge from (1,0,0) to (1,1,0) gives a
                // cross of (0,0,1), adding +0.5.
                dTotalArea += dArea * 0.5 * vCross.Length();
            }

            return dTotalArea;
        }

        /// <summary>
        /// Computes the signed area of the face.
        /// </summary>
        /// <remarks>
        /// We triangulate the face as a fan from its first vertex; each
        /// triangle's area is negated where its orientation opposes the
        /// face normal.
        /// </remarks>
        public double ComputeArea()
        {
            IwTArray<IwPolyEdge> PolyEdges = new IwTArray<IwPolyEdge>();

            GetPolyEdges(PolyEdges);

            IwVector3d vNormal = GetNormal(true);

            double dTotalArea = 0.0;

            // A fan needs at least three vertices; with fewer than three edges the loop never runs
            // and the area is zero.
            for (int i = 2; i < PolyEdges.Size; i++)
            {
                // Every triangle shares vertex 0, so triangle i is (0, i-1, i); a square of side 1
                // gives two triangles of 0.5 each, totalling 1.0.
                IwVector3d vPoint1 = PolyEdges[0].StartPoint;
                IwVector3d vPoint2 = PolyEdges[i - 1].StartPoint;
                IwVector3d vPoint3 = PolyEdges[i].StartPoint;

                IwVector3d vEdge12 = vPoint2 - vPoint1;
                IwVector3d vEdge13 = vPoint3 - vPoint1;

                IwVector3d vCross = vEdge12 * vEdge13;
                double dArea = 0.5 * vCross.Length();

                // Triangles wound against the face normal subtract, so notches in a non-convex
                // face are removed from the total.
                if (vCross.Dot(vNormal) < 0.0) dArea = -dArea;

                dTotalArea += dArea;
            }

            return dTotalArea;
        }

        /// <summary>
        /// Finds the area of a triangular face by cross product: Faces MUST
        /// have exactly three edges for this approach to work.
        /// </summary>
        public double TriangleArea()
        {
            IwTArray<IwPolyEdge> PolyEdges = new IwTArray<IwPolyEdge>();

            GetPolyEdges(PolyEdges);

            // Only the first three start points are read, so any extra edges are ignored and fewer
            // than three fail on indexing.
            IwVector3d vPoint1 = PolyEdges[0].StartPoint;
            IwVector3d vPoint2 = PolyEdges[1].StartPoint;
            IwVector3d vPoint3 = PolyEdges[2].StartPoint;

            IwVector3d vEdge12 = vPoint2 - vPoint1;
            IwVector3d vEdge13 = vPoint3 - vPoint1;

            IwVector3d vCross = vEdge12 * vEdge13;
            return 0.5 * vCross.Length();

        }
        #endregion

        #region Draw()
        /// <summary>
        /// Console formatted text.
        /// </summary>
        /// <returns>Human readable string </returns>
        public override string ToString()
        {
            StringBuilder regs = new StringBuilder();
            regs.Append(" PolyFace <");
            regs.Append(NodeNumber);
            // Visibility, uid and sphere data are added so that two faces printed side by side can
            // be told apart.
            if (IsVisible==false) regs.Append(" invisible");

            // A uid of zero or less is left out of the text.
            if (UniqueId > 0)
            {
                regs.Append(", uid ");
                regs.Append(UniqueId);
            }

            regs.Append(">–  m_vSphereCenter(");
            regs.Append(m_vSphereCenter);
            regs.Append("), m_vNormal(");
            regs.Append(m_vNormal);
            regs.Append(")");

            return regs.ToString();
        }

        /// <summary>
        /// Draws the polyface in the given visualization mode.
        /// </summary>
        /// <param name="mode">Visualization mode.</param>
        public void Draw(int mode)
        {
            #region UNASSIGNED modes
            // Mode 6 draws the shaded face and then a normal whose length is half the bounding-box
            // diagonal, so the arrow scales with the face.
            if (mode == 6)
            {
                // Draws the normal vector for a given polyface. Use for debugging.
                Draw(false);

                IwExtent3d pBoundingBox = new IwExtent3d();
                CalculateBoundingBox(ref pBoundingBox);
                // Scale the normal by half the diagonal of the bounding box.
                IwVector3d vDelta = (pBoundingBox.DiagonalVector.Length() / 2.0) * GetNormal();
                // The normal is drawn from this point on the face.
                IwVector3d vStart = GetPoint(true);

                // Draw the normal vector starting at the vStart point.
                vDelta.Draw(vStart);
            }
            #endregion

            // Visualize a polyface with no internal edges: Shaded per base class.
            if (mode == 1) Draw(false);

            // Visualize a polyface with no internal edges: Lines per base class.
            if (mode == 2) Draw(true);

            // Visualize the polyface with its edges.
            if (mode == 2 || mode == 3 || mode == 4)
            {
                foreach (IwPolyLoop pPolyLoop in this)
                {
                    foreach (IwPolyEdge pEdge in pPolyLoop)
                    {
                        // Only those edges having the designated coloration
                        // should be visualized. Otherwise a given polyedge
                        // will be drawn twice, once from each direction.
                        if (pEdge.IsVisible) pEdge.Draw(mode);
                    }
                }
            }

            // Display the edges of this polyface as a triangle fan.
            if (mode == 5)
            {
                IwTArray<IwPolyEdge> PolyEdges = new IwTArray<IwPolyEdge>();
                IwTArray<IwVector3d> FanPoints = new IwTArray<IwVector3d>();

                GetPolyEdges(PolyEdges);

                // Only the first vertex of each edge is collected, which gives the fan's vertices
                // in loop order.
                foreach (IwPolyEdge Edge in PolyEdges) FanPoints.Add(Edge.StartPoint);

                Gfx.DrawTriangleFan(FanPoints);
            }
        }

        /// <summary>
        /// Draws this polyface in cyan and shows it. Selects Draw().
        /// </summary>
        public void DrawAndShow()
        {
            Gfx.Cyan();
            Draw();
            Gfx.Show(false);
        }

        /// <summary>
        /// Draws the scaled normal vector and the bounding polyloops.
        /// </summary>
        public void DrawLoops()
        {
            IwVector3d vNormal = GetNormal(true);
            IwVector3d Base = GetPoint(true);
            IwVector3d pCenter; Double dSqRadius;

            // The value returned is a squared radius, so the drawn normal grows with the square of
            // the face size.
            ComputeSphereBound(false, out pCenter, out dSqRadius);

            // Scale the normal by the bounding sphere value.
            vNormal = vNormal * dSqRadius / 20.0;

            // Draw the normal vector away from the point.
            vNormal.Draw(Base);

            foreach (IwPolyLoop pPoly in GetPolyLoops()) pPoly.Draw();
        }

        /// <summary>
        /// Draws the bounding polyloops.
        /// </summary>
        public virtual void Draw()
        {
            Draw(true);
        }

        /// <summary>
        /// Drawing routine for bounding polyloops.
        /// </summary>
        /// <param name="bDrawFaceCenter"></param>
        public void Draw(bool bDrawFaceCenter)
        {
            IwTArray<IwVector3d> pPoints = new IwTArray<IwVector3d>();

            foreach (IwPolyLoop pPolyLoop in this)
            {
                // The buffer is reused for each loop and cleared so that points from the previous
                // loop do not leak in.
                pPoints.ReSet();

                foreach (IwPolyEdge pPolyEdge in pPolyLoop) 
                    pPoints.Add(pPolyEdge.StartPoint);

                if (pPoints.Size > 0) { 
                    // The first point is repeated at the end to close the outline.
                    pPoints.Add(pPoints.FirstElement); 
                    Gfx.DrawPolyLine(pPoints); 
                } else {
                    // A loop with no edges may be a lone vertex, which is drawn as a point;
                    // otherwise nothing is drawn.
                    IwPolyVertex pPolyVertex = pPolyLoop.GetSingleLoopVertex();
                    if (pPolyVertex!=null) Gfx.DrawPoint(pPolyVertex.Point);
                }
            }
        }

        /// <summary>
        /// Draws the surrounding PolyFaces in black and this one in cyan.
        /// Displays up to the specified number of rings.
        /// </summary>
        /// <param name="numberRings"></param>
        public void DrawAround(int numberRings)
        {
            IwTArray<IwPolyFace> aPolyFaces = GetFaceRings(numberRings);

            Gfx.Black();
            DrawArray(aPolyFaces);
            Gfx.Cyan();
            Draw();
            Gfx.Show(false);
        }

        /// <summary>
        /// Draws each edge of the given polyfaces once.
        /// </summary>
        /// <param name="polyFaces"></param>
        public static void DrawArray(IEnumerable polyFaces)
        {
            // An edge and its radial partner are both recorded, so a shared edge reached from the
            // neighbouring face is not drawn again.
            HashSet<IwPolyEdge> polyEdgeMemory = new HashSet<IwPolyEdge>();
            IwTArray<IwPolyEdge> pPolyEdges = new IwTArray<IwPolyEdge>();

            foreach (IwPolyFace pPolyFace in polyFaces)
            {
                // The same edge array is passed to every face, so each call is expected to
                // overwrite it.
                pPolyFace.GetPolyEdges(pPolyEdges);

                foreach (IwPolyEdge pPolyEdge in pPolyEdges)
                {
                    if (!polyEdgeMemory.Contains(pPolyEdge))
                    {
                        bool bAdded = polyEdgeMemory.Add(pPolyEdge);

                        if (pPolyEdge.Radial != null)
                            if (!polyEdgeMemory.Contains(pPolyEdge.Radial))
                                bAdded = polyEdgeMemory.Add(pPolyEdge.Radial);

                        Gfx.DrawLine(pPolyEdge.StartPoint, pPolyEdge.EndPoint);
                    }
                }
            }

            Gfx.Show(false);
        }


        /// <summary>
        /// Draws each edge of the given polyfaces once, in cyan.
        /// </summary>
        /// <param name="polyFaces"></param>
        public static void dArray(IEnumerable polyFaces)
        {
            Gfx.Cyan();
            HashSet<IwPolyEdge> polyEdgeMemory = new HashSet<IwPolyEdge>();
            IwTArray<IwPolyEdge> pPolyEdges = new IwTArray<IwPolyEdge>();

            foreach (IwPolyFace pPolyFace in polyFaces)
            {
                pPolyFace.GetPolyEdges(pPolyEdges);

                foreach (IwPolyEdge pPolyEdge in pPolyEdges)
                {
                    if (!polyEdgeMemory.Contains(pPolyEdge))
                    {
                        bool bAdded = polyEdgeMemory.Add(pPolyEdge);

                        if (pPolyEdge.Radial != null)
                            if (!polyEdgeMemory.Contains(pPolyEdge.Radial))
                                bAdded = polyEdgeMemory.Add(pPolyEdge.Radial);

                        Gfx.DrawLine(pPolyEdge.StartPoint, pPolyEdge.EndPoint);
                    }
                }
            }

            Gfx.Show(false);
        }

        /// <summary>
        /// Draws the edges of the given polyfaces, then the loops of each.
        /// </summary>
        /// <param name="polyFaces"></param>
        public static void DrawLoops(IEnumerable polyFaces)
        {
            DrawArray(polyFaces);

            foreach (IwPolyFace pPolyFace in polyFaces)
            {
                pPolyFace.DrawLoops();
            }
            Gfx.Show(false);
        }

        /// <summary>
        /// This method does nothing.
        /// </summary>
        public void DrawDebug(bool bNormalsOnly)
        {
        }

        /// <summary>
        /// Draws internal polyfaces in yellow and the terminal face in
        /// cyan.
        /// </summary>
        /// <param name="numRings"></param>
        public void DrawRings(int numRings = 5)
        {
            IwTArray<IwPolyFace> polyFaces = GetFaceRings(numRings);

            Gfx.Yellow();

            foreach (IwPolyFace polyFace in polyFaces) polyFace.Draw();

            Gfx.Cyan();

            Draw();
            Gfx.Show(false);
        }
        
        /// <summary>
        /// Call on single polyface object and parameter determines how many
        /// other faces will be drawn around it.
        /// </summary>
        public IwTArray<IwPolyFace> GetFaceRings(int numRings)
        {
            // Create an array to draw from.
            IwTArray<IwPolyFace> targetArray = new IwTArray<IwPolyFace>();
            // The hash array adds into targetArray, so every face seen, this one included, ends up
            // in the result.
            IwHashArray<IwPolyFace> hashMemory = new IwHashArray<IwPolyFace>(targetArray, 20);

            IwTArray<IwPolyFace> scratchStart = new IwTArray<IwPolyFace>();
            scratchStart.Add(this);

            bool bLat = hashMemory.AddUnique(this);

            IwTArray<IwPolyFace> pLastRing = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyFace> pAdjacent = new IwTArray<IwPolyFace>();

            // Each pass expands outward by one ring from the faces found in the previous pass
            // only; zero rings returns just this face.
            for (int iRing = 0; iRing < numRings; iRing++)
            {
                pLastRing.ReSet();

                foreach (IwPolyFace pPolyFace in scratchStart)
                {
                    // The same pAdjacent array is refilled for every face.
                    pPolyFace.GetAdjacentPolyFaces(
                        true, 0.0, pAdjacent, null);

                    foreach (IwPolyFace pAdjacentPolyFace in pAdjacent)
                    {
                        // Skipping faces already seen stops a ring from going back into inner
                        // rings or from repeating a face.
                        if (!hashMemory.Contains(pAdjacentPolyFace))
                        {
                            pLastRing.Add(pAdjacentPolyFace);
                            hashMemory.AddUnique(pAdjacentPolyFace);
                        }
                    }
                }

                // Take the last set of discovered adjacent faces and use
                // them as the starting point of the next set of discovered
                // faces.

                scratchStart.ReSet();
                // An empty ring empties the frontier, and any remaining passes do nothing.
                int lms = scratchStart.Append(pLastRing);
            }

            return targetArray;
        }
        #endregion // Draw()

        #region Properties

        /// <summary>
        /// Property for unique ID.
        /// </summary>
        public int UniqueId
        {
            get { return this.m_lUniqueID; }
            set { this.m_lUniqueID = value; }
        }


        /// <summary>
        /// Property for sub-ID.
        /// </summary>
        public int UniqueSubId
        {
            get { return this.m_lUniqueSubID; }
            set { this.m_lUniqueSubID = value; }
        }
        #endregion
    }
}
