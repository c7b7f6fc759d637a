/*
 * Provides the abstract base for drawable scene nodes. It holds display state (color,
 * transparency, hide flags, section planes, depth and cull modes, materials) and turns most
 * changes to that state into Invalidate calls on validation flags. UpdateGraphicCache later reads
 * those flags, rebuilds through the virtual UpdateMeshes and SetAllMeshesAttributes hooks, and
 * marks the flags valid again. Render, Pick, RayFire and the box tests then work on the lazily
 * created GraphicsCache. Constraint and reference properties pass breps and meshes on to subclass
 * executives, Dispose releases the cache, outputs and owned helper geometry, and a static helper
 * rebuilds many caches in parallel on a background worker while reporting progress.
 */
using System;
using System.ComponentModel;

using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGAGraphics;
using Teltazo.VPGASubObjectCommands;

#pragma warning disable 659

namespace Teltazo.VPGATopLevelObjects
{
    /// <summary>
    /// Serializable, but the graphics cache and the show-reference-outside-edit-mode flag are
    /// NonSerialized. After loading, the cache is null and the flag is false, and
    /// UpdateGraphicCache creates a fresh cache on its first run.
    /// </summary>
    [Serializable]
    public abstract class GraphicObject : GraphicNode
    {
        public delegate void SetGraphicsCacheCallback (GraphicsCache cache);

        private bool m_displayMaterials = false;
        /// <summary>
        /// Starts as no depth offset. The constructors assign it again through the DepthMode
        /// property.
        /// </summary>
        protected DepthMode     m_depthMode = DepthMode.NoDepthOffset;
        /// <summary>
        /// Null until UpdateGraphicCache or UpdateNodeGraphicsCache creates it, and nulled again in
        /// Dispose. While null, Render draws nothing and the Pick overloads return false.
        /// </summary>
        [NonSerialized] protected GraphicsCache m_GraphicCache = null;
        private VPGABrepObject  constraintGeometry  = null;
        private ShaderDisplayStyle m_shaderDisplay  = ShaderDisplayStyle.Default;
        private bool m_hideReferenceGeometry        = false;
        [NonSerialized] private bool m_showReferenceGeometryOutsideOfEditMode  = false;
        private GraphicObject   referenceGeometry   = null;
        /// <summary>
        /// Kept between 0 and 100 by the Transparency setter.
        /// </summary>
        private double      m_transparency              = 0.0;
        private bool        m_useTransparency           = false;
        /// <summary>
        /// Holds red, green, blue and alpha in x, y, z and w as scRGB floats, starting as opaque
        /// white. The ObjectColor property converts to and from IwColor.
        /// </summary>
        private IwVector4d m_objectColor           = new IwVector4d(1,1,1,1);
        /// <summary>
        /// By default vertices and polygon edges are hidden while faces and edges are shown.
        /// HideVertices, HideTriangles, HideFaces and HideEdges read and write these four flags.
        /// </summary>
        private bool        m_disableVertexDisplayOnMesh  = true;
        private bool        m_disableFaceOnMesh           = false;
        private bool        m_disableWireframeOnMesh      = false;
        private bool        m_disablePolygonalEdgeOnMesh  = true;
        /// <summary>
        /// Region the section planes span. The section setters treat a box whose diagonal has zero
        /// length as not yet placed and call ResetSectionPlacement for it.
        /// </summary>
        public IwExtent3d   SectionBoundingBox            = new IwExtent3d();
        public IwAxis2Placement SectionTransformation = new IwAxis2Placement(false);
        private bool m_showSectionDisplay = false;
        private bool m_showSectionCutaway = false;
        private bool m_flipSectionCutaway = false;
        private bool m_xraySections = false;
        private int m_numSections = 1;
        private bool m_sectionZAxis = true;
        private bool m_sectionXAxis = false;
        private bool m_sectionYAxis = false;

        /// <summary>
        /// Chosen pivot anchor. The ObjectOffset setter turns it into NodePivotPlacement.
        /// </summary>
        private ObjectOffsetType objectOffset = ObjectOffsetType.ObjectCenter;

        // material information
        public IwTArray<MaterialInstance> Materials = new IwTArray<MaterialInstance>();

        public IwColor vertexColor = new IwColor(System.Drawing.Color.Gray);
        public IwColor edgeColor = new IwColor(System.Drawing.Color.Black);
        private string m_statusBarString = null;

        /// <summary>
        /// Subclasses bake the given placement into their own geometry. PushTransformToGeometry
        /// calls it just before resetting the node placement to identity.
        /// </summary>
        public abstract void TransformGeometry(IwAxis2Placement placement);

        #region Accessors

        /// <summary>
        /// Writes through to Name and calls NotifyContainerChange on the parent. No notification is
        /// sent when there is no parent.
        /// </summary>
        public string ObjectName
        {
            set
            {
                Name = value;
                if (Parent != null)
                    Parent.NotifyContainerChange();
            }
            get
            {
                return Name;
            }
        }

        /// <summary>
        /// Invalidates MaterialChanged only on a real change. The next UpdateGraphicCache then
        /// reapplies mesh attributes once through SetAllMeshesAttributes, without rebuilding
        /// meshes.
        /// </summary>
        public bool DisplayMaterials
        {
            get
            {
                return m_displayMaterials;
            }
            set
            {
                if ( m_displayMaterials != value )
                {
                    m_displayMaterials = value;

                    Invalidate(ValidationTypes.MaterialChanged);
                }
            }
        }

        /// <summary>
        /// Function to determine if we have a better way to Fire a ray through this object
        /// Subclasses can override this and implement there own approach
        /// See: RayFire and Pick
        /// </summary>
        /// <returns>True if it does, false otherwise</returns>
        public virtual bool HasBetterRayfire()
        {
            return false;
        }

        /// <summary>
        /// Default reports no hit and sets hit to null without touching the graphics cache, unlike
        /// the three-argument RayFire below, which asks the cache.
        /// </summary>
        public virtual bool RayFire(IwVector3d rayPoint, IwVector3d rayVector, double pickTol, int meshIndex, out SelectionHit hit, double bestAnswer = 1e20)
        {
            hit = null;
            return false;
        }

        /// <summary>
        /// Base returns null, so callers have to handle null from any subclass that supplies no
        /// mapping.
        /// </summary>
        public virtual IwTArray<int> GetUniqueIDToMaterialIndexMap(int numMaterials)
        {
            return null;
        }

        /// <summary>
        /// Set true by the parent-taking constructor and copied by the copy constructor and
        /// CopyAttributesTo.
        /// </summary>
        public bool ZBufferEnabled { get; set; }

        /// <summary>
        /// Current Drafting angle setting if used in localspace.
        /// </summary>
        public DraftAngleDisplayType DraftAngleDisplayType { get; set; }

        public IwVector3d DraftAnglePlanePoint { get; set; }

        public IwVector3d DraftAnglePlaneNormal { get; set; }

        public bool DraftAngleFlipDirection { get; set; }

        public double DraftAngleMinimum { get; set; }

        /// <summary>
        /// Used to determine if the object will have an offset done to the depth buffer when rendering.
        /// This allows primitives placed on objects to not z-fight
        /// </summary>
        public DepthMode DepthMode
        {
            get
            {
                return m_depthMode;
            }
            set
            {
                m_depthMode = value;
            }
        }

        /// <summary>
        /// Only used by sketch tools to determine if clockwise or counter clockwise is the positive normal.
        /// </summary>
        public CullDirectionMode CullMode { get; set; }
        /// <summary>
        /// Provides the matrix that takes the current object and places into
        /// its parents coordinate system.
        /// </summary>
        public virtual IwMatrix WorldTransformMatrix
        {
            get
            {
                // Built from NodePlacement including its scale, so picking and GetMirrorTransform
                // work in the scaled frame.
                return NodePlacement.GetIwMatrixWithScale();
            }
        }

