using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.BrepOperations;
using System.Runtime.Serialization;
using System.IO;
using System.Drawing;

namespace Teltazo.SolidsSharp.Brep
{
    [Serializable]
    public partial class IwBrep : IwTopology, ISerializable, IIdentifiableContainer, IDisposable
	{
        ////////////////////////////////////////////////////////////////////////
        //  Category : The Big Four!
        //  Description: Constructors, copy constructors, destructors, initialize
        ////////////////////////////////////////////////////////////////////////
		
		public IwBrep() 
        {
            Initialize();
        }

        public IwBrep( IwBrep crBrepToCopy )
        {
            // These settings are copied before Initialize and the merge so they apply while the
            // copy is built.
            MakeComposites = crBrepToCopy.MakeComposites;
            
            m_dTol = crBrepToCopy.m_dTol;

            EditingEnabled = crBrepToCopy.EditingEnabled;

            Initialize();

            // The copy combines the source into this empty brep, which must already be
            // initialized, so the infinite region and list heads exist first.
            MergeBrep( crBrepToCopy, IwMergeOperationType.CombineOnly, 0, false );

            crBrepToCopy.Notify( IwNotifyOperation.CopyNotification, this, null );
        }

		public IwBrep(IwBrep crBrepToCopy, int lNumberedCount, bool bSkipNotify)
		{
			MakeComposites = crBrepToCopy.MakeComposites;
				
			m_dTol = crBrepToCopy.m_dTol;
			
			EditingEnabled = crBrepToCopy.EditingEnabled;
			
			Initialize();
			
			// lNumberedCount and bSkipNotify go straight to MergeBrep; with bSkipNotify true the
			// source is also not told of the copy.
			MergeBrep(crBrepToCopy, IwMergeOperationType.CombineOnly, lNumberedCount, bSkipNotify);
			
			if ( bSkipNotify == false )
			{
				crBrepToCopy.Notify( IwNotifyOperation.CopyNotification, this, null );
			}
		}

		public IwBrep(SerializationInfo info, StreamingContext context)
		{
			Initialize();
			
			int version = info.GetInt32("DataVersion");
			byte[] compressed = (byte[])info.GetValue("CompressedByteArray", typeof(byte[]));
			Decompress(compressed, version);
		}


        public void CleanupAllSurfacesArray()
        {
            // Keeps only surfaces that are not disposed, e.g. of 5 cached surfaces with 2
            // disposed, 3 remain; the old array is disposed, not the surfaces in it.
            IwTArray<IwSurface> validSurfacesInBrep = new IwTArray<IwSurface>();
            foreach (IwSurface surface in m_allSurfaces)
            {
                if (surface.IsDisposed == false)
                {
                    validSurfacesInBrep.Add(surface);
                }
            }

            // Throw out the old.
            m_allSurfaces.Dispose();
            m_allSurfaces = validSurfacesInBrep;
        }

        public IwUniqueIdMapper<IwEdge>   EdgeIdMapper   { get { return m_edgeIdMapper; } private set { m_edgeIdMapper = value; } }
        public IwUniqueIdMapper<IwFace>   FaceIdMapper   { get { return m_faceIdMapper; } private set { m_faceIdMapper = value; } }
        public IwUniqueIdMapper<IwVertex> VertexIdMapper { get { return m_vertexIdMapper; } private set { m_vertexIdMapper = value; } }

        ////////////////////////////////////////////////////////////////////////
        //  Category : Accessors / Mutators
        //  Description : We loves 'em, they keeps our datas protected and such...
        ////////////////////////////////////////////////////////////////////////
		public IwRegion		InfiniteRegion { get { return m_pInfiniteRegion; } }

        public bool EditingEnabled { get { return m_bEditingEnabled; } set { m_bEditingEnabled = value; } }

        public bool MakeComposites { get { return m_bMakeComposites; } set { m_bMakeComposites = value; } }

