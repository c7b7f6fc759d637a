/*
 * Draws a scene camera as a screen-space wireframe marker and measures how far the mouse is from
 * it for picking. UpdateGraphicCache reads the pose from the owning SceneCamera, then builds a
 * unit-size frustum wireframe and a line from the eye to the look-at point, both in eye-relative
 * coordinates. It places them with a translation matrix to the eye. Render rescales the frustum
 * vertices to a fixed pixel size through DisplaySize, and ScreenDistance projects the same scaled
 * edges to compare them with the mouse. The NonSerialized cache fields are rebuilt when the pose
 * changes or the camera mesh collection is missing.
 */
using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.VPGATopLevelObjects.Animation;
using Teltazo.SubCommands;
using System;

namespace Teltazo.VPGATopLevelObjects;

/// <summary>Graphics-only object for a scene camera.</summary>
[Serializable, PersistedContract("psiw.vpgatoplevelobjects.vpgacameraobject", 1)]
public sealed class VPGACameraObject : VPGAGraphicalBrepObject
{
    /// <summary>
    /// Pose the current meshes were built from; compared with SceneCamera.View to skip rebuilds,
    /// and the default value means nothing has been built yet.
    /// </summary>
    [NonSerialized]
    private IwCameraPose cachedPose;
    /// <summary>
    /// Frustum edges at size 1, relative to the eye; Render and ScreenDistance multiply them by the
    /// current display size.
    /// </summary>
    [NonSerialized]
    private (IwVector3d origin, IwVector3d direction)[] unitEdges;
    /// <summary>
    /// Translation to the eye, so vertices can stay eye-relative.
    /// </summary>
    [NonSerialized]
    private IwMatrix world;
    /// <summary>
    /// Scale currently written into the frustum vertices; it is compared with DisplaySize so
    /// vertices are rewritten only when the size changes.
    /// </summary>
    [NonSerialized]
    private double bodySize;

    /// <summary>Creates an empty camera marker.</summary>
    public VPGACameraObject() : this(null) { }
    public VPGACameraObject(GraphNode parent) : base(parent) { Name = "Camera"; }

    /// <summary>
    /// Creates an executive with an empty brep when none exists, but not while disposed or inside a
    /// database operation.
    /// </summary>
    internal void EnsureExecutive() { if (!IsDisposed && !GlobalCore.InsideDBOperation && BrepExec is null) _ = new BrepExecutive(this, new IwBrep()); }
    /// <summary>Scene camera that owns this display object.</summary>
    public SceneCamera SceneCamera => Parent?.Parent as SceneCamera;
    public override string GetTypeName() => "Camera";
    public override SymmetryDescription GetSymmetryDescription() => new(IwSymmetryType.NoSymmetry);
    public override void Evaluate() => UpdateGraphicCache();
    public override void UpdateMeshes() => UpdateGraphicCache();

    public override void UpdateGraphicCache()
    {
        IwCameraPose pose = SceneCamera?.View;
        if (pose == default(IwCameraPose) || IsDisposed) return;
        // An unchanged pose with existing meshes only needs attributes refreshed, not new
        // geometry.
        if (cachedPose == pose && GetMeshCollection(MeshTypes.CameraMesh) is not null)
        {
            if (!IsValid(ValidationTypes.GraphicAttributes)) SetAllMeshesAttributes();
            return;
        }
        EnsureExecutive();
        cachedPose = pose;
        // The target is stored as an offset from the eye because every vertex is eye-relative.
        IwVector3d origin = pose.Eye.ToVector(), target = pose.LookAt.ToVector() - origin;
        unitEdges = Wireframe(pose with { Eye = default }, 1);
        world = new IwAxis2Placement(false) { Origin = origin }.GetIwMatrix();

        ScreenSpaceEdgeGCM lines = ScreenSpaceEdgeGCM.CreateInFactory(System.Drawing.Color.White.ToIwColor(), GraphicsCacheObjType.Edges, false);
        ScreenSpacePointGCM center = ScreenSpacePointGCM.CreateInFactory(System.Drawing.Color.White.ToIwColor(), GraphicsCacheObjType.Points);
        // Vertices 0 and 1 hold the eye-to-target line with id 0, so frustum edge i occupies
        // vertices 2+2i and 3+2i with id i+1. Render depends on this layout.
        AddEdge(lines, IwVector3d.Zero, target, 0);
        int id = 1;
        foreach ((var a, var b) in unitEdges) AddEdge(lines, a, b, id++);
        // Two dots, one at the eye and one at the target.
        center.Mesh.VBMesh.Vertices.Add((IwVector3f)IwVector3d.Zero); center.Mesh.VBMesh.Vertices.Add((IwVector3f)target); center.Mesh.ShaderFlags.Add(0); center.Mesh.ShaderFlags.Add(0);
        center.Mapper.AddMapping(0,0); center.Mapper.AddMapping(1,1);
        lines.GenerateMesh(BuiltInVulkanEffects.RoundedLine);
        center.GenerateMesh(BuiltInVulkanEffects.FlatPoint);
        // Drawn on top of scene geometry regardless of depth.
        lines.DisableZBuffer = center.DisableZBuffer = true;
        lines.IsSelectable = center.IsSelectable = IsNodeSelectable;
        AssignMeshCollection(MeshTypes.CameraMesh, null, lines, center);
        // Matches the unit-size vertices just written, so the next Render rescales them to screen
        // size.
        bodySize = 1;
        // The box spans only the eye and the look-at point, not the frustum body.
        IwExtent3d box = new IwExtent3d(true); box.AddPoint3d(origin); box.AddPoint3d(pose.LookAt.ToVector());
        LocalBoundingBox = box;
        SetAllMeshesAttributes();
        Validate(ValidationTypes.Geometry | ValidationTypes.GraphicAttributes | ValidationTypes.AllGraphics | ValidationTypes.Geometry);
    }