        public IwColor ObjectColor
        {
            get
            {
                // FromScRgb takes alpha first, so w is passed before x, y and z. For example,
                // stored (x 0.2, y 0.4, z 0.6, w 1) yields alpha 1, red 0.2, green 0.4 and blue
                // 0.6.
                return IwColor.FromScRgb( (float)m_objectColor.w, (float)m_objectColor.x, (float)m_objectColor.y, (float)m_objectColor.z );
            }
            set
            {
                // Copies the four scRGB channels into the stored vector. No validation flag is
                // changed here.
                m_objectColor.x = value.ScR;
                m_objectColor.y = value.ScG;
                m_objectColor.z = value.ScB;
                m_objectColor.w = value.ScA;
            }
        }
        #endregion

        /// <summary>
        /// This function will take the current node placement transform it into all associated geometry.
        /// Then it will reset the placement matrix of the node to an identity matrix.
        /// </summary>
        public void PushTransformToGeometry()
        {
            // Geometry receives the placement before NodePlacement is replaced. Reversing the two
            // steps would pass identity to TransformGeometry and the old placement would be
            // dropped.
            IwAxis2Placement TempTransform = NodePlacement;
            TransformGeometry(TempTransform);
            IwAxis2Placement identity = new IwAxis2Placement(false);
            NodePlacement = identity;
        }

        /// <summary>
        /// Copies the current set of class attributes to a new destination object.
        /// This is useful to make sure polygon mesh and solids properties are copied
        /// correctly
        /// </summary>
        public void CopyAttributesTo(GraphicObject destination)
        {
            // Each value goes through the destination's property setters, so their side effects
            // run there: ObjectName notifies the destination's parent, the transparency and hide
            // setters raise invalidations, and LocalBoundingBox runs the destination's
            // symmetry-aware setter.
            destination.ObjectColor = this.ObjectColor;
            destination.ObjectName = this.ObjectName;
            destination.CullMode = this.CullMode;
            destination.DepthMode = this.DepthMode;
            destination.ZBufferEnabled = this.ZBufferEnabled;
            destination.vertexColor = this.vertexColor;
            destination.edgeColor = this.edgeColor;
            destination.UseTransparency = this.UseTransparency;
            destination.Transparency = this.Transparency;
            destination.LocalBoundingBox = this.LocalBoundingBox;
            destination.HideFaces = this.HideFaces;
            destination.HideEdges = this.HideEdges;
            destination.HideVertices = this.HideVertices;
            destination.HideTriangles = this.HideTriangles;

            // The base call runs after the display attributes, so the copy of node-level state
            // comes last.
            base.CopyAttributesTo(destination);
        }

        /// <summary>
        /// This creates an instance of a graphics object based on looking at the 
        /// derived class and calling its copy constructor.
        /// </summary>
        /// <returns>A new instance of the same derived class as this object</returns>
        public virtual GraphicObject Copy()
        {
            // Base asserts and returns null, so any derived class that is copied through this
            // method needs its own override.
            IwAssert.Fails();
            return null;
        }
        public bool HideConstraintGeometry { set; get; }

        public ShaderDisplayStyle ShaderDisplay
        {
            set
            {
                m_shaderDisplay = value;
            }
            get
            {
                return m_shaderDisplay;
            }
        }

        /// <summary>
        /// Changes the material on every face of each shaded OpenGL mesh cache that holds a mesh.
        /// Other cache kinds are skipped, and nothing happens before a cache exists.
        /// </summary>
        public void SetAllFacesToMaterial(BuiltInEffects materialId)
        {
            if ( null != GraphicCache )
            {
                foreach ( AbsGraphicsCacheMesh cache in GraphicCache.MeshCaches )
                {
                    // Only OglShadedGraphicsCacheMesh entries carry a mesh whose materials can be
                    // swapped. Any other AbsGraphicsCacheMesh turns to null here and is passed
                    // over.
                    OglShadedGraphicsCacheMesh shadedMesh = cache as OglShadedGraphicsCacheMesh;

                    if ( null != shadedMesh && null != shadedMesh.Mesh )
                    {
                        shadedMesh.Mesh.SetAllToMaterial( materialId );
                    }
                }
            }
        }

        /// <summary>
        /// Ownership passes to this object: both the setter and Dispose dispose the held value.
        /// </summary>
        public VPGABrepObject ConstraintGeometry
        {
            get
            {
                return constraintGeometry;
            }

            // Disposes the previous constraint geometry before replacing it. That branch clears
            // the executive's constraint brep only when this is an AbstractGeomObject.
            // The brep is only pushed again when it differs from the one already set.
            set
            {
                if ( constraintGeometry != null )
                {
                    // The previous geometry is disposed and nulled first. Its brep is detached
                    // from the executive only when the executive still holds one.
                    constraintGeometry.Dispose();
                    constraintGeometry = null;
                    AbstractGeomObject obj = this as AbstractGeomObject;

                    if ( obj != null && obj.AbsExecutive.ConstraintBrep != null )
                        obj.SetConstraintBrep( null );
                }

                constraintGeometry = value;
                AbstractGeomObject geom = this as AbstractGeomObject;

                if ( constraintGeometry != null )
                {
                    // A null brep, or a non-AbstractGeomObject owner, leaves the executive
                    // untouched even though the new geometry is stored.
                    IwBrep brep = constraintGeometry.BrepExec.Brep;
                    if ( geom != null && brep != null && brep != geom.AbsExecutive.ConstraintBrep )
                        geom.SetConstraintBrep( brep );

                }
                else if ( geom != null && geom.AbsExecutive.ConstraintBrep != null )
                    geom.SetConstraintBrep( null );
            }
        }

        /// <summary>
        /// Visibility goes to the reference object present at set time. A reference assigned later
        /// keeps its own IsVisible until this property is set again.
        /// </summary>
        public bool HideReferenceGeometry
        {
            get
            {
                return m_hideReferenceGeometry;
            }
            set
            {
                m_hideReferenceGeometry = value;
                if ( ReferenceGeometry != null )
                    ReferenceGeometry.IsVisible = !m_hideReferenceGeometry;
            }
        }

        /// <summary>
        /// Not serialized, so it is false again after loading.
        /// </summary>
        public bool ShowReferenceGeometryOutsideOfEditMode
        {
            get
            {
                return m_showReferenceGeometryOutsideOfEditMode;
            }
            set
            {
                m_showReferenceGeometryOutsideOfEditMode = value;
            }
        }

        /// <summary>
        /// Only mesh and sketch objects are accepted as reference geometry. A mesh reference is
        /// handed to the SubD executive when this is a SubD. Clearing the reference releases the
        /// SubD constraint when this object is a VPGASubDObject.
        /// </summary>
        public GraphicObject ReferenceGeometry
        {
            // The value is stored first and replaced by null if it is rejected. This means the
            // getter never returns a rejected object.
            set
            {
                referenceGeometry = value;
                if ( referenceGeometry != null )
                {
                    VPGAMeshObject mesh = referenceGeometry as VPGAMeshObject;
                    if ( mesh != null )
                    {
                        // The mesh is wrapped in a reference container for the SubD executive only
                        // when this object is a SubD. For other owners a mesh is stored but not
                        // forwarded.
                        IwMesh meshPtr = mesh.meshExecutive.Mesh;

                        VPGASubDObject subD = this as VPGASubDObject;
                        if ( subD != null )
                            subD.SubDExec.ReferenceGeometry = new IwMeshClassReferenceGeometryContainer( meshPtr );
                    }
                    else if ( !(referenceGeometry is VPGASketchObject ) )
                        referenceGeometry = null; // reject the reference geometry

                    // Reached only when a non-null value was rejected for being neither a mesh nor
                    // a sketch object.
                    if ( referenceGeometry == null && value != null )
                    {
                        if ( value is VPGABrepObject )
                            IwAssert.Fails();
                        else
                            IwAssert.Fails();
                    }
                }
                else if ( this is VPGASubDObject )
                    (this as VPGASubDObject).SubDExec.IsConstrainedToReferenceGeometry = false;
            }
            get
            {
                return referenceGeometry;
            }
        }

