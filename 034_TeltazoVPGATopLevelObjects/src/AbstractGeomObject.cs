using Teltazo.VPGASubObjectCommands;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGAGraphics;
using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Modelling;
using Teltazo.SolidsSharp.Brep;

namespace Teltazo.VPGATopLevelObjects
{
	[Serializable]
	public abstract class AbstractGeomObject : GraphicObject, IUIEventReceiver
	{
		
		[NonSerialized]
		IwVector3d			m_rotationCenter = IwVector3d.Zero;
		
		[NonSerialized]
		bool				m_useRotationCenter = false;

		Dictionary<int, string> m_BoundaryToNameMap;


		[NonSerialized]
		Dictionary<MeshTypes, MeshCollection> m_meshCollections = new Dictionary<MeshTypes, MeshCollection>();

		
		bool m_usePaintSelection = false;

		public AbstractGeomObject( Node owner ) : base( owner ) { }
		
		public AbstractGeomObject( AbstractGeomObject source, CopyConstructorFlags flags ) : base( source, flags )
		{
		}

		[System.Runtime.Serialization.OnDeserializing]
		private void OnDeserializingInit(System.Runtime.Serialization.StreamingContext sc)
		{
			// The map is serialized, but it is nulled before deserialization so the lazy getter
			// recreates it when the stream holds none.
			m_BoundaryToNameMap = null;
		}

		#region Propertytarium

		public AbstractExecutive AbsExecutive
		{
			get;
			set;
		}


		protected void InvalidateSubObjsUnderCursor()
		{
			foreach( IIdentifiable ident in SubObjectsUnderCursor )
			{
				if( ident != null )
					AbsExecutive.IdsToUpdate.Add( ident.UniqueId );
			}
		}

		
		[NonSerialized]
		protected CommandModeManager  m_commandModeManager = null;
		
		public CommandModeManager CommandModeManager
		{
			get
			{
				if( m_commandModeManager == null )
					m_commandModeManager = new CommandModeManager( this );
				return m_commandModeManager;
			}
		}

		#endregion

		
		[NonSerialized]
		IwTArray<IIdentifiable> m_subObjectsUnderCursor = null;
		public	IwTArray<IIdentifiable> SubObjectsUnderCursor 
		{
			get
			{
				if (m_subObjectsUnderCursor == null)
					m_subObjectsUnderCursor = new IwTArray<IIdentifiable>();
				return m_subObjectsUnderCursor;
			}
			set { m_subObjectsUnderCursor = value; }
		}

		[NonSerialized]
		IwTArray<SelectionHit> m_subObjectsUnderCursorHits = null;

		public	IwTArray<SelectionHit> SubObjectsUnderCursorHits 
		{
			get
			{
				if (m_subObjectsUnderCursorHits == null)
					m_subObjectsUnderCursorHits = new IwTArray<SelectionHit>();
				return m_subObjectsUnderCursorHits;
			}
			set { m_subObjectsUnderCursorHits = value; }
		}


		[NonSerialized]
		IwTArray<int> m_subObjectsUnderCursorPerHit = null;
		public	IwTArray<int> SubObjectsUnderCursorPerHit 
		{
			get
			{
				if (m_subObjectsUnderCursorPerHit == null)
					m_subObjectsUnderCursorPerHit = new IwTArray<int>();
				return m_subObjectsUnderCursorPerHit;
			}
			set { m_subObjectsUnderCursorPerHit = value; }
		}

		public IwVector3d RotationCenter
		{
			get{ return m_rotationCenter;}
			set{ m_rotationCenter = value;}
		}

		public bool UseRotationCenter
		{
			set { m_useRotationCenter = value; }
			get { return m_useRotationCenter; }
		}


		public Dictionary<int, string> boundaryToNameMap
		{
			get
			{
				if (m_BoundaryToNameMap == null)
					m_BoundaryToNameMap = new Dictionary<int, string>();
				return m_BoundaryToNameMap;
			}
		}

		public bool			UsePaintSelection
		{
			set{ m_usePaintSelection = value; }
			get{ return m_usePaintSelection; }
		}


		protected override void Dispose( bool disposing )
		{
			
			if( !disposed )
			{
				// Dispose any unmanaged resources
				if( disposing )
				{
					// dispose of all sub-objects
					if( AbsExecutive != null )
					{
						// AbsExecutive is disposed first and nulled, so Invalidate, Validate and
						// IsValid become no-ops or return false for the rest of disposal.
						AbsExecutive.Dispose();
						AbsExecutive = null;
					}

					if(m_subObjectsUnderCursor != null)
					{
						m_subObjectsUnderCursor.Dispose();	
						m_subObjectsUnderCursor = null;
					}

					if( m_subObjectsUnderCursorHits != null )
					{
						m_subObjectsUnderCursorHits.Dispose();
						m_subObjectsUnderCursorHits = null;
					}

					if( m_subObjectsUnderCursorPerHit != null )
					{
						m_subObjectsUnderCursorPerHit.Dispose();
						m_subObjectsUnderCursorPerHit = null;
					}				

					if( m_commandModeManager != null )
					{
						m_commandModeManager.Dispose();
						m_commandModeManager = null;
					}	

					if( m_meshCollections != null )
					{
						foreach( KeyValuePair<MeshTypes, MeshCollection> kvp in m_meshCollections )
						{
							// Shaded mesh caches are expected to have been disposed already,
							// through GraphicCache in base disposal order, before the collections
							// are released.
							System.Diagnostics.Debug.Assert( kvp.Value.ShadedMeshGCM == null || kvp.Value.ShadedMeshGCM.IsDisposed );
							kvp.Value.Dispose();
						}
						m_meshCollections = null;
					}


				}
				base.Dispose( disposing );
			}
		}

		public override void Invalidate( ValidationTypes flagsToInvalidate )
		{
			if( AbsExecutive != null )
				AbsExecutive.Invalidate( flagsToInvalidate );
		}

		public override void Validate( ValidationTypes flagsToValidate )
		{
			if( AbsExecutive != null )
				AbsExecutive.Validate( flagsToValidate );
		}

