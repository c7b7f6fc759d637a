using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Polygon
{
    /// <summary>
    /// Polygon-mesh vertex. The edges that start here form a circular, doubly linked ring through
    /// m_pNextEdgeAtV and m_pPrevEdgeAtV, and m_pEdgeList points at its head. Instances are pooled
    /// per thread through Recycle, so a released vertex can come back with new values.
    /// </summary>
    [Serializable]
    public  class IwPolyVertex : IwListNode,ITreeObject,IIdentifiable
    {
		/// <summary>
		/// Plain construction. NodeNumber comes from a process-wide counter and only serves to tell
		/// vertices apart when debugging. UniqueId stays 0 until a brep's id mapper assigns one on
		/// construction notification.
		/// </summary>
		public IwPolyVertex(IwVector3d crVertexPoint, double dTolerance)
		{

		    this.Point = crVertexPoint;
			this.m_dTolerance = dTolerance;
			this.m_lUniqueID = 0;

			// assign a node number for debugging
			this.NodeNumber = IwPolyVertex._m_lNodeCounter++;
		}

		// Polygon vertex holding its point, tolerance and the list of edges that start at it.

		// Persistent Data Members:
		protected int m_lUniqueID; // unique identifier used to identify vertices in input/output streams

		protected int m_lUserIndex1; // user index variable available for external application's use

		// Transient data members:
		internal double m_dTolerance;
		internal IwVector3d m_vPoint;
		internal IwPolyEdge m_pEdgeList;

		/// <summary>
		/// Starts at 1, so a NodeNumber of 0 never belongs to a constructed vertex.
		/// </summary>
		private static int _m_lNodeCounter = 1;
        #region recycling

		//	the maximum number of vertices held in the recycle bin
		private static int _m_maxNumInBin = 8000;

        /// <summary>
        /// Each thread gets its own pool and count, so recycling needs no locking. A vertex
        /// released on one thread is only handed out again on that same thread.
        /// </summary>
        [ThreadStatic]
		private static IwPolyVertex[] _s_PolyVertexRecyclerBin;

        [ThreadStatic]
		private static int _s_numInBin = 0;

		// Returns a recycled vertex when one is available, otherwise a new one.
		public static new IwPolyVertex Recycle(IwVector3d vertexPoint, double dTolerance)
		{
			// The array is created lazily, so every thread allocates its own bin on first use.
			if (_s_PolyVertexRecyclerBin==null)
			{
			    _s_PolyVertexRecyclerBin = new IwPolyVertex[_m_maxNumInBin];
				
			}

			if (_s_numInBin == 0)
			{
				return new IwPolyVertex(vertexPoint, dTolerance);
			}
			_s_numInBin--;
		    IwPolyVertex polyVert = _s_PolyVertexRecyclerBin[_s_numInBin];
			polyVert.InitializeWithValues(vertexPoint, dTolerance);
			return polyVert;
		}

		/// <summary>
		/// Returns a vertex to this thread's pool. The caller must already have detached it from
		/// all edges and must stop using it: a later Recycle call can hand the same instance out
		/// with a new point.
		/// </summary>
		public static void Recycle(IwPolyVertex polyVert)
		{
			if (_s_PolyVertexRecyclerBin == null)
			{
			    _s_PolyVertexRecyclerBin = new IwPolyVertex[_m_maxNumInBin];
			}

			// Both branches call Initialize first, so a pooled vertex never keeps references to
			// old edges.
			if (_s_numInBin < _m_maxNumInBin)
			{
				 polyVert.Initialize();
				_s_PolyVertexRecyclerBin[_s_numInBin++] = polyVert;
			}
			else
			{// just delete it
				 polyVert.Initialize();
				 polyVert.Dispose();
			}
		}

		/// <summary>
		/// Disposes every pooled vertex and drops the bin. The next Recycle call on this thread
		/// allocates a fresh bin.
		/// </summary>
		public static void RecycleClear()
		{ // get rid of all extra memory blocks being used.
			for (int i = 0; i < _s_numInBin; i++)
			{
 			     _s_PolyVertexRecyclerBin[i].Dispose();
			}
			_s_PolyVertexRecyclerBin = null;
			_s_numInBin = 0;
		}

		#endregion
		#region bin recycling

        [ThreadStatic]
        private static Core.IwTArrayRecycleBin<IwPolyVertex> _bin = null;

		/// <summary>
		/// Per-thread bin of vertex arrays, created on first access from each thread.
		/// </summary>
		public static Core.IwTArrayRecycleBin<IwPolyVertex> Bin
		{
			get
			{
                if (_bin == null)
                {
                    _bin = new Core.IwTArrayRecycleBin<IwPolyVertex>();
				  
				}
                return _bin;
			}
		}

		#endregion
		public int UniqueId
		{
			get
			{
				return this.m_lUniqueID;
			}
			set
			{
				 this.m_lUniqueID = value;
			}
		}
		public int UserIndex1 {
			get {
				return this.m_lUserIndex1;
			}
			set {
                this.m_lUserIndex1 = value;;
			}
		}
		/// <summary>
		/// Gets or sets the material ID associated with this vertex.
		/// </summary>
		public int MaterialID { get; set; }

		// Geometry accessing methods:
		public IwVector3d Point {
			get
			{
				return m_vPoint;

			}
			set
			{
				// Only x and y are checked for NaN or infinity; z is stored as given. The
				// InitializeWithValues path writes m_vPoint directly and skips these checks.
				Core.IwAssert.IsTrue(!double.IsInfinity(value.x) && !double.IsNaN(value.x));
				Core.IwAssert.IsTrue(!double.IsInfinity(value.y) && !double.IsNaN(value.y));
				m_vPoint = value;
			}

		}

		public double Tolerance
		{
			get
			{
				return this.m_dTolerance;
			}
		}

		public IwPolyEdge EdgeList {
			get {
                			  return this.m_pEdgeList;
			}
		}
         [OnSerializing]
        public void OnSerializing(StreamingContext sc)
        {
        }

		/// <summary>
		/// Initialize runs first because it clears the edge list and ids. Setting the point before
		/// it would still work, but the ids must be zero before the vertex is reused.
		/// </summary>
		public void InitializeWithValues(IwVector3d crVertexPoint, double dTolerance)
		{
			this.Initialize();
			this.m_vPoint = crVertexPoint;
			this.m_dTolerance = dTolerance;
		}

		/// <summary>
		/// Clears the edge ring head and both ids, but not point or tolerance. A vertex reset this
		/// way has no edges until AddPolyEdge is called again.
		/// </summary>
		public override void Initialize()
		{
            m_pEdgeList = null;
			this.m_lUserIndex1=this.m_lUniqueID=0;
			MaterialID = 0;
			base.Initialize();
		}

		protected override void Dispose(bool disposing)
		{
            if (!IsDisposed)
            {

                if (disposing)
                {
                    this.m_pEdgeList = null;
                    base.Dispose(disposing);
                }

            }
		}

		public static Core.IwTArray<IwPolyVertex> CreateArray()
		{
		    return new Core.IwTArray<IwPolyVertex>();
		}

		/// <summary>
		/// True if any edge starting here reports non-manifold. Only starting edges are checked,
		/// not the incoming CW edges.
		/// </summary>
		public bool HasNonManifoldEdges()
		{
		    Core.IwTArray<IwPolyEdge> starts = IwPolyEdge.CreateArray();
            GetStartingPolyEdges(starts);
		    foreach (IwPolyEdge edge in starts)
		    {
		        if (edge.IsNonManifold() == true)
		        {
		            return true;
		        }
		    }
		    return false;
		}


		// AddPolyEdge - Inserts the edge at the head of the edge list.
		public void AddPolyEdge(IwPolyEdge pEdgeToStartAtVertex) {
             // Sets the back-reference first, so the edge reports this vertex as its start even if
             // the ring links below are incomplete.
             pEdgeToStartAtVertex.m_pVertex = this;
             if (this.m_pEdgeList == null) {
				this.m_pEdgeList = pEdgeToStartAtVertex;
                pEdgeToStartAtVertex.m_pNextEdgeAtV = pEdgeToStartAtVertex;
                pEdgeToStartAtVertex.m_pPrevEdgeAtV = pEdgeToStartAtVertex;
			}
			 else {
				// just update the array 
				pEdgeToStartAtVertex.m_pNextEdgeAtV = m_pEdgeList;    
                pEdgeToStartAtVertex.m_pPrevEdgeAtV = m_pEdgeList.m_pPrevEdgeAtV;

                // A null prev link means the ring was left half-built. The edge is still made
                // head, but the ring is not closed.
                if (m_pEdgeList.m_pPrevEdgeAtV!=null) {
                    m_pEdgeList.m_pPrevEdgeAtV.m_pNextEdgeAtV = pEdgeToStartAtVertex;
                    m_pEdgeList.m_pPrevEdgeAtV = pEdgeToStartAtVertex;
				}
				else {		
				  Core.IwAssert.Message( "Bad polyedge SectorArray in IwPolyVertex::AddPolyEdge" );
				}
				this.m_pEdgeList = pEdgeToStartAtVertex;
			}
		}

		// Totally removes an edge from the list of edges starting at this vertex.
		public void RemovePolyEdge(IwPolyEdge pEdgeStartingAtThisVertex)
		{
		    Core.IwAssert.IsTrue(pEdgeStartingAtThisVertex.m_pVertex == this);

		    IwPolyEdge pPrevEdge = pEdgeStartingAtThisVertex.m_pPrevEdgeAtV;
		    IwPolyEdge pNextEdge = pEdgeStartingAtThisVertex.m_pNextEdgeAtV;

		    // break up the edge associativity
		    pEdgeStartingAtThisVertex.m_pPrevEdgeAtV = null;
		    pEdgeStartingAtThisVertex.m_pNextEdgeAtV = null;

		    // Moves the head off the removed edge before the single-edge case below. That case
		    // then overrides it to null, because next would be the edge itself.
		    if (m_pEdgeList == pEdgeStartingAtThisVertex)
		    {
		        m_pEdgeList = pNextEdge;
		    }

		    if (pPrevEdge == pEdgeStartingAtThisVertex)
		    {
		        // the edge was the only one in the list
		        Core.IwAssert.IsTrue(pNextEdge == pPrevEdge);
		        m_pEdgeList = null;
		    }
		    else
		    {
		        // remove from the list by connecting the adjacent ones
		        pNextEdge.m_pPrevEdgeAtV = pPrevEdge;
		        pPrevEdge.m_pNextEdgeAtV = pNextEdge;
		    }

		    // Cleared last, so after removal the edge points at no vertex and has no ring links.
		    pEdgeStartingAtThisVertex.m_pVertex = null;
		}

		/// <summary>
		/// Two starting edges fall in the same sector when walking CW (CWPolyEdge.Radial) or CCW
		/// (Radial.CCWPolyEdge) across shared edges reaches one from the other. The visited set
		/// keeps any starting edge from appearing in two groups.
		/// </summary>
		public Core.IwTGroups<IwPolyEdge> FindConnectedFaceSectors()
		{
            // Returns the sectors of connected faces around this vertex, one group of
            // starting edges per sector.
            //
            //                  I--------I---------I
            //                  I   C    I    D    I
            //                  I--------V----------
            //   for example, would give C and D in one sector
            // in contrast :
            //                  I--------I---------I
            //                  I   C    V    D    I
            //                  I--------I          
            //          would give C and D in separate sectors

		    Core.IwTGroups<IwPolyEdge> groups = new Core.IwTGroups<IwPolyEdge>();
            HashSet<IwPolyEdge> edgeAlreadyVisited = new HashSet<IwPolyEdge>();
     

		    Core.IwTArray<IwPolyEdge> starts = new Core.IwTArray<IwPolyEdge>();
            GetStartingPolyEdges(starts);

            foreach (IwPolyEdge startEdge in starts)
            {
                if (edgeAlreadyVisited.Contains(startEdge))
                    continue;

                edgeAlreadyVisited.Add(startEdge);
                groups.NewGroup();
                groups.AddObjectToCurrentGroup(startEdge);

                IwPolyEdge thisEdge = startEdge;

               
                // First go CW
                while (true)
                {
                    // give up if can't go CW or have gone around once
                    if (thisEdge.IsWire())
                        break;
                    thisEdge = thisEdge.CWPolyEdge.Radial;
                    if (thisEdge == null || thisEdge == startEdge)
                        break;

                    groups.AddObjectToCurrentGroup(thisEdge);
                    edgeAlreadyVisited.Add(thisEdge);
                }


                // Now go CCW to get all the rest in the fan.                       

                thisEdge = startEdge;
                while (true)
                {
                    // The CCW step needs a radial mate, so the walk stops at the first
                    // non-manifold edge. The CW walk may already have added some of these edges.
                    if (!thisEdge.IsManifold())
                        break;

                    thisEdge = thisEdge.Radial.CCWPolyEdge;
                    if (thisEdge == null || thisEdge == startEdge)
                        break;

                    groups.AddObjectToCurrentGroup(thisEdge);
                    edgeAlreadyVisited.Add(thisEdge);
                }
            }


		    return groups;
		}

		// Counts the edges at this vertex that are not incoming edges with a radial mate.
		public int ComputeValence()
		{
		    // Shared per-thread work array. It is overwritten on every call, so the valence must
		    // be computed before any other method on this thread reuses it.
		    if (_s_VertRecyclerArray0 == null)
		    {
		        _s_VertRecyclerArray0 = new Core.IwTArray<IwPolyEdge>();
		    }
		    GetPolyEdges(_s_VertRecyclerArray0);

		    int valence = 0;
		    foreach (IwPolyEdge edge in _s_VertRecyclerArray0)
		    {
		        if (edge.EndVertex != this || edge.Radial == null)
		        {
		            valence++;
		        }
		    }
		    return valence;
		}

		public IwVector3d ComputeAverageNormal( bool areaWeightedNormal = false)
         {
            // Returns the normal averaging the start edge normals.
            // If areaWeightedNormal is true, the raw cross products are used to give
            // larger faces more weight.
            // The normal is the zero vector if averaging fails.
                Core.IwTArray<IwPolyEdge> starts = new Core.IwTArray<IwPolyEdge>();
                GetStartingPolyEdges(starts);

                IwVector3d vFaceN = new IwVector3d(0, 0, 0);
   
                foreach (IwPolyEdge edge in starts)
                {
                    if (edge.IsWire())
                        continue;

                    // The first argument is the negation of areaWeightedNormal, so asking for area
                    // weighting passes false. Wire edges are skipped because they have no face.
                    vFaceN += edge.ComputeEdgeStartVertexNormal(!areaWeightedNormal, false);
                }
                // A squared length of 1e-24 corresponds to a length of 1e-12. Below that, the sum
                // is returned unnormalised, which is effectively zero, because normals cancelled
                // or no faces were found.
                if (vFaceN.LengthSquared() > 1e-24) // normalize
                {
                    vFaceN.Unitize();
                }


		    return vFaceN;
		}

		public IwVector3d ComputeAverageNormalNoRecompute(bool areaWeightedNormal = false)
		{
		    // Returns the normal averaging the start edge normals without recomputing face normals.
		    // If areaWeightedNormal is true, the raw cross products are used to give
		    // larger faces more weight.
		    // The normal is the zero vector if averaging fails.
		    Core.IwTArray<IwPolyEdge> starts = new Core.IwTArray<IwPolyEdge>();
		    GetStartingPolyEdges(starts);

		    IwVector3d vFaceN = new IwVector3d(0, 0, 0);
   
		    foreach (IwPolyEdge edge in starts)
		    {
		        if (edge.IsWire())
		            continue;

		        // Same as ComputeAverageNormal, but takes the edge normals without recomputing the
		        // face normals. Faces whose stored normals are stale after an edit give a stale
		        // average.
		        vFaceN += edge.ComputeEdgeStartVertexNormalNoRecompute(!areaWeightedNormal, false);
		    }
		    if (vFaceN.LengthSquared() > 1e-24) // normalize
		    {
		        vFaceN.Unitize();
		    }


		    return vFaceN;
		}

		public IwVector3d ComputePartialAverageNormal(bool justCrossEdges, IwPolyFace excludeFace)
		{
		    // Computes an average normal from the faces at the starting edges of this vertex,
		    // leaving out the excluded face. If two of the face normals point in opposite
		    // directions, the zero vector is returned.
		    Core.IwTArray<IwPolyEdge> starts = new Core.IwTArray<IwPolyEdge>();
		    GetStartingPolyEdges(starts);
		    IwVector3d vFaceN = new IwVector3d(0,0,0);

		    // if there is only one face at this vertex, don't exclude it
		    if (starts.Size == 1)
		    {
		        excludeFace = null;
		    }

		    foreach (IwPolyEdge edge in starts)
		    {
		        if (edge.PolyFace == excludeFace)
		            continue;  

		        if (edge.PolyFace == null)
		            continue; 

		        IwVector3d faceN = edge.ComputeEdgeStartVertexNormal(justCrossEdges, false);
		        // Zero-length contributions from degenerate corners are skipped so they do not
		        // trigger the orientation check below.
		        if (faceN.LengthSquared() < 1e-24)
		            continue; 

		        // normalize for the next step
		        faceN.Unitize();

		        // Each unit normal is compared with the running sum. If any dot product is
		        // negative, the faces are taken as inconsistently oriented and the whole result is
		        // the zero vector, not a partial average.
		        if (vFaceN.LengthSquared() > 0.0)
		        {
		            double dot = vFaceN.Dot(faceN);
		            if (dot < 0) // orientation mismatch
		            {
		                return new IwVector3d(0,0,0);
		            }
		        }

		        vFaceN += faceN;
		    }

		    if (vFaceN.LengthSquared() > 1e-24) // normalize
		    {
		        vFaceN.Unitize();
		    }

		    return vFaceN;
		}

		/// <summary>
		/// Flood fill over the starting edges. Neighbours are reached through CW.Radial,
		/// Radial.CCW, Mate.Radial and Radial.Mate. Sectors are concatenated into edgeSectors, and
		/// edgesPerSector holds their lengths in the same order. For example, counts [3, 2] mean
		/// entries 0–2 form the first sector and 3–4 the second.
		/// </summary>
		public void FindConnectedEdgeSectors(Core.IwTArray<IwPolyEdge> edgeSectors, Core.IwTArray<int> edgesPerSector)
		{
		    edgeSectors.ReSet();
		    edgesPerSector.ReSet();

			// Shared per-thread work arrays, so this method must not be re-entered on the same
			// thread while a call is in progress.
			if (_s_VertRecyclerArray1 == null)
			{
				_s_VertRecyclerArray1 = new Core.IwTArray<IwPolyEdge> ();
				
			}
            if (_s_VertRecyclerArray2 == null)
            {
                _s_VertRecyclerArray2 = new Core.IwTArray<IwPolyEdge>();

            }

		
		    Core.IwTArray<IwPolyEdge> edgesAlreadyVisited = _s_VertRecyclerArray1;
		    Core.IwTArray<IwPolyEdge> edgesToTraverse = IwPolyEdge.CreateArray();
		    Core.IwTArray<IwPolyEdge> starts1 = _s_VertRecyclerArray2;
		    GetStartingPolyEdges(starts1);


		    foreach (IwPolyEdge start in starts1)
		    {
		        // A starting edge already collected into an earlier sector is not used to start
		        // another one. Wire starts never open a sector.
		        if (edgeSectors.DoesContainElement(start) == true)
		        {
		            continue;
		        }

		        if (start.IsWire())
		        {
		            continue;
		        }

		        edgesAlreadyVisited.ReSet();
		        // The hash decides membership in the current sector. edgesAlreadyVisited keeps
		        // insertion order so the sector can be appended in the order it was found.
		        HashSet<IwPolyEdge> hash = new HashSet<IwPolyEdge>();
		        edgesAlreadyVisited.Add(start);

		        
		        
		        edgesToTraverse.Add(start);
		        bool added = hash.Add(start);
		        while (edgesToTraverse.Size > 0)
		        {
		            // Depth-first: the last edge pushed is expanded next. Order within a sector
		            // therefore follows discovery, not angular position.
		            IwPolyEdge thisEdge = edgesToTraverse.PopLastElement();
		            if (thisEdge == null)
		            {
		                continue;
		            }

		            if (thisEdge.CWPolyEdge !=null)
		            {
		                {
		                    IwPolyEdge adjacentEdge = thisEdge.CWPolyEdge.Radial;
		                    if (adjacentEdge != null)
		                    {
		                        if (!hash.Contains(adjacentEdge))
		                        {
		                            edgesAlreadyVisited.Add(adjacentEdge);
		                            edgesToTraverse.Add(adjacentEdge);
		                            bool added1 = hash.Add(adjacentEdge);

		                        }
		                    }

		                    if (thisEdge.Radial != null)
		                    {
		                        // The CCW edge is reached through the radial mate. A missing CCW
		                        // edge is not pushed.
		                        adjacentEdge = thisEdge.Radial.CCWPolyEdge;
		                        if (adjacentEdge != null && !hash.Contains(adjacentEdge))
		                        {
		                            edgesAlreadyVisited.Add(adjacentEdge);
		                            edgesToTraverse.Add(adjacentEdge);
		                            added = hash.Add(adjacentEdge);

		                        }
		                    }

		                    if (thisEdge.Mate != null)
		                    {
		                        adjacentEdge = thisEdge.Mate.Radial;
		                        if (adjacentEdge != null)
		                        {
		                            if (!hash.Contains(adjacentEdge))
		                            {
		                                edgesAlreadyVisited.Add(adjacentEdge);
		                                edgesToTraverse.Add(adjacentEdge);
		                                added = hash.Add(adjacentEdge);

		                            }
		                        }
		                    }

		                    if (thisEdge.Radial != null)
		                    {
		                        adjacentEdge = thisEdge.Radial.Mate;
		                        if (adjacentEdge != null)
		                        {
		                            if (!hash.Contains(adjacentEdge))
		                            {
		                                edgesAlreadyVisited.Add(adjacentEdge);
		                                edgesToTraverse.Add(adjacentEdge);
		                                added = hash.Add(adjacentEdge);

		                            }
		                        }
		                    }

		                }
		            }

		        }
		        // Records the size before appending, so the counts and the concatenated edges stay
		        // in step.
		        edgesPerSector.Add(edgesAlreadyVisited.Size);
		        int n = edgeSectors.Append(edgesAlreadyVisited);

		    }

		}

		/// <summary>
		/// Collects the incoming edges (the CW edge of each starting edge) that are lamina, i.e.
		/// open edges that end at this vertex. Every starting edge must have a CW edge, so wire
		/// edges here would not be handled.
		/// </summary>
		public void FindLaminaEdgesEndingAtVertex(Core.IwTArray<IwPolyEdge> rEdges)
		{
		    rEdges.ReSet();

            // get all of the start edges of this vertex and collect the lamina edges
            // among their CW edges
		    Core.IwTArray<IwPolyEdge> starts = new Core.IwTArray<IwPolyEdge>();
		    GetStartingPolyEdges(starts);

		    for (int i = 0; i < starts.Size; i++)
		    {
		        // Writes into the local snapshot array only; the vertex's edge ring is unchanged.
		        starts[i] = starts[i].CWPolyEdge;
		        if (starts[i].IsLamina())
		        {
		            rEdges.Add(starts[i]);
		        }
		    }

		}

		/// <summary>
		/// Returns every physical edge at the vertex: each starting edge, its wire radial when that
		/// radial is a wire, and, for face edges, the incoming CW edge. An edge can appear more
		/// than once when it is reached from two directions.
		/// </summary>
		public void GetPolyEdges(Core.IwTArray<IwPolyEdge> rEdges)
		{
		    rEdges.ReSet();

		    IwPolyEdge thisEdge = m_pEdgeList;
		    if (thisEdge == null)
		    {
		        return;
		    }
		    do
		    {
		        // snag this edge
		        rEdges.Add(thisEdge);

		        // snag the adjacent edges depending on what kind of edge
		        if (thisEdge.IsWire())
		        {
                    // snag the other wire.
		            if (thisEdge.Radial != null)
		            {
		                if (thisEdge.Radial.IsWire())
		                {
		                    rEdges.Add(thisEdge.Radial);
		                }
		            }
		        }

		        else
		        {
                    // if the radial edge is a wire, snag that.
		            if (thisEdge.Radial != null)
		            {
		                if (thisEdge.Radial.IsWire())
		                {
		                    rEdges.Add(thisEdge.Radial);
		                }
		            }
                    // always snag the CW edge as part of the physical edges at this vertex.
		            rEdges.Add(thisEdge.CWPolyEdge);
		        }

                // put on the next edge off this vertex
		        thisEdge = thisEdge.m_pNextEdgeAtV;
		    } while (thisEdge != m_pEdgeList);
		}

		/// <summary>
		/// One entry per non-wire starting edge, so a face that touches the vertex at two corners
		/// is listed twice.
		/// </summary>
		public void GetPolyFaces(Core.IwTArray<IwPolyFace> rFaces)
		{
		    rFaces.ReSet();

		    IwPolyEdge thisEdge = m_pEdgeList;
		    if (thisEdge == null)
		    {
		        return;
		    }
		    do
		    {
		        // snag this face
		        if (!thisEdge.IsWire())
		        {
		            rFaces.Add(thisEdge.PolyFace);
		        }

                // Go to the next edge
		        thisEdge = thisEdge.m_pNextEdgeAtV;

		    } while (thisEdge != m_pEdgeList);
		}

		/// <summary>
		/// Walks the ring from the head. It stops when the next link returns to the head, or when
		/// an edge links to itself (a one-edge ring). An empty ring gives an empty array.
		/// </summary>
		public void GetStartingPolyEdges(Core.IwTArray<IwPolyEdge> rEdges)
		{
            // fill the array with the edges starting at this vertex.
		    rEdges.ReSet();

		    IwPolyEdge thisEdge = m_pEdgeList;
		    if (thisEdge == null)
		    {
		        return;
		    }


		    IwPolyEdge pLastEdge;

		    do
		    {
		        rEdges.Add(thisEdge);
		        pLastEdge = thisEdge;

		        thisEdge = thisEdge.m_pNextEdgeAtV;

		    } while ((thisEdge != pLastEdge) && (thisEdge != m_pEdgeList));
		}

        // Walks around the vertex from the first edge in the list, staying on
        // connected faces, and collects the starting edges on the way.
		public void GetStartingPolyEdgesCCW(Core.IwTArray<IwPolyEdge> rEdges)
		{
		    rEdges.ReSet();

		    IwPolyEdge thisEdge = m_pEdgeList;
		    if (thisEdge == null)
		    {
		        return;
		    }

		    IwPolyEdge pLastEdge;

		    do
		    {
		        rEdges.Add(thisEdge);
		        pLastEdge = thisEdge;

		        thisEdge = thisEdge.CWPolyEdge.Radial;
		        if (thisEdge == null)
                    // no manifold associativity here.
		        {
		            return;
		        }
		    } while ((thisEdge != pLastEdge) && (thisEdge != m_pEdgeList));

		}

		/// <summary>
		/// Index 0 is always this vertex. Each ring follows in order, so ring k starts after all
		/// vertices of rings 0..k-1. With numRings 0, or an isolated vertex, only this vertex is
		/// returned.
		/// </summary>
		public void GetAdjacentVertexRings(int numRings, Core.IwTArray<IwPolyVertex> adjacentVertexRings)
		{
		    adjacentVertexRings.ReSet();

		    adjacentVertexRings.Add(this);

            // returns numRings rings of vertices around this one.

		    IwPolyEdge firstEdge = FirstPolyEdge;
		    if (firstEdge == null)
		    {
		        return;
		    }

		    IwPolyBrep brep;
		    // A wire has no brep of its own, so the brep is taken from its radial. The value is
		    // not used further in this method.
		    if (firstEdge.IsWire())
		    {
		        brep = firstEdge.Radial.PolyBrep;
		    }
		    else
		    {
                brep = firstEdge.PolyBrep;	
		    }



            // Create a hash of visited vertices
		    HashSet<IwPolyVertex> hash = new HashSet<IwPolyVertex>();

     
		    Core.IwTArray<IwPolyEdge> edgesAtAdjacentVertex = new Core.IwTArray<IwPolyEdge>();
		    Core.IwTArray<IwPolyVertex> newVerticesLog = new Core.IwTArray<IwPolyVertex>();
		    Core.IwTArray<IwPolyVertex> verticesToSearch = new Core.IwTArray<IwPolyVertex>();

		    verticesToSearch.Add(this);
            bool added = hash.Add(this);

		    for (int i = 0; i < numRings; i++)
		    {
                // for each vertex found in the last pass, collect its unvisited neighbours

		        foreach (var thisVertex in verticesToSearch)
		        {
		            // get all edge sectors at this adjacent vertex
		            thisVertex.GetStartingPolyEdges(edgesAtAdjacentVertex);

                    // for each edge at the adjacent vertex
		            foreach (var edge in edgesAtAdjacentVertex)
		            {
		                // Only end vertices of outgoing edges are followed, so a neighbour
		                // reachable only through an incoming edge without a starting counterpart
		                // is not found.
		                IwPolyVertex vert = edge.EndVertex;

                        // if this vertex is not in hash, add it to newVerticesLog and hash
                        // so we don't add the same vertex onto the list twice.
		                if (!hash.Contains(vert))
		                {
		                    added = hash.Add(vert);
		                    newVerticesLog.Add(vert);
		                }
		            }
		        }

		        // add the new vertices to the vertex list return values
		        int n = adjacentVertexRings.Append(newVerticesLog);

		        // now reset the search array to just process the new vertices.
		        verticesToSearch.ReSet();
		        n = verticesToSearch.Append(newVerticesLog);

                // reset the new vertices so we can get more for the next pass
		        newVerticesLog.ReSet();
		    }


		}

        /// <summary>
        /// Breadth-first growth through GetPolyEdges, bounded to 1000 passes. A vertex is marked
        /// visited the first time it is seen, even when it lies outside maxDistance, so it is never
        /// re-tested or expanded through. The distance is measured from this vertex, not from the
        /// vertex being expanded, and the test is strict (&lt;).
        /// </summary>
        public void GetAdjacentVertexRingsInDistance( double maxDistance, Core.IwTArray<IwPolyVertex> adjacentVertexRings)
        {
            // Locates the connected vertices within a radius of maxDistance of this one.

            adjacentVertexRings.ReSet();

            IwPolyEdge firstEdge = FirstPolyEdge;
            if (firstEdge == null)
            {
                // An edgeless vertex has nothing to walk, so the result stays empty, without even
                // this vertex in it.
                Core.IwAssert.Fails("Orphaned Vertex In Fast Local Vert List");
                return;
            }
            adjacentVertexRings.Add(this);

            IwPolyBrep brep;
            // if edge is a wire, get brep on other radial edge

            if (firstEdge.IsWire())
            {
                brep = firstEdge.Radial.PolyBrep;
            }
            else
            {
                brep = firstEdge.PolyBrep;
            }

            // Takes a new mark from the brep. The search itself tracks visits with the local hash.
            int mark = brep.NewMark();

            Core.IwTArray<IwPolyEdge> edgesAtVertex = new Core.IwTArray<IwPolyEdge>();
            Core.IwTArray<IwPolyVertex> newVerticesLog = new Core.IwTArray<IwPolyVertex>();

            // this batch of vertices needs to be searched

            Core.IwTArray<IwPolyVertex> verticesToSearch = new Core.IwTArray<IwPolyVertex>();

            verticesToSearch.Add(this);

            HashSet<IwPolyVertex> hash = new HashSet<IwPolyVertex>();
            hash.Add(this);
            for (int jj = 0; jj < 1000; jj++)
            {
                foreach (var thisVertex in verticesToSearch)
                {
                    // get all edges of this vertex

                    thisVertex.GetPolyEdges(edgesAtVertex);

                    foreach (var edge in edgesAtVertex)
                    {
                        //get both end vertices


                        IwPolyVertex vert1 = edge.StartVertex;
                        IwPolyVertex vert2 = edge.EndVertex;

                        // if this vertex is not in hash, add it to hash and keep it when close enough

                        IwVector3d d;
                        if (!hash.Contains(vert1))
                        {
                            bool add = hash.Add(vert1);
                            {
                                d = vert1.Point;
                                if (d.DistanceBetween(this.Point) < maxDistance)
                                {
                                    newVerticesLog.Add(vert1);
                                }
                            }
                        }

                        if (!hash.Contains(vert2))
                        {
                            bool add = hash.Add(vert2);
                            {
                                d = vert2.Point;
                                if (d.DistanceBetween(this.Point) < maxDistance)
                                {
                                    newVerticesLog.Add(vert2);
                                }
                            }
                        }
                    }
                }

                // no more to grab
                if (newVerticesLog.Size == 0)
                {
                    break;
                }

                // save info and reset the search variables.

                int n = adjacentVertexRings.Append(newVerticesLog);

                verticesToSearch.ReSet();
                n = verticesToSearch.Append(newVerticesLog);

                newVerticesLog.ReSet();
            }

        }

        /// <summary>
        /// Depth-first walk along open (lamina) edges. An edge qualifies when its midpoint
        /// (parameter 0.5) lies strictly within maxDistance of this vertex. Each qualifying edge
        /// pushes the vertex at its far side, so the walk follows open boundaries in both
        /// directions.
        /// </summary>
        public void GetAdjacentLaminasWithinDistance(double maxDistance, Core.IwTArray<IwPolyEdge> adjacentLaminaEdges)
        {
            // This finds all connected lamina edges within a specified distance.

            adjacentLaminaEdges.ReSet();


            // keeps track of the lamina edges already found

            HashSet<IwPolyEdge> laminaEdgeHash = new HashSet<IwPolyEdge>();


            Core.IwTArray<IwPolyEdge> edgesToGrab = new Core.IwTArray<IwPolyEdge>();
            Core.IwTArray<IwPolyVertex> verticesToSearch = new Core.IwTArray<IwPolyVertex>();

            verticesToSearch.Add(this);

            // While there are vertices to continue searching on


            while (verticesToSearch.Size > 0)
            {
                IwPolyVertex vertex1 = verticesToSearch.LastElement;
                verticesToSearch.RemoveLast();

                // loop over all edges at the vertex and keep the lamina edges within range
                {
                    vertex1.GetStartingPolyEdges(edgesToGrab);
                    foreach (var edge in edgesToGrab)
                    {
                        // check the lamina edges on both sides of the vertex

                        IwPolyEdge edge2;
                        // The outgoing lamina edge leads on to its end vertex.
                        if (edge.IsLamina())
                        {
                            if (!laminaEdgeHash.Contains(edge))
                            {
                                IwVector3d vemp;
                                edge.EvaluatePoint(0.5, out vemp);

                                if (vemp.DistanceBetween(this.Point) < maxDistance)
                                {
                                    {
                                        bool dd = laminaEdgeHash.Add(edge);
                                        verticesToSearch.Add(edge.EndVertex);
                                    }
                                }
                            }
                        }

                        // The incoming lamina edge (the CW edge) leads back to its start vertex.
                        // Every starting edge must have a CW edge.
                        edge2 = edge.CWPolyEdge;
                        if (edge2.IsLamina())
                        {
                            if (!laminaEdgeHash.Contains(edge2))
                            {
                                IwVector3d vemp;
                                edge2.EvaluatePoint(0.5, out vemp);
                                if (vemp.DistanceBetween(this.Point) < maxDistance)
                                {
                                    {
                                        bool add = laminaEdgeHash.Add(edge2);
                                        verticesToSearch.Add(edge2.StartVertex);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // The result comes from a HashSet, so its order is not defined.
            foreach (IwPolyEdge vert in laminaEdgeHash)
            {
                adjacentLaminaEdges.Add(vert);
            }

        }

        // Collects the faces around this vertex and its connected neighbours whose points
        // are within a radial distance of maxDistance of this vertex's point.
        public void GetAdjacentFacesWithinDistance(double maxDistance, Core.IwTArray<IwPolyFace> adjacentFaces)
        {
            adjacentFaces.ReSet();

            // The hash array wraps adjacentFaces. The size check below relies on AddUnique growing
            // adjacentFaces itself.
            Core.IwHashArray<IwPolyFace> adjacentFacesHash = new Core.IwHashArray<IwPolyFace>(adjacentFaces, 20);
            Core.IwTArray<IwPolyEdge> edgesAtAdjacentVertex = new Core.IwTArray<IwPolyEdge>();
            Core.IwTArray<IwPolyVertex> adjacentVertexRings = new Core.IwTArray<IwPolyVertex>();
            HashSet<IwPolyVertex> repeatCheckHash = new HashSet<IwPolyVertex>();
            Core.IwTArray<IwPolyVertex> tempVertices = new Core.IwTArray<IwPolyVertex>();

            adjacentVertexRings.Add(this);
            bool added = repeatCheckHash.Add(this);

            while (adjacentVertexRings.Size > 0)
            {
                // Face count at the start of this pass, used to detect a pass that adds no faces.
                int numFacesEnterList = adjacentFaces.Size;


                int numAdjacentVerts = adjacentVertexRings.Size;

                IwPolyVertex[] Verts = adjacentVertexRings.DataArray;
                for (int vp = 0; vp < numAdjacentVerts; vp++)
                {
                    {
                        Verts[vp].GetStartingPolyEdges(edgesAtAdjacentVertex);
                        // for all edges at this vertex, collect the faces within distance

                        int numPolyEdges = edgesAtAdjacentVertex.Size;
                        IwPolyEdge[] EdgesAtAdjacentVertex = edgesAtAdjacentVertex.DataArray;
                        for (int i = 0; i < numPolyEdges; i++)
                        {
                            {
                                IwPolyEdge pPolyEdge = EdgesAtAdjacentVertex[i];

                                IwPolyFace pPolyFace = pPolyEdge.PolyFace;
                                IwVector3d ptemp;
                                // check for within distance only
                                if (pPolyFace != null)
                                {
                                    ptemp = Point;
                                    // The face's reference point, not its nearest point, is
                                    // compared with maxDistance (strict <). A large face can
                                    // therefore be missed even when it touches the vertex.
                                    if (ptemp.DistanceBetween(pPolyFace.GetPoint()) < maxDistance)
                                    {
                                        {
                                        bool vd = adjacentFacesHash.AddUnique(pPolyFace);
                                    }
                                    }
                                }

                                // walk on to the end vertex when it is within distance
                                IwPolyVertex pCWVert = pPolyEdge.EndVertex;
                                if (pCWVert != null)
                                {

                                    ptemp = pCWVert.Point;
                                    // Neighbour vertices use <=, faces use <, so a vertex at
                                    // exactly maxDistance is searched even though a face at that
                                    // distance is not taken.
                                    if (ptemp.DistanceBetween(Point) <= maxDistance)
                                    {
                                        if (!repeatCheckHash.Contains(pCWVert))
                                        {
                                            bool vb = repeatCheckHash.Add(pCWVert);
                                            tempVertices.Add(pCWVert);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // stop when this pass found no new faces
                if (adjacentFaces.Size == numFacesEnterList)
                {
                    break;
                }

                // continue with the set of vertices that were added for search this run.

                adjacentVertexRings.ReSet();
                int fg = adjacentVertexRings.Append(tempVertices);
                tempVertices.ReSet();
            }
        }

        // Returns the edge running between this vertex and the other vertex in either direction, or null.
        public void FindPolyEdgeBetween(IwPolyVertex pOtherVertex, out IwPolyEdge rpEdgeBetweenVertices)
        {
            rpEdgeBetweenVertices = null;

            Core.IwTArray<IwPolyEdge> edgesAtV = new Core.IwTArray<IwPolyEdge>();
            GetStartingPolyEdges(edgesAtV);

            for (int jk = 0; jk < edgesAtV.Size; jk++)
            {
                IwPolyEdge pEdge = edgesAtV[jk];
                if (pEdge.EndVertex == pOtherVertex)
                {
                    rpEdgeBetweenVertices = pEdge;
                    return;
                }
            }

            // look at the edges leading out from the other vertex back to this one
            pOtherVertex.GetStartingPolyEdges(edgesAtV);

            for (int ii = 0; ii < edgesAtV.Size; ii++)
            {
                IwPolyEdge pEdge = edgesAtV[ii];
                if (pEdge.EndVertex == this)
                {
                    rpEdgeBetweenVertices = pEdge;
                    return;
                }
            }
        }

		/// <summary>
		/// An edge takes priority; when one is found the face output stays null. Among shared
		/// faces, the first one containing the midpoint of the two points wins. Otherwise the last
		/// shared face found is returned, and null if the vertices share no face.
		/// </summary>
		public void FindPolyEdgeOrFaceBetween (IwPolyVertex pOtherVertex, out IwPolyEdge rpEdgeBetweenVertices, out IwPolyFace rpFaceBetweenVertices, bool skipPointInPolyTest = false)
		{
		    // Searches for an edge between the vertices first. If none is found, looks for a face
		    // shared by the starting edges of both vertices, preferring one that contains the
		    // midpoint of the two vertices.
		    rpEdgeBetweenVertices = null;
		    rpFaceBetweenVertices = null;

		    
		    FindPolyEdgeBetween(pOtherVertex, out rpEdgeBetweenVertices);
		    if (rpEdgeBetweenVertices != null)
		    {
		        return;
		    }

		    // no edge between the vertices so try the faces at both vertices.
		    Core.IwTArray<IwPolyEdge> edgesAtV = new Core.IwTArray<IwPolyEdge>(32);
		    Core.IwTArray<IwPolyEdge> edgesAtOtherV = new Core.IwTArray<IwPolyEdge>(32);

		    this.GetStartingPolyEdges(edgesAtV);
		    pOtherVertex.GetStartingPolyEdges(edgesAtOtherV);
		    IwPolyFace pPolyFace = null; // tracks a shared face as fallback
		    for(int ii=0; ii<edgesAtV.Size; ii++)
		    {
		        IwPolyFace pPFace = edgesAtV[ii].PolyFace; // check every face at this vertex against the faces at the other vertex

		        if (pPFace == null)
		        {
		            continue;
		        }

		        for (int jj = 0; jj < edgesAtOtherV.Size; jj++)
		        {
		            if (pPFace !=  edgesAtOtherV[jj].PolyFace)
		            {
		                continue;
		            }

		            pPolyFace = pPFace;
                    // test for the midpoint in the polygon
		            IwVector3d vemp1 = (pOtherVertex.Point + Point);
		            const double num = 2;

		            bool ppInPolygon;
		            pPFace.PointInPolygon(vemp1 / num, out ppInPolygon, true);

		            if (ppInPolygon)
		            {
		                rpFaceBetweenVertices = pPFace;
		                return;
		            }
		        }
		    }

		    if (pPolyFace != null)
		    {
		        rpFaceBetweenVertices = pPolyFace;
		        return;
		    }

		}

		/// <summary>
		/// Only edges that start here and end at the other vertex, i.e. one direction. AddUnique
		/// drops duplicates.
		/// </summary>
		public void FindOrientedPolyEdgesBetween (IwPolyVertex pOtherVertex, Core.IwTArray<IwPolyEdge> rEdgesBetween)
		{
		    rEdgesBetween.ReSet();

		    // get all the starting edges at this vertex
		    Core.IwTArray<IwPolyEdge> edgesAtV = new Core.IwTArray<IwPolyEdge>();
		    GetStartingPolyEdges(edgesAtV);

		    for (int ii = 0; ii<edgesAtV.Size; ii++)
		    {
		        IwPolyEdge pEdge = edgesAtV[ii];
		        if (pEdge.EndVertex != pOtherVertex)
                    // this one doesn't have the other vertex at its end, continue on
		        {
		            continue;
		        }

		        bool add = rEdgesBetween.AddUnique(pEdge);
		    }
		}

		/// <summary>
		/// Faces are matched by identity. A face is listed once even if it has several corners at
		/// either vertex.
		/// </summary>
		public void FindPolyFacesBetween (IwPolyVertex pOtherVertex, Core.IwTArray<IwPolyFace> rFacesBetween)
		{
            // rFacesBetween contains all the faces that have both this vertex and the other vertex
            rFacesBetween.ReSet();


		    // get all the faces at this vertex
		    Core.IwTArray<IwPolyFace> facesAtV = IwPolyFace.CreateArray();

		    Core.IwTArray<IwPolyEdge> edgesAtV = IwPolyEdge.CreateArray();
		    GetStartingPolyEdges(edgesAtV);

		    for (int ii = 0; ii< edgesAtV.Size; ii++)
		    {
		        IwPolyEdge pEdge = edgesAtV[ii];

		        if (pEdge.PolyFace != null)
		        {
		            bool add1 = facesAtV.AddUnique(pEdge.PolyFace);
		        }
		    }

		    pOtherVertex.GetStartingPolyEdges(edgesAtV);

		    for (int ii=0; ii<edgesAtV.Size; ii++)
		    {
		        IwPolyEdge pEdge = edgesAtV[ii];

		        if (pEdge.PolyFace == null)
		        {
		            continue;
		        }

		        if (facesAtV.DoesContainElement(pEdge.PolyFace))
		        {
		            bool add2;

		            add2 = rFacesBetween.AddUnique(pEdge.PolyFace);
		        }
		    }
		}

		/// <summary>
		/// Both directions: edges from this vertex to the other, then edges from the other back to
		/// this one.
		/// </summary>
		public void FindPolyEdgesBetween (IwPolyVertex pOtherVertex, Core.IwTArray<IwPolyEdge> rEdgesBetween)
		{
            // rEdgesBetween contains all edges that run between this vertex and the other vertex


		    rEdgesBetween.ReSet();

            // get all the starting edges at this vertex


		    Core.IwTArray<IwPolyEdge> edgesAtV = new Core.IwTArray<IwPolyEdge>();


		    GetStartingPolyEdges(edgesAtV);
		    for (int ii = 0; ii < edgesAtV.Size; ii++)
		         {
		             IwPolyEdge pEdge = edgesAtV[ii];

		             if (pEdge.EndVertex != pOtherVertex)
		             {
                         // this one doesn't have the other vertex at its end, continue on
		                 continue;
		             }

		             bool add = rEdgesBetween.AddUnique(pEdge);
		         }

		         pOtherVertex.GetStartingPolyEdges(edgesAtV);



		         for (int ii = 0, iicount = edgesAtV.Size; ii < iicount; ii++)
		         {
		             IwPolyEdge pEdge = edgesAtV[ii];

                     // this time look for edges whose end vertex is this one.
		             {



		                 if (pEdge.EndVertex != this)
		                 {
		                     continue;
		                 }
		                 bool add = rEdgesBetween.AddUnique(pEdge);

		            }
		         }
		}

		// Distance of this vertex from the plane of the face.
		public double GetFaceDeviation(IwPolyFace pFace)
		{
		    IwVector3d faceNormal;
		    pFace.GetNormal(false, false, out faceNormal);
		    return Math.Abs((Point - pFace.GetPoint(false)).Dot(faceNormal));
		}

		public IwPolyEdge FirstPolyEdge
		{
		    get
		    {
		        return m_pEdgeList;
		    }
		}

		public void GetPolyEdgesOfFace(IwPolyFace crPolyFace, Core.IwTArray<IwPolyEdge> rEdges)
		{
		    rEdges.ReSet();

		    Core.IwTArray<IwPolyEdge> starts = new Core.IwTArray<IwPolyEdge>();
		    GetStartingPolyEdges(starts);

		    for (int i = 0; i < starts.Size; i++)
		    {
		        IwPolyEdge edge = starts[i];
		        if (edge.PolyFace == crPolyFace)
		        {
		            rEdges.Add(edge);
		        }
		    }
		}

		public int PersistentID { get; set; }

		/// <summary>
		/// A one-edge loop: an open edge that is its own CCW neighbour.
		/// </summary>
		public bool IsSingleVertexLoop ()
		{
		    // Returns true if the first edge is a lamina edge whose CCW edge is itself.

		    IwPolyEdge pFirstEdge = FirstPolyEdge;
		    if (pFirstEdge != null)
		    {
		        if (pFirstEdge.CCWPolyEdge == pFirstEdge)
		        {
		            if ( pFirstEdge.IsLamina() )
		            {
		                return true;
		            }
		        }
		    }

		    return false;
		}

		/// <summary>
		/// Decides from the non-wire edges (including the incoming CW edges) whether this vertex is
		/// a true corner. Zero such edges counts as topological. Two edges that are both lamina, or
		/// four that are all open or all manifold, are candidates. A candidate counts as
		/// topological (unless its neighbour points coincide) whether or not it lies on the chord
		/// between them: erasing faces relies on dropping such corners.
		/// </summary>
		public bool IsTopologicalVertex()
		{
		    // Borrowed from the edge bin; the finally block returns it on every exit path.
		    Core.IwTArray<IwPolyEdge> starts = IwPolyEdge.Bin.RecycleArray();
		    try
		    {
		        Core.IwTArray<IwPolyEdge> edgesAtV = new Core.IwTArray<IwPolyEdge>();
		        GetPolyEdges(edgesAtV);
		        foreach (IwPolyEdge edge in edgesAtV)
		        {
		            if (edge.IsWire())
		            {
		                continue;
		            }
		            starts.Add(edge);
		        }

		
		        bool ok = false;
		        if (starts.Size == 2)
		        {
		            if ((starts[0].IsLamina()) && (starts[1].IsLamina() ))
		            {
                        // if there are only 2 edges, then they must both be lamina edges
		                ok = true;
		            }
		        }

		        if (starts.Size == 4)
		        {
                    // with 4 edges, either all are lamina or wire edges, or all are manifold
		            if ((starts[0].IsLamina()) || (starts[0].IsWire()))
		            {
		                bool allOk = true;

		                foreach (IwPolyEdge ed in starts)
		                {
		                    if ((ed.IsLamina()) || (ed.IsWire()))
		                    {
		                        continue;
		                    }

		                    allOk = false;
		                    break;
		                }

		                if (allOk)
		                {
		                    ok = true;
		                }
		            }
		            else if (starts[0].IsManifold())
		            {
		                if (starts[1].IsManifold())
		                {
		                    if (starts[2].IsManifold())
		                    {
		                        if (starts[3].IsManifold())
		                        {
		                            ok = true;
		                        }
		                    }
		                }
		            }
		        }

		        if (starts.Size == 0)
		        {
		            return true;
		        }


		        if (ok == false)
		        {
		            return false;
		        }

		        IwPolyEdge edge1 = starts[0];
		        Core.IwAssert.NotNull(edge1);

		        IwVector3d pm1 = edge1.CWPolyEdge.StartPoint;
		        IwVector3d point = edge1.StartPoint;
		        IwVector3d pp1 = edge1.EndPoint;


		        // Coincident neighbour points give no chord to measure against, so the vertex is
		        // not treated as topological.
		        if (pm1.DistanceBetweenSquared(pp1) < 1e-24)
		        {
		            return false;
		        }

		        double s1;
		        double t1;
		        Core.IwGeometryUtilities.SegmentPointDistance(pm1, pp1, point, out s1, out t1);


		        if (s1 < Tolerance)
		        {
		            return true;
		        }

		        return ok;
		    }
		    finally
		    {
		        IwPolyEdge.Bin.RecycleArray(starts);
		    }
		}

        /// <summary>
        /// Walks CCW through radial mates from each unvisited manifold starting edge. Only a walk
        /// that returns to its start, without meeting a non-manifold edge, counts as a closed disk.
        /// </summary>
        public bool HasAClosedDiskOfFaces()
        {
            // Returns true if there is at least one closed disk of faces around the vertex.
		    Core.IwTArray<IwPolyEdge> starts = new Core.IwTArray<IwPolyEdge>();
		    GetStartingPolyEdges(starts);

		    Core.IwTArray<IwPolyEdge> edgesAlreadyVisited = new Core.IwTArray<IwPolyEdge>();

		    foreach (IwPolyEdge start in starts)
		    {
		        if (start.IsManifold() == false)
		        {
		            continue;
		        }

		        if (edgesAlreadyVisited.DoesContainElement(start))
		        {
		            continue;
		        }

		        IwPolyEdge thisEdge = start;

		        edgesAlreadyVisited.Add(start);

		        // now go CCW to get all the rest in the fan.
		        
		        while (true)
		        {
		            // Safe only because the start and every edge reached so far are manifold and
		            // so have a radial.
		            thisEdge = thisEdge.Radial.CCWPolyEdge;

		            edgesAlreadyVisited.Add(thisEdge);

		            if (thisEdge.IsManifold() == false)
		            {
		                break;
		            }

		            if (thisEdge == start)
		            {
		                return true;
		            }

		        }
		           
		    }

		    return false;
        }

        // Fills one array of starting edges for each disk of faces around this vertex, and
        // whether that disk is closed. Wire edges form their own disks if includeWires is set.
        public void GetConnectedFaceDisksAtVertex(bool includeWires, Core.IwTArray<Core.IwTArray<IwPolyEdge>> edgesOfEachDisk, Core.IwTArray<bool> closedDisks)
        {
            edgesOfEachDisk.ReSet();
            closedDisks.ReSet();

            Core.IwTArray<IwPolyEdge> starts = new Core.IwTArray<IwPolyEdge>();
            GetStartingPolyEdges(starts);

            Core.IwTArray<IwPolyEdge> edgesAlreadyVisited = new Core.IwTArray<IwPolyEdge>();

            foreach (IwPolyEdge start in starts)
            {
                if (start.IsManifold() && !edgesAlreadyVisited.DoesContainElement(start))
                {
                    Core.IwTArray<IwPolyEdge> disk = IwPolyEdge.CreateArray();
                    edgesOfEachDisk.Add(disk);
                    disk.Add(start);

                    IwPolyEdge thisEdge = start;
                    edgesAlreadyVisited.Add(start);

                    // go CCW around the fan
                    bool isClosed = false;
                    while (true)
                    {
                        // Appended even when it is the non-manifold edge that ends the walk, so an
                        // open disk includes its bounding edge.
                        thisEdge = thisEdge.Radial.CCWPolyEdge;
                        edgesAlreadyVisited.Add(thisEdge);
                        disk.Add(thisEdge);

                        if (!thisEdge.IsManifold())
                        {
                            break;
                        }

                        if (thisEdge == start)
                        {
                            isClosed = true;
                            break;
                        }
                    }

                    closedDisks.Add(isClosed);
                    if (isClosed)
                    {
                        continue;
                    }

                    // open disk: go CW from the start to pick up the rest of the fan
                    thisEdge = start;
                    bool reachedOpenEnd = false;
                    do
                    {
                        // An open CW edge marks the boundary of the fan, so the CW extension stops
                        // there.
                        if (thisEdge.CWPolyEdge.IsLamina())
                        {
                            reachedOpenEnd = true;
                            break;
                        }

                        IwPolyEdge cwEdge = thisEdge.CWPolyEdge.Radial;
                        if (cwEdge == null)
                        {
                            reachedOpenEnd = true;
                            break;
                        }

                        thisEdge = cwEdge;
                        edgesAlreadyVisited.Add(thisEdge);
                        disk.InsertAt(0, thisEdge);

                        if (!thisEdge.CWPolyEdge.IsManifold())
                        {
                            reachedOpenEnd = true;
                            break;
                        }
                    } while (thisEdge != start);

                    // The CW walk returned to the start without meeting a boundary. The CCW walk
                    // had already found this disk open, so the two walks disagree.
                    if (!reachedOpenEnd)
                    {
                        Core.IwAssert.Fails();
                    }
                    continue;
                }

                // A wire whose radial is also a wire stands for a free edge with no faces.
                if (start.IsWire() && start.Radial.IsWire())
                {
                    if (!includeWires)
                    {
                        continue;
                    }

                    Core.IwTArray<IwPolyEdge> wireDisk = IwPolyEdge.CreateArray();
                    edgesOfEachDisk.Add(wireDisk);
                    wireDisk.Add(start);
                    closedDisks.Add(false);
                    continue;
                }

                if (start.IsLamina() && !edgesAlreadyVisited.DoesContainElement(start))
                {
                    Core.IwTArray<IwPolyEdge> laminaDisk = IwPolyEdge.CreateArray();
                    edgesOfEachDisk.Add(laminaDisk);
                    laminaDisk.Add(start);
                    closedDisks.Add(false);

                    IwPolyEdge thisEdge = start;
                    edgesAlreadyVisited.Add(start);

                    // go CW from the lamina edge to pick up the fan
                    while (true)
                    {
                        if (thisEdge.CWPolyEdge.IsLamina())
                        {
                            break;
                        }

                        IwPolyEdge cwEdge = thisEdge.CWPolyEdge.Radial;
                        if (cwEdge == null)
                        {
                            break;
                        }

                        thisEdge = cwEdge;
                        edgesAlreadyVisited.Add(thisEdge);
                        laminaDisk.InsertAt(0, thisEdge);

                        if (!thisEdge.CWPolyEdge.IsManifold())
                        {
                            break;
                        }

                        if (thisEdge == start)
                        {
                            Core.IwAssert.Fails();
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The shared array is reset in finally so it holds no edges between calls. It is
        /// per-thread and must not be shared by nested calls.
        /// </summary>
        public bool IsLaminaVertex()
        {
            // Returns true if any lamina edges are associated with this vertex.
		    if (_s_VertRecyclerArray3 == null)
		    {
		        _s_VertRecyclerArray3 = new Core.IwTArray<IwPolyEdge>();
		    }
            Core.IwTArray<IwPolyEdge> thisEdges = _s_VertRecyclerArray3;
            try
            {
                GetPolyEdges(thisEdges);
                for (int i = 0; i < thisEdges.Size; i++)
                {
                    if (thisEdges[i].IsLamina())
                    {
                        return true;
                    }
                }
                return false;
            }
            finally
            {
                thisEdges.ReSet();
            }
		}

		/// <summary>
		/// True for a vertex with no edges at all, since the loop then never finds a
		/// counterexample.
		/// </summary>
		public bool IsStrutOrIsthmasVertex()
		{
            // Returns true if all edges associated with this vertex are strut or isthmas edges.
		    if (_s_VertRecyclerArray4 == null)
		    {
		        _s_VertRecyclerArray4 = new Core.IwTArray<IwPolyEdge>();
            }

		    Core.IwTArray<IwPolyEdge> thisEdges = _s_VertRecyclerArray4;
            try
            {
                GetPolyEdges(thisEdges);

                for (int i = 0; i < thisEdges.Size; i++)
                {
                    if (!thisEdges[i].IsIsthmas())
                    {
                        if (!thisEdges[i].IsStrut())
                        {
                            return false;
                        }
                    }
                }
                return true;
            }
            finally
            {
                thisEdges.ReSet();
            }
		}

        public bool IsStandaloneVertex()
        {
            // Returns true if there are no edges associated to this vertex.
		    if (_s_VertRecyclerArray5 == null)
		    {
		        _s_VertRecyclerArray5 = new Core.IwTArray<IwPolyEdge>();
            }

		    Core.IwTArray<IwPolyEdge> thisEdges = _s_VertRecyclerArray5;
            try
            {

                GetPolyEdges(thisEdges);
                if (thisEdges.Size == 0)
                {
                    return true;
                }
                return false;
            }
            finally
            {
                thisEdges.ReSet();
            }
		}

        /// <summary>
        /// A null or non-wire first edge answers early without filling the shared array.
        /// </summary>
        public bool IsWireVertex()
        {
            // Returns true if all edges connected to this vertex are wires
		    IwPolyEdge pFirstEdge = FirstPolyEdge;
		    if (pFirstEdge == null)
		    {
		        return false;
		    }
		    if (!pFirstEdge.IsWire())
		    {
		        return false;
		    }
		    if (_s_VertRecyclerArray6 == null)
		    {
		        _s_VertRecyclerArray6 = new Core.IwTArray<IwPolyEdge>();
            }
		    Core.IwTArray<IwPolyEdge> thisEdges = _s_VertRecyclerArray6;
            try
            {

                GetPolyEdges(thisEdges);
                int i=0;

                while (i < thisEdges.Size)
                {
                    if (!thisEdges[i].IsWire())
                    {
                        return false;
                    }
                    i++;
                }
                return true;
            }
            finally
            {
                thisEdges.ReSet();
            }
		}


		/// <summary>
		/// Needs at least one edge: EdgeList supplies the brep whose id mapper is queried.
		/// </summary>
		public bool IsUniqueIDValid()
		{
		    return EdgeList.PolyBrep.IDMappersGetPolyVertex(UniqueId) == this;
		}

		// Moves the starting edges whose faces are in facesToSplit onto a new vertex at the same point.
		public void MakeLamanaSplitByFaces(HashSet<IwPolyFace> facesToSplit, Core.IwTArray<IwPolyVertex> newVertices = null)
		{
		    if (newVertices != null)
		    {
		        newVertices.ReSet();
		    }

		    Core.IwTArray<IwPolyEdge> starts = new Core.IwTArray<IwPolyEdge>();
		    Core.IwTArray<IwPolyEdge> edgesToMove = new Core.IwTArray<IwPolyEdge>();
		    GetStartingPolyEdges(starts);

		    foreach (IwPolyEdge edge in starts)
		    {
		        if (!edge.IsWire())
		        {
		            if (facesToSplit.Contains(edge.PolyFace))
		            {
		                edgesToMove.Add(edge);
		            }
		        }
		        else
		        {
		            IwPolyEdge radial = edge.Radial;
		            if (radial != null && radial.IsLamina() && facesToSplit.Contains(radial.PolyFace))
		            {
		                edgesToMove.Add(edge);
		            }
		        }
		    }

		    // nothing to split off, or everything would move
		    if (edgesToMove.Size == 0)
		    {
		        return;
		    }
		    if (edgesToMove.Size == starts.Size)
		    {
		        return;
		    }

		    IwPolyVertex newVertex = Recycle(Point, Tolerance);
		    IwPolyBrep brep = edgesToMove[0].PolyBrep;
		    if (brep != null)
		    {
		        // Links the new vertex into the brep's vertex list right after the head. An edge
		        // without a brep leaves the vertex unlinked.
		        brep.VertexListHead.PostInsert(newVertex);
		    }

		    foreach (IwPolyEdge edge in edgesToMove)
		    {
		        // Checked again because RemovePolyEdge requires this vertex to be the edge's
		        // start.
		        if (edge.StartVertex == this)
		        {
		            RemovePolyEdge(edge);
		            newVertex.AddPolyEdge(edge);
		        }
		    }

		    // Flags are copied before the notifications so listeners see the same flags on both
		    // vertices. The construction notice assigns the new vertex its id.
		    newVertex.SetAllFlags(GetAllFlags());
		    newVertex.Notify(IwNotifyOperation.ConstructionNotification, brep, null);
		    Notify(IwNotifyOperation.CopyNotification, newVertex, null);

		    if (newVertices != null)
		    {
		        newVertices.Add(newVertex);
		    }
		}

		// While more than one open edge meets at this vertex, moves the sector of a lamina edge
		// onto a new vertex at the same point.
		public void MakeLaminaAndSplitIfNeeded(Core.IwTArray<IwPolyVertex> newVertices = null)
		{
		    if (newVertices != null)
		    {
		        newVertices.ReSet();
		    }

		    Core.IwTArray<IwPolyEdge> starts = new Core.IwTArray<IwPolyEdge>();
		    Core.IwTArray<IwPolyEdge> sectorEdges = new Core.IwTArray<IwPolyEdge>();

		    bool done = false;
		    while (!done)
		    {
		        done = true;
		        GetStartingPolyEdges(starts);

		        // count the open edges at this vertex
		        int numOpenEdges = 0;
		        foreach (IwPolyEdge edge in starts)
		        {
		            if (!edge.IsWire())
		            {
		                if (edge.IsLamina())
		                {
		                    numOpenEdges++;
		                }
		            }
		            else if (edge.Radial != null && edge.Radial.IsWire())
		            {
		                numOpenEdges++;
		            }
		        }

		        if (numOpenEdges <= 1)
		        {
		            break;
		        }

		        IwPolyEdge laminaEdge = null;
		        foreach (IwPolyEdge edge in starts)
		        {
		            if (edge.IsLamina() && edge.Radial == null)
		            {
		                laminaEdge = edge;
		                break;
		            }
		        }

		        if (laminaEdge == null)
		        {
		            break;
		        }

		        // sectorEdges receives the sector of this open edge around this vertex. Only its
		        // edges that still start here are moved.
		        laminaEdge.SectorTraversalAroundStartVertex(sectorEdges);
		        done = false;

		        IwPolyVertex newVertex = Recycle(Point, Tolerance);
		        IwPolyBrep brep = laminaEdge.PolyBrep;
		        if (brep != null)
		        {
		            brep.VertexListHead.PostInsert(newVertex);
		        }

		        foreach (IwPolyEdge edge in sectorEdges)
		        {
		            if (edge.StartVertex == this)
		            {
		                RemovePolyEdge(edge);
		                newVertex.AddPolyEdge(edge);
		            }
		        }

		        newVertex.SetAllFlags(GetAllFlags());
		        newVertex.Notify(IwNotifyOperation.ConstructionNotification, brep, null);

		        if (newVertices != null)
		        {
		            newVertices.Add(newVertex);
		        }
		    }
		}

		public override void Notify(Core.IwNotifyOperation eNotifyOperation, Core.IwAObject pData1 = null, Core.IwAObject pData2 = null)
		{
			// The base handler runs first. The brep is then found through the edges, or, for a
			// vertex without edges, from pData1.
			base.Notify(eNotifyOperation, pData1, pData2);

			IwPolyBrep brep = null;

			IwPolyEdge pedge = this.EdgeList;
			if(pedge == null)
			{
				brep = pData1 as IwPolyBrep;
			}
			else
			{
				brep = pedge.PolyBrep;
			}
			if(brep == null)
			{
				return;
			}

            // Push new vertex into the new vertex log of the brep.
			if (brep.newVerticesLog != null && eNotifyOperation == IwNotifyOperation.ConstructionNotification)
			{
				brep.newVerticesLog.Add(this);
			}

			Core.IwUniqueIdMapper<IwPolyVertex> vidMapper = brep.VertexIdMapper;

			if(vidMapper == null)
			{
				return;
			}

			switch(eNotifyOperation)
			{
			// Construction gives the vertex an id and a persistent id. Destruction releases the
			// id. A split assigns an id to the new vertex passed in pData2.
			case IwNotifyOperation.ConstructionNotification: // report that we've been created.
				int vId = vidMapper.AssignID(this);
                PersistentID = brep.GetNextPersistentID();
				break;
			case IwNotifyOperation.DestructionNotification:
				vidMapper.ReleaseId(this.UniqueId);
				break;
			case IwNotifyOperation.CopyNotification:
				if((pData1 as IwPolyVertex) == null)
					throw new ArgumentException("Bad type to Notify()");
				break;
			case IwNotifyOperation.SplitNotification: // report that the new vertex has been created.
				IwPolyVertex newVertex = pData2 as IwPolyVertex;
				if(newVertex == null)
					throw new ArgumentException("Bad type to Notify()");
				int idToReturn = vidMapper.AssignID(newVertex);
				break;
			case IwNotifyOperation.MergeNotification:
			case IwNotifyOperation.PreEditNotification:
			case IwNotifyOperation.PostEditNotification:
				break;
			}

		}

        // Ignores a tolerance more than 1000 times the current one unless checking is disabled.
		public void SetTolerance(double dTol, bool disableTolChecking = false)
		{
		    if (!disableTolChecking && dTol > m_dTolerance*1000.0)
		    {
		        return;
		    }
		    const double ktolerance_MAX = 1.7976931348623158e+307;

		    double maxToleranceDouble = ktolerance_MAX;

		    if (FirstPolyEdge != null)
		    {
		        if (FirstPolyEdge.PolyBrep != null)
		        {
		            maxToleranceDouble = FirstPolyEdge.PolyBrep.Tolerance;
		        }
		    }

		    this.m_dTolerance = dTol;
		}
		public override string ToString()
		{
           StringBuilder sb = new StringBuilder();
			sb.Append("PolyVert: ");
			sb.Append(NodeNumber);
			if(!this.IsVisible)
			{
			    sb.Append(" invisible ");
			}
			if(this.UniqueId > 0)
			{
			    sb.Append(" Poly Persisten vertex# = ");
			    sb.Append(this.UniqueId);
			}
			if(IsOnSymmetryZPlane)
			{
			    sb.Append(" On Symmetry Z Plane ");
			}
			if(IsOnSymmetryXPlane)
			{
			    sb.Append(" On Symmetry X Plane ");
			}
			if(IsOnSymmetryYPlane)
				sb.Append(" On Symmetry Y Plane ");

			sb.Append(" vpoint = ");
			sb.Append(this.m_vPoint);
			sb.Append(" tolerance = ");

			return sb.ToString();
		}

        // Estimates a local radius of curvature at this vertex from the angles between
        // its average normal and those of the vertices at the end of its starting edges.
        public double GetRadius()
        {
            double radius = 0;
            Core.IwTArray<IwPolyEdge> starts = new Core.IwTArray<IwPolyEdge>();
            GetStartingPolyEdges(starts);
            int numStarts = starts.Size;

            IwVector3d normal = this.ComputeAverageNormal(true);

            for (int i = 0; i < numStarts; i++)
            {
                IwPolyVertex opposingVert = starts[i].EndVertex;
                IwVector3d opposingVertNormal = opposingVert.ComputeAverageNormal(true);

                double deflection = normal.AngleBetweenInDegrees(opposingVertNormal);

                double denominator = Math.Max(.000001, Math.Sin(IwMath.DegreesToRadians(deflection / 2.0)));

                double distance =  opposingVert.Point.DistanceBetween(this.Point);
                distance /= 2.0;

                radius += distance / denominator;
                
                
            }

            if (numStarts > 0)
            {
                radius = radius / numStarts;
            }


            return radius;
        }

        /// <summary>
        /// Both edge lists are captured before anything moves. Otherwise edges moved onto the other
        /// vertex would be moved straight back.
        /// </summary>
        public void SwapVertexEdges(IwPolyVertex otherVertex)
        {
            Core.IwTArray<IwPolyEdge> w = new Core.IwTArray<IwPolyEdge>();
            this.GetStartingPolyEdges(w);
            Core.IwTArray<IwPolyEdge> x = new Core.IwTArray<IwPolyEdge>();
            otherVertex.GetStartingPolyEdges(x);
            foreach (IwPolyEdge e in w)
            {
                this.RemovePolyEdge(e);
                otherVertex.AddPolyEdge(e);

            }
            foreach (IwPolyEdge e in x)
            {
                otherVertex.RemovePolyEdge(e);
                this.AddPolyEdge(e);

            }

        }

        public void UpdateMovedVertex( bool bOptOptimizeGeometry)
        {
            this.UpdateMovedVertex(bOptOptimizeGeometry, false);
        }
        /// <summary>
        /// Needs at least one starting edge, because the brep comes from FirstPolyEdge. With
        /// bOptOptimizeGeometry, the point is snapped onto the plane, line or point shared by one,
        /// two or three non-triangle faces here. Edge tolerances are then widened to cover the new
        /// non-planarity, and the vertex tolerance is raised to the largest of them.
        /// </summary>
        public void UpdateMovedVertex( bool bOptOptimizeGeometry, bool bTriangulateNonPlanarPoly)
        {

            // Polygon faces may have changed due to a vertex move. The shape may
            // no longer be planar and may need to be re-triangulated.

            // The tolerances of the attached polyedges are recalculated on both sides of the vertex.
            Core.IwTArray<IwPolyEdge> edgesAtV = new Core.IwTArray<IwPolyEdge>(32);
            GetStartingPolyEdges(edgesAtV);

            // leave degenerate faces out of the update.

            for (int jj = 0; jj < edgesAtV.Size; jj++)
            {
                IwPolyFace pPFace = edgesAtV[jj].PolyFace;
                if (pPFace == null)
                {
                    continue;
                }
                if (pPFace.IsDegenerate(true))
                {
                    // Nulling the slot keeps the indices aligned while excluding degenerate faces
                    // from both the snapping and the tolerance loops.
                    edgesAtV[jj] = null;
                }
            }

            IwPolyBrep bpolybrep = FirstPolyEdge.PolyBrep;

            int numInNGon = 0;
            if (bOptOptimizeGeometry)
            {
                Core.IwTArray<IwPolyFace> ngonFaces = new Core.IwTArray<IwPolyFace>(8);

                for (int ii = 0; ii < edgesAtV.Size; ii++)
                {
                    IwPolyEdge pEdge = edgesAtV[ii];
                    if ( pEdge != null )
                    {
                        IwPolyFace ngonface = pEdge.PolyFace;
                        if (ngonface != null)
                        {
                            if (!ngonface.IsTriangle())
                            {
                                ngonFaces.Add(ngonface);
                            }
                        }
                    }
                }
                numInNGon = ngonFaces.Size;

                if (numInNGon > 0)
                {
                    // More than three non-planar faces over-constrain the point, so it is left
                    // where it is.
                    if (numInNGon <= 3)
                    {

                        IwVector3d pResult;
                        IwVector3d lpoint;
                        IwVector3d ldir;

                        switch (numInNGon)
                        {
                        case 1:
                            // A failed projection or intersection is swallowed and leaves the
                            // point unchanged.
                            try
                            {

                                Core.IwGeometryUtilities.PointProjectToPlane(m_vPoint, ngonFaces[0].GetPoint(), ngonFaces[0].GetNormal(), out pResult);

                                Point = pResult;

                            }
                            catch
                            {
                            }
                            break;
                        case 2:
                            try
                            {

                                bool pRes = Core.IwGeometryUtilities.IntersectTwoPlanes(ngonFaces[0].GetPoint(), ngonFaces[0].GetNormal(),
                                                                                     ngonFaces[1].GetPoint(), ngonFaces[1].GetNormal(), out lpoint, out ldir);

                                if (pRes)
                                {
                                    // A direction shorter than 1e-12 means near-parallel planes,
                                    // so no line is used for snapping.
                                    if (ldir.Length() > 1e-12)
                                    {
                                        try
                                        {
                                            double lineParam;
                                            Core.IwGeometryUtilities.LineClosestPoint(lpoint, ldir, m_vPoint, out lineParam);
                                            Point = lpoint + lineParam * ldir;
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                            }
                            catch
                            {
                            }
                            break;
                        case 3:
                            try
                            {
                                bool pRes = Core.IwGeometryUtilities.IntersectThreePlanes(ngonFaces[0].GetPoint(), ngonFaces[0].GetNormal(),
                                                                                       ngonFaces[1].GetPoint(), ngonFaces[1].GetNormal(),
                                                                                       ngonFaces[2].GetPoint(), ngonFaces[2].GetNormal(), out lpoint);
                                if (pRes)
                                {
                                    Point = lpoint;
                                }
                            }
                            catch
                            {
                            }
                            break;
                        }
                    }
                }
            }

            double tolAtThisEdge = bpolybrep.Tolerance;

            double maxTolerance = tolAtThisEdge;

            Core.IwTArray<IwPolyFace> pathFaces = new Core.IwTArray<IwPolyFace>();
            for (int ii = 0; ii < edgesAtV.Size; ii++)
            {
                IwPolyEdge pEdge = edgesAtV[ii];
                if (pEdge == null)
                {
                    continue;
                }

                IwPolyFace ngonface = pEdge.PolyFace;

                if (ngonface == null)
                {
                    continue;
                }

                // triangles are always planar, only their normal needs updating

                if (ngonface.IsTriangle())
                {
                    IwVector3d thisPFace_normal;
                    // Called only to refresh the triangle's normal; the returned value is not
                    // used.
                    ngonface.GetNormal(true, true, out thisPFace_normal);

                    continue;
                }

                // skip edges shorter than the tolerances of their vertices
                if (pEdge.Length() < m_dTolerance + pEdge.EndVertex.Tolerance)
                {
                    continue;
                }

                double deviation_p = GetFaceDeviation(ngonface);
                // A face more than 1.1 times this tolerance off its plane is split into triangles
                // instead of having its tolerances widened, when asked.
                if (deviation_p > 1.1 * m_dTolerance && bTriangulateNonPlanarPoly)
                {
                    ngonface.TriangulateNonPlanar(pathFaces);
                    continue;
                }

                // compute two new tolerances around this vertex
                double deviation_m = pEdge.EndVertex.GetFaceDeviation(ngonface);
                // 30% margin over the larger deviation, never below the brep tolerance. For
                // example, deviations 0.01 and 0.02 with brep tolerance 0.001 give 0.026.
                double dTol = 1.3 * Math.Max(deviation_p, deviation_m);

                dTol = Math.Max(dTol, tolAtThisEdge);

                pEdge.SetTolerance(dTol, true);
                if (dTol > maxTolerance) // track max
                {
                    maxTolerance = dTol;
                }

                // The incoming CW edge is widened the same way, so both edges meeting here on this
                // face are covered.
                IwPolyEdge pTestEdge = pEdge.CWPolyEdge;

                double deviation_m1 = pTestEdge.StartVertex.GetFaceDeviation(ngonface);
                dTol = 1.3 * Math.Max(deviation_p, deviation_m1);
                dTol = Math.Max(dTol, tolAtThisEdge);

                pTestEdge.SetTolerance(dTol, true);

                if (dTol > maxTolerance) // track max
                {
                    maxTolerance = dTol;
                }
            }

            // Raise the vertex tolerance to the largest edge tolerance.
            if (maxTolerance > m_dTolerance)
            {
                // Goes through the 1000-times guard, so a maximum far above the current tolerance
                // is dropped and the tolerance stays as it was.
                this.SetTolerance(maxTolerance);
            }
        }

		public void Draw()
		{
		    Core.Gfx.DrawPoint(this.Point);
		}
		public void DrawAndShow()
		{
		    Core.Gfx.Cyan();

		    this.Draw();
		    Core.Gfx.Show(false);
		}
		public static void DrawArray(IEnumerable<IwPolyVertex> vertices)
		{
		    foreach (var vert in vertices)
		    {
		        Core.Gfx.ChangeCurrentColor();

		        Core.Gfx.DrawPoint(vert.Point);
		    }
		}



        #region renbamed instance globals

        #region recyling renames

        // Recycled work arrays used by the methods of this class

        [ThreadStatic]
        private static Core.IwTArray<IwPolyEdge> _s_VertRecyclerArray0 = null; // ComputeValence

        [ThreadStatic]
        private static Core.IwTArray<IwPolyEdge> _s_VertRecyclerArray1 = null;                // like edgesAlreadyVisited;

        [ThreadStatic] 
        private static Core.IwTArray<IwPolyEdge> _s_VertRecyclerArray2 = null;

        [ThreadStatic]
        private static Core.IwTArray<IwPolyEdge> _s_VertRecyclerArray3 = null; // like isLaminaVertex

        [ThreadStatic]
        private static Core.IwTArray<IwPolyEdge> _s_VertRecyclerArray4 = null; // like IsStrutOrIsthmasVertex

        [ThreadStatic]
        private static Core.IwTArray<IwPolyEdge> _s_VertRecyclerArray5 = null; // like IsStandaloneVertex

        [ThreadStatic]
        private static Core.IwTArray<IwPolyEdge>  _s_VertRecyclerArray6 = null;// IsWireVertex

        #endregion

		#endregion

		/// <summary>
		/// The faces around the vertex.
		/// </summary>
		public Core.IwTArray<IwPolyFace> Faces
		{
			get
			{
				Core.IwTArray<IwPolyFace> faces = new Core.IwTArray<IwPolyFace>();
				GetPolyFaces(faces);
				return faces;
			}
		}

		/// <summary>
		/// Gaussian-weighted centroid of this vertex and the connected vertices within
		/// maxDistance. The standard deviation is standardDeviationConstant times the mean length
		/// of the edges at this vertex; the vertex's own point when it has no edges.
		/// </summary>
		public IwVector3d GetSmoothedNeighborhoodPoint(double maxDistance, double standardDeviationConstant)
		{
			Core.IwTArray<IwPolyEdge> starts = new Core.IwTArray<IwPolyEdge>();
			GetStartingPolyEdges(starts);
			if (starts.Size == 0)
			{
				return Point;
			}
			double meanEdgeLength = 0.0;
			for (int i = 0; i < starts.Size; i++)
			{
				meanEdgeLength += starts[i].Length();
			}
			meanEdgeLength /= starts.Size;
			double sigma = standardDeviationConstant * meanEdgeLength;
			Core.IwTArray<IwPolyVertex> neighbourhood = new Core.IwTArray<IwPolyVertex>();
			GetAdjacentVertexRingsInDistance(maxDistance, neighbourhood);
			IwVector3d sum = Point;
			double weightSum = 1.0;
			for (int i = 0; i < neighbourhood.Size; i++)
			{
				IwPolyVertex other = neighbourhood[i];
				if (other == this)
				{
					continue;
				}
				double d = other.Point.DistanceBetween(Point);
				double weight = sigma > 0.0 ? Math.Exp(-0.5 * (d / sigma) * (d / sigma)) : 1.0;
				sum += other.Point * weight;
				weightSum += weight;
			}
			return sum / weightSum;
		}
	}
}
