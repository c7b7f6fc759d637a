/*
 * Represents one polygonal face of an IwPolyBrep and offers the face-level topology edits and
 * measurements built on its loops of IwPolyEdge. Construction hangs the face under a shell,
 * creating any missing region and shell, and takes a persistent ID from the owning brep.
 * MergeLineSegmentsIntoFace turns segment endpoints into vertices by reusing a vertex, splitting
 * an edge or adding a single-vertex loop, and then cuts edges across the face. FindVertexSector
 * and EdgeLineSegOnClassify supply the angular tests that decide which side of the face a
 * direction points into. ComputeProperties triangulates the face and sums per-triangle area,
 * volume and moments from ComputeTriangleProperties. Several methods borrow per-thread scratch
 * arrays from [ThreadStatic] fields and reset them in finally blocks, so each call starts with an
 * empty array.
 */
using System;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.BrepOperations;

namespace Teltazo.SolidsSharp.Polygon
{
    [Serializable]
    public partial class IwPolyFace : IwListOwner, ITreeObject, IDisposable, IIdentifiable
    {
        /// <summary>
        /// Per-thread recycle bin for IwPolyFace objects, reached through Bin. [ThreadStatic] gives
        /// each thread its own copy, so the field starts null on every thread and is created on
        /// first use.
        /// </summary>
        [ThreadStatic]
                static IwTArrayRecycleBin<IwPolyFace> s_recycleBin;
        /// <summary>
        /// When set, CoincidenceCheck reads edges from this CFace instead of from the face itself,
        /// and Dispose calls RemovePolyFace on it to detach this face.
        /// </summary>
        internal IwCPolyFace m_pCFace;
               internal Object m_pFace;
                /// <summary>
                /// Tolerance given at construction; ComputeProperties builds its temporary brep
                /// with it.
                /// </summary>
                internal double m_dTolerance;
                /// <summary>
                /// Written directly by SetNormal, which stores the vector as given without
                /// unitizing it.
                /// </summary>
                internal IwVector3d m_vNormal;
                internal double m_dMaxDeviation;
                /// <summary>
                /// Cached bounding-sphere center, paired with m_dSphereRadius. The constructor
                /// fills all three coordinates with a huge constant, and ComputeSphereBound
                /// overwrites it.
                /// </summary>
                internal IwVector3d m_vSphereCenter;
        /// <summary>
        /// Cached bounding-sphere radius. Zero or less means no bound is cached, so the first
        /// ComputeSphereBound call always computes one; setting it back to zero forces a recompute.
        /// </summary>
        public double m_dSphereRadius;
        internal int m_lUserLong1;
               /// <summary>
               /// Drawn from the owning brep's GetNextPersistentID in the constructor, and exposed
               /// through PersistentID. It stays 0 for a face built with no brep, region or shell.
               /// </summary>
               int m_lPersistentID;
                protected int m_lUniqueID;
               protected int m_lUniqueSubID;
        /// <summary>
        /// Also the backing storage of MaterialID; writing either the field or the property changes
        /// the same value.
        /// </summary>
        public int m_lSmoothGroup;
        /// <summary>
        /// Backing storage of Mate. It holds a one-way reference; nothing here sets a link back on
        /// the other face.
        /// </summary>
        public IwPolyFace m_mate;

        public IwPolyFace()
        {
        }
        /// <summary>
        /// Attaches the new face at the deepest owner given. A shell is used directly, a region
        /// gets a new shell, and a brep gets a new region and shell. In each case the face is
        /// inserted into the shell with PostInsert and receives the brep's next persistent ID. With
        /// no owners the face stays detached.
        /// </summary>
        public IwPolyFace(double dTolerance, IwPolyBrep pOptPolyBrep, IwPolyRegion pOptPolyRegion = null, IwPolyShell pOptPolyShell = null)
        {
            this.m_dTolerance = dTolerance;
            // Set before any early return, so even a detached face has its center filled in. The
            // cached bound only counts once ComputeSphereBound stores a positive radius.
            this.m_vSphereCenter.Set(1.7976931348623158E+307, 1.7976931348623158E+307, 1.7976931348623158E+307);
            // The precedence is shell, then region, then brep. When pOptPolyShell is non-null the
            // other two arguments are ignored, and the ID comes from the shell's own PolyBrep.
            if (pOptPolyShell != null)
            {
                pOptPolyShell.PostInsert(this);
                this.m_lPersistentID = pOptPolyShell.PolyBrep.GetNextPersistentID();
            }
            else if (pOptPolyRegion != null)
            {
                IwPolyBrep polyBrep = pOptPolyRegion.PolyBrep;
                IwPolyShell iwPolyShell = new IwPolyShell(pOptPolyRegion);
                iwPolyShell.PostInsert(this);
                this.m_lPersistentID = polyBrep.GetNextPersistentID();
            }
            else
            {
                // No owner at all: the face keeps its tolerance and sphere center but gets no
                // persistent ID.
                if (pOptPolyBrep == null)
                    return;
                IwPolyBrep iwPolyBrep = pOptPolyBrep;
                IwPolyRegion iwPolyRegion = new IwPolyRegion(iwPolyBrep);
                IwPolyShell iwPolyShell = new IwPolyShell(iwPolyRegion);
                iwPolyShell.PostInsert(this);
                this.m_lPersistentID = iwPolyBrep.GetNextPersistentID();
            }
        }

        [ThreadStatic]
        private static IwTArray<IwPolyEdge> s_boundingBoxEdges = null;
        [ThreadStatic]
        private static IwTArray<IwPolyEdge> s_sectorEdges = null;
        [ThreadStatic]
        private static IwTArray<IwPolyEdge> s_workEdges3 = null;
        [ThreadStatic]
        private static IwTArray<IwPolyEdge> s_workEdges4 = null;
        [ThreadStatic]
        private static IwTArray<IwVector3d> s_workPoints = null;
        [ThreadStatic]
        private static IwTArray<IwPolyEdge> s_workEdges6 = null;
        [ThreadStatic]
        private static IwTArray<IwPolyEdge> s_workEdges7 = null;
        [ThreadStatic]
        private static IwTArray<IwPolyFace> s_workFaces = null;
        [ThreadStatic]
        private static IwTArray<double> s_workDoubles1 = null;
        [ThreadStatic]
        private static IwTArray<double> s_workDoubles2 = null;
        [ThreadStatic]
        private static IwTArray<double> s_workDoubles3 = null;
        [ThreadStatic]
        private static IwTArray<IwPolyEdge> s_workEdges12 = null;
        [ThreadStatic]
        private static IwTArray<IwPolyLoop> s_workLoops = null;
        private static int s_largeCount = 99999999;