        ////////////////////////////////////////////////////////////////////////
        //  Category : Implementation of IwObject shared services
        ////////////////////////////////////////////////////////////////////////
        public int GetNextPersistentID()
        {
            int lRV = m_lNextPersistentID;

            // Returns the current id and then increments it, so ids start at 1 and each call gives
            // a new one.
            m_lNextPersistentID++;

            return lRV;
        }


        public void Decompress(byte[] compressedByteArray, int version)
        {
            if (compressedByteArray != null)
            {
                // The static lock lets only one brep be read at a time across all instances.
                lock (serializationLock)
                {
			        MemoryStream memStream = new MemoryStream(compressedByteArray);
			        IwDatabaseIO db = new IwDatabaseIO(IwIOType.ReadFromDatabase, memStream);

                    IwBrepData localData;
                    IwTArray<IwAttribute>	localAttributeArray = new IwTArray<IwAttribute>();
                    IwBrepData.ReadFromDB(version, localAttributeArray, out localData, db);

                    // Topology is built before the attributes are read, and ids are assigned last
                    // so new topology does not reuse ids already in the data.
                    MakeTopologyFromData(localData, localAttributeArray, false, false);

                    if (version >= 49)
                    {
                        IwBrepData.ReadAllAttributesFromDB(localAttributeArray, db);
                    }

                    compressedByteArray = null;

                    // Existing unique ids are registered first so that ids given to new topology
                    // don't collide with them.
                    IDMappersGenerateUsingExistingUniqueIDs();
                    IDMappersAssignIDsToNewTopology();

                    localData.Dispose();
                }
            }
        }


		/// <summary>
		/// Call this method after performing merge operations to finish bringing 
		/// the brep back to a usable state.
		/// </summary>
		/// <param name="boolean"></param>
		public void FinishParallelProcessing(IwBooleanOperationType boolean)
		{
			// Move all the topology back into the lists for the brep
			IwTArray<IwFace> faces = GetFaces();
			IwTArray<IwCFace> composites = GetCFaces();
			IwTArray<IwEdge> edges = GetEdges();
			IwTArray<IwCEdge> compositeEdges = GetCEdges();
			IwTArray<IwVertex> vertices = GetVertices();

			// Need to make sure the result brep has all faces in the correct shells after the merges; otherwise, traversals of the brep won't find faces that should be on the boundary of a solid.
			// Note: This could potentially fail to find the original outside and inside shells if, for some crazy reason, we start off with a brep that has multiple regions to begin with.  I don't see how that could happen, but I'm not going to do anything about it right now.  Just flagging it in case something weird happens in boolean operations.
			IwShell infShell = this.InfiniteRegion.ListHead as IwShell;
			IwShell nonInfShell = null;
			foreach (IwRegion reg in GetRegions())
			{
				if (reg.IsVoidRegion == false) { nonInfShell = reg.ListHead as IwShell; break; }
			}
			// With no non-void region, both faceuses of a foreign face land in the infinite shell.
			if (nonInfShell == null) { nonInfShell = infShell; }

			// The brep-level list heads were freed by SetupForParallelProcessing, so they must be
			// rebuilt before any AddTo...ListHead call; until then those calls do nothing.
			SetupAuxillaryListHeads();

			// Faceuses might be in the wrong shell if we changed the boolean type.
			foreach (IwFace face in faces)
			{
				AddToFaceListHead(face);
				IwFaceuse faceuse = face.UpwardFaceuse;
				IwFaceuse mate = faceuse.OtherFaceuse;

				// Faces still owned by this brep keep their shells; faces that came in from
				// another brep during the merges are placed by the boolean type instead.
				if (faceuse.Brep == this)
				{
					if (faceuse.NextListNode == null)
					{
						// The faceuse is re-linked only when it has no next node, since
						// SetupForParallelProcessing cleared those links; a faceuse still linked
						// would be inserted twice.
						faceuse.Shell.PostInsert(faceuse);
					}

					if (mate.NextListNode == null)
					{
						mate.Shell.PostInsert(mate);
					}
				}
                else
                {
                    // Figure out which shell needs to contain the faceuse, and which needs to contain the mate.
                    IwShell faceuseShell = infShell;
                    IwShell mateShell = nonInfShell;

                    // For a difference, a face coming from a void region is flipped: its faceuse
                    // goes to the solid shell and its mate to the infinite shell, so the
                    // subtracted body's boundary faces inward.
                    if (faceuse.Shell.Region.IsVoidRegion == true && boolean == IwBooleanOperationType.Difference)
                    {
                        faceuseShell = nonInfShell;
                        mateShell = infShell;
                    }

                    // Remove the faceuses from their current shells.
                    faceuse.Shell.Remove(faceuse);
                    mate.Shell.Remove(mate);

					// Put the faceuses in the shells they ought to be in.
					faceuseShell.PostInsert(faceuse);
					mateShell.PostInsert(mate);
                }
			}

			foreach (IwCFace composite in composites)
			{
				AddToCFaceListHead(composite);
			}

			foreach (IwEdge edge in edges)
			{
				AddToEdgeListHead(edge);
			}

			foreach (IwCEdge edge in compositeEdges)
			{
				AddToCEdgeListHead(edge);
			}

			foreach (IwVertex vert in vertices)
			{
				AddToVertexListHead(vert);
			}

			// Get rid of this so later calls to GetSurfaces don't try to repopulate it.
			m_allSurfaces.Dispose();
			m_allSurfaces = null;
		}