		public override bool IsValid( ValidationTypes flagsToTest )
		{
			if (AbsExecutive != null)
				return AbsExecutive.IsValid(flagsToTest);

			// With no executive, the object always reports invalid, whatever the flags.
			return false;
		}
		
		public void SetConstraintBrep( IwBrep newConstraintBrep )
		{
			// Requires a non-null AbsExecutive. The constraint brep is stored before new topology
			// IDs are assigned to it, and only then is the display object built from it.
			AbsExecutive.SetConstraintBrep( newConstraintBrep );

			if( AbsExecutive.ConstraintBrep != null )
				AbsExecutive.ConstraintBrep.IDMappersAssignIDsToNewTopology();

			var ao		= this;
			var absExec = ao.AbsExecutive;


			// A null brep tears down the display object, so passing null first and then the new
			// brep, as UpdateConstraintBrep does, forces a fresh VPGABrepObject instead of
			// updating the existing one.
			if( absExec.ConstraintBrep == null )
			{
				if( ao.ConstraintGeometry != null )
				{
					ao.ConstraintGeometry.Dispose();
					ao.ConstraintGeometry = null;
				}
			}
			else
			{
				if( ao.ConstraintGeometry == null )
				{
					var brepObject  = new VPGABrepObject( Global.OpenContext.GraphicObjContainer, absExec.ConstraintBrep );
					//Maintain the Color of Editing Brep
                    brepObject.ObjectColor = Global.PlatformSettings.BrepDefaultColor;
					// The edges and vertices are unhidden before the surface display type is set,
					// and only the faces are hidden afterwards. Keep this order if the setters
					// have side effects.
					brepObject.AngleToleranceDeg = 1;
					brepObject.CurveAngleToleranceDeg = 1;
					brepObject.HideFaces = false;
					brepObject.HideEdges = false;
					brepObject.HideVertices = false;

					brepObject.SurfaceInfoDisplay = SurfaceInfoDisplayType.SurfaceDistanceHatch;
					brepObject.HideFaces = true;
					ao.ConstraintGeometry = brepObject;

					//We don't want to show the constraint geometry in the tree view.
					brepObject.RemoveFromGraph();
				}
				else
				{
					VPGABrepObject cg = ao.ConstraintGeometry;
					cg.Brep = absExec.ConstraintBrep;

					cg.Invalidate( ValidationTypes.Brep	//this causes things like boundary GCMs and data to be rebuilt.
						| ValidationTypes.StitchedBndry			// Not sure which of these is necessary in a partial invalidate, so it's efficient and safe to do all.
						| ValidationTypes.BoundaryGCM
						| ValidationTypes.EdgeMeshGCM
						| ValidationTypes.FacesGCM
					);				

					// The world-coordinate flag is invalidated in a separate call, apart from the
					// geometry flags above.
					cg.Invalidate( ValidationTypes.Object4x4WorldCoord);
				}

			}
			

			ao.Invalidate(   ValidationTypes.Brep	//this causes things like boundary GCMs and data to be rebuilt.
							| ValidationTypes.StitchedBndry			// Not sure which of these is necessary in a partial invalidate, so it's efficient and safe to do all.
							| ValidationTypes.BoundaryGCM
							| ValidationTypes.EdgeMeshGCM
							| ValidationTypes.FacesGCM
			);
			
		}

		public void UpdateConstraintBrep()
		{
			IwBrep symBrep			= null;

			// With no inputs, the existing constraint brep is left unchanged rather than cleared.
			if (Inputs == null)
				return;

			foreach( Node inputNode in Inputs )
			{
				if( inputNode is VPGABrepObject )
				{
					var inputBrepObj= inputNode as VPGABrepObject;

					// Each input brep is copied, then moved by its own placement without scale,
					// then by this node's inverse placement without scale. The original scales are
					// passed separately, so scale is applied once rather than compounded through
					// the matrices.
					IwAxis2Placement scaleWorld			= NodePlacement.Invert();
					IwAxis2Placement world				= inputBrepObj.NodePlacement;

					// The input brep is copied so the transforms and merges below never alter the
					// input object's own geometry.
					IwBrep copyOfbrep = new IwBrep( inputBrepObj.Brep );
					copyOfbrep.RemoveTopologicalEdgesAndVertices( false );

					// Remember and remove scale from matrices
					IwVector3d origLocalScale			= world.Scale;
					world.Scale							= new IwVector3d(1,1,1);
					copyOfbrep.Transform(world, origLocalScale);

					IwVector3d origWorldScale			= scaleWorld.Scale;
					scaleWorld.Scale					= new IwVector3d(1,1,1);
					copyOfbrep.Transform(scaleWorld, new IwVector3d(1,1,1));

					// If the object is in initial placement, this transformation was 
					// for Z up to Y up mapping. Throw it and restore the original
					copyOfbrep.Transform( new IwAxis2Placement( false ), origWorldScale );




					// Add it to the master brep
					if( symBrep == null )
						symBrep = copyOfbrep;
					else
						symBrep.MergeBrep( copyOfbrep,  IwMergeOperationType.Union, 0, true );
				}

			}


			SetConstraintBrep(null);
			SetConstraintBrep( symBrep );
		}

		#region  Selection Related
		public virtual IwTArray<IIdentifiable> GetObjectsWithinRadius(IIdentifiable subObject, IwVector3d centerPoint, IwVector3d viewVector, double radius, bool onlyIfCompletelyInside = true) 
		{
			return new IwTArray<IIdentifiable>();
		}




