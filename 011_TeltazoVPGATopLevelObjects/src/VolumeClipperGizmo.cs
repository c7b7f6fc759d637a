/*
 * Connects a volume clipper node to a transform gizmo so the user can move and rotate the clipper;
 * the scale handles are suppressed. SynchronizePlacement copies the clipper's world placement into
 * the gizmo. It keeps the scale aside in worldScale and hands the gizmo a unit-scale placement.
 * Each gizmo update runs ApplyPlacement, which puts the scale back, removes any animation preview
 * offset and the cutter's transform, and writes Clipper.Placement. For mesh-shaped clippers,
 * Render also draws an orange outline of the cutter's triangle edges. That outline is rebuilt only
 * when the cutter meshes or their geometry revisions change.
 */
using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Core;
using System.Drawing;

namespace Teltazo.VPGATopLevelObjects
{
    public sealed class VolumeClipperGizmo : TransformGizmo
    {
        /// <summary>
        /// Captured once at construction; IsCurrent checks on every call that it is still the open
        /// context and still the clipper's context.
        /// </summary>
        private readonly PlatformContext context;
        private ScreenSpaceEdgeGCM? outline;

        public VolumeClipperNode Clipper { get; }

        public event Action? PlacementChanged;
        public event Action<string>? PlacementError;

        /// <summary>
        /// Starts true so the first mesh render builds the outline; RefreshFromClipper sets it
        /// again to force a rebuild.
        /// </summary>
        private bool outlineDirty = true;
        /// <summary>
        /// Holds the scale stripped from the gizmo's placement so ApplyPlacement can restore it;
        /// for example, a clipper scaled (2,1,1) is dragged at scale (1,1,1) and written back as
        /// (2,1,1).
        /// </summary>
        private IwVector3d worldScale = new IwVector3d(1, 1, 1);
        /// <summary>
        /// The meshes and their revisions that produced the current outline; an empty array means
        /// no outline has been built yet.
        /// </summary>
        private (ShaderIBMesh Mesh, ulong Revision)[] outlineSources = Array.Empty<(ShaderIBMesh, ulong)>();

        public VolumeClipperGizmo(VolumeClipperNode clipper, object editor) : base(
            "VolumeClipperGizmo", clipper.Context.GizmoObjContainer, clipper, editor)
        {
            Clipper = clipper;
            context = clipper.Context;
            ComponentSuppressionFlags = SuppressSubGizmoFlags.SuppressScale;
            displayScale = false;
            DisableOrientationUpdate = true;
            // Every gizmo transform update is written back to the clipper; the constructor then
            // syncs once so the gizmo starts at the clipper's placement.
            UpdateTransformGizmoEvent += (_, _, _) => ApplyPlacement();
            SynchronizePlacement();
        }

        /// <summary>
        /// Every public entry point checks this, so a gizmo whose clipper, context or open document
        /// has gone away becomes inert instead of touching stale objects.
        /// </summary>
        private bool IsCurrent =>
            !IsDisposed && !Clipper.IsDisposed && !context.IsDisposed &&
            ReferenceEquals(context, Global.OpenContext) &&
            ReferenceEquals(Clipper.Context, context);

        public void RefreshFromClipper() { outlineDirty = true; SynchronizePlacement(); }

        private void SynchronizePlacement()
        {
            // While this gizmo is being dragged, syncing is skipped so the clipper's stored
            // placement cannot overwrite the placement the drag is editing.
            if (!IsCurrent ||
                (GizmoContainer.DraggingGizmo && ReferenceEquals(context.GizmoObjContainer.ActiveGizmo, this)))
            {
                return;
            }
            if (!Clipper.TryGetWorldPlacement(out IwAxis2Placement world))
            {
                return;
            }
            worldScale = world.Scale;
            world.Scale = new IwVector3d(1, 1, 1);
            LocalPlacement = world;
            OriginalLocalPlacement = world;
            NodePlacement = new IwAxis2Placement(false);
        }