        /// <summary>
        /// Lazy creation is needed because a [ThreadStatic] field initializer would run for one
        /// thread only; the null check gives each calling thread its own bin.
        /// </summary>
        public static IwTArrayRecycleBin<IwPolyFace> Bin
        {
            get
            {
                if (s_recycleBin == null)
                {
                    s_recycleBin = new IwTArrayRecycleBin<IwPolyFace>();
                }
                return s_recycleBin;
            }
        }

                public IwPolyFace Mate
                {
                        get { return this.m_mate; }
                        set { this.m_mate = value; }
                }

                /// <summary>
                /// MaterialID and m_lSmoothGroup are the same storage.
                /// </summary>
                public int MaterialID
                {
                        get { return this.m_lSmoothGroup; }
                        set { this.m_lSmoothGroup = value; }
                }

                public int UserLong1
                {
                        get { return this.m_lUserLong1; }
                        set { this.m_lUserLong1 = value; }
                }

                /// <summary>
                /// UserLong2 reads and writes m_lUniqueID, so it shares storage with that protected
                /// field.
                /// </summary>
                public int UserLong2
                {
                        get { return this.m_lUniqueID; }
                        set { this.m_lUniqueID = value; }
                }

                public void SetNormal(IwVector3d inputNormal)
        {
                        this.m_vNormal = inputNormal;
        }

                public int PersistentID
                {
                        get { return this.m_lPersistentID; }
                        set { this.m_lPersistentID = value; }
                }

                public IwCPolyFace CFace
                {
                        get { return this.m_pCFace; }
                }

                /// <summary>
                /// Stored as FrozenBitFlag in the node flags read by TestFlag and SetFlag, so it
                /// shares that bit with any other code that tests FrozenBitFlag.
                /// </summary>
                public bool IsExteriorFace
                {
                        get { return this.TestFlag(ListNodeBitFlags.FrozenBitFlag); }
                        set { this.SetFlag(ListNodeBitFlags.FrozenBitFlag, value); }
                }

                [System.Runtime.Serialization.OnSerializing]
                public void OnSerializing(System.Runtime.Serialization.StreamingContext sc)
                {
                }