    private static void AddEdge(ScreenSpaceEdgeGCM mesh, IwVector3d a, IwVector3d b, int id)
    {
        mesh.Mesh.VBMesh.Vertices.Add((IwVector3f)a); mesh.Mesh.VBMesh.Vertices.Add((IwVector3f)b);
        mesh.Mesh.VBMesh.AuxData1f.Add(1); mesh.Mesh.VBMesh.AuxData1f.Add(1);
        mesh.Mesh.ShaderFlags.Add(0); mesh.Mapper.AddMapping(id, id);
    }
    public override void SetAllMeshesAttributes(bool staticMeshModified = true)
    {
        SetScreenSpaceEdgeMeshAttributes(MeshTypes.CameraMesh); SetScreenSpaceVertexMeshAttributes(MeshTypes.CameraMesh);
        Validate(ValidationTypes.GraphicAttributes);
    }
    public override void SetScreenSpaceEdgeMeshAttributes(MeshTypes meshType)
    {
        if (meshType != MeshTypes.CameraMesh) return;
        // White edges at width 1, highlighted by selection and by hover over this object or an
        // ancestor.
        GetMeshCollection(meshType)?.ScreenMeshEdgeGCM?.SetAttributes(this, System.Drawing.Color.White.ToIwColor(), 1, Global.OpenContext?.ObjectExec?.IsObjectSelected(this) == true, Global.IsObjectOrAncestorUnderMouse(this));
    }
    public override void SetScreenSpaceVertexMeshAttributes(MeshTypes meshType)
    {
        if (meshType != MeshTypes.CameraMesh) return;
        GetMeshCollection(meshType)?.ScreenMeshPointGCM?.SetAttributes(this, System.Drawing.Color.White.ToIwColor(), Global.OpenContext?.ObjectExec?.IsObjectSelected(this) == true, Global.IsObjectOrAncestorUnderMouse(this));
    }

    public override void Render(Viewport viewport)
    {
        var cameras = SceneCamera?.Parent as CameraContainer;
        // Nothing is drawn if the container, this node or the scene camera is hidden, or if the
        // scene camera is disposed.
        if (cameras is { GraphicsVisible: false } || viewport?.Camera is null || !IsNodeVisible || SceneCamera is not { IsNodeVisible: true } || SceneCamera.IsDisposed) return;
        UpdateGraphicCache();
        if (cachedPose == default(IwCameraPose)) return;
        MeshCollection collection = GetMeshCollection(MeshTypes.CameraMesh);
        double size = DisplaySize(viewport, cachedPose);
        if (size != bodySize)
        {
            var mesh = collection.ScreenMeshEdgeGCM.Mesh.VBMesh;
            // Only frustum vertices are scaled; the eye-to-target line at vertices 0 and 1 keeps
            // its true length.
            for (int i = 0; i < unitEdges.Length; i++) { mesh.Vertices[2+2*i] = (IwVector3f)(unitEdges[i].origin*size); mesh.Vertices[3+2*i] = (IwVector3f)(unitEdges[i].direction*size); }
            mesh.VerticesHaveChanged = true; bodySize = size;
        }
        collection.ScreenMeshEdgeGCM.Draw(world, this);
        collection.ScreenMeshPointGCM.Draw(world, this);
    }
    /// <summary>
    /// Returns 16 edges: four from the apex to a near rectangle, the near rectangle, a far
    /// rectangle one size further along -Z, and four joining edges. The near rectangle sits one
    /// size in front of the eye, with half-width 0.65×size and half-height 0.45×size. Corners run
    /// (-1,-1),(1,-1),(1,1),(-1,1), so (i+1)%4 walks the sides.
    /// </summary>
    public static (IwVector3d origin, IwVector3d direction)[] Wireframe(IwCameraPose pose, double size)
    {
        IwAxis2Placement camera = pose.ToCamera(1).CameraPlacement;
        IwVector3d apex = pose.Eye.ToVector();
        var face = new IwVector3d[4]; var far = new IwVector3d[4];
        for (int i = 0; i < 4; i++) { double x = i is 0 or 3 ? -1 : 1, y = i < 2 ? -1 : 1;
            face[i] = apex - camera.ZAxis*size + camera.XAxis*(x*size*.65) + camera.YAxis*(y*size*.45);
            far[i] = face[i] - camera.ZAxis*size; }
        var edges = new System.Collections.Generic.List<(IwVector3d, IwVector3d)>();
        for (int i = 0; i < 4; i++) { edges.Add((apex, face[i])); edges.Add((face[i], face[(i+1)%4])); edges.Add((far[i], far[(i+1)%4])); edges.Add((face[i], far[i])); }
        return edges.ToArray();
    }
    /// <summary>
    /// Converts a fixed 14-pixel marker into world units at the camera's depth; orthographic views
    /// use depth 1. Example: depth 10, width 1000 and M11 2 give 10·2/(1000·2) = 0.01 per pixel, so
    /// the result is 0.14. Clamps prevent division by zero and a zero size.
    /// </summary>
    public static double DisplaySize(Viewport view, IwCameraPose pose)
    {
        var projection = view.Camera.GetProjectionTransform();
        double depth = view.Camera.IsPerspectiveProjection ? System.Math.Abs((pose.Eye.ToVector()-view.Camera.EyePoint).Dot(view.Camera.CameraPlacement.ZAxis)) : 1;
        double pixels = depth*2/(System.Math.Max(1, view.Width)*System.Math.Max(1e-12, System.Math.Abs(projection.M11)));
        return System.Math.Max(1e-7, pixels*14);
    }