		public void SetSubObjectUnderCursorWithRadius(IIdentifiable subObject, IwVector3d centerPoint, IwVector3d viewVector, double radius, bool onlyIfCompletelyInside = true)
		{
			// Let the node know that these regions probably need to be UIUpdated.
			InvalidateSubObjsUnderCursor();

			SubObjectsUnderCursor.ReSet();
			// The temporary array is disposed after its contents have been appended into
			// SubObjectsUnderCursor. The hit arrays are not reset here, so they may no longer
			// match the new parts.
			using (IwTArray<IIdentifiable> facesWithinRadius = GetObjectsWithinRadius(subObject, centerPoint, viewVector, radius, onlyIfCompletelyInside) )
			{
				SubObjectsUnderCursor.Append(facesWithinRadius);

				// Let the node know that these regions probably need to be UIUpdated.
				InvalidateSubObjsUnderCursor();

				Invalidate( (ValidationTypes) ValidationTypes.GraphicCache );
			}
		}


		public virtual void SetSubObjectUnderCursor(IIdentifiable subObject, SelectionHit? hit)
		{
			// Let the node know that these regions probably need to be UIUpdated.
			InvalidateSubObjsUnderCursor();

			SubObjectsUnderCursor.ReSet();
			SubObjectsUnderCursorHits.ReSet();
			SubObjectsUnderCursorPerHit.ReSet();
			// A null subObject is still added. InvalidateSubObjsUnderCursor skips nulls, but the
			// getters below do not.
			SubObjectsUnderCursor.Add(subObject);

			if (hit.HasValue)
			{
				SubObjectsUnderCursorHits.Add(hit.Value);
				SubObjectsUnderCursorPerHit.Add(1);
			}

			// Let the node know that these regions probably need to be UIUpdated.
			InvalidateSubObjsUnderCursor();

			Invalidate( (ValidationTypes) ValidationTypes.GraphicCache );
		}

		public void SetSubObjecstUnderCursor(IwTArray<IIdentifiable> subObjects, SelectionHit? hit)
		{
			// Let the node know that these regions probably need to be UIUpdated.
			InvalidateSubObjsUnderCursor();

			SubObjectsUnderCursor.ReSet();
			SubObjectsUnderCursorHits.ReSet();
			SubObjectsUnderCursorPerHit.ReSet();

			SubObjectsUnderCursor.Append(subObjects);

			if (hit.HasValue)
			{
				SubObjectsUnderCursorHits.Add(hit.Value);
				// One hit is recorded for the whole group, and PerHit stores how many parts it
				// covers. For example, 3 faces give Hits = [hit] and PerHit = [3].
				SubObjectsUnderCursorPerHit.Add(subObjects.Size);
			}

			// Let the node know that these regions probably need to be UIUpdated.
			InvalidateSubObjsUnderCursor();

			Invalidate( (ValidationTypes) ValidationTypes.GraphicCache );

		}

		public void ClearSubObjectsUnderCursor()
		{
			// Let the node know that these regions probably need to be UIUpdated.
			InvalidateSubObjsUnderCursor();

			SubObjectsUnderCursor.ReSet();
			SubObjectsUnderCursorHits.ReSet();
			SubObjectsUnderCursorPerHit.ReSet();

			Invalidate((ValidationTypes)ValidationTypes.GraphicCache );
		}

		public bool HaveSubObjectsUnderCursor()
		{
			if (SubObjectsUnderCursor.Size > 0)
				return true;
			else
				return false;
		}


		/// <summary>
		/// Gets the objects under the cursor, or null if the array would be empty.
		/// </summary>
		/// <returns></returns>
		public IwTArray<IIdentifiable> GetSubObjectsUnderCursor()
		{
			if (SubObjectsUnderCursor.Size == 0)
				return null;

			IwTArray<IIdentifiable> newUnderCursorArray = new IwTArray<IIdentifiable>();
			foreach (IIdentifiable underCursor in SubObjectsUnderCursor)
				newUnderCursorArray.Add(underCursor);

			// If we fail to add anything, at least make sure it is null 
			// instead of an empty array, because we don't care to differentiate and
			// this simplifies code higher up.

			if (newUnderCursorArray.Size == 0)
				return null;

			return newUnderCursorArray;
		}

		/// <summary>
		/// Returns the transform of the first sub object hit.  If there is no hit,
		/// assume we clicked on the background and instead return an identity transform.
		/// </summary>
		/// <returns></returns>
		public IwAxis2Placement GetFirstSubobjectTransform()
		{
			if( SubObjectsUnderCursorHits.Size > 0 )
				return SubObjectsUnderCursorHits[0].placement;

			return new IwAxis2Placement( false );	//return an identity transform because we clicked out of bounds.
		}


		/// <summary>
		/// Returns a list of sub objects under the cursor of the given type.  Will return null if the list would be empty.
		/// </summary>
		/// <param name="objectType"></param>
		/// <returns></returns>
		public IwTArray<IIdentifiable> GetSubObjectsUnderCursor(System.Type objectType)
		{
			if (SubObjectsUnderCursor.Size == 0)
				return null;

			IwTArray<IIdentifiable> newUnderCursorArray = new IwTArray<IIdentifiable>();
			foreach (IIdentifiable underCursor in SubObjectsUnderCursor)
				if (underCursor.GetType() == objectType)
					newUnderCursorArray.Add(underCursor);

			if (newUnderCursorArray.Size == 0)
				return null;

			return newUnderCursorArray;
		}


		/// <summary>
		/// Returns a set of ids of the sub objects under the cursor of the given type.  Will return null if there is nothing under the cursor.
		/// </summary>
		/// <param name="objectType"></param>
		/// <returns></returns>
		public HashSet<int> GetSubObjectIdsUnderCursor(System.Type objectType)
		{
			// Unlike the other getters, this returns an empty set, not null, when nothing under
			// the cursor matches the type.
			if (SubObjectsUnderCursor.Size == 0)
				return null;

			var newUnderCursorArray = new HashSet<int>();
			foreach (IIdentifiable underCursor in SubObjectsUnderCursor)
				if (underCursor.GetType() == objectType)
					newUnderCursorArray.Add(underCursor.UniqueId);

			return newUnderCursorArray;
		}

