/*
 * Writes glTF output for either the visible scene objects or a caller-supplied set. It builds a
 * GlbExportSession with the chosen format, material mode and primitive settings, then calls Export
 * on it. The zip format first exports a .gltf package into a unique temporary folder, then zips
 * that folder and copies the zip to the target path. The nested baker moves mesh vertices along
 * their normals using a height image, then rebuilds the normals from the moved triangles. Height
 * images are cached by full path in a static dictionary that all calls share until ClearCache.
 */
using Teltazo.SolidsSharp.Core;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Teltazo.VPGATopLevelObjects;

public static class GlbExporter
{
    /// <summary>
    /// Shorthand for ExportVisibleGeometry with binary GLB output and standard materials.
    /// </summary>
    public static void ExportVisibleGeometryToGlb(string filePath)
    {
        ExportVisibleGeometry(filePath, GltfExportFormat.BinaryGlb);
    }

    public static void ExportVisibleGeometry(
        string filePath,
        GltfExportFormat format,
        GltfMaterialCompatibility materialCompatibility = GltfMaterialCompatibility.Standard)
    {
        // Passes false to the tree query, whereas the render export passes true.
        var geometries = Global.OpenContext.GraphicObjContainer.GetVisibleGeomObjectsInTree(false);
        ExportGeometry(filePath, geometries, format, materialCompatibility);
    }

    /// <summary>
    /// Always writes binary GLB with the BlenderVisible material mode. A tube or sphere radius is
    /// passed as 0 when its render option is off.
    /// </summary>
    public static void ExportVisibleGeometryForRender(string filePath, BlenderRenderSettings settings)
    {
        // The session constructor arguments and PrimitiveSettings both come from this validated
        // copy rather than from the raw settings.
        var validated = settings.ValidatedCopy();
        var session = new GlbExportSession(
            Path.GetFullPath(filePath),
            GltfExportFormat.BinaryGlb,
            GltfMaterialCompatibility.BlenderVisible,
            Global.OpenContext.GraphicObjContainer.GetVisibleGeomObjectsInTree(true),
            validated.RenderLinesAsTubes ? validated.LineTubeRadius : 0,
            validated.RenderVerticesAsSpheres ? validated.VertexSphereRadius : 0,
            validated.LineAppearance,
            validated.VertexAppearance)
        {
            PrimitiveSettings = validated
        };
        session.Export();
    }

    public static void ExportGeometry(
        string filePath,
        IEnumerable<AbsGeometricObject> objects,
        GltfExportFormat format,
        GltfMaterialCompatibility materialCompatibility = GltfMaterialCompatibility.Standard)
    {
        // Blank or null paths and a null object sequence are rejected before any file or temporary
        // folder is touched.
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        ArgumentNullException.ThrowIfNull(objects);

        // Resolved once here, so the zip branch and the session both receive the same absolute
        // path.
        filePath = Path.GetFullPath(filePath);
        // Zip output is handled before the format check because it runs a package export and then
        // archives it.
        if (format == GltfExportFormat.PortableGltfZip)
        {
            ExportPortableGltfZip(filePath, objects, materialCompatibility);
            return;
        }

        // Any other enum value, including an undefined cast, throws instead of reaching a session.
        if (format != GltfExportFormat.BinaryGlb && format != GltfExportFormat.PortableGltfPackage)
        {
            throw new ArgumentOutOfRangeException(nameof(format));
        }

        if (materialCompatibility != GltfMaterialCompatibility.Standard
            && materialCompatibility != GltfMaterialCompatibility.BlenderVisible)
        {
            throw new ArgumentOutOfRangeException(nameof(materialCompatibility));
        }

        // Radii of 0 and null appearances are passed here; only the render export supplies real
        // values.
        var session = new GlbExportSession(filePath, format, materialCompatibility, objects, 0, 0, null, null);
        session.Export();
    }

