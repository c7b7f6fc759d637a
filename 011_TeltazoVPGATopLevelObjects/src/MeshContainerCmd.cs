using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Mesh;

namespace Teltazo.VPGATopLevelObjects
{
    /// <summary>
    /// Command to hold a mesh (which contains visible faces) and a control for display of edges
    /// </summary>
    [Serializable]
    [PersistedContract( "psiw.vpgatoplevelobjects.meshcontainercmd", 1 )]
    public class MeshContainerCmd : AbstractTopLevelCommand
    {
        [PersistedField( 2 )]
        private bool m_meshFaceGroupsVisible = true; // show (or not) faces set
        [PersistedField( 3 )]
        private bool m_planarFaceGroupsVisible = true; // show (or not) planar faces
        [PersistedField( 4 )]
        private bool m_cylindricalFaceGroupsVisible = true; // show (or not) cylindrical faces

        /// <summary>
        /// Create an object (to be filled in later by some operation)
        /// </summary>
        /// <param name="parent"></param>
        public MeshContainerCmd( GraphNode parent )
            : base( parent )
        {

        }
        /// <summary>
        /// Create an placeholder object and copy any attributes from input
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="originalMesh"></param>
        public MeshContainerCmd( GraphNode parent, VPGAMeshObject originalMesh )
            : base( parent )
        {
            // The command always owns a new empty mesh object, even when no original is given.
            // MeshObject reads it back through GeometryObject.
            IwMesh iwMesh = new IwMesh();
            VPGAMeshObject meshObj = new VPGAMeshObject( this, iwMesh, null, true );

            // With a null original the command has no input, and OriginalMeshObject then relies on
            // GetSingleInput finding none.
            if (originalMesh != null)
            {
                // The original is registered as input before its attributes are moved, so the
                // command stays linked to it.
                AddInput(originalMesh);

                // move original attributes in the meshObj which will have been created as a static mesh.
                originalMesh.MoveAttributesTo( meshObj );
            }
        }

        public VPGAMeshObject MeshObject
        {
            get
            {
                // This returns null when the geometry object is not a mesh. Edit would then throw.
                return this.GeometryObject as VPGAMeshObject;
            }
        }
        public override void Edit( EditOptionsFlags options = default )
        {
            MeshObject.Edit( options );
        }

        public override bool ShouldEditOnSelection()
        {
            return true;
        }

        public override string GetTypeName()
        {
            return "Mesh";
        }
        /// <summary>
        /// Should this command preview when it is edited?
        /// </summary>
        [field: PersistedField( 1 )]
        public virtual bool PreviewCommand
        {
            get;
            set;
        }

        public bool MeshFaceGroupsVisible
        {
            get
            {
                return m_meshFaceGroupsVisible;
            }
            set
            {
                // The master flag overrides every group, planar or cylindrical, and then forces
                // both per-type flags to match. Switching it on therefore re-shows all groups,
                // including ones hidden by type.
                m_meshFaceGroupsVisible = value;
                foreach (VPGAMeshFaceGroupObject fgObj in this.GetAllMeshFaceGroupObjects())
                {
                    fgObj.IsNodeVisible = value;
                }

                // Adding some options to control the visibility rules separately for planes and cylinders.
                if( value )
                {
                    m_planarFaceGroupsVisible = true;
                    m_cylindricalFaceGroupsVisible = true;
                }
                else
                {
                    m_planarFaceGroupsVisible = false;
                    m_cylindricalFaceGroupsVisible = false;
                }
            }
        }

        /// <summary>
        /// Do we want to see the planar face group objects associated with this mesh?
        /// </summary>
        public bool MeshPlanarFaceGroupsVisible
        {
            get
            {
                return m_planarFaceGroupsVisible;
            }
            set
            {
                m_planarFaceGroupsVisible = value;
                // Only groups whose implicit surface is a plane are touched. The master flag and
                // the cylinder flag are left as they are, so this can hide planes while the master
                // flag stays on.
                foreach( VPGAMeshFaceGroupObject fgObj in this.GetAllMeshFaceGroupObjects() )
                {
                    if( fgObj.GetMeshFaceGroup()?.ImplicitSurface is ImplicitPlane )
                    {
                        fgObj.IsNodeVisible = value;
                    }
                }
            }
        }

