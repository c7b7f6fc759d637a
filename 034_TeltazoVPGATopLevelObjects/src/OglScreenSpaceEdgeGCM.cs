using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Teltazo.SolidsSharp.Mesh;

namespace Teltazo.VPGATopLevelObjects
{
    public class OglScreenSpaceEdgeGCM : AbsScreenSpaceEdgeGCM
    {
        #region Implementation/Fields ...

        #region Public Interface ...
        /// <summary>
        /// Get, but don't set, the indexed mesh.
        /// </summary>
        public IndexedOpenGLMesh Mesh { get { return m_gl.Mesh; } }
        /// <summary>
        /// Get, but don't set, the attribute manager.
        /// </summary>
        public AttributeManager Attribs { get { return m_gl.Attribs; } }
        #endregion
        private OglCommon m_gl = new OglCommon( null, MeshPrimitiveType.MESH_TRIANGLES, true );
        #endregion

        #region Construction/Destruction/Initialization ...
        /// <summary>
        /// Generate a new cache from a reference cache.
        /// </summary>
        /// <param name="referencedCache"  type="OglScreenSpaceEdgeGCM"
        /// > The reference cache.</param>
        /// <param name="baseColor"  type="IwColor"> The base color.</param>
        /// <param name="cacheType"  type="GraphicsCacheObjType" default="GraphicsCacheObjType.Unknown"
        /// > See GraphicsCacheObjType.</param>
        /// <param name="shadingEnabled"  type="bool" default="true"> False to disable 
        /// shading.</param>
        public OglScreenSpaceEdgeGCM( OglScreenSpaceEdgeGCM referencedCache, IwColor baseColor, GraphicsCacheObjType cacheType = GraphicsCacheObjType.Unknown, bool shadingEnabled = true ) :
            base( baseColor, cacheType, true )
        {
            IndexedOpenGLMesh refMesh = referencedCache.Mesh;
            IndexedOpenGLMesh mesh = new IndexedOpenGLMesh( MeshPrimitiveType.MESH_TRIANGLES, refMesh, false );
            // The mesh is copied from the reference without sharing it. The gizmo flag comes from
            // the reference cache, not from cacheType.
            m_gl = new OglCommon( mesh, MeshPrimitiveType.MESH_TRIANGLES, referencedCache.CacheType == GraphicsCacheObjType.Gizmo );
            Mesh.ResetIndices();
            IwTArray<int> edges = new IwTArray<int>();
            refMesh.GetIndices( edges );
            // The reference index list is copied into material slot 0, so every edge starts in the
            // base colour until SetAttributes sorts them.
            Mesh.AddIndices( 0, edges );
            Points = new IwTArray<IwVector3f>();
            Points.Append( referencedCache.Points );

            TAttributeManager attribs = Attribs as TAttributeManager;
            attribs.Attributes.ReSet();
            // One attribute per cylinder, and each cylinder has two points. For example, 20 copied
            // points give 10 attributes.
            attribs.Attributes.SetSize( Points.Size / 2 );

            NumCylinders = 0;

            if ( cacheType == GraphicsCacheObjType.Gizmo )
            {
                this.SizeInPixelUnits = Global.PlatformSettings.GizmoRadius;
                Mesh.DrawEdgesAsCylinders( true );
            }
            else
            {
                this.SizeInPixelUnits = Global.PlatformSettings.EdgeThicknessPixels;

                //This allows the whole cylinder to be written to the depth buffer, which reduces visual artifacts in Solidworks.
                if ( IwgfxInterface.GetUsingSolidworks() )
                    Mesh.DrawEdgesAsCylinders( false );
            }
            this.Scales = new IwTArray<float>();

            this.ShadingEnabled = shadingEnabled;

            var selectedEdgeColor = Global.PlatformSettings.SubObjHighlightColor;
            var hoveredEdgeColor = Global.PlatformSettings.HoverColor;
            var hoveredHighlightedEdgeColor = Global.PlatformSettings.HoverHighlightColor;
            var laminaEdgeColor = Global.PlatformSettings.LaminaEdgeColor;
            var partialCreaseEdgeColor = Global.PlatformSettings.PartialCreaseEdgeColor;
            var creaseEdgeColor = Global.PlatformSettings.CreaseEdgeColor;
            var boundaryEdgeColor = Global.PlatformSettings.BoundaryEdgeColor;

            // Material slots are fixed: 0 base, 1 selected, 2 hovered, 3 hovered and highlighted,
            // 4 lamina, 5 partial crease, 6 crease, 7 boundary. The numbers written into
            // Attributes by SetAttributes select these slots.
            attribs.AddMaterial( 0, baseColor.ToVector3d(), 0 );
            attribs.AddMaterial( 1, selectedEdgeColor.ToVector3d(), 0 );
            attribs.AddMaterial( 2, hoveredEdgeColor.ToVector3d(), 0 );
            attribs.AddMaterial( 3, hoveredHighlightedEdgeColor.ToVector3d(), 0 );
            attribs.AddMaterial( 4, laminaEdgeColor.ToVector3d(), 0 );
            attribs.AddMaterial( 5, partialCreaseEdgeColor.ToVector3d(), 0 );
            attribs.AddMaterial( 6, creaseEdgeColor.ToVector3d(), 0 );
            attribs.AddMaterial( 7, boundaryEdgeColor.ToVector3d(), 0 );

            // Only the base material starts visible. The other slots are switched on by
            // SetAttributes once an edge uses them.
            Mesh.SetMaterialVisibility( 0, true );
            Mesh.SetMaterialVisibility( 1, false );
            Mesh.SetMaterialVisibility( 2, false );
            Mesh.SetMaterialVisibility( 3, false );
            Mesh.SetMaterialVisibility( 4, false );
            Mesh.SetMaterialVisibility( 5, false );
            Mesh.SetMaterialVisibility( 6, false );
            Mesh.SetMaterialVisibility( 7, false );

            this.Transparency = 0;
        }
        /// <summary>
        /// Generate a new (empty) cache.
        /// </summary>
        /// <param name="baseColor"  type="IwColor"> The base color.</param>
        /// <param name="cacheType"  type="GraphicsCacheObjType" default="GraphicsCacheObjType.Unknown"
        /// > See GraphicsCacheObjType.</param>
        /// <param name="shadingEnabled"  type="bool" default="true"> False to disable 
        /// lighting.</param>
        public OglScreenSpaceEdgeGCM( IwColor baseColor, GraphicsCacheObjType cacheType = GraphicsCacheObjType.Unknown, bool shadingEnabled = true ) :
            base( baseColor, cacheType, true )
        {
            NumCylinders = 0;

            // The mesh is created here, so this constructor starts with no points and no indices.
            m_gl.Attribs.Mesh = new IndexedOpenGLMesh( MeshPrimitiveType.MESH_TRIANGLES, cacheType == GraphicsCacheObjType.Gizmo );
            if ( cacheType == GraphicsCacheObjType.Gizmo )
            {
                this.SizeInPixelUnits = Global.PlatformSettings.GizmoRadius;
                Mesh.DrawEdgesAsCylinders( true );
            }
            else
            {
                this.SizeInPixelUnits = Global.PlatformSettings.EdgeThicknessPixels;

                //This allows the whole cylinder to be written to the depth buffer, which reduces visual artifacts in Solidworks.
                if ( IwgfxInterface.GetUsingSolidworks() )
                    Mesh.DrawEdgesAsCylinders( false );
            }
            this.Scales = new IwTArray<float>();

            this.ShadingEnabled = shadingEnabled;

            var selectedEdgeColor = Global.PlatformSettings.SubObjHighlightColor;
            var hoveredEdgeColor = Global.PlatformSettings.HoverColor;
            var hoveredHighlightedEdgeColor = Global.PlatformSettings.HoverHighlightColor;
            var laminaEdgeColor = Global.PlatformSettings.LaminaEdgeColor;
            var partialCreaseEdgeColor = Global.PlatformSettings.PartialCreaseEdgeColor;
            var creaseEdgeColor = Global.PlatformSettings.CreaseEdgeColor;
            var boundaryEdgeColor = Global.PlatformSettings.BoundaryEdgeColor;

            var attribs = Attribs as TAttributeManager;
            // Same slot layout as in the copying constructor. Any change must be made in both
            // constructors and in OnDrawingInternal.
            attribs.AddMaterial( 0, baseColor.ToVector3d(), 0 );
            attribs.AddMaterial( 1, selectedEdgeColor.ToVector3d(), 0 );
            attribs.AddMaterial( 2, hoveredEdgeColor.ToVector3d(), 0 );
            attribs.AddMaterial( 3, hoveredHighlightedEdgeColor.ToVector3d(), 0 );
            attribs.AddMaterial( 4, laminaEdgeColor.ToVector3d(), 0 );
            attribs.AddMaterial( 5, partialCreaseEdgeColor.ToVector3d(), 0 );
            attribs.AddMaterial( 6, creaseEdgeColor.ToVector3d(), 0 );
            attribs.AddMaterial( 7, boundaryEdgeColor.ToVector3d(), 0 );

            Mesh.SetMaterialVisibility( 0, true );
            Mesh.SetMaterialVisibility( 1, false );
            Mesh.SetMaterialVisibility( 2, false );
            Mesh.SetMaterialVisibility( 3, false );
            Mesh.SetMaterialVisibility( 4, false );
            Mesh.SetMaterialVisibility( 5, false );
            Mesh.SetMaterialVisibility( 6, false );
            Mesh.SetMaterialVisibility( 7, false );

            this.Transparency = 0;
        }
        /// <summary>
        /// Dispose if disposing.
        /// </summary>
        /// <param name="disposing"  type="bool"> True to dispose.</param>
        protected override void Dispose( bool disposing )
        {
            if ( disposing )
            {
                m_gl.Dispose();
            }
        }
        #endregion