		public bool AreIdenticalBreps(IwBrep testBrep)
		{
			// Test the number of vertices - if they don't match then quit early.
			if (testBrep.GetVertices().Size != this.GetVertices().Size) return false;
			
			// Get the deformable points for each brep.
			IwTArray<IwVector3d> thisDPoints = new IwTArray<IwVector3d>();
			this.GetDeformPoints(thisDPoints);
			
			IwTArray<IwVector3d> thatDPoints = new IwTArray<IwVector3d>();
			testBrep.GetDeformPoints(thatDPoints);
			
			if (thisDPoints.Size != thatDPoints.Size) return false;
			
			for (int i = 0; i < thisDPoints.Size; i++) 
			{
				IwVector3d thisVertPoint = thisDPoints[i];
				IwVector3d thatVertPoint = thatDPoints[i];
				// The tolerance scales with the point's size, e.g. a point whose largest
				// coordinate is 1000 may differ by up to 1e-9. Points are compared in order, so
				// the same shape with its vertices in another order counts as different.
				if (thisVertPoint.DistanceBetween(thatVertPoint) > thisVertPoint.MaxDimension * 1.0e-12)
				{
					return false;
				}
			}
			
			return true;
		}


        public void SetupForParallelProcessing()
        {
            // A snapshot of every surface is taken before the lists are torn down, since faces can
            // no longer be walked through the brep lists afterward.
            if (m_allSurfaces != null)
            {
                m_allSurfaces.Dispose();
            }
            m_allSurfaces = new IwTArray<IwSurface>();
            this.GetSurfaces(m_allSurfaces);

            IwTArray<IwFace> faces = GetFaces();
            IwTArray<IwEdge> edges = GetEdges();
            IwTArray<IwCFace> cfaces = GetCFaces();
            IwTArray<IwCEdge> cedges = GetCEdges();
            IwTArray<IwVertex> vertices = GetVertices();

            // Clear out the list nodes so we can process arbitrary sub sets of the topology.
            foreach (IwFace face in faces)
            {
                face.NextListNode = null;
                face.PreviousListNode = null;
                face.ListOwner = null;
            }

            foreach (IwEdge edge in edges)
            {
                edge.NextListNode = null;
                edge.PreviousListNode = null;
                edge.ListOwner = null;
            }

            foreach (IwCFace face in cfaces)
            {
                face.NextListNode = null;
                face.PreviousListNode = null;
                face.ListOwner = null;
            }

            foreach (IwCEdge edge in cedges)
            {
                edge.NextListNode = null;
                edge.PreviousListNode = null;
                edge.ListOwner = null;
            }

            foreach (IwVertex vert in vertices)
            {
                vert.NextListNode = null;
                vert.PreviousListNode = null;
                vert.ListOwner = null;
            }

            // Only the heads are dropped here; the faces, edges and vertices themselves stay
            // alive.
            _delListsLeaveNodes();

            // The id mappers are rebuilt from the data after the parallel work, so they are
            // disposed here rather than kept out of step with the topology.
            if (m_edgeIdMapper != null)
            {
                m_edgeIdMapper.Dispose();
                m_edgeIdMapper = null;
            }

            if (m_faceIdMapper != null)
            {
                m_faceIdMapper.Dispose();
                m_faceIdMapper = null;
            }

            if (m_vertexIdMapper != null)
            {
                m_vertexIdMapper.Dispose();
                m_vertexIdMapper = null;
            }

        }