		/// <summary>
		/// Gets the ids of the objects under the cursor, or null if the array would be empty.
		/// </summary>
		/// <returns></returns>
		public IwTArray<int> GetSubObjectIdsUnderCursor()
		{
			if (SubObjectsUnderCursor.Size == 0)
				return null;

			IwTArray<int> newUnderCursorArray = new IwTArray<int>();
			foreach (IIdentifiable underCursor in SubObjectsUnderCursor)
				newUnderCursorArray.Add(underCursor.UniqueId);



			return newUnderCursorArray;
		}


		public MeshCollection GetMeshCollection( MeshTypes meshType )
		{
			// Throws if called after Dispose, because the dictionary is set to null there. It is
			// rebuilt only by InitializeComponent.
			if( m_meshCollections.ContainsKey( meshType ) )
				return m_meshCollections[ meshType ];

			return null;
		}

		
		public void ClearAllGraphicsCaches()
		{

			//Clear caches, much faster if we clear them all at once.
			if( ReferenceGeometry != null && (ReferenceGeometry as VPGAMeshObject) != null )
			{
				(ReferenceGeometry as VPGAMeshObject).ClearAllGraphicsCaches();
			}
			if( ConstraintGeometry != null && (ConstraintGeometry as VPGABrepObject) != null )
			{
				(ConstraintGeometry as VPGABrepObject).ClearAllGraphicsCaches();
			}
			if( m_meshCollections != null )
			{
				foreach( KeyValuePair<MeshTypes, MeshCollection> kvp in m_meshCollections )
				{
					kvp.Value.Dispose();
				}
				m_meshCollections.Clear();
			}

			if( GraphicCache != null )
				GraphicCache.Dispose();
			GraphicCache = null;
		}

		public int GetNumberMeshCollections()
		{
			return m_meshCollections.Count;
		}

		public void ClearMeshCollection( MeshTypes meshType )
		{
			MeshCollection curMC		= GetMeshCollection( meshType );

			if( curMC != null )
			{
				// The entry is removed and its caches are detached from GraphicCache before the
				// collection is disposed, so no disposed cache remains in the draw list. This
				// assumes GraphicCache is non-null whenever a collection exists.
				m_meshCollections.Remove( meshType );

				if( curMC.ShadedMeshGCM != null )
					GraphicCache.MeshCaches.RemoveElement( curMC.ShadedMeshGCM );
				if( curMC.ScreenMeshPointGCM != null )
					GraphicCache.MeshCaches.RemoveElement( curMC.ScreenMeshPointGCM );
				if ( curMC.ScreenMeshEdgeGCM != null )
					GraphicCache.MeshCaches.RemoveElement( curMC.ScreenMeshEdgeGCM );
				if ( curMC.AuxScreenMeshEdgeGCM != null )
					GraphicCache.MeshCaches.RemoveElement( curMC.AuxScreenMeshEdgeGCM );
				if ( curMC.AuxShadedMeshGCM != null )
					GraphicCache.MeshCaches.RemoveElement( curMC.AuxShadedMeshGCM );

				curMC.Dispose();
			}
		}
		


		public void AssignMeshCollection( MeshTypes meshType, AbsShadedGraphicsCacheMesh shadedMesh, AbsScreenSpaceEdgeGCM screenEdgeMesh, AbsScreenSpacePointGCM screenPointMesh, AbsScreenSpaceEdgeGCM optAuxScreenMeshEdgeGCM, AbsShadedGraphicsCacheMesh optAuxShadedMeshGCM )
		{
			MeshCollection newCollection = new MeshCollection( meshType );

			newCollection.ShadedMeshGCM = shadedMesh;
			newCollection.ScreenMeshPointGCM = screenPointMesh;
			newCollection.ScreenMeshEdgeGCM = screenEdgeMesh;
			
		
			newCollection.AuxScreenMeshEdgeGCM = optAuxScreenMeshEdgeGCM;
			newCollection.AuxShadedMeshGCM = optAuxShadedMeshGCM;
			


			AssignMeshCollection( meshType, newCollection );
		}


