using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Polygon
{
    /// <summary>
    /// Edge in a <see cref="IwPolyBrep"/>.
    /// </summary>
    [Serializable]
    public class IwPolyEdge : IwListNode, ITreeObject, IDisposable, IIdentifiable
    {
        /// <summary>
        /// Per-thread pool, so Recycle needs no locking. An edge must be returned on the thread
        /// that will reuse it.
        /// </summary>
        [ThreadStatic]
        private static IwPolyEdge[] _recycleArray = null;
        [ThreadStatic]
        private static IwTArrayRecycleBin<IwPolyEdge> _bin = null;

        /// <summary>
        /// Next edge in the circular, doubly linked radial ring. A lone edge points to itself,
        /// never to null after construction or Initialize.
        /// </summary>
        internal IwPolyEdge m_pNextRadialE;
        /// <summary>
        /// Previous edge in the same radial ring. The invariant is m_pNextRadialE.m_pLastRadialE ==
        /// this for every member.
        /// </summary>
        internal IwPolyEdge m_pLastRadialE;
        internal double m_dTolerance;
        /// <summary>
        /// Per-vertex edge links. Initialize and Dispose clear them; this class only reads the next
        /// link.
        /// </summary>
        internal IwPolyEdge m_pNextEdgeAtV;
        internal IwPolyEdge m_pPrevEdgeAtV;
        internal IwPolyVertex m_pVertex;
        public int m_lUniqueId;
        protected int m_lUserIndex1;
        internal object m_pAuxData;

        /// <summary>
        /// Creates a PolyEdge with the given tolerance.
        /// </summary>
        public IwPolyEdge(double dTolerance)
        {
            m_dTolerance = dTolerance;
            // A new edge starts as a one-member radial ring, which Radial and Mate report as null.
            m_pNextRadialE = this;
            m_pLastRadialE = this;
            // NodeNumber is kept on recycling because Initialize does not reset it.
            NodeNumber = _nextNodeNumber++;
        }

        /// <summary>
        /// Shared by all threads, unlike the pool array. With zero the pool has no slots, so every
        /// returned edge is disposed.
        /// </summary>
        static int _recycleArrayMaxSize = 0;
        [ThreadStatic]
        private static int _recycleArraySize = 0;
        /// <summary>
        /// Static counter used only to label edges in ToString. It is not thread-static, so labels
        /// are not guaranteed unique across threads.
        /// </summary>
        private static int _nextNodeNumber = 1;
        [ThreadStatic]
        private static IwTArray<IwVector3d> aIntersectSegmentResults = null;

        /// <summary>
        /// Recycle a PolyEdge.
        /// </summary>
        public static IwPolyEdge Recycle(double dTolerance)
        {
            // The array is created lazily per thread because thread-static initialisers run only
            // on the first thread.
            if (_recycleArray == null)
                _recycleArray = new IwPolyEdge[_recycleArrayMaxSize];
            // An empty pool falls back to allocation, so callers always get a usable edge.
            if (_recycleArraySize == 0)
                return new IwPolyEdge(dTolerance);

            // Last in, first out: the slot below the count is the most recently returned edge.
            _recycleArraySize--;
            IwPolyEdge poly = _recycleArray[_recycleArraySize];
            // Initialize runs again here so links set after the edge was returned are cleared
            // before reuse.
            poly.Initialize();
            poly.m_dTolerance = dTolerance;
            return poly;
        }

        /// <summary>
        /// Recycle a PolyEdge.
        /// </summary>
        public static void Recycle(IwPolyEdge pPolyEdge)
        {
            if (_recycleArray == null)
                _recycleArray = new IwPolyEdge[_recycleArrayMaxSize];

            // Reset before pooling so a pooled edge holds no references into a brep, vertex or aux
            // data.
            pPolyEdge.Initialize();
            // Only as many edges as there are slots are kept; the rest are disposed straight away.
            if (_recycleArraySize < _recycleArrayMaxSize)
                _recycleArray[_recycleArraySize++] = pPolyEdge;
            else
                pPolyEdge.Dispose();
        }

        /// <summary>
        /// This method removes all recycled PolyEdges from the recycle array.
        /// </summary>
        public static void RecycleClear()
        {
            // Disposes every pooled edge and drops the array. The next Recycle call allocates a
            // fresh array.
            for (int i = 0; i < _recycleArraySize; i++)
                _recycleArray[i].Dispose();
            _recycleArray = null;
            _recycleArraySize = 0;
        }

        /// <summary>
        /// Returns the recycle bin for PolyEdge arrays of the current thread.
        /// </summary>
        public static IwTArrayRecycleBin<IwPolyEdge> Bin
        {
            // Created on first access per thread, so each thread gets its own bin.
            get
            {
                if (_bin == null)
                    _bin = new IwTArrayRecycleBin<IwPolyEdge>();
                return _bin;
            }
        }

        /// <summary>
        /// Gets or sets the persistent ID of the PolyEdge.
        /// </summary>
        public int PersistentID { get; set; }

        /// <summary>
        /// Gets or sets the material ID associated with this edge.
        /// </summary>
        public int MaterialID { get; set; }

        /// <summary>
        /// Gets or sets the user index.
        /// </summary>
        public int UserIndex1
        {
            get { return m_lUserIndex1; }
            set { m_lUserIndex1 = value; }
        }

        /// <summary>
        /// This static method returns a new PolyEdges array.
        /// </summary>
        public static IwTArray<IwPolyEdge> CreateArray()
        {
            return new IwTArray<IwPolyEdge>();
        }

        /// <summary>
        /// Add an edge node to the radial cycle.
        /// </summary>
        public void AddRadial(IwPolyEdge radial)
        {
            // Keep the old successor before overwriting it, because it becomes the new edge's
            // successor. The result is a splice into the circular radial ring: ring A->B->A
            // becomes A->C->B->A after A.AddRadial(C).
            IwPolyEdge pNextRadial = this.m_pNextRadialE;

            // The inserted edge's own links are overwritten, so it must already be out of any
            // other ring or that ring is left pointing at it.
            radial.m_pLastRadialE = this;
            radial.m_pNextRadialE = pNextRadial;

            this.m_pNextRadialE = radial;
            pNextRadial.m_pLastRadialE = radial;
        }

        /// <summary>
        /// Removes the edge from its circular chain of edges.
        /// </summary>
        public void Unlink()
        {
            // Unsplices this edge from the radial ring when it has partners. A one-member ring
            // needs no change.
            IwPolyEdge pNextRadialE = this.m_pNextRadialE;

            if (pNextRadialE != this)
            {
                pNextRadialE.m_pLastRadialE = m_pLastRadialE;
                pNextRadialE.m_pLastRadialE.m_pNextRadialE = pNextRadialE;
            }

            // Leaves the owning list through the owner, then clears the back reference so PolyLoop
            // and PolyFace report null.
            if (ListOwner != null)
            {
                ListOwner.Remove(this);
                ListOwner = null;
            }

            if (NextListNode != null)
            {
                this.NextListNode.PreviousListNode = PreviousListNode;
                this.PreviousListNode.NextListNode = NextListNode;
            }

            if (this.PreviousListNode != null)
            {
                this.PreviousListNode.NextListNode = NextListNode;
                this.NextListNode.PreviousListNode = PreviousListNode;
            }
        }

        /// <summary>
        /// Sets all pointers in PolyEdge to NULL.
        /// </summary>
        public override void Initialize()
        {
            // Restores the one-member radial ring, which is the state IsLamina, Radial and Mate
            // expect of a fresh edge.
            m_pNextRadialE = this;
            m_pLastRadialE = this;
            m_pNextEdgeAtV = null;
            m_pPrevEdgeAtV = null;
            m_pVertex = null;
            m_lUniqueId = 0;
            SetMark(0);
            PersistentID = 0;
            MaterialID = 0;
            m_pAuxData = null;
            // Base reset runs last so the list links are cleared after this class's own fields.
            base.Initialize();
        }

        /// <summary>
        /// Returns the next edge in a counter clockwise direction around its owner face.
        /// </summary>
        public IwPolyEdge CCWPolyEdge
        {
            // The next list node in the owning loop. The cast requires every node in a loop to be
            // an IwPolyEdge.
            get { return (IwPolyEdge)NextListNode; }
            set
            {
                IwAssert.IsTrue(value != null);
                NextListNode = value;
            }
        }

        /// <summary>
        /// Returns the next edge in a clockwise direction around its owner face.
        /// </summary>
        public IwPolyEdge CWPolyEdge
        {
            get { return (IwPolyEdge)PreviousListNode; }
            set
            {
                IwAssert.IsTrue(value != null);
                PreviousListNode = value;
            }
        }

        /// <summary>
        /// Returns the geometrically correct start point of the PolyEdge.
        /// </summary>
        public IwVector3d StartPoint
        {
            get { return m_pVertex.Point; }
        }

        /// <summary>
        /// Returns a radial edge node that is connected to this owner edge.
        /// </summary>
        public IwPolyEdge Radial
        {
            // Null when the ring holds only this edge, so a null Radial means nothing is attached
            // on the other side.
            get
            {
                IwPolyEdge ret = null;
                if (m_pNextRadialE != this)
                    ret = m_pNextRadialE;
                return ret;
            }
            // Writes only this edge's forward link. The partner's back link is not updated, so the
            // ring invariant is up to the caller.
            set { m_pNextRadialE = value; }
        }

        /// <summary>
        /// Gets a non-manifold radial edge node that is connected to this owner edge radial.
        /// </summary>
        public IwPolyEdge Mate
        {
            get
            {
                IwPolyEdge ret = null;
                // The backward neighbour in the ring; null on a one-member ring. In a two-member
                // ring Mate and Radial are the same edge.
                if (m_pLastRadialE != this)
                    ret = m_pLastRadialE;

                return ret;
            }
            // Writes only this edge's backward link, with the same caveat as the Radial setter.
            set { m_pLastRadialE = value; }
        }

        /// <summary>
        /// Returns the geometrically correct end point of the PolyEdge.
        /// </summary>
        public IwVector3d EndPoint
        {
            get
            {
                // A wire edge has no loop successor; its end is the start of the paired edge in
                // the radial ring.
                if (IsWire())
                {
                    IwPolyEdge pRadial = Radial;
                    IwAssert.IsTrue(pRadial != null);
                    return pRadial.StartVertex.Point;
                }

                // A loop edge ends where the next edge in the loop starts. This follows from loops
                // being closed chains of start vertices.
                IwPolyEdge pCcw = NextListNode as IwPolyEdge;

                // When there is no list successor, the radial partner's start is used as the end
                // instead.
                if (pCcw == null && this.m_pNextRadialE != this)
                    pCcw = this.m_pNextRadialE;

                if (pCcw == null)
                    IwAssert.Fails();

                if (pCcw.m_pVertex == null)
                    IwAssert.Fails();

                return pCcw.m_pVertex.Point;
            }
        }

        /// <summary>
        /// Returns the start point of the PolyEdge as a pointer to the IwPolyVertex.
        /// </summary>
        public IwPolyVertex StartVertex
        {
            get { return m_pVertex; }
        }

        /// <summary>
        /// Returns the end point of the PolyEdge as a pointer to the IwPolyVertex.
        /// </summary>
        public IwPolyVertex EndVertex
        {
            get
            {
                // For a wire with no radial partner the end is unknown and null is returned rather
                // than asserting.
                if (IsWire())
                {
                    IwPolyEdge pRadial = Radial;
                    if (pRadial == null)
                        return null;
                    return pRadial.StartVertex;
                }

                IwPolyVertex pEndVertex = null;
                IwPolyEdge pCcw = NextListNode as IwPolyEdge;
                // A loop edge without a successor is a broken loop. This asserts and yields null.
                if (pCcw == null)
                    IwAssert.Fails();
                else
                    pEndVertex = pCcw.m_pVertex;

                return pEndVertex;
            }
        }

        /// <summary>
        /// Returns the polygon loop that owns this polygon edge.
        /// </summary>
        public IwPolyLoop PolyLoop
        {
            get { return ListOwner as IwPolyLoop; }
        }

        /// <summary>
        /// Returns the polygon face that owns this polygon edge.
        /// </summary>
        public IwPolyFace PolyFace
        {
            get
            {
                IwPolyFace pPolyFace = null;
                // Edge -> loop -> face. It is null for wires whose owner has no face above it.
                IwListOwner pLoop = this.ListOwner;
                if (pLoop != null)
                {
                    pPolyFace = pLoop.ListOwner as IwPolyFace;
                }
                return pPolyFace;
            }
        }

        /// <summary>
        /// Returns the polygon brep that owns it's faces, loops, and edges.
        /// </summary>
        public IwPolyBrep PolyBrep
        {
            get
            {
                IwPolyBrep pPolyBrep = null;
                // Loop edges reach the brep through their loop. Other edges try owner.owner, which
                // assumes a two-level owner chain.
                IwPolyLoop pPolyLoop = this.PolyLoop;
                if (pPolyLoop != null)
                    pPolyBrep = pPolyLoop.PolyBrep;
                else
                {
                    IwListOwner pFaceBase = this.ListOwner;
                    if (pFaceBase != null)
                        pPolyBrep = pFaceBase.ListOwner as IwPolyBrep;
                }
                return pPolyBrep;
            }
        }

        [OnSerializing]
        public void OnSerializing(StreamingContext sc)
        {
        }

        /// <summary>
        /// This method is a C# version of IwPolyEdge destructor.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!this.IsDisposed)
            {
                if (disposing)
                {
                    // Unsplice from the radial ring so remaining partners do not keep pointing at
                    // a disposed edge. The null checks allow disposing a partly reset edge.
                    IwPolyEdge pNextRadial = this.m_pNextRadialE;
                    if (pNextRadial != null)
                    {
                        if (this.m_pLastRadialE != null)
                        {
                            if (pNextRadial != this)
                            {
                                pNextRadial.m_pLastRadialE = m_pLastRadialE;
                                pNextRadial.m_pLastRadialE.m_pNextRadialE = pNextRadial;
                            }
                        }
                    }
                    this.m_pNextEdgeAtV = null;
                    this.m_pPrevEdgeAtV = null;
                    this.m_pVertex = null;
                    this.m_pAuxData = null;
                    // Base disposal runs after this class's references are dropped.
                    base.Dispose(disposing);
                }
            }
        }

        /// <summary>
        /// Calculates the angle between two edge's CCW-vectors in degrees. 
        /// The angle can be between 0 and 180 degrees.
        /// </summary>
        public double AngleBetweenInDegrees(IwPolyEdge otherEdge)
        {
            IwVector3d myCCWVector = this.CCWVector;
            return myCCWVector.AngleBetweenInDegrees(otherEdge.CCWVector);
        }

        /// <summary>
        /// Calculates the angle between two edge's CCW-vectors after they are projected onto a plane with a normal vector. 
        /// The angle can be between 0 and 180 degrees.
        /// </summary>
        public double ProjectedAngleBetweenInDegrees(IwPolyEdge otherEdge, IwVector3d normalOfPlane)
        {
            IwVector3d myCCWVector = this.CCWVector;
            IwVector3d otherCCWVector = otherEdge.CCWVector;
            myCCWVector = myCCWVector.ProjectToPlane(normalOfPlane);
            otherCCWVector = otherCCWVector.ProjectToPlane(normalOfPlane);
            return myCCWVector.AngleBetweenInDegrees(otherCCWVector);
        }

        /// <summary>
        /// This function sets the auxiliary object for a vertex.
        /// </summary>
        public void SetAuxData(IwPolyVertNormal pAuxData)
        {
            // Aux data is reference counted by users. The old object is released before
            // replacement so its count stays balanced. Either of the two accepted types is
            // released.
            if (m_pAuxData != null)
            {
                IwPolyVertAuxData pVertexAuxData;
                if ((pVertexAuxData = m_pAuxData as IwPolyVertAuxData) != null)
                {
                    pVertexAuxData.RemoveUser();
                }
                else
                {
                    IwPolyVertNormal pOldNormal;
                    if ((pOldNormal = m_pAuxData as IwPolyVertNormal) != null)
                    {
                        pOldNormal.RemoveUser();
                    }
                }
            }
            m_pAuxData = pAuxData;
            // Null clears the slot without adding a user.
            if (pAuxData !=null)
                pAuxData.AddUser();
        }

        /// <summary>
        /// Set the normals/binormals in the attributes that are attached to the start vertex.
        /// </summary>
        public void SetNormal(IwVector3d normal)
        {
            // Reuses existing vertex aux data when present; otherwise creates and registers one so
            // the normal has somewhere to live.
            IwPolyVertAuxData vertData = AuxillaryEdgeData as IwPolyVertAuxData;
            if (vertData == null)
            {
                vertData = new IwPolyVertAuxData();
                SetAuxData(vertData);
            }
            vertData.m_vNormal = normal;
        }

        /// <summary>
        /// The 3D bounding box of this edge (see CalculateBoundingBox).
        /// </summary>
        public IwExtent3d BBox
        {
            get
            {
                IwExtent3d box = new IwExtent3d();
                CalculateBoundingBox(ref box);
                return box;
            }
        }

        /// <summary>
        /// Determines the 3D bounding box for this edge.
        /// </summary>
        public void CalculateBoundingBox(ref IwExtent3d rEdgeBBox)
        {
            rEdgeBBox.Init();
            rEdgeBBox.AddPoint3d(StartPoint);
            rEdgeBBox.AddPoint3d(EndPoint);
        }

        /// <summary>
        /// Determines the oriented pseudo box for this edge.
        /// </summary>
        public void CalculatePseudoBox(ref IwPseudoBox rPseudoBox)
        {
            rPseudoBox.Init();

            IwVector3d newXVector, newZVector, newYVector;
            IwVector3d? upVector = null;

            // A 2D brep pins the up vector to +Z so the box basis stays in the XY plane for any
            // edge direction.
            if (PolyBrep.Is2DPolyBrep)
                upVector = IwVector3d.UnitZ;

            CCWVector.MakeUnitOrthoVectors(upVector, out newXVector, out newZVector, out newYVector);
            rPseudoBox.SetBasis(newXVector, newYVector, newZVector);

            rPseudoBox.AddPoint3d(StartPoint);
            rPseudoBox.AddPoint3d(EndPoint);
        }

        /// <summary>
        /// This method returns the positive ArcCosine for an edge's angle and CCW-vector with respect to
        /// a given normal.
        /// </summary>
        public double CalculatePositiveCCWAngleDeg(IwVector3d norm)
        {
            // Vector from this corner back to the previous vertex. Together with the outgoing
            // vector it forms the corner at the start vertex.
            IwVector3d cwVector = CWPolyEdge.StartPoint - this.StartPoint;
            // Squared length below 1e-24 is a length below 1e-12. Such a zero-length side has no
            // direction, so 0 is returned.
            if (cwVector.LengthSquared() < 0.000000000000000000000001000)
                return 0.0;

            IwVector3d ccwVector = this.EndPoint - this.StartPoint;
            if (ccwVector.LengthSquared() < 0.000000000000000000000001000)
                return 0.0;

            return norm.CCWPositiveAngleBetweenInDegrees(ccwVector, cwVector);
        }

        /// <summary>
        /// This method returns the positive ArcCosine for an edge's angle and CCW-vector with respect to
        /// the normal of it's face.
        /// </summary>
        public double CalculatePositiveCCWAngleDeg()
        {
            IwVector3d norm;
            // A degenerate face with no usable normal gives 0 rather than an undefined angle.
            PolyFace.GetNormal(false, false, out norm);
            if (norm.LengthSquared() < 0.000000000000000000000001000)
                return 0.0;

            return CalculatePositiveCCWAngleDeg(norm);
        }

        /// <summary>
        /// This method returns the positive absolute ArcCosine for an edge's radial owner faces normal angles.
        /// </summary>
        public double CalculateFaceDifferenceRadialAngleInDegrees()
        {
            // Only a manifold edge has exactly one opposite face. Other edges return 0.
            if (IsManifold() == false)
                return 0.0;

            IwPolyFace face0 = this.PolyFace;
            IwPolyEdge edge1 = this.Radial;
            IwAssert.NotNull(face0);
            IwAssert.NotNull(edge1);

            IwPolyFace face1 = edge1.PolyFace;
            IwAssert.NotNull(face1);

            IwVector3d face0Normal = face0.GetNormal();
            IwVector3d face1Normal = face1.GetNormal();

            if (face0Normal.LengthSquared() < 0.000000000000000000000001000 ||
                face1Normal.LengthSquared() < 0.000000000000000000000001000)
                return 0.0;

            return face0Normal.AngleBetweenInDegrees(face1Normal);
        }

        /// <summary>
        /// This method returns the positive ArcCosine between my binormal vector and my CCW-vector and also my
        /// owner faces binormal.
        /// </summary>
        public double CalculateBinormalAngleInDegrees()
        {
            IwVector3d myCCVector = this.CCWVector;
            // Binormals of both faces at the shared edge. The angle between them is measured
            // around this edge's direction.
            IwVector3d myBinormal = this.ComputeBinormal();
            IwPolyEdge edge1 = this.Radial;
            IwAssert.NotNull(edge1);
            IwVector3d otherBinormal = edge1.ComputeBinormal();

            // Each vector is checked before Unitize, so a zero vector is never normalised. Any
            // degenerate input gives 0.
            if (myCCVector.LengthSquared() < 0.000000000000000000000001000)
                return 0.0;

            myCCVector.Unitize();

            if (myBinormal.LengthSquared() < 0.000000000000000000000001000)
                return 0.0;

            myBinormal.Unitize();

            if (otherBinormal.LengthSquared() < 0.000000000000000000000001000)
                return 0.0;

            otherBinormal.Unitize();

            return myCCVector.CCWPositiveAngleBetweenInDegrees(myBinormal, otherBinormal);
        }

        /// <summary>
        /// Calculates the aspect ratio of the corner at the start vertex: the distance of the 
        /// opposite point from the longest side divided by the length of that side.
        /// </summary>
        public void ComputeAspectRatio(out double rdAspectRatio)
        {
            IwVector3d edgeStartPoint = this.StartPoint;
            IwVector3d edgeEndPoint = this.EndPoint;
            // The three corners of the triangle at the start vertex: start, end, and the previous
            // edge's start.
            IwVector3d cwPointToEdgeBase = this.CWPolyEdge.StartPoint;

            double dMyNormalLength = edgeStartPoint.DistanceBetween(edgeEndPoint);
            double dCwNormalLength = edgeEndPoint.DistanceBetween(cwPointToEdgeBase);
            double dCcwNormalLength = cwPointToEdgeBase.DistanceBetween(edgeStartPoint);
            double min, parameter;

            // The height over the longest side is used. For a 3-4-5 triangle the longest side is
            // 5, the height is 2.4 and the ratio is 0.48.
            if (dMyNormalLength > dCwNormalLength)
            {
                if (dMyNormalLength > dCcwNormalLength)
                {
                    IwGeometryUtilities.SegmentPointDistance(edgeStartPoint, edgeEndPoint, cwPointToEdgeBase, out min, out parameter);
                    rdAspectRatio = min / dMyNormalLength;
                    return;
                }
            }

            // Reached when this edge is not strictly the longest. Ties fall through to the later
            // sides.
            if (dCwNormalLength > dCcwNormalLength)
            {
                IwGeometryUtilities.SegmentPointDistance(edgeEndPoint, cwPointToEdgeBase, edgeStartPoint, out min, out parameter);
                rdAspectRatio = min / dCwNormalLength;
                return;
            }

            IwGeometryUtilities.SegmentPointDistance(cwPointToEdgeBase, edgeStartPoint, edgeEndPoint, out min, out parameter);
            // A fully degenerate triangle makes this divide by zero, giving NaN or infinity rather
            // than an exception.
            rdAspectRatio = min / dCcwNormalLength;
        }

        /// <summary>
        /// Returns the vector of the cross product of my CCW-vector and my owner faces 
        /// normal vector.  Also known as the binormal vector.
        /// </summary>
        public IwVector3d ComputeBinormal()
        {
            IwVector3d ccwVector = this.EndPoint - this.StartPoint;
            IwVector3d binormal, faceNormal;
            this.PolyFace.GetNormal(false, false, out faceNormal);
            // Face normal crossed with edge direction gives an in-face vector perpendicular to the
            // edge. Its side follows the loop orientation.
            binormal = faceNormal * ccwVector;
            // A zero vector is left as is, so callers must check the length before treating the
            // result as unit.
            binormal.UnitizeIfNonZero();
            return binormal;
        }

        /// <summary>
        /// Returns the vector in the CCW direction defined by this edge's 
        /// endpoint minus it's startpoint.
        /// </summary>
        public IwVector3d CCWVector
        {
            get { return this.EndPoint - this.StartPoint; }
        }

        /// <summary>
        /// Returns the vector in the CW direction defined by this edge's 
        /// startpoint minus it's endpoint.
        /// </summary>
        public IwVector3d CWVector
        {
            get { return this.StartPoint - this.EndPoint; }
        }

        /// <summary>
        /// Computes the normal vector of a face’s edge at its start vertex.
        /// </summary>
        /// <param name="unitizeNormal"></param>
        /// <param name="fixNormalToFaceNormal"></param>
        /// <returns></returns>
        public IwVector3d ComputeEdgeStartVertexNormal(bool unitizeNormal, bool fixNormalToFaceNormal = true)
        {
            // Outgoing direction crossed with the vector from this vertex back along the previous
            // edge gives the corner normal.
            IwVector3d testCWEdge = this.CWPolyEdge.CWVector;
            IwVector3d normal = CCWVector * testCWEdge;

            // Without a face, a wire gives zero and any other edge gives the raw cross product.
            if (PolyFace == null)
            {
                if (IsWire() == true)
                {
                    return IwVector3d.Zero;
                }
                return normal;
            }

            // A face with no usable normal gives zero, so callers cannot tell it apart from a
            // wire.
            if (PolyFace.GetNormal(true).LengthSquared() < 1e-24)
            {
                return IwVector3d.Zero;
            }

            // Flip the normal if the corner we are looking at is concave. 
            if (IsConcaveCorner(PolyFace.GetNormal(true)) == true)
            {
                normal = -normal;
            }

            // When unitizing is not requested, or the cross product is degenerate, the face normal
            // replaces the corner normal.
            if (unitizeNormal == true && normal.LengthSquared() > 1e-24)
            {
                normal.Unitize();
            }
            else
            {
                normal = PolyFace.GetNormal();    // Use face normal. 
            }

            // The optional final flip puts the result on the same side as the face normal.
            if (fixNormalToFaceNormal == true)
            {
                if (PolyFace != null)
                {
                    if (normal.Dot(PolyFace.GetNormal()) < 0.0)
                    {
                        normal = -normal;
                    }
                }
            }
            return normal;
        }

        /// <summary>
        /// Like ComputeEdgeStartVertexNormal, but reads the face normal once and applies no concave
        /// flip. A zero cross product is returned unchanged.
        /// </summary>
        public IwVector3d ComputeEdgeStartVertexNormalNoRecompute(bool unitizeNormal, bool fixNormalToFaceNormal = true)
        {
            IwVector3d testCWEdge = this.CWPolyEdge.CWVector;
            IwVector3d normal = CCWVector * testCWEdge;

            if (PolyFace == null)
            {
                if (IsWire() == true)
                {
                    return IwVector3d.Zero;
                }
                return normal;
            }

            var faceNormal = PolyFace.GetNormal();
            if (faceNormal.LengthSquared() < 1e-24)
            {
                return IwVector3d.Zero;
            }

            if (unitizeNormal == true)
            {
                if (normal.LengthSquared() > 1e-24)
                {
                    normal.Unitize();
                }
            }

            if (fixNormalToFaceNormal == true)
            {
                if (PolyFace != null)
                {
                    if (normal.Dot(faceNormal) < 0.0)
                    {
                        normal = -normal;
                    }
                }
            }
            return normal;
        }

        /// <summary>
        /// Computes the normal vector of a face’s edge at its start vertex.
        /// </summary>
        public IwVector3d ComputeEdgeStartVertexNormal(bool unitizeNormal, IwVector3d faceNormal)
        {
            // Both sides must have length. Each degenerate side asserts and gives zero.
            IwVector3d cwEdge = this.CWPolyEdge.CWVector;
            IwVector3d ccwEdge = CCWVector;

            if (cwEdge.LengthSquared() < 1e-24)
            {
                IwAssert.Fails();
                return IwVector3d.Zero;
            }

            if (ccwEdge.LengthSquared() < 1e-24)
            {
                IwAssert.Fails();
                return IwVector3d.Zero;
            }

            // With unit inputs the cross product's length is the sine of the corner angle, e.g. 1
            // at a right angle.
            ccwEdge.Unitize();
            cwEdge.Unitize();

            IwVector3d normal = ccwEdge * cwEdge;

            if (unitizeNormal == true)
            {
                if (normal.LengthSquared() > 1e-24)
                {
                    normal.Unitize();
                }
            }

            // The face normal only sets the orientation; a zero face normal leaves the sign as
            // computed.
            if (faceNormal.LengthSquared() > 1e-24)
            {
                if (normal.Dot(faceNormal) < 0.0)
                {
                    normal = -normal;
                }
            }
            return normal;
        }

        /// <summary>
        /// This method collects all edges that leave this PolyEdge for a given start vertex. 
        /// This includes wires edges.
        /// </summary>
        public void GetSectorEdgesLeavingStartVertex(IwTArray<IwPolyEdge> sectorEdgesLeavingStartVertex)
        {
            // Collects the fan of outgoing edges at the start vertex. The first pass walks one way
            // via CW then radial, and the second pass walks the other way.
            sectorEdgesLeavingStartVertex.ReSet();

            IwPolyEdge edgeTest = this;
            sectorEdgesLeavingStartVertex.Add(edgeTest);

            while (true) 
            {
                IwPolyEdge edgeCWLaminaCheck = edgeTest.CWPolyEdge;

                // Reaching a lamina ends the pass, because there is no opposite side to cross.
                if (edgeCWLaminaCheck.IsLamina() == true)
                    break;

                IwPolyEdge radial = edgeCWLaminaCheck.Radial;
                // Returning to this edge means the fan is closed, so the second pass is skipped.
                if (radial == this)
                    return;

                sectorEdgesLeavingStartVertex.Add(radial);
                edgeTest = radial;
            }

            edgeTest = this;
            while (true)
            {
                // The second pass covers the other side of an open fan, starting again from this
                // edge.
                if (edgeTest.IsLamina() == true)
                    break;

                IwPolyEdge edgeCCW = edgeTest.Radial.CCWPolyEdge;
                if (edgeCCW == this)
                    return;

                sectorEdgesLeavingStartVertex.Add(edgeCCW);

                if (edgeCCW.IsLamina() == true)
                    break;

                edgeTest = edgeCCW;
            }
        }

        /// <summary>
        /// This method collects all edges that leave this PolyEdge for a given end vertex. 
        /// This includes wires edges.
        /// </summary>
        public void GetSectorEdgesEnteringEndVertex(IwTArray<IwPolyEdge> sectorEdgesEnteringEndVertex)
        {
            // Mirror of the start-vertex walk, following CCW and CW successors to gather edges
            // ending at the end vertex.
            sectorEdgesEnteringEndVertex.ReSet();

            IwPolyEdge edgeTest = this;
            sectorEdgesEnteringEndVertex.Add(edgeTest);

            while (true) 
            {
                IwPolyEdge edgeCWLaminaCheck = edgeTest.CCWPolyEdge;

                if (edgeCWLaminaCheck.IsLamina() == true)
                    break;

                IwPolyEdge radial = edgeCWLaminaCheck.Radial;
                if (radial == this)
                    return;

                sectorEdgesEnteringEndVertex.Add(radial);
                edgeTest = radial;
            }

            edgeTest = this;
            while (true)
            {
                if (edgeTest.IsLamina() == true)
                    break;

                IwPolyEdge edgeCCW = edgeTest.Radial.CWPolyEdge;
                if (edgeCCW == this)
                    return;

                sectorEdgesEnteringEndVertex.Add(edgeCCW);

                if (edgeCCW.IsLamina() == true)
                    break;

                edgeTest = edgeCCW;
            }
        }

        /// <summary>
        /// This method intersects a line with an IwPolyEdge. It computes where the line 
        /// intersects the IwPolyEdge if it does indeed intersect it.  In addition, the value 
        /// of the edge parameter at the intersection point is returned.  The parameter
        /// will equal zero if the intersection occurs on the edges start point and will
        /// equal one if it occurs on the end point.  A parameter greater than one or
        /// less than zero will be return when the intersection point lies outside the
        /// swept IwPolyEdge interval, in which case the method will return FALSE.
        /// </summary>
        public bool IntersectPlane(IwVector3d planePoint, IwVector3d planeNormal, out double edgeParam, out bool coincident)
        {
            // The edge is treated as a line with parameter 0 at the start and 1 at the end. A hit
            // outside that range is rejected.
            if (IwGeometryUtilities.LinePlaneIntersect(this.StartPoint, this.CCWVector, planePoint, planeNormal, out edgeParam, out coincident) == false)
                return false;

            if (edgeParam < 0.0 || edgeParam > 1.0)
                return false;

            return true;
        }

        /// <summary>
        /// This method returns the intersection result between this edge and another edge ie a segment.
        /// </summary>
        public void IntersectSegment(IwVector3d crStart, IwVector3d crEnd, double dTolerance,
                              IwTArray<double> aParametersThis, IwTArray<double> aParametersOther, IwTArray<double> aDeviations)
        {
            // Output arrays are cleared first, so on a degenerate input they come back empty.
            aParametersThis.ReSet();
            aParametersOther.ReSet();
            aDeviations.ReSet();

            IwVector3d edgeStartPt, edgeEndPt;
            GetLine(out edgeStartPt, out edgeEndPt);

            IwVector3d edgeVector = edgeStartPt + edgeEndPt;
            IwVector3d segmentStart = crStart;
            IwVector3d segmentVector = crEnd - crStart;

            // Skip degenerate segments. 
            if (crStart.DistanceBetweenSquared(crEnd) > 1e-24)
            {
                if (edgeStartPt.DistanceBetweenSquared(edgeVector) > 1e-24)
                {
                    // A thread-static scratch array avoids allocation per call. The finally block
                    // empties it for the next caller on this thread.
                    if (aIntersectSegmentResults == null)
                    {
                        aIntersectSegmentResults = new IwTArray<IwVector3d>();
                    }
                    IwTArray<IwVector3d> aIntersectPoints = aIntersectSegmentResults;
                    try
                    {
                        IwGeometryUtilities.SegmentSegmentIntersect(edgeStartPt, edgeVector, crStart, crEnd, dTolerance, aIntersectPoints);
                        int nIntersections = aIntersectPoints.Size;

                        for (int i = 0; i < nIntersections; i++)
                        {
                            double dDist1, dParam1;
                            IwGeometryUtilities.SegmentPointDistance(edgeStartPt, edgeVector, aIntersectPoints[i], out dDist1, out dParam1);
                            // Each hit must lie within tolerance of both segments. This asserts
                            // otherwise but still records it.
                            if (dDist1 > dTolerance)
                            {
                                IwAssert.Fails();
                            }

                            double dParam2;
                            IwGeometryUtilities.SegmentPointDistance(crStart, crEnd, aIntersectPoints[i], out dDist1, out dParam2);
                            if (dDist1 > dTolerance)
                            {
                                IwAssert.Fails();
                            }

                            aParametersThis.Add(dParam1);
                            aParametersOther.Add(dParam2);

                            IwVector3d vEdgePoint = edgeStartPt + aParametersThis[i] * edgeEndPt;

                            IwVector3d vSegmentPoint = segmentStart + aParametersOther[i] * segmentVector;
                            aDeviations.Add(vEdgePoint.DistanceBetween(vSegmentPoint));
                        }
                    }
                    finally
                    {
                        aIntersectPoints.ReSet();
                    }
                }
            }
        }

        /// <summary>
        /// This method projects a point onto the edge and returns the parameter of the drop 
        /// point and the distance from the drop point to the test point. 
        /// </summary>
        public void DropPoint(IwVector3d crPoint, out double rdParameter, out double rdDistance)
        {
            IwGeometryUtilities.SegmentPointDistance(StartPoint, EndPoint, crPoint, out rdDistance, out rdParameter);
        }

        /// <summary>
        /// Evaluates parameter at normalized parameter t in the domain after initializing the object with a set of parameters 
        /// that define a valid IwPolyEdge. A normalized parameter is defined as (t - Tmin) / (Tmax - Tmin). 
        /// For example, to evaluate a point at the midpoint between the edge’s domain, pass in 0.5.
        /// </summary>
        public void EvaluatePoint(double dNormalizedParameter, out IwVector3d rPoint3d)
        {
            // Out-of-range parameters assert but still extrapolate along the line. For example,
            // 1.5 gives the point half an edge beyond the end.
            if (dNormalizedParameter < 0.0 || dNormalizedParameter > 1.0)
            {
                IwAssert.Fails();
            }

            IwVector3d vector = EndPoint - this.StartPoint;
            rPoint3d = this.StartPoint + dNormalizedParameter * vector;
        }

        /// <summary>
        /// Evaluates parameter at normalized parameter t in the domain after initializing the object with a set of parameters 
        /// that define a valid IwPolyEdge. A normalized parameter is defined as (t - Tmin) / (Tmax - Tmin). 
        /// For example, to evaluate a point at the midpoint between the edge’s domain, pass in 0.5.
        /// </summary>
        public IwVector3d Evaluate(double dNormalizedParameter)
        {
            // Same range rule as EvaluatePoint. For example, 0.5 gives the midpoint.
            if (dNormalizedParameter < 0.0 || dNormalizedParameter > 1.0)
            {
                IwAssert.Fails();
            }

            IwVector3d vector = EndPoint - this.StartPoint;
            return this.StartPoint + dNormalizedParameter * vector;
        }

        /// <summary>
        /// This method returns my auxillary data, which is either an IwPolyVertNormal or
        /// an IwPolyVertAuxData object.
        /// </summary>
        public Object AuxillaryEdgeData
        {
            get { return m_pAuxData; }
        }

        /// <summary>
        /// This method returns the normal for the auxillary data.
        /// </summary>
        public IwVector3d GetAuxNormal()
        {
            // Only IwPolyVertNormal data carries a normal here. Other aux data types assert and
            // give zero.
            IwPolyVertNormal auxData = m_pAuxData as IwPolyVertNormal;
            if (auxData == null)
            {
                IwAssert.Fails();
                return IwVector3d.Zero;
            }
            return auxData.m_vNormal;
        }

        /// <summary>
        /// Retrieve all non-manifold radial edges associated with this edge. 
        /// </summary>
        public void GetAllNonManifoldRadialsWithSameStartVertex(IwTArray<IwPolyEdge> rEdges)
        {
            // Walks Radial then Mate repeatedly to visit edges sharing this start vertex. It stops
            // on a null link or on returning here.
            rEdges.ReSet();

            IwPolyEdge polyEdge = this;
            do
            {
                rEdges.Add(polyEdge);
                polyEdge = polyEdge.Radial != null ? polyEdge.Radial.Mate : null;

                // Reaching null or this edge is the normal exit.
                if (polyEdge == null || polyEdge == this)
                    return;

            } while (!rEdges.DoesContainElement(polyEdge));

            // Reached only when the walk cycles without returning to this edge; the visited check
            // prevents an endless loop.
            IwAssert.Fails();
        }

        /// <summary>
        /// Retrieve all non-manifold radial edges associated with this edge. 
        /// </summary>
        public void GetAllNonManifoldRadials(IwTArray<IwPolyEdge> rEdges)
        {
            rEdges.ReSet();

            IwPolyEdge polyEdge = this;
            do
            {
                rEdges.Add(polyEdge);

                // Also records each edge's backward neighbour, so the result can hold the same
                // edge twice.
                if (polyEdge.Mate != null)
                    rEdges.Add(polyEdge.Mate);

                polyEdge = polyEdge.Radial != null ? polyEdge.Radial.Mate : null;

                if (polyEdge == null || polyEdge == this)
                    return;

            } while (!rEdges.DoesContainElement(polyEdge));

            IwAssert.Fails();
        }

        /// <summary>
        /// Retrieve all radial ‘manifold’ edges that are associated with this edge. 
        /// We ONLY get the radials we can walk to by calling .Radial.
        /// We don’t return the possible back pointer (Mate — .Radial.Mate).
        /// That would only be a wire edge that was the most recent additional edge
        /// added whose owner face is the same as the manifold edge.
        /// For boundary edges, the result will always return just this.
        /// </summary>
        public void GetAllRadials(IwTArray<IwPolyEdge> rEdges)
        {
            rEdges.ReSet();

            IwPolyEdge polyEdge = this;
            do
            {
                rEdges.Add(polyEdge);
                // Follows only forward radial links. A one-member ring yields just this edge.
                polyEdge = polyEdge.Radial;

                if (polyEdge == null || polyEdge == this)
                    return;

            } while (!rEdges.DoesContainElement(polyEdge));

            IwAssert.Fails();
        }

        /// <summary>
        /// Retrieve all the radial faces of a non-manifold edge. 
        /// </summary>
        public void GetAllRadialFacesNonManifold(IwTArray<IwPolyFace> radialFaces)
        {
            radialFaces.ReSet();

            IwPolyEdge polyEdge = this;
            do
            {
                // AddUnique keeps each face once even when several radial edges lie on the same
                // face.
                if (polyEdge.PolyFace != null)
                    radialFaces.AddUnique(polyEdge.PolyFace);
                if (polyEdge.Mate != null)
                {
                    if (polyEdge.Mate.PolyFace != null)
                        radialFaces.AddUnique(polyEdge.Mate.PolyFace);
                }
                polyEdge = polyEdge.Mate != null ? polyEdge.Mate.Radial : null;

            } while (polyEdge != null && polyEdge != this);
        }

        /// <summary>
        /// This method returns a line containing a point on the LinePoint and the vector LineVector.
        /// </summary>
        public void GetLine(out IwVector3d rLinePoint, out IwVector3d rLineVector)
        {
            rLinePoint = this.StartPoint;
            rLineVector = this.EndPoint - rLinePoint;
        }

        /// <summary>
        /// This function returns the stored next edge at the start vertex of this edge.
        /// </summary>
        public IwPolyEdge GetNextEdgeAtV()
        {
            return m_pNextEdgeAtV;
        }

        /// <summary>
        /// This method returns the oppsite point of an edge given one point of the edge.
        /// </summary>
        public IwPolyVertex GetOtherVertex(IwPolyVertex cpVertex)
        {
            IwPolyVertex pOtherVertex = m_pVertex;
            // Any vertex other than the start, including one not on the edge, gives back the start
            // vertex.
            if (cpVertex == m_pVertex)
                pOtherVertex = this.EndVertex;
            return pOtherVertex;
        }

        /// <summary>
        /// This function returns values corresponding to the start vertex's shape and 
        /// the end of the edge.
        /// </summary>
        public void GetEnds(out IwVector3d rStart, out IwVector3d rEnd)
        {
            rStart = m_pVertex.Point;
            rEnd = this.EndPoint;
        }

        /// <summary>
        /// This method returns the angle between an edges owner faces normal vectors. 
        /// </summary>
        public double GetRadialAngleInDegrees()
        {
            IwPolyFace face0 = this.PolyFace;
            IwPolyEdge edge1 = this.Radial;
            IwAssert.NotNull(face0);
            IwAssert.NotNull(edge1);

            IwPolyFace face1 = edge1.PolyFace;
            IwAssert.NotNull(face1);

            IwVector3d face0Normal = face0.GetNormal();
            IwVector3d face1Normal = face1.GetNormal();

            // A zero face normal on either side gives 0 instead of an undefined angle.
            if (face0Normal.LengthSquared() < 1e-24 ||
                face1Normal.LengthSquared() < 1e-24)
            {
                return 0.0;
            }

            return face0Normal.AngleBetweenInDegrees(face1Normal);
        }

        /// <summary>
        /// This function gets the tolerance of the PolyEdge.
        /// </summary>
        public double Tolerance
        {
            get { return m_dTolerance; }
        }

        /// <summary>
        /// This function returns the start vertex for index 0 and the end vertex otherwise.
        /// </summary>
        public IwPolyVertex GetVertexByIndex(int index)
        {
            if (index == 0)
                return StartVertex;
            return EndVertex;
        }

        /// <summary>
        /// This method returns true or false dependeing upon whether the test edge lies on a 
        /// convex corner and also the left turn angle in degrees and the chord distance.
        /// </summary>
        public bool IsConvexCorner(IwVector3d crPolyNormal, out double rdAngleDegrees, out double rdChordDistance)
        {
            // 360 is the reported angle for every early false return.
            rdAngleDegrees = 360.0;
            IwPolyEdge cwEdge1 = this.CWPolyEdge;
            IwVector3d edgeVector1 = this.EndPoint - this.StartPoint;
            // Vector from this vertex back to the previous one, so both vectors leave the corner.
            IwVector3d edgeVector0 = cwEdge1.StartPoint - cwEdge1.EndPoint;

            // The chord is the distance between the tips of the two corner vectors, i.e. between
            // the two neighbouring vertices.
            rdChordDistance = edgeVector1.DistanceBetween(edgeVector0);
            // A two-edge loop has its neighbours on the same vertex and is never a convex corner.
            if (this.EndVertex == cwEdge1.StartVertex)
                return false;

            if (edgeVector1.LengthSquared() < 1e-24 ||
              edgeVector0.LengthSquared() < 1e-24)
            {
                return false;
            }
            edgeVector0.Unitize();
            edgeVector1.Unitize();
            double cornerAngle;
            // If the angle cannot be measured about the given normal, the corner is not convex.
            if (crPolyNormal.CCWAngleBetweenInRadiansIsValid(edgeVector1, edgeVector0, out cornerAngle) == false)
                return false;

            // A zero angle means the sides fold onto each other, which is not treated as convex.
            if (Math.Abs(cornerAngle) < 1e-12)
                return false;

            // Maps a signed angle into 0..2pi. For example, -pi/2 becomes 3pi/2, which is 270
            // degrees.
            if (cornerAngle < 0.0)
            {
                cornerAngle = 2.0 * Math.PI + cornerAngle;
            }
            rdAngleDegrees = cornerAngle * 180.0 / Math.PI;
            // Convex means strictly below 180 degrees, with a 0.001 degree margin so straight runs
            // are excluded.
            if (rdAngleDegrees < 179.999)
                return true;

            return false;
        }

        /// <summary>
        /// This method returns true or false depending upon whether the test edge lies on a 
        /// concave corner.
        /// </summary>
        public bool IsConcaveCorner(IwVector3d crPolyNormal)
        {
            try
            {
                IwPolyEdge cwEdge1 = this.CWPolyEdge;
                IwVector3d edgeVector1 = this.EndPoint - this.StartPoint;
                IwVector3d edgeVector0 = cwEdge1.StartPoint - cwEdge1.EndPoint;

                if (edgeVector1.LengthSquared() < 1e-24 || edgeVector0.LengthSquared() < 1e-24)
                {
                    return false;
                }
                double cornerAngle;
                if (!crPolyNormal.CCWAngleBetweenInRadiansIsValid(edgeVector1, edgeVector0, out cornerAngle))
                {
                    return false;
                }

                if (cornerAngle < 0.0)
                {
                    cornerAngle = (2.0 * Math.PI) + cornerAngle;
                }
                // Reflex means above pi by more than 1e-6 radians. Straight corners count as not
                // concave.
                if (cornerAngle > (Math.PI + 1e-6))
                {
                    return true;
                }
                return false;
            }
            catch
            {
                // Any exception during the test is reported as concave.
                return true;
            }
        }

        /// <summary>
        /// This method returns true if the start vertex is a local minimum or maximum 
        /// along any coordinate axis.
        /// </summary>
        public bool IsLocalMinimaOrMaxima()
        {
            IwPolyEdge cwEdge1 = this.CWPolyEdge;
            IwVector3d edgeVector1 = this.EndPoint - this.StartPoint;
            IwVector3d edgeVector0 = cwEdge1.StartPoint - cwEdge1.EndPoint;

            // The threshold scales with coordinate size. For example, a maximum dimension of 1000
            // gives 1.001e-9.
            double epsilon = 1.0e-12 * (1.0 + StartPoint.MaxDimension);

            // True when the neighbouring vertices lie on the same side of this vertex along some
            // axis.
            if (edgeVector1.x * edgeVector0.x > epsilon)
                return true;

            if (edgeVector1.y * edgeVector0.y > epsilon)
                return true;

            if (edgeVector1.z * edgeVector0.z > epsilon)
                return true;

            return false;
        }

        /// <summary>
        /// This method checks if two edges are coincident.
        /// </summary>
        public bool IsCoincidentWith(double dTolerance, IwPolyEdge pOther, out IwOrientationType reOrient, out double dOptDeviation)
        {
            dOptDeviation = 0.0;
            reOrient = IwOrientationType.UnknownOrientation;
            IwPolyVertex pVertex0 = StartVertex;
            IwPolyVertex pVertex1 = EndVertex;
            IwPolyVertex pVertex2 = pOther.StartVertex;
            IwPolyVertex pVertex3 = pOther.EndVertex;
            IwVector3d vPt0 = StartPoint;
            IwVector3d vPt1 = EndPoint;
            IwVector3d vPt2 = pOther.StartPoint;
            IwVector3d vPt3 = pOther.EndPoint;

            double dDist02 = vPt0.DistanceBetweenSquared(vPt2);
            double dDist03 = vPt0.DistanceBetweenSquared(vPt3);
            double dDist12 = vPt1.DistanceBetweenSquared(vPt2);
            double dDist13 = vPt1.DistanceBetweenSquared(vPt3);

            // Picks the pairing by closeness: start to the other end means opposite orientation,
            // start to the other start means the same.
            if (dDist03 < dDist02)
            {
                // The opposite-orientation test uses the larger vertex tolerance; the
                // same-orientation test below uses the sum.
                double dTol0 = Math.Max(pVertex0.Tolerance, pVertex3.Tolerance);
                double dTol1 = Math.Max(pVertex1.Tolerance, pVertex2.Tolerance);
                if (dDist03 < (dTol0 * dTol0) && dDist12 < (dTol1 * dTol1))
                {
                    // Weld the edge vertices if needed. For welding, move the edge vertex directly instead of changing pointers in order to preserve 
                    // all incidence relationships at those vertices.
                    if (dDist03 > 1e-24)
                    {
                        // Moves this edge's vertices onto the other edge's points, so both edges
                        // end up sharing exact coordinates.
                        pVertex0.Point = vPt3;
                        pVertex0.UpdateMovedVertex(false);
                    }

                    if (dDist12 > 1e-24)
                    {
                        pVertex1.Point = vPt2;
                        pVertex1.UpdateMovedVertex(false);
                    }

                    // The deviation reported is a squared distance, not a length.
                    dOptDeviation = Math.Max(dDist03, dDist12);
                    reOrient = IwOrientationType.OppositeOrientation;
                    return true;
                }
            }
            else
            {
                double dTol0 = pVertex0.Tolerance + pVertex2.Tolerance;
                double dTol1 = pVertex1.Tolerance + pVertex3.Tolerance;
                if (dDist02 < (dTol0 * dTol0) && dDist13 < (dTol1 * dTol1))
                {
                    // Weld the edge vertices if needed. For welding, move the edge vertex directly instead of changing pointers in order to preserve 
                    // all incidence relationships at those vertices.
                    if (dDist02 > 1e-24)
                    {
                        pVertex0.Point = vPt2;
                        pVertex0.UpdateMovedVertex(false);
                    }

                    if (dDist13 > 1e-24)
                    {
                        pVertex1.Point = vPt3;
                        pVertex1.UpdateMovedVertex(false);
                    }
                    dOptDeviation = Math.Max(dDist02, dDist13);
                    reOrient = IwOrientationType.SameOrientation;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// This function returns the first lamina edge you can get to walking backwards (i.e. in counter -clockwise 
        /// order) around the same start vertex. If you are at the start vertex of a lamina edge, you will just
        /// get back the lamina edge. Any wire edges will be skipped when taking my CCW-Radial's CCW-PolyEdge.
        /// </summary>
        public IwPolyEdge NextLaminaEdge()
        {
            // Verify that we are at a laminar edge.
            if (!IsLamina())
            {
                IwAssert.Fails();  // This function should only be called for a lamina edge.
                return null;
            }

            // Starts at the loop successor and steps across manifold edges to the next face. A
            // non-manifold edge on the way gives null.
            IwPolyEdge pPolylEdge = this.CCWPolyEdge;
            while (!pPolylEdge.IsLamina())
            {
                if (!pPolylEdge.IsManifold())
                {
                    return null;
                }
                pPolylEdge = pPolylEdge.Radial.CCWPolyEdge;
            };
            return pPolylEdge;
        }

        /// <summary>
        /// This function returns the first lamina edge you can get to walking forwards (i.e., in clockwise order) around 
        /// the same start vertex. If you are at the start vertex of a lamina edge, you will just get back the lamina edge. 
        /// Any wire edges will be skipped when taking my Radial's CW-PolyEdge.
        /// </summary>
        public IwPolyEdge PreviousLaminaEdge()
        {
            // Verify that we are at a laminar edge.
            if (!IsLamina())
            {
                IwAssert.Fails();  // This function should only be called for a lamina edge.
                return null;
            }

            // Same walk in the other direction, using CW successors.
            IwPolyEdge pPolylEdge = this.CWPolyEdge;
            while (!pPolylEdge.IsLamina())
            {
                if (!pPolylEdge.IsManifold())
                {
                    return null;
                }
                pPolylEdge = pPolylEdge.Radial.CWPolyEdge;
            };
            return pPolylEdge;
        }

        /// <summary>
        /// Returns true if the edge is a Lamina edge and the edge’s mate edge is a wire edge that is not a strut. Non-manifold wire edges 
        /// do not exhibit this behavior. It is possible to obtain the mate wire edge, but simpler to just check it’s Mate Edge.
        /// </summary>
        public bool IsNonManifoldLamina()
        {
            IwPolyEdge pMate = this.Mate;
            // This dereferences Mate and Radial, so it expects an edge that has partners.
            if (pMate.Radial == this)
            {
                return true;
            }
            else if (pMate.Radial.IsWire())
            {
                if (this.Radial.IsWire())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true if the vector lies inside the sector spanned by this edge's binormal and 
        /// the binormal of its radial edge.
        /// </summary>
        public bool IsVectorInsideNonManifoldRadialSector(IwVector3d vector)
        {
            IwVector3d normFace0 = this.PolyFace.GetNormal(true);
            IwVector3d normFace1 = this.Radial.PolyFace.GetNormal(true);

            IwVector3d edgeBinormal0 = this.ComputeBinormal();
            IwVector3d edgeBinormal1 = this.Radial.ComputeBinormal();

            return vector.IsInsideSector(edgeBinormal0, normFace0, edgeBinormal1);
        }

        /// <summary>
        /// Returns true if the PolyEdge is a lamina edge otherwise it returns false. 
        /// </summary>
        public bool IsLamina()
        {
            // Only loop edges can be lamina; wires are never lamina.
            if (this.ListOwner is IwPolyLoop)
            {
                bool bResult = false;
                if (this.m_pNextRadialE == this)
                {
                    bResult = true;
                }
                else if (m_pNextRadialE == null)
                    return true;

                else if (!(this.m_pNextRadialE.ListOwner is IwPolyLoop))
                    return true;

                else if (this.m_pNextRadialE == this.m_pLastRadialE)
                {
                    if (this.PolyFace.Mate != null)
                    {
                        if (this.PolyFace.Mate == this.m_pNextRadialE.PolyFace)
                        {
                            return true;
                        }
                    }
                }
                return bResult;
            }
            return false;
        }

        /// <summary>
        /// Returns true if the edge is ‘manifold,’ meaning the edge has exactly one 
        /// radial “other side” or ‘mate’ edge that is also in an IwPolyLoop.
        /// Typically, you can also check that an edge is manifold if its has an ‘other side’ which has 
        /// the same owner face as our Mate edge... ie. ‘otherFace == Mate.PolyFace’ below.
        /// ( true == ((otherFace = pEdge->Radial()->Mate()) && otherFace->PolyFace() == pEdge->Mate()->PolyFace()))
        ///
        /// A degenerate case is shown in the comments below: where the other loop is 
        /// oppositely oriented to the queried loop & the queried loop contains its own Mate edge 
        /// in its Radial chain.
        /// </summary>
        public bool IsManifold()
        {
            // Wires and edges paired with a wire are never manifold.
            if (IsWire())
                return false;

            if (m_pNextRadialE == null)
                return false;

            if (m_pNextRadialE.IsWire())
                return false;

            bool bResult = false;

            if (PolyFace != null)
            {
                if (Mate != null)
                {
                    // When the faces are mates, the extra checks below decide instead of the ring
                    // size.
                    if (PolyFace.Mate == Mate.PolyFace)
                    {
                        // fail if (m->Radial() == m->Mate()) i.e. Radial == Mate implies not-manifold.
                        if (this.Radial == this.Mate)
                            return false;


                        // If I have this configuraion o opp-oriented E0 & E1:
                        // The next two if's are necessary to catch the degenerate case when NULL != E4(i.e, != E1):
                        // E0
                        // E3--->E4
                        //<---E1(mate of E0)
                        //E2
                        // Without the necessary if's  E0 would erroneously come back as being manifold.
                        IwPolyEdge edge1 = this.Radial;
                        IwPolyEdge edge2 = this.Mate.Radial;
                        if ((edge1 != null) && (edge2 != null) && (edge1.PolyFace != null) && (edge2.PolyFace != null) && (edge1.PolyFace.Mate == edge2.PolyFace))
                        {
                            //certain edges in a 4 corner tee (3 box touching corner act)
                            bResult = true;
                        }
                        return bResult;
                    }
                }
            }

            // Otherwise manifold means a ring of exactly two: next.next is this edge.
            if (this.m_pNextRadialE != this)
            { //non-lamina
                if (this.m_pNextRadialE.m_pNextRadialE == this)
                {
                    bResult = true;
                }
            }
            return bResult;
        }

        /// <summary>
        /// This method returns true if edge is a non-manifold edge.
        /// </summary>
        public bool IsNonManifold()
        {
            if (IsLamina())
                return false;
            if (IsWire())
                return false;
            if (IsManifold())
                return false;
            return true;
        }

        /// <summary>
        /// Returns true of the edge represents an isthmus, which are radial edges whose radials only have two sides in 
        /// the same owner face, and not two edges that are coincident. Each edge can be checked down to the radial level 
        /// and will return true if any isthmus is hit. If false edge is a string.
        /// </summary>
        public bool IsIsthmas()
        {
            if (m_pNextRadialE == null)
                return false;

            if (IsStrut())
                return false;

            bool bResult = false;

            // An isthmus is a two-member ring whose both sides lie in the same face.
            if (this.m_pNextRadialE != this)
            { //non-lamina
                if (this.m_pNextRadialE.m_pNextRadialE == this)
                {
                    if (this.PolyFace == this.m_pNextRadialE.PolyFace)
                    {
                        bResult = true;
                    }
                }
            }
            return bResult;
        }

        /// <summary>
        /// This method returns true if the edge is a strut; otherwise, it returns false.
        /// </summary>
        public bool IsStrut()
        {
            if (!IsManifold())
                return false;

            // A strut is a manifold edge whose partner is also its CW neighbour in the same loop.
            if (Radial == CWPolyEdge)
                return true;

            return false;
        }

        /// <summary>
        /// This method returns true if the edge is a wire.
        /// </summary>
        public bool IsWire()
        {
            // An edge outside a loop is a wire unless disposed; disposed edges report false.
            if (ListOwner is IwPolyLoop == false)
            {
                if (!IsDisposed)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The point of the edge segment, taken into the ray's space by the placement (mirrored
        /// when it is a mirror), closest to the ray. edgeParameter is the clamped fraction along
        /// the edge from its start, rayParameter the unclamped parameter along rayVec.
        /// </summary>
        public IwVector3d ClosestRayPoint(IwVector3d rayStart, IwVector3d rayVec, IwAxis2Placement mirrorOrInstanceTransform, out double edgeParameter, out double rayParameter)
        {
            IwVector3d start = mirrorOrInstanceTransform.IsMirror ? mirrorOrInstanceTransform.MirrorPoint(StartPoint) : mirrorOrInstanceTransform.TransformPoint(StartPoint);
            IwVector3d end = mirrorOrInstanceTransform.IsMirror ? mirrorOrInstanceTransform.MirrorPoint(EndPoint) : mirrorOrInstanceTransform.TransformPoint(EndPoint);
            IwVector3d direction = end - start;
            IwGeometryUtilities.LineLineClosestPoint(start, direction, rayStart, rayVec, out edgeParameter, out rayParameter);
            edgeParameter = Math.Clamp(edgeParameter, 0.0, 1.0);
            return start + edgeParameter * direction;
        }

        /// <summary>
        /// Determines whether an edge is a silhouette edge based on a silhouette vector
        /// or point.
        /// This version takes more than just the edge because we also need to know whether
        /// we are doing parallel or perspective projection for the silhouette computation.
        /// </summary>
        public bool IsSilhouette(IwVector3d silhouetteVectorOrPoint, bool parallelProjection)
        {
            // A non-manifold edge is always reported as silhouette.
            if (!IsManifold())
                return true;

            IwPolyEdge radial0Edge = this;
            IwPolyEdge radial1Edge = Radial; // we need to test the normal of our radials face to its viewing angle.

            IwVector3d edgeMidPoint;
            IwVector3d edgeViewVector;

            // For perspective the view vector runs from the eye point to the edge midpoint; for
            // parallel projection the input is itself the direction.
            if (parallelProjection == false)
            {
                EvaluatePoint(0.5, out edgeMidPoint);    // On vertex 0.5 for a line
                edgeViewVector = edgeMidPoint - silhouetteVectorOrPoint;    // edge mid point - eye point.
            }
            else
            {
                edgeViewVector = silhouetteVectorOrPoint;         // must be a vector.
            }

            IwVector3d normFace0 = radial0Edge.PolyFace.GetNormal();
            IwVector3d normFace1 = radial1Edge.PolyFace.GetNormal();

            double normDotProdEdge0 = normFace0.Dot(edgeViewVector);
            double normDotProdEdge1 = normFace1.Dot(edgeViewVector);

            // If the sign of the dot prod's is opposite, the edge must be silhouette.
            if ((normDotProdEdge0 * normDotProdEdge1) < -1e-6)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// This method checks whether the stored Unique ID is correct.
        /// </summary>
        public bool IsUniqueIDValid()
        {
            // The id is valid only if the brep's mapper maps it back to this very edge.
            return (PolyBrep.IDMappersGetPolyEdge(UniqueId) == this);
        }

        /// <summary>
        /// Returns the distance between the start and end point of the edge. This is only 
        /// a straight line distance between them. It does not compute arc length.
        /// </summary>
        public double Length()
        {
            IwVector3d st = this.StartPoint;
            return st.DistanceBetween(this.EndPoint);
        }

        /// <summary>
        /// This method turns a manifold PolyEdge into a lamina PolyEdge by sewing from its radial PolyEdge to its mate PolyEdge.  
        /// Also, the start vertex and end vertex are split, if needed, so that they are not manifold.
        /// This method can be used by itself, but unless you split the vertices, it will leave wire edges hanging in mid air (i.e. non-manifold).
        /// </summary>
        public void MakeLaminaAndSplitVertices()
        {
            // Does nothing on a boundary or wire edge, since there is no partner to detach.
            if (IsLamina() || IsWire())
                return;

            // Unsplices this edge, then closes it on itself, turning it into a lone boundary edge.
            m_pNextRadialE.m_pLastRadialE = m_pLastRadialE;
            m_pLastRadialE.m_pNextRadialE = m_pNextRadialE;
            m_pNextRadialE = m_pLastRadialE = this;

            IwPolyVertex pStartVertex = this.StartVertex;
            IwPolyVertex pEndVertex = this.EndVertex;

            // Vertices are split after unlinking so they see the new boundary.
            pStartVertex.MakeLaminaAndSplitIfNeeded(null);
            pEndVertex.MakeLaminaAndSplitIfNeeded(null);
        }

        /// <summary>
        /// This method turns a manifold PolyEdge into a lamina PolyEdge by sewing from its radial PolyEdge to its mate PolyEdge.  Also,
        /// the start vertex and end vertex are split, if needed, so that they are not manifold.
        /// This method can be used by itself, but unless you split the vertices, it will leave wire edges hanging in mid air (i.e. non-manifold)
        /// and it checks to make sure you are manifold before calling make lamina.  This means if you are non-manifold already this will have no effect.
        /// </summary>
        public void MakeLamina()
        {
            IwPolyEdge unused;
            MakeLamina(false, out unused);
        }

        /// <summary>
        /// This method turns a manifold PolyEdge into a lamina PolyEdge by sewing from its radial PolyEdge to its mate PolyEdge.  Also,
        /// the start vertex and end vertex are split, if needed, so that they are not manifold.
        /// This method can be used by itself, but unless you split the vertices, it will leave wire edges hanging in mid air (i.e. non-manifold)
        /// and it checks to make sure you are manifold before calling make lamina.  This means if you are non-manifold already this will have no effect.
        /// </summary>
        /// <param name="leaveWireEdges">If TRUE then it leaves the wire edges when performing the operation.  Otherwise, it will
        /// not leave the wire edges but it might produce self loops.</param>
        public void MakeLamina(bool leaveWireEdges, out IwPolyEdge newWireEdgeHalf)
        {
            newWireEdgeHalf = null;

            // Leave one of each wire edge behind after splitting this loop with the radial edge.
            IwPolyEdge pPolyEdge = this.Radial;
            if (pPolyEdge != null)
            {
                // Detaches this edge only when its partner is a wire or a manifold edge.
                if (pPolyEdge.IsWire() || pPolyEdge.IsManifold())
                {
                    m_pNextRadialE.m_pLastRadialE = m_pLastRadialE;
                    m_pLastRadialE.m_pNextRadialE = m_pNextRadialE;
                    m_pNextRadialE = m_pLastRadialE = this;


                    // On request the brep creates a wire half at this edge's start, which is
                    // returned through the out parameter.
                    if (leaveWireEdges)
                    {
                        PolyBrep.CreateWireEdgeOnWireEdgeHalf(pPolyEdge, this.StartVertex, out newWireEdgeHalf);
                    }
                    return;
                }
            }

            // Otherwise detaches only a non-boundary loop edge.
            if (this.IsLamina() || this.IsWire())
                return;

            m_pNextRadialE.m_pLastRadialE = m_pLastRadialE;
            m_pLastRadialE.m_pNextRadialE = m_pNextRadialE;
            m_pNextRadialE = m_pLastRadialE = this;
        }

        /// <summary>
        /// Returns an array containing the edge sector, all PolyEdges attached to the starting vertex of the edge.  
        /// The starting point of the returned PolyEdge will be the starting point of this PolyEdge. 
        /// </summary>
        public void SectorTraversalAroundStartVertex(IwTArray<IwPolyEdge> sectorEdges)
        {
            sectorEdges.ReSet();
            sectorEdges.Add(this);

            IwPolyEdge pCurrent = this;
            bool bDone = false;
            // Walks CW then radial around the start vertex. It stops at a wire, a missing partner,
            // a non-manifold non-wire edge, or on returning to this edge.
            while (!bDone)
            {
                if (pCurrent.IsWire())
                {
                    break;
                }

                IwPolyEdge pCWRadial = pCurrent.CWPolyEdge.Radial;
                if (pCWRadial == null)
                {
                    break;
                }

                if (!pCWRadial.IsManifold())
                {
                    if (!pCWRadial.IsWire())
                    {
                        break;
                    }
                }
                sectorEdges.Add(pCWRadial);
                pCurrent = pCWRadial;
                if (pCurrent == this)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Sets the tolerance of the PolyEdge.
        /// </summary>
        public void SetTolerance(double dTol, bool disableTolChecking = false)
        {
            if (disableTolChecking == false)
            {
                // Without the opt-out, growing the tolerance by more than 100 times asserts. For
                // example, going from 1e-6 to above 1e-4 asserts.
                if ((dTol) > (100.0 * m_dTolerance))
                    IwAssert.Fails();
            }
            m_dTolerance = dTol;
        }

        /// <summary>
        /// This method checks whether two edges share a vertex.
        /// </summary>
        public bool SharesVertexWith(IwPolyEdge otherPolyEdge)
        {
            if (this.StartVertex != otherPolyEdge.StartVertex)
            {
                if (this.EndVertex != otherPolyEdge.StartVertex)
                {
                    if (this.StartVertex != otherPolyEdge.EndVertex)
                    {
                        if (this.EndVertex != otherPolyEdge.EndVertex)
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// This method is called when pPolyEdge is created, copied, or removed to indicate that construction or destruction is 
        /// handled by the PolyBrep Container object. When the polygon is created, the backward pointers are set. When it is destroyed, 
        /// the pointers are cleared.  This Construction/Destruction mechanism insures integrity of the data representation.
        /// </summary>
        public override void Notify(IwNotifyOperation eNotifyOperation, IwAObject pData1 = null, IwAObject pData2 = null)
        {
            // The base notification runs first so the owner state it sets is visible below.
            base.Notify(eNotifyOperation, pData1, pData2);

            // The brep is taken from the owner chain, then pData1, then the radial partner.
            // Without one nothing is recorded.
            IwPolyBrep pPolyBrep = PolyBrep;
            if (pPolyBrep == null)
            {
                if (pData1 != null)
                {
                    pPolyBrep = pData1 as IwPolyBrep;
                }
                if (pPolyBrep == null)
                {
                    if (Radial != null)
                    {
                        pPolyBrep = Radial.PolyBrep;
                    }
                    if (pPolyBrep == null)
                    {
                        IwAssert.Message("Polyedge must be in a brep.");
                        return;
                    }
                }
            }

            // We only want to log the polyedge if we are adding it. 
            if (pPolyBrep.newEdgesLog != null && eNotifyOperation == IwNotifyOperation.ConstructionNotification)
                pPolyBrep.newEdgesLog.Add(this);

            // A brep without an id mapper gets no id bookkeeping.
            IwUniqueIdMapper<IwPolyEdge> uniqueIdMapper = pPolyBrep.EdgeIdMapper;
            if (uniqueIdMapper == null)
            {
                return;
            }

            switch (eNotifyOperation)
            {
                case IwNotifyOperation.ConstructionNotification:
                    // Construction assigns both a persistent id and a unique id from the brep.
                    if (pPolyBrep != null)
                        PersistentID = pPolyBrep.GetNextPersistentID();

                    int uniqueId = uniqueIdMapper.AssignID(this);
                    break;

                case IwNotifyOperation.DestructionNotification:
                    // Destruction returns the id so the mapper can reuse it.
                    uniqueIdMapper.ReleaseId(UniqueId);
                    break;

                case IwNotifyOperation.CopyNotification:
                    IwPolyEdge pCopiedPolyEdge = pData1 as IwPolyEdge;
                    if (pCopiedPolyEdge == null)
                    {
                        throw new ArgumentException("Cannot copy the type of PolyEdge.");
                    }

                    // The copy is in the same PolyBrep, so the ID mapper is the same.
                    if (pCopiedPolyEdge.PolyBrep == this.PolyBrep)
                    {
                        int id = uniqueIdMapper.AssignID(pCopiedPolyEdge);
                    }
                    break;

                case IwNotifyOperation.SplitNotification:
                    IwPolyEdge pNewEdgeA = pData2 as IwPolyEdge;
                    if (pNewEdgeA == null)
                    {
                        throw new ArgumentException("Cannot split the type of PolyEdge.");
                    }

                    // The new edge in pData2 gets its own id, and the start vertex's apparent-edge
                    // attribute is split to follow it.
                    int splitUniqueId = uniqueIdMapper.AssignID(pNewEdgeA);
                    IwPolyVertex pEdgeStartV = StartVertex;

                    if (pData1 != null && pData2 != null && pEdgeStartV != null)
                    {
                        IwAttribute pAttributeApparentE = pEdgeStartV.FindAttribute(
                          IwVertAttributeClassType.IW_VA_APPARENT_EDGES);
                        if (pAttributeApparentE != null)
                        {
                            pAttributeApparentE.Split(this, pData1, pData2);
                        }
                    }
                    break;
                case IwNotifyOperation.MergeNotification:
                case IwNotifyOperation.PreEditNotification:
                case IwNotifyOperation.PostEditNotification:
                    break;
            }
        }

        /// <summary>
        /// Debug label: node number, visibility, kind, unique id, partner numbers, vertex numbers
        /// and points.
        /// </summary>
        public override string ToString()
        {
            StringBuilder buf = new StringBuilder();
            buf.Append("PE");
            buf.Append(NodeNumber);

            if (!IsVisible)
                buf.Append("HI");

            if (IsDisposed)
            {
                buf.Append("RecycleBin");
            }
            else if (IsWire() == true)
            {
                buf.Append("Wire");
                if (Radial != null && Radial.IsLamina() == true)
                    buf.Append("/LamWire");
                else if (Radial != null && Radial.IsWire() == true)
                    buf.Append("/WireWire");
            }
            else
            {
                if (IsLamina() == true)
                {
                    buf.Append("Lam");
                    if (Radial != null)
                    {
                        if (Radial.IsWire() == true)
                            buf.Append("/LamWire");
                        else if (Radial != this)
                        {     // test for self mate
                            if (Radial.IsLamina() == true)
                                buf.Append("/LamLam");
                        }
                    }
                }
                else if (IsManifold())
                {
                    buf.Append("Man");
                }
                else
                {
                    buf.Append("NonMan");
                }
            }

            if (UniqueId > 0)
            {
                buf.Append(" UID:");
                buf.Append(UniqueId);
                buf.Append(", ");
            }

            if (Radial != null)
            {
                buf.Append(" REr:");
                buf.Append(Radial.NodeNumber);
            }

            if (Mate != null)
            {
                buf.Append(" Mate:");
                buf.Append(Mate.NodeNumber);
            }

            if (StartVertex != null)
            {
                buf.Append(" (");
                buf.Append(StartVertex.NodeNumber);

                if (EndVertex != null)
                {
                    buf.Append(",");
                    buf.Append(EndVertex.NodeNumber);
                }

                buf.Append("):");
                buf.Append(this.StartPoint);
            }

            if (EndVertex != null)
            {
                buf.Append("->");
                buf.Append(this.EndPoint);
            }

            buf.Append("]");
            return buf.ToString();
        }

        /// <summary>
        /// This method draws the object in immediate mode.
        /// </summary>
        public void Draw(bool bDrawStartPoint)
        {
            Gfx.DrawLine(this.StartPoint, this.EndPoint);
            if (bDrawStartPoint)
            {
                Gfx.DrawPoint(StartPoint);
            }
        }

        /// <summary>
        /// Returns the center of the edge with an offset, used by the 
        /// drawing functions in this class.
        /// </summary>
        public IwVector3d GetOrientedOffsetMidPoint()
        {
            // Edges without a face use the plain midpoint.
            if (PolyFace == null)
            {
                return (StartPoint + EndPoint) / 2.0;
            }

            IwVector3d myBinormal = ComputeBinormal();
            myBinormal.Unitize();
            IwVector3d myOwnerNorm = PolyFace.GetNormal(true);
            IwVector3d myCCW = EndPoint - StartPoint;
            IwVector3d myCenterNorm = (StartPoint + EndPoint) / 2.0;
            // Offset is 1/50 of the length. For example, a 10-unit edge is moved 0.2 along the
            // binormal and 0.2 along the face normal.
            double offset = myCCW.Length() / 50.0;
            return myCenterNorm + offset * myBinormal + offset * myOwnerNorm;
        }

        /// <summary>
        /// Draws the PolyEdge in immediate mode with it's binormal vector offset.  
        /// This includes the edge itself, a vector in the direction of the cross product 
        /// of this edges CCW-vector and it's owner faces normal vector, plus 
        /// if manifold a vector to the radial edges binormal's mid point.  
        /// The view direction should face the centroid of the Brep.
        /// </summary>
        public void DrawOriented()
        {
            Gfx.Green();

            IwVector3d binormalVector = ComputeBinormal();
            // A zero binormal means a degenerate edge or face, which is drawn as a red point
            // instead.
            if (binormalVector.LengthSquared() > 1e-24)
            {
                binormalVector.Unitize();
                IwVector3d faceOwnerNorm = PolyFace.GetNormal(true);
                IwVector3d edgeVector = this.EndPoint - this.StartPoint;
                double offset = edgeVector.Length() / 50.0;
                // Draws the middle 80 percent of the edge, from 0.1 to 0.9, offset toward the face
                // side.
                IwVector3d origin = StartPoint + 0.1 * edgeVector;

                edgeVector = 0.8 * edgeVector;

                IwVector3d endSide = StartPoint + edgeVector;
                IwVector3d start = origin + offset * binormalVector + offset * faceOwnerNorm;
                endSide = endSide + offset * binormalVector + offset * faceOwnerNorm;
                Gfx.DrawLine(start, endSide);

                double length = edgeVector.Length();
                binormalVector = binormalVector * length / 20.0;
                Gfx.DrawLine(endSide, endSide + binormalVector - edgeVector / 20.0);

                Gfx.Red();

                IwPolyEdge pRadial = Radial;
                if (pRadial != null && pRadial != this)
                {
                    Gfx.DrawLine(this.GetOrientedOffsetMidPoint(), pRadial.GetOrientedOffsetMidPoint());
                }
            }
            else
            {
                Gfx.Red();
                Gfx.DrawPoint(StartPoint);
            }
        }

        /// <summary>
        /// Draws the PolyEdge in immediate mode.  Mode 1 is a line representing the PolyEdge from start to finish. 
        /// Mode 2 is the same as mode 1 with a point added at the start of the PolyEdge. Mode 3 shows the direction 
        /// of the edge by drawing a line for part of the edge then a second line for the remaining arrow pointy part 
        /// towards the edge direction. Mode 4 generates two parallel line segments, offset away from the edge at a 
        /// small distance in the edges  binormal direction corresponding to their left and right faces. Mode 6 draws 
        /// a line between the PolyEdge and a binormal line which can show wether the two edges are on the same side of 
        /// a plane, good for self intersection tests.
        /// </summary>
        public void Draw(int mode)
        {
            if (mode == 1 || mode == 2)
            {
                // mode 1 is a line representing the edge from start to finish. 
                Gfx.DrawLine(StartPoint, EndPoint);
            }
            if (mode == 2)
            {
                // Mode 2  is the same as mode 1 with a point added at the start of the edge. 
                Gfx.DrawPoint(StartPoint);
            }
            if (mode == 3)
            {
                // Mode 3 shows the direction of the edge by drawing a line for part 
                // of the edge then a second line for the remaining arrow pointy 
                // part towards the edge direction.
                Gfx.DrawLine(this.Evaluate(0.0), this.Evaluate(0.9));

                IwVector3d binormalVector = ComputeBinormal();
                binormalVector.Unitize();
                binormalVector = binormalVector * Length() / 20.0;
                IwVector3d end = this.Evaluate(0.8) + binormalVector;
                Gfx.DrawLine(this.Evaluate(0.9), end);
            }
            else if (mode == 4)
            {
                // Mode 4 generates two parallel line segments, offset away from the edge at a small distance in the edges 
                // binormal direction corresponding to their left and right faces.
                IwVector3d binormalVector = ComputeBinormal();
                binormalVector.Unitize();
                binormalVector = binormalVector * Length() / 40.0;
                Gfx.DrawLine(Evaluate(0.1) + binormalVector, Evaluate(0.9) + binormalVector);
                Gfx.DrawLine(Evaluate(0.9) + binormalVector, Evaluate(0.8) + 2.0 * binormalVector);
            }
            else if (mode == 6)
            {
                // mode 6 draws a line between the PolyEdge and a binormal line which can show 
                // whether the two edges are on the same side of a plane, 
                // good for self intersection tests.
                IwVector3d binormalVector = ComputeBinormal();
                Gfx.DrawLine(StartPoint, EndPoint);

                binormalVector.Unitize();
                binormalVector = binormalVector * Length() / 2.0;
                IwVector3d end = this.Evaluate(0.5) + binormalVector;
                Gfx.DrawLine(this.Evaluate(0.5), end);
            }
        }

        /// <summary>
        /// Draws the PolyEdge in the default viewer in immediate mode.
        /// </summary>
        public static void DrawArray(IEnumerable<IwPolyEdge> edges)
        {
            if (edges == null)
            {
                return;
            }
            foreach (IwPolyEdge pe in edges)
            {
                // Changes colour per edge so neighbouring edges can be told apart.
                Gfx.ChangeCurrentColor();
                pe.Draw();
            }
        }

        /// <summary>
        /// Draws the PolyEdge in the default viewer in immediate mode.
        /// </summary>
        public static void dArray(IEnumerable<IwPolyEdge> edges)
        {
            if (edges == null)
            {
                return;
            }

            Gfx.Cyan();
            foreach (IwPolyEdge pe in edges)
            {
                pe.Draw();
            }
            // Shows the view after drawing all edges once.
            Gfx.Show(false);
        }

        /// <summary>
        /// Draws the PolyEdge in the default viewer in immediate mode.
        /// </summary>
        public void Draw()
        {
            Draw(true);
        }

        /// <summary>
        /// Draws the PolyEdge in the default viewer in immediate mode.
        /// </summary>
        public void DrawAndShow()
        {
            Gfx.Cyan();
            Draw(true);
            Gfx.Show(false);
        }

        /// <summary>
        /// Draws the PolyEdge with text drawn named by the input parameter text.
        /// </summary>
        public void DrawWithText(string text)
        {
            IwVector3d origin;
            IwVector3d xVector = CCWVector;
            EvaluatePoint(.20, out origin);

            IwVector3d binormalVector = ComputeBinormal();
            xVector.Unitize();
            binormalVector.Unitize();
            // Text height is 1/20 of the edge length. For example, a 10-unit edge gives height
            // 0.5, placed 20 percent along the edge.
            double offset = Length() / 20.0;
            origin = origin + offset * 0.20 * binormalVector;
            IwAxis2Placement placement = new IwAxis2Placement(origin, xVector, binormalVector);

            Gfx.DrawString(text, placement, offset);
        }

        /// <summary>
        /// Draws the PolyEdge with a number drawn named by the input parameter.
        /// </summary>
        public void DrawWithNumber(double number)
        {
            StringBuilder buf = new StringBuilder();
            buf.AppendFormat("{0}", number);
            DrawWithText(buf.ToString());
        }

        /// <summary>
        /// Gets or sets the unique ID of the PolyEdge.
        /// </summary>
        public int UniqueId
        {
            get { return m_lUniqueId; }
            set { m_lUniqueId = value; }
        }

        /// <summary>
        /// True when the edge with the given id lies in the same poly face as this edge.
        /// </summary>
        public bool IsFromSameParentAs(int otherUniqueId)
        {
            IwPolyEdge pOther = FindPolyEdgeById(otherUniqueId);
            return pOther != null && pOther.PolyFace == PolyFace;
        }

        /// <summary>
        /// True when the edge with the given id lies in another loop than this edge (for instance
        /// an inner loop of the same face).
        /// </summary>
        public bool IsInDifferentParentLoopAs(int otherUniqueId)
        {
            IwPolyEdge pOther = FindPolyEdgeById(otherUniqueId);
            return pOther != null && pOther.PolyLoop != PolyLoop;
        }

        // The edge of this edge's brep with the id: this edge itself or its radials are checked
        // first, then the brep's id mapper.
        private IwPolyEdge FindPolyEdgeById(int uniqueId)
        {
            IwPolyEdge pEdge = this;
            do
            {
                if (pEdge.UniqueId == uniqueId)
                {
                    return pEdge;
                }
                pEdge = pEdge.m_pNextRadialE;
            } while (pEdge != null && pEdge != this);
            IwPolyBrep pPolyBrep = PolyBrep;
            return pPolyBrep == null || pPolyBrep.EdgeIdMapper == null ? null : pPolyBrep.EdgeIdMapper[uniqueId];
        }

        /// <summary>
        /// True when the edge leaves the vertex, i.e. the vertex is its start vertex.
        /// </summary>
        public bool PointsAwayFromVertex(IwPolyVertex pVertex)
        {
            return StartVertex == pVertex;
        }

        /// <summary>
        /// Returns the angle in radians, from 0 to 2 pi, of this edge's face normal measured
        /// counter-clockwise about the edge direction from crBinormal; rNormal is that unit face
        /// normal.
        /// </summary>
        public double CalculateAngleGivenBinormal(IwVector3d crBinormal, out IwVector3d rNormal)
        {
            rNormal = PolyFace.GetNormal(true);
            rNormal.Unitize();
            IwVector3d tangent = EndPoint - StartPoint;
            tangent.Unitize();
            double dAngle = Math.Atan2((crBinormal * rNormal).Dot(tangent), crBinormal.Dot(rNormal));
            return dAngle < 0.0 ? dAngle + 2.0 * Math.PI : dAngle;
        }

        /// <summary>
        /// This edge's unit face normal turned by dAngle radians about the axis through crOrigin.
        /// </summary>
        public IwVector3d Rotate(IwVector3d crOrigin, IwVector3d crAxis, double dAngle)
        {
            IwVector3d normal = PolyFace.GetNormal(true);
            normal.Unitize();
            return normal.Rotate(crOrigin, crAxis, dAngle);
        }

        /// <summary>
        /// Clears the mark of every edge that starts at this edge's start vertex.
        /// </summary>
        public void UnmarkAllPolyEdgesWithSameStartVertex()
        {
            IwTArray<IwPolyEdge> startingEdges = new IwTArray<IwPolyEdge>();
            StartVertex.GetStartingPolyEdges(startingEdges);
            for (int i = 0; i < startingEdges.Size; i++)
            {
                startingEdges[i].SetMark(0);
            }
        }
    }
}
