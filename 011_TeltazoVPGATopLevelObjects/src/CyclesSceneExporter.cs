/*
 * Builds a Cycles XML scene of the open document as seen from the render camera, along with the
 * triangle meshes, asset files and warnings needed to render it. Capture is the entry point. It
 * writes the integrator, a camera transform from CreateCameraTransform and an HDRI world shader,
 * then walks the visible objects' graphics caches, turning each material subset into a
 * CyclesMeshSnapshot and a matching shader element. Coordinates are shifted so the camera's
 * look-at point becomes the origin, then converted to Z-up through WorldVectorToCycles. Numbers,
 * Node and Link format the XML, and Numbers and CheckedFloat reject values that cannot be written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Teltazo.Imaging;
using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Matrix4x4 = System.Numerics.Matrix4x4;
using Vector3 = System.Numerics.Vector3;

namespace Teltazo.VPGATopLevelObjects;

public static class CyclesSceneExporter
{
    /// <summary>
    /// Formats each value with the round-trip "R" format and invariant culture, separated by single
    /// spaces, so 1.5 and -2 become "1.5 -2"; NaN or infinity throws instead of being written.
    /// </summary>
    internal static string Numbers(params IEnumerable<double> values)
    {
        return string.Join(" ", values.Select(v =>
        {
            if (!double.IsFinite(v)) throw new System.IO.InvalidDataException("A scene value is not finite.");
            return v.ToString("R", CultureInfo.InvariantCulture);
        }));
    }

    /// <summary>
    /// Creates an element named after the node type with one attribute per pair; double values go
    /// through Numbers so they are validated and culture-independent, while other values are handed
    /// to XAttribute unchanged.
    /// </summary>
    internal static XElement Node(string type, params (string Name, object Value)[] attributes)
    {
        return new XElement(type, attributes.Select(a => new XAttribute(a.Name, a.Value is double d ? Numbers([d]) : a.Value)));
    }

    /// <summary>
    /// Each end is written as "node socket", for example "world background" to "split closure1".
    /// </summary>
    internal static XElement Link(string from, string to)
    {
        return Node("connect", ("from", from), ("to", to));
    }

    /// <summary>
    /// Returns a transform element whose matrix rows hold the camera's right, up and forward axes
    /// and its eye position, in Z-up coordinates relative to coordinateOrigin, with the camera
    /// element nested inside it.
    /// </summary>
    internal static XElement CreateCameraTransform(IwCamera cameraDefinition, int width, int height, IwVector3d coordinateOrigin)
    {
        ArgumentNullException.ThrowIfNull(cameraDefinition);
        Camera cam = new();
        cam.SetCameraDefinition(cameraDefinition);
        IwVector3d o = WorldVectorToCycles(cam.EyePoint - coordinateOrigin), r = WorldVectorToCycles(cam.RightVector), u = WorldVectorToCycles(cam.UpVector);
        IwVector3d f = WorldVectorToCycles(-cam.CameraPlacement.ZAxis);
        double aspect = width / (double)height;
        cam.GetWidthAndHeight(out double width3d, out double height3d);
        // For orthographic views the right and up axes are scaled by the 3D view width, divided by
        // the aspect ratio when the image is wider than tall; perspective views keep unit axes.
        double orthographicScaleCorrection = cam.IsPerspectiveProjection ? 1 : width3d / Math.Max(1, aspect);
        string matrix = Numbers([r.x * orthographicScaleCorrection, r.y * orthographicScaleCorrection, r.z * orthographicScaleCorrection, 0,
            u.x * orthographicScaleCorrection, u.y * orthographicScaleCorrection, u.z * orthographicScaleCorrection, 0,
            f.x, f.y, f.z, 0, o.x, o.y, o.z, 1]);
        double fov = RenderCoordinateSystem.HorizontalFieldOfViewDegrees(cam) * Math.PI / 180;
        // The horizontal angle is narrowed for wide images: with 90° and a 2:1 image, tan(45°)/2 =
        // 0.5 and 2·atan(0.5) ≈ 53.13°; at an aspect ratio of 1 or less the horizontal angle is
        // kept.
        XElement camera = Node("camera", ("width", width), ("height", height), ("type", cam.IsPerspectiveProjection ? "perspective" : "orthograph"), ("fov", 2 * Math.Atan(Math.Tan(fov / 2) / Math.Max(1, aspect))));
        XElement transform = Node("transform", ("matrix", matrix));
        transform.Add(camera);
        return transform;
    }

    /// <summary>
    /// Reads global camera and document state, so it throws when there is no render camera, open
    /// document or selected HDRI. With separateTransforms false, vertices are baked into Z-up world
    /// space and the turntable pose is applied; with true, vertices stay in object space, each mesh
    /// carries its own ObjectTransform, and objects hidden by animation are exported too.
    /// </summary>
    public static CyclesSceneSnapshot Capture(BlenderRenderSettings settings, bool separateTransforms = false)
    {
        Camera cam = Global.RenderCamera ?? throw new InvalidOperationException("No render or active viewport camera.");
        PlatformContext context = Global.OpenContext ?? throw new InvalidOperationException("No open document.");
        // assets maps full source paths, case-insensitively, to the file names written into the
        // scene; the local Asset function fills it.
        List<string> warnings = []; Dictionary<string, string> assets = new(StringComparer.OrdinalIgnoreCase);
        XElement xml = new("cycles");
        xml.Add(Node("integrator", ("max_bounce", 12), ("max_diffuse_bounce", settings.CyclesDiffuseBounces), ("max_transmission_bounce", 12), ("transparent_max_bounce", 8), ("use_adaptive_sampling", true)));
        // The look-at point is subtracted from every exported position, the camera's included, so
        // the scene is centred on what the camera looks at.
        IwVector3d coordinateOrigin = cam.LookAtPoint; xml.Add(CreateCameraTransform(cam.CameraDefinition, settings.Width, settings.Height, coordinateOrigin));
        IwHDRIImage? hdri = context.HDRIImage; if (hdri is null) throw new InvalidOperationException("No scene HDRI is selected.");
        // The world background is marked transparent unless the background mode is Hdri.
        XElement worlds = Node("background", ("transparent", settings.BackgroundMode != BlenderBackgroundMode.Hdri));
        // Tilt rotates about X and rotation about Z, both converted from degrees to radians, with
        // 90° added to the rotation; all three environment textures use this same rotation.
        worlds.Add(Node("environment_texture", ("name", "environment"), ("filename", Asset(hdri.HDRIFIleName)), ("colorspace", "scene_linear"), ("tex_mapping.type", "point"), ("tex_mapping.rotation", Numbers([hdri.MapTilt * Math.PI / 180d, 0d, (hdri.MapRotation + 90d) * Math.PI / 180d]))));
        worlds.Add(Node("background", ("name", "world"), ("strength", Math.Max(0, hdri.DiffuseStrength))));
        // Diffuse.exr is named directly rather than through Asset, so it is neither checked for
        // existence nor added to assets.
        worlds.Add(Node("environment_texture", ("name", "diffuse_environment"), ("filename", "Diffuse.exr"), ("colorspace", "scene_linear"), ("tex_mapping.type", "point"), ("tex_mapping.rotation", Numbers([hdri.MapTilt * Math.PI / 180d, 0d, (hdri.MapRotation + 90d) * Math.PI / 180d]))));
        worlds.Add(Node("background", ("name", "diffuse_world"), ("strength", Math.Max(0, hdri.DiffuseStrength))));
        worlds.Add(Node("light_path", ("name", "ray")), Node("mix_closure", ("name", "split")));
        // A mix closure returns closure1 at fac 0 and closure2 at fac 1, so diffuse bounces see
        // the Diffuse.exr world while other rays see the full HDRI.
        worlds.Add(Link("environment color", "world color"), Link("diffuse_environment color", "diffuse_world color"), Link("world background", "split closure1"), Link("diffuse_world background", "split closure2"), Link("ray is_diffuse_ray", "split fac"));
        // Camera rays get a separate zoomed HDRI: the direction is taken into camera space, its x
        // and y are divided by the zoom factor, then it is taken back to world space. At 200
        // percent the factor is 2 and vector2 is 0.5 0.5 1, narrowing the spread of lookups so the
        // background appears magnified.
        double backgroundZoom = settings.HdriBackgroundZoomPercent / 100; worlds.Add(Node("texture_coordinate", ("name", "background_coordinates")), Node("vector_transform", ("name", "background_to_camera"), ("transform_type", "vector"), ("convert_from", "world"), ("convert_to", "camera")), Node("vector_math", ("name", "background_zoom"), ("math_type", "multiply"), ("vector2", Numbers([1 / backgroundZoom, 1 / backgroundZoom, 1]))), Node("vector_transform", ("name", "background_to_world"), ("transform_type", "vector"), ("convert_from", "camera"), ("convert_to", "world")), Node("environment_texture", ("name", "background_environment"), ("filename", Asset(hdri.HDRIFIleName)), ("colorspace", "scene_linear"), ("tex_mapping.type", "point"), ("tex_mapping.rotation", Numbers([hdri.MapTilt * Math.PI / 180d, 0d, (hdri.MapRotation + 90d) * Math.PI / 180d]))), Node("background", ("name", "camera_background"), ("strength", Math.Max(0, hdri.DiffuseStrength))), Node("mix_closure", ("name", "background_split")), Link("background_coordinates generated", "background_to_camera vector"), Link("background_to_camera vector", "background_zoom vector1"), Link("background_zoom vector", "background_to_world vector"), Link("background_to_world vector", "background_environment vector"), Link("background_environment color", "camera_background color"), Link("split closure", "background_split closure1"), Link("camera_background background", "background_split closure2"), Link("ray is_camera_ray", "background_split fac"), Link("background_split closure", "output surface"));
        xml.Add(worlds);
        // objectNames keeps one display name per object, reused by all of its meshes.
        List<CyclesMeshSnapshot> meshes = []; Dictionary<AbsGeometricObject, string> objectNames = [];
        IwTArray<AbsGeometricObject> list = context.GraphicObjContainer.GetVisibleGeomObjectsInTree(true);
        foreach (AbsGeometricObject geom in list)
        {
            if (geom is null) continue;
            AbsGeometricObject o = geom;
            // Hidden nodes are always skipped; objects hidden by animation are skipped only when
            // transforms are baked, and otherwise get their graphics cache rebuilt so they still
            // have geometry.
            if (!o.IsNodeVisible || (!separateTransforms && !o.IsAnimationVisible)) continue;
            if (separateTransforms && !o.IsAnimationVisible) o.UpdateGraphicCache();
            if (o.GraphicCache is null) continue;
            // The running count keeps names unique when objects share a name, e.g. two "Bolt"
            // objects become "Bolt [0]" and "Bolt [1]".
            if (!objectNames.ContainsKey(o)) objectNames[o] = o.Name + " [" + objectNames.Count + "]";
            RenderPrimitiveContext renderContext = RenderPrimitiveContext.Capture(o, settings);
            foreach (AbsGraphicsCacheMesh source in o.GraphicCache.MeshCaches)
            {
                if (!RenderGeometryVisibility.ShouldExportSourceCache(source, o.HideFaces, o.GraphicCache.DisplayType)) continue;
                List<ShadedGraphicsCacheMesh> caches = [];
                // Line tubes and vertex spheres are generated meshes disposed when these using
                // blocks end, after their subsets are exported; a radius of 0 is passed when the
                // option is off or the display type rules them out. The ReferenceEquals checks
                // below use these two variables to tag topology layers.
                using (ShadedGraphicsCacheMesh? lineMesh = RenderLineTubes.CreateWithOptions(source, settings.RenderLinesAsTubes && RenderGeometryVisibility.ShouldExportCurveCache(source, o.HideEdges, o.GraphicCache.DisplayType) ? settings.LineTubeRadius : 0, settings.LineAppearance, renderContext, false)) { if (lineMesh is not null) caches.Add(lineMesh); using (ShadedGraphicsCacheMesh? vertexMesh = RenderVertexSpheres.CreateWithOptions(source, settings.RenderVerticesAsSpheres && o.GraphicCache.DisplayType != GraphicsCacheDisplayType.MeshOnly ? settings.VertexSphereRadius : 0, o.HideVertices, settings.VertexAppearance, renderContext)) { if (vertexMesh is not null) caches.Add(vertexMesh);
                // Composite caches contribute their children and a plain shaded source contributes
                // itself; hidden caches are filtered again by the Visible check below.
                if (source is CompositeShadedGraphicsCacheMesh composite && composite.Visible) foreach (var child in composite.ShadedCaches) caches.Add(child);
                if (source is ShadedGraphicsCacheMesh shaded && shaded.Visible) caches.Add(shaded);
                foreach (ShadedGraphicsCacheMesh cache in caches)
                {
                    if (!cache.Visible) continue;
                    // Each subset carries one material, and the extracted subsets are disposed in
                    // the finally block even when validation throws.
                    IwTArray<ExtractedSubset> subsets = cache.ExtractSubsetMeshes(false);
                    try
                    {
                    foreach (ExtractedSubset es in subsets)
                    {
                        if (es.Indices.Size == 0) continue;
                        // The 16 floats are read as a row-vector matrix with the translation in
                        // elements 12 to 14, matching System.Numerics.Matrix4x4 field order.
                        float[] m = cache.Mesh.ObjectToWorldTransform; if (m is null || m.Length != 16) throw new System.IO.InvalidDataException("Invalid mesh transform.");
                        System.Numerics.Matrix4x4 wm = new(m[0], m[1], m[2], m[3], m[4], m[5], m[6], m[7], m[8], m[9], m[10], m[11], m[12], m[13], m[14], m[15]);
                        if (!System.Numerics.Matrix4x4.Invert(wm, out System.Numerics.Matrix4x4 inverse)) throw new System.IO.InvalidDataException("Singular mesh transform: " + o.Name);
                        // Normals use the inverse transpose so non-uniform scaling keeps them
                        // perpendicular to the surface; a singular matrix has no inverse and is
                        // rejected above.
                        System.Numerics.Matrix4x4 normalMatrix = System.Numerics.Matrix4x4.Transpose(inverse);
                        int nv = es.Vertices.Size;
                        // TopologyLayer is 1 for line tubes, 2 for vertex spheres and 0 for shaded
                        // surfaces; normals and UVs are kept only when their count equals the
                        // vertex count. A transparency of 30 percent gives an opacity of 1 - 0.3 =
                        // 0.7, clamped to 0..1.
                        CyclesMeshSnapshot s = new()
                        {
                            TopologyLayer = ReferenceEquals(cache, lineMesh) ? (uint)1 : ReferenceEquals(cache, vertexMesh) ? (uint)2 : 0, SourceObjectId = o.UniqueGUID,
                            Positions = new float[nv * 3], Normals = es.Normals.Size == nv ? new float[nv * 3] : null, Uvs = es.TextureUVs.Size == nv ? new float[nv * 2] : null,
                            Indices = es.Indices.DataArray.Take(es.Indices.Size).ToArray(), ObjectName = objectNames[o], WorldObjectTransform = m.Select(v => (double)v).ToArray(), PlacementSnapshot = AssemblyTransformSnapshot.Capture(o), CaptureAnimationPreviewOpacity = o.AnimationPreviewOpacity, ObjectOpacity = o.UseTransparency ? Math.Clamp(1 - o.Transparency / 100.0, 0, 1) : 1
                        };
                        // The object transform is stored in the same Z-up, origin-relative space
                        // the baked positions would use.
                        if (separateTransforms) s.ObjectTransform = ToCyclesObjectTransform(s.WorldObjectTransform, coordinateOrigin);
                        // Indices must form whole triangles and refer only to existing vertices.
                        if (s.Indices.Length % 3 != 0 || s.Indices.Any(i => i < 0 || i >= nv)) throw new System.IO.InvalidDataException("Invalid mesh triangles: " + o.Name);
                        for (int v = 0; v < nv; v++)
                        {
                            IwVector3f p = es.Vertices[v];
                            // Applies m to the local point, subtracts the origin and converts to
                            // Z-up; this value is written only when transforms are baked.
                            IwVector3d world = WorldVectorToCycles(new((double)m[0] * p.x + (double)m[4] * p.y + (double)m[8] * p.z + m[12] - coordinateOrigin.x, (double)m[1] * p.x + (double)m[5] * p.y + (double)m[9] * p.z + m[13] - coordinateOrigin.y, (double)m[2] * p.x + (double)m[6] * p.y + (double)m[10] * p.z + m[14] - coordinateOrigin.z));
                            s.Positions[3 * v] = CheckedFloat(separateTransforms ? p.x : world.x); s.Positions[3 * v + 1] = CheckedFloat(separateTransforms ? p.y : world.y); s.Positions[3 * v + 2] = CheckedFloat(separateTransforms ? p.z : world.z);
                            // Baked output transforms, renormalizes and converts each normal to
                            // Z-up; separate mode writes the stored normal unchanged.
                            if (s.Normals is not null) { IwVector3f n = es.Normals[v]; System.Numerics.Vector3 t = System.Numerics.Vector3.Normalize(System.Numerics.Vector3.TransformNormal(new(n.x, n.y, n.z), normalMatrix));
                                IwVector3d tn = WorldVectorToCycles(new(t.X, t.Y, t.Z)); s.Normals[3 * v] = CheckedFloat(separateTransforms ? n.x : tn.x); s.Normals[3 * v + 1] = CheckedFloat(separateTransforms ? n.y : tn.y); s.Normals[3 * v + 2] = CheckedFloat(separateTransforms ? n.z : tn.z); }
                            if (s.Uvs is not null) { s.Uvs[2*v] = CheckedFloat(es.TextureUVs[v].x); s.Uvs[2 * v + 1] = CheckedFloat(es.TextureUVs[v].y); }
                        }
                        // A mirroring transform reverses triangle orientation, so when it is baked
                        // in, the second and third index of each triangle swap, e.g. (0, 1, 2)
                        // becomes (0, 2, 1).
                        if (!separateTransforms && wm.GetDeterminant() < 0) for (int t = 0; t < s.Indices.Length; t += 3) (s.Indices[t+1], s.Indices[t+2]) = (s.Indices[t+2], s.Indices[t+1]);
                        // Subsets without their own material fall back to the object's material
                        // list, indexed by TextureID with a non-negative modulo: ID -1 with three
                        // materials gives ((-1 % 3) + 3) % 3 = 2.
                        IwMaterialInstance? mi = es.Subset.MaterialInstance; if (mi is null && o.MaterialInstances is not null) { IwTArray<IwMaterialInstance> mats = o.MaterialInstances.GetChildren<IwMaterialInstance>(); if (mats is not null && mats.Size > 0) mi = mats[((es.Subset.TextureID % mats.Size) + mats.Size) % mats.Size]; }
                        ColorVector4f color = es.Subset.Color;
                        s.MaterialName = mi?.BaseMaterial?.Name ?? "Material " + meshes.Count;
                        // "m" plus the current mesh count equals the index this snapshot gets in
                        // meshes, tying each mesh to its shader element.
                        string name = "m" + meshes.Count;
                        // Generated tube or sphere materials take precedence over the object's
                        // material; the subset's 0..255 colour is converted to linear RGB, and
                        // baked output uses the object's effective opacity instead of its own
                        // transparency.
                        xml.Add(CyclesMaterialTranslator.Create(name, RenderLineTubes.GetMaterial(cache) ?? RenderVertexSpheres.GetMaterial(cache) ?? mi?.BaseMaterial?.MaterialDef, RenderColorSpace.LinearRgb(color.R / 255d, color.G / 255d, color.B / 255d), Asset, warnings, separateTransforms ? s.ObjectOpacity : o.EffectiveOpacity)); meshes.Add(s);
                    }
                    }
                    finally { subsets.DisposeContents<ExtractedSubset>(); subsets.Dispose(); }
                } } }
            }
        }
        // An empty export is an error only when no listed object is hidden by animation, since
        // those may become visible later. The turntable pose is applied to baked geometry only;
        // separate mode gets the identity.
        if (meshes.Count == 0 && !list.Any(static node => !node.IsAnimationVisible)) throw new InvalidOperationException("No visible renderable meshes."); Matrix4x4 clipperTurntable = !separateTransforms ? ApplyTurntablePose(meshes, settings) : Matrix4x4.Identity; IwVector3d cyclesOrigin = WorldVectorToCycles(coordinateOrigin);
        // Layer bit 1 enables occlusion and bit 2 the ground plane; both are cleared when no
        // meshes were exported, and ground reflection gets no samples in ambient-occlusion-only
        // mode.
        return new() { Scene = new(xml), Meshes = meshes, Assets = assets, Warnings = warnings, VolumeClippers = RenderVolumeClippers.Capture(coordinateOrigin), ClipperTurntable = clipperTurntable,
            HdriGround = settings.HdriGroundAnchor is { } anchor ? new(anchor.CenterX - cyclesOrigin.x, anchor.CenterY - cyclesOrigin.y, anchor.GroundZ - cyclesOrigin.z, anchor.CaptureHeight) : null, HdriGroundLighting = [hdri.MapTilt, hdri.MapRotation, Math.Max(0, hdri.DiffuseStrength)], HdriGroundAsset = Asset(hdri.HDRIFIleName),
            LayerFlags = (meshes.Count == 0 ? 0u : (uint)(settings.ContactOcclusionEnabled || settings.AmbientOcclusionOnly ? 1 : 0) | (uint)(settings.GroundPlaneEnabled ? 2 : 0)),
            OcclusionDistancePercent = (float)settings.ContactOcclusionDistancePercent, AmbientOcclusionSamples = settings.GetLayerSampleCount(settings.AmbientOcclusionSamplesPercent), GroundShadowSamples = settings.GetLayerSampleCount(settings.GroundShadowSamplesPercent), GroundReflectionSamples = settings.AmbientOcclusionOnly ? 0 : settings.GetLayerSampleCount(settings.GroundReflectionSamplesPercent),
            GroundWorldXY = Global.PlatformSettings.ViewportEffects.GroundPlacement == ViewportGroundPlacement.WorldXY,
            GroundOffsetPercent = (float)Global.PlatformSettings.ViewportEffects.GroundOffsetPercent,
            OriginZ = CheckedFloat(WorldVectorToCycles(coordinateOrigin).z),
            CoordinateOrigin = [coordinateOrigin.x, coordinateOrigin.y, coordinateOrigin.z] };
        // Missing files throw; each distinct full path gets the next Asset_N name plus its
        // extension, so the HDRI used three times is listed once.
        string Asset(string path) { if (!System.IO.File.Exists(path)) throw new System.IO.FileNotFoundException("Render asset is unavailable.", path); path = System.IO.Path.GetFullPath(path); if (!assets.TryGetValue(path, out string? existing)) { existing = "Asset_" + assets.Count + System.IO.Path.GetExtension(path); assets.Add(path, existing); } return existing; }
    }

    /// <summary>
    /// Converts a 16-element matrix in the layout above into Cycles space: each axis row is
    /// converted to Z-up and the translation is offset by origin before conversion, keeping the
    /// bottom-right 1.
    /// </summary>
    internal static double[] ToCyclesObjectTransform(IReadOnlyList<double> matrix, IwVector3d origin)
    {
        if (matrix.Count != 16) throw new System.IO.InvalidDataException("Invalid object transform.");
        IwVector3d xAxis = WorldVectorToCycles(new(matrix[0], matrix[1], matrix[2])), yAxis = WorldVectorToCycles(new(matrix[4], matrix[5], matrix[6])), zAxis = WorldVectorToCycles(new(matrix[8], matrix[9], matrix[10]));
        IwVector3d translation = WorldVectorToCycles(new(matrix[12] - origin.x, matrix[13] - origin.y, matrix[14] - origin.z));
        return [xAxis.x, xAxis.y, xAxis.z, 0, yAxis.x, yAxis.y, yAxis.z, 0, zAxis.x, zAxis.y, zAxis.z, 0, translation.x, translation.y, translation.z, 1];
    }

    /// <summary>
    /// Positions, normals, axes and the HDRI anchor origin all pass through here, so they share one
    /// convention.
    /// </summary>
    internal static IwVector3d WorldVectorToCycles(IwVector3d value) => RenderCoordinateSystem.ToZUp(value);

    /// <summary>
    /// Rotates all baked meshes in place about the centre of their combined bounding box and
    /// returns the same rotation as a matrix for ClipperTurntable.
    /// </summary>
    private static Matrix4x4 ApplyTurntablePose(IReadOnlyList<CyclesMeshSnapshot> meshes, BlenderRenderSettings settings)
    {
        // Angles that are not finite or are whole turns, such as 0 or 720, leave the geometry
        // untouched.
        if (!double.IsFinite(settings.TurntableAngleDegrees) || Math.Abs(settings.TurntableAngleDegrees % 360) < 1e-10 || meshes.Count == 0) return Matrix4x4.Identity;
        float minX = float.PositiveInfinity, minY = float.PositiveInfinity, minZ = float.PositiveInfinity, maxX = float.NegativeInfinity, maxY = float.NegativeInfinity, maxZ = float.NegativeInfinity;
        foreach (CyclesMeshSnapshot mesh in meshes) for (int i = 0; i < mesh.Positions.Length; i += 3) { minX = Math.Min(minX, mesh.Positions[i]); minY = Math.Min(minY, mesh.Positions[i + 1]); minZ = Math.Min(minZ, mesh.Positions[i + 2]); maxX = Math.Max(maxX, mesh.Positions[i]); maxY = Math.Max(maxY, mesh.Positions[i + 1]); maxZ = Math.Max(maxZ, mesh.Positions[i + 2]); }
        // The pivot is the bounds centre, e.g. x from -2 to 4 gives px = 1.
        float px = (minX + maxX) * 0.5f, py = (minY + maxY) * 0.5f, pz = (minZ + maxZ) * 0.5f;
        foreach (CyclesMeshSnapshot mesh in meshes) RenderTurntableTransform.Rotate(mesh.Positions, mesh.Normals, px, py, pz, settings.TurntableAngleDegrees, settings.TurntableAxis);
        Vector3 pivot = new(px, py, pz);
        // Translate the pivot to the origin, rotate, translate back, multiplied in System.Numerics
        // row-vector order; any axis other than "X" or "Y" rotates about Z.
        return Matrix4x4.CreateTranslation(-pivot) * Matrix4x4.CreateFromAxisAngle(settings.TurntableAxis == "X" ? Vector3.UnitX : settings.TurntableAxis == "Y" ? Vector3.UnitY : Vector3.UnitZ, (float)(settings.TurntableAngleDegrees % 360 * Math.PI / 180)) * Matrix4x4.CreateTranslation(pivot);
    }

    /// <summary>
    /// Throws when a value is NaN, infinite or too large for float, since casting 1e39 yields
    /// infinity.
    /// </summary>
    private static float CheckedFloat(double value)
    { if (!float.IsFinite((float)value)) throw new System.IO.InvalidDataException("Geometry contains a nonfinite or out-of-range value."); return (float)value; }
}