        public void AddFaceuseToShell( IwFaceuse faceuse, IwShell shell )
        {
            // With no face list head (during parallel processing), the faceuse only records its
            // owner and is not linked, so FinishParallelProcessing can insert it later.
            if (m_pFaceListHead == null)
            {
                faceuse.ListOwner = shell;
            }
            else
            {
                shell.PostInsert(faceuse);
            }
        }

        /// <summary>
        /// These add and remove helpers do nothing while the list heads are null, which is the
        /// state between SetupForParallelProcessing and FinishParallelProcessing.
        /// </summary>
        public void AddToFaceListHead(IwFace face)
        {
            if (m_pFaceListHead != null)
            {
                m_pFaceListHead.PostInsert(face);
            }
        }

        public void RemoveFromFaceListHead(IwFace face)
        {
            if (m_pFaceListHead != null)
            {
                m_pFaceListHead.Remove(face);
            }
        }

        public void AddToCFaceListHead(IwCFace face)
        {
            if (m_pCFaceListHead != null)
            {
                m_pCFaceListHead.PostInsert(face);
            }
        }

        public void RemoveFromCFaceListHead(IwCFace face)
        {
            if (m_pCFaceListHead != null)
            {
                m_pCFaceListHead.Remove(face);
            }
        }

        public void AddToEdgeListHead(IwEdge edge)
        {
            if (m_pEdgeListHead != null)
            {
                m_pEdgeListHead.PostInsert(edge);
            }
        }

        public void RemoveFromEdgeListHead(IwEdge edge)
        {
            if (m_pEdgeListHead != null)
            {
                m_pEdgeListHead.Remove(edge);
            }
        }

        public void AddToCEdgeListHead(IwCEdge edge)
        {
            if (m_pCEdgeListHead != null)
            {
                m_pCEdgeListHead.PostInsert(edge);
            }
        }

        public void RemoveFromCEdgeListHead(IwCEdge edge)
        {
            if (m_pCEdgeListHead != null)
            {
                m_pCEdgeListHead.Remove(edge);
            }
        }

        public void AddToVertexListHead(IwVertex vert)
        {
            if (m_pVertexListHead != null)
            {
                m_pVertexListHead.PostInsert(vert);
            }
        }

        public void RemoveFromVertexListHead(IwVertex vert)
        {
            if (m_pVertexListHead != null)
            {
                m_pVertexListHead.Remove(vert);
            }
        }