        /// <summary>
        /// Base asserts and reports no symmetry. The LocalBoundingBox setter then stores the box
        /// unchanged, so subclasses with symmetry override this.
        /// </summary>
        public virtual SymmetryDescription GetSymmetryDescription()
        {
            IwAssert.Fails();
            return new SymmetryDescription( IwSymmetryType.None );
        }

        /// <summary>
        /// When mirrored parts are shown, the incoming box is grown by mirror images of its corners
        /// before it is stored. This makes the box cover the parts produced by symmetry as well as
        /// the modeled half.
        /// </summary>
        public override IwExtent3d LocalBoundingBox
        {
            set
            {
                SymmetryDescription symm = GetSymmetryDescription();
                // Applies only with some symmetry, all parts visible, and a type other than
                // InterpolatingEdge. In every other case the value goes to the base unchanged.
                if ( symm.SymmetryType != IwSymmetryType.None && symm.AllPartsOfSymmetryAreVisible && symm.SymmetryType != IwSymmetryType.InterpolatingEdge )
                {
                    IwAxis2Placement mirrorPlane = symm.SymmetryPlane;

                    // Pass 0 mirrors with scale (1,1,-1), pass 1 with (-1,1,1) and pass 2 with
                    // (1,-1,1). MirrorAboutX stops after pass 0, MirrorAboutY after pass 1, and
                    // MirrorAboutZ, or any type that matches no break test, runs all three.
                    for ( int axesCounter = 0; axesCounter < 3; axesCounter++ )
                    {
                        if ( axesCounter == 0 )
                            mirrorPlane.Scale = new IwVector3d( 1.0, 1.0, -1.0 );

                        if ( axesCounter == 1 )
                            mirrorPlane.Scale = new IwVector3d( -1.0, 1.0, 1.0 );

                        if ( axesCounter == 2 )
                            mirrorPlane.Scale = new IwVector3d( 1.0, -1.0, 1.0 );

                        IwVector3d[] cornerVertices = new IwVector3d[8];
                        // Corners are taken from the box as grown so far. A later pass therefore
                        // also mirrors the points added by earlier passes, so after two passes the
                        // box covers all four quadrant images.
                        value.ComputeEightCorners( cornerVertices );

                        for ( int vertexCounter = 0; vertexCounter < 8; vertexCounter++ )
                            value.AddPoint3d( mirrorPlane.MirrorPoint( cornerVertices[vertexCounter] ) );

                        if ( symm.SymmetryType == IwSymmetryType.MirrorAboutX && axesCounter == 0
                            || symm.SymmetryType == IwSymmetryType.MirrorAboutY && axesCounter == 1
                            || symm.SymmetryType == IwSymmetryType.MirrorAboutZ && axesCounter == 2 )
                            break;
                    }
                }

                // The base stores the possibly enlarged box.
                base.LocalBoundingBox = value;
            }
        }

        /// <summary>
        /// This function computes the transform that is necessary to mirrow the object
        /// about one of its axes
        /// </summary>
        /// <param name="axis">The axis to compute the mirror transform for, 0 for x, 1 for y, 2 for z</param>
        /// <returns></returns>
        public IwMatrix GetMirrorTransform(int axis)
        {
            // Builds a 4x4 reflection across a plane through the symmetry plane's origin, using
            // one of its axes as the normal, and then combines it with the world transform.
            SymmetryDescription symm = GetSymmetryDescription();

            // Axis 0 uses the plane's X axis and 1 its Y axis. Any other value keeps the Z axis as
            // the normal.
            IwVector3d planePoint = symm.SymmetryPlane.Origin;
            IwVector3d normal = symm.SymmetryPlane.ZAxis;
            if ( axis == 0 )
                normal = symm.SymmetryPlane.XAxis;
            else if ( axis == 1 )
                normal = symm.SymmetryPlane.YAxis;

            double Nx = normal.x;
            double Ny = normal.y;
            double Nz = normal.z;

            // NdotP is the plane offset d in n·p = d. It feeds the translation terms below.
            double NdotP = normal.Dot( planePoint );

            IwMatrix mirrorSymmetry = new IwMatrix( 4, 4 );

            // Load in the values
            mirrorSymmetry[0, 0] = 1 - 2 * Nx * Nx;
            // Entries follow I - 2nnᵀ with the translation 2dn at index [3,k], assuming a unit
            // normal. For example, normal (1,0,0) through point (2,0,0) gives d = 2, [0,0] = -1
            // and [3,0] = 4, so a row vector maps x to 4 - x.
            mirrorSymmetry[1, 0] = -2 * Nx * Ny;
            mirrorSymmetry[2, 0] = -2 * Nx * Nz;
            mirrorSymmetry[3, 0] = 2 * Nx * NdotP;

            mirrorSymmetry[0, 1] = -2 * Ny * Nx;
            mirrorSymmetry[1, 1] = 1 - 2 * Ny * Ny;
            mirrorSymmetry[2, 1] = -2 * Ny * Nz;
            mirrorSymmetry[3, 1] = 2 * Ny * NdotP;

            mirrorSymmetry[0, 2] = -2 * Nz * Nx;
            mirrorSymmetry[1, 2] = -2 * Nz * Ny;
            mirrorSymmetry[2, 2] = 1 - 2 * Nz * Nz;
            mirrorSymmetry[3, 2] = 2 * Nz * NdotP;

            mirrorSymmetry[0, 3] = 0;
            mirrorSymmetry[1, 3] = 0;
            mirrorSymmetry[2, 3] = 0;
            mirrorSymmetry[3, 3] = 1;

            // multiply by the inverse of the current object placement
            IwMatrix InvWorldMat = new IwMatrix( 4, 4 );
            // Multiply combines the reflection with WorldTransformMatrix and writes into the
            // preallocated 4x4 matrix, which is returned.
            mirrorSymmetry.Multiply( WorldTransformMatrix, InvWorldMat );

            return InvWorldMat;
        }

        public double Transparency
        {
            set
            {
                // The value is clamped after assignment, so 150 is stored as 100 and -5 as 0.
                // DisplayType is invalidated even when the value is unchanged.
                m_transparency = value;
                if ( m_transparency < 0.0 )
                    m_transparency = 0.0;
                if ( m_transparency > 100.0 )
                    m_transparency = 100.0;

                Invalidate( ValidationTypes.DisplayType );
            }
            get
            {
                return m_transparency;
            }
        }

        public bool UseTransparency
        {
            get
            {
                return m_useTransparency;
            }
            set
            {
                // Only a real change invalidates DisplayType, so setting the same value does not
                // trigger a rebuild.
                if ( m_useTransparency != value )
                {
                    Invalidate( ValidationTypes.DisplayType );
                    m_useTransparency = value;
                }
            }
        }

        [Category( "Display Settings" )]
        [DisplayName( "Hide Faces" )]
        [Description( "If TRUE we disable the shaded face display on the object" )]
        public bool HideFaces
        {
            get
            {
                return m_disableFaceOnMesh;
            }
            set
            {
                // Only clearing the flag invalidates DisplayType. Setting it to true leaves the
                // cache flags as they are.
                m_disableFaceOnMesh = value;
                if ( !value )
                    Invalidate( ValidationTypes.DisplayType );
            }
        }

        [Category( "Display Settings" )]
        [DisplayName( "Hide Edges" )]
        [Description( "If TRUE we disable the edge wireframe display on the object" )]
        public bool HideEdges
        {
            get
            {
                return m_disableWireframeOnMesh;
            }
            set
            {
                // Same pattern as HideFaces: DisplayType is invalidated only when edges are turned
                // back on.
                m_disableWireframeOnMesh = value;
                if ( !value )
                    Invalidate( ValidationTypes.DisplayType );
            }
        }

