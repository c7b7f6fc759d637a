using Teltazo.SolidsSharp.Core;
using System;

namespace Teltazo.VPGASubObjectCommands
{
    /// <summary>
    /// The IwVoCell class defines a voronoi cell, the resulting subdivision of space
    /// of the voronoi diagram. It is defined by a bounding box, a vector of half spaces and a vector of edges.
    /// </summary>
    public class IwVoCell : IwAObject
    {
        /// <summary>
        /// The bounding box for the voronoi cell.
        /// </summary>
        protected IwExtent3d m_vCellBox;
        ///Vector of all the voronoi half spaces defining the cell.
        protected IwTArray<IwVoHalfSpace> m_vCellHalfSpaces = new IwTArray<IwVoHalfSpace>();
        ///Vector of all the voronoi edges found so far.
        protected IwTArray<IwVoEdge> m_vCellEdges = new IwTArray<IwVoEdge>();
        ///Vector of all the voronoi half spaces are free to reuse.
        protected IwTArray<IwVoHalfSpace> m_vFreeHalfSpaces = new IwTArray<IwVoHalfSpace>();
        ///Vector of all the voronoi edges are free to reuse.
        protected IwTArray<IwVoEdge> m_vFreeEdges = new IwTArray<IwVoEdge>();

        /// <summary>
        /// Default constructor initializes the cell extent.
        /// </summary>
        public IwVoCell()
        {
            m_vCellBox.Init();
        }


        ///<summary>
        ///Dispose of, or prepare for disposal of, the object.
        ///</summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_vFreeHalfSpaces.Append(m_vCellHalfSpaces);
                for (int i = 0; i < m_vFreeHalfSpaces.Size; i++)
                {
                    m_vFreeHalfSpaces[i].Dispose();
                    m_vFreeHalfSpaces[i] = null;
                }
                m_vFreeEdges.Append(m_vCellEdges);
                for (int i = 0; i < m_vFreeEdges.Size; i++)
                {
                    m_vFreeEdges[i].Dispose();
                    m_vFreeEdges[i] = null;
                }
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// This function adds a new voronoi edge, formed by the two half spaces, and trims it by the cell half spaces.
        /// </summary>
        /// <param name="pHalfSpace1">The first plane.</param>
        /// <param name="pHalfSpace2">The second plane.</param>
        /// <param name="crStartPoint">The start point of the new edge.</param>
        /// <param name="crEndPoint">The end point of the new edge.</param>
        /// <param name="rpNewEdge">The edge created.</param>
        public void AddVoEdge(IwVoHalfSpace pHalfSpace1, IwVoHalfSpace pHalfSpace2, IwVector3d crStartPoint, IwVector3d crEndPoint, out IwVoEdge rpNewEdge)
        {
            rpNewEdge = null;

            IwVoEdge pNewEdge = null;
            //Get an edge.
            if (m_vFreeEdges.Size > 0)
            {
                pNewEdge = m_vFreeEdges.LastElement;
                m_vFreeEdges.RemoveLast();
            }
            else
            {
                pNewEdge = new IwVoEdge();
            }

            pNewEdge.m_vStart = crStartPoint;
            pNewEdge.m_vEnd = crEndPoint;
            pNewEdge.m_vHalfSpaces.ReSet();
            pNewEdge.m_vHalfSpaces.Add(pHalfSpace1);
            pNewEdge.m_vHalfSpaces.Add(pHalfSpace2);
            pHalfSpace1.m_vEdges.Add(pNewEdge);
            pHalfSpace2.m_vEdges.Add(pNewEdge);
            for (int i = 0; i < m_vCellHalfSpaces.Size; i++)
            {
                IwVoHalfSpace pHalfSpace = m_vCellHalfSpaces[i];
                TrimEdgeWithHalfSpace(pNewEdge, pHalfSpace, out pNewEdge);
                if (pNewEdge == null)
                    break;
            }

            if (pNewEdge != null) m_vCellEdges.Add(pNewEdge);
            //Finally deliver rpNewEdge, if it's NULL, this function returns nothing
            rpNewEdge = pNewEdge;
            return;
        }

