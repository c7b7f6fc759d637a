/*
 * Scene object that draws a volume clipper's plane, box or sphere as an orange screen-space
 * wireframe for a CreateVolumeClipperCmd parent. Its placement is stored locally and, when the
 * clipper has a geometric cutter, presented as composed with the cutter's placement. The wireframe
 * is rebuilt only when the shape, box size or sphere radius changes. Render and Pick refresh it
 * before they use it. The object is visible only for non-mesh clippers whose command is live,
 * visible and above the owning part's rollback.
 */
using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SubCommands;
using System.Drawing;

namespace Teltazo.VPGATopLevelObjects
{
    [Serializable]
    [PersistedContract("psiw.vpgatoplevelobjects.volumeclippergraphicobject", 1)]
    public sealed class VolumeClipperGraphicObject : AbsGeometricObject
    {
        private const MeshTypes OutlineMesh = MeshTypes.BrepPolygonEdges;
        /// <summary>
        /// Not serialized, so after loading it is null and the first UpdateGraphicCache rebuilds
        /// the wireframe.
        /// </summary>
        [NonSerialized]
        private (VolumeClipperShape Shape, IwVector3d Size, double Radius)? cachedShape;

        public VolumeClipperGraphicObject() : this(null) { }

        public VolumeClipperGraphicObject(GraphNode? parent) : base(parent)
        {
            Name = "Volume Clipper";
            HideFaces = true;
            HideVertices = true;
            ZBufferEnabled = false;
        }

        public CreateVolumeClipperCmd? Command => Parent as CreateVolumeClipperCmd;
        public VolumeClipperNode? Clipper => Command?.Clipper;
        public override string GetTypeName() => "Volume Clipper";

        public override SymmetryDescription GetSymmetryDescription() => new SymmetryDescription(IwSymmetryType.NoSymmetry);
        public override Uri GetURI() => new Uri("avares://PowerSurfacingStudio/Resources/S_SectioningOptions_24.png");
        public override void Edit(EditOptionsFlags options = EditOptionsFlags.None) => Command?.Edit(options);

        internal IwAxis2Placement LocalPlacement
        {
            get => base.NodePlacement;
            // Every local placement change is reported to the clipper.
            set { base.NodePlacement = value; Clipper?.GraphicsPlacementChanged(); }
        }

        public override IwAxis2Placement NodePlacement
        {
            // With a geometric cutter, the getter applies the cutter's placement to
            // LocalPlacement. The setter reverses this by multiplying with the inverse of the
            // cutter matrix, and throws on a singular cutter matrix before LocalPlacement changes.
            get => Clipper?.CutterObject is AbsGeometricObject cutter
                ? LocalPlacement.TransformAxis2PlacementWithScale(cutter.NodePlacement)
                : LocalPlacement;
            set
            {
                var localWorld = value;
                if (Clipper?.CutterObject is AbsGeometricObject cutter)
                {
                    var cutterWorld = cutter.NodePlacement.GetIwMatrixWithScale();
                    if (!cutterWorld.Invert())
                    {
                        throw new InvalidOperationException("The cutter transform is singular.");
                    }
                    var product = new IwMatrix(4, 4);
                    value.GetIwMatrixWithScale().Multiply(cutterWorld, product);
                    product.GetPlacementWithScale(ref localWorld);
                }
                LocalPlacement = localWorld;
            }
        }

        public override IwMatrix WorldTransformMatrix
        {
            get
            {
                // Uses the clipper's world placement when it can supply one and falls back to the
                // base transform otherwise.
                return Clipper?.TryGetWorldPlacement(out var world) == true
                    ? world!.GetIwMatrixWithScale()
                    : base.WorldTransformMatrix;
            }
        }

        public override bool IsVisible
        {
            get
            {
                // Mesh-shaped clippers are always hidden here; the gizmo draws their outline
                // instead.
                if (!base.IsVisible || !IsAnimationVisible ||
                    Clipper is not { Shape: not VolumeClipperShape.Mesh } ||
                    Command is not { IsNodeVisible: true, IsDisposed: false } command ||
                    command.OwningPart is not { IsNodeVisible: true } part)
                {
                    return false;
                }
                // Even a visible command is hidden unless it is among the part's commands above
                // the rollback position.
                return part.GetOrderedCommandsAboveRollback().Contains(command);
            }
            set => base.IsVisible = value;
        }

        public override void Evaluate() => UpdateGraphicCache();
        public override void UpdateMeshes() => UpdateGraphicCache();

        public override void UpdateGraphicCache()
        {
            if (IsDisposed || Clipper == null) return;
            if (Name != Command!.Name) Name = Command.Name;
            var current = (Clipper.Shape, Clipper.BoxSize, Clipper.SphereRadius);
            // The tuple comparison means that, for example, changing the radius from 5 to 6
            // rebuilds the wireframe, while an update with unchanged values reuses the existing
            // mesh.
            if (cachedShape != current || GetMeshCollection(OutlineMesh) == null)
            {
                var c = ScreenSpaceEdgeGCM.CreateInFactory(Color.Orange.ToIwColor(), GraphicsCacheObjType.Edges, false);
                var bb = new IwExtent3d(true);
                int i = 0;
                foreach (var (a, b) in Wireframe(Clipper.Shape, Clipper.BoxSize, Clipper.SphereRadius))
                {
                    c.Mesh.VBMesh!.Vertices.Add((IwVector3f)a); c.Mesh.VBMesh.Vertices.Add((IwVector3f)b);
                    c.Mesh.VBMesh.AuxData1f.Add(1); c.Mesh.VBMesh.AuxData1f.Add(1); c.Mesh.ShaderFlags.Add(0);
                    // Each segment index maps to itself.
                    c.Mapper.AddMapping(i, i);
                    i++;
                    bb.AddPoint3d(a);
                    bb.AddPoint3d(b);
                }
                c.GenerateMesh(BuiltInVulkanEffects.RoundedLine);
                c.DisableZBuffer = true;
                AssignMeshCollection(OutlineMesh, null, c, null);
                // The bounding box spans every segment endpoint, so it follows the current shape
                // and size.
                LocalBoundingBox = bb;
                cachedShape = current;
            }
            SetAllMeshesAttributes();
            Validate(ValidationTypes.Geometry | ValidationTypes.Geometry);
        }