        /// <summary>
        /// Each head gets this brep as its owner; the heads are not part of the brep's region and
        /// shell structure.
        /// </summary>
        public void SetupAuxillaryListHeads()
        {
            m_pFaceListHead = new IwTopology();
            IwAssert.IsTrue(m_pFaceListHead != null);
            m_pFaceListHead.ListOwner = this;

            m_pEdgeListHead = new IwTopology();
            IwAssert.IsTrue(m_pEdgeListHead != null);
            m_pEdgeListHead.ListOwner = this;

            m_pCFaceListHead = new IwTopology();
            IwAssert.IsTrue(m_pCFaceListHead != null);
            m_pCFaceListHead.ListOwner = this;

            m_pCEdgeListHead = new IwTopology();
            IwAssert.IsTrue(m_pCEdgeListHead != null);
            m_pCEdgeListHead.ListOwner = this;

            m_pVertexListHead = new IwTopology();
            IwAssert.IsTrue(m_pVertexListHead != null);
            m_pVertexListHead.ListOwner = this;
        }

        
        /// <summary>
		/// Initialize the brep, to the infinite void brep state.
		/// </summary>
        public override void Initialize()
		{
            IwAssert.CheckSolidsSharpTimeBomb();

            // Every brep starts with one void region that holds all parentless shells; it is
            // pre-inserted so it comes first in the brep's list.
            m_pInfiniteRegion = new IwRegion();
            m_pInfiniteRegion.IsVoidRegion = true;

            IwAssert.IsTrue(m_pInfiniteRegion != null);

            PreInsert(m_pInfiniteRegion);

			SetupAuxillaryListHeads();

            base.Initialize();
		}


        /// <summary>
        /// Clears the guard at the start of each serialization so GetObjectData writes the brep
        /// exactly once per pass.
        /// </summary>
        [OnSerializing]
        internal void TheDangerousStuff(StreamingContext context)
        {
            m_serialized = false;
        }


        #region ISerializable Members