    private static void ExportPortableGltfZip(
        string zipFilePath,
        IEnumerable<AbsGeometricObject> objects,
        GltfMaterialCompatibility materialCompatibility)
    {
        // A path such as "out/.zip" has an empty stem, so the package would otherwise get a
        // nameless file and folder.
        var fileStem = Path.GetFileNameWithoutExtension(zipFilePath);
        if (string.IsNullOrWhiteSpace(fileStem))
        {
            fileStem = "scene";
        }

        // A GUID in "N" format (32 hex digits) gives each export its own folder, so concurrent
        // exports and leftovers from earlier runs cannot collide.
        var tempRoot = Path.Combine(
            Path.GetTempPath(),
            "PowerSurfacingStudio",
            "GltfExports",
            Guid.NewGuid().ToString("N"));
        var packageDirectory = Path.Combine(tempRoot, fileStem);

        try
        {
            Directory.CreateDirectory(packageDirectory);

            var packagePath = Path.Combine(packageDirectory, fileStem + ".gltf");
            var session = new GlbExportSession(
                packagePath,
                GltfExportFormat.PortableGltfPackage,
                materialCompatibility,
                objects,
                0,
                0,
                null,
                null);
            session.Export();

            // The zip is created in tempRoot, outside packageDirectory, so the archive is not
            // written into the folder it is compressing.
            var temporaryZipPath = Path.Combine(tempRoot, fileStem + ".zip");
            // With includeBaseDirectory false, the package folder's contents sit at the root of
            // the archive instead of under a stem-named folder.
            System.IO.Compression.ZipFile.CreateFromDirectory(
                packageDirectory,
                temporaryZipPath,
                System.IO.Compression.CompressionLevel.Optimal,
                includeBaseDirectory: false);

            // The target is only touched after the zip is complete; overwrite replaces any
            // existing file at that path.
            File.Copy(temporaryZipPath, zipFilePath, overwrite: true);
        }
        finally
        {
            // Runs even when the export or zipping throws, removing the package, the temporary zip
            // and the GUID folder together.
            if (Directory.Exists(tempRoot))
            {
                Directory.Delete(tempRoot, recursive: true);
            }
        }
    }

    /// <summary>
    /// Displaces vertex positions by a height image and recomputes normals. It is stateless apart
    /// from the shared height-image cache.
    /// </summary>
    public static class GltfGeometryBaker
    {
        private const double DefaultDisplacementDistance = 5.0;
        /// <summary>
        /// Keyed by full path, ignoring case. Images that load with no pixels are cached too, so a
        /// failed image is not reloaded until ClearCache runs.
        /// </summary>
        private static readonly Dictionary<string, HeightSource> s_heightSources =
            new(StringComparer.OrdinalIgnoreCase);
        public static void ClearCache() => s_heightSources.Clear();

        /// <summary>
        /// Uses the map's bm value when it is present and finite; otherwise it returns 5.0.
        /// </summary>
        public static double GetEffectiveScale(IwTextureMap? displacementMap)
        {
            var value = displacementMap?.bm;
            if (!value.HasValue || double.IsNaN(value.Value) || double.IsInfinity(value.Value))
            {
                return DefaultDisplacementDistance;
            }

            return value.Value;
        }
        /// <summary>
        /// Fallback chain: the material's DisplacementDistance, else the displacement texture's bm,
        /// else 5.0.
        /// </summary>
        public static double GetEffectiveDistance(IwMaterialDefinition? materialDefinition)
        {
            var value = materialDefinition?.DisplacementDistance;
            if (!value.HasValue || double.IsNaN(value.Value) || double.IsInfinity(value.Value))
            {
                return GetEffectiveScale(materialDefinition?.DisplacementTexture);
            }
            return value.Value;
        }

        /// <summary>
        /// Texture-only overload: the distance comes from the map itself via GetEffectiveScale.
        /// </summary>
        public static bool TryApplyDisplacement(
            IwVector3f[] positions,
            IwVector3f[] normals,
            IwVector2f[] uvs,
            int[] indices,
            IwTextureMap? displacementMap,
            double metersPerUnit,
            out IwVector3f[] displacedPositions,
            out IwVector3f[] displacedNormals)
            => TryApplyDisplacementCore(
                positions,
                normals,
                uvs,
                indices,
                displacementMap,
                GetEffectiveScale(displacementMap),
                metersPerUnit,
                out displacedPositions,
                out displacedNormals);

