/*
 * Converts between the program's geometric objects and OpenUSD text layers, with OpenUsdSceneData
 * as the go-between in both directions. Read loads the whole input into memory, takes the root
 * layer out of a .usdz package, rejects crate layers, then tokenizes the text; a Parser walks the
 * prim tree into nodes and materials and binds materials to triangles only after the whole layer
 * is read. Write runs Validate, builds the complete layer as a string, and then stores it either
 * as plain text or as the single entry of a zip package. Capture fills a scene from program
 * objects by fan-triangulating their meshes. CreateMesh and CreateMaterial turn the scene's nodes
 * and materials back into program objects in model units.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI;

/// <summary>
/// Reads and writes the polygonal subset of an OpenUSD stage that OpenUsdSceneData holds:
/// Xform and Mesh prims (points, face vertex counts and indices, visibility), the
/// UsdPreviewSurface inputs of bound materials, per-face material subsets, and the stage's upAxis
/// and metersPerUnit. Text layers (.usda, and .usd holding text) are read and written as they are;
/// a .usdz package holds one such text layer. Binary crate layers (.usdc, or a .usd holding one)
/// are reported as unreadable.
/// </summary>
internal static class OpenUsdSceneFile
{
    /// <summary>
    /// Holds lowercase extensions, because IsSupported lowercases the name before comparing. .usdc
    /// counts as supported here even though Read and Write then refuse crate layers.
    /// </summary>
    private static readonly string[] Extensions = { ".usd", ".usda", ".usdc", ".usdz" };

    /// <summary>
    /// Returns false for a null or empty name. Because the extension is lowercased, "Part.USDA"
    /// passes. ReadPackageLayer also uses this check to find the layer inside a package.
    /// </summary>
    public static bool IsSupported(string fileName) =>
        !string.IsNullOrEmpty(fileName) && Extensions.Contains(Path.GetExtension(fileName).ToLowerInvariant());

    /// <summary>
    /// Reads the scene. stream, when given, is read in place of the file; fileName still names
    /// the format. cancelRequested is polled between prims and throws OperationCanceledException.
    /// </summary>
    public static OpenUsdSceneData Read(string fileName, Stream? stream = null, Func<bool>? cancelRequested = null, Action<int, string>? progress = null)
    {
        // Progress is a percentage with a message: 0 here, at most 95 while the parser works, and
        // 100 at the end.
        progress?.Invoke(0, "Reading OpenUSD layer");
        byte[] bytes;
        // The using disposes a stream the caller passes in, as well as a file opened here. The
        // whole input is copied into memory because a package has to be opened as a zip and the
        // crate header has to be checked against raw bytes.
        using (Stream input = stream ?? File.OpenRead(fileName))
        using (MemoryStream copy = new MemoryStream())
        {
            input.CopyTo(copy);
            bytes = copy.ToArray();
        }
        // Packaging is decided by the file name's extension, not by the content. A stream given
        // with a .usdz name is therefore unzipped before anything else.
        if (Path.GetExtension(fileName).Equals(".usdz", StringComparison.OrdinalIgnoreCase))
            bytes = ReadPackageLayer(bytes);
        // Checked after unzipping, so a package whose root layer is a crate layer is refused with
        // the same message as a plain crate file.
        if (bytes.Length >= 8 && Encoding.ASCII.GetString(bytes, 0, 8) == "PXR-USDC")
            throw new InvalidDataException("Binary (crate) USD layers cannot be read; save the stage as a text layer (.usda).");
        string text = Encoding.UTF8.GetString(bytes);
        // The text has to begin exactly with "#usda" at its first character; anything else is
        // refused before tokenizing.
        if (!text.StartsWith("#usda", StringComparison.Ordinal))
            throw new InvalidDataException("Not a USD text layer: " + fileName);

        var scene = new OpenUsdSceneData();
        var tokens = Tokenize(text);
        var parser = new Parser(tokens, scene, cancelRequested, progress);
        // The parser fills the scene in place. It throws InvalidDataException on malformed text
        // and OperationCanceledException when cancelRequested returns true.
        parser.ParseLayer();
        progress?.Invoke(100, "OpenUSD layer read");
        return scene;
    }

    /// <summary>
    /// Writes the scene as a text layer (.usda or .usd), or as a .usdz package holding one.
    /// </summary>
    public static void Write(string fileName, OpenUsdSceneData scene, Func<bool>? cancelRequested = null)
    {
        // Runs before the file is opened, so an invalid scene throws without creating or
        // overwriting anything on disk.
        Validate(scene);
        string extension = Path.GetExtension(fileName).ToLowerInvariant();
        if (extension == ".usdc")
            throw new InvalidDataException("Binary (crate) USD layers cannot be written; choose .usda, .usd or .usdz.");
        // The whole layer is built in memory before the file is created. A cancellation thrown
        // from WriteNode therefore leaves any existing file untouched.
        string layer = WriteLayer(scene, cancelRequested);
        if (extension == ".usdz")
        {
            // A package is an uncompressed zip whose first file is the root layer.
            using FileStream file = File.Create(fileName);
            using ZipArchive zip = new ZipArchive(file, ZipArchiveMode.Create);
            // The entry takes the package's base name; for example, "Car.usdz" holds "Car.usda".
            ZipArchiveEntry entry = zip.CreateEntry(Path.GetFileNameWithoutExtension(fileName) + ".usda", CompressionLevel.NoCompression);
            using StreamWriter writer = new StreamWriter(entry.Open(), new UTF8Encoding(false));
            writer.Write(layer);
        }
        else
        {
            File.WriteAllText(fileName, layer, new UTF8Encoding(false));
        }
    }

    /// <summary>
    /// Builds the scene of the given objects: each mesh object and each SubD object's control
    /// mesh becomes a mesh node in model units (metersPerUnit from the document's units, upAxis
    /// from its up direction); objects of other kinds are named in the warnings.
    /// </summary>
    public static OpenUsdSceneData Capture(IEnumerable<AbsGeometricObject> objects)
    {
        // Any up direction other than Y or -Y, including the X directions, is recorded as "Z".
        var scene = new OpenUsdSceneData
        {
            MetersPerUnit = IwMath.LengthInMeters(Global.OpenContext.ModelUnits),
            UpAxis = Global.EffectiveUpDirection is WorldUpAxis.Y or WorldUpAxis.NegativeY ? "Y" : "Z"
        };
        // Maps each definition to its index in scene.Materials, so a definition shared by several
        // objects is exported once and all of them point to the same index.
        var materialIndex = new Dictionary<IwMaterialDefinition, int>();
        foreach (AbsGeometricObject geometry in objects)
        {
            // A reference exports the geometry it points to, but the name, visibility and material
            // are still taken from the reference object (geometry), not from the target.
            AbsGeometricObject source = geometry is VPGAReferenceObject reference ? reference.ObjectBeingReferenced : geometry;
            IwMesh? mesh = (source as VPGAMeshObject)?.Mesh;
            bool ownsMesh = false;
            // A SubD object has no mesh of its own, so a temporary mesh is built from its control
            // mesh. ownsMesh makes sure the finally block disposes only this temporary mesh, never
            // a mesh object's own.
            if (mesh == null && source is VPGASubDObject subd && subd.SubDExec?.ControlMesh != null)
            {
                mesh = subd.SubDExec.ControlMesh.CreateMeshStructureFromPolyBrep(false, false);
                ownsMesh = true;
            }
            if (mesh == null)
            {
                scene.Warnings.Add((geometry.Name ?? geometry.ToString()) + " has no polygonal form and was not exported.");
                continue;
            }
            try
            {
                // -1 means "no material"; it is recorded for every triangle of an object that has
                // no material definition.
                int material = -1;
                // Only the first material instance of the object is considered.
                IwMaterialInstance? instance = geometry.MaterialInstances?.GetChildren<IwMaterialInstance>().FirstOrDefault();
                IwMaterialDefinition? definition = instance?.BaseMaterial?.MaterialDef;
                // When the definition is new, TryGetValue has set material to 0, and the next line
                // replaces that with the new index. When the definition is already known, the
                // stored index is reused; for example, two objects sharing a definition both get
                // 0.
                if (definition != null && !materialIndex.TryGetValue(definition, out material))
                {
                    material = scene.Materials.Count;
                    materialIndex[definition] = material;
                    // The material is named after the base material, not the definition;
                    // CaptureMaterial falls back to the definition's name when this name is null.
                    scene.Materials.Add(CaptureMaterial(definition, instance!.BaseMaterial.Name));
                }
                var data = new OpenUsdMeshData();
                // Points are stored flat as x, y, z per vertex, so two vertices give six doubles.
                foreach (IwVector3d point in mesh.VertexPoints)
                {
                    data.Points.Add(point.x);
                    data.Points.Add(point.y);
                    data.Points.Add(point.z);
                }
                // One buffer is reused for every face; GetVertexIndicesOfFaceIndex refills it each
                // time.
                IwTArray<int> corners = new IwTArray<int>();
                for (int face = 0; face < mesh.FaceVertexCounts.Size; face++)
                {
                    mesh.GetVertexIndicesOfFaceIndex(face, corners);
                    // Fan triangulation from the first corner: corners a, b, c, d give (a, b, c)
                    // and (a, c, d). A face with fewer than three corners gives no triangle.
                    // Adding one material per triangle keeps FaceMaterials as long as the triangle
                    // count, as Validate requires.
                    for (int i = 1; i + 1 < corners.Size; i++)
                    {
                        data.TriangleIndices.Add(corners[0]);
                        data.TriangleIndices.Add(corners[i]);
                        data.TriangleIndices.Add(corners[i + 1]);
                        data.FaceMaterials.Add(material);
                    }
                }
                // Ids are "n" plus the current node count, so skipped objects use no id. No
                // ParentId is set, so every captured node is written directly under the root prim.
                scene.Nodes.Add(new OpenUsdNodeData
                {
                    Id = "n" + scene.Nodes.Count.ToString(CultureInfo.InvariantCulture),
                    Name = geometry.Name ?? geometry.ToString(),
                    Visible = geometry.IsNodeVisible,
                    Mesh = data
                });
            }
            finally
            {
                // The finally block runs even when copying throws, so the temporary SubD mesh is
                // never left undisposed.
                if (ownsMesh)
                    mesh.Dispose();
            }
        }
        return scene;
    }

    /// <summary>
    /// Checks what InstallOpenUsdScene and Write rely on: a Y or Z up axis, a positive finite
    /// metersPerUnit, unique node ids whose parents come first, whole triangles whose indices
    /// name points, and one material index (or -1) per triangle naming a scene material.
    /// </summary>
    public static void Validate(OpenUsdSceneData scene)
    {
        ArgumentNullException.ThrowIfNull(scene);
        // The comparison is case-sensitive: "y" is refused.
        if (scene.UpAxis != "Y" && scene.UpAxis != "Z")
            throw new InvalidDataException("USD upAxis must be Y or Z, not " + scene.UpAxis + ".");
        // !(x > 0) catches zero, negative values and NaN; infinity needs its own test because it
        // compares greater than 0.
        if (!(scene.MetersPerUnit > 0) || double.IsInfinity(scene.MetersPerUnit))
            throw new InvalidDataException("USD metersPerUnit must be positive.");
        // Ids are added in list order. A parent therefore counts as present only if it appears
        // earlier in the list.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (OpenUsdNodeData node in scene.Nodes)
        {
            if (string.IsNullOrEmpty(node.Id) || !seen.Add(node.Id))
                throw new InvalidDataException("USD node ids must be present and unique.");
            // The node's own id is already in seen at this point, so a node naming itself as its
            // parent has to be caught by the explicit equality test.
            if (node.ParentId != null && (!seen.Contains(node.ParentId) || node.ParentId == node.Id))
                throw new InvalidDataException("USD node " + node.Id + " comes before its parent " + node.ParentId + ".");
            // A node without a mesh is a group; only its id and parent are checked.
            if (node.Mesh == null)
                continue;
            // For example, 9 doubles are 3 points, so every index must lie in 0..2. 6 indices are
            // 2 triangles, which need exactly 2 material entries, each between -1 and
            // Materials.Count - 1.
            int pointCount = node.Mesh.Points.Count / 3;
            if (node.Mesh.Points.Count % 3 != 0 || node.Mesh.TriangleIndices.Count % 3 != 0)
                throw new InvalidDataException("USD mesh " + node.Name + " has incomplete points or triangles.");
            if (node.Mesh.TriangleIndices.Any(i => i < 0 || i >= pointCount))
                throw new InvalidDataException("USD mesh " + node.Name + " has a triangle index outside its points.");
            if (node.Mesh.FaceMaterials.Count != node.Mesh.TriangleIndices.Count / 3)
                throw new InvalidDataException("USD mesh " + node.Name + " needs one material index per triangle.");
            if (node.Mesh.FaceMaterials.Any(m => m < -1 || m >= scene.Materials.Count))
                throw new InvalidDataException("USD mesh " + node.Name + " binds a material the scene does not hold.");
        }
    }

    /// <summary>
    /// The material definition of a UsdPreviewSurface: base colour, opacity, roughness,
    /// metallic, clearcoat, emission and index of refraction; a diffuse colour texture whose file
    /// exists is loaded, other textures are named in the warnings.
    /// </summary>
    public static IwMaterialDefinition CreateMaterial(OpenUsdMaterialData data, List<string> warnings)
    {
        // Uses "USD Material" when the material has no name.
        string name = data.Name ?? "USD Material";
        var definition = new IwMaterialDefinition(name);
        // BaseColor and Emission are read at indexes 0 to 2, so each needs at least three entries.
        var color = new IwVector3d(data.BaseColor[0], data.BaseColor[1], data.BaseColor[2]);
        definition.DiffuseColor = color;
        // Opacity travels as the alpha of the base colour factor.
        definition.BaseColorFactor = new IwVector4d(color.x, color.y, color.z, data.Opacity);
        definition.RoughnessFactor = data.Roughness;
        definition.MetallicFactor = data.Metallic;
        definition.IndexOfRefraction = data.Ior;
        definition.ClearcoatFactor = data.Clearcoat;
        definition.ClearcoatRoughnessFactor = data.ClearcoatRoughness;
        definition.EmissiveFactor = new IwVector3d(data.Emission[0], data.Emission[1], data.Emission[2]);
        // A positive threshold means alpha cut-out at that value. Otherwise, opacity below 1 means
        // blending. Otherwise, the definition keeps its default alpha mode.
        if (data.OpacityThreshold > 0)
        {
            definition.AlphaMode = IwGltfAlphaMode.Mask;
            definition.AlphaCutoff = data.OpacityThreshold;
        }
        else if (data.Opacity < 1)
            definition.AlphaMode = IwGltfAlphaMode.Blend;
        // A texture is applied only if its key is "diffuseColor", its file exists and the map
        // loads as valid; an invalid map is disposed. Every other texture gets a warning.
        foreach (KeyValuePair<string, OpenUsdTextureData> texture in data.Textures)
        {
            if (texture.Key == "diffuseColor" && texture.Value.File != null && File.Exists(texture.Value.File))
            {
                var map = new IwTextureMap(texture.Value.File);
                if (map.IsValid)
                {
                    definition.DiffuseTexture = map;
                    continue;
                }
                map.Dispose();
            }
            warnings.Add("Texture " + texture.Key + " of " + name + " was not applied.");
        }
        return definition;
    }

    /// <summary>
    /// The mesh of one node in model units with the document's up axis: points are scaled by
    /// metersPerUnit / lengthPerMeter and turned from the stage's up axis onto importUp; each
    /// triangle's material index becomes its face material (one-based, as the mesh readers give
    /// them), with -1 taken as defaultMaterialIndex.
    /// </summary>
    public static IwMesh CreateMesh(OpenUsdMeshData data, string upAxis, double metersPerUnit, WorldUpAxis importUp, double lengthPerMeter, int defaultMaterialIndex)
    {
        // For example, metersPerUnit 0.01 with lengthPerMeter 0.001 gives a scale of 10.
        double scale = metersPerUnit / lengthPerMeter;
        // Any upAxis other than "Y" is taken as Z.
        IwVector3d from = upAxis == "Y" ? new IwVector3d(0, 1, 0) : new IwVector3d(0, 0, 1);
        // Z, and any value not listed, maps to +Z.
        IwVector3d to = importUp switch
        {
            WorldUpAxis.X => new IwVector3d(1, 0, 0),
            WorldUpAxis.Y => new IwVector3d(0, 1, 0),
            WorldUpAxis.NegativeX => new IwVector3d(-1, 0, 0),
            WorldUpAxis.NegativeY => new IwVector3d(0, -1, 0),
            WorldUpAxis.NegativeZ => new IwVector3d(0, 0, -1),
            _ => new IwVector3d(0, 0, 1)
        };
        var points = new IwTArray<IwVector3d>();
        // A trailing group of fewer than three coordinates is ignored.
        for (int i = 0; i + 2 < data.Points.Count; i += 3)
            points.Add(Rotate(new IwVector3d(data.Points[i], data.Points[i + 1], data.Points[i + 2]), from, to) * scale);
        var counts = new IwTArray<int>();
        var indices = new IwTArray<int>();
        var materials = new IwTArray<int>();
        var smoothing = new IwTArray<int>();
        // Every face is a triangle, so each count is 3; a trailing partial triple of indices is
        // ignored.
        for (int t = 0; t + 2 < data.TriangleIndices.Count; t += 3)
        {
            counts.Add(3);
            for (int k = 0; k < 3; k++)
                indices.Add(data.TriangleIndices[t + k] + 1);
            // A triangle with no entry in FaceMaterials is treated as -1.
            int material = t / 3 < data.FaceMaterials.Count ? data.FaceMaterials[t / 3] : -1;
            // For example, material 2 becomes 3, and -1 with defaultMaterialIndex 0 becomes 1.
            materials.Add((material < 0 ? defaultMaterialIndex : material) + 1);
            // Every face is put in smoothing group 0.
            smoothing.Add(0);
        }
        // Built through the Wavefront OBJ path from the points, per-face counts, materials,
        // smoothing groups and indices; the other arrays are passed empty.
        IwMesh mesh = IwMesh.CreateUsingWavefrontObjFormat(1e-9, new IwTArray<string>(), new IwTArray<int>(), new IwTArray<string>(),
            points, new IwTArray<IwVector3d>(), new IwTArray<IwVector3d>(), counts, materials, smoothing, indices,
            new IwTArray<int>(), new IwTArray<int>());
        // Normals are computed here because none are passed to the constructor.
        mesh.ComputeNormals(20d);
        return mesh;
    }

    /// <summary>Turns v by the rotation that carries the unit axis from onto the unit axis to.</summary>
    private static IwVector3d Rotate(IwVector3d v, IwVector3d from, IwVector3d to)
    {
        // from and to are unit axes, so their dot product is the cosine of the angle between them.
        // When the axes are equal, v comes back unchanged.
        double cos = from.Dot(to);
        if (cos > 1 - 1e-12)
            return v;
        // The vector * operator is the cross product here, as in the formula below. For example,
        // from Y to Z: cos is 0 and the axis is Y x Z = (1, 0, 0), so v = (0, 1, 0) turns into (1,
        // 0, 0) x (0, 1, 0) = (0, 0, 1).
        IwVector3d axis = from * to;
        // The cross product vanishes only when the axes are opposite. For example, from Z to -Z:
        // from.x is 0, so the axis is X x Z = (0, -1, 0), and (x, y, z) turns into (-x, y, -z).
        if (axis.Length() < 1e-12)
        {
            // Opposite axes: a half turn about any axis at right angles to them.
            axis = Math.Abs(from.x) < 0.9 ? new IwVector3d(1, 0, 0) * from : new IwVector3d(0, 1, 0) * from;
        }
        axis.Unitize();
        // Clamping keeps rounding from taking a negative square root. sin is never negative,
        // because the direction of the turn is carried by the cross-product axis.
        double sin = Math.Sqrt(Math.Max(0, 1 - cos * cos));
        // Rodrigues: v cos + (k x v) sin + k (k . v)(1 - cos)
        return v * cos + (axis * v) * sin + axis * (axis.Dot(v) * (1 - cos));
    }

    /// <summary>
    /// Colour comes from BaseColorFactor if set, then DiffuseColor, then a grey of 0.18.
    /// </summary>
    private static OpenUsdMaterialData CaptureMaterial(IwMaterialDefinition definition, string? name)
    {
        IwVector4d? baseColor = definition.BaseColorFactor;
        IwVector3d color = baseColor.HasValue
            ? new IwVector3d(baseColor.Value.x, baseColor.Value.y, baseColor.Value.z)
            : definition.DiffuseColor ?? new IwVector3d(0.18, 0.18, 0.18);
        // Unset factors get these defaults: no emission, opacity 1, roughness 0.5, metallic 0, ior
        // 1.5, clearcoat 0 and clearcoat roughness 0.01.
        IwVector3d emission = definition.EmissiveFactor ?? new IwVector3d(0, 0, 0);
        var data = new OpenUsdMaterialData
        {
            Name = name ?? definition.MaterialName,
            BaseColor = new[] { color.x, color.y, color.z },
            Emission = new[] { emission.x, emission.y, emission.z },
            Opacity = baseColor?.w ?? 1.0,
            Roughness = definition.RoughnessFactor ?? 0.5,
            Metallic = definition.MetallicFactor ?? 0.0,
            Ior = definition.IndexOfRefraction ?? 1.5,
            Clearcoat = definition.ClearcoatFactor ?? 0.0,
            ClearcoatRoughness = definition.ClearcoatRoughnessFactor ?? 0.01,
            OpacityThreshold = definition.AlphaMode == IwGltfAlphaMode.Mask ? definition.AlphaCutoff ?? 0.5 : 0.0
        };
        // Only the diffuse texture is exported, kept as its file name.
        string? textureFile = definition.DiffuseTexture?.FileName;
        if (textureFile != null)
            data.Textures["diffuseColor"] = new OpenUsdTextureData { File = textureFile };
        return data;
    }

    /// <summary>
    /// Picks the first entry in archive order whose name has a USD extension other than .usdz. For
    /// example, in a package holding "tex.png" and then "scene.usda", the layer is "scene.usda". A
    /// .usdc entry would be picked here and then refused by the crate check in Read.
    /// </summary>
    private static byte[] ReadPackageLayer(byte[] package)
    {
        using ZipArchive zip = new ZipArchive(new MemoryStream(package), ZipArchiveMode.Read);
        ZipArchiveEntry? entry = zip.Entries.FirstOrDefault(e => IsSupported(e.FullName) && !e.FullName.EndsWith(".usdz", StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException("The USDZ package holds no USD layer.");
        using Stream stream = entry.Open();
        using MemoryStream copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }

    // ---------------------------------------------------------------- writing

    private static string WriteLayer(OpenUsdSceneData scene, Func<bool>? cancelRequested)
    {
        var text = new StringBuilder();
        // Layer metadata: the default prim, plus metersPerUnit and upAxis in invariant number
        // form.
        text.Append("#usda 1.0\n(\n");
        text.Append("    defaultPrim = \"Scene\"\n");
        text.Append("    metersPerUnit = ").Append(Number(scene.MetersPerUnit)).Append('\n');
        text.Append("    upAxis = \"").Append(scene.UpAxis).Append("\"\n)\n\n");
        // Every node is written under one root Xform, "Scene", which is also the defaultPrim.
        text.Append("def Xform \"Scene\"\n{\n");
        // Groups nodes by parent id, with "" as the key for root nodes. Validate guarantees that
        // every other parent id names a node, so every node is reached.
        var children = scene.Nodes.ToLookup(n => n.ParentId ?? "");
        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        // Each material name gets its index as a suffix, which keeps names unique; for example,
        // "Steel" at index 2 becomes "Steel_M2".
        var materialNames = scene.Materials.Select((m, i) => UniqueName(m.Name ?? "Material", i, "M")).ToList();
        foreach (OpenUsdNodeData node in children[""])
            WriteNode(text, node, children, 1, "/Scene", materialNames, cancelRequested);
        // The Looks scope is written only when at least one material exists.
        if (scene.Materials.Count > 0)
        {
            text.Append("    def Scope \"Looks\"\n    {\n");
            for (int i = 0; i < scene.Materials.Count; i++)
                WriteMaterial(text, scene.Materials[i], materialNames[i]);
            text.Append("    }\n");
        }
        text.Append("}\n");
        return text.ToString();
    }

    private static void WriteNode(StringBuilder text, OpenUsdNodeData node, ILookup<string, OpenUsdNodeData> children, int depth,
        string parentPath, List<string> materialNames, Func<bool>? cancelRequested)
    {
        // Cancellation is polled once per node.
        if (cancelRequested?.Invoke() == true)
            throw new OperationCanceledException();
        // Four spaces of indent per level of depth.
        string pad = new string(' ', depth * 4);
        // The prim name is the node name, then "_", then the id, both made identifiers. For
        // example, name "Part 1" with id "n0" gives "Part_1_n0", and "Box" with id "/Scene/Box"
        // gives "Box__Scene_Box".
        string name = UniqueName(node.Name ?? "Node", 0, "N") + "_" + Identifier(node.Id ?? "");
        string path = parentPath + "/" + name;
        text.Append(pad).Append("def ").Append(node.Mesh != null ? "Mesh" : "Xform").Append(" \"").Append(name).Append("\"\n");
        text.Append(pad).Append("{\n");
        // Only invisible nodes write a visibility attribute; visible nodes write none.
        if (!node.Visible)
            text.Append(pad).Append("    token visibility = \"invisible\"\n");
        if (node.Mesh != null)
        {
            OpenUsdMeshData mesh = node.Mesh;
            text.Append(pad).Append("    point3f[] points = [");
            // Points are written as (x, y, z) tuples.
            for (int i = 0; i + 2 < mesh.Points.Count; i += 3)
                text.Append(i == 0 ? "" : ", ").Append('(').Append(Number(mesh.Points[i])).Append(", ")
                    .Append(Number(mesh.Points[i + 1])).Append(", ").Append(Number(mesh.Points[i + 2])).Append(')');
            text.Append("]\n");
            // Every face is a triangle, so this writes one 3 per three indices.
            text.Append(pad).Append("    int[] faceVertexCounts = [").Append(string.Join(", ", Enumerable.Repeat(3, mesh.TriangleIndices.Count / 3))).Append("]\n");
            text.Append(pad).Append("    int[] faceVertexIndices = [").Append(string.Join(", ", mesh.TriangleIndices)).Append("]\n");
            text.Append(pad).Append("    uniform token subdivisionScheme = \"none\"\n");
            // Each material the triangles use gets a subset of its faces, bound to the material.
            foreach (var group in mesh.FaceMaterials.Select((m, f) => (m, f)).Where(p => p.m >= 0).GroupBy(p => p.m))
            {
                // Triangles are grouped by material index; triangles with -1 join no subset, and
                // the mesh itself gets no binding. The subset's indices are triangle numbers,
                // which the reader treats as face numbers when it reads the file back.
                text.Append(pad).Append("    def GeomSubset \"Material_").Append(group.Key).Append("\"\n");
                text.Append(pad).Append("    {\n");
                text.Append(pad).Append("        uniform token elementType = \"face\"\n");
                text.Append(pad).Append("        uniform token familyName = \"materialBind\"\n");
                text.Append(pad).Append("        int[] indices = [").Append(string.Join(", ", group.Select(p => p.f))).Append("]\n");
                // The binding path matches the path WriteMaterial gives the material under Looks.
                text.Append(pad).Append("        rel material:binding = </Scene/Looks/").Append(materialNames[group.Key]).Append(">\n");
                text.Append(pad).Append("    }\n");
            }
        }
        // Children are written depth-first inside the parent's braces, which nests them under the
        // parent's path.
        foreach (OpenUsdNodeData child in children[node.Id ?? ""])
            WriteNode(text, child, children, depth + 1, path, materialNames, cancelRequested);
        text.Append(pad).Append("}\n");
    }

    private static void WriteMaterial(StringBuilder text, OpenUsdMaterialData material, string name)
    {
        // Each material holds one UsdPreviewSurface shader named "Surface", and its surface output
        // is connected to that shader.
        text.Append("        def Material \"").Append(name).Append("\"\n        {\n");
        text.Append("            token outputs:surface.connect = </Scene/Looks/").Append(name).Append("/Surface.outputs:surface>\n");
        text.Append("            def Shader \"Surface\"\n            {\n");
        text.Append("                uniform token info:id = \"UsdPreviewSurface\"\n");
        // BaseColor is written as diffuseColor, the same input ParseMaterial reads back into
        // BaseColor.
        text.Append("                color3f inputs:diffuseColor = ").Append(Tuple(material.BaseColor)).Append('\n');
        text.Append("                color3f inputs:emissiveColor = ").Append(Tuple(material.Emission)).Append('\n');
        text.Append("                float inputs:opacity = ").Append(Number(material.Opacity)).Append('\n');
        text.Append("                float inputs:opacityThreshold = ").Append(Number(material.OpacityThreshold)).Append('\n');
        text.Append("                float inputs:roughness = ").Append(Number(material.Roughness)).Append('\n');
        text.Append("                float inputs:metallic = ").Append(Number(material.Metallic)).Append('\n');
        text.Append("                float inputs:ior = ").Append(Number(material.Ior)).Append('\n');
        text.Append("                float inputs:clearcoat = ").Append(Number(material.Clearcoat)).Append('\n');
        text.Append("                float inputs:clearcoatRoughness = ").Append(Number(material.ClearcoatRoughness)).Append('\n');
        text.Append("                token outputs:surface\n            }\n        }\n");
    }

    /// <summary>
    /// The "R" round-trip format with the invariant culture, so reading the value back gives the
    /// same double with a '.' decimal point.
    /// </summary>
    private static string Number(double value) => value.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>
    /// Writes only the first three values as a tuple.
    /// </summary>
    private static string Tuple(double[] values) => "(" + string.Join(", ", values.Take(3).Select(Number)) + ")";

    /// <summary>
    /// Every character outside A-Z, a-z, 0-9 and _ becomes "_", and a leading digit or an empty
    /// result gets a "_" prefix. For example, "2 Box" becomes "_2_Box", and "" becomes "_".
    /// </summary>
    private static string Identifier(string name)
    {
        string identifier = Regex.Replace(name, "[^A-Za-z0-9_]", "_");
        return identifier.Length == 0 || char.IsDigit(identifier[0]) ? "_" + identifier : identifier;
    }

    /// <summary>
    /// Only index 0 with prefix "N" gives the bare identifier; every other call appends the prefix
    /// and the index.
    /// </summary>
    private static string UniqueName(string name, int index, string prefix) =>
        index == 0 && prefix == "N" ? Identifier(name) : Identifier(name) + "_" + prefix + index.ToString(CultureInfo.InvariantCulture);

    // ---------------------------------------------------------------- reading

    private static List<string> Tokenize(string text)
    {
        // Produces a flat list of tokens: punctuation, quoted strings, bracketed paths and runs of
        // other characters.
        var tokens = new List<string>();
        int i = 0;
        // The first line is the "#usda 1.0" magic, not a comment to keep.
        while (i < text.Length && text[i] != '\n')
            i++;
        while (i < text.Length)
        {
            char c = text[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            // '#' starts a comment that runs to the end of the line and gives no token.
            if (c == '#') { while (i < text.Length && text[i] != '\n') i++; continue; }
            // A string token keeps its opening quote but not its closing one: "Scene" in the text
            // becomes the token "Scene with a leading quote. That leading quote is how ParsePrim
            // tells a name from a type, and callers TrimStart it off. Triple-quoted strings end at
            // the next three quotes.
            if (c == '"')
            {
                bool triple = i + 2 < text.Length && text[i + 1] == '"' && text[i + 2] == '"';
                int start = i + (triple ? 3 : 1);
                int end = triple ? text.IndexOf("\"\"\"", start, StringComparison.Ordinal) : text.IndexOf('"', start);
                if (end < 0)
                    throw new InvalidDataException("Unterminated string in USD layer.");
                tokens.Add("\"" + text.Substring(start, end - start));
                i = end + (triple ? 3 : 1);
                continue;
            }
            // A path keeps its angle brackets, so a binding reads as "</Scene/Looks/M>", which
            // matches the keys that ParseMaterial stores.
            if (c == '<')
            {
                int end = text.IndexOf('>', i);
                if (end < 0)
                    throw new InvalidDataException("Unterminated path in USD layer.");
                tokens.Add(text.Substring(i, end - i + 1));
                i = end + 1;
                continue;
            }
            // Each of these punctuation marks is a token of its own.
            if ("{}()[]=,;".IndexOf(c) >= 0) { tokens.Add(c.ToString()); i++; continue; }
            // All other text runs up to whitespace or a delimiter. ':' and '.' are not delimiters,
            // so "inputs:roughness" and "outputs:surface.connect" each stay one token, while
            // "point3f[]" splits into "point3f", "[" and "]".
            int s = i;
            while (i < text.Length && !char.IsWhiteSpace(text[i]) && "{}()[]=,;\"<#".IndexOf(text[i]) < 0)
                i++;
            tokens.Add(text.Substring(s, i - s));
        }
        return tokens;
    }

    /// <summary>A recursive reader of the prim tree of a text layer.</summary>
    private sealed class Parser
    {
        private readonly List<string> m_tokens;
        private readonly OpenUsdSceneData m_scene;
        private readonly Func<bool>? m_cancelRequested;
        private readonly Action<int, string>? m_progress;
        private int m_position;
        /// <summary>
        /// Bracketed material path mapped to the material's index in the scene's material list.
        /// </summary>
        private readonly Dictionary<string, int> m_materialByPath = new(StringComparer.Ordinal);
        /// <summary>
        /// Meshes waiting for material resolution: each holds the polygon that each triangle came
        /// from, the mesh's own binding, and the faces and bindings of its subsets.
        /// </summary>
        private readonly List<(OpenUsdMeshData mesh, List<int> polygonOfTriangle, string? binding, List<(List<int> faces, string binding)> subsets)> m_meshes = new();

        public Parser(List<string> tokens, OpenUsdSceneData scene, Func<bool>? cancelRequested, Action<int, string>? progress)
        {
            m_tokens = tokens;
            m_scene = scene;
            m_cancelRequested = cancelRequested;
            m_progress = progress;
        }

        /// <summary>
        /// Returns "" past the end, so lookahead tests simply fail there; Next is what throws on a
        /// layer that ends early.
        /// </summary>
        private string Peek => m_position < m_tokens.Count ? m_tokens[m_position] : "";

        private string Next()
        {
            if (m_position >= m_tokens.Count)
                throw new InvalidDataException("The USD layer ends early.");
            return m_tokens[m_position++];
        }

        private void Expect(string token)
        {
            string next = Next();
            if (next != token)
                throw new InvalidDataException("USD layer: expected '" + token + "' but found '" + next + "'.");
        }

        public void ParseLayer()
        {
            // Layer metadata is optional.
            if (Peek == "(")
                ParseMetadata(layer: true);
            // Top-level prims have no parent and an empty parent path, so their ids start with
            // "/", as in "/Scene".
            while (m_position < m_tokens.Count)
                ParsePrim(null, "");
            // Bindings are resolved once every material of the layer is known.
            foreach (var entry in m_meshes)
            {
                // For example, a mesh bound to material 0, with a subset of face 1 bound to
                // material 1 and triangles from polygons [0, 0, 1], gets FaceMaterials [0, 0, 1].
                // When two subsets name the same face, the later subset wins.
                int meshMaterial = Resolve(entry.binding);
                var polygonMaterial = new Dictionary<int, int>();
                foreach (var subset in entry.subsets)
                {
                    int material = Resolve(subset.binding);
                    foreach (int face in subset.faces)
                        polygonMaterial[face] = material;
                }
                foreach (int polygon in entry.polygonOfTriangle)
                    entry.mesh.FaceMaterials.Add(polygonMaterial.TryGetValue(polygon, out int m) ? m : meshMaterial);
            }
        }

        /// <summary>
        /// A missing binding gives -1 with no warning; a binding that names no material of the
        /// layer gives -1 and a warning.
        /// </summary>
        private int Resolve(string? binding)
        {
            if (binding == null)
                return -1;
            if (m_materialByPath.TryGetValue(binding, out int index))
                return index;
            m_scene.Warnings.Add("Material binding " + binding + " names no material of the layer.");
            return -1;
        }

        /// <summary>
        /// Parentheses are counted so that nested metadata is skipped. Only layer-level upAxis and
        /// metersPerUnit are kept, and only when they sit at the outer level of the parentheses.
        /// </summary>
        private void ParseMetadata(bool layer)
        {
            Expect("(");
            int depth = 1;
            while (depth > 0)
            {
                string token = Next();
                if (token == "(") depth++;
                else if (token == ")") depth--;
                else if (layer && depth == 1 && token == "upAxis" && Peek == "=")
                {
                    Next();
                    // Strips the string's leading quote, so a quoted Y is stored as "Y".
                    m_scene.UpAxis = Next().TrimStart('"');
                }
                else if (layer && depth == 1 && token == "metersPerUnit" && Peek == "=")
                {
                    Next();
                    // A value that is not a number throws FormatException.
                    m_scene.MetersPerUnit = double.Parse(Next(), CultureInfo.InvariantCulture);
                }
            }
        }

        private void ParsePrim(OpenUsdNodeData? parent, string parentPath)
        {
            if (m_cancelRequested?.Invoke() == true)
                throw new OperationCanceledException();
            // A prim header is a specifier, an optional type, and a quoted name. The type is taken
            // to be absent when the token after the specifier is already a string.
            string specifier = Next();
            if (specifier != "def" && specifier != "over" && specifier != "class")
                throw new InvalidDataException("USD layer: expected a prim but found '" + specifier + "'.");
            string type = Peek.StartsWith('"') ? "" : Next();
            string name = Next().TrimStart('"');
            string path = parentPath + "/" + name;
            if (Peek == "(")
                ParseMetadata(layer: false);
            Expect("{");
            // Progress follows the token position, capped at 95; for example, token 500 of 1000
            // reports 50.
            m_progress?.Invoke(Math.Min(95, m_position * 100 / Math.Max(1, m_tokens.Count)), "Reading " + path);

            switch (type)
            {
                // A material gives no node. ParseMaterial reads through to the prim's closing
                // brace.
                case "Material":
                    ParseMaterial(name, path);
                    return;
                case "Mesh":
                case "Xform":
                case "Scope":
                case "":
                    break;
                default:
                    // Prims of unknown type keep their place in the tree as groups, and their
                    // children are still read.
                    m_scene.Warnings.Add("Prim " + path + " of type " + type + " was read as a group.");
                    break;
            }

            // The id is the full prim path and the parent id is the parent's path, so the tree is
            // rebuilt by path.
            var node = new OpenUsdNodeData
            {
                Id = path,
                ParentId = parent?.Id,
                Name = name,
                Mesh = type == "Mesh" ? new OpenUsdMeshData() : null
            };
            // The node is added before its children are parsed, so parents always come before
            // children in Nodes, as Validate requires.
            m_scene.Nodes.Add(node);
            List<double> points = new();
            List<int> counts = new();
            List<int> indices = new();
            string? binding = null;
            var subsets = new List<(List<int>, string)>();
            while (Peek != "}")
            {
                if (Peek == "def" || Peek == "over" || Peek == "class")
                {
                    // Under a mesh, a GeomSubset child is read as a material subset rather than as
                    // a prim; a subset without a binding is dropped.
                    if (type == "Mesh" && m_tokens[m_position + 1] == "GeomSubset")
                    {
                        var subset = ParseSubset();
                        if (subset.binding != null)
                            subsets.Add((subset.faces, subset.binding));
                        continue;
                    }
                    ParsePrim(node, path);
                    continue;
                }
                ParseProperty(out string propertyName, out object? value);
                // A later value of the same property replaces an earlier one, and properties not
                // listed here are ignored.
                switch (propertyName)
                {
                    case "points": points = Numbers(value); break;
                    case "faceVertexCounts": counts = Numbers(value).Select(v => (int)v).ToList(); break;
                    case "faceVertexIndices": indices = Numbers(value).Select(v => (int)v).ToList(); break;
                    // Any visibility other than "invisible" counts as visible.
                    case "visibility": node.Visible = value as string != "invisible"; break;
                    case "material:binding": binding = value as string; break;
                }
            }
            Expect("}");
            if (node.Mesh != null)
            {
                node.Mesh.Points.AddRange(points);
                var polygonOfTriangle = new List<int>();
                int corner = 0;
                // For example, counts [4, 3] with indices [0, 1, 2, 3, 3, 2, 4] give triangles (0,
                // 1, 2), (0, 2, 3) and (3, 2, 4), with polygonOfTriangle [0, 0, 1]. Indices beyond
                // the last count are ignored.
                for (int polygon = 0; polygon < counts.Count; polygon++)
                {
                    int n = counts[polygon];
                    if (corner + n > indices.Count)
                        throw new InvalidDataException("USD mesh " + path + " has fewer indices than its face counts need.");
                    // Polygons become fans of triangles from their first corner.
                    for (int k = 1; k + 1 < n; k++)
                    {
                        node.Mesh.TriangleIndices.Add(indices[corner]);
                        node.Mesh.TriangleIndices.Add(indices[corner + k]);
                        node.Mesh.TriangleIndices.Add(indices[corner + k + 1]);
                        polygonOfTriangle.Add(polygon);
                    }
                    corner += n;
                }
                // Queued so that bindings are resolved after every material of the layer has been
                // read.
                m_meshes.Add((node.Mesh, polygonOfTriangle, binding, subsets));
            }
        }

        private (List<int> faces, string? binding) ParseSubset()
        {
            // Skips the specifier, the type and the name of the subset's header.
            Next();
            Next();
            Next();
            if (Peek == "(")
                ParseMetadata(layer: false);
            Expect("{");
            List<int> faces = new();
            string? binding = null;
            while (Peek != "}")
            {
                ParseProperty(out string propertyName, out object? value);
                // Subset indices number polygons from before triangulation, the same numbering
                // that polygonOfTriangle uses.
                if (propertyName == "indices")
                    faces = Numbers(value).Select(v => (int)v).ToList();
                else if (propertyName == "material:binding")
                    binding = value as string;
            }
            Expect("}");
            return (faces, binding);
        }

        private void ParseMaterial(string name, string path)
        {
            var material = new OpenUsdMaterialData { Name = name };
            // Starts at 1 because ParsePrim has already read the opening brace. Nested shader
            // prims raise the depth, and the loop ends at the material's own closing brace.
            int depth = 1;
            // The shader's inputs are read wherever they stand inside the material.
            while (depth > 0)
            {
                string token = Next();
                if (token == "{") { depth++; continue; }
                if (token == "}") { depth--; continue; }
                if (!token.StartsWith("inputs:", StringComparison.Ordinal) || Peek != "=")
                    continue;
                Next();
                object? value = ParseValue();
                string input = token.Substring("inputs:".Length);
                List<double> numbers = Numbers(value);
                switch (input)
                {
                    // Values of the wrong shape are ignored, and the default is kept. A connection
                    // such as "inputs:diffuseColor.connect" is a different token, so it never
                    // matches here.
                    case "diffuseColor" when numbers.Count >= 3: material.BaseColor = numbers.Take(3).ToArray(); break;
                    case "emissiveColor" when numbers.Count >= 3: material.Emission = numbers.Take(3).ToArray(); break;
                    case "opacity" when numbers.Count == 1: material.Opacity = numbers[0]; break;
                    case "opacityThreshold" when numbers.Count == 1: material.OpacityThreshold = numbers[0]; break;
                    case "roughness" when numbers.Count == 1: material.Roughness = numbers[0]; break;
                    case "metallic" when numbers.Count == 1: material.Metallic = numbers[0]; break;
                    case "ior" when numbers.Count == 1: material.Ior = numbers[0]; break;
                    case "clearcoat" when numbers.Count == 1: material.Clearcoat = numbers[0]; break;
                    case "clearcoatRoughness" when numbers.Count == 1: material.ClearcoatRoughness = numbers[0]; break;
                }
            }
            // Stored under the bracketed path so that relationship tokens look it up directly.
            m_materialByPath["<" + path + ">"] = m_scene.Materials.Count;
            m_scene.Materials.Add(material);
        }

        private static readonly HashSet<string> Qualifiers = new(StringComparer.Ordinal)
        {
            "uniform", "custom", "varying", "config", "prepend", "append", "delete", "add", "reorder"
        };

        /// <summary>
        /// Reads one attribute ([qualifiers] type[[]] name) or relationship (rel name) and the
        /// value after '=' when there is one; metadata in parentheses is read past.
        /// </summary>
        private void ParseProperty(out string propertyName, out object? value)
        {
            // Skips qualifiers such as "uniform". A "rel" has no array brackets; other types may
            // be followed by "[]", as in "int[]".
            while (Qualifiers.Contains(Peek))
                Next();
            string type = Next();
            if (type != "rel" && Peek == "[")
            {
                Next();
                Expect("]");
            }
            propertyName = Next();
            value = null;
            if (Peek == "=")
            {
                Next();
                value = ParseValue();
            }
            if (Peek == "(")
                ParseMetadata(layer: false);
            // String values lose their leading quote; lists and null are passed on unchanged.
            if (value is string text)
                value = text.TrimStart('"');
        }

        /// <summary>
        /// Returns a token string, a list of nested values, or null for a dictionary or a
        /// time-sample block.
        /// </summary>
        private object? ParseValue()
        {
            string token = Next();
            if (token == "{")
            {
                // Time samples and dictionaries are read past; the default value is used.
                int depth = 1;
                while (depth > 0)
                {
                    string inner = Next();
                    if (inner == "{") depth++;
                    else if (inner == "}") depth--;
                }
                return null;
            }
            // Arrays and tuples both become lists; "[(0, 1, 2), (3, 4, 5)]" becomes a list of two
            // lists of three tokens each.
            if (token == "[" || token == "(")
            {
                string close = token == "[" ? "]" : ")";
                var items = new List<object?>();
                while (Peek != close)
                {
                    if (Peek == ",") { Next(); continue; }
                    items.Add(ParseValue());
                }
                Next();
                return items;
            }
            return token;
        }

        /// <summary>
        /// Flattens nested lists and keeps only the tokens that parse as numbers. The example above
        /// gives [0, 1, 2, 3, 4, 5], and null gives an empty list.
        /// </summary>
        private static List<double> Numbers(object? value)
        {
            var numbers = new List<double>();
            void Add(object? item)
            {
                if (item is List<object?> list)
                    foreach (object? inner in list)
                        Add(inner);
                else if (item is string text && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
                    numbers.Add(number);
            }
            Add(value);
            return numbers;
        }
    }
}