        void ISerializable.GetObjectData( SerializationInfo info, StreamingContext context ) 
         {
            // A repeat call in the same pass returns without adding values.
            if (m_serialized == true)
            {
                return;
            }

            m_serialized = true;

            int localVersion = IwBrepData.CurrentVersion;

			MemoryStream memStream = new MemoryStream();
			IwDatabaseIO database = new IwDatabaseIO(IwIOType.WriteToDatabase, memStream);
			
            IwBrepData localData = new IwBrepData(false);
            IwTArray<IwAttribute> localAttributeArray = new IwTArray<IwAttribute>();
            localData.FromBrep(this, localAttributeArray);

            Dictionary<IwAObject,int> fixUpTable = new Dictionary<IwAObject,int>();
            localData.WriteToDB(localVersion, localAttributeArray, fixUpTable, database);

            // Attributes are written separately only from data version 49 on, and Decompress reads
            // them under the same version test.
            if (localVersion >= 49)
            {
                IwBrepData.WriteAllAttributesToDB(localAttributeArray, database);
            }

            byte[] compressed = memStream.ToArray();
            info.AddValue("CompressedByteArray", compressed);
			info.AddValue("DataVersion", localVersion);
        }
        #endregion


        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    // I don't know when this gets reset to false during a series of
                    // operations, but we must make sure it's true during destruction, or
                    // else we'll call m_pInfiniteRegion->Remove(this), and inadvertantly remove edges/faces/composites...
                    // This gets HUGEly nasty when we're in the middle of a Boolean operation, and I'm not in the mood to
                    // setup special checks on EditingEnabled -- things really shouldn't be getting called on a Boolean-in-progress
                    EditingEnabled = true;
                    Notify(IwNotifyOperation.DestructionNotification, null, null);
                    _cleanup();
                }
                base.Dispose(disposing);
            }
        }

        public IwTArray<IwBrep> BreakIntoSeparateSolids( )
        {
            IwTArray<IwBrep> breaks = new IwTArray<IwBrep>();            

            // One copy of the whole brep is made per shell of the infinite region, and in each
            // copy every other shell's faces are deleted. This relies on the copy listing its
            // shells in the same order as the source.
            IwTArray<IwShell> shells = InfiniteRegion.GetShells();

            for ( int i = 0; i < shells.Size; i++ )
            {
                IwBrep slicedBrep = new IwBrep(this);                
                breaks.Add(slicedBrep);

                IwTArray<IwShell> innerShells = slicedBrep.InfiniteRegion.GetShells();
                for (int j = 0; j < innerShells.Size; j++)
                {
                    if (j != i)
                    {
                        IwTArray<IwFace> facesInShell = innerShells[j].GetFaces();
                        slicedBrep.DeleteFacesAndSurroundingWireEdgesVertices(facesInShell, true, true);
                    }
                }
            }

            return breaks;
        }


        private void _cleanup( )
        {
            Notify( IwNotifyOperation.DestructionNotification, null, null );
            
            EditingEnabled = true;

            IwTArray<IwFace> allFaces = new IwTArray<IwFace>();
            IwTArray<IwLoop> loops = new IwTArray<IwLoop>();
            GetFaces(allFaces);

            // Uses and their mates are disposed before the face, loop or edge they belong to. All
            // faces and edges are freed before vertices, and all of those before shells and
            // regions.
            for (int i = 0; i < allFaces.Size; i++)
            {
                IwFace currentFace = allFaces[i];

                IwFaceuse faceUp = currentFace.m_pFU;
                IwFaceuse faceDn = faceUp.otherFaceuse;
                currentFace.GetLoops(loops);

                for (int j = 0; j < loops.Size; j++)
                {
                    IwLoop curLoop = loops[j];
                    IwLoopuse loopUp = curLoop.loopuse;
                    IwLoopuse loopDn = loopUp.m_pOtherLoopuse;

                    loopUp.Dispose();
                    loopDn.Dispose();
                    curLoop.Dispose();
                }

                faceUp.Dispose();
                faceDn.Dispose();
                currentFace.Dispose();
            }

            IwTArray<IwCFace> facesComp = new IwTArray<IwCFace>();
            GetCFaces(facesComp);

            for (int i = 0; i < facesComp.Size; i++)
            {
                facesComp[i].Dispose();
            }

            IwTArray<IwEdge> allEdges = new IwTArray<IwEdge>();
            IwTArray<IwEdgeuse> edgeuses = new IwTArray<IwEdgeuse>();
            GetEdges(allEdges);

            for (int i = 0; i < allEdges.Size; i++)
            {
                IwEdge currentEdge = allEdges[i];
                currentEdge.GetEdgeuses(edgeuses);

                for (int j = 0; j < edgeuses.Size; j++)
                {
                    edgeuses[j].Dispose();
                }

                currentEdge.Dispose();
            }

            IwTArray<IwCEdge> edgesComp = new IwTArray<IwCEdge>();
            GetCEdges(edgesComp);

            for (int i = 0; i < edgesComp.Size; i++)
            {
                edgesComp[i].Dispose();
            }

            IwTArray<IwVertex> allVertex = new IwTArray<IwVertex>();
            IwTArray<IwVertexuse> vertexuses = new IwTArray<IwVertexuse>();
            GetVertices(allVertex);

            for (int i = 0; i < allVertex.Size; i++)
            {
                IwVertex currentVert = allVertex[i];
                currentVert.GetVertexuses(vertexuses);

                for (int j = 0; j < vertexuses.Size; j++)
                {
                    vertexuses[j].Dispose();
                }

                currentVert.Dispose();
            }

            IwTArray<IwRegion> regions = new IwTArray<IwRegion>();
            IwTArray<IwShell> shells = new IwTArray<IwShell>();
            GetRegions(regions);
            for (int i = 0; i < regions.Size; i++)
            {
                IwRegion region = regions[i];
                region.GetShells(shells);
                for (int j = 0; j < shells.Size; j++)
                {
                    IwShell shell = shells[j];
                    if (shell.IsVertexShell())
                    {
                        // The vertex shell's head is detached first so disposing the shell does
                        // not also dispose the vertex it points at, which was already freed.
                        shell.ListHead = null;
                    }
                    shell.Dispose();
                }
                region.Dispose();
            }

            _delListsLeaveNodes();
            m_pInfiniteRegion = null;

            if (m_pDeletedSurfaces != null)
            {
                foreach (IwSurface s in m_pDeletedSurfaces)
                {
                    s.Dispose();
                }
                m_pDeletedSurfaces.Dispose();
                m_pDeletedSurfaces = null;
            }
        }


        private void _delListsLeaveNodes()
        {
            // The other four heads are only touched under this one null test, which assumes all
            // five heads are created and freed together, as SetupAuxillaryListHeads does.
            if (m_pFaceListHead != null) 
            {
                // Heads, counts and owners are reset before disposal so disposing a head does not
                // walk into nodes that are still in use.
                m_pFaceListHead.ListHead = null;
                m_pFaceListHead.ListCount = 0;
                m_pCFaceListHead.ListHead = null;
                m_pCFaceListHead.ListCount = 0;
                m_pEdgeListHead.ListHead = null;
                m_pEdgeListHead.ListCount = 0;
                m_pCEdgeListHead.ListHead = null;
                m_pCEdgeListHead.ListCount = 0;
                m_pVertexListHead.ListHead = null;
                m_pVertexListHead.ListCount = 0;
                m_pFaceListHead.ListOwner = null;
                m_pEdgeListHead.ListOwner = null;    
                m_pCFaceListHead.ListOwner = null; 
                m_pCEdgeListHead.ListOwner = null; 
                m_pVertexListHead.ListOwner = null;

                m_pFaceListHead.Dispose();
                m_pEdgeListHead.Dispose();
                m_pCFaceListHead.Dispose();
                m_pCEdgeListHead.Dispose();
                m_pVertexListHead.Dispose();
            }

            m_pFaceListHead = null;
            m_pEdgeListHead = null;
            m_pCFaceListHead = null;
            m_pCEdgeListHead = null;
            m_pVertexListHead = null;
        }


        /// <summary>
        /// The list is created on first use and its surfaces are disposed only in _cleanup.
        /// </summary>
        public void AddDeletedSurface( IwSurface pSurface )
        {
            if (m_pDeletedSurfaces == null)
            {
                m_pDeletedSurfaces = new IwTArray<IwSurface>();
            }

            IwAssert.IsTrue(m_pDeletedSurfaces != null);

            m_pDeletedSurfaces.Add(pSurface);
        }

		
		private double m_dTol = 1.0e-6; // read and write
		
		//     U 'next object' index.
		public int m_lNextPersistentID = 1; // read and write
		
		//     Integer array of all unique id's that have been handed out lately.
		//    Various object creation and editting routines put id's on this list to
		//    make sure all future objects have unique persistent id's set on them
		[NonSerialized]
		protected IwUniqueIdMapper<IwEdge> m_edgeIdMapper;
		[NonSerialized]
		protected IwUniqueIdMapper<IwFace> m_faceIdMapper;
		[NonSerialized]
		protected IwUniqueIdMapper<IwVertex> m_vertexIdMapper;

		
		// Used for incremental selecting traversals.  Call get all surface the first time, 
		//remove faces as you go so you get only unique surfaces.
		[NonSerialized]
		public IwTArray<IwSurface> m_allSurfaces = null;
		
		private static object serializationLock = new object();
		
		private bool m_serialized = false;
		
		private bool			m_bEditingEnabled; // read and write
		
		private bool			m_bMakeComposites; // read and write 
		
		// Infinite void region that will contain all shells that don't have a parent
		internal IwRegion		m_pInfiniteRegion; // read and write 
		
		// Pointers to topology lists for our use only, they are not attached to the
		//     BREP!!!
		internal IwTopology	m_pFaceListHead; // read and write
		internal IwTopology	m_pEdgeListHead; // read and write
		internal IwTopology	m_pCFaceListHead; // read and write
		internal IwTopology	m_pCEdgeListHead; // read and write
		internal IwTopology	m_pVertexListHead; // read and write
		
		private IwTArray<IwSurface>	m_pDeletedSurfaces; // read and write 
		
		private IwTArray<IwCurve>	m_pDeletedCurves;
	}
}
