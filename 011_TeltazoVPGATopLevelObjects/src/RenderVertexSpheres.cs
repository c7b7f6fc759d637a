/*
 * Turns a visible point cache into a single triangle mesh of small UV spheres, one per accepted
 * vertex, placed in world space. CreateWithOptions drops hidden, rejected or non-finite vertices,
 * optionally sizes each sphere through a context, and appends its geometry with AppendSphere. If
 * the topology source gives a material owner for every emitted sphere, the indices are regrouped
 * into per-material ranges with start offsets; otherwise one appearance-driven material covers the
 * whole mesh. Create and CreateForRender are shorthands that pass a null context, and Create also
 * passes a null appearance.
 */
using System;
using System.Numerics;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.VPGATopLevelObjects
{
    internal static class RenderVertexSpheres
    {
        /// <summary>
        /// Each sphere has 7 inner rings of 16 vertices plus two poles, giving 114 vertices and 224
        /// triangles, or 672 indices.
        /// </summary>
        private const int Sides = 16, LatitudeSteps = 8;
        private const int VerticesPerSphere = 2 + (LatitudeSteps - 1) * Sides;
        /// <summary>
        /// Returns null for meshes built by the per-material constructor, and for any mesh that is
        /// not a SphereMesh.
        /// </summary>
        public static IwMaterialDefinition GetMaterial(ShadedGraphicsCacheMesh mesh) =>
            (mesh as SphereMesh)?.Material;
        private sealed class SphereMesh : ShadedGraphicsCacheMesh
        {
            public IwMaterialDefinition Material { get; }
            /// <summary>
            /// The base color is resolved through the appearance, and the created material is owned
            /// and disposed by this mesh.
            /// </summary>
            public SphereMesh(IwTArray<int> indices, IwTArray<IwVector3f> positions,
                IwTArray<IwVector3f> normals, IwTArray<IwVector3f> uv,
                IwColor color, RenderPrimitiveAppearance appearance) :
                base(indices, positions, normals, uv,
                    appearance.ResolveColor(color),
                    GraphicsCacheObjType.Faces, true)
            {
                Material = appearance.CreateMaterial(color);
            }
            /// <summary>
            /// This constructor leaves Material null, because the per-range material instances go
            /// to the base class.
            /// </summary>
            public SphereMesh(IwTArray<int> indices,
                IwTArray<IwVector3f> positions, IwTArray<IwVector3f> normals,
                IwTArray<IwVector3f> uv, IwColor color,
                IwTArray<int> materialStartIndices,
                IwTArray<IwMaterialInstance> materials) : base(materials,
                    materialStartIndices, indices,
                    positions, normals, uv, color,
                    GraphicsCacheObjType.Faces, true)
            {
            }
            protected override void Dispose(bool disposing)
            {
                base.Dispose(disposing);
                if (disposing) Material?.Dispose();
            }
        }
        public static ShadedGraphicsCacheMesh Create(
            AbsGraphicsCacheMesh cache, double radius,
            bool hideVertices = false) =>
            CreateForRender(cache, radius, hideVertices, null);

        public static ShadedGraphicsCacheMesh CreateForRender(
            AbsGraphicsCacheMesh cache, double radius, bool hideVertices,
            RenderPrimitiveAppearance appearance) =>
            CreateWithOptions(cache, radius, hideVertices, appearance, null);

        internal static ShadedGraphicsCacheMesh CreateWithOptions(
            AbsGraphicsCacheMesh cache, double radius, bool hideVertices,
            RenderPrimitiveAppearance appearance, RenderPrimitiveContext context)
        {
            // Returns null for a non-positive radius, a non-point cache, an invisible cache or
            // another cache type; plain Points are dropped when hideVertices is set, but
            // SketchVertices still render. A NaN radius passes this check and is rejected by the
            // next one.
            if (radius <= 0 || cache is not ScreenSpacePointGCM points
                || !points.Visible || points.CacheType is not (
                    GraphicsCacheObjType.Points or
                    GraphicsCacheObjType.SketchVertices)
                || (hideVertices && points.CacheType == GraphicsCacheObjType.Points))
            {
                return null;
            }
            // A radius such as 1e-50 narrows to float zero and a radius above float.MaxValue
            // cannot be represented, so both throw rather than produce empty or infinite spheres.
            if (!double.IsFinite(radius) || radius > float.MaxValue
                || (float)radius == 0)
                throw new ArgumentOutOfRangeException(nameof(radius), "Vertex radius cannot be represented by the renderer.");

            var vertices = points.Mesh?.VBMesh?.Vertices;
            if (vertices == null || vertices.Size == 0) return null;
            var attrs = points.GetAttributes();
            var transform = points.Mesh.ObjectToWorldTransform;
            using var positions = new IwTArray<IwVector3f>();
            using var normals = new IwTArray<IwVector3f>();
            using var uv = new IwTArray<IwVector3f>();
            using var indices = new IwTArray<int>();
            var topology = RenderTopologyMaterialSource.ForVertices(points);
            var sourceIndices = topology == null ? null : new IwTArray<int>[topology.MaterialCount];
            bool hasOwnership = topology != null;
            try
            {
                for (int i = 0; i < vertices.Size; i++)
                {
                    // The attribute array may be shorter than the vertex list; vertices past its
                    // end are treated as visible, and the context sees 0 for them.
                    if (attrs != null && i < attrs.Length
                        && PrimitiveFlags.IsHidden(attrs[i])) continue;
                    if (context != null && !context.AcceptVertex(
                        i < attrs?.Length ? attrs[i] : 0)) continue;
                    var p = vertices[i];
                    // The transform is column-major, with translation in elements 12 to 14, and a
                    // missing or wrong-length transform leaves the point unchanged.
                    var world = transform == null || transform.Length != 16
                        ? new Vector3(p.x, p.y, p.z)
                        : new Vector3(
                            (transform[0] * p.x) + (transform[4] * p.y) +
                                (transform[8] * p.z) + transform[12],
                            (transform[1] * p.x) + (transform[5] * p.y) +
                                (transform[9] * p.z) + transform[13],
                            (transform[2] * p.x) + (transform[6] * p.y) +
                                (transform[10] * p.z) + transform[14]);
                    if (!float.IsFinite(world.X) || !float.IsFinite(world.Y) ||
                        !float.IsFinite(world.Z)) continue;
                    // The check runs before appending, so positions stay under 2,000,000: after
                    // 17,542 spheres there are 1,999,788 positions, one more sphere brings that to
                    // 1,999,902, and the next check throws.
                    if (positions.Size > 2_000_000 - VerticesPerSphere)
                        throw new InvalidOperationException("Too many visible vertices for sphere rendering. Hide unnecessary vertices and retry.");
                    // Skip a center sitting on the camera plane of a
                    // perspective camera when sizes are in screen space.
                    if (context?.Options.VertexSizeSpace ==
                        RenderPrimitiveSizeSpace.Screen
                        && context.Camera.Perspective && context.Camera.Depth(world) < 1e-5f)
                        continue;
                    // The index count before appending marks where this sphere's triangles begin,
                    // so they can be copied into the owner's bucket.
                    int beforeSphere = indices.Size;
                    AppendSphere(world,
                        context?.VertexRadius(world, radius) ?? (float)radius,
                        positions, normals, uv, indices);
                    if (hasOwnership && indices.Size > beforeSphere)
                    {
                        // A single vertex without an owner turns off ownership for all remaining
                        // spheres, and the combined index list, which already holds every sphere,
                        // is used instead.
                        if (!topology.TryGetVertexMaterialId(i, out int owner)) hasOwnership = false;
                        else
                        {
                            var bucket = sourceIndices[owner] ?? (sourceIndices[owner] = new IwTArray<int>());
                            for (int n = beforeSphere; n < indices.Size; n++) bucket.Add(indices[n]);
                        }
                    }
                }
                // Returns null when every vertex was filtered out.
                if (indices.Size == 0) return null;
                if (hasOwnership)
                {
                    using var destination = new IwTArray<int>();
                    using var starts = new IwTArray<int>();
                    // starts ends up with one entry per material plus a closing total, so empty
                    // materials get zero-length ranges; bucket sizes of 672, none and 1344 give
                    // starts 0, 672, 672 and 2016.
                    for (int material = 0; material < sourceIndices.Length; material++)
                    {
                        starts.Add(destination.Size);
                        if (sourceIndices[material] != null) destination.Append(sourceIndices[material]);
                    }
                    starts.Add(destination.Size);
                    using var materials = topology.CreateMaterialInstances();
                    return new SphereMesh(destination, positions, normals, uv,
                        points.BaseColor, starts, materials);
                }
                return new SphereMesh(indices, positions, normals, uv,
                    points.BaseColor, appearance ?? new RenderPrimitiveAppearance());
            }
            finally
            {
                // Buckets are disposed on every exit path, including the throws inside the loop.
                if (sourceIndices != null)
                {
                    foreach (var bucket in sourceIndices) bucket?.Dispose();
                }
            }
        }

        /// <summary>
        /// Vertex layout from start: the south pole, 7 rings of 16 running from south to north,
        /// then the north pole; a throw partway through can leave a partial sphere in the arrays.
        /// </summary>
        internal static void AppendSphere(Vector3 center, float radius,
            IwTArray<IwVector3f> positions, IwTArray<IwVector3f> normals,
            IwTArray<IwVector3f> uv, IwTArray<int> indices)
        {
            if (!float.IsFinite(radius) || radius <= 0) throw new ArgumentOutOfRangeException(nameof(radius));
            int start = positions.Size;
            void AppendVertex(Vector3 normal, float u, float v)
            {
                var p = center + (radius * normal);
                if (!float.IsFinite(p.X) || !float.IsFinite(p.Y) ||
                    !float.IsFinite(p.Z))
                    throw new InvalidOperationException("Vertex position and radius exceed the renderer's coordinate range.");
                positions.Add(new IwVector3f(p.X, p.Y, p.Z));
                normals.Add(new IwVector3f(normal.X, normal.Y, normal.Z));
                uv.Add(new IwVector3f(u, v, 0));
            }
            void Tri(int a, int b, int c) { indices.Add(a); indices.Add(b); indices.Add(c); }
            AppendVertex(-Vector3.UnitZ, 0.5f, 0); // south pole at start
            for (int ring = 1; ring < LatitudeSteps; ring++)
            {
                // Ring 1 sits at -67.5 degrees and ring 7 at +67.5 degrees, in steps of 22.5
                // degrees.
                float latitude = -MathF.PI / 2 + (ring * MathF.PI / LatitudeSteps);
                for (int side = 0; side < Sides; side++)
                {
                    float longitude = side * 2 * MathF.PI / Sides;
                    var normal = new Vector3(
                        MathF.Cos(latitude) * MathF.Cos(longitude),
                        MathF.Cos(latitude) * MathF.Sin(longitude),
                        MathF.Sin(latitude));
                    // There is no duplicated seam vertex, so the last column's triangles wrap back
                    // to u=0.
                    AppendVertex(normal, side / (float)Sides, ring / (float)LatitudeSteps);
                }
            }
            int north = positions.Size; AppendVertex(Vector3.UnitZ, 0.5f, 1);
            for (int side = 0; side < Sides; side++)
            {
                // Side 15 wraps to side 0, closing each ring.
                int next = (side + 1) % Sides;
                // The south fan connects the pole to each adjacent pair on ring 1.
                Tri(start, start + 1 + next, start + 1 + side);
                // Band b joins ring b+1 to ring b+2 with two triangles per side, across six bands.
                for (int band = 0; band < LatitudeSteps - 2; band++)
                {
                    int lower = start + 1 + (band * Sides);
                    int upper = lower + Sides;
                    Tri(lower + side, lower + next, upper + side);
                    Tri(lower + next, upper + next, upper + side);
                }
                // top is the first index of ring 7, the ring closest to the north pole, which the
                // north fan connects to.
                int top = start + 1 + ((LatitudeSteps - 2) * Sides);
                Tri(north, top + side, top + next);
            }
        }
    }
}