        [Category( "Display Settings" )]
        [DisplayName( "Hide Vertices" )]
        [Description( "If TRUE we disable the vertex display on the object" )]
        public bool HideVertices
        {
            get
            {
                return m_disableVertexDisplayOnMesh;
            }
            set
            {
                // Same pattern: DisplayType is invalidated only when vertices are turned back on.
                m_disableVertexDisplayOnMesh = value;
                if ( !value )
                    Invalidate( ValidationTypes.DisplayType );
            }
        }

        [Category( "Display Settings" )]
        [DisplayName( "Hide Polygons" )]
        [Description( "If TRUE we disable the polygon edge display on the object" )]
        public bool HideTriangles
        {
            get
            {
                return m_disablePolygonalEdgeOnMesh;
            }
            set
            {
                // Unlike the other hide flags, CacheLate is invalidated on every assignment,
                // whichever the value.
                m_disablePolygonalEdgeOnMesh = value;
                Invalidate( ValidationTypes.CacheLate );
            }
        }

        public void ResetSectionPlacement()
        {
            // Sections start from the local box grown by ExpandRelative(0.01), so the planes reach
            // a little beyond the geometry. The section frame is then centered in that box with
            // canonical X and Y axes.
            SectionBoundingBox = LocalBoundingBox;
            SectionBoundingBox.ExpandRelative( 0.01 );

            SectionTransformation.Origin = SectionBoundingBox.Center();
            SectionTransformation.SetCanonical( SectionBoundingBox.Center(), IwVector3d.UnitX, IwVector3d.UnitY );

            this.Invalidate( ValidationTypes.Section );
        }

        [Category( "Display Settings" )]
        [DisplayName( "Show Sections" )]
        [Description( "If TRUE we enable planar cross section display" )]
        public bool ShowSections
        {
            get
            {
                return m_showSectionDisplay;
            }
            set
            {
                // Turning sections on with an unplaced SectionBoundingBox places it first. Section
                // and GraphicsCache are invalidated whether the display is turned on or off.
                m_showSectionDisplay = value;

                if ( m_showSectionDisplay )
                    if ( SectionBoundingBox.DiagonalVector.Length() == 0 )
                        ResetSectionPlacement();

                this.Invalidate( ValidationTypes.Section );
                this.Invalidate( ValidationTypes.GraphicsCache );
            }
        }

        [Category( "Display Settings" )]
        [DisplayName( "Show Section Cutaway" )]
        [Description( "If TRUE we enable cutaway section Display" )]
        public bool SectionShowCutaway
        {
            get
            {
                return m_showSectionCutaway;
            }
            set
            {
                // Same placement check as ShowSections, keyed on the cutaway flag, and both flags
                // are invalidated on every assignment.
                m_showSectionCutaway = value;

                if ( m_showSectionCutaway )
                    if ( SectionBoundingBox.DiagonalVector.Length() == 0 )
                        ResetSectionPlacement();

                this.Invalidate( ValidationTypes.Section );
                this.Invalidate( ValidationTypes.GraphicsCache );
            }
        }

        [Category( "Display Settings" )]
        [DisplayName( "Flip Section Cutaway" )]
        [Description( "If TRUE we reverse side of cutaway section" )]
        public bool SectionFlipCutaway
        {
            get
            {
                return m_flipSectionCutaway;
            }
            set
            {
                // The placement check tests the cutaway flag rather than the flip value itself.
                // Section and GraphicsCache are invalidated in every case.
                m_flipSectionCutaway = value;

                if ( m_showSectionCutaway )
                    if ( SectionBoundingBox.DiagonalVector.Length() == 0 )
                        ResetSectionPlacement();

                this.Invalidate( ValidationTypes.Section );
                this.Invalidate( ValidationTypes.GraphicsCache );
            }
        }

        [Category( "Display Settings" )]
        [DisplayName( "X-Ray Sections" )]
        [Description( "If TRUE we enable X-Ray mode on section display" )]
        public bool XRaySections
        {
            set
            {
                // Only while sections are shown does it set Transparency (0.99 with x-ray, 1.0
                // without), place an empty section box and invalidate. Otherwise only the flag is
                // stored. Transparency goes through its clamped setter, which also invalidates
                // DisplayType.
                m_xraySections = value;

                if ( m_showSectionDisplay )
                {
                    if ( m_xraySections )
                        Transparency = 0.99;
                    else
                        Transparency = 1.0;
                }

                if ( m_showSectionDisplay )
                {
                    if ( SectionBoundingBox.DiagonalVector.Length() == 0 )
                        ResetSectionPlacement();

                    this.Invalidate( ValidationTypes.Section );
                    this.Invalidate( ValidationTypes.GraphicsCache );
                }
            }

            get
            {
                return m_xraySections;
            }
        }

        [Category( "Display Settings" )]
        [DisplayName( "Number of Sections" )]
        [Description( "Controls the number of sections shown when showing section display" )]
        public int NumberOfSections
        {
            get
            {
                return m_numSections;
            }
            set
            {
                // No range check is made. Section and GraphicsCache are invalidated only while
                // sections are shown.
                m_numSections = value;

                if ( m_showSectionDisplay )
                {
                    this.Invalidate( ValidationTypes.Section );
                    this.Invalidate( ValidationTypes.GraphicsCache );
                }
            }
        }

        [Category( "Display Settings" )]
        [DisplayName( "Section Z-Axis" )]
        [Description( "If TRUE we turn on sectioning of the Z axis" )]
        public bool SectionZAxis
        {
            get
            {
                return m_sectionZAxis;
            }
            set
            {
                // The Z, X and Y axis toggles share this pattern: store the flag, then place the
                // section box if it is empty and invalidate, but only while sections are shown.
                m_sectionZAxis = value;
                if ( m_showSectionDisplay )
                {
                    if ( SectionBoundingBox.DiagonalVector.Length() == 0 )
                        ResetSectionPlacement();

                    this.Invalidate( ValidationTypes.Section );
                    this.Invalidate( ValidationTypes.GraphicsCache );
                }
            }
        }

        [Category( "Display Settings" )]
        [DisplayName( "Section X-Axis" )]
        [Description( "If TRUE we turn on sectioning of the X axis" )]
        public bool SectionXAxis
        {
            get
            {
                return m_sectionXAxis;
            }
            set
            {
                m_sectionXAxis = value;

                if ( m_showSectionDisplay )
                {
                    if ( SectionBoundingBox.DiagonalVector.Length() == 0 )
                        ResetSectionPlacement();

                    this.Invalidate( ValidationTypes.Section );
                    this.Invalidate( ValidationTypes.GraphicsCache );
                }
            }
        }

        [Category( "Display Settings" )]
        [DisplayName( "Section Y-Axis" )]
        [Description( "If TRUE we turn on sectioning of the Y axis" )]
        public bool SectionYAxis
        {
            get
            {
                return m_sectionYAxis;
            }
            set
            {
                m_sectionYAxis = value;
                if ( m_showSectionDisplay )
                {
                    if ( SectionBoundingBox.DiagonalVector.Length() == 0 )
                        ResetSectionPlacement();

                    this.Invalidate( ValidationTypes.Section );
                    this.Invalidate( ValidationTypes.GraphicsCache );
                }
            }
        }

        public string StatusBarString
        {
            get
            {
                // Text is rebuilt from GetStatusString when none is cached or the StatusBarString
                // flag is invalid. Because the base GetStatusString returns null, a class that
                // does not override it rebuilds on every read.
                if ( m_statusBarString == null || !IsValid( ValidationTypes.StatusBarString ) )
                {
                    m_statusBarString = GetStatusString();
                    Validate( ValidationTypes.StatusBarString );
                }
                return m_statusBarString;
            }
            set
            {
                // A set value is returned by the getter only until the StatusBarString flag is
                // invalidated, after which GetStatusString replaces it.
                m_statusBarString = value;
                NotifyPropertyChanged( "StatusBarString" );
            }
        }

