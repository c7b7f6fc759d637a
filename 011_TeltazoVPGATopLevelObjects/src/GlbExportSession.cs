/*
 * Builds a glTF 2.0 document in memory from a set of geometric objects and writes it either as a
 * single binary GLB or as a JSON glTF file with a sidecar .bin. Export walks the visible objects,
 * and for each one BuildNodeForObject turns its cached shaded meshes, line tubes and vertex
 * spheres into primitives through BuildPrimitive. BuildPrimitive appends vertex data through the
 * accessor helpers and resolves materials through GetOrAddMaterial. Materials, images, textures
 * and samplers are deduplicated through per-session dictionaries, while m_document and
 * m_binaryWriter accumulate every entry and byte in insertion order, so each stored index is the
 * list count at the time of insertion. After all nodes are built, Export fills in the buffer
 * length, the scene and the sorted extension list, drops empty collections and hands the document
 * to the writer.
 */
using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Teltazo.VPGATopLevelObjects
{
    /// <summary>
    /// Holds the mutable state for one GLB/glTF export so node building becomes plain method calls.
    /// Methods dereference shared document/writer state directly without threading it through every signature.
    /// </summary>
    internal sealed class GlbExportSession
    {
        /// <summary>
        /// Column-major 4x4 identity, used whenever a source mesh has no usable object-to-world
        /// matrix; it is shared and static, so it must never be written to.
        /// </summary>
        private static readonly float[] IdentityTransform =
        {
            1f, 0f, 0f, 0f,
            0f, 1f, 0f, 0f,
            0f, 0f, 1f, 0f,
            0f, 0f, 0f, 1f
        };

        /// <summary>
        /// Standard glTF/OpenGL enum codes written into accessors (component types), buffer views
        /// (targets) and samplers (wrap modes); they are part of the file format and must keep
        /// these exact values.
        /// </summary>
        private const int ComponentTypeFloat = 5126;
        private const int ComponentTypeUnsignedInt = 5125;
        private const int TargetArrayBuffer = 34962;
        private const int TargetElementArrayBuffer = 34963;
        private const int WrapClampToEdge = 33071;
        private const int WrapRepeat = 10497;

        /// <summary>
        /// Destination path; for the text glTF format the .bin sidecar path is derived from it by
        /// changing the extension.
        /// </summary>
        private readonly string m_filePath;
        private readonly GltfExportFormat m_format;
        private readonly GltfMaterialCompatibility m_materialCompatibility;
        /// <summary>
        /// Enumerated twice by Export: once to build nodes and again, when nothing was built, to
        /// decide whether an empty scene is an error.
        /// </summary>
        private readonly IEnumerable<AbsGeometricObject> m_graphicObjects;

        /// <summary>
        /// The document under construction. Every list starts empty, so an index can be taken from
        /// Count before each Add. The exception is Buffers, which holds the single buffer that
        /// every buffer view points at as index 0.
        /// </summary>
        private readonly GltfRoot m_document = new GltfRoot
        {
            Nodes = new List<GltfNode>(),
            Meshes = new List<GltfMesh>(),
            Materials = new List<GltfMaterial>(),
            Textures = new List<GltfTexture>(),
            Images = new List<GltfImage>(),
            Samplers = new List<GltfSampler>(),
            Accessors = new List<GltfAccessor>(),
            BufferViews = new List<GltfBufferView>(),
            Buffers = new List<GltfBuffer> { new GltfBuffer() }
        };

        /// <summary>
        /// Accumulates all binary payload: vertex data, indices and, for GLB, embedded images.
        /// Append returns the byte offset that is recorded in each buffer view.
        /// </summary>
        private readonly GlbBinaryWriter m_binaryWriter = new();
        /// <summary>
        /// Keyed by the material definition reference together with the object opacity, so one
        /// definition shared by objects of different opacity yields distinct glTF materials.
        /// </summary>
        private readonly Dictionary<(IwMaterialDefinition? material, double opacity), int> m_materialCache = new();
        /// <summary>
        /// Maps an image cache key (a semantic prefix plus source file names) to an image index, so
        /// a baked image is written once even when several textures reference it.
        /// </summary>
        private readonly Dictionary<string, int> m_imageCache = new();
        /// <summary>
        /// Maps the image key plus the clamp flag to a texture index; see AddImageTexture.
        /// </summary>
        private readonly Dictionary<string, int> m_textureCache = new();
        /// <summary>
        /// Collects every extension name added to a material or texture reference; Export writes
        /// the set, sorted, into extensionsUsed.
        /// </summary>
        private readonly HashSet<string> m_extensionsUsed = new();
        /// <summary>
        /// Holds at most two entries, one per wrap mode.
        /// </summary>
        private readonly Dictionary<bool, int> m_samplerCache = new();
        /// <summary>
        /// Only created for the portable package format; it writes images as files next to the
        /// output instead of into the binary buffer.
        /// </summary>
        private readonly GltfExternalImageWriter? m_externalImageWriter;

        /// <summary>
        /// Read by RenderPrimitiveContext.Capture once per object, so it has to be set before
        /// Export is called for it to affect the tube and sphere primitives.
        /// </summary>
        public BlenderRenderSettings? PrimitiveSettings { get; set; }
        /// <summary>
        /// Radii and appearances for the tube meshes generated from curves and the sphere meshes
        /// generated from vertices; the defaults of zero and null are passed to the generators
        /// unchanged.
        /// </summary>
        private readonly double m_lineTubeRadius;
        private readonly double m_vertexSphereRadius;
        private readonly RenderPrimitiveAppearance? m_lineAppearance;
        private readonly RenderPrimitiveAppearance? m_vertexAppearance;

        /// <summary>
        /// Only stores settings; no geometry is read until Export runs.
        /// </summary>
        public GlbExportSession(
            string filePath,
            GltfExportFormat format,
            GltfMaterialCompatibility materialCompatibility,
            IEnumerable<AbsGeometricObject> graphicObjects,
            double lineTubeRadius = 0,
            double vertexSphereRadius = 0,
            RenderPrimitiveAppearance? lineAppearance = null,
            RenderPrimitiveAppearance? vertexAppearance = null)
        {
            m_filePath = filePath;
            m_format = format;
            m_materialCompatibility = materialCompatibility;
            m_graphicObjects = graphicObjects;
            m_lineTubeRadius = lineTubeRadius;
            m_vertexSphereRadius = vertexSphereRadius;
            m_lineAppearance = lineAppearance;
            m_vertexAppearance = vertexAppearance;
            if (format == GltfExportFormat.PortableGltfPackage)
            {
                // Images are written into the directory that contains the output file, so relative
                // image URIs resolve from the .gltf file's location.
                m_externalImageWriter = new GltfExternalImageWriter(Path.GetDirectoryName(filePath));
            }
        }

        /// <summary>
        /// Runs the whole export: builds nodes, finalizes the document and writes it. Because
        /// m_document and m_binaryWriter grow during the call, node, mesh and material indices
        /// follow the order of m_graphicObjects.
        /// </summary>
        public void Export()
        {
            // Caches are keyed by texture filename / source-mesh identity only, not by export resolution
            // or mesh state. Without this each export would reuse the previous export's baked atlases and
            // displaced meshes, ignoring a changed resolution setting. Clear once per full export.
            GltfTextureBaker.ClearCache();
            GlbExporter.GltfGeometryBaker.ClearCache();

            // Always report scene coordinates in meters.
            var metersPerUnit = Global.GetUnitInMeters(GlobalCore.ModelUnits);

            // Only top-level nodes are listed; each object becomes one flat node whose world
            // transform is already applied to its positions.
            var scene = new GltfScene { Nodes = new List<int>() };

            // Hidden objects are skipped before any geometry is extracted; objects whose cache
            // yields no primitives return null and add nothing to the scene.
            foreach (var node in m_graphicObjects)
            {
                if (!IsVisibleInGraph(node))
                {
                    continue;
                }

                var nodeIndex = BuildNodeForObject(node, metersPerUnit);
                if (nodeIndex != null)
                {
                    scene.Nodes.Add(nodeIndex.Value);
                }
            }

            // An empty result is an error only when every object is animation-visible; if at least
            // one object is hidden by animation, an empty scene is written instead of throwing.
            if (scene.Nodes.Count == 0 && !m_graphicObjects.Any(node => !node.IsAnimationVisible))
            {
                throw new InvalidOperationException("There is no visible geometry to export.");
            }

            m_document.Scenes = new List<GltfScene> { scene };
            m_document.Scene = 0;

            // Set before the check below; when no vertex or image bytes were written, the buffer
            // entry is removed entirely, since a glTF buffer must have a positive byteLength.
            m_document.Buffers[0].ByteLength = m_binaryWriter.Length;
            if (m_binaryWriter.Length == 0)
            {
                m_document.Buffers = null;
            }

            // An empty scene is written without a nodes array rather than with an empty one.
            if (scene.Nodes.Count == 0)
            {
                scene.Nodes = null;
            }

            if (m_extensionsUsed.Count > 0)
            {
                // Ordinal sorting makes the extensionsUsed order independent of HashSet
                // enumeration order, so the same input produces the same JSON.
                m_document.ExtensionsUsed = m_extensionsUsed
                    .OrderBy(name => name, StringComparer.Ordinal)
                    .ToList();
            }

            // Must follow the Buffers and scene adjustments above; lists that are still empty are
            // turned into null so they are left out of the JSON.
            NullifyEmptyCollections();

            if (m_format == GltfExportFormat.BinaryGlb)
            {
                // GLB keeps the JSON and the binary chunk in one file, so the buffer gets no uri.
                m_binaryWriter.WriteGlb(m_filePath, m_document);
                return;
            }

            // For example, model.gltf gives model.bin in the same folder; the buffer uri stores
            // only the file name so it resolves relative to the .gltf file.
            var binFilePath = Path.ChangeExtension(m_filePath, ".bin");
            // Buffers is null here when no bytes were written, and then there is no uri to set.
            if (m_document.Buffers != null)
            {
                m_document.Buffers[0].Uri = Path.GetFileName(binFilePath);
            }
            m_binaryWriter.WriteGltf(m_filePath, m_document, binFilePath);
        }

        /// <summary>
        /// The object itself must be both node-visible and animation-visible, while ancestors are
        /// checked for node visibility only, so a hidden parent hides its whole subtree. A null
        /// object counts as hidden.
        /// </summary>
        private static bool IsVisibleInGraph(AbsGeometricObject node)
        {
            if (node == null || !node.IsNodeVisible || !node.IsAnimationVisible)
            {
                return false;
            }

            for (var parent = node.Parent; parent != null; parent = parent.Parent)
            {
                if (!parent.IsNodeVisible)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Turns one object's graphic cache into a single glTF mesh and node, returning the node
        /// index, or null when the object has no mesh caches or nothing in them produced a
        /// primitive. Each source cache contributes its shaded meshes plus generated line tubes and
        /// vertex spheres, and each visible mesh is split into extracted subsets that become one
        /// primitive apiece.
        /// </summary>
        private int? BuildNodeForObject(AbsGeometricObject node, double metersPerUnit)
        {
            var cache = node.GraphicCache;
            if (cache?.MeshCaches == null)
            {
                return null;
            }

            var primitives = new List<GltfPrimitive>();
            // Captured once per object and shared by the tube and sphere generators for every
            // source cache of that object.
            var primitiveContext = RenderPrimitiveContext.Capture(node, PrimitiveSettings);
            foreach (var sourceCache in cache.MeshCaches)
            {
                // Caches filtered out by the face-hiding and display-type rules are skipped
                // entirely, including their curves and vertices.
                if (!RenderGeometryVisibility.ShouldExportSourceCache(
                        sourceCache, node.HideFaces, cache.DisplayType))
                {
                    continue;
                }

                // Collects everything this source cache contributes: the optional tube and sphere
                // meshes first, then the shaded meshes.
                var sourceMeshes = new IwTArray<ShadedGraphicsCacheMesh>();
                // The using declaration disposes the generated tube mesh at the end of this loop
                // iteration, after its subsets have been turned into primitives. The radius passed
                // is zero when curves are not meant to be exported under this cache's edge-hiding
                // and display settings.
                using var lineMesh = RenderLineTubes.CreateWithOptions(
                    sourceCache,
                    RenderGeometryVisibility.ShouldExportCurveCache(
                        sourceCache, node.HideEdges, cache.DisplayType)
                        ? m_lineTubeRadius
                        : 0,
                    m_lineAppearance,
                    primitiveContext,
                    false);
                if (lineMesh != null)
                {
                    sourceMeshes.Add(lineMesh);
                }

                // Mesh-only display passes a radius of zero; the object's vertex-hiding flag is
                // passed through for the generator to apply.
                using var vertexMesh = RenderVertexSpheres.CreateWithOptions(
                    sourceCache,
                    cache.DisplayType == GraphicsCacheDisplayType.MeshOnly ? 0 : m_vertexSphereRadius,
                    node.HideVertices,
                    m_vertexAppearance,
                    primitiveContext);
                if (vertexMesh != null)
                {
                    sourceMeshes.Add(vertexMesh);
                }

                // A hidden composite or shaded cache ends the iteration with continue, so the tube
                // and sphere meshes collected above for it are not exported either.
                if (sourceCache is CompositeShadedGraphicsCacheMesh composite)
                {
                    if (!composite.Visible)
                    {
                        continue;
                    }
                    // A composite contributes all of its child shaded caches; each child is still
                    // checked for visibility in the loop below.
                    sourceMeshes.Append(composite.ShadedCaches);
                }

                if (sourceCache is ShadedGraphicsCacheMesh shaded)
                {
                    if (!shaded.Visible)
                    {
                        continue;
                    }
                    sourceMeshes.Add(shaded);
                }

                foreach (var sourceMesh in sourceMeshes)
                {
                    if (!sourceMesh.Visible)
                    {
                        continue;
                    }

                    // A mesh without a matrix, or with one that is not 16 floats, falls back to
                    // identity so the position and normal transforms can always index elements 0
                    // to 15.
                    var objectToWorldTransform = sourceMesh.Mesh?.ObjectToWorldTransform
                        ?? IdentityTransform;
                    if (objectToWorldTransform == null || objectToWorldTransform.Length != 16)
                    {
                        objectToWorldTransform = IdentityTransform;
                    }

                    // Each extracted subset becomes one primitive with its own material; the
                    // finally block releases the subsets even if BuildPrimitive throws.
                    var extractedSubsets = sourceMesh.ExtractSubsetMeshes(false);
                    try
                    {
                        foreach (var sub in extractedSubsets)
                        {
                            // A material returned by the tube or sphere generator for this mesh
                            // overrides the subset's own material lookup in BuildPrimitive.
                            var primitive = BuildPrimitive(
                                node,
                                sub,
                                objectToWorldTransform,
                                metersPerUnit,
                                RenderLineTubes.GetMaterial(sourceMesh) ?? RenderVertexSpheres.GetMaterial(sourceMesh));
                            if (primitive != null)
                            {
                                primitives.Add(primitive);
                            }
                        }
                    }
                    finally
                    {
                        extractedSubsets.DisposeContents<ExtractedSubset>();
                        extractedSubsets.Dispose();
                    }
                }
            }

            // An object whose subsets were all empty produces no mesh or node, and Export leaves
            // it out of the scene.
            if (primitives.Count == 0)
            {
                return null;
            }

            // Mesh and node share the object's name, falling back to its ToString text when the
            // name is null or empty.
            var nodeName = string.IsNullOrEmpty(node.Name)
                ? node.ToString()
                : node.Name;

            // Indices are read from Count just before Add, so they equal the new entry's position;
            // the node references the mesh by that index and carries no matrix because positions
            // are already in world space.
            var meshIndex = m_document.Meshes.Count;
            m_document.Meshes.Add(new GltfMesh
            {
                Name = nodeName,
                Primitives = primitives
            });

            var index = m_document.Nodes.Count;
            m_document.Nodes.Add(new GltfNode
            {
                Name = nodeName,
                Mesh = meshIndex,
            });
            return index;
        }

        /// <summary>Builds one glTF primitive from an extracted subset, or null when the subset has no geometry.</summary>
        private GltfPrimitive? BuildPrimitive(
            AbsGeometricObject node,
            ExtractedSubset sub,
            float[] objectToWorldTransform,
            double metersPerUnit,
            IwMaterialDefinition? materialOverride = null)
        {
            // Subsets with no indices or no vertices yield null and are dropped by the caller. The
            // rest is converted to world-space glTF coordinates, optionally displaced, and written
            // as one accessor per attribute plus an index accessor.
            if (sub.Indices == null || sub.Vertices == null || sub.Indices.Size == 0 || sub.Vertices.Size == 0)
            {
                return null;
            }

            // Positions get the full matrix and the unit scale; normals get only the directional
            // part and stay unit length, so they are not scaled to meters.
            var positions = TransformPositionsToGltf(sub.Vertices.DataArray, objectToWorldTransform, metersPerUnit);
            var normals = TransformNormalsToGltf(sub.Normals.DataArray, objectToWorldTransform);
            // UV data arrives as three-component vectors and is reduced to two components.
            var uvs = ConvertUVs(sub.TextureUVs.DataArray);
            var indices = sub.Indices.DataArray;
            // An override from the tube or sphere generator wins over the subset's or object's
            // material instance.
            var matDef = materialOverride ?? ResolveMaterialDefinition(node, sub.Subset);

            // Bake Power Surfacing's displacement map into the geometry (see GltfGeometryBaker).
            // Must run before the POSITION/accessor min-max are taken or UVs are needed by the tangent
            // generator — every downstream accessor must see the displaced positions/normals.
            if (GlbExporter.GltfGeometryBaker.TryApplyDisplacement(positions, normals, uvs, indices, matDef,
                    metersPerUnit, out var dispPositions, out var dispNormals))
            {
                positions = dispPositions;
                normals = dispNormals;
            }

            // The accessors are appended in this order (position, normal, texcoord), so their byte
            // ranges follow one another in the binary buffer.
            var attributes = new Dictionary<string, int>
            {
                ["POSITION"] = AddPositionsAccessor(positions),
                ["NORMAL"] = AddVec3Accessor(normals),
                ["TEXCOORD_0"] = AddVec2Accessor(uvs)
            };

            // Emitted even without a material definition so transparent objects render translucent.
            int? materialIndex = matDef != null || node.EffectiveOpacity < 1
                ? GetOrAddMaterial(matDef, node.EffectiveOpacity)
                : null;

            // TANGENT exists only to drive the tangent-space normal map (see GltfTangentGenerator).
            if (HasUsableFile(matDef?.NormalMap))
            {
                // Tangents are computed from the final positions, normals and UVs, so they follow
                // any displacement applied above.
                var tangents = GltfTangentGenerator.ComputeTangents(positions, normals, uvs, indices);
                attributes["TANGENT"] = AddVec4Accessor(tangents);
            }

            // Indices are appended last, after all vertex attributes and any tangents; the
            // material index may stay null, which leaves the primitive on the glTF default
            // material.
            return new GltfPrimitive
            {
                Attributes = attributes,
                Indices = AddIndexAccessor(indices),
                Material = materialIndex
            };
        }

        /// <summary>Converts one world-space vector into the (Y-up, X-right) gltf coordinate system.</summary>
        private static IwVector3f WorldVectorToGltf(float x, float y, float z)
        {
            // Single call point so positions and normals go through the same axis conversion.
            return RenderCoordinateSystem.ToGltf(x, y, z);
        }

        /// <summary>Transforms points by the object->world matrix (with perspective divide) and converts to gltf meters.</summary>
        private static IwVector3f[] TransformPositionsToGltf(
            IwVector3f[] points,
            float[] objectToWorld,
            double metersPerUnit)
        {
            // The matrix is column-major, with elements 12, 13 and 14 holding the translation. For
            // a translation by (10, 0, 0) and p = (1, 2, 3), x = 11, y = 2, z = 3 and w = 1, so no
            // divide happens. The axis-converted result is then multiplied by metersPerUnit; a
            // factor of 0.001 would turn 11 into 0.011.
            var transformed = new IwVector3f[points.Length];

            for (int i = 0; i < points.Length; i++)
            {
                var p = points[i];

                var x = objectToWorld[0] * p.x + objectToWorld[4] * p.y + objectToWorld[8] * p.z + objectToWorld[12];
                var y = objectToWorld[1] * p.x + objectToWorld[5] * p.y + objectToWorld[9] * p.z + objectToWorld[13];
                var z = objectToWorld[2] * p.x + objectToWorld[6] * p.y + objectToWorld[10] * p.z + objectToWorld[14];
                var w = objectToWorld[3] * p.x + objectToWorld[7] * p.y + objectToWorld[11] * p.z + objectToWorld[15];

                // The divide is skipped when w is near zero, to avoid dividing by it, and when w
                // is already 1, where it would change nothing.
                if (Math.Abs(w) > float.Epsilon && Math.Abs(w - 1f) > float.Epsilon)
                {
                    x /= w;
                    y /= w;
                    z /= w;
                }

                var converted = WorldVectorToGltf(x, y, z);
                transformed[i] = new IwVector3f(
                    (float)(converted.x * metersPerUnit),
                    (float)(converted.y * metersPerUnit),
                    (float)(converted.z * metersPerUnit));
            }

            return transformed;
        }

        /// <summary>Transforms normals by the inverse/transpose of the object->world matrix and renormalizes.</summary>
        private static IwVector3f[] TransformNormalsToGltf(
            IwVector3f[] normals,
            float[] objectToWorld)
        {
            // Falls back to the forward matrix's upper 3x3 when inversion fails; the
            // renormalization below removes any scale in either case.
            var worldToObject = new float[16];
            // Matrix4x4Invert fills worldToObject and reports whether the matrix could be
            // inverted.
            var invertible = GLSLShader.Matrix4x4Invert(objectToWorld, worldToObject);

            var transformed = new IwVector3f[normals.Length];

            for (int i = 0; i < normals.Length; i++)
            {
                var n = normals[i];

                float x;
                float y;
                float z;

                if (invertible)
                {
                    // Normals use the inverse transpose:
                    // n' = inverse(transpose(M3x3)) * n
                    // Since worldToObject is inverse(M3x3), multiplying n*worldToObject
                    // yields the correct object-to-world normal transformation.
                    x = worldToObject[0] * n.x + worldToObject[1] * n.y + worldToObject[2] * n.z;
                    y = worldToObject[4] * n.x + worldToObject[5] * n.y + worldToObject[6] * n.z;
                    z = worldToObject[8] * n.x + worldToObject[9] * n.y + worldToObject[10] * n.z;
                }
                else
                {
                    x = objectToWorld[0] * n.x + objectToWorld[4] * n.y + objectToWorld[8] * n.z;
                    y = objectToWorld[1] * n.x + objectToWorld[5] * n.y + objectToWorld[9] * n.z;
                    z = objectToWorld[2] * n.x + objectToWorld[6] * n.y + objectToWorld[10] * n.z;
                }

                // Normalizing after the transform undoes scaling: a uniform scale of 2 has an
                // inverse of 0.5, so a unit normal comes out with length 0.5 and is rescaled to 1.
                var lengthSquared = x * x + y * y + z * z;

                if (lengthSquared > float.Epsilon)
                {
                    var inverseLength = 1f / MathF.Sqrt(lengthSquared);
                    x *= inverseLength;
                    y *= inverseLength;
                    z *= inverseLength;
                }
                else
                {
                    // Degenerate results, from a zero input normal or a collapsed transform, are
                    // replaced with +Z before the axis conversion, so every output has unit
                    // length.
                    x = 0;
                    y = 0;
                    z = 1;
                }

                transformed[i] = WorldVectorToGltf(x, y, z);
            }

            return transformed;
        }

        /// <summary>
        /// Copies x and y of each UV unchanged and drops z; no flip or offset is applied here.
        /// </summary>
        private static IwVector2f[] ConvertUVs(IwVector3f[] uvs)
        {
            var converted = new IwVector2f[uvs.Length];

            for (int i = 0; i < uvs.Length; i++)
            {
                var uv = uvs[i];
                converted[i] = new IwVector2f(uv.x, uv.y);
            }

            return converted;
        }

        /// <summary>
        /// Resolves the material definition for a subset, mirroring the viewport's texture lookup. Prefers the
        /// subset's own instance, then falls back to the node's first (and typically only) instance.
        /// </summary>
        private static IwMaterialDefinition? ResolveMaterialDefinition(AbsGeometricObject node, ShaderIBSubset? subset)
        {
            // Uses the subset's own material instance when present; otherwise it picks among the
            // object's instances by the subset's TextureID, or index 0 when there is no subset.
            var materialInstance = subset?.MaterialInstance;

            if (materialInstance == null && node.MaterialInstances != null)
            {
                var instances = node.MaterialInstances.GetChildren<IwMaterialInstance>();
                if (instances != null && instances.Size > 0)
                {
                    // The double modulo keeps the index in range even for negative IDs: with 3
                    // instances, TextureID 4 gives 1, and TextureID -1 gives ((-1 % 3) + 3) % 3 =
                    // 2.
                    var index = subset != null
                        ? ((subset.TextureID % instances.Size) + instances.Size) % instances.Size
                        : 0;
                    materialInstance = instances[index];
                }
            }

            // V1 PBR exports only expose the concrete MaterialDef side. Procedural/supershader BaseMaterial
            // implementations are skipped, leaving factor-only glTF output instead of
            // writing internal shader paths as texture URIs.
            return materialInstance?.BaseMaterial?.MaterialDef;
        }

        /// <summary>
        /// Returns the index of the glTF material for this definition and object opacity, creating
        /// it on first use. A null definition yields a plain white blended material that carries
        /// only the opacity. Otherwise the Populate helpers fill the PBR, normal, emissive,
        /// extension and metadata blocks in turn, before the alpha mode and object opacity are
        /// applied.
        /// </summary>
        private int GetOrAddMaterial(IwMaterialDefinition? matDef, double objectOpacity)
        {
            var key = (matDef, objectOpacity);
            if (m_materialCache.TryGetValue(key, out var cachedIndex))
            {
                return cachedIndex;
            }

            // Only reached with a null definition when the object is partly transparent, because
            // BuildPrimitive requests no material otherwise.
            if (matDef == null)
            {
                var fallbackIndex = m_document.Materials.Count;
                m_document.Materials.Add(new GltfMaterial
                {
                    Name = "Object opacity",
                    AlphaMode = "BLEND",
                    PbrMetallicRoughness = new GltfPbrMetallicRoughness
                    {
                        BaseColorFactor = new[] { 1.0, 1.0, 1.0, objectOpacity },
                        MetallicFactor = 0
                    }
                });
                m_materialCache[key] = fallbackIndex;
                return fallbackIndex;
            }

            var material = new GltfMaterial
            {
                Name = matDef.MaterialName
            };

            // Resolved values supply base color, roughness, metallic, emission and alpha settings;
            // the definition itself supplies the texture maps and the optional extension
            // parameters.
            var resolved = matDef.ResolveValues();
            // The returned flag is true when the baked or passthrough base-color image has
            // transparent pixels; it feeds the default alpha-mode choice below.
            var hasMaterialExtensions = PopulatePbrAndOcclusion(material, matDef, resolved);
            PopulateNormalMap(material, matDef);
            PopulateEmissive(material, matDef, resolved);
            PopulateMaterialExtensions(material, matDef);
            PopulatePowerSurfacingMetadata(material, matDef);

            // An explicit Mask or Blend mode from the definition is kept; otherwise blending is
            // switched on when opacity is below 0.999 or the base-color image has transparency.
            // For example, opacity 0.9995 stays opaque while 0.99 becomes BLEND.
            var opacity = resolved.Opacity;
            switch (resolved.AlphaMode)
            {
                case IwGltfAlphaMode.Mask:
                    material.AlphaMode = "MASK";
                    material.AlphaCutoff = resolved.AlphaCutoff;
                    break;
                case IwGltfAlphaMode.Blend:
                    material.AlphaMode = "BLEND";
                    break;
                default:
                    if (opacity < 0.999 || hasMaterialExtensions)
                    {
                        material.AlphaMode = "BLEND";
                    }
                    break;
            }

            material.DoubleSided = resolved.DoubleSided;

            // Object opacity multiplies into the base-color alpha after the material's own alpha,
            // so material alpha 0.8 with object opacity 0.5 gives 0.4, and it forces BLEND even
            // over a Mask mode. Because opacity is part of the cache key, this never alters a
            // material shared with a fully opaque object.
            if (objectOpacity < 1)
            {
                material.PbrMetallicRoughness.BaseColorFactor[3] *= objectOpacity;
                material.AlphaMode = "BLEND";
            }

            // Cached only after being added, so a cached index always points at a complete
            // material.
            var index = m_document.Materials.Count;
            m_document.Materials.Add(material);
            m_materialCache[key] = index;
            return index;
        }

        /// <summary>
        /// Populates the glTF core PBR metallic-roughness block and its ambient-occlusion companion. Called from
        /// <see cref="GetOrAddMaterial"/>.
        /// </summary>
        private bool PopulatePbrAndOcclusion(
            GltfMaterial material,
            IwMaterialDefinition matDef,
            IwResolvedMaterialValues resolved)
        {
            // Base-color RGB is converted from sRGB to linear because glTF color factors are
            // linear, while alpha is only clamped to 0..1; a non-finite alpha becomes 0 through
            // Clamp01.
            var pbr = new GltfPbrMetallicRoughness
            {
                BaseColorFactor = new[]
                {
                    EncodeColorChannel(resolved.BaseColor.x),
                    EncodeColorChannel(resolved.BaseColor.y),
                    EncodeColorChannel(resolved.BaseColor.z),
                    Clamp01(resolved.BaseColor.w)
                }
            };

            // Every map check tests that the file exists on disk at this moment, so a missing file
            // simply leaves that texture out.
            var hasDiffuseMap = HasUsableFile(matDef.DiffuseTexture);
            var hasOpacityMap = HasUsableFile(matDef.OpacityTexture);
            var hasAmbientOcclusion = HasUsableFile(matDef.AmbientOcclusionTexture);
            // AO is baked into base color only in BlenderVisible mode and written as a separate
            // occlusion texture only in Standard mode; any other compatibility value drops the AO
            // map.
            var bakeOcclusionIntoBaseColor = hasAmbientOcclusion &&
                m_materialCompatibility == GltfMaterialCompatibility.BlenderVisible;
            var hasTransmission = false;

            // Reduced mode bakes AO into base color instead of writing a separate occlusionTexture.
            // Opacity is packed into base-color alpha.
            if (hasOpacityMap || bakeOcclusionIntoBaseColor)
            {
                var bakedBaseColor = bakeOcclusionIntoBaseColor
                    ? GltfTextureBaker.BuildBaseColorWithAlphaAndOcclusion(
                        hasDiffuseMap ? matDef.DiffuseTexture!.FileName : null,
                        hasOpacityMap ? matDef.OpacityTexture!.FileName : null,
                        matDef.AmbientOcclusionTexture!.FileName)
                    : GltfTextureBaker.BuildBaseColorWithAlpha(
                        hasDiffuseMap ? matDef.DiffuseTexture!.FileName : null,
                        matDef.OpacityTexture!.FileName);
                // The first present of the diffuse, opacity and AO maps supplies the wrap mode and
                // texture transform for the combined image.
                var colorSource = hasDiffuseMap
                    ? matDef.DiffuseTexture!
                    : hasOpacityMap ? matDef.OpacityTexture! : matDef.AmbientOcclusionTexture!;
                // The cache key lists every source file, with empty slots for missing maps, so
                // materials sharing the same inputs reuse one image; the true flag marks the image
                // as generated rather than copied.
                var baseMapIndex = AddImageTexture(
                    bakedBaseColor,
                    bakeOcclusionIntoBaseColor
                        ? $"basecolor-alpha-ao|{(hasDiffuseMap ? matDef.DiffuseTexture!.FileName : string.Empty)}|{(hasOpacityMap ? matDef.OpacityTexture!.FileName : string.Empty)}|{matDef.AmbientOcclusionTexture!.FileName}"
                        : $"basecolor-alpha|{(hasDiffuseMap ? matDef.DiffuseTexture!.FileName : string.Empty)}|{matDef.OpacityTexture!.FileName}",
                    colorSource,
                    true);
                pbr.BaseColorTexture = ApplyTextureTransform(
                    new GltfTextureReference { Index = baseMapIndex },
                    colorSource);
                hasTransmission = bakedBaseColor.HasTransparency;
            }
            else if (hasDiffuseMap)
            {
                // Without opacity or AO baking the diffuse image is loaded as it is, and its
                // HasTransparency still drives the alpha mode.
                var diffuseTexture = GltfTextureBaker.LoadPassthrough(matDef.DiffuseTexture!.FileName);
                var baseMapIndex = AddImageTexture(
                    diffuseTexture,
                    $"basecolor|{matDef.DiffuseTexture!.FileName}",
                    matDef.DiffuseTexture!,
                    false);
                pbr.BaseColorTexture = ApplyTextureTransform(
                    new GltfTextureReference { Index = baseMapIndex },
                    matDef.DiffuseTexture!);
                hasTransmission = diffuseTexture.HasTransparency;
            }

            var hasRoughnessMap = HasUsableFile(matDef.RoughnessTexture);
            var hasMetalnessMap = HasUsableFile(matDef.Metalness);

            // Roughness and metalness maps are packed into one image with an empty occlusion slot,
            // which is why the cache key has an empty field right after orm. The first present map
            // supplies the wrap mode and transform. The scalar factors are written the same way in
            // both branches, so texture presence never changes them.
            if (hasRoughnessMap || hasMetalnessMap)
            {
                var roughnessPath = hasRoughnessMap ? matDef.RoughnessTexture!.FileName : null;
                var metallicPath = hasMetalnessMap ? matDef.Metalness!.FileName : null;
                var bakedMetalRough = GltfTextureBaker.BuildPackedOrm(null, roughnessPath, metallicPath);
                var cacheKey = $"orm||{roughnessPath}|{metallicPath}";
                var colorSource = hasRoughnessMap ? matDef.RoughnessTexture! : matDef.Metalness!;
                var metalRoughIndex = AddImageTexture(bakedMetalRough, cacheKey, colorSource, true);
                pbr.MetallicRoughnessTexture = ApplyTextureTransform(
                    new GltfTextureReference { Index = metalRoughIndex },
                    colorSource);
                pbr.RoughnessFactor = resolved.Roughness;
                pbr.MetallicFactor = resolved.Metallic;
            }
            else
            {
                pbr.RoughnessFactor = resolved.Roughness;
                pbr.MetallicFactor = resolved.Metallic;
            }

            // Standard mode writes AO as its own occlusion texture; a strength from the definition
            // is clamped to 0..1, and when absent it is left out.
            if (hasAmbientOcclusion && m_materialCompatibility == GltfMaterialCompatibility.Standard)
            {
                var aoPath = matDef.AmbientOcclusionTexture!.FileName;
                var aoTexture = GltfTextureBaker.BuildOcclusionTexture(aoPath);
                var cacheKey = $"occlusion|{aoPath}";
                // Keep AO as the compact R8 lookup rather than copying a diffuse atlas into the material slot.
                var aoMapIndex = AddImageTexture(
                    aoTexture,
                    cacheKey,
                    matDef.AmbientOcclusionTexture!,
                    true);
                material.OcclusionTexture = ApplyTextureTransform(new GltfTextureReference
                {
                    Index = aoMapIndex,
                    Strength = matDef.AmbientOcclusionStrength.HasValue
                        ? Clamp01(matDef.AmbientOcclusionStrength.Value)
                        : null
                }, matDef.AmbientOcclusionTexture!);
            }

            // Assigned here because GetOrAddMaterial reads PbrMetallicRoughness afterwards to
            // apply the object opacity.
            material.PbrMetallicRoughness = pbr;
            return hasTransmission;
        }

        /// <summary>
        /// Writes renderer-specific values with no glTF equivalent into the material's extras.
        /// Every number and color is dropped when absent or not finite, and the extras object
        /// itself is omitted when nothing was added.
        /// </summary>
        private static void PopulatePowerSurfacingMetadata(
            GltfMaterial material,
            IwMaterialDefinition matDef)
        {
            var extras = new Dictionary<string, object>();

            if (HasUsableFile(matDef.DisplacementTexture))
            {
                // Records that displacement has already been applied to the vertex positions, so a
                // reader does not apply the map again; only the file name, not the full path, is
                // stored.
                extras["powerSurfacingDisplacement"] = new GltfDisplacementMetadata
                {
                    Source = Path.GetFileName(matDef.DisplacementTexture.FileName),
                    Distance = GlbExporter.GltfGeometryBaker.GetEffectiveDistance(matDef),
                    BakedIntoGeometry = true
                };
            }

            if (matDef.AmbientMultiplier.HasValue &&
                double.IsFinite(matDef.AmbientMultiplier.GetValueOrDefault()))
            {
                extras["powerSurfacingAmbientMultiplier"] = matDef.AmbientMultiplier.GetValueOrDefault();
            }

            // Grouped under one nested key; the local helpers write into this dictionary and skip
            // missing or non-finite inputs, and a color is dropped if any of its three channels is
            // non-finite.
            var rendererNeutral = new Dictionary<string, object>();
            void AddNumber(string name, double? value)
            {
                if (value.HasValue && double.IsFinite(value.GetValueOrDefault()))
                {
                    rendererNeutral[name] = value.GetValueOrDefault();
                }
            }
            void AddColor(string name, IwVector3d? value)
            {
                if (!value.HasValue ||
                    !double.IsFinite(value.GetValueOrDefault().x) ||
                    !double.IsFinite(value.GetValueOrDefault().y) ||
                    !double.IsFinite(value.GetValueOrDefault().z))
                {
                    return;
                }
                var color = value.GetValueOrDefault();
                rendererNeutral[name] = new[] { color.x, color.y, color.z };
            }

            AddNumber("diffuseSaturation", matDef.DiffuseSaturation);
            AddNumber("specularTint", matDef.SpecularTint);
            AddNumber("carPaintMetalCoverage", matDef.CarPaintMetalCoverage);
            AddNumber("carPaintMetalRoughness", matDef.CarPaintMetalRoughness);
            AddNumber("transmissionRoughness", matDef.TransmissionRoughness);
            AddNumber("exteriorIndexOfRefraction", matDef.ExteriorIndexOfRefraction);
            AddColor("exteriorTransmissionColor", matDef.ExteriorTransmissionColor);
            if (matDef.MultipleScattering.HasValue)
            {
                // Preserve the UI's distinct Reference/Performance enum so exporters and consuming
                // renderers can choose their own higher-fidelity path without conflating the modes.
                rendererNeutral["multipleScattering"] = matDef.MultipleScattering.Value;
            }
            AddNumber("subsurfaceFactor", matDef.SubsurfaceFactor);
            AddColor("subsurfaceColor", matDef.SubsurfaceColor);
            AddNumber("scatteringAnisotropy", matDef.ScatteringAnisotropy);
            AddNumber("sheenFactor", matDef.SheenFactor);
            AddNumber("sheenTint", matDef.SheenTint);
            AddNumber("thinFilmExtinction", matDef.ThinFilmExtinction);

            if (rendererNeutral.Count > 0)
            {
                extras["powerSurfacingRendererNeutral"] = rendererNeutral;
            }

            material.Extras = extras.Count == 0 ? null : extras;
        }

        /// <summary>
        /// Populates the tangent-space normal map block. Called from <see cref="GetOrAddMaterial"/>.
        /// </summary>
        private void PopulateNormalMap(GltfMaterial material, IwMaterialDefinition matDef)
        {
            // Skipped when there is no usable map file, the same check BuildPrimitive uses to
            // decide whether to emit tangents.
            if (!HasUsableFile(matDef.NormalMap))
            {
                return;
            }

            var isGreenInverted = matDef.NormalMapGreenChannelInverted;
            var normalMapBaked = GltfTextureBaker.BuildNormalMap(matDef.NormalMap.FileName, isGreenInverted);
            // The green-inversion flag is part of the cache key because the baked image differs;
            // the same flag is passed as the generated-image argument, so only an inverted map is
            // treated as a rewritten image.
            var cacheKey = $"normal|{matDef.NormalMap.FileName}|{isGreenInverted}";
            var normalMapIndex = AddImageTexture(normalMapBaked, cacheKey, matDef.NormalMap, isGreenInverted);
            // A non-finite scale is dropped, so the glTF default scale of 1 applies.
            material.NormalTexture = ApplyTextureTransform(new GltfTextureReference
            {
                Index = normalMapIndex,
                Scale = FiniteOrNull(matDef.NormalScale)
            }, matDef.NormalMap);
        }

        /// <summary>
        /// Populates the emissive factor and its optional emissiveTexture, folding values above 1.0 into the
        /// KHR_materials_emissive_strength extension as a fallback. Called from <see cref="GetOrAddMaterial"/>.
        /// </summary>
        private void PopulateEmissive(GltfMaterial material, IwMaterialDefinition matDef, IwResolvedMaterialValues resolved)
        {
            // Worked example: emissive color (2, 1, 0.5) has maximum 2, so the factor becomes the
            // linearized (1, 0.5, 0.25) and the strength extension gets 2. A color of (0.5, 0.2,
            // 0) keeps its encoded values with strength 1 and adds no extension, unless the
            // definition sets EmissiveStrength explicitly, in which case that value replaces the
            // derived one.
            var hasEmissiveMap = HasUsableFile(matDef.EmissiveTexture);
            if (hasEmissiveMap)
            {
                // Passthrough: baking the diffuse atlas into the emission map would make emissiveTexture carry
                // arbitrary base-color on any random glTF client.
                var emissiveBaked = GltfTextureBaker.LoadPassthrough(matDef.EmissiveTexture!.FileName);
                var emissiveMapIndex = AddImageTexture(emissiveBaked, $"emissive|{matDef.EmissiveTexture!.FileName}", matDef.EmissiveTexture!, false);
                material.EmissiveTexture = ApplyTextureTransform(new GltfTextureReference
                {
                    Index = emissiveMapIndex
                }, matDef.EmissiveTexture!);
            }

            var emissiveColor = resolved.EmissiveFactor;
            var maxEmissive = Math.Max(emissiveColor.x, Math.Max(emissiveColor.y, emissiveColor.z));
            // With no emission and no map, the material keeps the glTF default of no emissive
            // factor.
            if (maxEmissive <= 0 && !hasEmissiveMap)
            {
                return;
            }

            // Separate normalized factor from explicit strength so consumers can choose their exposure behavior.
            var emissiveStrength = maxEmissive > 1 ? maxEmissive : 1;
            // NonNegative also maps a non-finite explicit strength to 0.
            var explicitStrength = NonNegative(matDef.EmissiveStrength ?? emissiveStrength);
            material.EmissiveFactor = maxEmissive > 1
                ? new[]
                {
                    EncodeColorChannel(emissiveColor.x / maxEmissive),
                    EncodeColorChannel(emissiveColor.y / maxEmissive),
                    EncodeColorChannel(emissiveColor.z / maxEmissive)
                }
                : EncodedRgb(emissiveColor);

            if (matDef.EmissiveStrength.HasValue || explicitStrength > 1.0)
            {
                AddMaterialExtension(material, "KHR_materials_emissive_strength", new KhrMaterialsEmissiveStrength
                {
                    EmissiveStrength = explicitStrength
                });
            }
        }

        /// <summary>
        /// Emits optional Khronos PBR material extensions from renderer-neutral material parameters. Absent
        /// parameters and textures omit the extension entirely.
        /// </summary>
        private void PopulateMaterialExtensions(GltfMaterial material, IwMaterialDefinition matDef)
        {
            // Each block bakes or loads its textures first, then writes the extension only if a
            // factor or a texture is present. When a texture exists without a factor, the factor
            // is set to 1, because these Khronos extensions default their factors to 0 and would
            // otherwise multiply the texture away. Scalar maps are baked into the channel each
            // extension samples, such as red for clearcoat and green for clearcoat roughness.
            var clearcoat = AddScalarMaterialTexture(matDef.ClearcoatTexture, "clearcoat", GltfTextureBaker.ScalarChannel.Red);
            var clearcoatRoughness = AddScalarMaterialTexture(matDef.ClearcoatRoughnessTexture, "clearcoat-roughness", GltfTextureBaker.ScalarChannel.Green);
            var clearcoatNormal = AddNormalMaterialTexture(matDef.ClearcoatNormalTexture, "clearcoat-normal", matDef.ClearcoatNormalScale);
            if (matDef.ClearcoatFactor.HasValue ||
                matDef.ClearcoatRoughnessFactor.HasValue ||
                clearcoat != null ||
                clearcoatRoughness != null ||
                clearcoatNormal != null)
            {
                AddMaterialExtension(material, "KHR_materials_clearcoat", new KhrMaterialsClearcoat
                {
                    ClearcoatFactor = matDef.ClearcoatFactor.HasValue
                        ? Clamp01(matDef.ClearcoatFactor.Value)
                        : clearcoat != null ? 1 : null,
                    ClearcoatTexture = clearcoat,
                    ClearcoatRoughnessFactor = matDef.ClearcoatRoughnessFactor.HasValue
                        ? Clamp01(matDef.ClearcoatRoughnessFactor.Value)
                        : clearcoatRoughness != null ? 1 : null,
                    ClearcoatRoughnessTexture = clearcoatRoughness,
                    ClearcoatNormalTexture = clearcoatNormal
                });
            }

            // Specular strength is read from alpha and specular color from RGB; a missing specular
            // factor is left out, so the extension's own default applies.
            var specular = AddScalarMaterialTexture(matDef.SpecularFactorTexture, "specular-factor", GltfTextureBaker.ScalarChannel.Alpha);
            var specularColor = AddColorMaterialTexture(matDef.SpecularColorTexture, "specular-color");
            if (matDef.SpecularFactor.HasValue || matDef.SpecularColorFactor.HasValue || specular != null || specularColor != null)
            {
                AddMaterialExtension(material, "KHR_materials_specular", new KhrMaterialsSpecular
                {
                    SpecularFactor = matDef.SpecularFactor.HasValue
                        ? Clamp01(matDef.SpecularFactor.Value)
                        : null,
                    SpecularTexture = specular,
                    SpecularColorFactor = matDef.SpecularColorFactor.HasValue
                        ? EncodedRgb(matDef.SpecularColorFactor.GetValueOrDefault()) : null,
                    SpecularColorTexture = specularColor
                });
            }

            // ClampIor keeps 0 as it is, raises other values below 1 to 1 and replaces non-finite
            // values with 1.5.
            if (matDef.IndexOfRefraction.HasValue)
            {
                AddMaterialExtension(material, "KHR_materials_ior", new KhrMaterialsIor
                {
                    Ior = ClampIor(matDef.IndexOfRefraction.Value)
                });
            }

            var transmission = AddScalarMaterialTexture(matDef.TransmissionTexture, "transmission", GltfTextureBaker.ScalarChannel.Red);
            if (matDef.TransmissionFactor.HasValue || transmission != null)
            {
                AddMaterialExtension(material, "KHR_materials_transmission", new KhrMaterialsTransmission
                {
                    TransmissionFactor = matDef.TransmissionFactor.HasValue
                        ? Clamp01(matDef.TransmissionFactor.Value)
                        : transmission != null ? 1 : null,
                    TransmissionTexture = transmission
                });
            }

            // Thickness is read from the green channel; a thickness texture without a factor gets
            // factor 1.
            var volumeThickness = AddScalarMaterialTexture(matDef.VolumeThicknessTexture, "volume-thickness", GltfTextureBaker.ScalarChannel.Green);
            if (matDef.VolumeThicknessFactor.HasValue || matDef.VolumeAttenuationDistance.HasValue ||
                matDef.VolumeAttenuationColor.HasValue || volumeThickness != null)
            {
                AddMaterialExtension(material, "KHR_materials_volume", new KhrMaterialsVolume
                {
                    ThicknessFactor = matDef.VolumeThicknessFactor.HasValue
                        ? NonNegative(matDef.VolumeThicknessFactor.Value)
                        : volumeThickness != null ? 1 : null,
                    ThicknessTexture = volumeThickness,
                    // Non-positive distances are omitted, which means no attenuation.
                    AttenuationDistance = matDef.VolumeAttenuationDistance.HasValue
                        ? PositiveOrNull(matDef.VolumeAttenuationDistance.Value) : null,
                    AttenuationColor = matDef.VolumeAttenuationColor.HasValue
                        ? EncodedRgb(matDef.VolumeAttenuationColor.GetValueOrDefault()) : null
                });
            }

            if (matDef.Dispersion.HasValue)
            {
                AddMaterialExtension(material, "KHR_materials_dispersion", new KhrMaterialsDispersion
                {
                    Dispersion = NonNegative(matDef.Dispersion.Value)
                });
            }

            var sheenColor = AddColorMaterialTexture(matDef.SheenColorTexture, "sheen-color");
            var sheenRoughness = AddScalarMaterialTexture(matDef.SheenRoughnessTexture, "sheen-roughness", GltfTextureBaker.ScalarChannel.Alpha);
            if (matDef.SheenColorFactor.HasValue || matDef.SheenRoughnessFactor.HasValue || sheenColor != null || sheenRoughness != null)
            {
                AddMaterialExtension(material, "KHR_materials_sheen", new KhrMaterialsSheen
                {
                    SheenColorFactor = matDef.SheenColorFactor.HasValue
                        ? EncodedRgb(matDef.SheenColorFactor.GetValueOrDefault())
                        // Let the consuming renderer colorize textured sheen by white instead of black.
                        : sheenColor != null ? new[] { 1.0, 1.0, 1.0 } : null,
                    SheenColorTexture = sheenColor,
                    SheenRoughnessFactor = matDef.SheenRoughnessFactor.HasValue
                        ? Clamp01(matDef.SheenRoughnessFactor.Value)
                        : sheenRoughness != null ? 1 : null,
                    SheenRoughnessTexture = sheenRoughness
                });
            }

            var iridescence = AddScalarMaterialTexture(matDef.IridescenceTexture, "iridescence", GltfTextureBaker.ScalarChannel.Red);
            var iridescenceThickness = AddScalarMaterialTexture(matDef.IridescenceThicknessTexture, "iridescence-thickness", GltfTextureBaker.ScalarChannel.Green);
            if (matDef.IridescenceFactor.HasValue || matDef.IridescenceIndexOfRefraction.HasValue ||
                matDef.IridescenceThicknessMinimum.HasValue || matDef.IridescenceThicknessMaximum.HasValue ||
                iridescence != null || iridescenceThickness != null)
            {
                // The defaults 100 and 400 are the extension's own thickness defaults; the maximum
                // is raised to at least the minimum, so minimum 300 with maximum 200 writes 300
                // for both. Each bound is written only if the definition set it.
                var thicknessMin = NonNegative(matDef.IridescenceThicknessMinimum ?? 100.0);
                var thicknessMax = Math.Max(thicknessMin, NonNegative(matDef.IridescenceThicknessMaximum ?? 400.0));
                AddMaterialExtension(material, "KHR_materials_iridescence", new KhrMaterialsIridescence
                {
                    IridescenceFactor = matDef.IridescenceFactor.HasValue
                        ? Clamp01(matDef.IridescenceFactor.Value)
                        : iridescence != null ? 1 : null,
                    IridescenceTexture = iridescence,
                    IridescenceIor = matDef.IridescenceIndexOfRefraction.HasValue
                        ? ClampIor(matDef.IridescenceIndexOfRefraction.Value)
                        : null,
                    IridescenceThicknessMinimum = matDef.IridescenceThicknessMinimum.HasValue
                        ? thicknessMin : null,
                    IridescenceThicknessMaximum = matDef.IridescenceThicknessMaximum.HasValue
                        ? thicknessMax : null,
                    IridescenceThicknessTexture = iridescenceThickness
                });
            }

            // Anisotropy maps carry direction and strength in several channels, so they pass
            // through unchanged instead of being reduced to one channel; a non-finite rotation is
            // omitted.
            var anisotropy = AddColorMaterialTexture(matDef.AnisotropyTexture, "anisotropy");
            if (matDef.AnisotropyStrength.HasValue || matDef.AnisotropyRotation.HasValue || anisotropy != null)
            {
                AddMaterialExtension(material, "KHR_materials_anisotropy", new KhrMaterialsAnisotropy
                {
                    AnisotropyStrength = matDef.AnisotropyStrength.HasValue
                        ? Clamp01(matDef.AnisotropyStrength.Value)
                        : anisotropy != null ? 1 : null,
                    AnisotropyRotation = matDef.AnisotropyRotation.HasValue && double.IsFinite(matDef.AnisotropyRotation.Value)
                        ? matDef.AnisotropyRotation.Value : null,
                    AnisotropyTexture = anisotropy
                });
            }

            // No texture is required for an unlit surface. The core factor/texture already represents albedo.
            if (matDef.Unlit)
            {
                // The extension object is empty; its presence alone marks the material as unlit.
                AddMaterialExtension(material, "KHR_materials_unlit", new KhrMaterialsUnlit());
            }
        }

        /// <summary>
        /// Bakes one channel of the source image into a scalar texture. The cache key is built from
        /// the channel and file name, so the same file read through the same channel is shared
        /// across extensions, while a different channel yields a separate image.
        /// </summary>
        private GltfTextureReference? AddScalarMaterialTexture(
            IwTextureMap? textureMap,
            string semantic,
            GltfTextureBaker.ScalarChannel channel)
        {
            if (!HasUsableFile(textureMap)) return null;

            var baked = GltfTextureBaker.BuildScalarTexture(textureMap!.FileName, channel);
            var cacheKey = $"scalar-{channel}|{textureMap.FileName}";
            var index = AddImageTexture(baked, cacheKey, textureMap, true);
            return ApplyTextureTransform(new GltfTextureReference { Index = index }, textureMap);
        }

        /// <summary>
        /// Loads the image unchanged; the semantic prefix in the cache key keeps a file used both
        /// as sheen color and as specular color as two separate image entries.
        /// </summary>
        private GltfTextureReference? AddColorMaterialTexture(
            IwTextureMap? textureMap,
            string semantic)
        {
            if (!HasUsableFile(textureMap)) return null;

            var baked = GltfTextureBaker.LoadPassthrough(textureMap!.FileName);
            var index = AddImageTexture(baked, $"{semantic}|{textureMap.FileName}", textureMap, false);
            return ApplyTextureTransform(new GltfTextureReference { Index = index }, textureMap);
        }

        /// <summary>
        /// Bakes the map without green-channel inversion and drops a non-finite scale.
        /// </summary>
        private GltfTextureReference? AddNormalMaterialTexture(
            IwTextureMap? textureMap,
            string semantic,
            double? scale)
        {
            if (!HasUsableFile(textureMap)) return null;

            var baked = GltfTextureBaker.BuildNormalMap(textureMap!.FileName, false);
            var index = AddImageTexture(baked, $"{semantic}|{textureMap.FileName}", textureMap, false);
            return ApplyTextureTransform(new GltfTextureReference { Index = index, Scale = FiniteOrNull(scale) }, textureMap);
        }

        /// <summary>
        /// Creates the extensions dictionary on first use; a second call with the same name
        /// replaces the payload, and the name is recorded once for extensionsUsed.
        /// </summary>
        private void AddMaterialExtension(GltfMaterial material, string name, object payload)
        {
            material.Extensions ??= new Dictionary<string, object>();
            material.Extensions[name] = payload;
            m_extensionsUsed.Add(name);
        }

        /// <summary>
        /// Non-finite input (NaN or infinity) maps to 0 rather than being clamped.
        /// </summary>
        private static double Clamp01(double value)
            => double.IsFinite(value) ? Math.Clamp(value, 0.0, 1.0) : 0.0;

        /// <summary>
        /// Factors in the material are treated as sRGB and stored linear, as glTF color factors
        /// require.
        /// </summary>
        private static double EncodeColorChannel(double value) => RenderColorSpace.SrgbToLinear(value);

        /// <summary>
        /// Negative values become 0, and non-finite values also become 0.
        /// </summary>
        private static double NonNegative(double value)
            => double.IsFinite(value) ? Math.Max(0.0, value) : 0.0;

        /// <summary>
        /// Returns null for zero, negative or non-finite input, so the field is omitted.
        /// </summary>
        private static double? PositiveOrNull(double value)
            => double.IsFinite(value) && value > 0 ? value : null;

        private static double? FiniteOrNull(double? value)
            => value.HasValue && double.IsFinite(value.Value) ? value : null;

        /// <summary>
        /// Example: NaN gives 1.5, 0 stays 0, 0.8 becomes 1.0 and 1.33 is kept.
        /// </summary>
        private static double ClampIor(double value)
            => !double.IsFinite(value) ? 1.5 : value == 0 ? 0.0 : Math.Max(1.0, value);

        /// <summary>
        /// Linearizes each channel separately; no clamping is applied.
        /// </summary>
        private static double[] EncodedRgb(IwVector3d value)
            => new[] { EncodeColorChannel(value.x), EncodeColorChannel(value.y), EncodeColorChannel(value.z) };

        /// <summary>
        /// Attaches a KHR_texture_transform only when the offset, scale or z rotation differ from
        /// the identity values 0, 1 and 0; otherwise the reference is returned untouched and the
        /// extension is not registered. Values are copied as they are, with no unit or sign
        /// conversion.
        /// </summary>
        private GltfTextureReference ApplyTextureTransform(
            GltfTextureReference reference,
            IwTextureMap textureMap)
        {
            var hasOrigin = textureMap.origin.HasValue &&
                (textureMap.origin.Value.x != 0 || textureMap.origin.Value.y != 0);
            var hasScale = textureMap.scale.HasValue &&
                (textureMap.scale.Value.x != 1 || textureMap.scale.Value.y != 1);
            var hasRotation = textureMap.rotation.HasValue && textureMap.rotation.Value.z != 0;

            if (!hasOrigin && !hasScale && !hasRotation)
            {
                return reference;
            }

            var transform = new KhrTextureTransform();

            if (hasOrigin)
            {
                transform.Offset = new[] { textureMap.origin!.Value.x, textureMap.origin.Value.y };
            }

            if (hasScale)
            {
                transform.Scale = new[] { textureMap.scale!.Value.x, textureMap.scale.Value.y };
            }

            if (hasRotation)
            {
                transform.Rotation = textureMap.rotation!.Value.z;
            }

            reference.Extensions = new Dictionary<string, object>
            {
                ["KHR_texture_transform"] = transform
            };
            m_extensionsUsed.Add("KHR_texture_transform");

            return reference;
        }

        /// <summary>
        /// A map counts as usable only if its file exists on disk at the moment of the check;
        /// whitespace-only names count as missing.
        /// </summary>
        private static bool HasUsableFile(IwTextureMap? map)
        {
            return map != null &&
                   !string.IsNullOrWhiteSpace(map.FileName) &&
                   File.Exists(map.FileName);
        }

        /// <summary>
        /// Embeds in-RAM image bytes into the binary buffer and returns a new texture index, reusing a textureMap with the
        /// same sampler+cache key so textureMaps sharing both the image and the clamp/repeat rule collapse
        /// onto one texture while ones differing only in wrap mode stay independent.
        /// </summary>
        private int AddImageTexture(GltfTextureBaker.BakedImage baked, string imageCacheKey, IwTextureMap? textureMap, bool isGeneratedImage)
        {
            // Two levels of reuse: the image key decides whether bytes are written again, and the
            // texture key adds the clamp flag. For example, one diffuse file used once clamped and
            // once repeating produces one image and two textures pointing at different samplers.
            var clamp = textureMap?.clamp ?? false;
            var textureCacheKey = $"{imageCacheKey}|clamp={clamp}";
            if (m_textureCache.TryGetValue(textureCacheKey, out var existingTextureIndex))
            {
                return existingTextureIndex;
            }

            if (!m_imageCache.TryGetValue(imageCacheKey, out var imageIndex))
            {
                imageIndex = m_document.Images.Count;
                // GLB embeds the image bytes in the shared binary buffer through a buffer view
                // with no target, since image data is neither vertex nor index data; other formats
                // write the image through the external writer and store its relative path as the
                // uri.
                if (m_format == GltfExportFormat.BinaryGlb)
                {
                    var imageOffset = m_binaryWriter.Append(baked.Bytes);
                    var bufferViewIndex = m_document.BufferViews.Count;
                    m_document.BufferViews.Add(new GltfBufferView
                    {
                        Buffer = 0,
                        ByteOffset = imageOffset,
                        ByteLength = baked.Bytes.Length,
                    });

                    m_document.Images.Add(new GltfImage
                    {
                        MimeType = baked.MimeType,
                        BufferView = bufferViewIndex
                    });
                }
                else
                {
                    var relativePath = m_externalImageWriter!.WriteImage(baked, imageCacheKey, textureMap, isGeneratedImage);
                    m_document.Images.Add(new GltfImage { MimeType = baked.MimeType, Uri = relativePath });
                }
                // The image index is cached before the texture is added, so a later call with the
                // same image key but another clamp flag reuses the image.
                m_imageCache[imageCacheKey] = imageIndex;
            }

            var textureIndex = m_document.Textures.Count;
            m_document.Textures.Add(new GltfTexture
            {
                Source = imageIndex,
                Sampler = GetOrAddSampler(clamp)
            });
            m_textureCache[textureCacheKey] = textureIndex;
            return textureIndex;
        }

        /// <summary>Returns (and lazily emits) one glTF sampler per wrap mode — clamp-to-edge or repeat.</summary>
        private int GetOrAddSampler(bool clamp)
        {
            // Wrap S and T are always set to the same mode.
            if (m_samplerCache.TryGetValue(clamp, out var existingSamplerIndex))
            {
                return existingSamplerIndex;
            }

            var samplerIndex = m_document.Samplers.Count;
            var wrap = clamp ? WrapClampToEdge : WrapRepeat;
            m_document.Samplers.Add(new GltfSampler { WrapS = wrap, WrapT = wrap });
            m_samplerCache[clamp] = samplerIndex;
            return samplerIndex;
        }

        /// <summary>
        /// glTF requires min and max on POSITION accessors; they are taken over the final,
        /// converted positions. BuildPrimitive never calls this with an empty array, so the initial
        /// extreme values are always replaced.
        /// </summary>
        private int AddPositionsAccessor(IwVector3f[] positions)
        {
            var min = new double[] { double.MaxValue, double.MaxValue, double.MaxValue };
            var max = new double[] { double.MinValue, double.MinValue, double.MinValue };

            foreach (var v in positions)
            {
                if (v.x < min[0]) min[0] = v.x;
                if (v.y < min[1]) min[1] = v.y;
                if (v.z < min[2]) min[2] = v.z;
                if (v.x > max[0]) max[0] = v.x;
                if (v.y > max[1]) max[1] = v.y;
                if (v.z > max[2]) max[2] = v.z;
            }

            // Reinterprets the vector array as raw bytes; this relies on IwVector3f being laid out
            // as three consecutive floats so the data matches a VEC3 float accessor.
            var floatBytes = MemoryMarshal.AsBytes(positions.AsSpan()).ToArray();

            return AddAccessor(
                floatBytes,
                positions.Length,
                "VEC3",
                ComponentTypeFloat,
                min,
                max,
                TargetArrayBuffer);
        }

        /// <summary>
        /// Used for normals; no min or max is written.
        /// </summary>
        private int AddVec3Accessor(IwVector3f[] values)
        {
            var bytes = MemoryMarshal.AsBytes(values.AsSpan()).ToArray();
            return AddAccessor(bytes, values.Length, "VEC3",
                ComponentTypeFloat, null, null, TargetArrayBuffer);
        }

        /// <summary>
        /// Used for UVs, relying on IwVector2f being laid out as two consecutive floats to match
        /// the VEC2 float accessor.
        /// </summary>
        private int AddVec2Accessor(IwVector2f[] values)
        {
            var bytes = MemoryMarshal.AsBytes(values.AsSpan()).ToArray();
            return AddAccessor(bytes, values.Length, "VEC2",
                ComponentTypeFloat, null, null, TargetArrayBuffer);
        }

        /// <summary>
        /// Flattens the per-vertex arrays in x, y, z, w order; each inner array must hold at least
        /// four values.
        /// </summary>
        private int AddVec4Accessor(float[][] values)
        {
            var flattened = new float[values.Length * 4];
            for (var i = 0; i < values.Length; i++)
            {
                flattened[i * 4] = values[i][0];
                flattened[i * 4 + 1] = values[i][1];
                flattened[i * 4 + 2] = values[i][2];
                flattened[i * 4 + 3] = values[i][3];
            }
            var bytes = MemoryMarshal.AsBytes(flattened.AsSpan()).ToArray();
            return AddAccessor(bytes, values.Length, "VEC4",
                ComponentTypeFloat, null, null, TargetArrayBuffer);
        }

        /// <summary>
        /// Indices are always stored as 32-bit unsigned integers, whatever the vertex count, so no
        /// smaller component type is ever chosen.
        /// </summary>
        private int AddIndexAccessor(int[] indices)
        {
            var uints = new uint[indices.Length];
            for (int i = 0; i < indices.Length; i++)
            {
                uints[i] = (uint)indices[i];
            }

            var bytes = MemoryMarshal.AsBytes(uints.AsSpan()).ToArray();

            return AddAccessor(
                bytes,
                indices.Length,
                "SCALAR",
                ComponentTypeUnsignedInt,
                null,
                null,
                TargetElementArrayBuffer);
        }

        /// <summary>
        /// Each accessor gets its own buffer view, starting at the offset returned by Append and
        /// covering exactly rawBytes. Count is the number of elements, not bytes: 100 positions
        /// give count 100 and 1200 bytes.
        /// </summary>
        private int AddAccessor(
            byte[] rawBytes,
            int elementCount,
            string type,
            int componentType,
            double[] min,
            double[] max,
            int target)
        {
            var byteOffset = m_binaryWriter.Append(rawBytes);
            var bufferViewIndex = m_document.BufferViews.Count;

            m_document.BufferViews.Add(new GltfBufferView
            {
                Buffer = 0,
                ByteOffset = byteOffset,
                ByteLength = rawBytes.Length,
                Target = target
            });

            var accessorIndex = m_document.Accessors.Count;

            m_document.Accessors.Add(new GltfAccessor
            {
                BufferView = bufferViewIndex,
                ComponentType = componentType,
                Count = elementCount,
                Type = type,
                Min = min,
                Max = max
            });

            return accessorIndex;
        }

        /// <summary>
        /// Converts empty collections to null so empty arrays are omitted from JSON serialization,
        /// keeping exported files clean when optional sections are unused.
        /// </summary>
        private void NullifyEmptyCollections()
        {
            // Buffers reaches this point either holding its one entry or already set to null by
            // Export, so this call never removes it by itself.
            m_document.Nodes = NullIfEmpty(m_document.Nodes);
            m_document.Meshes = NullIfEmpty(m_document.Meshes);
            m_document.Materials = NullIfEmpty(m_document.Materials);
            m_document.Textures = NullIfEmpty(m_document.Textures);
            m_document.Images = NullIfEmpty(m_document.Images);
            m_document.Samplers = NullIfEmpty(m_document.Samplers);
            m_document.Accessors = NullIfEmpty(m_document.Accessors);
            m_document.BufferViews = NullIfEmpty(m_document.BufferViews);
            m_document.Buffers = NullIfEmpty(m_document.Buffers);
            m_document.ExtensionsUsed = NullIfEmpty(m_document.ExtensionsUsed);
        }

        /// <summary>
        /// Also accepts null, as ExtensionsUsed is when no extension was used.
        /// </summary>
        private static List<T> NullIfEmpty<T>(List<T> list) => (list == null || list.Count == 0) ? null : list;
    }
}