        #region Public Interface ...
        /// <summary>
        /// Set model/view matrix.
        /// </summary>
        /// <param name="modelView"  type="double[]"> The model view.</param>
        public override void SetModelViewMatrix( double[] modelView )
        {
            if ( Mesh != null )
                Mesh.ObjectToWorldTransform( modelView );
        }
        /// <summary>
        /// Call this when it's time to draw a graphics object via hardware.  Typically
        /// this is via OpenGL.
        /// </summary>
        /// <param name="worldTransform"  type="IwMatrix"> See IwMatrix.
        /// </param>
        /// <param name="graphicNode"  type="GraphicObject" default="null"> See 
        /// GraphicObject.</param>
        public override void Draw( IwMatrix worldTransform, GraphicObject graphicNode = null )
        {
            m_gl.DrawOgl( this, worldTransform, graphicNode );
        }
        /// <summary>
        /// Reset attribute buffer.
        /// </summary>
        public override void ResetAttributeBuffer()
        {
            m_gl.ResetAttributeBufferOgl( this );
        }
        /// <summary>
        /// Gets indices.
        /// </summary>
        /// <returns>
        /// The indices.
        /// </returns>
        public override IwTArray<int> GetIndices()
        {
            return m_gl.GetIndicesOgl( this );
        }
        #region Picking ...
        /// <summary>
        /// Compute pick tolerance.
        /// </summary>
        /// <param name="pointOnObject"  type="IwVector3d"> The point on object.</param>
        /// <returns>
        /// The pick tolerance.
        /// </returns>
        public override double ComputePickTolerance( IwVector3d pointOnObject )
        {
            // The pick tolerance is one and a half pixels measured at the picked point, so it
            // stays constant on screen at any zoom.
            return OglCommon.ComputeOnePixelSize( pointOnObject ) * 1.5;
        }
        #endregion
        /// <summary>
        /// Set base color.
        /// </summary>
        /// <param name="color">IwColor color</param>
        protected override void SetBaseColor( IwColor color )
        {
            TAttributeManager attribs = Attribs as TAttributeManager;
            if ( attribs != null )
                attribs.SetMaterial( 0, new IwVector3f( color.R / 255f, color.G / 255f, color.B / 255f ), 0 );
        }
        #region Edit... Mesh construction methods.
        /// <summary>
        /// On drawing internal.
        /// </summary>
        /// <param name="graphicNode"  type="GraphicObject"> The graphic node.</param>
        public override void OnDrawingInternal( GraphicObject graphicNode )
        {
            double radius = 0f;

            // Every branch below rebuilds radius, visibility and material state on each draw,
            // because SetAttributes and joins can change them between frames.
            Mesh.DrawAsGizmo( true );

            if ( CacheType == GraphicsCacheObjType.Gizmo )
            {
                Mesh.DrawEdgesAsCylinders( true );
                this.SizeInPixelUnits = Global.PlatformSettings.GizmoRadius;

                radius = ComputeNodeSpaceRadius( graphicNode );
                // The gizmo path lists every attribute index in slot 0 and returns early. Gizmos
                // therefore never use the state colours or edge widths below.
                Mesh.SetCylinderRadius( radius * SizeInPixelUnitsScaleFactor );

                int size = ( Attribs as TAttributeManager ).Attributes.Size;
                Mesh.SetMaterialVisibility( 0, true );
                Mesh.ResetIndices();
                IwTArray<int> edgeIndices = new IwTArray<int>( size, size );
                for ( int i = 0; i < size; i++ )
                {
                    edgeIndices[i] = i;
                }
                Mesh.AddIndices( 0, edgeIndices );
                return;
            }
            else if ( CacheType == GraphicsCacheObjType.CrossHatch )
            {
                Mesh.DrawEdgesAsCylinders( false );
                // Cross-hatch and section edges use half the configured pixel thickness as their
                // radius.
                Mesh.SetCylinderRadius( Global.PlatformSettings.EdgeThicknessPixels / 2.0 );

                var hatchAttribs = Attribs as TAttributeManager;
                int size = hatchAttribs.Attributes.Size;
                Mesh.SetMaterialVisibility( 0, true );
                Mesh.ResetIndices();
                IwTArray<int> edgeIndices = new IwTArray<int>( size, size );
                for ( int i = 0; i < size; i++ )
                {
                    edgeIndices[i] = i;
                }
                Mesh.AddIndices( 0, edgeIndices );

                // Cross-hatch colour depends on GetUsingSolidworks: yellow when true, mid grey
                // otherwise.
                if ( IwgfxInterface.GetUsingSolidworks() )
                    hatchAttribs.SetMaterial( 0, new IwVector3d( 1, 1, 0 ), 0 );
                else
                    hatchAttribs.SetMaterial( 0, new IwVector3d( 0.5, 0.5, 0.5 ), 0 );
                Mesh.SetMaterial( 0, BuiltInEffects.BUILTIN_FSTDSHADE );
                return;
            }
            else if ( CacheType == GraphicsCacheObjType.Section )
            {
                Mesh.DrawEdgesAsCylinders( false );
                Mesh.SetCylinderRadius( Global.PlatformSettings.EdgeThicknessPixels / 2.0 );

                var sectionAttribs = Attribs as TAttributeManager;
                int size = sectionAttribs.Attributes.Size;
                Mesh.SetMaterialVisibility( 0, true );
                Mesh.ResetIndices();
                IwTArray<int> edgeIndices = new IwTArray<int>( size, size );
                for ( int i = 0; i < size; i++ )
                {
                    edgeIndices[i] = i;
                }
                Mesh.AddIndices( 0, edgeIndices );

                // Section colour depends on GetUsingSolidworks: black when true, mid grey
                // otherwise.
                if ( IwgfxInterface.GetUsingSolidworks() )
                    sectionAttribs.SetMaterial( 0, new IwVector3d( 0, 0, 0 ), 0 );
                else
                    sectionAttribs.SetMaterial( 0, new IwVector3d( 0.5, 0.5, 0.5 ), 0 );
                Mesh.SetMaterial( 0, BuiltInEffects.BUILTIN_FSTDSHADE );
                return;
            }
            else if ( graphicNode is VPGABrepObject || graphicNode is VPGARefObject )
            {
                //This fixes an artifact in Solidworks where polygon meshes are covering the curves.
                Mesh.DrawEdgesAsCylinders( false );
                Mesh.SetCylinderRadius( Global.PlatformSettings.EdgeThicknessPixels );
            }
            else if ( IwgfxInterface.GetUsingSolidworks() )
            {
                Mesh.DrawEdgesAsCylinders( false );
                Mesh.SetCylinderRadius( Global.PlatformSettings.EdgeThicknessPixels );
                Mesh.SetAllToMaterial( BuiltInEffects.BUILTIN_FSTDSHADE );
            }
            else
            {
                Mesh.DrawEdgesAsCylinders( true );
                this.SizeInPixelUnits = Global.PlatformSettings.EdgeThicknessPixels;

                // Halved because ComputeNodeSpaceRadius returns a diameter, for example 4 becomes
                // a radius of 2.
                radius = ComputeNodeSpaceRadius( graphicNode ) / 2; //Radius currently is the Diameter of the object, so shrink it in half.

                Mesh.SetCylinderRadius( radius * this.SizeInPixelUnitsScaleFactor );
            }

            if ( !IwgfxInterface.BackEdgesAreEnabled() )
            {
                //Cylinder caps have really problematic normals that we have yet to figure out, so since we don't
                //"see" them anyway we render all cylinder edges as transparent to eliminate their normals from result.
                if ( graphicNode != null && graphicNode.Transparency > 0 && graphicNode.UseTransparency ) //These rules are pretty confusing. 
                    Mesh.SetTransparency( graphicNode.Transparency / 100.0 ); //Transparency for subd caps.
                else
                    Mesh.SetTransparency( Transparency / 100.0 );
            }

            var radiusz = ( float )Global.PlatformSettings.EdgeThicknessPixels * ( float )SizeInPixelUnitsScaleFactor;
            radiusz = ( float )radius;
            // Material 4 (lamina) gets no width here and keeps whatever width it had before.
            Mesh.SetEdgeWidth( 0, radiusz ); //Single.
            Mesh.SetEdgeWidth( 6, radiusz ); //Crease.
            Mesh.SetEdgeWidth( 1, radiusz ); //Selected.
            Mesh.SetEdgeWidth( 3, radiusz ); //Hovered and highlighted.
            Mesh.SetEdgeWidth( 7, radiusz ); //Boundary.
            Mesh.SetEdgeWidth( 5, radiusz ); //PartialCrease.
            Mesh.SetEdgeWidth( 2, radiusz ); //Hovered.

            var selectedEdgeColor = Global.PlatformSettings.SubObjHighlightColor;
            var hoveredEdgeColor = Global.PlatformSettings.HoverColor;
            var hoveredHighlightedEdgeColor = Global.PlatformSettings.HoverHighlightColor;
            var laminaEdgeColor = Global.PlatformSettings.LaminaEdgeColor;
            var partialCreaseEdgeColor = Global.PlatformSettings.PartialCreaseEdgeColor;
            var creaseEdgeColor = Global.PlatformSettings.CreaseEdgeColor;
            var boundaryEdgeColor = Global.PlatformSettings.BoundaryEdgeColor;

            var attribs = Attribs as TAttributeManager;

            // The base colour is only refreshed for types that do not force their own slot 0
            // colour above.
            if ( CacheType != GraphicsCacheObjType.Gizmo && CacheType != GraphicsCacheObjType.CrossHatch
                && CacheType != GraphicsCacheObjType.OpenMeshEdges && CacheType != GraphicsCacheObjType.Section )
                attribs.SetMaterial( 0, BaseColor.ToVector3d(), 0 );

            // Open mesh edges are shown only when the editing mesh, or the mesh behind an editing
            // subd, has DisplayOpenEdge set. With no such mesh they are hidden.
            if ( CacheType == GraphicsCacheObjType.OpenMeshEdges )
            {
                var mesh = Global.CurrentEditingObject as VPGAMeshObject;
                if ( mesh == null )
                {
                    var subd = Global.CurrentEditingObject as VPGASubDObject;
                    if ( subd != null )
                        mesh = subd.ReferenceGeometry as VPGAMeshObject;
                }

                var displayEdges = false;
                if ( mesh != null )
                    displayEdges = mesh.DisplayOpenEdge;

                Mesh.SetMaterialVisibility( 0, displayEdges );
            }

            attribs.SetMaterial( 1, selectedEdgeColor.ToVector3d(), 0 );
            attribs.SetMaterial( 2, hoveredEdgeColor.ToVector3d(), 0 );
            attribs.SetMaterial( 3, hoveredHighlightedEdgeColor.ToVector3d(), 0 );
            attribs.SetMaterial( 4, laminaEdgeColor.ToVector3d(), 0 );
            attribs.SetMaterial( 5, partialCreaseEdgeColor.ToVector3d(), 0 );
            attribs.SetMaterial( 6, creaseEdgeColor.ToVector3d(), 0 );
            attribs.SetMaterial( 7, boundaryEdgeColor.ToVector3d(), 0 );

            Mesh.DrawOverReferenceGeom( this.DrawOverReferenceGeom );

            // Mesh and implicit subd are the only two object grpahics types using DepthMode.SomeDepthOffset
            // that use OglScreenSpaceEdgeGCM so this is safe. Unlike M_EDGES_TAG and M_MESH_FACES_TAG,
            // these attributes are not pushed consistently between mesh & implicitsubd background refresh
            // vs active object redraw, so we must have a fixed test to avoid ghost outlines.
            if ( graphicNode != null && graphicNode.DepthMode == DepthMode.SomeDepthOffset )
            {
                // OpenGL value is half-length of bounding box diagonal.
                double value = OglShadedGraphicsCacheMesh.CalculateBackwardOffsetValue( graphicNode.WorldSpaceBoundingBox );
                // The offset is half the computed value, scaled by the context's push-back factor.
                Mesh.SetBackwardOffset( value * Global.OpenContext.ObjectZPushBackScale / 2.0 );
            }
            else
            {
                Mesh.SetBackwardOffset( 0.0 );
            }
        }
        /// <summary>
        /// Gets attributes.
        /// </summary>
        /// <returns>
        /// The attributes.
        /// </returns>
        public override int[] GetAttributes()
        {
            var attribs = Attribs as TAttributeManager;

            // Returns null rather than an empty array when there are no attributes. Callers such
            // as JoinWith index the result directly.
            if ( Mesh != null && attribs.Attributes.Size > 0 )
            {
                return attribs.Attributes.CreateArrayCopy();
            }
            return null;
        }
        /// <summary>
        /// Gets the points.
        /// </summary>
        /// <returns>
        /// The points.
        /// </returns>
        public override IwTArray<IwVector3d> GetPoints()
        {
            // Each point is widened from float to double. The capacity is set up front, so the
            // copy does not grow the array.
            IwTArray<IwVector3d> pts = new IwTArray<IwVector3d>( Points.Size );
            foreach ( IwVector3f pnt in Points )
            {
                pts.Add( new IwVector3d( pnt ) );
            }
            return pts;
        }
        /// <summary>
        /// Add 3d vector.
        /// </summary>
        /// <param name="startPnt"  type="IwVector3d"> The start point.</param>
        /// <param name="direction"  type="IwVector3d"> The direction.</param>
        /// <param name="bodyLength"  type="double"> Length of the body.</param>
        /// <param name="bodyRadius"  type="double"> Radius if the body.</param>
        /// <param name="tipLength"  type="double"> Length of the tip.</param>
        /// <param name="tipRadius"  type="double"> Radius if the body.</param>
        public override void Add3DVector( IwVector3d startPnt, IwVector3d direction, double bodyLength, double bodyRadius, double tipLength, double tipRadius )
        {
            // An arrow uses two segments: the body from the start point, then the tip continuing
            // from the body's end. bodyRadius and tipRadius are not stored.
            Mesh.DrawEdgesAsArrows( true, false );
            // The direction is unitized in place, so the caller's vector is changed.
            direction.Unitize();

            Points.Add( startPnt );
            Points.Add( ( startPnt + ( bodyLength * direction ) ) );
            Points.Add( ( startPnt + ( bodyLength * direction ) ) );
            Points.Add( ( startPnt + ( ( bodyLength + tipLength ) * direction ) ) );
        }
        /// <summary>
        /// Add cylinder.
        /// </summary>
        /// <param name="startPnt"  type="IwVector3d"> The start point.</param>
        /// <param name="direction"  type="IwVector3d"> The direction.</param>
        /// <param name="bodyLength"  type="double"> Length of the body.</param>
        /// <param name="bodyRadius"  type="double"> Radius if the body.</param>
        public override void AddCylinder( IwVector3d startPnt, IwVector3d direction, double bodyLength, double bodyRadius )
        {
            // Cylinders drawn through this path are scaled by two.
            Mesh.SetCylinderScaleFactor( 2.0 );

            direction.Unitize();

            Points.Add( startPnt );
            Points.Add( ( startPnt + ( bodyLength * direction ) ) );
        }
        /// <summary>
        /// Get mesh edge end points.
        /// </summary>
        /// <param name="edgeID">int edge ID</param>
        /// <param name="startPnt">IwVector3d out param start point</param>
        /// <param name="endPnt">IwVector3d out param end point</param>
        public void GetMeshEdgeEndPoints( int edgeID, out IwVector3d startPnt, out IwVector3d endPnt )
        {
            // Edge N uses points 2N and 2N + 1. The ID must be below Points.Size / 2.
            IwVector3f startPntf = Points[edgeID * 2];
            IwVector3f endPntf = Points[edgeID * 2 + 1];

            startPnt = new IwVector3d( startPntf.x, startPntf.y, startPntf.z );
            endPnt = new IwVector3d( endPntf.x, endPntf.y, endPntf.z );
        }
        /// <summary>
        /// Removes the highlights.
        /// </summary>
        /// <param name="removeHiddenAlso">True to remove any hidden faces</param>
        public override void RemoveHighlights( bool removeHiddenAlso )
        {
            TAttributeManager attribs = Attribs as TAttributeManager;

            for ( int i = 0; i < attribs.Attributes.Size; i++ )
            {
                // Hidden edges are marked with int.MaxValue. They are kept unless removeHiddenAlso
                // is set. The non-short-circuit | is harmless here, since both sides are plain
                // booleans.
                if ( !( attribs.Attributes[i] == int.MaxValue ) | removeHiddenAlso )
                    attribs.Attributes[i] = 0;
            }
        }
        /// <summary>
        /// Update vertex positions.
        /// </summary>
        public override void UpdateVertexPositions()
        {
            // Only the vertex positions are pushed. The attribute buffer is left alone, so edge
            // states and hidden markers survive.
            if ( Points.Size == 0 )
                return;

            Mesh.AddEdges( Points );
            // The tree is flagged for rebuilding because the geometry changed under it.
            m_forceTreeRebuild = true;
        }
        /// <summary>
        /// Generates a mesh.
        /// </summary>
        /// <param name="mirror">The mirror.</param>
        public override void GenerateMesh( IwMatrix mirror = null )
        {
            // Fewer than two points cannot form a single edge, so the mesh is left untouched.
            if ( Points.Size < 2 )
                return;

            // The sentinel tells JoinWith that this cache is not a joined symmetric pair. Every
            // JoinWith test compares against this value.
            FirstMirrorId = 99999999; //This is properly initialized to the appropriate value in the JoinWith method.

            Mesh.AddEdges( Points );

            // The attribute buffer is rebuilt after the edges are pushed, so its size follows the
            // new geometry.
            ResetAttributeBuffer();
            // NumCylinders is only derived when still zero, so a count set earlier is kept. Two
            // points per cylinder: 12 points give 6.
            if ( NumCylinders == 0 )
                NumCylinders = Points.Size / 2;
            if ( Points.Size == 0 )
            {
                Teltazo.SolidsSharp.Core.IwAssert.Fails();
            }
            m_forceTreeRebuild = true;
        }
        /// <summary>
        /// Draw as arrows
        /// </summary>
        /// <param name="pointOnBothEnds">True to have arrows drawn on both ends.</param>
        public override void DrawAsArrows( bool pointOnBothEnds = false )
        {
            GenerateMesh();
            Mesh.DrawEdgesAsArrows( true, pointOnBothEnds );
        }
        /// <summary>
        /// Sets the hidden faces on the mesh.
        /// </summary>
        /// <param name="facesToHide">An array of ints that are the indices of the faces to hide.</param>
        public override void HideFaces( IwTArray<int> facesToHide )
        {
            TAttributeManager attribs = Attribs as TAttributeManager;

            foreach ( int i in facesToHide )
            {
                // int.MaxValue is the hidden marker checked by every SetAttributes overload and by
                // JoinWith. Each index must be below Attributes.Size.
                attribs.Attributes[i] = int.MaxValue;
            }
        }
        /// <summary>
        /// Reset all faces to not be hidden.
        /// </summary>
        public void UnhideAllFaces()
        {
            TAttributeManager attribs = Attribs as TAttributeManager;

            for ( int i = 0; i < attribs.Attributes.Size; i++ )
            {
                attribs.Attributes[i] = 0;
            }
        }
        /// <summary>
        /// Joins this cache with another one into a new cache.
        /// </summary>
        /// <param name="otherGCM">The other GCM</param>
        /// <returns>
        /// An AbsScreenSpaceMesh.
        /// </returns>
        public override AbsScreenSpaceMesh JoinWith( AbsScreenSpaceMesh otherGCM )
        {
            if ( otherGCM == null )
                throw new ArgumentNullException( "other" );

            OglScreenSpaceEdgeGCM other = otherGCM as OglScreenSpaceEdgeGCM;
            OglScreenSpaceEdgeGCM ret = new OglScreenSpaceEdgeGCM( BaseColor, CacheType, false ); //Don't enable shading.

            // If either cache has no cylinders, an empty cache is returned. It has no points,
            // mapping or attributes, even if the other cache does.
            if ( other.NumCylinders == 0 || NumCylinders == 0 )
                return ret;

            //Build set of edge IDs in 'other' for faster search below. 
            HashSet<int> seenEdgeIds = new HashSet<int>( other.Mapper.GetAllUniqueIds() );

            //Generate just the vertices first.
            IwTArray<IwVector3f> allPoints = new IwTArray<IwVector3f>();

            var thisAttribs = GetAttributes();

            //Check for existence of symmetry cache.
            if ( other.FirstMirrorId < 99999999 )
            {
                //If it exists we'll start by adding in everything but the symmetry caches (first origin-half and then other-half).
                int numCylindersOrgHalf = Points.Size / 2;

                for ( int i = 0; i < numCylindersOrgHalf; i++ )
                {
                    // Point i belongs to cylinder i / 2. Points 6 and 7, for example, both read
                    // attribute 3, so both ends of a hidden edge are skipped together.
                    if ( thisAttribs[i / 2] != int.MaxValue )
                    {
                        int edgeId = this.GetEdgeIDofMeshFace( i / 2 );
                        if ( !seenEdgeIds.Contains( edgeId ) )
                        {
                            IwVector3f p = Points[i];
                            allPoints.Add( p );
                        }
                    }
                }

                //First start off half.  Not re-initted below since it's the first half.
                int pointCount = other.Points.Size / 2;
                for ( int i = 0; i < pointCount; i++ )
                    allPoints.Add( other.Points[i] );

                for ( int i = numCylindersOrgHalf; i < Points.Size; i++ )
                {
                    if ( thisAttribs[i / 2] != int.MaxValue )
                    {
                        int edgeId = this.GetEdgeIDofMeshFace( i / 2 );
                        if ( !seenEdgeIds.Contains( edgeId ) )
                        {
                            IwVector3f p = Points[i];
                            allPoints.Add( p );
                        }
                    }
                }

                //We need to pick up all points in the other-half of sym cache, so pickup point after first sym-cache's half.
                pointCount = other.Points.Size / 2;
                for ( int i = pointCount; i < other.Points.Size; i++ )
                    allPoints.Add( other.Points[i] );
            }
            else
            {
                //Otherwise we'll just add everything.
                for ( int i = 0; i < Points.Size; i++ )
                {
                    if ( thisAttribs[i / 2] != int.MaxValue )
                    {
                        int edgeId = this.GetEdgeIDofMeshFace( i / 2 );
                        if ( !seenEdgeIds.Contains( edgeId ) )
                        {
                            IwVector3f p = Points[i];
                            allPoints.Add( p );
                        }
                    }
                }

                //It's a one-to-one mapping at this point...
                allPoints.Append( other.Points );
            }
            ret.Points = allPoints;

            //Get access to the attribute managers.
            TAttributeManager attribs = Attribs as TAttributeManager;
            TAttributeManager otherAttribs2 = other.Attribs as TAttributeManager;

            //Now the attributes.
            // We need the mapper now, so the attributes are not appended any more; they are folded down into the same loops
            // as the mapper update.
            IwTArray<int> ait = new IwTArray<int>();
            int mappedEdgeId = 0;
            if ( otherGCM.FirstMirrorId < 99999999 )
            {
                // Here the split is in cylinders, not points: NumCylinders / 2 matches the point
                // split Points.Size / 2 / 2.
                int numCylindersOrgHalf = NumCylinders / 2;
                for ( int i = 0; i < numCylindersOrgHalf; i++ )
                {
                    // Hidden edges get no attribute and no mapping, to match the point loop, which
                    // dropped their points.
                    if ( thisAttribs[i] == int.MaxValue ) //i has organic hide index
                    {
                        // Skip it entirely.
                    }
                    else
                    {
                        // The attribute is added only when the edge ID is not already in the other
                        // cache, so the attribute list lines up with the points.
                        int edgeId = this.GetEdgeIDofMeshFace( i );
                        if ( !seenEdgeIds.Contains( edgeId ) )
                        {
                            ait.Add( attribs.Attributes[i] );
                            ret.Mapper.AddMapping( edgeId, mappedEdgeId++ ); // If we skipped some from seenEdgeIds, the mesh index will not
                            // be the same as the index we are going to build in OglScreenSpaceEdgeMesh, so this hooks them up appropriately.
                        }
                    }
                }
                int othNumCylindersOrgHalf = other.NumCylinders / 2;
                for ( int i = 0; i < othNumCylindersOrgHalf; i++ )
                {
                    // Must always use mapped IDs for rebuilt lookup table lookups, even when not udpated here.
                    int otherEdgeId = other.GetEdgeIDofMeshFace( i );
                    // Every edge of the other cache is mapped, in order, because all of its points
                    // were copied.
                    ret.Mapper.AddMapping( otherEdgeId, mappedEdgeId++ );

                    ait.Add( otherAttribs2.Attributes[i] );
                }

                int firstMirrorSplit = mappedEdgeId;
                for ( int i = numCylindersOrgHalf; i < NumCylinders; i++ )
                {
                    if ( thisAttribs[i] == int.MaxValue )
                        continue;

                    int edgeId = this.GetEdgeIDofMeshFace( i );
                    if ( !seenEdgeIds.Contains( edgeId ) )
                    {
                        ait.Add( attribs.Attributes[i] );
                        ret.Mapper.AddMapping( edgeId, mappedEdgeId++ );
                    }
                }


                for ( int i = othNumCylindersOrgHalf; i < other.NumCylinders; i++ )
                {
                    // Must always use mapped IDs for rebuilt lookup table lookups, even when not udpated here.
                    int otherEdgeId = other.GetEdgeIDofMeshFace( i );
                    ret.Mapper.AddMapping( otherEdgeId, mappedEdgeId++ );

                    ait.Add( otherAttribs2.Attributes[i] );
                }
                // GenerateMesh resets the attribute buffer and sets NumCylinders from the point
                // count. It must run before the attributes are replaced below and before
                // FirstMirrorId is set, because it writes FirstMirrorId back to the sentinel.
                ret.GenerateMesh();
                // The mirrored half begins after the mapped edges of the two first halves.
                ret.FirstMirrorId = firstMirrorSplit;
            }
            else
            {
                for ( int i = 0; i < NumCylinders; i++ )
                {
                    if ( attribs.Attributes[i] != int.MaxValue )
                    {
                        int edgeId = this.GetEdgeIDofMeshFace( i );
                        if ( !seenEdgeIds.Contains( edgeId ) )
                        {
                            ait.Add( attribs.Attributes[i] );
                            ret.Mapper.AddMapping( edgeId, mappedEdgeId++ ); // If we skipped some from seenEdgeIds, the mesh index will not
                            // be the same as the index we are going to build in OglScreenSpaceEdgeMesh, so this hooks them up appropriately.
                        }
                    }
                }
                for ( int i = 0; i < other.NumCylinders; i++ )
                {
                    // Must always use mapped IDs for rebuilt lookup table lookups, even when not udpated here.
                    int otherEdgeId = other.GetEdgeIDofMeshFace( i );
                    ret.Mapper.AddMapping( otherEdgeId, mappedEdgeId++ );
                }
                // In the non-mirrored case all attributes of the other cache follow this cache's,
                // in the same order as its points.
                ait.Append( otherAttribs2.Attributes );
                ret.GenerateMesh();
            }
            TAttributeManager retAttribs = ret.Attribs as TAttributeManager;
            // Replaces the buffer that GenerateMesh just sized with the attributes gathered
            // alongside the mapper.
            retAttribs.Attributes.Clear();
            retAttribs.Attributes.Append( ait );

            return ret;
        }
        /// <summary>
        /// Sets the attributes for each edge.
        /// </summary>
        /// <param name="sketch">IwSketch to get the edges of</param>
        /// <param name="highlightedEdgesControlIDs">HashSet of ints to highlight</param>
        /// <param name="hoveredEdges">HashSet of ints that are highlighted and hovered</param>
        /// <param name="objectSelected">bool if the object is selected</param>
        /// <param name="objectHovered">bool if the object is hovered</param>
        /// <param name="objectIsBeingEdited">bool if the object is currently being edited</param>
        public override void SetAttributes( IwSketch sketch, HashSet<int> highlightedEdgesControlIDs, HashSet<int> hoveredEdges, bool objectSelected, bool objectHovered, bool objectIsBeingEdited )
        {
            if ( Mesh == null )
                return;

            if ( objectSelected | objectHovered )
            {
                // Unselected and unhovered objects draw their highlight and hover edges wider: 1.4
                // times for selected, 2 times for hovered.
                Mesh.ScaleEdgeWidth( 1, 1.0f );
                Mesh.ScaleEdgeWidth( 2, 1.0f );
                Mesh.ScaleEdgeWidth( 3, 1.0f );
            }
            else
            {
                Mesh.ScaleEdgeWidth( 1, 1.4f );
                Mesh.ScaleEdgeWidth( 2, 2.0f );
                Mesh.ScaleEdgeWidth( 3, 2.0f );
            }

            Mesh.ResetIndices();

            IwTArray<int> defaultEdgeIndices = new IwTArray<int>();
            IwTArray<int> selectedVertexIndices = new IwTArray<int>();
            IwTArray<int> hoveredVertexIndices = new IwTArray<int>();
            IwTArray<int> hoveredHighlightedVertexIndices = new IwTArray<int>();

            int hoveredHighlightedVertexCount = 0;
            int selectedVertexCount = 0;
            int defaultVertexCount = 0;
            int hiddenCount = 0;
            int hoveredVertexCount = 0;
            int highlights = 0;
            int densedVertexCount = 0;

            TAttributeManager attribs = Attribs as TAttributeManager;

            // This loop walks one entry per cylinder, reading one attribute per pair of points.
            for ( int i = 0; i < Points.Size / 2; i++ )
            {
                if ( attribs.Attributes[i] == int.MaxValue ) //Hidden via attribute.
                {
                    hiddenCount++;
                    continue; //NOTE: Points.Size >=2*NumCylinders with this class, so they are not 1-1 indices, so we need to jump out here to get proper index below.
                }
                int edgeId = this.GetEdgeIDofMeshFace( i );
                if ( edgeId == -1 )
                    continue;
                // With a null sketch, edges are only counted as hidden. No attributes or indices
                // change, so every material ends up with an empty index list.
                if ( sketch != null )
                {
                    if ( objectIsBeingEdited )
                        sketch.GetEdgeFromID( edgeId ); //Needed to avoid bug with selecting image curves through nested blocks.

                    // The index pair 2i and 2i + 1 addresses the two vertices of edge i in the
                    // shared point buffer.
                    int index = 2 * i; // 2 indices per edge.

                    // When the whole object is hovered, every visible edge takes the hover
                    // material, whatever the highlight set says.
                    if ( ( hoveredEdges != null && hoveredEdges.Contains( edgeId ) ) | objectHovered ) //Second part of conditional O.K. if it's 1-1 b/t vertices, edges, points, triangles, etc.
                    {
                        attribs.Attributes[i] = 2; //Will map to material 2 index.
                        hoveredVertexIndices.Add( index );
                        hoveredVertexIndices.Add( index + 1 );
                        hoveredVertexCount++;
                    }
                    else if ( highlightedEdgesControlIDs != null && highlightedEdgesControlIDs.Contains( edgeId ) )
                    {
                        // An edge already at 3 stays at 3. Otherwise a highlighted edge goes to 1.
                        if ( attribs.Attributes[i] == 3 ) //Last one hovered, now unhovered:
                        {
                            attribs.Attributes[i] = 3; //Will map to material 3 index.
                            hoveredHighlightedVertexIndices.Add( index );
                            hoveredHighlightedVertexIndices.Add( index + 1 );
                            densedVertexCount++;
                        }
                        else
                        {
                            attribs.Attributes[i] = 1; //Will map to material 1 index.
                            selectedVertexIndices.Add( index );
                            selectedVertexIndices.Add( index + 1 );
                        }
                        highlights++;
                    }
                    else
                    {
                        attribs.Attributes[i] = 0; //Will map to material 0 index.
                        defaultEdgeIndices.Add( index );
                        defaultEdgeIndices.Add( index + 1 );
                        defaultVertexCount++;
                    }
                }
            }

            Mesh.SetMaterialVisibility( 0, defaultVertexCount > 0 );
            Mesh.SetMaterialVisibility( 1, highlights > 0 );
            Mesh.SetMaterialVisibility( 2, hoveredVertexCount > 0 );
            Mesh.SetMaterialVisibility( 3, densedVertexCount > 0 );
            Mesh.SetMaterialVisibility( 4, hoveredHighlightedVertexCount > 0 );

            Mesh.SetMaterialVisibility( 5, selectedVertexCount > 0 );

            Mesh.ResetIndices();
            Mesh.AddIndices( 0, defaultEdgeIndices );
            Mesh.AddIndices( 1, selectedVertexIndices );
            Mesh.AddIndices( 2, hoveredVertexIndices );
            Mesh.AddIndices( 3, hoveredHighlightedVertexIndices );
        }
        /// <summary>
        /// Sets the attributes for each edge.
        /// </summary>
        /// <param name="brep">IwBrep to get the edges of</param>
        /// <param name="highlightedEdgesControlIDs">HashSet of ints to highlight</param>
        /// <param name="hoveredEdges">HashSet of ints that are highlighted and hovered</param>
        /// <param name="objectSelected">bool if the object is selected</param>
        /// <param name="objectHovered">bool if the object is hovered</param>
        /// <param name="objectIsBeingEdited">bool if the object is currently being edited</param>
        public override void SetAttributes( IwBrep brep, HashSet<int> highlightedEdgesControlIDs, HashSet<int> hoveredEdges, bool objectSelected, bool objectHovered, bool objectIsBeingEdited )
        {
            if ( Mesh == null )
                return;

            Mesh.ResetIndices();

            IwTArray<int> defaultVertexIndices = new IwTArray<int>();
            IwTArray<int> highlightedVertexIndices = new IwTArray<int>();
            IwTArray<int> hoveredVertexIndices = new IwTArray<int>();
            IwTArray<int> hoveredHighlightedVertexIndices = new IwTArray<int>();//New for we want to be able to show edge if it is down one and that one is hovered.
            IwTArray<int> laminaEdgeIndices = new IwTArray<int>();
            IwTArray<int> greyVertexIndices = new IwTArray<int>();

            if ( objectSelected | objectHovered )
            {
                Mesh.ScaleEdgeWidth( 1, 1.0f );
                Mesh.ScaleEdgeWidth( 2, 1.0f );
                Mesh.ScaleEdgeWidth( 3, 1.0f );
            }
            else
            {
                Mesh.ScaleEdgeWidth( 1, 1.4f );
                Mesh.ScaleEdgeWidth( 2, 2.0f );
                Mesh.ScaleEdgeWidth( 3, 2.0f );
            }

            int laminaEdgesCount = 0;
            int boundaryEdgesCount = 0;
            int defaultVertexCount = 0;
            int hiddenCount = 0;
            int hoveredEdgesCount = 0;
            int highlitEdgesCount = 0;
            int hoveredHighlightedEdgesCount = 0;
            TAttributeManager attribs = Attribs as TAttributeManager;
            // Here the loop runs over cylinders, so it reads one attribute per pair of points.
            for ( int i = 0; i < Points.Size / 2; i++ ) //The point count in mesh is actually twice the number of "cylinders."
            {
                if ( attribs.Attributes[i] == int.MaxValue ) //Hidden via attribute.
                {
                    hiddenCount++;
                    continue; //NOTE: Points.Size >=2*NumCylinders with this class, so they are not 1-1 indices, so we need to jump out here to get proper index below.
                }
                IwEdgeType edgeType = IwEdgeType.Single;
                // Edges past the end of EdgeTypes, or with no EdgeTypes at all, are treated as
                // Single and fall through to the default colour.
                if ( EdgeTypes != null && EdgeTypes.Size > i )
                    edgeType = EdgeTypes[i];
                int edgeId = this.GetEdgeIDofMeshFace( i );
                if ( edgeId == -1 )
                    continue;
                int index = 2 * i; // 2 indices per edge.
                if ( hoveredEdges != null && hoveredEdges.Contains( edgeId ) )
                {
                    // Hover takes priority. A hovered edge that is also highlighted uses material
                    // 3, otherwise material 2.
                    if ( ( highlightedEdgesControlIDs != null && highlightedEdgesControlIDs.Contains( edgeId ) ) )
                    {
                        attribs.Attributes[i] = 3; //Will map to material 3 index.
                        hoveredHighlightedVertexIndices.Add( index );//so don't see hover and highlights together; see hover sweep under mesh, but then it's highlighted.  
                        hoveredHighlightedVertexIndices.Add( index + 1 );
                        hoveredHighlightedEdgesCount++;
                    }
                    else
                    {
                        attribs.Attributes[i] = 2; //Will map to material 2 index.
                        hoveredVertexIndices.Add( index );
                        hoveredVertexIndices.Add( index + 1 );
                        hoveredEdgesCount++;
                    }
                }
                else if ( highlightedEdgesControlIDs != null && highlightedEdgesControlIDs.Contains( edgeId ) )
                {
                    attribs.Attributes[i] = 1; //Will map to material 1 index.
                    highlightedVertexIndices.Add( index );
                    highlightedVertexIndices.Add( index + 1 );
                    highlitEdgesCount++;
                }
                else if ( edgeType == IwEdgeType.Lamina )
                {
                    attribs.Attributes[i] = 4; //Will map to material 4 index.
                    laminaEdgeIndices.Add( index );
                    laminaEdgeIndices.Add( index + 1 );
                    laminaEdgesCount++;
                }
                else if ( edgeType == IwEdgeType.Boundary || edgeType == IwEdgeType.PartialCrease )
                {
                    // Boundary and partial-crease brep edges share slot 5.
                    attribs.Attributes[i] = 5; //Will map to grey material index.
                    greyVertexIndices.Add( index );
                    greyVertexIndices.Add( index + 1 );
                    boundaryEdgesCount++;
                }
                else
                {
                    attribs.Attributes[i] = 0; //Will map to material 0 index.
                    defaultVertexIndices.Add( index );
                    defaultVertexIndices.Add( index + 1 );
                    defaultVertexCount++;
                }
            }

            //Highlights are in the same selection of integer materials. 
            Mesh.SetMaterial( 0, BuiltInEffects.BUILTIN_FSTDSHADE );
            Mesh.SetMaterial( 1, BuiltInEffects.BUILTIN_FSTDSHADE );
            Mesh.SetMaterial( 2, BuiltInEffects.BUILTIN_FSTDSHADE );
            Mesh.SetMaterial( 3, BuiltInEffects.BUILTIN_FSTDSHADE );
            Mesh.SetMaterial( 4, BuiltInEffects.BUILTIN_FSTDSHADE );
            Mesh.SetMaterial( 5, BuiltInEffects.BUILTIN_FSTDSHADE );

            Mesh.SetMaterialVisibility( 0, defaultVertexCount > 0 );
            Mesh.SetMaterialVisibility( 1, highlitEdgesCount > 0 );
            Mesh.SetMaterialVisibility( 2, hoveredEdgesCount > 0 );

            Mesh.SetMaterialVisibility( 3, hoveredHighlightedEdgesCount > 0 );

            Mesh.SetMaterialVisibility( 4, laminaEdgesCount > 0 );

            Mesh.SetMaterialVisibility( 5, boundaryEdgesCount > 0 );

            Mesh.ResetIndices();
            Mesh.AddIndices( 0, defaultVertexIndices );
            Mesh.AddIndices( 1, highlightedVertexIndices );
            Mesh.AddIndices( 2, hoveredVertexIndices );
            Mesh.AddIndices( 3, hoveredHighlightedVertexIndices );
            Mesh.AddIndices( 4, laminaEdgeIndices );
            Mesh.AddIndices( 5, greyVertexIndices );
        }