        public virtual string GetStatusString()
        {
            return null;
        }

        public virtual void PrintWindowStatus()
        {
            // Reads through StatusBarString so the cached or rebuilt text is what reaches the
            // ribbon status.
            string text = this.StatusBarString;

            VPGASubObjectCommands.GlobalFramework.UICallback.SetRibbonWindowStatus( text );
        }

        /// <summary>
        /// Plain access to the lazily created cache. Assigning only stores the reference.
        /// </summary>
        public GraphicsCache GraphicCache
        {
            get
            {
                return m_GraphicCache;
            }

            set
            {
                m_GraphicCache = value;
            }
        }

        public virtual ObjectOffsetType ObjectOffset
        {
            set
            {
                // Picks a pivot inside the local bounding box by normalized coordinates. The enum
                // names pair 0 with the minimum and 1 with the maximum on each axis, so
                // MinimumYZMaxumumX evaluates (1,0,0).
                IwVector3d point = NodePlacement.Origin;
                objectOffset = value;

                IwExtent3d bbox = LocalBoundingBox;
                switch ( objectOffset )
                {
                    case ObjectOffsetType.ObjectCenter:
                        point = bbox.Evaluate( 0.5, 0.5, 0.5 );
                        break;

                    case ObjectOffsetType.MinimumXYZ:
                        point = bbox.Evaluate( 0.0, 0.0, 0.0 );
                        break;

                    case ObjectOffsetType.MinimumYZMaxumumX:
                        point = bbox.Evaluate( 1.0, 0.0, 0.0 );
                        break;

                    case ObjectOffsetType.MinimumXZMaximumY:
                        point = bbox.Evaluate( 0.0, 1.0, 0.0 );
                        break;

                    case ObjectOffsetType.MinimumZMaximumXY:
                        point = bbox.Evaluate( 1.0, 1.0, 0.0 );
                        break;

                    case ObjectOffsetType.MinimumXYMaximumZ:
                        point = bbox.Evaluate( 0.0, 0.0, 1.0 );
                        break;

                    case ObjectOffsetType.MinimumYMaximumXZ:
                        point = bbox.Evaluate( 1.0, 0.0, 1.0 );
                        break;

                    case ObjectOffsetType.MaximumXYZ:
                        point = bbox.Evaluate( 1.0, 1.0, 1.0 );
                        break;
                    case ObjectOffsetType.MinimumXMaximumYZ:
                        point = bbox.Evaluate( 0.0, 1.0, 1.0 );
                        break;

                    case ObjectOffsetType.MinimumYCenterXZ:
                        point = bbox.Evaluate( 0.5, 0.0, 0.5 );
                        break;

                    case ObjectOffsetType.MinimumXCenterYZ:
                        point = bbox.Evaluate( 0.0, 0.5, 0.5 );
                        break;

                    case ObjectOffsetType.MinimumZCenterXY:
                        point = bbox.Evaluate( 0.5, 0.5, 0.0 );
                        break;

                    case ObjectOffsetType.MaximumYCenterYZ:
                        point = bbox.Evaluate( 0.5, 1.0, 0.5 );
                        break;

                    case ObjectOffsetType.MaximumZCenterXY:
                        point = bbox.Evaluate( 0.5, 0.5, 1.0 );
                        break;
                }

                // ObjectCenter resets the pivot to a default placement and does not use the
                // computed center. An enum value with no case keeps the node origin, read before
                // the switch, as the pivot point.
                if ( objectOffset == ObjectOffsetType.ObjectCenter )
                    NodePivotPlacement = new IwAxis2Placement( false );
                else
                {
                    NodePivotPlacement = new IwAxis2Placement( point );
                }
            }
            get
            {
                return objectOffset;
            }
        }
        #region Constructor

        /// <summary>
        /// Sets the defaults that field initializers do not cover: z-buffering on, no culling, and
        /// the color from Gfx.CurrentColor.
        /// </summary>
        public GraphicObject(Node parent) : base(parent)
        {
            ZBufferEnabled = true;
            CullMode = CullDirectionMode.None;

            // The IwColor constructor receives the current color's components in A, R, G, B order,
            // and the ObjectColor setter then stores them as scRGB.
            ObjectColor = new IwColor( Gfx.CurrentColor.A, Gfx.CurrentColor.R, Gfx.CurrentColor.G, Gfx.CurrentColor.B);

            DepthMode = DepthMode.NoDepthOffset;
        }

        public GraphicObject() : this(null)
        {
            DepthMode = DepthMode.NoDepthOffset;
        }

        /// <summary>
        /// Only the z-buffer and cull settings are copied here and depth mode is reset. The other
        /// fields keep their initial values unless the base copy constructor or CopyAttributesTo
        /// sets them.
        /// </summary>
        public GraphicObject(GraphicObject source, CopyConstructorFlags flags) : base(source,flags)
        {
            ZBufferEnabled = source.ZBufferEnabled;
            CullMode = source.CullMode;

            DepthMode = DepthMode.NoDepthOffset;
        }
        #endregion

        /// <summary>
        /// Within the disposed guard, releases the graphics cache, every output node, the
        /// constraint geometry, and the reference geometry only when this object is its parent. A
        /// reference parented elsewhere is left alone.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (!disposed)
                {
                    if ( disposing )
                    {
                        if ( m_GraphicCache != null )
                        {
                            m_GraphicCache.Dispose();
                            m_GraphicCache = null;
                        }

                        // Each child returned by GetOutputs is disposed, guarded by the null check
                        // on Outputs.
                        if ( Outputs != null )
                        {
                            foreach ( Node child in GetOutputs() )
                            {
                                child.Dispose();
                            }
                        }

                        if ( constraintGeometry != null )
                        {
                            constraintGeometry.Dispose();
                            constraintGeometry = null;
                        }

                        if ( referenceGeometry != null )
                        {
                            if ( referenceGeometry.Parent == this )
                            {
                                referenceGeometry.Dispose();
                                referenceGeometry = null;
                            }
                        }
                    }
                }
            }
            finally
            {
                // base.Dispose sits in finally, so the node is torn down even if a child or cache
                // Dispose throws. In that case the throw skips the following line that sets
                // disposed.
                base.Dispose( disposing );
            }