        /// <summary>
        /// This function adds a new voronoi half space, and removes all edges cut off by the new half space.
        /// </summary>
        /// <param name="pInsidePointer">The new inside half space.</param>
        /// <param name="pOutsidePointer">The new outside half space.</param>
        /// <param name="crMidPoint">The origin of the voronoi plane.</param>
        /// <param name="crVectorToOutside">The voronoi plane normal.</param>
        /// <param name="rpNewHalfSpace">The half space created.</param>
        public void AddVoHalfSpace(object pInsidePointer, object pOutsidePointer, IwVector3d crMidPoint, IwVector3d crVectorToOutside, out IwVoHalfSpace rpNewHalfSpace)
        {
            IwVoHalfSpace pNewHalfSpace = null;
            rpNewHalfSpace = null;

            //Get a half space.
            if (m_vFreeHalfSpaces.Size > 0)
            {
                pNewHalfSpace = m_vFreeHalfSpaces.LastElement;
                m_vFreeHalfSpaces.RemoveLast();
            }
            else
            {
                pNewHalfSpace = new IwVoHalfSpace();
            }
            pNewHalfSpace.m_vPlaneOrigin = crMidPoint;
            pNewHalfSpace.m_vPlaneNormal = crVectorToOutside;
            // With d = -n·p, a point x lies on the plane when n·x + d = 0 and on the outside
            // (normal) side when the value is positive. Example: n=(0,0,1), p=(0,0,5) gives d=-5,
            // so z=7 gives 2.
            pNewHalfSpace.m_dD = -crVectorToOutside.Dot(crMidPoint);
            pNewHalfSpace.m_pInsideNode = pInsidePointer;
            pNewHalfSpace.m_pOutsideNode = pOutsidePointer;
            pNewHalfSpace.m_vEdges.ReSet();

            IwTArray<IwVoEdge> vNewEdges = new IwTArray<IwVoEdge>();
            //Build all edges
            for (int i = 0; i < m_vCellHalfSpaces.Size; i++)
            {
                IwVoHalfSpace pExistingHalfSpace = m_vCellHalfSpaces[i];
                // The multiplication operator between two vectors is used here as the cross
                // product, which gives the direction of the line where the two planes meet.
                IwVector3d vCrossVector = pNewHalfSpace.m_vPlaneNormal * pExistingHalfSpace.m_vPlaneNormal;
                // Planes that are parallel or nearly so have no single line of intersection, so no
                // edge is built for them.
                if (vCrossVector.LengthSquared() < double.Epsilon) //Note - this is hugely less than IwTol_kGeneralScaledLinear!!
                {
                    //Planes are parallel. Skip this half space.
                    continue;
                }
                else
                {
                    vCrossVector.Unitize();
                }
                // The midpoint of the two origins is used as the third plane's origin, with the
                // line direction as its normal. This picks the point on the intersection line
                // nearest that midpoint.
                IwVector3d vEstPoint = (pNewHalfSpace.m_vPlaneOrigin + pExistingHalfSpace.m_vPlaneOrigin) / 2.0;
                IwVector3d vIntersection = new IwVector3d();
                try
                {
                    if (!IwGeometryUtilities.IntersectThreePlanes(pNewHalfSpace.m_vPlaneOrigin, pNewHalfSpace.m_vPlaneNormal, pExistingHalfSpace.m_vPlaneOrigin, pExistingHalfSpace.m_vPlaneNormal, vEstPoint, vCrossVector, ref vIntersection))
                    {
                        continue;
                    }
                }
                catch { continue; }
                int vStartHit = 0;
                double vStart = 0.0;
                double vEnd = 0.0;
                // The line is clipped against the cell box, giving parameters vStart and vEnd
                // along vCrossVector.
                m_vCellBox.IntersectLine(vIntersection, vCrossVector, ref vStartHit, ref vStart, ref vEnd);

                // A line that misses the box, or clips to a near-zero length, gives no edge.
                if (vStartHit != 0 && (Math.Abs(vEnd - vStart) >= 1e-12))
                {
                    IwVector3d vStartPoint = vIntersection + (vStart * vCrossVector);
                    IwVector3d vEndPoint = vIntersection + (vEnd * vCrossVector);
                    IwVoEdge pTempEdge;
                    this.AddVoEdge(pNewHalfSpace, pExistingHalfSpace, vStartPoint, vEndPoint, out pTempEdge);
                    if (pTempEdge != null) vNewEdges.Add(pTempEdge);
                }
            }
            // A bounding plane that yields fewer than three edges cuts nothing off, so its new
            // edges are recycled and rpNewHalfSpace stays null. The six box planes pass null for
            // outside and skip this test.
            if (vNewEdges.Size < 3 && pOutsidePointer != null)
            {
                for (int i = 0; i < vNewEdges.Size; i++)
                    this.RecycleVoEdge(vNewEdges[i]);
                return;
            }

            IwTArray<IwVoEdge> vOldEdges = new IwTArray<IwVoEdge>();
            // The edges are copied first because trimming can recycle an edge, and that removes it
            // from m_vCellEdges while the loop is running.
            vOldEdges.Append(m_vCellEdges);
            //Build all edges
            for (int i = 0; i < vOldEdges.Size; i++)
            {
                IwVoEdge pTempEdge = vOldEdges[i];
                this.TrimEdgeWithHalfSpace(pTempEdge, pNewHalfSpace, out pTempEdge);
            }
            // The new half space is added only after trimming, so the edges just built from it are
            // not trimmed against it twice.
            this.m_vCellHalfSpaces.Add(pNewHalfSpace);
            rpNewHalfSpace = pNewHalfSpace;
            return;
        }