        /// <summary>
        /// Material overload: the texture comes from the material, and the distance follows the
        /// GetEffectiveDistance chain.
        /// </summary>
        public static bool TryApplyDisplacement(
            IwVector3f[] positions,
            IwVector3f[] normals,
            IwVector2f[] uvs,
            int[] indices,
            IwMaterialDefinition? materialDefinition,
            double metersPerUnit,
            out IwVector3f[] displacedPositions,
            out IwVector3f[] displacedNormals)
            => TryApplyDisplacementCore(
                positions,
                normals,
                uvs,
                indices,
                materialDefinition?.DisplacementTexture,
                GetEffectiveDistance(materialDefinition),
                metersPerUnit,
                out displacedPositions,
                out displacedNormals);

        private static bool TryApplyDisplacementCore(
            IwVector3f[] positions,
            IwVector3f[] normals,
            IwVector2f[] uvs,
            int[] indices,
            IwTextureMap? displacementMap,
            double displacementDistance,
            double metersPerUnit,
            out IwVector3f[] displacedPositions,
            out IwVector3f[] displacedNormals)
        {
            ArgumentNullException.ThrowIfNull(positions);
            ArgumentNullException.ThrowIfNull(normals);
            ArgumentNullException.ThrowIfNull(uvs);
            ArgumentNullException.ThrowIfNull(indices);
            // Positions, normals and UVs are parallel per-vertex arrays; a length mismatch would
            // misalign the samples in the loop below.
            if (positions.Length != normals.Length || positions.Length != uvs.Length)
            {
                throw new ArgumentException("Positions, normals, and UVs must have equal vertex counts.");
            }
            if (indices.Length % 3 != 0)
            {
                throw new ArgumentException("Indices must describe a triangle list.", nameof(indices));
            }
            // The clones are made before any early return, so the out arrays are always
            // independent copies, even when false is returned.
            displacedPositions = (IwVector3f[])positions.Clone();
            displacedNormals = (IwVector3f[])normals.Clone();

            // A missing map, a blank name or a missing file returns false and leaves the copies
            // unmoved.
            if (displacementMap is null
                || string.IsNullOrWhiteSpace(displacementMap.FileName)
                || !File.Exists(displacementMap.FileName))
            {
                return false;
            }

            var source = GetOrLoadHeightSource(displacementMap.FileName);
            if (source.IsEmpty)
            {
                return false;
            }

            // Example: a distance of 5 with metersPerUnit 0.01 gives a total of 0.05 in output
            // units.
            var totalDisplacement = (float)(displacementDistance * metersPerUnit);
            for (var index = 0; index < displacedPositions.Length; index++)
            {
                var height = source.Sample(displacementMap, uvs[index]);
                // A height of 0.5 leaves the vertex in place. A height of 1 pushes it outward by
                // half the total and 0 pulls it inward by half. For example, height 0.75 with a
                // total of 0.05 gives an offset of 0.0125 along the normal.
                var signedOffset = (height - 0.5f) * totalDisplacement;
                var position = displacedPositions[index];
                var normal = normals[index];
                displacedPositions[index] = new IwVector3f(
                    position.x + normal.x * signedOffset,
                    position.y + normal.y * signedOffset,
                    position.z + normal.z * signedOffset);
            }

            // Normals are rebuilt from the moved triangles, and each vertex's original normal
            // serves as its fallback.
            displacedNormals = RecalculateNormals(displacedPositions, normals, indices);
            return true;
        }