            disposed = true;
        }

        #region Serialization
        /// <summary>
        /// Runs before field data is read. These two values therefore hold for streams that do not
        /// carry them, and values present in the stream overwrite them.
        /// </summary>
        [System.Runtime.Serialization.OnDeserializing]
        private void OnDeserializingInit( System.Runtime.Serialization.StreamingContext sc )
        {
            m_disablePolygonalEdgeOnMesh = true;
            m_shaderDisplay = ShaderDisplayStyle.Default;
        }
        #endregion

        // Set up material information
        public void SetupMaterials(IwTArray<IwMaterialDefinition> materials)
        {
            // Materials is resized to the definition count and index i gets a material built from
            // the highlighted-textured template with definition i. Each material is also added to
            // the open context's material container.
            Materials.SetSize(materials.Size);
            for (int i = 0; i < materials.Size; ++i)
            {
                IwMaterialDefinition matDef = materials[i];
                Material material = Global.OpenContext.MaterialTemlateContainer[BuiltinMaterialType.HighlightedTextured].Instantiate();
                material.MaterialInformation = matDef;
                Global.OpenContext.MaterialContainer.AddChild(material);
                Materials[i] = new MaterialInstance(material, 5);
            }
        }

        /// <summary>
        /// With definitions, DisplayMaterials is turned on, which invalidates MaterialChanged once,
        /// and the overload above is used. Without them, numberMaterials is ignored for the
        /// definitions and only sizes the palette.
        /// </summary>
        public void SetupMaterials(int numberMaterials, IwTArray<IwMaterialDefinition> materials = null)
        {
            if ( materials != null )
            {
                DisplayMaterials = true;
                SetupMaterials( materials );
            }
            else
            {
                // Fills slots in the order red, purple, green, blue, cyan, yellow and returns once
                // numberMaterials slots are set, so 3 gives red, purple and green. Slots from
                // index 6 on stay as SetSize left them.
                Materials.SetSize( numberMaterials );

                Materials[0] = new MaterialInstance( Global.OpenContext.MaterialContainer.BasicRed, 5 );
                if ( numberMaterials == 1 ) return;
                Materials[1] = new MaterialInstance( Global.OpenContext.MaterialContainer.BasicPurple, 5 );
                if ( numberMaterials == 2 ) return;
                Materials[2] = new MaterialInstance( Global.OpenContext.MaterialContainer.BasicGreen, 5 );
                if ( numberMaterials == 3 ) return;
                Materials[3] = new MaterialInstance( Global.OpenContext.MaterialContainer.BasicBlue, 5 );
                if ( numberMaterials == 4 ) return;
                Materials[4] = new MaterialInstance( Global.OpenContext.MaterialContainer.BasicCyan, 5 );
                if ( numberMaterials == 5 ) return;
                Materials[5] = new MaterialInstance( Global.OpenContext.MaterialContainer.BasicYellow, 5 );
            }
        }

        #region Graphics Cache Management

        /// <summary>
        /// This function is used when we have changed something and have to rebuild the surface cache.
        /// </summary>
        public virtual void UpdateMeshes()
        {
        }

        /// <summary>
        /// Sums the point counts of screen-space edge caches whose type is Edges. The cache must
        /// already exist, because m_GraphicCache is read without a null check.
        /// </summary>
        public int GetTotalWireframePoints()
        {
            int count = 0;
            foreach (AbsGraphicsCacheMesh gcm in m_GraphicCache.MeshCaches)
            {
                AbsScreenSpaceEdgeGCM sseGCM = gcm as AbsScreenSpaceEdgeGCM;

                if (sseGCM != null && sseGCM.CacheType == GraphicsCacheObjType.Edges)
                    count += sseGCM.Points.Size;
            }
            return count;
        }

        /// <summary>
        /// Checks to see if this object can support a graphics cache, or if it is possible
        /// for some attribute to become lost such as in the intersection of a B-Rep with a curve.
        /// </summary>
        /// <returns>True if the geometry is valid, False otherwise</returns>
        public virtual bool IsValidGraphicObject()
        {
            return true;
        }

        public virtual void SetAllMeshesAttributes(bool staticMeshModified = true)
        {
        }

        /// <summary>
        /// Worker body for UpdateGraphicCachesWithProgress. e.Argument carries the object list, and
        /// each object's UpdateGraphicCache runs as a Parallel.For iteration.
        /// </summary>
        private static void bw_DoUpdateGraphicCaches( object sender, DoWorkEventArgs e )
        {
            IwTArray<GraphicObject> objects = e.Argument as IwTArray<GraphicObject>;

            System.ComponentModel.BackgroundWorker bg = sender as System.ComponentModel.BackgroundWorker;

            IwProgressPrinter printer = new IwProgressPrinter( bg );
            printer.SetCurrentOuterTask( "Creating Graphics", 0, 100 );

            bg.ReportProgress( 1, "Creating Graphics" );
            int numObj = objects.Size;
            int numDone = 0;

            // View repaints stay disabled while caches are built and are re-enabled in finally,
            // even if an iteration throws.
            Global.RepaintAllViewsDisabled = true;
            try
            {
                System.Threading.Tasks.Parallel.For( 0, numObj, i =>
                {
                    objects[i].UpdateGraphicCache();

                    // numDone is shared by the parallel iterations, so the increment and the
                    // report run under a lock on the list. For example, 4 objects report 25, 50,
                    // 75 and 100 in completion order.
                    lock ( objects )
                    {
                        bg.ReportProgress( (int)(100.0 * ++numDone / numObj), "Creating Graphics" );
                    }
                } );
            }
            finally
            {
                Global.RepaintAllViewsDisabled = false;
            }
        }

        public static void UpdateGraphicCachesWithProgress<TYPE>( IwTArray<TYPE> objects, string taskTitle ) where TYPE : GraphicObject
        {
            // Copies the typed objects into a GraphicObject list so the worker handles a single
            // element type. UI actions are switched off while the job runs.
            IwTArray<GraphicObject> geometryCaches = new IwTArray<GraphicObject>();

            foreach ( TYPE o in objects )
            {
                geometryCaches.Add( o as GraphicObject );
            }

            Global.CommandModeController.UIActionsTurnedOff = true;

            System.ComponentModel.BackgroundWorker bw = new System.ComponentModel.BackgroundWorker() { };
            bw.DoWork += bw_DoUpdateGraphicCaches;

            // The list is handed to RunJobWithProgress, which receives the worker as well. UI
            // actions are re-enabled once the call returns.
            VPGASubObjectCommands.GlobalFramework.UICallback.RunJobWithProgress( bw, geometryCaches, taskTitle, false );
            Global.CommandModeController.UIActionsTurnedOff = false;
        }

        /// <summary>
        /// Creates the cache on first use and rebuilds only what the validation flags mark as
        /// stale. Render, Pick and RayFire call it, so it must be cheap when everything is valid.
        /// </summary>
        public virtual void UpdateGraphicCache()
        {
            // Returns early when graphics are globally off or the object is hidden. A hidden
            // object keeps its old cache, or none, until an update runs while it is visible.
            if ( Global.GraphicsDisabled )
                return;

            if ( !IsVisible )
                return;

            try
            {
                // we want to do this no matter what when we wake up as we need the graphics object to invalidate the caches
                if (m_GraphicCache == null)
                {
                    // we need to make some graphic caches
                    m_GraphicCache = new GraphicsCache();

                    // We want to emphasize we have to recompute them, and rebuild them
                    Invalidate(ValidationTypes.GraphicsCache);
                }

                // Any one of these ten flags being invalid triggers a single UpdateMeshes, after
                // which all ten are marked valid. MaterialChanged is handled separately, so a
                // material-only change skips the mesh rebuild.
                if ( !IsValid( ValidationTypes.Color ) ||
                     !IsValid( ValidationTypes.Section ) ||
                     !IsValid( ValidationTypes.VertexColor ) ||
                     !IsValid( ValidationTypes.EdgeColor ) ||
                     !IsValid( ValidationTypes.DataChanged ) ||
                     !IsValid( ValidationTypes.GeneralGeometry ) ||
                     !IsValid( ValidationTypes.DisplayType ) ||
                    !IsValid( ValidationTypes.GeneralMeshAttributes ) ||
                     !IsValid( ValidationTypes.CacheEarly ) ||
                     !IsValid( ValidationTypes.CacheLate ) )
                {
                    UpdateMeshes();
                    Validate( ValidationTypes.Section );
                    Validate( ValidationTypes.Color );
                    Validate( ValidationTypes.DataChanged );
                    Validate( ValidationTypes.GeneralGeometry );
                    Validate( ValidationTypes.GeneralMeshAttributes );
                    Validate( ValidationTypes.VertexColor );
                    Validate( ValidationTypes.EdgeColor );
                    Validate( ValidationTypes.DisplayType );
                    Validate( ValidationTypes.CacheLate );
                    Validate( ValidationTypes.CacheEarly );
                }

                // Material changes are applied through SetAllMeshesAttributes, with true as its
                // staticMeshModified argument.
                if ( !IsValid( ValidationTypes.MaterialChanged ) )
                {
                    SetAllMeshesAttributes( true );
                    Validate( ValidationTypes.MaterialChanged );
                }
            }

            catch
            {
                // Exceptions are swallowed after a message. When UpdateMeshes throws, none of the
                // Validate calls run, so the next update tries again.
                IwAssert.Message( "Tessellation failed" );
            }
        }
        #endregion

        public override void Edited()
        {
            // Invalidates every cache flag except Parameters (CacheAll with the Parameters bit
            // cleared) before updating the node.
            Invalidate( ValidationTypes.CacheAll & ~ValidationTypes.Parameters );
            UpdateNode();
        }

        public override void Render( Viewport viewport )
        {
            // Analysis shading styles swap all face materials before drawing: zebra, draft-angle
            // lines, or solid color for curvature and distance. Other styles leave the current
            // materials in place.
            if ( ShaderDisplay == ShaderDisplayStyle.Zebra )
            {
                SetAllFacesToMaterial( BuiltInEffects.ZebraTextured );
            }
            else if ( ShaderDisplay == ShaderDisplayStyle.DraftAngle )
            {
                SetAllFacesToMaterial( BuiltInEffects.DraftAngleLines );
            }
            else if ( ShaderDisplay == ShaderDisplayStyle.Curvature || ShaderDisplay == ShaderDisplayStyle.Distance )
            {
                SetAllFacesToMaterial( BuiltInEffects.SolidColor );
            }

            // Draws only when a cache exists. Render does not create or refresh it.
            if ( m_GraphicCache != null )
                m_GraphicCache.Draw( this );
        }

        public void UpdateNodeGraphicsCache()
        {
            // Brep objects get a cache created if needed and set to display and pick both curves
            // and meshes before the update. Other types go straight to UpdateGraphicCache.
            UpdateNode();
            if ( this is VPGABrepObject )
            {
                if ( m_GraphicCache == null )
                {
                    // we need to make some graphic caches
                    m_GraphicCache = new GraphicsCache();

                    // We want to emphasize we have to recompute them
                    Invalidate( ValidationTypes.GraphicsCache );
                }

                m_GraphicCache.DisplayType = GraphicsCacheDisplayType.BothCurveAndMesh;
                m_GraphicCache.PickingType = GraphicsCachePickingType.BothCurveAndMesh;
            }
            UpdateGraphicCache();
        }

        public override void SelectionOff()
        {
            // Selection state lives in the open context's object executive. This object only
            // registers or unregisters itself there.
            Global.OpenContext.ObjectExec.SelectCallbackRemoveObject( this );
        }

        public override void SelectionOn( SelectAction action )
        {
            Global.OpenContext.ObjectExec.SelectCallbackAddObject( this, action );
        }

        public virtual bool Snap( VPGASubObjectCommands.IwSelectedPoint selectedPoint, VPGASubObjectCommands.IwSelectedPoint previousPoint, IwSnappingParameters optSnappingParameters, VPGASubObjectCommands.IwSubObjectFilterType pickingFilter, out VPGASubObjectCommands.IwSelectedPoint snappedPoint )
        {
            // Base offers no snap: snappedPoint is null and the result is false.
            snappedPoint = null;
            return false;
        }

        public virtual bool RayFire( IwVector3d rayPoint, IwVector3d rayVector, out SelectionHit rayHit )
        {
            // Refreshes the cache first, then lets the cache intersect the ray with this object.
            UpdateGraphicCache();
            return m_GraphicCache.RayFire( rayPoint, rayVector, this, out rayHit );
        }

        /// <summary>
        /// Given the selection level and the screen space (x,y) position it determines if
        /// an object has been selected and if so it returns the x,y and z index and an object position.
        /// </summary>
        /// <param name="subObjType">Type of selection depth (e.g. Object, Face, Edge)</param>
        /// <returns>True if the object has been picked</returns>
        public virtual bool Pick( VPGASubObjectCommands.SubObjectType subObjType, int x, int y)
        {
            // Maps the selection level to a filter and falls back to All for unlisted levels. It
            // then clears the bits of hidden element kinds so hidden edges, vertices or faces
            // cannot be picked.
            VPGASubObjectCommands.IwSubObjectFilterType selectionFilter;

            switch ( subObjType )
            {
                case VPGASubObjectCommands.SubObjectType.GeomObject:
                    selectionFilter = VPGASubObjectCommands.IwSubObjectFilterType.IwSubObjectFilter_All;
                    break;

                case VPGASubObjectCommands.SubObjectType.VertexSubType:
                    selectionFilter = VPGASubObjectCommands.IwSubObjectFilterType.IwSubObjectFilter_Vertices;
                    break;

                case VPGASubObjectCommands.SubObjectType.EdgeSubType:
                    selectionFilter = VPGASubObjectCommands.IwSubObjectFilterType.IwSubObjectFilter_Edges;
                    break;

                case VPGASubObjectCommands.SubObjectType.TriSubType:
                    selectionFilter = VPGASubObjectCommands.IwSubObjectFilterType.IwSubObjectFilter_Triangles;
                    break;

                default:
                    selectionFilter = VPGASubObjectCommands.IwSubObjectFilterType.IwSubObjectFilter_All;
                    break;
            }

            try
            {
                // For example, EdgeSubType with HideEdges set leaves the filter at None, and the
                // method returns false without picking.
                if ( HideEdges )
                    selectionFilter &= ~VPGASubObjectCommands.IwSubObjectFilterType.IwSubObjectFilter_Edges;
                if ( HideVertices )
                    selectionFilter &= ~VPGASubObjectCommands.IwSubObjectFilterType.IwSubObjectFilter_Vertices;
                if ( HideFaces )
                    selectionFilter &= ~VPGASubObjectCommands.IwSubObjectFilterType.IwSubObjectFilter_Triangles;

                if ( selectionFilter != VPGASubObjectCommands.IwSubObjectFilterType.IwSubObjectFilter_None )
                    return Pick( selectionFilter, x, y );
                else
                    return false;
            }
            catch
            {
                return false;
            }
        }

        public virtual bool Pick( VPGASubObjectCommands.IwSubObjectFilterType subObjFilter, int x, int y)
        {
            // Forwards with the arguments reordered to the screen-position overload.
            return Pick(x, y, subObjFilter);
        }

        public virtual bool PickWithGeometry( int screenX, int screenY, VPGASubObjectCommands.IwSubObjectFilterType pickingFilter )
        {
            IwAssert.Fails();
            return false;
        }

        public virtual bool Pick( int screenX, int screenY, VPGASubObjectCommands.IwSubObjectFilterType pickingFilter )
        {
            try
            {
                // The world transform is read before the cache update and handed to the cache pick
                // together with this object.
                IwMatrix wtrans = WorldTransformMatrix;
                UpdateGraphicCache();

                if ( m_GraphicCache == null )
                    return false;

                return m_GraphicCache.Pick( screenX, screenY, this, wtrans );
            }
            finally
            {
                // The shared world transform is reset in finally, whichever path returns.
                Global.ReSetCurrentWorldTransform();
            }
        }

        public virtual bool Pick( int screenX, int screenY, GraphicObject objectToHilight = null )
        {
            try
            {
                IwMatrix wtrans = WorldTransformMatrix;
                UpdateGraphicCache();

                // Highlighting defaults to this object when no other target is given.
                if ( objectToHilight == null )
                    objectToHilight = this;

                if ( m_GraphicCache == null )
                    return false;

                return m_GraphicCache.Pick( screenX, screenY, objectToHilight, wtrans );
            }
            finally
            {
                Global.ReSetCurrentWorldTransform();
            }
        }

        public virtual IwPseudoBox CreateNodeSpacePseudoBox( int x, int y, int x2, int y2 )
        {
            // Normalizes the drag rectangle so min and max hold whatever the drag direction, and
            // widens a zero-width or zero-height rectangle to one pixel. For example, (10,20) to
            // (10,5) becomes x 10..11 and y 5..20.
            int minx = Math.Min( x, x2 );
            int miny = Math.Min( y, y2 );
            int maxx = Math.Max( x, x2 );
            int maxy = Math.Max( y, y2 );

            if ( maxx == minx )
                maxx = minx + 1;
            if ( maxy == miny )
                maxy = miny + 1;

            // Create two lines that pass through the corner points and go along the current 
            // worldtransform's z-axis
            IwMatrix currentTransform = WorldTransformMatrix;
            // Node-space rays depend on the global world transform, so it is set to this object's
            // transform first. It is left set on return.
            Global.SetCurrentWorldTransform( currentTransform );

            IwVector3d point1;
            IwVector3d vector;
            // One node-space ray per rectangle corner, each a point plus a direction.
            Global.ActiveViewport.CreateNodeSpaceRay( minx, miny, this, out point1, out vector );

            IwVector3d point2;
            IwVector3d vector2;
            Global.ActiveViewport.CreateNodeSpaceRay( maxx, miny, this, out point2, out vector2 );

            IwVector3d point3;
            IwVector3d vector3;
            Global.ActiveViewport.CreateNodeSpaceRay( minx, maxy, this, out point3, out vector3 );

            IwVector3d point4;
            IwVector3d vector4;
            Global.ActiveViewport.CreateNodeSpaceRay( maxx, maxy, this, out point4, out vector4 );

            IwVector3d boundingSphereCenter = default(IwVector3d);
            double boundingSphereRadius = 0.0;

            IwExtent3d bound = this.LocalBoundingBox;
            // The sphere around the local box gives a center for placing the corners and a radius
            // for the box depth.
            bound.ComputeSphereBound( ref boundingSphereCenter, ref boundingSphereRadius );

            // Each corner ray is moved to its point closest to the sphere center, so all four
            // corners sit at the object's depth.
            point1 = IwGeometryUtilities.LineClosestPoint( point1, vector, boundingSphereCenter );
            point2 = IwGeometryUtilities.LineClosestPoint( point2, vector2, boundingSphereCenter );
            point3 = IwGeometryUtilities.LineClosestPoint( point3, vector3, boundingSphereCenter );
            point4 = IwGeometryUtilities.LineClosestPoint( point4, vector4, boundingSphereCenter );

            // The width and height edges are projected onto the plane perpendicular to the first
            // ray's direction, which removes any component along the view.
            IwVector3d originMinusPoint1 = point2 - point1;
            IwVector3d originMinusPoint2 = point3 - point1;
            vector.Unitize();

            IwVector3d lineToScreenSpace_X = default(IwVector3d);
            IwGeometryUtilities.VectorProjectToPlane( originMinusPoint1, vector, ref lineToScreenSpace_X );

            IwVector3d lineToScreenSpace_Y = default(IwVector3d);
            IwGeometryUtilities.VectorProjectToPlane( originMinusPoint2, vector, ref lineToScreenSpace_Y );

            double xLength = lineToScreenSpace_X.Length();
            double yLength = lineToScreenSpace_Y.Length();

            // A projection shorter than 1e-12 falls back to the node's X and Y axes so Unitize
            // never sees a near-zero vector.
            if ( xLength < 1e-12 || yLength < 1e-12 )
            {
                lineToScreenSpace_X = new IwVector3d( 1.0, 0.0, 0.0 );
                lineToScreenSpace_Y = new IwVector3d( 0.0, 1.0, 0.0 );
            }

            lineToScreenSpace_X.Unitize();
            lineToScreenSpace_Y.Unitize();

            // Make a pseudobox from pointToPlaneY +/- the vectors along its horizontal and vertical axis
            IwPseudoBox box = new IwPseudoBox();
            // The box basis is the projected width direction, the height direction and the ray, so
            // its faces line up with the screen rectangle.
            box.Init();
            box.SetBasis( lineToScreenSpace_X, lineToScreenSpace_Y, vector );
            box.AddPoint3d( point1 );
            box.AddPoint3d( point2 );
            box.AddPoint3d( point3 );
            box.AddPoint3d( point4 );

            // Extends the box ten sphere radii both ways along the ray from point1. Since point1
            // sits at the sphere center's depth, this covers the whole bounding sphere in depth.
            box.AddPoint3d( point1 - 10.0 * boundingSphereRadius * vector );
            box.AddPoint3d( point1 + 10.0 * boundingSphereRadius * vector );

            return box;
        }

        public virtual IwPseudoBox CreateWorldSpacePseudoBox( int x, int y, int x2, int y2 )
        {
            // Same rectangle normalization and one-pixel widening as the node-space version.
            int minx = Math.Min( x, x2 );
            int miny = Math.Min( y, y2 );
            int maxx = Math.Max( x, x2 );
            int maxy = Math.Max( y, y2 );

            if ( maxx == minx )
                maxx = minx + 1;
            if ( maxy == miny )
                maxy = miny + 1;

            // Create two lines that pass through the corner points and go along the current 
            // worldtransform's z-axis
            IwMatrix currentTransform = WorldTransformMatrix;
            Global.SetCurrentWorldTransform( currentTransform );

            IwVector3d point1;
            IwVector3d vector;
            // World-space rays, and only three corners: min-min, max-min and min-max. The fourth
            // corner is never added.
            Global.ActiveViewport.CreateWorldSpaceRay64( minx, miny, out point1, out vector );

            IwVector3d point2;
            IwVector3d vector2;
            Global.ActiveViewport.CreateWorldSpaceRay64( maxx, miny, out point2, out vector2 );

            IwVector3d point4;
            IwVector3d vector3;
            Global.ActiveViewport.CreateWorldSpaceRay64( minx, maxy, out point4, out vector3 );

            IwVector3d originMinusPoint1 = point2 - point1;
            IwVector3d originMinusPoint2 = point4 - point1;
            vector.Unitize();

            IwVector3d lineToScreenSpace_X = default(IwVector3d);
            IwGeometryUtilities.VectorProjectToPlane( originMinusPoint1, vector, ref lineToScreenSpace_X );

            IwVector3d lineToScreenSpace_Y = default(IwVector3d);
            IwGeometryUtilities.VectorProjectToPlane( originMinusPoint2, vector, ref lineToScreenSpace_Y );

            double xLength = lineToScreenSpace_X.Length();
            double yLength = lineToScreenSpace_Y.Length();

            if ( xLength < 1e-12 || yLength < 1e-12 )
            {
                lineToScreenSpace_X = new IwVector3d( 1.0, 0.0, 0.0 );
                lineToScreenSpace_Y = new IwVector3d( 0.0, 1.0, 0.0 );
            }

            lineToScreenSpace_X.Unitize();
            lineToScreenSpace_Y.Unitize();

            // Make a pseudobox from pointToPlaneY +/- the vectors along its horizontal and vertical axis
            IwPseudoBox box = new IwPseudoBox();
            box.Init();
            box.SetBasis( lineToScreenSpace_X, lineToScreenSpace_Y, vector );
            box.AddPoint3d( point1 );
            box.AddPoint3d( point2 );
            box.AddPoint3d( point4 );
            // The depth extent is a fixed 1e6 units each way along the ray rather than a size
            // taken from the object.
            box.AddPoint3d( point1 - 1e6 * vector );
            box.AddPoint3d( point1 + 1e6 * vector );

            return box;
        }

        public virtual bool IsInsideOf( IwPseudoBox box, bool fullyInside )
        {
            // Passes the node placement with its scale replaced by ones and supplies NodeScale
            // separately to the cache test. With no cache, the object counts as inside.
            if ( GraphicCache != null )
            {
                IwAxis2Placement iwAxis = NodePlacement;
                iwAxis.Scale = new IwVector3d( 1.0, 1.0, 1.0 );

                return GraphicCache.IsInsideOf( box, fullyInside, iwAxis, NodeScale );
            }

            return true;
        }
    }
}