        /// <summary>
        /// The body runs only once: after IsDisposed is true, further calls do nothing, and a call
        /// with disposing false changes nothing here. The face is removed from its CFace before
        /// base disposal, unless the CFace is this face itself.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    if (m_pCFace != null && m_pCFace != this)
                    {
                        m_pCFace.RemovePolyFace(this);
                    }
                    base.Dispose(disposing);
                }
            }
        }

        public static IwTArray<IwPolyFace> CreateArray()
        {
            return new IwTArray<IwPolyFace>();
        }

        /// <summary>
        /// Cuts each straight segment startPoints[i] to endPoints[i] into the face. Phase one turns
        /// every endpoint into a vertex of the face, and phase two joins each start/end pair with
        /// MakeEdgeInFace. On return, newEdges holds the edges created, and currentAndNewFaces
        /// holds this face followed by each face split off. The two point arrays must have equal
        /// size.
        /// </summary>
        public IwStatus MergeLineSegmentsIntoFace(IwTArray<IwVector3d> startPoints, IwTArray<IwVector3d> endPoints, IwTArray<IwPolyEdge> newEdges, IwTArray<IwPolyFace> currentAndNewFaces, bool faceMayNotBePlanar)
        {
            IwPolyFace face = this;
            // Cleared first so that newEdges reports only the edges made by this call.
            newEdges.ReSet();
            if (startPoints.Size != endPoints.Size)
            {
                IwAssert.Throw(IwThrowExceptions.ComputationError);
            }
            IwPolyBrep brep = face.PolyBrep;
            IwTArray<IwPolyVertex> startVertexArray = new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyVertex> endVertexArray = new IwTArray<IwPolyVertex>();
            int pointNum = 0;
            while (pointNum < startPoints.Size)
            {
                // The segment runs from the start point along end minus start and is classified
                // against this face. A single classified piece is needed so that its start and end
                // classes describe the two given points.
                IwLineSegClass lineSegClass = new IwLineSegClass(3, startPoints[pointNum], endPoints[pointNum] - startPoints[pointNum], face.Tolerance);
                face.LineSegOnClassify(true, lineSegClass);

                // the starting points cannot be along an edge, at an edge intersection, or INSIDE the face (all would cause problems for loop cutting)
                if (lineSegClass.Size != 1)
                {
                    IwAssert.Fails();
                }
                else
                {
                    IwPolyPointClass startClass = lineSegClass[0].m_vStart;
                    // Start point: reuse a vertex it lands on, split an edge it lands on, or add
                    // an isolated vertex when it lies inside the face.
                    if (startClass.PointClass == IwPolyPointClassType.OnVertex)
                    {
                        startVertexArray.Add(startClass.ObjectUsed as IwPolyVertex);
                    }
                    else if (startClass.PointClass == IwPolyPointClassType.OnEdge)
                    {
                        // The edge is split at the point evaluated from the classifier's
                        // parameter, not at the raw input point, so the new vertex lies on the
                        // edge. If the split returns a null vertex, nothing is added for this
                        // start.
                        IwPolyEdge polyEdge = startClass.ObjectUsed as IwPolyEdge;
                        double param = startClass.TParam;
                        IwVector3d startPoint = polyEdge.Evaluate(param);
                        IwPolyEdge big2;
                        IwPolyVertex pNewVertex;
                        brep.MakeVertexSplitPolyEdge(polyEdge, startPoint, out big2, out pNewVertex);
                        if (pNewVertex != null)
                        {
                            startVertexArray.Add(pNewVertex);
                        }

                    }
                    else if (startClass.PointClass == IwPolyPointClassType.OnFace || faceMayNotBePlanar && startClass.PointClass == IwPolyPointClassType.Unknown)
                    {
                        // Inside the face, or unclassified when faceMayNotBePlanar allows it:
                        // MakeSingleVertexLoop gives the point its own loop, so phase two has a
                        // vertex to connect.
                        IwPolyVertex iwPolyVertex2;
                        IwPolyEdge iwPolyEdge2;
                        IwPolyLoop iwPolyLoop;
                        face.MakeSingleVertexLoop(startPoints[pointNum], face.Tolerance, out iwPolyVertex2, out iwPolyEdge2, out iwPolyLoop);
                        startVertexArray.Add(iwPolyVertex2);
                    }
                    else
                    {
                        IwAssert.Fails();
                    }

                    // The end point is turned into a vertex by the same three rules as the start
                    // point.
                    IwPolyPointClass endClass = lineSegClass[0].m_vEnd;
                    if (endClass.PointClass == IwPolyPointClassType.OnVertex)
                    {
                        endVertexArray.Add(endClass.ObjectUsed as IwPolyVertex);
                    }
                    else if (endClass.PointClass == IwPolyPointClassType.OnEdge)
                    {
                        IwPolyEdge iwPolyEdge3 = endClass.ObjectUsed as IwPolyEdge;
                        double tParam2 = endClass.TParam;
                        IwVector3d point = iwPolyEdge3.Evaluate(tParam2);
                        IwPolyEdge iwPolyEdge4;
                        IwPolyVertex iwPolyVertex3;
                        brep.MakeVertexSplitPolyEdge(iwPolyEdge3, point, out iwPolyEdge4, out iwPolyVertex3);
                        endVertexArray.Add(iwPolyVertex3);
                    }
                    else if (endClass.PointClass == IwPolyPointClassType.OnFace || faceMayNotBePlanar && endClass.PointClass == IwPolyPointClassType.Unknown)
                    {
                        IwPolyVertex iwPolyVertex4;
                        IwPolyEdge iwPolyEdge5;
                        IwPolyLoop iwPolyLoop2;
                        face.MakeSingleVertexLoop(endPoints[pointNum], face.Tolerance, out iwPolyVertex4, out iwPolyEdge5, out iwPolyLoop2);
                        endVertexArray.Add(iwPolyVertex4);
                    }
                    else
                    {
                        IwAssert.Fails();
                    }
                }

                pointNum++;
            }
            // Matched Lists for clarity
            currentAndNewFaces.ReSet();
            // This face is the first entry. Faces produced by earlier cuts are appended so that
            // later segments can still be cut in them.
            currentAndNewFaces.Add(face);

            // Now create the edges
            int pairIndex;
            // Pairs are processed in input order, so a segment may land in a face created by an
            // earlier segment. Example: the first cut splits this face into itself and F. If the
            // second segment's vertices are then found to share F, the segment is cut in F,
            // because F is already in currentAndNewFaces.
            for (pairIndex = 0; pairIndex < startVertexArray.Size; pairIndex++)
            {
                IwPolyVertex startVert = startVertexArray[pairIndex];
                IwPolyVertex endVert = endVertexArray[pairIndex];

                IwPolyEdge iwPolyEdge;
                IwPolyFace iwPolyFace;
                // Looks for a face that holds both vertices; when no face is returned, that pair
                // adds nothing.
                startVert.FindPolyEdgeOrFaceBetween(endVert, out iwPolyEdge, out iwPolyFace, false);
                if (iwPolyFace != null)
                {
                    // Only faces from this call are cut, so a segment whose vertices share some
                    // other face is skipped.
                    if (currentAndNewFaces.DoesContainElement(iwPolyFace))
                    {
                        IwPolyLoop iwPolyLoop;
                        IwPolyEdge iwPolyEdge6;
                        IwPolyFace iwPolyFace2;
                        // The edge is made with the found face's own tolerance. Any extra face the
                        // cut produces comes back in iwPolyFace2 and is recorded so later pairs
                        // can use it.
                        brep.MakeEdgeInFace(iwPolyFace, startVert, endVert, iwPolyFace.Tolerance, out iwPolyEdge6, out iwPolyLoop, out iwPolyFace2, faceMayNotBePlanar, false);
                        if (iwPolyFace2 != null)
                        {
                            currentAndNewFaces.Add(iwPolyFace2);
                        }
                        if (iwPolyEdge6 != null)
                        {
                            newEdges.Add(iwPolyEdge6);
                        }
                    }
                }
            }

            // Success is returned regardless of how many pairs produced edges; the caller reads
            // newEdges to see what was made.
            return IwStatus.Success;
        }

        /// <summary>
        /// Builds an isolated vertex inside this face: one recycled edge attached to a new vertex,
        /// placed alone in a new loop of this face. FindVertexSector recognises such vertices
        /// through IsSingleVertexLoop and returns this single edge for them.
        /// </summary>
        public void MakeSingleVertexLoop(IwVector3d crVertexPoint, double dTolerance, out IwPolyVertex rpNewVertex, out IwPolyEdge rpSingleVertexEdge, out IwPolyLoop rpVertexLoop)
        {
            IwPolyBrep brep = this.PolyBrep;
            if (brep == null)
            {
                IwAssert.Fails();
            }
            IwPolyEdge newEdge = IwPolyEdge.Recycle(dTolerance);
            IwPolyVertex newVertex = IwPolyVertex.Recycle(crVertexPoint, dTolerance);
            newVertex.AddPolyEdge(newEdge);
            IwPolyLoop newLoop = new IwPolyLoop(this);
            newLoop.m_eOrientation = IwOrientationType.OppositeOrientation;
            newLoop.PostInsert(newEdge);
            if (brep != null)
            {
                // The vertex joins the brep's vertex list only when a brep exists; otherwise it is
                // reachable only through the returned edge and loop.
                brep.VertexListHead.PostInsert(newVertex);
            }
            // Notifications run after the vertex, edge and loop are linked. The vertex is given
            // its brep; the edge receives no context.
            newVertex.Notify(IwNotifyOperation.ConstructionNotification, brep, null);
            newEdge.Notify(IwNotifyOperation.ConstructionNotification, null, null);
            rpNewVertex = newVertex;
            rpSingleVertexEdge = newEdge;
            rpVertexLoop = newLoop;
        }

        /// <summary>
        /// Sums GetNormal(true) over the faces and unitizes the sum. An empty list, or normals that
        /// cancel, give a squared length of at most 1e-24 and return the zero vector. Example:
        /// faces with normals (0,0,1) and (0,0,-1) sum to zero.
        /// </summary>
        public static IwVector3d CalculateAveNormalOfFaces(IwTArray<IwPolyFace> origFaces)
        {
            IwVector3d normal = new IwVector3d(0, 0, 0);
            foreach (var face in origFaces)
            {
                normal += face.GetNormal(true);
            }
            if (normal.LengthSquared() > 1e-24)
            {
                normal.Unitize();
            }
            else
            {
                return new IwVector3d(0, 0, 0);
            }
            return normal;
        }

        /// <summary>
        /// Boxes the start vertex of every edge in the face's loops, then grows the box on all
        /// sides by the largest vertex tolerance. Example: vertices with tolerances 0.001 and 0.01
        /// widen the box by 0.01 in each direction.
        /// </summary>
        public virtual void CalculateBoundingBox(ref IwExtent3d rFaceBBox)
        {
            rFaceBBox.Init();
            double tolerance = 0;
            // The per-thread scratch array is created on first use and reset in the finally block,
            // so each call starts empty even after an exception.
            if (s_boundingBoxEdges == null)
            {
                s_boundingBoxEdges = new IwTArray<IwPolyEdge>();
            }
            IwTArray<IwPolyEdge> polyEdges = s_boundingBoxEdges;
            try
            {
                GetPolyEdges(polyEdges);
                int iNumPolyEdges = polyEdges.Size;
                for (int polyEdgeIndex = 0; polyEdgeIndex < iNumPolyEdges; polyEdgeIndex++)
                {
                    IwPolyVertex startVertex = polyEdges[polyEdgeIndex].StartVertex;
                    tolerance = Math.Max(tolerance, startVertex.Tolerance);
                    rFaceBBox.AddPoint3d(startVertex.Point);
                }
                rFaceBBox.ExpandAbsolute(tolerance);
            }
            finally
            {
                s_boundingBoxEdges.ReSet();
            }
        }

        /// <summary>
        /// True when FindVertexSector, with sector validation, finds a corner of this face at each
        /// vertex that opens toward the other vertex; the end vertex is tested with the reversed
        /// direction. Both lookups always run, whereas CanMakeManifoldEdge stops at the first
        /// failure.
        /// </summary>
        public bool CanMakeEdgeBetweenVerts(IwPolyVertex pStartVertex, IwPolyVertex pEndVertex)
        {
            IwPolyEdge startVertexEdge = null;
            IwPolyEdge endVertexEdge = null;
            IwVector3d line = pEndVertex.Point - pStartVertex.Point;
            this.FindVertexSector(pStartVertex, line, true, out startVertexEdge);
            this.FindVertexSector(pEndVertex, -line, true, out endVertexEdge);
            if (startVertexEdge == null || endVertexEdge == null) { return false; }
            return true;
        }

                #region MakeManifoldEdge

        /// <summary>
        /// Verifiy that the two vertices can make a manifold edge.
        /// </summary>
        /// <param name="startVertex">Starting vertex.</param>
        /// <param name="endVertex">End vertex.</param>
        /// <param name="startVertexEdge">Starting vertex edge (returned).</param>
        /// <param name="endVertexEdge">Ending vertex edge (returned).</param>
        /// <returns>Whether an manifold edge can be made between the two vertices.</returns>
        public bool CanMakeManifoldEdge(IwPolyVertex startVertex, IwPolyVertex endVertex, out IwPolyEdge startVertexEdge, out IwPolyEdge endVertexEdge)
        {
            startVertexEdge = null;
            endVertexEdge = null;
            IwVector3d line = endVertex.Point - startVertex.Point;
            this.FindVertexSector(startVertex, line, true, out startVertexEdge);
            if (startVertexEdge == null) { return false; }
            // The end vertex is tested with -line because, seen from that end, the edge heads back
            // toward the start.
            this.FindVertexSector(endVertex, -line, true, out endVertexEdge);
            if (endVertexEdge == null) { return false; }
            return true;
        }

        #endregion

        #region MakeManifoldEdgeNonPlanar

        /// <summary>
        /// Verifiy that the two vertices can make a manifold edge (non-planar faces).
        /// </summary>
        /// <param name="startVertex">Starting vertex.</param>
        /// <param name="endVertex">End vertex.</param>
        /// <param name="startVertexEdge">Starting vertex edge (returned).</param>
        /// <param name="endVertexEdge">Ending vertex edge (returned).</param>
        /// <returns>Whether an manifold edge can be made between the two vertices.</returns>
        public bool CanMakeManifoldEdgeNonPlanar(IwPolyVertex startVertex, IwPolyVertex endVertex, out IwPolyEdge startVertexEdge, out IwPolyEdge endVertexEdge)
        {
            startVertexEdge = null;
            endVertexEdge = null;
            // The same vertex at both ends would give a zero direction, so it is rejected before
            // any sector search.
            if (startVertex == endVertex)
            {
                return false;
            }
            IwVector3d line = endVertex.Point - startVertex.Point;
            // With validation off, FindVertexSector returns the first edge of this face that
            // starts at the vertex, without an angle test, so only membership in this face is
            // checked.
            this.FindVertexSector(startVertex, line, false, out startVertexEdge);
            if (startVertexEdge == null) { return false; }
            this.FindVertexSector(endVertex, -line, false, out endVertexEdge);
            if (endVertexEdge == null) { return false; }
            return true;
        }

        #endregion

                /// <summary>
                /// Reports whether two faces with parallel normals lie in one plane within
                /// d3DTolerance. Points and normals come from the two faces themselves, while
                /// vertices are read from their CFace when one is set.
                /// </summary>
                public void CoincidenceCheck(IwPolyFace crOtherFace, double d3DTolerance, out bool rbAreCoincident, out double rdMaxDistanceBetween)
                {
                        rbAreCoincident = false;
                        rdMaxDistanceBetween = 0.0;
                        IwPolyFace pThisFace = this.m_pCFace;
                        if (pThisFace == null)
                        {
                                pThisFace = this;
                        }


                        IwPolyFace pOtherCFace = crOtherFace.m_pCFace;
                        if (pOtherCFace == null)
                        {
                                pOtherCFace = crOtherFace;
                        }

                        // Only mess with planar faces.

                        IwVector3d cThisPoint = this.GetPoint(false);
                        IwVector3d vThisNormal = new IwVector3d();
                        this.GetNormal(false, false, out vThisNormal);
                        IwVector3d cOtherPoint = crOtherFace.GetPoint(false);
                        IwVector3d vOtherNormal = new IwVector3d();
                        crOtherFace.GetNormal(false, false, out vOtherNormal);


                        // Faces whose normals fail IsParallelTo with the 2.0 argument return as
                        // not coincident, with distance 0.
                        if (!vThisNormal.IsParallelTo(vOtherNormal, 2.0))
                                return;

                        // First direction: the largest distance of this face's vertices from the
                        // other face's plane.
                        double dMaxPlanarDistance = 0.0;
                        double dPlaneDistance;

                        IwTArray<IwPolyEdge> rEdgeArray = new IwTArray<IwPolyEdge>(64);
                        pThisFace.GetPolyEdges(rEdgeArray);
                        for (int i = 0; i < rEdgeArray.Size; i++)
                        {
                                IwVector3d vEdgeStartPosition = rEdgeArray[i].StartPoint;
                                IwGeometryUtilities.PlanePointDistance(cOtherPoint, vOtherNormal, vEdgeStartPosition, out dPlaneDistance);
                                if (dPlaneDistance > dMaxPlanarDistance)
                                {
                                        dMaxPlanarDistance = dPlaneDistance;
                                }
                        }

                        // A result within tolerance in either direction marks the faces
                        // coincident. Example: with tolerance 0.01, maxima of 0.002 and 0.003 give
                        // true and 0.003.
                        if (dMaxPlanarDistance < d3DTolerance)
                        {
                                rbAreCoincident = true;
                                rdMaxDistanceBetween = dMaxPlanarDistance;
                        }

                        double dMaxOtherPlanarDistance = 0.0;

                        pOtherCFace.GetPolyEdges(rEdgeArray);
                        for (int i = 0; i < rEdgeArray.Size; i++)
                        {
                                IwVector3d vEdgeStartPosition = rEdgeArray[i].StartPoint;
                                IwGeometryUtilities.PlanePointDistance(cThisPoint, vThisNormal, vEdgeStartPosition, out dPlaneDistance);
                                if (dPlaneDistance > dMaxOtherPlanarDistance)
                                {
                                        dMaxOtherPlanarDistance = dPlaneDistance;
                                }
                        }

                        // When both directions pass, this second distance overwrites the first.
                        // Example: maxima of 0.02 and 0.003 still give true and 0.003.
                        if (dMaxOtherPlanarDistance < d3DTolerance)
                        {
                                rbAreCoincident = true;
                                rdMaxDistanceBetween = dMaxOtherPlanarDistance;
                        }

                }
                
                /// <summary>
                /// Sums each edge's start-vertex normal over the face's loops and unitizes the sum;
                /// the negation of areaWeightedNormal is passed as ComputeEdgeStartVertexNormal's
                /// first argument. A sum whose squared length is at most 1e-24 is returned as is,
                /// not replaced by zero.
                /// </summary>
                public IwVector3d ComputeFaceNormal(bool areaWeightedNormal, bool fixNormalToFaceNormal = true)
                {
                        IwVector3d normal = new IwVector3d(0, 0, 0);
                        IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
                        GetPolyEdges(polyEdges);
                        foreach (var polyEdge in polyEdges)
                        {
                                normal = normal + polyEdge.ComputeEdgeStartVertexNormal(!areaWeightedNormal, fixNormalToFaceNormal);
                        }
                        if (normal.LengthSquared() > 1e-24)
                        {
                                normal.Unitize();
                        }
                        return normal;
                }

                /// <summary>
                /// Interpolates render data at a point of a triangle given by barycentric weights.
                /// The corners are the start vertices of three consecutive CCW edges beginning
                /// after the first edge, so only three corners are used. Example: weights (1,0,0)
                /// return corner 0's values exactly.
                /// </summary>
                public void ComputeTriangleRenderData(IwVector3d baryCentricCoordinate, out IwVector2d uvCoordinate, out IwVector3d normal, out IwVector3d color)
                {
                        // not quite sure if currently getting the proper uv information per face but this works
                        IwPolyEdge edge0 = GetFirstPolyEdge().CCWPolyEdge;
                        // Each corner's auxiliary edge data is cast to both IwPolyVertAuxData and
                        // IwPolyVertNormal; a cast yields null when the object is not of that
                        // type.
                        IwPolyVertAuxData vert0AuxData = edge0.AuxillaryEdgeData as IwPolyVertAuxData;
                        IwPolyVertNormal vert0UserNormal = edge0.AuxillaryEdgeData as IwPolyVertNormal;

                        IwPolyEdge edge1 = edge0.CCWPolyEdge;
                        IwPolyVertAuxData vert1AuxData = edge1.AuxillaryEdgeData as IwPolyVertAuxData;
                        IwPolyVertNormal vert1UserNormal = edge1.AuxillaryEdgeData as IwPolyVertNormal;

                        IwPolyEdge edge2 = edge1.CCWPolyEdge;
                        IwPolyVertAuxData vert2AuxData = edge2.AuxillaryEdgeData as IwPolyVertAuxData;
                        IwPolyVertNormal vert2UserNormal = edge2.AuxillaryEdgeData as IwPolyVertNormal;

                        // If any corner lacks IwPolyVertAuxData, the result is uv (0,0), white
                        // color and the face normal.
                        if (vert0AuxData == null || vert1AuxData == null || vert2AuxData == null)
                        {
                                uvCoordinate = new IwVector2d(0, 0);
                                color = new IwVector3d(1, 1, 1);
                                normal = GetNormal();
                        }
                        else
                        {
                                uvCoordinate = baryCentricCoordinate.x * vert0AuxData.m_vUV + baryCentricCoordinate.y * vert1AuxData.m_vUV + baryCentricCoordinate.z * vert2AuxData.m_vUV;
                                color = baryCentricCoordinate.x * vert0AuxData.m_vColor + baryCentricCoordinate.y * vert1AuxData.m_vColor + baryCentricCoordinate.z * vert2AuxData.m_vColor;
                                normal = baryCentricCoordinate.x * vert0AuxData.m_vNormal + baryCentricCoordinate.y * vert1AuxData.m_vNormal + baryCentricCoordinate.z * vert2AuxData.m_vNormal;
                        }

                        // The normal comes from interpolation only when all three corners carry
                        // IwPolyVertNormal. Otherwise it becomes the face normal, replacing any
                        // normal interpolated from IwPolyVertAuxData above.
                        if (vert0UserNormal == null || vert1UserNormal == null || vert2UserNormal == null)
                        {
                                normal = GetNormal();
                                return;
                        }

                        normal = baryCentricCoordinate.x * vert0UserNormal.m_vNormal + baryCentricCoordinate.y * vert1UserNormal.m_vNormal + baryCentricCoordinate.z * vert2UserNormal.m_vNormal;
                }

                /// <summary>
                /// Measures one triangle relative to loopPoint, the computation origin. A zero
                /// dFaceThickness takes the signed-tetrahedron path with its apex at loopPoint; any
                /// other thickness uses area times thickness. Two vectors are appended to
                /// rSecondMoments: the second moments about x, y and z, then the products xy, yz
                /// and zx.
                /// </summary>
                private static void ComputeTriangleProperties(IwVector3d faceStart, IwVector3d triangleEdgeEnd1, IwVector3d triangleEdgeEnd2, IwVector3d loopPoint, double dFaceThickness, out double rdArea, out double rdVolume, out IwVector3d rMoment, IwTArray<IwVector3d> rSecondMoments)
                {
                        bool bThinObject = false;
                        if (dFaceThickness == 0.0) { bThinObject = true; }

                        // rSecondMoments is composed of the moment-of-inertia
                        // and the product-of-inertia for a center with zero position.

                        // the area and center can be computed with three points
                        IwVector3d edge1 = triangleEdgeEnd1 - faceStart;
                        IwVector3d edge2 = triangleEdgeEnd2 - faceStart;
                        // Area is half the length of this cross product. Example: corners (0,0,0),
                        // (2,0,0) and (0,2,0) give edges (2,0,0) and (0,2,0), product (0,0,4), and
                        // area 2.
                        IwVector3d crossVec = edge1 * edge2;
                        rdArea = crossVec.Length() * 0.5;

                        // volume is sum of determinants
                        // derivation is lengthy (divergence theorem) but published many places
                        IwVector3d point1 = loopPoint;
                        // Example for the zero-thickness path: corners (0,0,3), (2,0,3) and
                        // (0,2,3) with loopPoint at the origin give a determinant of 12, so a
                        // volume of 2, which equals base 2 times height 3 over 3. The sign follows
                        // the corner order.
                        if (bThinObject)
                        {
                                // this computes a single side of a thin shell
                                rdVolume = (1 / 6.0) * IwGeometryUtilities.Determinant3Vectors(faceStart - point1, triangleEdgeEnd1 - point1, triangleEdgeEnd2 - point1);
                        }
                        else
                        {
                                // With a non-zero thickness, the volume is area times thickness
                                // and does not depend on loopPoint.
                                rdVolume = rdArea * dFaceThickness;
                        }

                        // center is area average of vertex positions in each triangle
                        // its really a volume average but the tetrahedron occupy the same amount of space
                        IwVector3d center = (faceStart - point1 + (triangleEdgeEnd1 - point1) + (triangleEdgeEnd2 - point1)) / 3.0;
                        // First moment of the volume about loopPoint, built from the triangle
                        // centroid taken relative to loopPoint.
                        rMoment = center * rdVolume;
                        if (bThinObject)
                        {
                                // The tetrahedron with its apex at loopPoint has its centroid at
                                // (a+b+c)/4 relative to loopPoint, which is 0.75 times the
                                // triangle centroid (a+b+c)/3 used above.
                                rMoment = rMoment * 0.75;
                        }

                        // image a cube is shifting across three faces (like the top of a domino)
                        // SecondMoments is the delta rotational kinetic energy (or inertia) caused by the shift
                        // newI = oldI + m*d*d, formula for mass m translate by distance d
                        double second1 = (rdVolume * (center.y * center.y + center.z * center.z));
                        double second2 = (rdVolume * (center.z * center.z + center.x * center.x));
                        double second3 = (rdVolume * (center.x * center.x + center.y * center.y));
                        double product12 = (rdVolume * (center.x * center.y));
                        double product23 = (rdVolume * (center.y * center.z));
                        double product31 = (rdVolume * (center.z * center.x));
                        // The second moments use the unscaled triangle centroid on both paths. On
                        // the zero-thickness path, all six values are scaled by 0.6.
                        double montCarloAdjust = 1.0;
                        if (bThinObject)
                        {
                                montCarloAdjust = 0.6;
                        }
                        // Appended, not overwritten, so the caller passes an empty array and reads
                        // entries 0 and 1.
                        rSecondMoments.Add(new IwVector3d(second1 * montCarloAdjust, second2 * montCarloAdjust, second3 * montCarloAdjust));
                        rSecondMoments.Add(new IwVector3d(product12 * montCarloAdjust, product23 * montCarloAdjust, product31 * montCarloAdjust));
                }

                /// <summary>
                /// This face is triangulated inside a fresh IwPolyBrep, and each triangle is then
                /// measured against crOriginOfComputation. When the face is not a triangle it is
                /// moved out of its current brep: MoveFaces rebuilds it in pNewBrep, where it stays
                /// after the call, and leaves this face empty.
                /// </summary>
                public void ComputeProperties(IwVector3d crOriginOfComputation, double dFaceThickness, out double rdArea, out double rdVolume, out IwVector3d rBarycenter, IwTArray<IwVector3d> rMoments)
                {
                        // allocate a secondary array of triangles we have created for non-triangular faces that we must delete at the end
                        IwTArray<IwPolyFace> aPolyFaces = new IwTArray<IwPolyFace>();
                        IwTArray<IwPolyEdge> polyEdges;

                        // A triangle is measured directly; any other face is first moved into a
                        // new brep and triangulated there.
                        if (!IsTriangle())
                        {
                                IwPolyBrep pNewBrep = new IwPolyBrep(this.m_dTolerance);

                                IwTArray<IwPolyFace> polyFaces = new IwTArray<IwPolyFace>();
                                polyFaces.Add(this);

                                PolyBrep.MoveFaces(polyFaces, pNewBrep);

                                // The rebuilt face is read back as the first face of pNewBrep.
                                IwPolyFace cThisFace = pNewBrep.GetFirstPolyFace();
                                // TriangulatePlanar is tried first. Any exception from it falls
                                // back to TriangulateSimple, and neither status is checked.
                                try
                                {
                                        IwStatus status = cThisFace.TriangulatePlanar(aPolyFaces, null);
                                }
                                catch
                                {
                                        IwStatus status = cThisFace.TriangulateSimple(aPolyFaces);
                                }

                                // The triangulation output holds the extra pieces, and the moved face
                                // stays one of the triangles, so it is added to be counted as well.
                                aPolyFaces.Add(cThisFace);
                        }
                        else
                        {
                                // A face that is already a triangle is the only entry.
                                aPolyFaces.Add(this);
                        }

                        // initialize the out parameters (some would be best to make a parameter and others return)
                        rdArea = 0;
                        rdVolume = 0;
                        rBarycenter = new IwVector3d(0, 0, 0);
                        // rMoments keeps the caller's size, and only its existing slots are zeroed
                        // and summed. Each triangle yields exactly two vectors, so at most two
                        // slots can be filled.
                        for(int i = 0; i < rMoments.Size; i++)
                        {
                                rMoments[i] = new IwVector3d(0, 0, 0);
                        }

                        // Reused for every triangle. Only its first edge is read; the other
                        // corners are reached by CCW steps.
                        polyEdges = new IwTArray<IwPolyEdge>(3);

                        // compute parameters for each triangle that is meant to approximate this face
                        for (int iIndex = 0; iIndex < aPolyFaces.Size; iIndex++)
                        {
                                IwPolyFace cThisFace = aPolyFaces[iIndex];

                                // get the corners
                                cThisFace.GetPolyEdges(polyEdges);

                                // Corners in loop order: the start of the first edge, then the
                                // starts of the next two CCW edges.
                                IwPolyEdge firstEdge = polyEdges[0];
                                IwVector3d tpt0 = firstEdge.StartPoint;
                                IwPolyEdge nextEdge= firstEdge.CCWPolyEdge;
                                IwVector3d tpt1 = nextEdge.StartPoint;
                                IwVector3d tpt2 = nextEdge.CCWPolyEdge.StartPoint;

                                double dSubArea = 0.0;
                                double dSubVolume = 0.0;
                                IwVector3d dSubMoment;
                                // ComputeTriangleProperties fills this with exactly two entries.
                                IwTArray<IwVector3d> aSubSecondMoments = new IwTArray<IwVector3d>(rMoments.Size);

                                // generate the moment of inertia and mass both translated to center of computation
                                ComputeTriangleProperties(tpt0, tpt1, tpt2, crOriginOfComputation, dFaceThickness, out dSubArea, out dSubVolume, out dSubMoment, aSubSecondMoments);

                                // accumulate to model
                                rdArea = rdArea + dSubArea;
                                rdVolume = rdVolume + dSubVolume;
                                rBarycenter = rBarycenter + dSubMoment;

                                for (int i = 0; i < rMoments.Size; i++)
                                {
                                        rMoments[i] = rMoments[i] + (aSubSecondMoments[i]);
                                }
                        }

                        // A total volume below 1e-12 in magnitude calls IwAssert.Fails before the
                        // division that turns the summed first moments into the barycenter.
                        if (Math.Abs(rdVolume) < 1e-12)
                        {
                                IwAssert.Fails();
                        }
                        // Example: the single triangle (0,0,3), (2,0,3), (0,2,3) about the origin
                        // with zero thickness gives volume 2 and moment (1,1,4.5). The barycenter
                        // is then (0.5,0.5,2.25), the centroid of the tetrahedron with its apex at
                        // the origin.
                        rBarycenter = rBarycenter / rdVolume;
                }

                /// <summary>
                /// Returns the cached sphere when its radius is positive and bForceUpdate is false;
                /// otherwise it recomputes from the face's vertices and stores the result. Nothing
                /// here clears the cache, so after vertices move, only bForceUpdate picks up the
                /// change.
                /// </summary>
                public void ComputeSphereBound(bool bForceUpdate, out IwVector3d rSphereCenter, out double rdSphereRadius)
                {
                        if ((this.m_dSphereRadius > 0.0) && (!bForceUpdate))
                        {
                                rSphereCenter = this.m_vSphereCenter;
                                rdSphereRadius = this.m_dSphereRadius;
                                return;
                        }

                        IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>(64);
                        this.GetPolyEdges(polyEdges);
                        double tolerance = 0.0;

                        // The center is the plain average of each edge's start vertex. This is not
                        // the smallest enclosing sphere, but every vertex lies within the radius.
                        IwVector3d center = new IwVector3d(0, 0, 0);
                        IwPolyVertex pVertex;
                        for (int i = 0; i < polyEdges.Size; i++)
                        {
                                pVertex = polyEdges[i].StartVertex;
                                if (pVertex.Tolerance > tolerance) { tolerance = pVertex.Tolerance; }
                                center += pVertex.Point;
                        }
                        center /= polyEdges.Size;

                        double dSquaredRadius = 0.0;
                        for (int i = 0; i < polyEdges.Size; i++)
                        {
                                IwVector3d vertPoint = polyEdges[i].StartPoint;
                                double dSquaredDistance = vertPoint.DistanceBetweenSquared(center);
                                if (dSquaredDistance > dSquaredRadius) { dSquaredRadius = dSquaredDistance; }
                        }
                        // The radius is the largest vertex distance from the center plus the
                        // largest vertex tolerance. Example: corners (0,0,0), (2,0,0), (2,2,0) and
                        // (0,2,0) with tolerance 0.01 give center (1,1,0) and radius √2 + 0.01 ≈
                        // 1.424.
                        rdSphereRadius = this.m_dSphereRadius = IwMath.Sqrt(dSquaredRadius) + tolerance;
                        rSphereCenter = this.m_vSphereCenter = center;
                }

        /// <summary>
        /// Walks the edges linked through Radial, starting at cpEdge, until the walk returns to
        /// cpEdge or reaches null. For each such edge that belongs to this face, it checks whether
        /// crLineVec falls in the sector from the edge direction through the binormal to the
        /// reversed direction; the first hit sets rbIsInsideFace and returns.
        /// </summary>
        public void EdgeLineSegOnClassify(IwPolyEdge cpEdge, IwVector3d crLineVec, out bool rbIsInsideFace)
        {
            rbIsInsideFace = false;

            IwPolyEdge pIterEdge = cpEdge;
            do
            {
                if (object.ReferenceEquals(pIterEdge.PolyFace, this))
                {
                    IwVector3d binormal = pIterEdge.ComputeBinormal();
                    // The two sector bounds are opposite directions along the edge, so the sector
                    // covers the side the binormal points to.
                    IwVector3d startTangent = (pIterEdge.EndPoint - pIterEdge.StartPoint);
                    IwVector3d endTangent = -startTangent;

                    if (crLineVec.IsInsideSector(startTangent, binormal, endTangent))
                    {
                        rbIsInsideFace = true;
                        return;
                    }
                }
                pIterEdge = pIterEdge.Radial;
            }
            while (pIterEdge != null && !object.ReferenceEquals(pIterEdge, cpEdge));
        }

        /// <summary>
        /// Finds the corner of this face at cpVertex that crLineVec points into and returns that
        /// corner's outgoing edge, or null when none matches. A vertex in a single-vertex loop
        /// returns its only edge at once. Without validation, the first outgoing edge on this face
        /// is returned; with validation, each candidate's wedge between its own direction and the
        /// reversed previous edge is tested.
        /// </summary>
        public void FindVertexSector(IwPolyVertex cpVertex, IwVector3d crLineVec, bool bValidateTopologySector, out IwPolyEdge rpEdgeOfSector)
        {
            IwAssert.NotNull(cpVertex);
            if (s_sectorEdges == null)
            {
                s_sectorEdges = new IwTArray<IwPolyEdge>();
            }

            IwTArray<IwPolyEdge> rEdgeArray = s_sectorEdges;
            try
            {
                if (cpVertex.IsSingleVertexLoop())
                {
                    rpEdgeOfSector = cpVertex.FirstPolyEdge;
                    return;
                }
                else
                {
                    cpVertex.GetStartingPolyEdges(rEdgeArray);
                }

                // The face normal orients each wedge: normal × tangent picks the side of the
                // outgoing edge toward which the wedge opens.
                IwVector3d normal;
                this.GetNormal(false, false, out normal);

                rpEdgeOfSector = null;
                for (int iIndex = 0; iIndex < rEdgeArray.Size; iIndex++)
                {
                    IwPolyEdge pEdge = rEdgeArray[iIndex];
                    if (object.ReferenceEquals(pEdge.PolyFace, this))
                    {
                        if (!bValidateTopologySector)
                        {
                            rpEdgeOfSector = pEdge;
                            return;
                        }
                        IwVector3d tangent = (pEdge.EndPoint - pEdge.StartPoint);
                        int iTries = 0;
                        // A near-zero tangent is scaled by 10 up to ten times, a factor of at most
                        // 1e10, before the search gives up on it; an edge still below the
                        // threshold is skipped.
                        while (tangent.LengthSquared() < 1e-24 && iTries < 10)
                        {
                            tangent *= 10.0;
                            iTries++;
                        }

                        if (tangent.LengthSquared() < 1e-24)
                        {
                            continue;
                        }
                        tangent.Unitize();
                        IwPolyEdge previousEdge = pEdge.CWPolyEdge;
                        // Direction from the vertex back along the previous edge, so both wedge
                        // bounds start at cpVertex.
                        IwVector3d lastTangent = (previousEdge.StartPoint - previousEdge.EndPoint);
                        if (lastTangent.LengthSquared() < 1e-24)
                        {
                            continue;
                        }
                        lastTangent.Unitize();

                        IwVector3d sectorNormal = normal * tangent;
                        // When the previous edge starts where this edge ends, the loop leaves
                        // cpVertex and comes straight back, so both bounds coincide and the corner
                        // is chosen without an angle test.
                        if (object.ReferenceEquals(previousEdge.StartVertex, pEdge.EndVertex))
                        {
                            rpEdgeOfSector = pEdge;
                            return;
                        }
                        if (crLineVec.IsInsideSector(tangent, sectorNormal, lastTangent))
                        {
                            rpEdgeOfSector = pEdge;
                            return;
                        }
                    }
                }
            }
            finally
            {
                // Resetting the shared per-thread array in finally keeps stale edges out of the
                // next call on this thread, including after early returns.
                rEdgeArray.ReSet();
            }
        }
    }
}