		public void AssignMeshCollection( MeshTypes meshType, MeshCollection newCollection)
		{
			// The graphics cache is created lazily because ClearAllGraphicsCaches disposes it and
			// sets it to null.
			if (GraphicCache == null)
				GraphicCache = new GraphicsCache();

			MeshCollection curMC		= GetMeshCollection( meshType );

			bool mustAdd = true;

			// If the new collection reuses the same cache object, that cache stays in MeshCaches
			// and is detached from the old collection by nulling the field. The old collection's
			// Dispose and ClearMeshCollection below then can neither dispose it nor remove it from
			// GraphicCache.
			if( curMC != null && curMC.ShadedMeshGCM == newCollection.ShadedMeshGCM )
			{
				mustAdd = false;
				curMC.ShadedMeshGCM = null;
			}
			else if( curMC != null && curMC.ShadedMeshGCM != null )
			{
				// A different cache replaces the old one, so the old one is removed from the
				// graphics cache and disposed before its successor is added.
				GraphicCache.MeshCaches.RemoveElement( curMC.ShadedMeshGCM );
				curMC.ShadedMeshGCM.Dispose();
				curMC.ShadedMeshGCM = null;
			}
			if( mustAdd && newCollection.ShadedMeshGCM != null )
				GraphicCache.MeshCaches.Add( newCollection.ShadedMeshGCM );


			mustAdd = true;

			if( curMC != null && curMC.ScreenMeshPointGCM == newCollection.ScreenMeshPointGCM )
			{
				mustAdd = false;
				curMC.ScreenMeshPointGCM = null;
			}
			else if( curMC != null && curMC.ScreenMeshPointGCM != null )
			{
				GraphicCache.MeshCaches.RemoveElement( curMC.ScreenMeshPointGCM );
				curMC.ScreenMeshPointGCM.Dispose();
				curMC.ScreenMeshPointGCM = null;
			}
			if( mustAdd && newCollection.ScreenMeshPointGCM != null )
				GraphicCache.MeshCaches.Add( newCollection.ScreenMeshPointGCM );



			mustAdd = true;

			if( curMC != null && curMC.ScreenMeshEdgeGCM == newCollection.ScreenMeshEdgeGCM )
			{
				mustAdd = false;
				curMC.ScreenMeshEdgeGCM = null;
			}
			else if( curMC != null && curMC.ScreenMeshEdgeGCM != null )
			{
				GraphicCache.MeshCaches.RemoveElement( curMC.ScreenMeshEdgeGCM );
				curMC.ScreenMeshEdgeGCM.Dispose();
				curMC.ScreenMeshEdgeGCM = null;
			}
			if( mustAdd && newCollection.ScreenMeshEdgeGCM != null )
				GraphicCache.MeshCaches.Add( newCollection.ScreenMeshEdgeGCM );


			mustAdd = true;

			if( curMC != null && curMC.AuxScreenMeshEdgeGCM == newCollection.AuxScreenMeshEdgeGCM )
			{
				mustAdd = false;
				curMC.AuxScreenMeshEdgeGCM = null;
			}
			else if( curMC != null && curMC.AuxScreenMeshEdgeGCM != null )
			{
				GraphicCache.MeshCaches.RemoveElement( curMC.AuxScreenMeshEdgeGCM );
				curMC.AuxScreenMeshEdgeGCM.Dispose();
				curMC.AuxScreenMeshEdgeGCM = null;
			}
			if( mustAdd && newCollection.AuxScreenMeshEdgeGCM != null )
				GraphicCache.MeshCaches.Add( newCollection.AuxScreenMeshEdgeGCM );
			

			mustAdd = true;

			if( curMC != null && curMC.AuxShadedMeshGCM == newCollection.AuxShadedMeshGCM )
			{
				mustAdd = false;
				curMC.AuxShadedMeshGCM = null;
			}
			else if( curMC != null && curMC.AuxShadedMeshGCM != null )
			{
				GraphicCache.MeshCaches.RemoveElement( curMC.AuxShadedMeshGCM );
				curMC.AuxShadedMeshGCM.Dispose();
				curMC.AuxShadedMeshGCM = null;
			}
			if( mustAdd && newCollection.AuxShadedMeshGCM != null )
				GraphicCache.MeshCaches.Add( newCollection.AuxShadedMeshGCM );




			//Okay, this is really more about maintaining visibility state.  Essentially, visibility
			//for a mesh can only be controlled at the time that the mesh is constructed, so at this
			//time we'll just get the "current" states of the current mesh visibility system for the
			//given mesh type.  Also, importantly, the wire frame and point meshes should show up as
			//"invisible" if the shaded mesh is invisible.  They inherit their visibility from the 
			//shaded mesh.  That means that the default state of the point and wireframe meshes should
			//be derived from the shaded mesh.
			//
			//If we don't have the mesh collections, our "Visible" getter and setters will get confused, and errors will occur.
			if (newCollection.ShadedMeshGCM != null)
				newCollection.ShadedMeshGCM.Visible = IsMeshVisible(meshType);

			if (newCollection.ScreenMeshEdgeGCM != null)
				newCollection.ScreenMeshEdgeGCM.Visible = IsWireframeMeshVisible(meshType);

			if (newCollection.ScreenMeshPointGCM != null)
				newCollection.ScreenMeshPointGCM.Visible = IsPointMeshVisible(meshType);

			if (newCollection.AuxScreenMeshEdgeGCM != null)
				newCollection.AuxScreenMeshEdgeGCM.Visible = IsWireframeMeshVisible(meshType);

			// Every old cache was already nulled or released above, so clearing the old collection
			// here only drops the dictionary entry and disposes the emptied collection. This must
			// happen before Add, which throws on a duplicate key.
			ClearMeshCollection( meshType );

			m_meshCollections.Add( meshType, newCollection );

			//Assign visual attributes.
			SetScreenSpaceEdgeMeshAttributes( meshType );
			SetScreenSpaceVertexMeshAttributes( meshType );
		}

        #endregion

        public IwSnappingParameters SnappingParameters { get; set; }

        public override SymmetryDescription GetSymmetryDescription()
        {
            return AbsExecutive.GetSymmetryDescription();
        }
        #region Commands

        public virtual void Undo()
        {
            this.AbsExecutive.Undo(CommandStack.StackChangeType.UndoValState);

            //We need this special command mode for subobject selection.
            //The Last Command will always be a generic NoHistoryCommand for selection, so
            //we'll check to see if there are other commands on the stack besides the NoHistoryCommands.
            if (this.AbsExecutive.CommandStack.LastCommand != null && !(this.CommandModeManager.CurrentCommandMode is VPGASubObjectSelectionCmdMode))
            {
					
                this.CommandModeManager.PopCommandMode( false );

                if( this.CommandModeManager.CurrentCommandMode != null )
                    this.CommandModeManager.CurrentCommandMode.RestartMode();
            }
            else if( this.CommandModeManager.CurrentCommandMode != null )
                this.CommandModeManager.CurrentCommandMode.RestartMode();
				
            Invalidate( (ValidationTypes) ValidationTypes.GraphicCache | ValidationTypes.StitchedBndry | ValidationTypes.Object4x4WorldCoord | ValidationTypes.ObjectUpToDate );
				
            GlobalFramework.UICallback.RepaintMainWindow();			    
        }

        public virtual void Redo()
        {
            this.AbsExecutive.Redo(CommandStack.StackChangeType.RedoValState);
            // Unlike Undo, this assumes a current command mode always exists.
            this.CommandModeManager.CurrentCommandMode.RestartMode();

				
            Invalidate( (ValidationTypes) ValidationTypes.GraphicCache | ValidationTypes.StitchedBndry | ValidationTypes.Object4x4WorldCoord | ValidationTypes.ObjectUpToDate );
            Global.RepaintAllViews();
            GlobalFramework.UICallback.RepaintMainWindow();
        }
        public delegate void UpdateGraphicsCallback();
        public static UpdateGraphicsCallback UpdateGraphicsEvent = null;

        #endregion