        /// <summary>
        /// This function builds an initial bounding box.
        /// </summary>
        /// <param name="crBox">The bounding box of the voronoi cell.</param>
        /// <param name="pInsidePointer">The pointer for the inside to be associated with the half spaces.</param>
        public void BuildInitialBox(IwExtent3d crBox, object pInsidePointer)
        {
            //Build a bounding box.
            m_vCellBox = crBox;
            //Recycle the items in the cell
            m_vFreeHalfSpaces.Append(m_vCellHalfSpaces);
            // Old half spaces and edges go to the free lists, not to disposal, so AddVoHalfSpace
            // can reuse them.
            m_vCellHalfSpaces.ReSet();
            m_vFreeEdges.Append(m_vCellEdges);
            m_vCellEdges.ReSet();
            IwVector3d vMin = crBox.Min;
            IwVector3d vMax = crBox.Max;

            //Build the half spaces
            IwVoHalfSpace pNewHalfSpace;
            // The six box faces are given normals pointing away from the box, so the box interior
            // is the inside of every plane.
            this.AddVoHalfSpace(pInsidePointer, null, vMin, new IwVector3d(0, 0, -1), out pNewHalfSpace);
            this.AddVoHalfSpace(pInsidePointer, null, vMin, new IwVector3d(0, -1, 0), out pNewHalfSpace);
            this.AddVoHalfSpace(pInsidePointer, null, vMin, new IwVector3d(-1, 0, 0), out pNewHalfSpace);
            this.AddVoHalfSpace(pInsidePointer, null, vMax, new IwVector3d(0, 0, 1), out pNewHalfSpace);
            this.AddVoHalfSpace(pInsidePointer, null, vMax, new IwVector3d(0, 1, 0), out pNewHalfSpace);
            this.AddVoHalfSpace(pInsidePointer, null, vMax, new IwVector3d(1, 0, 0), out pNewHalfSpace);
        }