        /// <summary>
        /// Sums each triangle's unnormalized cross product onto its three vertices. The cross
        /// product's length is twice the triangle's area, so larger faces weigh more. Winding order
        /// sets the direction, and vertices in no triangle fall back.
        /// </summary>
        public static IwVector3f[] RecalculateNormals(
            IwVector3f[] positions,
            IwVector3f[] fallbackNormals,
            int[] indices)
        {
            ArgumentNullException.ThrowIfNull(positions);
            ArgumentNullException.ThrowIfNull(fallbackNormals);
            ArgumentNullException.ThrowIfNull(indices);
            if (fallbackNormals.Length != positions.Length)
            {
                throw new ArgumentException("Fallback normals must have the same count as positions.", nameof(fallbackNormals));
            }
            if (indices.Length % 3 != 0)
            {
                throw new ArgumentException("Indices must describe a triangle list.", nameof(indices));
            }

            var accumulated = new IwVector3f[positions.Length];
            for (var index = 0; index < indices.Length; index += 3)
            {
                var i0 = indices[index];
                var i1 = indices[index + 1];
                var i2 = indices[index + 2];
                // Every index is checked before use, so a bad triangle throws a descriptive
                // exception rather than an index error partway through the sum.
                if (i0 < 0 || i0 >= positions.Length
                    || i1 < 0 || i1 >= positions.Length
                    || i2 < 0 || i2 >= positions.Length)
                {
                    throw new ArgumentOutOfRangeException(nameof(indices), "Triangle index is outside the position array.");
                }

                var p0 = positions[i0];
                var p1 = positions[i1];
                var p2 = positions[i2];
                var edgeA = new IwVector3f(p1.x - p0.x, p1.y - p0.y, p1.z - p0.z);
                var edgeB = new IwVector3f(p2.x - p0.x, p2.y - p0.y, p2.z - p0.z);
                var cross = new IwVector3f(
                    edgeA.y * edgeB.z - edgeA.z * edgeB.y,
                    edgeA.z * edgeB.x - edgeA.x * edgeB.z,
                    edgeA.x * edgeB.y - edgeA.y * edgeB.x);

                accumulated[i0] += cross;
                accumulated[i1] += cross;
                accumulated[i2] += cross;
            }

            var normals = new IwVector3f[positions.Length];
            for (var index = 0; index < normals.Length; index++)
            {
                normals[index] = NormalizeOrFallback(accumulated[index], fallbackNormals[index]);
            }

            return normals;
        }

        /// <summary>
        /// The path is normalized before lookup, so relative and absolute spellings of one file
        /// share a single cache entry.
        /// </summary>
        private static HeightSource GetOrLoadHeightSource(string filePath)
        {
            var fullPath = Path.GetFullPath(filePath);
            if (s_heightSources.TryGetValue(fullPath, out var cached))
            {
                return cached;
            }

            // Exceptions from loading propagate and are not cached; only successfully constructed
            // sources are stored.
            var source = HeightSource.FromFile(fullPath);
            s_heightSources[fullPath] = source;
            return source;
        }

        /// <summary>
        /// Treats a squared length at or below 1e-12 (a length of 1e-6) as zero. It then tries the
        /// fallback, and if that is also near zero it returns +Y.
        /// </summary>
        private static IwVector3f NormalizeOrFallback(IwVector3f vector, IwVector3f fallback)
        {
            var lengthSquared = vector.x * vector.x + vector.y * vector.y + vector.z * vector.z;
            if (lengthSquared <= 0.000000000001f)
            {
                vector = fallback;
                lengthSquared = vector.x * vector.x + vector.y * vector.y + vector.z * vector.z;
            }
            if (lengthSquared <= 0.000000000001f)
            {
                return new IwVector3f(0, 1, 0);
            }

            var inverseLength = 1f / MathF.Sqrt(lengthSquared);
            return new IwVector3f(
                vector.x * inverseLength,
                vector.y * inverseLength,
                vector.z * inverseLength);
        }