        public virtual void UIEventHandler(Object sender, EventArgs e)
        {
            this.Invalidate( ValidationTypes.GraphicCache |	ValidationTypes.BackingData 	| ValidationTypes.Object4x4WorldCoord | ValidationTypes.ObjectUpToDate | ValidationTypes.BoundingBox );
            this.UpdateNode();
            Global.RepaintAllViews();
        }

        #region IOManagement
        public override void InitializeComponent()
        {
            base.InitializeComponent();

			
            m_meshCollections = new Dictionary<MeshTypes, MeshCollection>();
            this.Invalidate( ValidationTypes.GraphicCache 	| ValidationTypes.BackingData 	| ValidationTypes.Object4x4WorldCoord | ValidationTypes.ObjectUpToDate  | ValidationTypes.BoundingBox );
        }

        [System.Runtime.Serialization.OnDeserialized]
        void OnDeserialized(System.Runtime.Serialization.StreamingContext context)
        {
            this.InitializeComponent();
        }

        #endregion

        /// <summary>
		/// Shaded meshes (things like faces) might have their visibility set differently
		/// depending on context like "face" or "vertex" or whatever.  This function is
		/// for controlling the visibility of the *shaded meshes* of different mesh types.
		/// </summary>
		/// <param name="meshType"></param>
		/// <returns></returns>
		public virtual bool IsMeshVisible(MeshTypes meshType)
		{
			return true;
		}

		/// <summary>
		/// Wireframe meshes (things like edge) might have their visibility specified differently.
		/// This function is for controlling the visibility of the point meshes (ie the mesh with 
		/// the verts of the faces) of different mesh types.
		/// </summary>
		/// <param name="meshType"></param>
		/// <returns></returns>
		public virtual bool IsPointMeshVisible(MeshTypes meshType)
		{
			return true;
		}


		/// <summary>
		/// Wireframe meshes (things like edge) might have their visibility specified differently.
		/// This function is for controlling the visibility of the wireframe meshes of different mesh types.
		/// </summary>
		/// <param name="meshType"></param>
		/// <returns></returns>
		public virtual bool IsWireframeMeshVisible(MeshTypes meshType)
		{
			return true;
		}

		protected void RemoveHighlights(MeshTypes meshType)
		{
			MeshCollection meshCaches = GetMeshCollection( meshType );

			if( meshCaches == null )
				return;

			// Assumes all three caches exist whenever a collection is registered, since
			// AssignMeshCollection allows any of them to be null.
			meshCaches.ShadedMeshGCM.RemoveHighlights(false);
			meshCaches.ScreenMeshEdgeGCM.RemoveHighlights(false);
			meshCaches.ScreenMeshPointGCM.RemoveHighlights(false);

		}

		public virtual void SetScreenSpaceEdgeMeshAttributes( MeshTypes meshType )
		{
			IwAssert.Fails();
		}

		public virtual void SetScreenSpaceVertexMeshAttributes( MeshTypes meshType )
		{
			IwAssert.Fails();
		}

		private void SetShadedMeshAttributes( MeshTypes meshType )
		{
			MeshCollection meshCaches = GetMeshCollection( meshType );

			if( meshCaches == null )
				return;

			AbstractTopologySelection selection = AbsExecutive.CurrentSelection;

			IEnumerable<int> selectedMeshTri	= Enumerable.Empty<int>();
			if( selection is	PolyFaceSelection )
				selectedMeshTri = selection.GetSelectedIds().SelectMany( (controlID) => meshCaches.ShadedMeshGCM.GetMeshFaces( controlID ), (int controlID, int meshTriID) => meshTriID );


			IEnumerable<int> subObjsUnderCursorMeshTri = Enumerable.Empty<int>();	//will keep it empty if this command isn't highlighting anything.

			//this is the cursor.  highlight all the meshes under the cursor.
			IwTArray<IIdentifiable> cursor = GetSubObjectsUnderCursor( typeof( IIdentifiable ) );
			if( cursor != null )
			{

				IwTArray<int> facesUnderCursor = new IwTArray<int>();
				foreach( IIdentifiable underCursor in cursor )
				{
					if( underCursor is IwPolyFace )
						facesUnderCursor.Add( underCursor.UniqueId );
				}
			}

			if( Global.ObjectUnderMouse == this )
			{
				IEnumerable<int> allMeshIds = meshCaches.ShadedMeshGCM.Mapper.GetAllMeshIds();
			}
		}

		#region Selection Management

		public override void Edit( EditOptionsFlags options = EditOptionsFlags.None )
		{
			Invalidate( (ValidationTypes) ValidationTypes.GraphicCache );
			
			//Disable selection, as the current object will act as an objectContainer.
			this.SelectionOff();
			VPGACommandModeDistributor vpgaCmdModeDist = new VPGACommandModeDistributor( this );
			GlobalFramework.UICallback.SetEditingObject( this );
			//BrepEditCommandMode object editor replaces the current command mode.
			Global.CommandModeController.PushCommandMode(vpgaCmdModeDist);
			Global.RepaintAllViews();
		}

		/// <summary>
		/// Turn on the object's selection state.  This means that the object will react
		/// to mouse picking, and will be drawn in the selection color.
		/// </summary>
		public override void SelectionOn(SelectAction action)
		{
			base.SelectionOn(action);
			if (!Global.OpenContext.ObjectExec.SelectCallbackAddObjectUIUPdateDisabled)
				PrintWindowStatus();
		}

		/// <summary>
		/// Turn off the object's selection state.  This means that the object will
		/// not react to mouse picking, and will not be drawn in the selection color.
		/// </summary>
		public override void SelectionOff()
		{
			// Pop the current command mode if it exists.
			VPGACommandModeDistributor vpgaCmdModeDist = Global.CommandModeController.CurrentCommandMode as VPGACommandModeDistributor;
			if( vpgaCmdModeDist != null )
				Global.CommandModeController.PopCommandMode( true );
			
			GlobalFramework.UICallback.SetEditingObject( null );
			base.SelectionOff();
			GlobalFramework.UICallback.SetRibbonWindowStatus( "Nothing Selected" );
		}