        /// <summary>
        /// This function sends an edge to the recycle bin.
        /// </summary>
        /// <param name="pEdge">The edge to recycle.</param>
        public void RecycleVoEdge(IwVoEdge pEdge)
        {
            //Remove all the edges from the half spaces.
            for (int i = 0; i < pEdge.m_vHalfSpaces.Size; i++)
            {
                IwVoHalfSpace pHalfSpace = pEdge.m_vHalfSpaces[i];
                int vIndex;
                // Each edge must be listed by each of its half spaces. A missing back-link means
                // the graph is broken.
                if (pHalfSpace.m_vEdges.FindElement(pEdge, out vIndex))
                {
                    pHalfSpace.m_vEdges.RemoveAt(vIndex, 1);
                    // A half space with no edges left bounds nothing, so it is recycled too. That
                    // removes it from m_vCellHalfSpaces.
                    if (pHalfSpace.m_vEdges.Size == 0)
                        this.RecycleVoHalfSpace(pHalfSpace);
                }
                else
                {
                    IwAssert.Throw(IwThrowExceptions.MemoryIntegrityBroken);
                }
            }
            // An edge that is no longer in m_vCellEdges is not added to the free list a second
            // time.
            pEdge.m_vHalfSpaces.ReSet();
            //Remove edge from list
            int index;
            if (m_vCellEdges.FindElement(pEdge, out index))
            {
                m_vCellEdges.RemoveAt(index, 1);
                m_vFreeEdges.Add(pEdge);
            }
        }

        /// <summary>
        /// This function sends a half space to the recycle bin.
        /// </summary>
        /// <param name="pHalfSpace">The half space to recycle.</param>

        public void RecycleVoHalfSpace(IwVoHalfSpace pHalfSpace)
        {
            //Remove this half space from all its edges?
            for (int i = 0; i < pHalfSpace.m_vEdges.Size; i++)
            {
                IwVoEdge pEdge = pHalfSpace.m_vEdges[i];
                int vIndex;
                if (pEdge.m_vHalfSpaces.FindElement(pHalfSpace, out vIndex))
                {
                    // The half space is removed from the edge first, so the RecycleVoEdge call
                    // that follows does not come back to this half space.
                    pEdge.m_vHalfSpaces.RemoveAt(vIndex, 1);
                    this.RecycleVoEdge(pEdge);
                }
                else
                {
                    IwAssert.Throw(IwThrowExceptions.MemoryIntegrityBroken);
                }
            }
            pHalfSpace.m_vEdges.ReSet();
            //Remove from the list.
            int index;
            if (m_vCellHalfSpaces.FindElement(pHalfSpace, out index))
            {
                m_vCellHalfSpaces.RemoveAt(index, 1);
                m_vFreeHalfSpaces.Add(pHalfSpace);
            }
        }

        /// <summary>
        /// This function trims an edge by a half space.
        /// </summary>
        /// <param name="pEdge">The edge to trim.</param>
        /// <param name="pHalfSpace">The half space to trim it by.</param>
        /// <param name="rpTrimmedEdge">The final trimmed edge.</param>
        public void TrimEdgeWithHalfSpace(IwVoEdge pEdge, IwVoHalfSpace pHalfSpace, out IwVoEdge rpTrimmedEdge)
        {
            rpTrimmedEdge = null;
            int vIndex;
            // An edge is never trimmed by one of its own planes, because it lies on that plane.
            if (pEdge.m_vHalfSpaces.FindElement(pHalfSpace, out vIndex))
            {
                rpTrimmedEdge = pEdge;
                return;
            }
            // Signed distances of the endpoints. Positive means outside, and values within 1e-12
            // count as on the plane.
            double t1 = pHalfSpace.m_vPlaneNormal.Dot(pEdge.m_vStart) + pHalfSpace.m_dD;
            double t2 = pHalfSpace.m_vPlaneNormal.Dot(pEdge.m_vEnd) + pHalfSpace.m_dD;
            if (Math.Abs(t1) < 1e-12) t1 = 0;
            if (Math.Abs(t2) < 1e-12) t2 = 0;

            // Both ends outside: the whole edge is cut off and recycled.
            if (t1 > 0 && t2 > 0)
            {
                this.RecycleVoEdge(pEdge);
                return;
            }

            if (t1 < 0)
            {
                if (t2 < 0 || t2 == 0)
                { rpTrimmedEdge = pEdge; return; }
                // The start is inside and the end outside, so the end is moved to where the edge
                // crosses the plane. Example: t1=-1, t2=3 gives t=0.25.
                double t = (t1) / (t1 - (t2));
                pEdge.m_vEnd = pEdge.m_vStart + t * (pEdge.m_vEnd - pEdge.m_vStart);
                rpTrimmedEdge = pEdge;
                return;
            }

            if (t1 == 0)
            {
                if (t2 < 0 || t2 == 0)
                { rpTrimmedEdge = pEdge; return; }
                else
                {
                    this.RecycleVoEdge(pEdge);
                    return;
                }
            }

            // The start is outside and the end lies on the plane, so nothing of the edge is left
            // inside and it is recycled.
            if (t2 == 0)
            {
                this.RecycleVoEdge(pEdge);
                return;
            }

            //else...
            double tc = (t1) / (t1 - (t2));
            pEdge.m_vStart = pEdge.m_vStart + tc * (pEdge.m_vEnd - pEdge.m_vStart);
            rpTrimmedEdge = pEdge;
            return;
        }