        /// <summary>
        /// Optimized draw path for incremental updates to a drag operation.
        /// </summary>
        /// <param name="polyBrep">IwPolyBrep to get the edges of</param>
        /// <param name="highlightedEdgesControlIDs">HashSet of ints to highlight</param>
        /// <param name="hoveredEdges">HashSet of ints that are highlighted and hovered</param>
        /// <param name="objectSelected">bool if the object is selected</param>
        /// <param name="objectHovered">bool if the object is hovered</param>
        /// <param name="objectIsBeingEdited">bool if the object is currently being edited</param>
        /// <param name="hasBrepConstraint">bool if the object has brep constraint properties</param>
        public override void SetAttributes( IwPolyBrep polyBrep, HashSet<int> highlightedEdgesControlIDs, HashSet<int> hoveredEdges, bool objectSelected, bool objectHovered, bool objectIsBeingEdited, bool hasBrepConstraint )
        {
            if ( Mesh == null )
                return;

            if ( objectSelected | objectHovered )
            {
                Mesh.ScaleEdgeWidth( 1, 1.0f );
                Mesh.ScaleEdgeWidth( 2, 1.0f );
                Mesh.ScaleEdgeWidth( 3, 1.0f );
            }
            else
            {
                Mesh.ScaleEdgeWidth( 1, 1.4f );
                Mesh.ScaleEdgeWidth( 2, 2.0f );
                Mesh.ScaleEdgeWidth( 3, 2.0f );
            }

            TAttributeManager attribs = Attribs as TAttributeManager;

            int count = attribs.Attributes.Size;
            // attrsArr and indicesArr are the live backing arrays, so writes to them change the
            // attribute manager and the index buffer directly.
            int[] attrsArr = attribs.Attributes.DataArray;
            // this is likely to be overagressive; 2 indices per edge but we have some shared verts?
            IwTArray<int> indicesBuffer = new IwTArray<int>( count * 2, count * 2 );
            int[] indicesArr = indicesBuffer.DataArray;
            
            IwTArray<int> highlightedVertexIndices = new IwTArray<int>();
            IwTArray<int> hoveredVertexIndices = new IwTArray<int>();
            IwTArray<int> hoveredHighlightedVertexIndices = new IwTArray<int>();//New for we want to be able to show edge if it is down one and that one is hovered.
            IwTArray<int> laminaEdgeIndices = new IwTArray<int>();
            IwTArray<int> creaseEdgeIndices = new IwTArray<int>();
            IwTArray<int> partialCreaseEdgeIndices = new IwTArray<int>();
            IwTArray<int> greyVertexIndices = new IwTArray<int>();

            // Maps a mesh entry index to the source edge's unique ID. It is read by all workers
            // and written by none.
            int[] MeshIDToUniqueIdAr = Mapper.MeshIdToUniqueId.DataArray;

            int laminaEdgesCount = 0;
            int creaseEdgesCount = 0;
            int partialCreaseEdgesCount = 0;
            int boundaryEdgesCount = 0;
            int hoveredEdgesCount = 0;
            int highlitEdgesCount = 0;
            int hoveredHighlightedEdgesCount = 0;
            int defaultVertexCount = 0;

            // Unique IDs are created on demand, so EdgeIdMapper can be read below without a null
            // check.
            if ( polyBrep.EdgeIdMapper == null )
            {
                polyBrep.IDMappersGenerateUniqueIDs();
            }
            IwPolyEdge[] edgeIdArray = polyBrep.EdgeIdMapper.ObjectArray.DataArray;
            int edgeIdLength = edgeIdArray.Length;
            int numHidden = 0;

            // Every entry starts at -1, meaning "not yet classified". Valid states are 0 to 7, so
            // any value of 0 or more is a cached state.
            int[] idToAttr = new int[edgeIdLength];
            for ( int i = 0; i < edgeIdLength; i++ )
                idToAttr[i] = -1;

            {
                // Multithreaded variant. Note numbers typically 1 (PM cylinder) or 2 (subd) MeshFace indices per source edge, or more only with
                // mesh implementations.
                if ( count > 0 )
                {
                    int kMaxTasks = System.Environment.ProcessorCount;
                    // Splits the attribute range into contiguous chunks of about count /
                    // ProcessorCount items, never smaller than one. For example, 1000 attributes
                    // on 8 cores give chunks of 125. Each chunk writes only its own attrsArr
                    // slots, so workers never write the same attribute.
                    Parallel.ForEach( Partitioner.Create( 0, count, Math.Max( 1, count / kMaxTasks ) ), ( range ) =>
                    {
                        for ( int i = range.Item1, end = range.Item2; i < end; ++i )
                        {
                            if ( attrsArr[i] == int.MaxValue ) //Hidden via attribute.
                            {
                                numHidden++;
                                continue; //NOTE: Points.Size >=2*NumCylinders with this class, so they are not 1-1 indices, so we need to jump out here to get proper index below.
                            }
                            else
                            {
                                int state = 0;
                                // MeshIdToUniqueId can be shorter than the attribute array.
                                // Leaving the chunk here keeps the lookup below in range.
                                if ( i >= MeshIDToUniqueIdAr.Length )
                                {
                                    break;
                                }
                                int edgeId = MeshIDToUniqueIdAr[i];
                                // A value of -1 means this mesh entry has no source edge. It keeps
                                // whatever attribute it already had.
                                if ( edgeId == -1 )
                                    continue;

                                if ( polyBrep != null )
                                {
                                    IwPolyEdge edge = null;

                                    // Normal CreateOrUpdateGCM path (not joining with symmetry/Boolean views).
                                    // Update/create the map per rendering call, just in case we add a state transition we need to track here.
                                    if ( edgeId < idToAttr.Length && idToAttr[edgeId] >= 0 )
                                    {
                                        state = idToAttr[edgeId];
                                    }
                                    else
                                    {
                                        // Get the IwPolyEdge from a simple map from the known good mesh MergedEdge ID, guarding the range.
                                        if ( edgeId >= edgeIdLength )
                                        {
                                            continue;
                                        }
                                        edge = edgeIdArray[edgeId];
                                        if ( edge is null )
                                            continue;

                                        if ( objectIsBeingEdited )
                                        {
                                            bool hoveredCheck = true;

                                            bool highlightedCheck = true;

                                            //Using the radial half-edge also eliminates the need to clear sketch caches in this method. 
                                            if ( hoveredEdges != null && ( hoveredEdges.Contains( edge.UniqueId ) || ( !( edge.Radial is null ) && hoveredEdges.Contains( edge.Radial.UniqueId ) ) ) ) //Second part of conditional O.K. if it's 1-1 b/t vertices, edges, points, triangles, etc.
                                            {
                                                hoveredCheck = false;
                                                state = 2; //Will map to material 2 index.
                                                if ( highlightedEdgesControlIDs != null && ( highlightedEdgesControlIDs.Contains( edge.UniqueId ) ) )
                                                {
                                                    state = 3; //Will map to material 3 index.
                                                }
                                            }
                                            else if ( highlightedEdgesControlIDs != null && ( highlightedEdgesControlIDs.Contains( edge.UniqueId ) ) )
                                            {
                                                highlightedCheck = false;
                                                state = 1; //Will map to material 1 index.
                                            }

                                            // Topology colouring applies only when the edge is
                                            // neither hovered nor highlighted. Hover and selection
                                            // colours therefore always win over crease, lamina and
                                            // boundary colours.
                                            if ( hoveredCheck && highlightedCheck && objectIsBeingEdited )
                                            {
                                                double sharpness = 0;
                                                // Constraint edges take crease material 6 ahead of
                                                // the real crease test when the object has brep
                                                // constraints.
                                                if ( hasBrepConstraint && ( edge.FindAttribute( SpecialAttributeTags.CONSTRAINT_TAG ) != null || ( !( edge.Radial is null ) && edge.Radial.FindAttribute( SpecialAttributeTags.CONSTRAINT_TAG ) != null ) ) )
                                                {
                                                    state = 6;
                                                }
                                                else if ( edge.IsSubDCrease( ref sharpness ) )
                                                {
                                                    // A sharpness of 100 or more counts as a full crease
                                                    // (material 6). Anything lower is a partial crease
                                                    // (material 5).
                                                    if ( sharpness >= 100 )
                                                        state = 6; //CreaseEdge
                                                    else
                                                        state = 5; //Partial Crease Edge
                                                }
                                                else if ( edge.IsLamina() )
                                                {
                                                    // The symmetry-plane checks need both end vertices
                                                    // on the same plane. An edge that only touches a
                                                    // plane at one end stays an ordinary lamina edge
                                                    // (material 4).
                                                    if ( edge.StartVertex.IsOnSymmetryZPlane && edge.EndVertex.IsOnSymmetryZPlane )
                                                    {
                                                        state = 7; //Boundary Edge, symmetry plane edge (needs to go before symmetry plane tests).
                                                    }
                                                    else if ( edge.StartVertex.IsOnSymmetryXPlane && edge.EndVertex.IsOnSymmetryXPlane )
                                                    {
                                                        state = 7; //Boundary Edge, symmetry plane edge (needs to go before symmetry plane tests).
                                                    }
                                                    else if ( edge.StartVertex.IsOnSymmetryYPlane && edge.EndVertex.IsOnSymmetryYPlane )
                                                    {
                                                        state = 7; //Boundary Edge, symmetry plane edge (needs to go before symmetry plane tests).
                                                    }
                                                    else
                                                    {
                                                        state = 4; //Boundary Edge
                                                    }
                                                }
                                                else if ( edge.IsNonManifold() )
                                                {
                                                    state = 5; //Partial Crease Edge
                                                }
                                                else
                                                {
                                                    // An edge whose radial lies on the same face is
                                                    // drawn with material 3.
                                                    if ( edge.Radial != null && edge.Radial.PolyFace == edge.PolyFace )
                                                    {
                                                        state = 3; //Hover highlight
                                                    }
                                                    else if ( edge.Radial != null )
                                                    {
                                                        IwPolyFace face = edge.PolyFace;
                                                        if ( face != null )
                                                        {
                                                            IwPolyFace radialFace = edge.Radial.PolyFace;
                                                            // When the two sides carry different material IDs,
                                                            // the edge is drawn with material 7 as the border
                                                            // between areas.
                                                            if ( face.MaterialID != radialFace.MaterialID )
                                                                state = 7; //Transition between shrinkwrap areas
                                                            else if ( state == 0 && OglCommon.ShowShrinkWrapAreas )
                                                            {
                                                                // We mod by 100 here to allow the same material to be both legs of the Point ID for lightning tool/cool extrude,
                                                                // and retain this material-specific attributes feature trivially.
                                                                if ( face.MaterialID % 100 == 1 )
                                                                    state = 2; // We use the same body grey for both body culling areas;
                                                                               // pale blue can be the selected color, blue for selection...
                                                                if ( face.MaterialID % 100 == 2 )
                                                                    state = 3; // hoverHighlight for blends
                                                                if ( face.MaterialID % 100 == 3 )
                                                                    state = 4; //Boundary Edge
                                                            }
                                                        }
                                                    }
                                                    //else: Zero if the radial is null and the attribs were cleared to begin with.
                                                }
                                            }
                                        }
                                        // Caches the state per unique edge ID, so later mesh
                                        // entries that share this source edge reuse it instead of
                                        // running the classification again. idToAttr starts at -1
                                        // on every call, so states are never carried over from a
                                        // previous call.
                                        idToAttr[edgeId] = state;
                                    }

                                    //Update draw-path attributes here per pass, even when using cached state. 
                                    attrsArr[i] = state;
                                }
                            }
                        }
                    } );
                }

                // Back into the general buffers now.
                for ( int i = 0, end = count; i < end; ++i )
                {
                    int index = i * 2;

                    switch ( attrsArr[i] )
                    {
                        // Default edges are written straight into the preallocated array instead
                        // of through Add. defaultVertexCount * 2 can never pass count * 2, because
                        // at most one pair is written per attribute.
                        case 0: { indicesArr[defaultVertexCount * 2] = index; indicesArr[defaultVertexCount * 2 + 1] = index + 1; defaultVertexCount++; break; }
                        case 2: { hoveredVertexIndices.Add( index ); hoveredVertexIndices.Add( index + 1 ); hoveredEdgesCount++; break; }
                        case 3: { hoveredHighlightedVertexIndices.Add( index ); hoveredHighlightedVertexIndices.Add( index + 1 ); hoveredHighlightedEdgesCount++; break; }
                        case 1: { highlightedVertexIndices.Add( index ); highlightedVertexIndices.Add( index + 1 ); highlitEdgesCount++; break; }
                        case 4: { laminaEdgeIndices.Add( index ); laminaEdgeIndices.Add( index + 1 ); laminaEdgesCount++; break; }
                        case 5: { partialCreaseEdgeIndices.Add( index ); partialCreaseEdgeIndices.Add( index + 1 ); partialCreaseEdgesCount++; break; }
                        case 6: { creaseEdgeIndices.Add( index ); creaseEdgeIndices.Add( index + 1 ); creaseEdgesCount++; break; }
                        case 7: { greyVertexIndices.Add( index ); greyVertexIndices.Add( index + 1 ); boundaryEdgesCount++; break; }
                        default: { break; }
                    }
                }
            }

            if ( Mesh != null )
            {
                this.Mesh.SetMaterialVisibility( 0, defaultVertexCount > 0 );
                this.Mesh.SetMaterialVisibility( 1, highlitEdgesCount > 0 );
                this.Mesh.SetMaterialVisibility( 2, hoveredEdgesCount > 0 );

                this.Mesh.SetMaterialVisibility( 3, hoveredHighlightedEdgesCount > 0 );

                this.Mesh.SetMaterialVisibility( 4, laminaEdgesCount > 0 );

                this.Mesh.SetMaterialVisibility( 5, partialCreaseEdgesCount > 0 );

                this.Mesh.SetMaterialVisibility( 6, creaseEdgesCount > 0 );

                this.Mesh.SetMaterialVisibility( 7, boundaryEdgesCount > 0 );

                // Trims the preallocated default buffer to the pairs actually written before it is
                // handed to the mesh.
                indicesBuffer.SetSize( defaultVertexCount * 2 );
                this.Mesh.ResetIndices();
                this.Mesh.AddIndices( 0, indicesBuffer );
                this.Mesh.AddIndices( 1, highlightedVertexIndices );
                this.Mesh.AddIndices( 2, hoveredVertexIndices );
                this.Mesh.AddIndices( 3, hoveredHighlightedVertexIndices );
                this.Mesh.AddIndices( 4, laminaEdgeIndices );
                this.Mesh.AddIndices( 5, partialCreaseEdgeIndices );
                this.Mesh.AddIndices( 6, creaseEdgeIndices );
                this.Mesh.AddIndices( 7, greyVertexIndices );
            }
        }
        /// <summary>
        /// Setting the attributes on a mesh object
        /// </summary>
        /// <param name="mesh">mesh to get the edges of</param>
        /// <param name="highlightedEdgesControlIDs">HashSet of ints to highlight</param>
        /// <param name="hoveredEdges">HashSet of ints that are highlighted and hovered</param>
        /// <param name="objectSelected">bool if the object is selected</param>
        /// <param name="objectHovered">bool if the object is hovered</param>
        /// <param name="objectIsBeingEdited">bool if the object is currently being edited</param>
        /// <param name="hasBrepConstraint">bool if the object has brep constraint properties</param>
        public override void SetAttributes( IwMesh mesh, HashSet<int> highlightedEdgesControlIDs, HashSet<int> hoveredEdges, bool objectSelected, bool objectHovered, bool objectIsBeingEdited, bool hasBrepConstraint)
        {
            if (Mesh == null)
                return;

            TAttributeManager attribs = Attribs as TAttributeManager;

            int count = attribs.Attributes.Size;
            int[] attrsArr = attribs.Attributes.DataArray;
            // this is likely to be overagressive; 2 indices per edge but we have some shared verts?
            IwTArray<int> indicesBuffer = new IwTArray<int>(count * 2, count * 2);
            int[] indicesArr = indicesBuffer.DataArray;

            IwTArray<int> highlightedVertexIndices = new IwTArray<int>();
            IwTArray<int> hoveredVertexIndices = new IwTArray<int>();
            IwTArray<int> hoveredHighlightedVertexIndices = new IwTArray<int>();//New for we want to be able to show edge if it is down one and that one is hovered.
            IwTArray<int> laminaEdgeIndices = new IwTArray<int>();
            IwTArray<int> boundaryEdgeIndices = new IwTArray<int>();
            IwTArray<int> creaseEdgeIndices = new IwTArray<int>();
            IwTArray<int> greyVertexIndices = new IwTArray<int>();

            int laminaEdgesCount = 0;
            int boundaryEdgesCount = 0;
            int creaseEdgesCount = 0;
            int greyEdgesCount = 0;
            int hoveredEdgesCount = 0;
            int highlitEdgesCount = 0;
            int hoveredHighlightedEdgesCount = 0;
            int defaultVertexCount = 0;

            int numHidden = 0;

            {
                for (int i = 0; i < count; i++)
                {
                    if (attrsArr[i] == int.MaxValue) //Hidden via attribute.
                    {
                        numHidden++;
                        // Hidden entries keep int.MaxValue and add no indices.
                        continue; //NOTE: Points.Size >=2*NumCylinders with this class, so they are not 1-1 indices, so we need to jump out here to get proper index below.
                    }
                       else
                    {
                    // Every visible mesh edge is reset to state 0, so it lands in the default
                    // buffer.
                    attrsArr[i] = 0;
                    int state = 0;

                        int index = i * 2; // 2 indices per edge.
                        switch (state)
                        {
                            case 0:
                                {
                                    indicesArr[defaultVertexCount*2] = index;
                                    indicesArr[defaultVertexCount*2+1] = index + 1;
                                    defaultVertexCount++;
                                    break;
                                }
                            case 2:
                                {
                                    hoveredVertexIndices.Add(index);
                                    hoveredVertexIndices.Add(index + 1);
                                    hoveredEdgesCount++;
                                    break;
                                }
                                case 1:
                            {
                                highlightedVertexIndices.Add(index);
                                highlightedVertexIndices.Add(index + 1);
                                highlitEdgesCount++;
                                break;
                            }

                            case 3:
                            {
                                hoveredHighlightedVertexIndices.Add(index);
                                hoveredHighlightedVertexIndices.Add(index + 1);
                                hoveredHighlightedEdgesCount++;
                                break;
                            }
                            case 4:
                            {
                                laminaEdgeIndices.Add(index);
                                laminaEdgeIndices.Add(index + 1);
                                laminaEdgesCount++;
                                    break;
                            }
                            case 5:
                            {
                                boundaryEdgeIndices.Add(index);
                                boundaryEdgeIndices.Add(index + 1);
                                    boundaryEdgesCount++;
                                    break;
                            }
                            case 6:
                            {
                                creaseEdgeIndices.Add(index);
                                creaseEdgeIndices.Add(index + 1);
                                creaseEdgesCount++;
                                break;
                            }
                            case 7:
                            {
                                greyVertexIndices.Add(index);
                                greyVertexIndices.Add(index + 1);
                                greyEdgesCount++;
                                break;
                            }
                            default: { break; }
                        }
                    }
                }
            }

            if ( Mesh != null )
            {
                this.Mesh.SetMaterialVisibility( 0, defaultVertexCount > 0 );
                this.Mesh.SetMaterialVisibility( 1, highlitEdgesCount > 0 );
                this.Mesh.SetMaterialVisibility( 2, hoveredEdgesCount > 0 );

                this.Mesh.SetMaterialVisibility( 3, hoveredHighlightedEdgesCount > 0 );

                this.Mesh.SetMaterialVisibility( 4, laminaEdgesCount > 0 );

                this.Mesh.SetMaterialVisibility( 5, boundaryEdgesCount > 0 );

                this.Mesh.SetMaterialVisibility( 6, creaseEdgesCount > 0 );

                this.Mesh.SetMaterialVisibility( 7, greyEdgesCount > 0 );

                indicesBuffer.SetSize( defaultVertexCount * 2 );
                this.Mesh.ResetIndices();
                this.Mesh.AddIndices( 0, indicesBuffer );
                this.Mesh.AddIndices( 1, highlightedVertexIndices );
                this.Mesh.AddIndices( 2, hoveredVertexIndices );
                this.Mesh.AddIndices( 3, hoveredHighlightedVertexIndices );
                this.Mesh.AddIndices( 4, laminaEdgeIndices );
                this.Mesh.AddIndices( 5, boundaryEdgeIndices );
                this.Mesh.AddIndices( 6, creaseEdgeIndices );
                this.Mesh.AddIndices( 7, greyVertexIndices );
            }
        }