        public override void SetAllMeshesAttributes(bool staticMeshModified = true)
        {
            SetScreenSpaceEdgeMeshAttributes(OutlineMesh);
            Validate(ValidationTypes.AllGraphics);
        }

        public override void SetScreenSpaceEdgeMeshAttributes(MeshTypes meshType)
        {
            var edge = GetMeshCollection(meshType)?.ScreenMeshEdgeGCM;
            if (edge == null) return;
            // Edges are selectable only when the node is selectable and the shape is not Mesh.
            edge.IsSelectable = IsNodeSelectable && Clipper?.Shape != VolumeClipperShape.Mesh;
            edge.SetAttributes(this, Color.Orange.ToIwColor(), 1,
                Global.OpenContext?.ObjectExec?.IsObjectSelected(this) ?? false, Global.IsObjectOrAncestorUnderMouse(this));
        }

        public override void Render(Viewport viewport)
        {
            if (!IsVisible) return;
            UpdateGraphicCache();
            GetMeshCollection(OutlineMesh)?.ScreenMeshEdgeGCM?.Draw(WorldTransformMatrix, this);
        }
        public override bool Pick(int x, int y, AbsGeometricObject? objectToHilight = null) => IsVisible && base.Pick(x, y, objectToHilight);
        public override bool Pick(IwSubObjectFilterType filter, int x, int y)
        {
            if (!IsVisible || !IsSelectable) return false;
            UpdateGraphicCache();
            // The global world transform is reset even if picking throws.
            try { return GraphicCache?.Pick(x, y, this, WorldTransformMatrix, filter) ?? false; }
            finally { Global.ReSetCurrentWorldTransform(); }
        }
        /// <summary>
        /// Any hit selects the whole object rather than a sub-object.
        /// </summary>
        public override void SelectObjSubObjWithClosestHit(SelectionHit hit, SelectAction action, TopologyType selectionFilter) => SelectionOn(action);

        /// <summary>
        /// Builds segments centred on the origin in local coordinates, with size halved so the
        /// shape spans plus or minus half of it. A plane gives a rectangle at z=0 plus two centre
        /// lines, six segments; for size (4,2) the corners are (±2,±1,0). Any other shape value
        /// returns an empty array.
        /// </summary>
        public static (IwVector3d A, IwVector3d B)[] Wireframe(VolumeClipperShape shape, IwVector3d size, double radius)

        {
            var l = new List<(IwVector3d, IwVector3d)>(); size *= 0.5;
            if (shape == VolumeClipperShape.Plane)
            {
                var p = new IwVector3d(-size.x, -size.y, 0); var q = new IwVector3d(size.x, -size.y, 0);
                var r = new IwVector3d(size.x, size.y, 0); var s = new IwVector3d(-size.x,size.y, 0);
                l.Add((p, q)); l.Add((q, r)); l.Add((r, s)); l.Add((s, p));
                l.Add((new IwVector3d(-size.x, 0, 0), new IwVector3d(size.x, 0, 0)));
                l.Add((new IwVector3d(0, -size.y, 0), new IwVector3d(0, size.y, 0)));
            }
            else if (shape == VolumeClipperShape.Box)
            {
                var v = new IwVector3d[8];
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i choose the sign of x, y and z, so v[0] is the negative
                    // corner and v[7] the positive one.
                    v[i] = new IwVector3d((i & 1) == 0 ? -size.x : size.x, (i & 2) == 0 ? -size.y : size.y, (i & 4) == 0 ? -size.z : size.z);
                }
                for (int i = 0; i < 8; i++)
                {
                    for (int m = 1; m <= 4; m <<= 1)
                    {
                        // Joins each corner to the corner that differs in one clear bit, giving
                        // the box's 12 edges; for example, v[0] connects to v[1], v[2] and v[4].
                        if ((i & m) == 0) l.Add((v[i], v[i | m]));
                    }
                }
            }
            else if (shape == VolumeClipperShape.Sphere)
            {
                // Three circles of radius units, in the XY, XZ and YZ planes, each made of 64
                // segments; size is not used. At i=63, P(i+1) reaches an angle of 2π and closes
                // the loop.
                const int n = 64;
                IwVector3d P(int i, int plane)
                {
                    double t = 2 * Math.PI * i / n, x = radius * Math.Cos(t), y = radius * Math.Sin(t);
                    return plane == 0
                        ? new IwVector3d(x,y,0)
                        : plane == 1 ? new IwVector3d(x,0,y) : new IwVector3d(0,x,y);
                }
                for (int plane = 0; plane < 3; plane++)
                    for (int i = 0; i < n; i++) l.Add((P(i, plane), P(i + 1, plane)));
            }
            return l.ToArray();
        }
    }
}