        /// <summary>
        /// Do we want to see the cylindrical face group objects associated with this mesh?
        /// </summary>
        public bool MeshCylindricalFaceGroupsVisible
        {
            get
            {
                return m_cylindricalFaceGroupsVisible;
            }
            set
            {
                m_cylindricalFaceGroupsVisible = value;
                // Only groups whose implicit surface is a cylinder are touched. Other groups keep
                // their current visibility.
                foreach( VPGAMeshFaceGroupObject fgObj in this.GetAllMeshFaceGroupObjects() )
                {
                    if( fgObj.GetMeshFaceGroup()?.ImplicitSurface is ImplicitCylinder )
                    {
                        fgObj.IsNodeVisible = value;
                    }
                }
            }
        }

        /// <summary>
        /// Interactive preview
        /// </summary>
        public override void PreviewCommandOn()
        {
            // Computed results are invalidated before re-execution so the preview reflects the
            // current inputs rather than cached results.
            this.Invalidate( ValidationTypes.Geometry );

            // call the public version in case it gets fancied up in derived objs
            this.PublicExecuteInternal();
            // Preview is switched on only after execution, so the repaint draws the freshly
            // computed mesh.
            SetPreview(true);
            Global.RepaintAllViews();
        }
        /// <summary>
        /// End interactive
        /// </summary>
        public override void PreviewCommandOff()
        {
            SetPreview( false );
            Global.RepaintAllViews();
        }
        public override bool IsSelfEditingCommand()
        {
            return true;
        }
        
        /// <summary>
        /// Useful for situations where you want the CommandModificationHistory to contain both this object and the input object - when the user edits the distance after a wireSweep, for example
        /// </summary>
        public VPGAMeshObject OriginalMeshObject
        { 
            get
            {
                return GetSingleInput<VPGAMeshObject>();
            }
        }

        public void RecursiveAddVisibleFaceGroupObjects( MeshFaceGroupContainerCmd startingFGCont, IwTArray<VPGAMeshFaceGroupObject> faceGroupObjects )
        {
            foreach( GraphNode child in startingFGCont.GetChildren() )
            {
                VPGAMeshFaceGroupObject faceGroupObject = child as VPGAMeshFaceGroupObject;
                // A visible group is collected even when it sits under this container, but hidden
                // child containers are skipped entirely. Their groups never appear in the result,
                // whatever their own flags say.
                if( faceGroupObject != null && faceGroupObject.IsNodeVisible )
                {
                    faceGroupObjects.Add( faceGroupObject );
                } 
                MeshFaceGroupContainerCmd fgContainerChild = child as MeshFaceGroupContainerCmd;
                if( fgContainerChild != null && fgContainerChild.IsNodeVisible )
                {
                    RecursiveAddVisibleFaceGroupObjects( fgContainerChild, faceGroupObjects );
                }
            }
        }

        /// <summary>
        /// An agere returning any and all visible mesh face contained in the face group structure
        /// </summary>
        /// <returns></returns>
        public IwTArray<VPGAMeshFaceGroupObject> GetAllVisibleMeshFaceGroupObjects()
        {
            IwTArray<VPGAMeshFaceGroupObject> faceGroupObjects = new IwTArray<VPGAMeshFaceGroupObject>();
            // Only container children are searched, so any face group directly under this command
            // is not returned.
            foreach( GraphNode child in this.GetChildren() )
            {
                MeshFaceGroupContainerCmd fgContainerChild = child as MeshFaceGroupContainerCmd;
                if( fgContainerChild != null )
                {
                    RecursiveAddVisibleFaceGroupObjects( fgContainerChild, faceGroupObjects );
                }
            }
            return faceGroupObjects;
        }