		/// <summary>
		/// This function is not intended for use by clients.  It is VPGA internal.
		/// It exists because I need an easy way in the generic code to determine which objects will be checked for picking.
		/// All interactive meshes, point and wf based should be overridden here.
		/// </summary>
		/// <param name="staticEdgeGCM"></param>
		/// <param name="staticPointGCM"></param>
		/// <param name="staticGcmToPick"></param>
		/// <param name="dynamicEdgeGCM"></param>
		/// <param name="dynamicPointGCM"></param>
		/// <param name="dynamicGcmToPick"></param>
		/// <returns></returns>
		public virtual bool GetCachesToPick(out AbsScreenSpaceEdgeGCM staticEdgeGCM, out AbsScreenSpacePointGCM staticPointGCM, 
			out AbsShadedGraphicsCacheMesh staticGcmToPick, out AbsScreenSpaceEdgeGCM dynamicEdgeGCM, 
			out AbsScreenSpacePointGCM dynamicPointGCM, out AbsShadedGraphicsCacheMesh dynamicGcmToPick)
		{

			staticEdgeGCM = null;
			staticPointGCM = null;
			staticGcmToPick = null;
			dynamicEdgeGCM = null;
			dynamicPointGCM = null;
			dynamicGcmToPick = null;
			return false;
		}