        /// <summary>
        /// Set the attributes on the Mesh based on the passed in laminaEdges
        /// </summary>
        /// <param name="laminaEdges">
        /// An array of ints that are the IDs of the edges to show as lamina.
        /// </param>
        public override void SetAttributes( IwTArray<int> laminaEdges )
        {
            //Loop thru all indices, set all indices except the lamina edges which we need to set correctly.
            TAttributeManager attribs = Attribs as TAttributeManager;

            int count = attribs.Attributes.Size;

            // Lamina entries are index pairs, so laminaEdges.Size / 2 is the number of lamina
            // edges. For example, 6 indices mean 3 edges.
            laminaEdges.SetSize( laminaEdges.Size ); //Set by polygon brep.
            int numAllExceptLaminaBefore = count - laminaEdges.Size / 2;

            int startIdx = numAllExceptLaminaBefore; //We'll catch in code below if lamina edge array is empty.
            int lastIdx = numAllExceptLaminaBefore;

            if ( laminaEdges.Size > 0 )
            {
                // Lamina pairs are taken to be one contiguous run of edges. Edges from startIdx to
                // lastIdx are left out of the default list. Dividing the first and last vertex
                // index by two gives edge numbers, for example 40 becomes edge 20.
                startIdx = laminaEdges[0] / 2;
                lastIdx = laminaEdges[laminaEdges.Size - 1] / 2;
            }
            // Sized for every non-lamina edge. The two loops below fill exactly the edges outside
            // the lamina run.
            IwTArray<int> defaultVertexIndices = new IwTArray<int>( numAllExceptLaminaBefore * 2, numAllExceptLaminaBefore * 2 );
            int[] dvi = defaultVertexIndices.DataArray;

            int idx = 0;
            // With no lamina edges, startIdx and lastIdx both equal count, so only the first loop
            // runs, over every edge.
            for ( int i = 0; i < startIdx; i++ ) //Use two loops instead of a "if" embedded in the loop.
            {
                int index = i * 2;
                dvi[idx++] = index;
                dvi[idx++] = index + 1;
            }
            for ( int i = lastIdx + 1; i < count; i++ )
            {
                int index = i * 2;
                dvi[idx++] = index;
                dvi[idx++] = index + 1;
            }

            Mesh.SetMaterialVisibility( 0, true );
            // Lamina edges keep their original index pairs in slot 4. Slot 0 is always shown, even
            // when it has no indices.
            Mesh.SetMaterialVisibility( 4, laminaEdges.Size > 0 );
            Mesh.ResetIndices();
            Mesh.AddIndices( 0, defaultVertexIndices );
            Mesh.AddIndices( 4, laminaEdges );
        }

        #endregion
        #endregion
    }
}