        /// <summary>
        /// Find the graph node with the associated mesh face group
        /// </summary>
        /// <param name="meshFaceGroup"></param>
        /// <returns></returns>
        public VPGAMeshFaceGroupObject FindFaceGroupObject( MeshFaceGroup meshFaceGroup )
        {
            // Matching is by GUID, not by reference, so a rebuilt MeshFaceGroup with the same GUID
            // still finds its node. The first match wins, and null is returned when none match.
            Guid uniqueGUID = meshFaceGroup.UniqueGUID;
            foreach( VPGAMeshFaceGroupObject fgObject in this.GetAllMeshFaceGroupObjects() )
            {
                if( fgObject.GuidOfFaceGroup == uniqueGUID )
                {
                    return fgObject;
                }
            }
            return null;
        }

        /// <summary>
        /// This collects every group in the subtree regardless of visibility, which the visibility
        /// setters need so they can show hidden groups again.
        /// </summary>
        public void RecursiveAddFaceGroupObjects( MeshFaceGroupContainerCmd startingFGCont, IwTArray<VPGAMeshFaceGroupObject> faceGroupObjects )
        {
            foreach( GraphNode child in startingFGCont.GetChildren() )
            {
                VPGAMeshFaceGroupObject faceGroupObject = child as VPGAMeshFaceGroupObject;
                if( faceGroupObject != null )
                {
                    faceGroupObjects.Add( faceGroupObject );
                }
                MeshFaceGroupContainerCmd fgContainerChild = child as MeshFaceGroupContainerCmd;
                if( fgContainerChild != null )
                {
                    RecursiveAddFaceGroupObjects( fgContainerChild, faceGroupObjects );
                }
            }
        }

        /// <summary>
        /// An agere returning any and all mesh face contained in the face group structure
        /// </summary>
        /// <returns></returns>
        public IwTArray<VPGAMeshFaceGroupObject> GetAllMeshFaceGroupObjects()
        {
            IwTArray<VPGAMeshFaceGroupObject> faceGroupObjects = new IwTArray<VPGAMeshFaceGroupObject>();
            foreach( GraphNode child in this.GetChildren() )
            {
                MeshFaceGroupContainerCmd fgContainerChild = child as MeshFaceGroupContainerCmd;
                if( fgContainerChild != null )
                {
                    RecursiveAddFaceGroupObjects( fgContainerChild, faceGroupObjects );
                }
            }
            return faceGroupObjects;
        }
        public override void Render( Viewport viewport )
        {
            foreach( GraphNode child in this.GetChildren() )
            {
                // When this command is hidden the mesh is not drawn, but face groups are still
                // drawn by the loop below if their own flags allow.
                if( this.IsNodeVisible )
                {
                    // Render the mesh itself
                    VPGAMeshObject meshObject = child as VPGAMeshObject;
                    if( meshObject != null && meshObject.IsNodeVisible )
                    {
                        meshObject.Render( viewport );
                    }
                }
            }

            // Render the face groups
            foreach( VPGAMeshFaceGroupObject fgChild in this.GetAllVisibleMeshFaceGroupObjects() )
            {
                // Face groups are drawn only while the master flag is on, even if individual nodes
                // are still marked visible. fgChild.Parent is assumed non-null here.
                if( fgChild != null && fgChild.IsNodeVisible && fgChild.Parent.IsNodeVisible && this.MeshFaceGroupsVisible )
                {
                    // See if this is a plane or cylinder that we're hiding or not
                    MeshFaceGroup meshFaceGroup = fgChild.GetMeshFaceGroup();
                    // A group with no face group data is always drawn. Otherwise a plane is
                    // dropped when planar groups are hidden and a cylinder when cylindrical groups
                    // are hidden. Any other surface type passes both tests.
                    if( ( meshFaceGroup == null ) || ( ( !( meshFaceGroup.ImplicitSurface is ImplicitPlane ) || this.MeshPlanarFaceGroupsVisible ) &&
                        ( !( meshFaceGroup.ImplicitSurface is ImplicitCylinder ) || this.MeshCylindricalFaceGroupsVisible ) ) )
                    {
                        fgChild.Render( viewport );
                    }
                }
            }
        }
    }
}