    /// <summary>
    /// Returns pixel coordinates with y growing downward, or null for points not in front of the
    /// viewer, which looks down -Z, or for non-finite results.
    /// </summary>
    private static (double x, double y)? Project(Viewport view, IwVector3d point)
    {
        IwVector3d relative = point - view.Camera.EyePoint;
        IwAxis2Placement camera = view.Camera.CameraPlacement;
        if (relative.Dot(camera.ZAxis) >= -1e-8) return null;
        double depth = view.Camera.IsPerspectiveProjection ? -relative.Dot(camera.ZAxis) : 1;
        var projection = view.Camera.GetProjectionTransform();
        double x = view.Width*.5*(1+(relative.Dot(camera.XAxis)*projection.M11)/depth);
        double y = view.Height*.5*(1-(relative.Dot(camera.YAxis)*projection.M22)/depth);
        return double.IsFinite(x)&&double.IsFinite(y)?(x,y):null;
    }
    /// <summary>Screen distance from the mouse position to the marker's points and edges.</summary>
    public double ScreenDistance(Viewport view, double x, double y)
    {
        var cameras = SceneCamera?.Parent as CameraContainer;
        // Infinity means the marker cannot be picked.
        if (cameras is { GraphicsVisible: false } || view?.Camera is null || !IsNodeVisible || !IsNodeSelectable || SceneCamera?.IsNodeVisible != true || SceneCamera.IsDisposed) return double.PositiveInfinity;
        UpdateGraphicCache();
        if (cachedPose == default(IwCameraPose)) return double.PositiveInfinity;
        (double x, double y) mouse = (x, y);
        double best = double.PositiveInfinity;
        IwVector3d eye = cachedPose.Eye.ToVector();
        if (Project(view, eye) is {} ep) best = Distance(ep,ref mouse);
        if (Project(view, cachedPose.LookAt.ToVector()) is {} tp) best = System.Math.Min(best,Distance(tp,ref mouse));
        double size = DisplaySize(view, cachedPose);
        foreach ((IwVector3d a, IwVector3d b) in unitEdges)
        {
            // An edge with either endpoint behind the viewer is skipped entirely.
            if (Project(view,eye+a*size) is not {} pa || Project(view,eye+b*size) is not {} pb) continue;
            // Finds the closest point on the projected segment by clamping the projection
            // parameter u to [0,1]; degenerate segments use pa. Example: pa (0,0), pb (10,0) and
            // mouse (15,3) give u 1 and a distance of about 5.83.
            double ax=pb.x-pa.x, ay=pb.y-pa.y, ll=ax*ax+ay*ay, u=ll<1e-12?0:System.Math.Clamp(((x-pa.x)*ax+(y-pa.y)*ay)/ll,0,1);
            best = System.Math.Min(best,Distance((pa.x+ax*u,pa.y+ay*u),ref mouse));
        }
        return best;
    }
    /// <summary>
    /// Euclidean pixel distance between the two points.
    /// </summary>
    private static double Distance((double x, double y) p, ref (double x, double y) a) => System.Math.Sqrt((a.x-p.x)*(a.x-p.x)+(a.y-p.y)*(a.y-p.y));
}