        /// <summary>
        /// This function finds the maximum edge in this diagram.
        /// </summary>
        /// <param name="crCenterPoint">The center point to get distance from.</param>
        /// <param name="rMaxPoint">The furthest edge point found.</param>
        public void FindMaximaFromPoint(IwVector3d crCenterPoint, out IwVector3d rMaxPoint)
        {
            // Although the method is named for maxima, it keeps the endpoint with the smallest
            // squared distance. Only edges on a plane with an outside node are counted.
            double vMaxDistance = 1.7976931348623158e+307;
            rMaxPoint = new IwVector3d();
            for (int j = 0; j < m_vCellEdges.Size; j++)
            {
                IwVoEdge pEdge = m_vCellEdges[j];
                for (int k = 0; k < pEdge.m_vHalfSpaces.Size; k++)
                {
                    // Count only maximum points
                    if (pEdge.m_vHalfSpaces[k].m_pOutsideNode != null)
                    {
                        double d = crCenterPoint.DistanceBetweenSquared(pEdge.m_vStart);
                        if (d < vMaxDistance)
                        {
                            vMaxDistance = d;
                            rMaxPoint = pEdge.m_vStart;
                        }
                        d = crCenterPoint.DistanceBetweenSquared(pEdge.m_vEnd);
                        if (d < vMaxDistance)
                        {
                            vMaxDistance = d;
                            rMaxPoint = pEdge.m_vEnd;
                        }
                    }
                }
            }
            //Note - this is an error. Something has gone horribly wrong if there are no points that are maximal.
            if (vMaxDistance == 1.7976931348623158e+307)
                IwAssert.Throw(IwThrowExceptions.ParameterValueOutOfRange);
        }

        /// <summary>
        /// This function finds all the edges that cross a plane.
        /// </summary>
        /// <param name="crPlaneCenter">The plane origin.</param>
        /// <param name="crPlaneNormal">The plane normal.</param>
        /// <param name="rEdgesIntersecting">The found edges.</param>
        public void FindIntersectingEdges(IwVector3d crPlaneCenter, IwVector3d crPlaneNormal, IwTArray<IwVoEdge> rEdgesIntersecting)
        {
            rEdgesIntersecting.ReSet();
            //Build d for the plane
            double d1 = -crPlaneCenter.Dot(crPlaneNormal);
            for (int i = 0; i < m_vCellEdges.Size; i++)
            {
                IwVoEdge pEdge = m_vCellEdges[i];
                double t1 = crPlaneNormal.Dot(pEdge.m_vStart) + d1;
                double t2 = crPlaneNormal.Dot(pEdge.m_vEnd) + d1;
                // Only a strict crossing counts. An endpoint within 1e-12 of the plane leaves the
                // edge out.
                if ((Math.Abs(t1) >= 1e-12) &&
                    (Math.Abs(t2) >= 1e-12) &&
                    t1 * t2 < 0)
                {
                    rEdgesIntersecting.Add(pEdge);
                }
            }
        }

        /// <summary>
        /// This function draws the voronoi cell.
        /// </summary>
        public void Draw()
        {
            for (int i = 0; i < m_vCellEdges.Size; i++)
            {
                IwVoEdge pEdge = m_vCellEdges[i];
                IwVector3d vStart = pEdge.m_vStart;
                IwVector3d vEnd = pEdge.m_vEnd;
                Gfx.DrawLine(vStart, vEnd);
            }
        }
    };
}