		/// <summary>
		/// Mouse pick object with exclusive selection mode, x and y provided in
		/// client-area coordinates.
		/// </summary>
		/// <param name="subObjFilter">Exclusion filter for Face, Edge and Vertex selection</param>
		/// <returns>true upon successful picking, false otherwise.</returns>
		public override bool Pick( IwSubObjectFilterType subObjFilter, int x, int y)
		{
			// Hits already collected by earlier picks are saved here and appended back in the
			// finally block, so this pick adds at most one hit to the global list and never loses
			// hits from other objects, even on an early return or exception.
			IwTArray<SelectionHit>				savedHits		= Global.GetSortedSelectionHits();

			try
			{

				Global.SetCurrentWorldTransform( WorldTransformMatrix );

				// The "IfUnseen" flags are true only for a hidden category when the filter is not
				// All. A true flag skips picking that category entirely, so hidden parts are still
				// pickable under the All filter.
				bool pickFacesIfUnseen	= false;
				if(  HideFaces && subObjFilter != IwSubObjectFilterType.All )
					pickFacesIfUnseen = true;
				bool pickEdgesIfUnseen	= false;;
				if(  HideEdges && subObjFilter != IwSubObjectFilterType.All )
					pickEdgesIfUnseen = true;
				bool pickVerticesIfUnseen	= false;
				if(  HideVertices && subObjFilter != IwSubObjectFilterType.All )
					pickVerticesIfUnseen = true;



				IwVector3d startPoint, unitVector, startPoint2, unitVector2;

				GraphicsViewport viewport = Global.ActiveViewport;

				viewport.CreateWorldSpaceRay64( x, y, out startPoint, out unitVector);
				// A second ray through the pixel diagonally adjacent gives the world-space size of
				// one pixel at the near plane, which is used for the pick radius.
				viewport.CreateWorldSpaceRay64( x + 1, y + 1, out startPoint2, out unitVector2 );


				double pixelRadius						= 0;
				// calculate radius for pick cylinder
				if (viewport.Camera.IsPerspectiveProjection)
				{
					// Near plane is 1.0 unit from camera. 
					// Distance in world units is proportional to view frustum angle, not symmetrical
					// translation as in ortho mode.
					// Don't need this right now
					IwAssert.Fails();
				} 
				else
				{
					// distance between upper righthand and lower left hand corners of a square 1
					// pixel on a side currently in the frustrum at the Near World Plane (1 unit from eye)
					//  ---------------> x
					// |    ____________a
					// |   |_ |_ |_ |_ |
					// | b |_ |_ |_ |_ |
					// | 
					// V y c
					
					// Tan(Theta)	= sideOfSquared/2 / nearPlaneDistance 
					// To double distance we can apply snap so we don't end up 
					// snapping to a vertex that was outside the pixel radius of picking 
					// to an edge
					pixelRadius = Global.SnapSizePixels * startPoint.DistanceBetween( startPoint2 ) / (2.414);
				}

				//Take global node scaling into account.
				pixelRadius /= NodeScale.x;
				// A NaN radius, for example from a zero node scale, would make every later test
				// meaningless, so the pick gives up.
				if( Double.IsNaN( pixelRadius ) )
					return false;


				if(!unitVector.IsUnitizedVector())
					unitVector.Unitize();

				// Do a bounding box check first, so we're not always doing the detailed picking.
				// Do we want to exclude (sub-object pick) if portions of the pick radius don't match (bounding pick) 
				IwExtent3d boundingBox = WorldSpaceBoundingBox;

				// The box is expanded by the pick radius so a cursor just outside the geometry,
				// but within snapping distance, still reaches the detailed pick.
				boundingBox.ExpandAbsolute( pixelRadius );  //pick "pixelRadius" worth of pixels outside.
				boundingBox.ExpandRelative( .1);            // and also slightly outside the object's bounding box.


				double			bbRayParam; //don't care.
				double			bbRayParam2; //don't care.
				Int32			numIntersect;
				boundingBox.IntersectLine( startPoint, unitVector, out numIntersect, out bbRayParam, out bbRayParam2);

				// A cheap rejection: if the ray misses the expanded box, no per-mesh picking is
				// done.
				if( 0 == numIntersect )
					return false;


				AbsScreenSpaceEdgeGCM eg			= null;
				AbsScreenSpacePointGCM pg			= null;
				AbsScreenSpaceEdgeGCM aeg			= null;
				AbsScreenSpacePointGCM apg			= null;
				AbsShadedGraphicsCacheMesh gcm		= null;
				AbsShadedGraphicsCacheMesh dgcm		= null;


				bool haveAuxGcms					= GetCachesToPick( out eg, out pg, out gcm, out aeg, out apg, out dgcm );

				Global.ClearSelectionHits();
				bool vertexPick						= false;
				SelectionHit VertexHit				= new SelectionHit();
				double r1							= 0;


				if((subObjFilter & IwSubObjectFilterType.Vertices) == IwSubObjectFilterType.Vertices && !pickVerticesIfUnseen)
				{
					// Pass 0 uses the static caches and pass 1 the dynamic (aux) caches. Pass 1
					// runs only when GetCachesToPick returns true. r1 keeps the largest tolerance
					// reported across both passes.
					for( int k=0; k<2; k++)
					{
						AbsScreenSpacePointGCM c= pg;

						if( k == 1 )
						{
							if( !haveAuxGcms )
								continue;

							c = apg;
						}

						double vParam;
						if( c != null && c.Pick( x, y, 0, this, out vParam ) )
						{
							r1					= Math.Max(r1, vParam);
							vertexPick			= true;
						}
					}
				}

				if(vertexPick)
					VertexHit							= Global.GetClosestSelectionHit();

				// Skip over this one.
				Global.ClearSelectionHits();
				bool     edgePick						= false;
				SelectionHit EdgeHit					= new SelectionHit();
				double   r2								= 0;
				if ((subObjFilter & IwSubObjectFilterType.Edges) == IwSubObjectFilterType.Edges   &&  !pickEdgesIfUnseen) 
				{

					for(int k=0;k<2;k++)
					{
						AbsScreenSpaceEdgeGCM c			= eg;

						if( k == 1 )
						{
							if( !haveAuxGcms )
								continue;
					
							c = aeg;
						}
						double eParam;
						// Open mesh edge caches are never picked as edges here.
						if(c!=null && c.CacheType != GraphicsCacheObjType.OpenMeshEdges )
						{
							if (c.Pick(x, y, 0, this, out eParam))
							{
								r2					= Math.Max(r2, eParam);
								edgePick			= true;
							}
						}
						
					}
				}
				if(edgePick)
				{
					EdgeHit							= Global.GetClosestSelectionHit();
					if(vertexPick)
					{
						double rr1				= VertexHit.rayParameterAtHit;
						// The edge wins only if it is closer along the ray than the vertex by more
						// than twice the vertex pick tolerance. For example, with a vertex at ray
						// parameter 10.0 and r1 = 0.5, an edge hit must lie below 9.0 to win;
						// otherwise the vertex is kept and the edge is dropped. This biases ties
						// toward vertices.
						if(EdgeHit.rayParameterAtHit < rr1 - (2 * r1))
							vertexPick			= false; // Vertices CHange their state here.
						else
							edgePick			= false;
					}
				}
				bool facePick						= false;
				// This form of pick test should stop now if we are already have valid edge and vertex
				// under the cursor. 
				SelectionHit FaceHit				= new SelectionHit();
				
				// The list is cleared before each category's loop, so GetClosestSelectionHit
				// returns the closest hit of that category only.
				Global.ClearSelectionHits();

				if(!pickFacesIfUnseen)
				{
					for( int k=0; k<2; k++)
					{
						AbsShadedGraphicsCacheMesh c= gcm;

						if( k == 1 )
						{
							if( !haveAuxGcms )
								continue;
							
							c = dgcm;
						}

						double fParam;
						if (c != null && c.Pick(x, y, 0, this, out fParam))
							facePick		= true;
					}
				}
				if(facePick)
				{ 
					FaceHit							= Global.GetClosestSelectionHit();

					bool facesAllowed				= (subObjFilter & IwSubObjectFilterType.Faces) == IwSubObjectFilterType.Faces;

					// With no vertex or edge hit, a face hit is reported only if the filter allows
					// faces. Face meshes are still tested when faces are filtered out, so a face
					// in front can block a vertex or edge behind it.
					if((!edgePick)&&(!vertexPick))
					{
						if (facesAllowed)
						{
							Global.ClearSelectionHits();
							Global.AddSelectionHit(FaceHit);
							return true;
						}
						else
						{
							Global.ClearSelectionHits();
							return false;
						}
					}
					if(vertexPick)
					{
						double rr1					= VertexHit.rayParameterAtHit;
						double rr					= FaceHit.rayParameterAtHit;

						///Cases when you want Face to be picked in with vertex.
						if(rr < rr1 - (2 * r1))
						{
							// The face is in front of the vertex but faces are filtered out. The
							// pick fails here rather than falling back to the hidden vertex.
							if (!facesAllowed)
							{
								Global.ClearSelectionHits();
								return false;
							}

							Global.ClearSelectionHits();
							Global.AddSelectionHit(FaceHit);
							return true;
						}
						Global.ClearSelectionHits();
						Global.AddSelectionHit(VertexHit);
						return true;
					}
					if(edgePick)
					{ 
						double re					= EdgeHit.rayParameterAtHit;
						double rr					= FaceHit.rayParameterAtHit;
						// A face beats an edge only when it lies more than 2 * r2 closer along the
						// ray. An edge lying on the surface of its own face is therefore kept.
						if(rr < re - (2 * r2))
						{
							if (!facesAllowed)
							{
								Global.ClearSelectionHits();
								return false;
							}

							Global.ClearSelectionHits();
							Global.AddSelectionHit(FaceHit);
							return true;
						}
						// The return value of GetHitEntity is not used here.
						EdgeHit.GetHitEntity();
						Global.ClearSelectionHits();
						Global.AddSelectionHit(EdgeHit);
						return true;
					}
				}
				else
				{
					if(vertexPick)
					{
						Global.ClearSelectionHits();
						Global.AddSelectionHit(VertexHit);
						return true;
					}
					if(edgePick)
					{
						Global.ClearSelectionHits();
						Global.AddSelectionHit(EdgeHit);
						return true;
					}
				}
				return false;

			}
			finally
			{
				// This runs on every exit path, including the early returns for a NaN radius and a
				// missed bounding box, so the global hit list and world transform are always
				// restored.
				foreach( SelectionHit hit in savedHits )
					Global.AddSelectionHit( hit );

				Global.ReSetCurrentWorldTransform();
			}
		}

		#endregion
		
	}
}