        private void ApplyPlacement()
        {
            if (!IsCurrent)
            {
                return;
            }
            try
            {
                // Starts from the placement the gizmo has just produced and puts back the scale
                // that SynchronizePlacement removed.
                IwAxis2Placement world = LocalPlacement;
                world.Scale = worldScale;

                IwAxis2Placement national = world;
                // When the parent command's graphic object is showing an animation preview, the
                // placement is combined with the inverse of the preview delta. This stores the
                // clipper without the preview offset, and national is updated so it holds this
                // result if there is no cutter.
                if (Clipper.Parent is CreateVolumeClipperCmd { DisplayObject: VolumeClipperGraphicObject graphics } &&
                    graphics.HasAnimationPreview)
                {
                    var preview = graphics.AnimationPreviewDelta.GetIwMatrixWithScale();
                    if (!preview.Invert())
                    {
                        throw new InvalidOperationException("The clipper animation transform is singular.");
                    }
                    var localWorld = new IwMatrix(4, 4);
                    world.GetIwMatrixWithScale().Multiply(preview, localWorld);
                    localWorld.GetPlacementWithScale(ref world);
                    national = world;
                }
                // With a geometric cutter, the result is combined with the inverse of the cutter's
                // effective placement and written into national. Either singular inverse throws
                // before Clipper.Placement is touched.
                if (Clipper.CutterObject is AbsGeometricObject cutter)
                {
                    var cutterWorld = cutter.EffectiveNodePlacement.GetIwMatrixWithScale();
                    if (!cutterWorld.Invert())
                    {
                        throw new InvalidOperationException("The cutter transform is singular.");
                    }
                    var product = new IwMatrix(4, 4);
                    world.GetIwMatrixWithScale().Multiply(cutterWorld, product);
                    product.GetPlacementWithScale(ref national);
                }
                Clipper.Placement = national;
                PlacementChanged?.Invoke();
                Global.RepaintAllViews();
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
            {
                PlacementError?.Invoke(ex.Message);
            }
        }

        public override bool Pick(int screenX, int screenY, AbsGeometricObject? objectToHilight = null)
        {
            // Picking fails when the clipper has no world placement; otherwise placement is synced
            // first so the hit test uses the clipper's current position.
            if (!IsCurrent || !IsNodeVisible || !Clipper.TryGetWorldPlacement(out _))
            {
                return false;
            }
            SynchronizePlacement();
            return base.Pick(screenX, screenY, objectToHilight);
        }

        public override void Render(Viewport viewport)
        {
            if (!IsCurrent || !IsNodeVisible || !GizmoCommandMode.DisplayActiveGizmos ||
                !Clipper.TryGetWorldPlacement(out var world))
            {
                return;
            }
            // While a different gizmo is being dragged, this one is not drawn at all.
            if (GizmoContainer.DraggingGizmo && !ReferenceEquals(context.GizmoObjContainer.ActiveGizmo, this))
            {
                return;
            }
            SynchronizePlacement();
            if (Clipper.Shape == VolumeClipperShape.Mesh)
            {
                UpdateOutline();
                // The outline is drawn with the clipper's full world matrix, scale included,
                // whereas the gizmo handles use the unit-scale placement.
                outline?.Draw(world.GetIwMatrixWithScale());
            }
            base.Render(viewport);
        }

        private ShaderIBMesh[] GetCutterMeshes()
        {
            // Only mesh-shaped clippers whose cutter is a geometric object contribute meshes; the
            // graphic cache is built on demand if it is missing.
            if (Clipper.Shape != VolumeClipperShape.Mesh ||
                Clipper.CutterObject is not AbsGeometricObject cutter)
            {
                return Array.Empty<ShaderIBMesh>();
            }
            if (cutter.GraphicCache == null)
            {
                cutter.UpdateGraphicCache();
            }
            var meshes = new List<ShaderIBMesh>();
            // Composite caches add each child mesh that is not null, and plain shaded caches add
            // their own mesh; other cache kinds are ignored. Distinct drops meshes that appear
            // more than once.
            foreach (var mesh in cutter.GraphicCache?.MeshCaches ?? (IEnumerable<AbsGraphicsCacheMesh>)Array.Empty<AbsGraphicsCacheMesh>())
            {
                if (mesh is CompositeShadedGraphicsCacheMesh composite)
                {
                    meshes.AddRange(from child in composite.ShadedCaches where child.Mesh != null select child.Mesh!);
                }
                else if (mesh is ShadedGraphicsCacheMesh direct && direct.Mesh != null)
                {
                    meshes.Add(direct.Mesh);
                }
            }
            return meshes.Distinct().ToArray();
        }

        private void UpdateOutline()
        {
            // The comparison covers the mesh set, its order and each mesh's revision, so any
            // change to any of these rebuilds the outline.
            var current = GetCutterMeshes().Select(m => (m, m.ClipperGeometryRevision)).ToArray();
            if (!outlineDirty && outlineSources.SequenceEqual(current))
            {
                return;
            }
            var next = ScreenSpaceEdgeGCM.CreateInFactory(System.Drawing.Color.Orange.ToIwColor(), GraphicsCacheObjType.Gizmo, false);
            // Appends one line segment: two vertices, an aux value of 1 for each, and one shader
            // flag.
            void Edge(IwVector3d a, IwVector3d n)
            {
                next.Mesh.VBMesh!.Vertices.Add((IwVector3f)a);
                next.Mesh.VBMesh.Vertices.Add((IwVector3f)n);
                next.Mesh.VBMesh.AuxData1f.Add(1);
                next.Mesh.VBMesh.AuxData1f.Add(1);
                next.Mesh.ShaderFlags.Add(0);
            }
            try
            {
                foreach (var (mesh, _) in current)
                {
                    if (mesh.VBMesh == null)
                    {
                        continue;
                    }
                    // The seen-set is per mesh and keyed by (min, max), so an edge shared by two
                    // triangles is drawn once. For example, triangles (0,1,2) and (2,1,3) both
                    // produce edge (1,2), and the second is skipped. Trailing indices that do not
                    // form a full triangle and out-of-range indices are also skipped.
                    var oriented = new HashSet<(int A, int B)>();
                    for (int tri = 0; tri + 2 < mesh.Indices.Size; tri += 3)
                    {
                        for (int side = 0; side < 3; side++)
                        {
                            int a = mesh.Indices[tri + side];
                            int b = mesh.Indices[tri + ((side + 1) % 3)];
                            if (a < 0 || b < 0 || a >= mesh.VBMesh.Vertices.Size || b >= mesh.VBMesh.Vertices.Size ||
                                !oriented.Add((Math.Min(a, b), Math.Max(a, b))))
                            {
                                continue;
                            }
                            Edge(mesh.VBMesh.Vertices[a].GetVector3d(), mesh.VBMesh.Vertices[b].GetVector3d());
                        }
                    }
                }
                next.GenerateMesh(BuiltInVulkanEffects.RoundedLine);
                next.DisableZBuffer = true;
                next.IsSelectable = false;
                next.Mesh.SetScreenSizeInPixels(2);
                // The old outline is replaced only after the new one has been fully built; if
                // building throws, the new one is disposed and the old outline and sources stay in
                // place.
                outline?.Dispose();
                outline = next;
                outlineSources = current;
                outlineDirty = false;
            }
            catch
            {
                next.Dispose();
                throw;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (IsDisposed)
            {
                return;
            }
            if (disposing)
            {
                // Clears any active or hover references the owning container holds to this gizmo,
                // and resets the static drag flag, so the container is not left pointing at a
                // disposed gizmo.
                if (Parent is GizmoContainer owner && ReferenceEquals(owner.ActiveGizmo, this))
                {
                    owner.ActiveChild = null;
                    GizmoContainer.DraggingGizmo = false;
                }
                if (Parent is GizmoContainer hoverOwner && ReferenceEquals(hoverOwner.HoverGizmo, this))
                {
                    hoverOwner.HoverGizmo = null;
                    hoverOwner.GizmoUnderCursor = false;
                }
                PlacementChanged = null;
                PlacementError = null;
                outline?.Dispose();
                outline = null;
            }
            base.Dispose(disposing);
        }
    }
}
