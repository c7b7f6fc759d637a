/*
 * Turns visible line caches into solid triangle meshes, with one tube per line segment, so that
 * edges, sketch curves, sections and cross-hatching render as geometry with real thickness.
 * CreateWithOptions reads the cache's vertex pairs, moves them to world space and filters them
 * through the optional context. It then sizes each tube and appends either a 74-vertex tapered
 * capsule or, for very large inputs, a cheaper faceted tube into shared position, normal, uv and
 * index arrays. The result is a TubeMesh that carries either one authored material or per-material
 * index ranges.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.VPGATopLevelObjects
{
    /// <summary>
    /// Builds disposable tube meshes from visible line caches such as edges, sketch geometry,
    /// sections and cross-hatching.
    /// </summary>
    internal static class RenderLineTubes
    {
        /// <summary>
        /// Upper bound on the vertices generated for one cache, which is used to pick the
        /// tessellation density and to reject oversized inputs.
        /// </summary>
        private const int MaximumTubeVertices = 2_000_000;
        private const int CapsuleSides = 12;
        /// <summary>
        /// One pole vertex at each end plus six rings of 12 vertices: 2 + 6 * 12 = 74 vertices per
        /// capsule.
        /// </summary>
        private const int CapsuleVertexCount = 2 + 6 * CapsuleSides;
        private const int MinimumDenseTubeSides = 3;
        private const int MaximumDenseTubeSides = 6;
        /// <summary>
        /// The two cap-centre vertices added by AppendTaperedTube on top of its two rings, so a
        /// dense tube has 2 * sides + 2 vertices.
        /// </summary>
        private const int DenseTubeVertexOverhead = 2;

        /// <summary>
        /// Returns the authored material owned by a generated line tube, or null for ordinary
        /// cache meshes.
        /// </summary>
        public static IwMaterialDefinition GetMaterial(ShadedGraphicsCacheMesh mesh)
        {
            // Also null for tubes built with per-material index ranges, because that constructor
            // never sets Material.
            return (mesh as TubeMesh)?.Material;
        }

        /// <summary>
        /// Shaded face mesh that owns the material created from an appearance and disposes it
        /// together with the mesh.
        /// </summary>
        private sealed class TubeMesh : ShadedGraphicsCacheMesh
        {
            public IwMaterialDefinition Material { get; }

            public TubeMesh(
                IwTArray<int> indices,
                IwTArray<IwVector3f> positions,
                IwTArray<IwVector3f> normals,
                IwTArray<IwVector3f> uv,
                IwColor color,
                RenderPrimitiveAppearance appearance,
                double opacity) : base(indices, positions, normals, uv, appearance.ResolveColor(color), GraphicsCacheObjType.Faces, true)
            {
                // The material starts fully opaque; opacity below 1 rewrites only the alpha of its
                // base colour and switches it to blended alpha, while opacity of 1 or more leaves
                // it opaque.
                Material = appearance.CreateMaterial(color);
                if (opacity < 1)
                {
                    IwVector4d baseColor = Material.BaseColorFactor.Value;
                    Material.BaseColorFactor = new IwVector4d(baseColor.x, baseColor.y, baseColor.z, opacity);
                    Material.AlphaMode = IwGltfAlphaMode.Blend;
                }
            }

            public TubeMesh(
                IwTArray<int> indices,
                IwTArray<IwVector3f> positions,
                IwTArray<IwVector3f> normals,
                IwTArray<IwVector3f> uv,
                IwColor color,
                IwTArray<int> materialStartIndices,
                IwTArray<IwMaterialInstance> materials,
                double opacity) : base(materials, materialStartIndices, indices, positions, normals, uv, color, GraphicsCacheObjType.Faces, true)
            {
                // The material-split path has no owned material, so opacity is applied to the
                // whole object instead, clamped to the range 0 to 1.
                Mesh.SetObjectOpacity((float)Math.Clamp(opacity, 0, 1));
            }

            protected override void Dispose(bool disposing)
            {
                base.Dispose(disposing);
                if (disposing)
                {
                    // Material is null for material-split tubes, hence the null-conditional call.
                    Material?.Dispose();
                }
            }
        }

        internal static bool IsSketchCurveType(GraphicsCacheObjType type)
        {
            return type is GraphicsCacheObjType.SketchEdges or GraphicsCacheObjType.SketchEdges
                or GraphicsCacheObjType.SketchEdges or GraphicsCacheObjType.SketchEdges;
        }
        internal static bool IsLineType(GraphicsCacheObjType type) =>
            type is GraphicsCacheObjType.Edges or GraphicsCacheObjType.SketchEdges
            or GraphicsCacheObjType.SketchConstraints or GraphicsCacheObjType.SketchDimensions
            or GraphicsCacheObjType.SketchPrimitives
            or GraphicsCacheObjType.ColoredEdges or GraphicsCacheObjType.Section
            or GraphicsCacheObjType.CrossHatch or GraphicsCacheObjType.OpenMeshEdges
            or GraphicsCacheObjType.StrokesOnMesh or GraphicsCacheObjType.MeshSurfacesEdges;

        public static ShadedGraphicsCacheMesh Create(AbsGraphicsCacheMesh cache, double radius) =>
            CreateForRender(cache, radius, null);

        public static ShadedGraphicsCacheMesh CreateForRender(
            AbsGraphicsCacheMesh cache, double radius, RenderPrimitiveAppearance appearance) =>
            CreateWithOptions(cache, radius, appearance, null);

        internal static ShadedGraphicsCacheMesh CreateWithOptions(
            AbsGraphicsCacheMesh cache, double radius, RenderPrimitiveAppearance appearance, RenderPrimitiveContext context, bool forcePhysical = false)
        {
            // When edges go to separate layers, no physical tube is built unless forcePhysical
            // asks for one.
            if (!forcePhysical && context?.Options.SeparateEdgeLayers == true)
            {
                return null;
            }
            // Non-positive radii, other cache kinds, hidden caches and non-line cache types all
            // yield null rather than an error.
            if (radius <= 0 || cache is not ScreenSpaceEdgeGCM line || !line.Visible || !IsLineType(line.CacheType))
            {
                return null;
            }
            // The radius must survive conversion to float; for example 1e-50 is positive but
            // becomes 0 as a float, and 1e300 is larger than float.MaxValue, so both throw.
            if (!double.IsFinite(radius) || radius > float.MaxValue || (float)radius == 0)
            {
                throw new ArgumentOutOfRangeException(nameof(radius), "Line radius cannot be represented by the renderer.");
            }
            IwTArray<IwVector3f> lines = line.Mesh?.VBMesh?.Vertices;
            // Fewer than two vertices cannot form even one segment.
            if (lines == null || lines.Size < 2)
            {
                return null;
            }
            uint[] flags = line.GetAttributes();
            bool crossHatch = line.CacheType == GraphicsCacheObjType.CrossHatch;
            float[] transform = line.Mesh.ObjectToWorldTransform;
            // Applies the 16-element transform in column-major order, with the translation in
            // elements 12 to 14; any other length leaves the point untransformed.
            Vector3 World(IwVector3f v) => transform != null && transform.Length == 16
                ? new Vector3(
                    transform[0] * v.x + transform[4] * v.y + transform[8] * v.z + transform[12],
                    transform[1] * v.x + transform[5] * v.y + transform[9] * v.z + transform[13],
                    transform[2] * v.x + transform[6] * v.y + transform[10] * v.z + transform[14])
                : new Vector3(v.x, v.y, v.z);
            RenderTopologyMaterialSource materialSource = RenderTopologyMaterialSource.ForEdges(line);
            // One index list per material, allocated lazily and indexed by material id; the
            // finally block disposes them.
            IwTArray<int>[] materialIndices = materialSource == null ? null : new IwTArray<int>[materialSource.MaterialCount];
            bool splitByMaterial = materialSource != null;
            using var positions = new IwTArray<IwVector3f>();
            using var normals = new IwTArray<IwVector3f>();
            using var uv = new IwTArray<IwVector3f>();
            using var triangles = new IwTArray<int>();
            try
            {
                var segments = new List<(Vector3 A, Vector3 B, int EdgeIndex)>();
                // Vertices are read in pairs, so pair i, i+1 is edge i / 2, and a trailing
                // unpaired vertex is ignored.
                for (int i = 0; i + 1 < lines.Size; i += 2)
                {
                    int edge = i / 2;
                    // Bit 1 of an edge's attribute marks it as skipped; edges beyond the attribute
                    // array are always kept.
                    if (flags != null && edge < flags.Length && (flags[edge] & 1u) != 0)
                    {
                        continue;
                    }
                    Vector3 a = World(lines[i]);
                    Vector3 b = World(lines[i + 1]);
                    // Non-finite endpoints and segments no longer than about 1e-12 (squared length
                    // 1e-24) are dropped before any tube is built.
                    if (!RenderPrimitiveContext.Finite(a) || !RenderPrimitiveContext.Finite(b) || Vector3.DistanceSquared(a, b) <= 1e-24f)
                    {
                        continue;
                    }
                    if (context != null)
                    {
                        // Zero edge opacity removes every segment, so the method ends up returning
                        // null.
                        if (context.Options.EdgeOpacity <= 0)
                        {
                            continue;
                        }
                        // AcceptEdge applies the hidden, selection and angle filters. In
                        // screen-size mode, Clip may shorten a and b in place to the camera
                        // volume, and it drops the edge when nothing of it remains.
                        if (!context.AcceptEdge(a, b, (uint)(flags != null && edge < flags.Length ? (int)flags[edge] : 0), crossHatch, IsSketchCurveType(line.CacheType))
                            || (context.Options.EdgeSizeSpace == RenderPrimitiveSizeSpace.Screen && !context.Camera.Clip(ref a, ref b)))
                        {
                            continue;
                        }
                    }
                    segments.Add((a, b, edge));
                }
                if (segments.Count == 0)
                {
                    return null;
                }
                // The cheapest dense tube has 2 * 3 + 2 = 8 vertices, so more than 2,000,000 / 8 =
                // 250,000 segments cannot fit even at minimum quality.
                int minimumDenseTubeVertices = 2 * MinimumDenseTubeSides + DenseTubeVertexOverhead;
                if (segments.Count > MaximumTubeVertices / minimumDenseTubeVertices)
                {
                    throw new InvalidOperationException("Too many visible line segments for tube rendering, even after optimization. Hide unnecessary line geometry and retry.");
                }

                // Capsules are kept while they fit the budget, which holds up to 2,000,000 / 74 =
                // 27,027 segments.
                bool denseTessellation = segments.Count > MaximumTubeVertices / CapsuleVertexCount;
                // Sides are chosen to fill the budget; for example 200,000 segments give 2,000,000
                // / 200,000 = 10, then (10 - 2) / 2 = 4 sides, and 30,000 segments give (66 - 2) /
                // 2 = 32, clamped to 6.
                int denseTubeSides = denseTessellation
                    ? Math.Clamp((MaximumTubeVertices / segments.Count - DenseTubeVertexOverhead) / 2, MinimumDenseTubeSides, MaximumDenseTubeSides)
                    : CapsuleSides;
                foreach (var segment in segments)
                {
                    Vector3 a = segment.A, b = segment.B;
                    int sourceEdgeIndex = segment.EdgeIndex;
                    // With a context the radius can differ at each end, for example in screen-size
                    // mode; without one, both ends use the model radius.
                    float startRadius = context?.EdgeRadius(a, radius, crossHatch) is float sr ? sr : (float)radius;
                    float endRadius = context?.EdgeRadius(b, radius, crossHatch) is float er ? er : (float)radius;
                    // Silhouette curves are drawn half as thick again as other lines.
                    if (line.IsSilhouetteCurve) { startRadius *= 1.5f; endRadius *= 1.5f; }
                    // Marks where this segment's triangle indices begin, so that exactly those
                    // indices can be copied into its material's list.
                    int firstAppendedIndex = triangles.Size;
                    if (denseTessellation)
                    {
                        AppendTaperedTube(a, b, startRadius, endRadius, denseTubeSides, positions, normals, uv, triangles);
                    }
                    else
                    {
                        // Keep the full capsule profile for ordinary datasets so no small or isolated edge is
                        // replaced by a faceted tube.
                        AppendTaperedCapsule(a, b, startRadius, endRadius, positions, normals, uv, triangles);
                    }
                    if (splitByMaterial && triangles.Size > firstAppendedIndex)
                    {
                        // A single edge without a material id turns splitting off for every
                        // remaining segment, and the single-material mesh built from all triangles
                        // is used instead.
                        if (!materialSource.TryGetEdgeMaterialId(sourceEdgeIndex, out int materialIndex))
                        {
                            splitByMaterial = false;
                            continue;
                        }
                        IwTArray<int> materialList = materialIndices[materialIndex] ?? (materialIndices[materialIndex] = new IwTArray<int>());
                        for (int i = firstAppendedIndex; i < triangles.Size; ++i)
                        {
                            materialList.Add(triangles[i]);
                        }
                    }
                }
                if (triangles.Size == 0)
                {
                    return null;
                }
                if (splitByMaterial)
                {
                    using var materialStartIndices = new IwTArray<int>();
                    using var orderedIndices = new IwTArray<int>();
                    for (int materialIndex = 0; materialIndex < materialIndices.Length; ++materialIndex)
                    {
                        // Each material's start offset is recorded even when its list is empty, so
                        // an unused material gets a zero-length range.
                        materialStartIndices.Add(orderedIndices.Size);
                        if (materialIndices[materialIndex] != null)
                        {
                            orderedIndices.Append(materialIndices[materialIndex]);
                        }
                    }
                    // A final sentinel makes the starts array MaterialCount + 1 long; for example
                    // lists of 0 and 36 indices give starts 0, 0, 36.
                    materialStartIndices.Add(orderedIndices.Size);
                    using var materials = materialSource.CreateMaterialInstances();
                    return new TubeMesh(orderedIndices, positions, normals, uv, line.BaseColor, materialStartIndices, materials, context?.Options.EdgeOpacity ?? 1);
                }
                // Without a supplied appearance, a default one keeps the line's display colour.
                return new TubeMesh(triangles, positions, normals, uv, line.BaseColor, appearance ?? new RenderPrimitiveAppearance(), context?.Options.EdgeOpacity ?? 1);
            }
            finally
            {
                // The per-material lists are always disposed, whether the method returns or
                // throws.
                if (materialIndices != null)
                {
                    foreach (IwTArray<int> materialIndex in materialIndices)
                    {
                        materialIndex?.Dispose();
                    }
                }
            }
        }

        internal static void AppendCapsule(
            Vector3 start,
            Vector3 end,
            float radius,
            IwTArray<IwVector3f> positions,
            IwTArray<IwVector3f> normals,
            IwTArray<IwVector3f> uv,
            IwTArray<int> indices)
        {
            // Untapered capsule: the same radius at both ends.
            AppendTaperedCapsule(start, end, radius, radius, positions, normals, uv, indices);
        }

        /// <summary>
        /// Appends a faceted tube: two rings of sides vertices plus a cap centre at each end. Its
        /// side normals are radial and do not tilt for the taper.
        /// </summary>
        private static void AppendTaperedTube(
            Vector3 start,
            Vector3 end,
            float startRadius,
            float endRadius,
            int sides,
            IwTArray<IwVector3f> positions,
            IwTArray<IwVector3f> normals,
            IwTArray<IwVector3f> uv,
            IwTArray<int> indices)
        {
            Vector3 delta = end - start;
            float length = delta.Length();
            // Degenerate segments append nothing and are not treated as an error.
            if (!float.IsFinite(length) || length <= 1e-12f)
            {
                return;
            }
            // Non-positive or non-finite radii and fewer than three sides throw, unlike short
            // segments.
            if (!float.IsFinite(startRadius) || startRadius <= 0 || !float.IsFinite(endRadius) || endRadius <= 0 || sides < MinimumDenseTubeSides)
            {
                throw new ArgumentOutOfRangeException(nameof(startRadius));
            }
            Vector3 axis = delta / length;
            // Builds an orthonormal frame around the axis, crossing with Y instead of Z when the
            // axis lies within about 26 degrees of Z, which keeps the cross product from
            // approaching zero.
            Vector3 side = Vector3.Normalize(Vector3.Cross(axis, Math.Abs(axis.Z) < 0.9f ? Vector3.UnitZ : Vector3.UnitY));
            Vector3 other = Vector3.Cross(axis, side);
            int ringStart = positions.Size;
            for (int i = 0; i < sides; i++)
            {
                float angle = i * MathF.PI * 2 / sides;
                Vector3 normal = side * MathF.Cos(angle) + other * MathF.Sin(angle);
                // u runs around the ring as i / sides, and v is 0 at the start ring and 1 at the
                // end ring.
                RenderLineTubes.AddVertex(start + normal * startRadius, normal, (float)i / sides, 0, positions, normals, uv);
            }
            for (int i = 0; i < sides; i++)
            {
                float angle = i * MathF.PI * 2 / sides;
                Vector3 normal = side * MathF.Cos(angle) + other * MathF.Sin(angle);
                RenderLineTubes.AddVertex(end + normal * endRadius, normal, (float)i / sides, 1, positions, normals, uv);
            }
            // Cap centres use the axis as their normal, so each flat cap shades as facing straight
            // out of the tube.
            int startCap = positions.Size;
            RenderLineTubes.AddVertex(start, -axis, 0.5f, 0, positions, normals, uv);
            int endCap = positions.Size;
            RenderLineTubes.AddVertex(end, axis, 0.5f, 1, positions, normals, uv);

            // Each side adds two body triangles and one fan triangle per cap, which is 4 * sides
            // triangles in all.
            for (int i = 0; i < sides; i++)
            {
                int next = (i + 1) % sides;
                int a = ringStart + i;
                int b = ringStart + next;
                int c = ringStart + sides + i;
                int d = ringStart + sides + next;
                RenderLineTubes.AddTriangle(a, b, c, indices);
                RenderLineTubes.AddTriangle(b, d, c, indices);
                RenderLineTubes.AddTriangle(startCap, b, a, indices);
                RenderLineTubes.AddTriangle(endCap, c, d, indices);
            }
        }

        /// <summary>
        /// Appends a 74-vertex tapered capsule: a start pole, three rings around start, three rings
        /// around end and an end pole. It is used directly by other callers through AppendCapsule
        /// as well as for lines.
        /// </summary>
        internal static void AppendTaperedCapsule(
            Vector3 start,
            Vector3 end,
            float startRadius,
            float endRadius,
            IwTArray<IwVector3f> positions,
            IwTArray<IwVector3f> normals,
            IwTArray<IwVector3f> uv,
            IwTArray<int> indices)
        {
            Vector3 delta = end - start;
            float length = delta.Length();
            if (!float.IsFinite(length) || length <= 1e-12f)
            {
                return;
            }
            if (!float.IsFinite(startRadius) || startRadius <= 0 || !float.IsFinite(endRadius) || endRadius <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(startRadius));
            }
            Vector3 axis = delta / length;
            Vector3 side = Vector3.Normalize(Vector3.Cross(axis, Math.Abs(axis.Z) < 0.9f ? Vector3.UnitZ : Vector3.UnitY));
            Vector3 other = Vector3.Cross(axis, side);
            int ringStart = positions.Size;

            // The start pole sits one start radius behind start along the axis and is the first
            // vertex of this capsule.
            RenderLineTubes.AddCapsuleVertex(start - axis * startRadius, -axis, 0.5f, 0, positions, normals, uv);

            for (int ring = 0; ring < 6; ring++)
            {
                // Rings 0 to 2 give theta of -60, -30 and 0 degrees; rings 3 to 5 give 0, 30 and
                // 60 degrees.
                float theta = (ring < 3 ? ring - 2 : ring - 3) * MathF.PI / 6f;
                Vector3 centre = ring < 3 ? start : end;
                float radius = ring < 3 ? startRadius : endRadius;

                for (int i = 0; i < CapsuleSides; i++)
                {
                    // Three rings around the start (-60, -30 and 0 degrees) and three around the end
                    // (0, 30 and 60 degrees); the two equator rings tilt their normals to follow the taper.
                    float phi = i * 2 * MathF.PI / CapsuleSides;
                    Vector3 primary = side * MathF.Cos(phi) + other * MathF.Sin(phi);
                    Vector3 offset = MathF.Cos(theta) * primary + axis * MathF.Sin(theta);
                    // For example startRadius 2, endRadius 1 and length 10 add 0.1 times the axis
                    // before normalising, which tilts the equator normals toward the narrower end.
                    Vector3 normal = ring == 2 || ring == 3
                        ? Vector3.Normalize(offset + axis * ((startRadius - endRadius) / length))
                        : offset;
                    Vector3 ringPoint = centre + offset * radius;
                    // v runs from 1/7 to 6/7 across the rings, leaving 0 and 1 for the poles.
                    RenderLineTubes.AddCapsuleVertex(ringPoint, normal, (float)i / CapsuleSides, (ring + 1) / 7f, positions, normals, uv);
                }
            }

            int endRing = positions.Size;
            // endRing indexes the end pole, not a ring.
            RenderLineTubes.AddCapsuleVertex(end + axis * endRadius, axis, 0.5f, 1, positions, normals, uv);

            // A fan at each pole and five quad strips between the six rings.
            for (int i = 0; i < CapsuleSides; i++)
            {
                // The first ring starts one vertex after the pole at ringStart.
                int primaryRing = ringStart + 1;
                int next = (i + 1) % CapsuleSides;
                RenderLineTubes.AddCapsuleTriangle(ringStart, primaryRing + next, primaryRing + i, indices);
                for (int strip = 0; strip < 5; strip++)
                {
                    // Strip 2 joins the start equator ring to the end equator ring and forms the
                    // straight body of the capsule.
                    int a = primaryRing + strip * CapsuleSides;
                    int b = a + CapsuleSides;
                    RenderLineTubes.AddCapsuleTriangle(a + i, a + next, b + i, indices);
                    RenderLineTubes.AddCapsuleTriangle(a + next, b + next, b + i, indices);
                }
                // The last ring is the 60-degree ring around end, which fans into the end pole.
                // Each side adds 12 triangles, giving 144 per capsule.
                int bottomRing = primaryRing + 5 * CapsuleSides;
                RenderLineTubes.AddCapsuleTriangle(endRing, bottomRing + i, bottomRing + next, indices);
            }
        }

        /// <summary>
        /// Keeps positions, normals and uv the same length by appending one entry to each; uv
        /// stores u and v in x and y with z set to 0.
        /// </summary>
        private static void AddVertex(Vector3 p, Vector3 n, float x, float y, IwTArray<IwVector3f> positions, IwTArray<IwVector3f> normals, IwTArray<IwVector3f> uv)
        {
            positions.Add(new IwVector3f(p.X, p.Y, p.Z));
            normals.Add(new IwVector3f(n.X, n.Y, n.Z));
            uv.Add(new IwVector3f(x, y, 0));
        }

        private static void AddTriangle(int a, int b, int c, IwTArray<int> indices)
        {
            indices.Add(a);
            indices.Add(b);
            indices.Add(c);
        }

        private static void AddCapsuleVertex(Vector3 p, Vector3 n, float x, float y, IwTArray<IwVector3f> positions, IwTArray<IwVector3f> normals, IwTArray<IwVector3f> uv)
        {
            positions.Add(new IwVector3f(p.X, p.Y, p.Z));
            normals.Add(new IwVector3f(n.X, n.Y, n.Z));
            uv.Add(new IwVector3f(x, y, 0));
        }

        private static void AddCapsuleTriangle(int a, int b, int c, IwTArray<int> indices)
        {
            indices.Add(a);
            indices.Add(b);
            indices.Add(c);
        }
    }
}
