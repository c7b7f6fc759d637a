/*
 * Base class for renderable cache meshes that wrap a ShaderIBMesh. It keeps display settings such
 * as color, pixel size, visibility, depth testing and materials, and copies some of them onto the
 * mesh whenever a mesh is present. Each frame, Draw hands the mesh to the Vulkan pipelines. Pixel
 * sizes come from Global.PlatformSettings by cache type, with Brep-specific overrides, and
 * ComputeNodeSpaceRadius turns them into a length in the node's own space using the active
 * viewport. Picking goes through PickingExecutive and records SelectionHit entries globally, box
 * tests run on the points that subclasses return from GetPoints, and the abstract members supply
 * geometry, highlighting and tolerance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.VPGATopLevelObjects
{
    public abstract class AbsGraphicsCacheMesh : IDisposable
    {
        public object Owner { get; set; } = null;
        /// <summary>
        /// Stores the flag and, when a mesh exists, copies it onto the mesh; the Mesh setter does
        /// not copy it, so a mesh assigned later keeps its own value.
        /// </summary>
        public bool IsSelectable
        {
            get => m_isSelectable;
            set
            {
                m_isSelectable = value;
                if (Mesh != null)
                    Mesh.IsSelectable = value;
            }
        }
        ShaderIBMesh m_mesh = null;
        public ShaderIBMesh Mesh
        {
            get => m_mesh;
            set => m_mesh = value;
        }

        public int SubIndex { get; set; }
        /// <summary>
        /// Replacing the array first disposes the previous one and its contents, so neither may be
        /// used after being replaced; the field starts as an empty array rather than null.
        /// </summary>
        public IwTArray<IwMaterialInstance> Materials
        {
            get
            {
                return m_materials;
            }

            set
            {
                if (m_materials != null)
                {
                    m_materials.DisposeContents();
                    m_materials.Dispose();
                }
                m_materials = value;
            }
        }

        bool m_isSelectable = true;
        protected IwTArray<IwMaterialInstance> m_materials = new IwTArray<IwMaterialInstance>(); // materials we are getting from a parent/owner (actual object in the scene)
        public int FirstMirrorId { get; set; } = 99999999;

        /// <summary>
        /// Maps a cache type to a pixel size from Global.PlatformSettings; sketch edges and sketch
        /// primitives share one setting, and Edges, ColoredEdges and every unlisted type fall back
        /// to EdgeThicknessPixels.
        /// </summary>
        public static double GetSizeInPixelUnitsFromCacheType(GraphicsCacheObjType cacheType)
        {
            switch (cacheType)
            {
                case GraphicsCacheObjType.SketchEdges:
                case GraphicsCacheObjType.SketchPrimitives:
                    return Global.PlatformSettings.SketchEdgeThicknessPixels;
                case GraphicsCacheObjType.SketchConstraints:
                    return Global.PlatformSettings.SketchConstraintThicknessPixels;
                case GraphicsCacheObjType.SketchDimensions:
                    return Global.PlatformSettings.SketchDimensionThicknessPixels;
                case GraphicsCacheObjType.SketchVertices:
                    return Global.PlatformSettings.SketchVertexSizePixels;
                case GraphicsCacheObjType.Gizmo:
                    return Global.PlatformSettings.GizmoThickness;
                case GraphicsCacheObjType.Points:
                    return Global.PlatformSettings.VertexSizePixels;
                case GraphicsCacheObjType.Edges:
                case GraphicsCacheObjType.ColoredEdges:
                    return Global.PlatformSettings.EdgeThicknessPixels;
                default:
                    return Global.PlatformSettings.EdgeThicknessPixels;
            }
        }

        public bool UseBrepSizeSettings { get; set; } = false;

        /// <summary>
        /// Brep overrides apply only when UseBrepSizeSettings is set and the type is Points, Edges
        /// or ColoredEdges; every other case goes through the per-type table.
        /// </summary>
        public double GetConfiguredSizeInPixelUnits()
        {
            if (UseBrepSizeSettings)
            {
                if (CacheType == GraphicsCacheObjType.Points)
                {
                    return Global.PlatformSettings.BrepVertexSizePixels;
                }
                if (CacheType == GraphicsCacheObjType.Edges ||
                    CacheType == GraphicsCacheObjType.ColoredEdges)
                {
                    return Global.PlatformSettings.BrepEdgeSizePixels;
                }
            }

            return GetSizeInPixelUnitsFromCacheType(CacheType);
        }

        /// <summary>
        /// Stores the configured size and, if a mesh exists, pushes it both as the line width
        /// (narrowed to float) and as the screen size in pixels.
        /// </summary>
        public void ApplyConfiguredSizeInPixelUnits()
        {
            SizeInPixelUnits = GetConfiguredSizeInPixelUnits();
            if (Mesh != null)
            {
                Mesh.LineWidth = (float)SizeInPixelUnits;
                Mesh.SetScreenSizeInPixels(SizeInPixelUnits);
            }
        }

        /// <summary>
        /// Starts at 0.0, so ComputeNodeSpaceRadius with a node returns 0 until
        /// ApplyConfiguredSizeInPixelUnits or a null-node call has set it.
        /// </summary>
        public double SizeInPixelUnits { get; set; } = 0.0;
        public double SizeInPixelUnitsScaleFactor { get; set; } = 0.0;
        public MeshMapper Mapper { get; set; } = null;
        public double Transparency { get; set; } = 0.0;
        public bool Visible { get; set; }
        public bool DrawOverReferenceGeom { get; set; } = false;

        /// <summary>
        /// A new Guid per instance that never changes afterwards.
        /// </summary>
        public System.Guid GeometrySyncId { get; } = System.Guid.NewGuid();

        bool m_disableZBuffer = false;
        public bool DisableZBuffer
        {
            get => m_disableZBuffer;
            set
            {
                if (value != m_disableZBuffer)
                {
                    m_disableZBuffer = value;
                }
            }
        }

        public SolverCacheBase CacheTree;
        protected bool m_forceTreeRebuild = false;
        protected bool disposed;

        IwColor m_baseColor;
        /// <summary>
        /// Setting copies the color as float RGBA into the first subset, but only when a mesh with
        /// at least one subset exists; otherwise it is only stored.
        /// </summary>
        public IwColor BaseColor
        {
            get
            {
                return m_baseColor;
            }
            set
            {
                m_baseColor = value;
                if (Mesh != null && Mesh.Subsets.Size > 0)
                    Mesh.Subsets[0].Color = new ColorVector4f(value.RF, value.GF, value.BF, value.AF);
            }
        }

        /// <summary>
        /// Returns the world size of one pixel at the node's bounding-box center times
        /// SizeInPixelUnits, divided by the node's x scale to give a length in node space; e.g.
        /// 0.01 world units per pixel, 3 pixels and a scale of 2 give 0.03 / 2 = 0.015.
        /// </summary>
        public double ComputeNodeSpaceRadius(AbsGeometricObject node)
        {
            double fNodeScale = 0.0;
            IwExtent3d box = new IwExtent3d();
            box.Init();

            {
                if (!Global.ActiveViewport.Camera.IsPerspectiveProjection)
                {
                    if (node != null)
                    {
                        box = node.WorldSpaceBoundingBox;
                        fNodeScale = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(box.Center()) * SizeInPixelUnits;
                    }
                    else
                    {
                        // With no node, the size is refreshed from configuration and measured at
                        // the world origin, and no scale division follows.
                        SizeInPixelUnits = GetConfiguredSizeInPixelUnits();
                        fNodeScale = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(IwVector3d.Zero) * SizeInPixelUnits;
                    }
                    // Only the x component of NodeScale is used.
                    if (node != null)
                        fNodeScale /= node.NodeScale.x;
                }
                else
                {
                    if (node != null)
                    {
                        box = node.WorldSpaceBoundingBox;
                        fNodeScale = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(box.Center()) * SizeInPixelUnits;
                    }
                    else
                    {
                        SizeInPixelUnits = GetConfiguredSizeInPixelUnits();
                        fNodeScale = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(IwVector3d.Zero) * SizeInPixelUnits;
                    }
                    if (node != null)
                        fNodeScale /= node.NodeScale.x; // SizeInPixelUnits scale
                }
            }
            return fNodeScale;
        }

        public int id; // useful for testing only!
        protected static int counter;

        public GraphicsCacheObjType CacheType { get; set; }

        protected AbsGraphicsCacheMesh(IwColor baseColor, GraphicsCacheObjType cacheType, bool visible = true)
        {
            Owner = null;
            // The static counter increases on every construction, giving sequential ids starting
            // at 1.
            counter++;
            id = counter;
            Mapper = new MeshMapper();
            CacheType = cacheType;
            Visible = visible;
            // Set last; Mesh is still null here, so only the stored value changes.
            BaseColor = baseColor;
        }

        protected virtual void Dispose(bool disposing)
        {
            // The disposed flag makes repeated Dispose calls do nothing; the Mesh is released and
            // cleared here.
            if (disposing && !disposed)
            {
                if (Mesh != null)
                {
                    Mesh?.Dispose();
                    Mesh = null;
                }
                disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public virtual void Clear()
        {
            if (Mapper != null)
            {
                Mapper.Clear();
            }
        }

        /// <summary>
        /// The base version asserts; any subclass that accepts vertices must override it.
        /// </summary>
        public virtual void SetVertices(IwTArray<IwVector3f> points, IwTArray<IwVector3f> normals, IwTArray<IwVector3f> uvs, IwMatrix mirror = null)
        {
            IwAssert.Fails();
        }
        /// <summary>
        /// Only the first material's visibility is set; a null Materials array asserts instead.
        /// </summary>
        public virtual void SetMaterialVisibility(bool visibility)
        {
            if (Materials != null)
            {
                Materials[0].IsNodeVisible = visibility;
            }
            else
            {
                IwAssert.Fails();
            }
        }
        public virtual void SetModelViewMatrix(double[] modelView)
        {
        }
        /// <summary>
        /// Skips nodes hidden by animation, configures the mesh (clippers, opacity, transform,
        /// gizmo and depth flags, normal-line display) and queues it, plus an optional wireframe
        /// overlay, with VulkanPipelineMaster.
        /// </summary>
        public virtual void Draw(IwMatrix worldTransform = null, AbsGeometricObject graphicNode = null)
        {
            if (graphicNode?.IsAnimationVisible == false)
                return;
            if (Mesh != null)
            {
                var m = Mesh;
                // Gizmos and calls without a node get no clippers; otherwise each enabled clipper
                // of the open context that targets this node's UniqueGUID contributes its captured
                // field, null captures are dropped, and a missing context yields an empty array.
                m.VolumeClippers = (graphicNode != null && CacheType != GraphicsCacheObjType.Gizmo)
                    ? Global.OpenContext?.VolumeClippers.Clippers
                        .Where(c => c.Enabled && c.Targets.Any(t => t.ObjectId == graphicNode.UniqueGUID))
                        .Select(c => c.TryCaptureField())
                        .Where(f => f != null).ToArray()
                      ?? Array.Empty<VolumeClipperField>()
                    : Array.Empty<VolumeClipperField>();
                if (graphicNode != null)
                {
                    Mesh.SetObjectOpacity((float)graphicNode.EffectiveOpacity);
                }
                // Without a transform, the mesh keeps whatever object-to-world transform it was
                // given before.
                if (worldTransform != null)
                {
                    Mesh.SetObjectToWorldTransformDouble(worldTransform.ToArray());
                }

                Mesh.DrawAsGizmo = CacheType == GraphicsCacheObjType.Gizmo;
                Mesh.NoZBuffer = DisableZBuffer;

                // A null node gives false, so normal lines are turned off.
                bool wantNormalLines = graphicNode?.ShaderDisplay == ShaderDisplayStyle.VertexNormalLines;
                // Only changes are applied; after a toggle on a triangle mesh with a vertex
                // buffer, its vertices are flagged as changed.
                if (Mesh.ShowVertexNormals != wantNormalLines)
                {
                    Mesh.ShowVertexNormals = wantNormalLines;
                    if (Mesh.MeshType == Teltazo.OpenGL.MeshPrimitiveType.MeshTriangle && Mesh.VBMesh != null)
                        Mesh.VBMesh.VerticesHaveChanged = true;
                }
                // The request is repeated on every Draw while the node wants normal lines, not
                // only when the setting changes.
                if (wantNormalLines)
                    VulkanPipelineMaster.RequestVertexNormalLines();

                VulkanPipelineMaster.AddDrawableToPipelines(Mesh);

                // In triangle display mode, overlay a wireframe lines pass using the node's
                // line color (Node.Color) so that triangle edges are always visible.
                // Hidden per-object via graphicNode.HideTriangles.
                if (Mesh.MeshType == Teltazo.OpenGL.MeshPrimitiveType.MeshTriangle
                    && graphicNode != null)
                {
                    if (!graphicNode.HideTriangles)
                    {
                        // The overlay takes the mesh's opacity and clippers so it fades and clips
                        // along with the triangles it outlines.
                        Mesh.UpdateWireframeOverlay();
                        if (Mesh.WireframeOverlay != null)
                        {
                            Mesh.WireframeOverlay.SetObjectOpacity((float)graphicNode.EffectiveOpacity);
                            Mesh.WireframeOverlay.VolumeClippers = Mesh.VolumeClippers;
                            VulkanPipelineMaster.AddDrawableToPipelines(Mesh.WireframeOverlay);
                        }
                    }
                    else
                    {
                        // With triangles hidden the overlay is released rather than kept; a later
                        // Draw with triangles shown goes through UpdateWireframeOverlay again.
                        Mesh.WireframeOverlay?.Dispose();
                        Mesh.WireframeOverlay = null;
                    }
                }
            }
        }
        public IwTArray<int> GetIndicesOgl(AbsGraphicsCacheMesh cache)
        {
            if (Mesh == null)
                return null;
            
            IwTArray<int> indices = new IwTArray<int>();
            Mesh.GetIndices(indices);
            return indices;
        }

        /// <summary>
        /// Base versions return null; subclasses override them to expose indices and per-element
        /// attributes.
        /// </summary>
        public virtual IwTArray<int> GetIndices()
        {
            return null;
        }
        public virtual uint[] GetAttributes()
        {
            return null;
        }
        public virtual void SetAttributes(IwPolyBrep polyBrep, HashSet<int> highlightedVerticesIDs, 
            HashSet<int> hoveredVertices, bool hasBrepConstraint)
        {
        }
        /// <summary>
        /// The base version asserts and reports no hit with an empty SelectionHit; subclasses that
        /// support ray picking override it.
        /// </summary>
        public virtual bool RayFire(IwVector3d rayPoint, IwVector3d rayVector, double pickTol, int meshIndex, AbsGeometricObject hitObject, 
            out SelectionHit hit, double bestAnswer = 1.0e20)
        {
            hit = new SelectionHit();
            IwAssert.Fails();
            return false;
        }
        /// <summary>
        /// hitObject must not be null, since its symmetry description is read before the pick
        /// check; PickingExecutive decides whether the current pick covers this cache and returns
        /// the sub-cache index, pixel distance and instance that fill the hit.
        /// </summary>
        public virtual bool Pick(int xPixel, int yPixel, int meshIndex, AbsGeometricObject hitObject, 
            out double pickDistPixelSpace)
        {
            var sd = hitObject.GetSymmetryDescription();

            SelectionHit h = new SelectionHit();
            int index; // which sub cache to look in
            int instance; // is this object the orginal or a mirrored copy.
            if (!PickingExecutive.Instance.DoesPickContainCache(this, out index, out pickDistPixelSpace, out instance))
            {
                return false;
            }

            h.screenX = xPixel;
            h.screenY = yPixel;
            h.hitNode = hitObject;
            h.cacheType = CacheType;
            h.subCacheIndex = index;
            h.instanceUsed = instance;
            h.hitSubObject = h.ConvertUniqueID();
            h.placement = new IwAxis2Placement(false);
            h.ScreenSpaceDistance = pickDistPixelSpace;
            // Instance -1 is recorded as is, with the default placement.
            if (instance == -1)
            {
                Global.AddSelectionHit(h);
                return true;
            }
            // Instance 0 is recorded only for Z, no or rotational symmetry, with the placement set
            // to the symmetry plane scaled by -1 along z; other instances and symmetry types
            // return true without recording a hit.
            if (instance == 0)
            {
                //a symmetry item...
                if (sd.SymmetryType == IwSymmetryType.ZSymmetry || sd.SymmetryType == IwSymmetryType.NoSymmetry || sd.SymmetryType == IwSymmetryType.RotationalSymmetry)
                {
                    var t = sd.SymmetryPlane;
                    t.Scale = new IwVector3d(1.0, 1.0, -1.0);
                    h.placement = t;
                    Global.AddSelectionHit(h);
                    return true;
                }
            }
            return true;
        }

        /// <summary>
        /// Tests the transformed GetPoints against the box: with fullyInside true the result is
        /// true only if every point is inside, with false it is true if any point is inside; an
        /// empty point set returns fullyInside.
        /// </summary>
        public bool IsInsideOf(IwPseudoBox box, bool fullyInside, IwMatrix world)
        {
            foreach (var p in GetPoints())
            {
                if (box.ContainsPoint3d(world.TransformPoint(p), 0.0) != fullyInside)
                    return !fullyInside;

            }
            return fullyInside;
        }

        /// <summary>
        /// Same all-or-any rule as the matrix overload, but each point is first scaled per axis,
        /// e.g. (1,2,3) with scale (2,1,1) becomes (2,2,3), before the placement transform.
        /// </summary>
        public bool IsInsideOf(IwPseudoBox box, bool fullyInside, IwAxis2Placement placement, IwVector3d scale)
        {
            bool isInside = fullyInside;
            var points = GetPoints();
            int count = points.Size;

            for (int i = 0; i < count; i++)
            {
                var point = points[i];
                point.x *= scale.x;
                point.y *= scale.y;
                point.z *= scale.z;
                var worldPoint = placement.TransformPoint(point);
                if (box.ContainsPoint3d(worldPoint, 0.0) != fullyInside)
                {
                    isInside = !isInside;
                    break;
                }
            }
            return isInside;
        }

        /// <summary>
        /// GetPoints feeds both IsInsideOf overloads; the other members supply per-subclass hiding,
        /// highlighting and pick tolerance.
        /// </summary>
        public abstract void HideEntities(IwTArray<int> facesToHide);
        public abstract double ComputePickTolerance(IwVector3d pointOnObject);
        public abstract void RemoveHighlights(bool removeHiddenAlso);
        public abstract IwTArray<IwVector3d> GetPoints();

    }
}