        /// <summary>
        /// Wraps a BGRA byte buffer whose rows are m_stride bytes apart, with four bytes per pixel.
        /// </summary>
        private readonly struct HeightSource
        {
            private readonly byte[] m_pixels;
            private readonly int m_stride;

            private HeightSource(byte[] pixels, int stride, int width, int height)
            {
                m_pixels = pixels;
                m_stride = stride;
                Width = width;
                Height = height;
            }

            public int Width { get; }
            public int Height { get; }
            /// <summary>
            /// A source with no buffer or a zero dimension is rejected by the caller before Sample
            /// runs.
            /// </summary>
            public bool IsEmpty => m_pixels == null || Width == 0 || Height == 0;

            public static HeightSource FromFile(string path)
            {
                var image = BgraImage.Load(path);
                return new HeightSource(image.Pixels, image.Stride, image.Width, image.Height);
            }

            /// <summary>
            /// Applies the map's scale, rotation and origin, then wraps or clamps the coordinates
            /// into [0,1], then interpolates bilinearly between the four nearest pixels.
            /// </summary>
            public float Sample(IwTextureMap? textureMap, IwVector2f uv)
            {
                var transformed = ApplyTextureTransform(textureMap, uv);
                var u = transformed.U;
                var v = transformed.V;
                u = NormalizeTextureCoordinate(u, textureMap?.clamp == true);
                v = NormalizeTextureCoordinate(v, textureMap?.clamp == true);

                // Example: u = 0.3 with Width 11 gives px 3.0, so x0 is 3, x1 is 4 and tx is 0. At
                // u = 1, px equals Width - 1, and Math.Min keeps x1 inside the image.
                var px = (float)(u * (Width - 1));
                var py = (float)(v * (Height - 1));
                var x0 = (int)MathF.Floor(px);
                var y0 = (int)MathF.Floor(py);
                var x1 = Math.Min(x0 + 1, Width - 1);
                var y1 = Math.Min(y0 + 1, Height - 1);
                var tx = px - x0;
                var ty = py - y0;

                var c00 = SampleScalar(textureMap, x0, y0);
                var c10 = SampleScalar(textureMap, x1, y0);
                var c01 = SampleScalar(textureMap, x0, y1);
                var c11 = SampleScalar(textureMap, x1, y1);
                var top = c00 * (1f - tx) + c10 * tx;
                var bottom = c01 * (1f - tx) + c11 * tx;
                return Math.Clamp(top * (1f - ty) + bottom * ty, 0f, 1f);
            }

            private float SampleScalar(IwTextureMap? textureMap, int x, int y)
            {
                // Bytes are read at offsets 0, 1, 2 and 3 as blue, green, red and alpha.
                var index = y * m_stride + x * 4;
                var b = m_pixels[index] / 255f;
                var g = m_pixels[index + 1] / 255f;
                var r = m_pixels[index + 2] / 255f;
                var a = m_pixels[index + 3] / 255f;
                // The channel letter is case-insensitive, and 'm' selects alpha. Any other letter,
                // or no channel at all, averages red, green and blue.
                var value = textureMap?.imfchan is { } channel
                    ? char.ToLowerInvariant(channel) switch
                    {
                        'r' => r,
                        'g' => g,
                        'b' => b,
                        'm' => a,
                        _ => (r + g + b) / 3f
                    }
                    : (r + g + b) / 3f;

                // Linear remap of the form value = x + y·value. For example, x 0.2 and y 0.5 turn
                // 0.6 into 0.5.
                if (textureMap?.mm is { } remap)
                {
                    value = (float)(remap.x + remap.y * value);
                }

                // Clamped per pixel so that a remap cannot push any corner sample out of [0,1]
                // before interpolation.
                return Math.Clamp(value, 0f, 1f);
            }

            /// <summary>
            /// Scales the UVs, rotates them by rotation.z radians about the UV origin, then offsets
            /// them by origin. For example, a rotation of π/2 maps (1, 0) to (0, 1) before the
            /// offset.
            /// </summary>
            private static (double U, double V) ApplyTextureTransform(
                IwTextureMap? textureMap,
                IwVector2f uv)
            {
                var scaleU = textureMap?.scale?.x ?? 1.0;
                var scaleV = textureMap?.scale?.y ?? 1.0;
                var rotationRadians = textureMap?.rotation?.z ?? 0.0;
                var xScaled = uv.x * scaleU;
                var yScaled = uv.y * scaleV;
                var cos = Math.Cos(rotationRadians);
                var sin = Math.Sin(rotationRadians);
                var originU = textureMap?.origin?.x ?? 0.0;
                var originV = textureMap?.origin?.y ?? 0.0;
                return (
                    cos * xScaled - sin * yScaled + originU,
                    sin * xScaled + cos * yScaled + originV);
            }

            /// <summary>
            /// Clamp mode pins values to [0,1]. Otherwise the fractional part is kept, so 1.25
            /// wraps to 0.25 and -0.25 wraps to 0.75.
            /// </summary>
            private static double NormalizeTextureCoordinate(double value, bool clamp)
            {
                if (clamp)
                {
                    return Math.Clamp(value, 0.0, 1.0);
                }

                value -= Math.Floor(value);
                return value < 0.0 ? value + 1.0 : value;
            }
        }
    }
}
