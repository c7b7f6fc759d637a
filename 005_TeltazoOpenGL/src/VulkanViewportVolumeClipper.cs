/*
 * Builds a signed-distance grid from a closed triangle mesh and carries it, with a transform and
 * per-clipper settings, to the volume-clip shader. Create checks the mesh, builds a bounding-box
 * tree over its triangles, then for each grid point takes the nearest-triangle distance from the
 * tree and sets its sign by counting crossings of a fixed ray. Points with an odd crossing count
 * lie inside and get negative values. The grid is filled in parallel, one z slice per task.
 */
using System.Collections.Concurrent;
using System.Numerics;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Teltazo.Imaging;

namespace Teltazo.OpenGL
{
    /// <summary>
    /// A 65³ signed-distance field of a solid shape. Inside negative, zero on
    /// the surface, outside positive. Built once, then sampled
    /// in the volume-clip fragment shader.
    /// </summary>
    public sealed class VolumeClipperGrid
    {
        /// <summary>
        /// 65 samples per axis span 64 intervals from Minimum.
        /// </summary>
        public const int Resolution = 65;

        /// <summary>
        /// Minimum is the position of sample (0,0,0) and Step the spacing per axis.
        /// </summary>
        public Vector3 Minimum { get; private init; }
        public Vector3 Step { get; private init; }
        internal float[] Distances { get; private init; }
        public ReadOnlyMemory<float> Samples => Distances;

        private sealed class Node
        {
            /// <summary>
            /// Every component is nonzero, so the slab test can divide by the ray direction without
            /// getting infinities.
            /// </summary>
            static readonly Vector3 Ray = Vector3.Normalize(new(1.0f, 0.37139067f, 0.5291823f));
            internal Vector3 Min = new(float.PositiveInfinity), Max = new(float.NegativeInfinity);
            /// <summary>
            /// Each node covers the slice of length _n starting at _s in the shared triangle array;
            /// leaves have no children.
            /// </summary>
            readonly Triangle[] _t; readonly int _s, _n; readonly Node? _a, _b;

            internal Node(Triangle[] source, int first, int length)
            {
                _t = source; _s = first; _n = length;
                for (int i = first; i < first + length; i++)
                {
                    var t = source[i];
                    Min = Vector3.Min(Min, Vector3.Min(t.A, Vector3.Min(t.B, t.C)));
                    Max = Vector3.Max(Max, Vector3.Max(t.A, Vector3.Max(t.B, t.C)));
                }
                // Nodes of up to 8 triangles stay leaves and are tested one by one.
                if (length <= 8) return;
                var s = Max - Min;
                // Splits along the longest box axis; a tie goes to the later axis.
                int axis = s.X > s.Y ? (s.X > s.Z ? 0 : 2) : (s.Y > s.Z ? 1 : 2);
                // Sorting reorders the caller's array in place, so each child's triangles stay in
                // one contiguous range.
                Array.Sort(source, first, length, Comparer<Triangle>.Create(
                    (a, b) => a.Center[axis].CompareTo(b.Center[axis])));
                int half = length / 2;
                _a = new Node(source, first, half);
                _b = new Node(source, first + half, length - half);
            }

            /// <summary>
            /// Squared distance from p to the box, zero when p is inside it.
            /// </summary>
            float BoxDistance(Vector3 p)
                => Vector3.Max(Vector3.Max(Min - p, p - Max), Vector3.Zero).LengthSquared();

            internal void Nearest(Vector3 p, ref float best)
            {
                // best holds a squared distance, so a box farther than the closest triangle found
                // so far cannot improve it.
                if (BoxDistance(p) > best) return;
                if (_a is null)
                {
                    for (int i = _s; i < _s + _n; i++) best = MathF.Min(best, _t[i].DistanceSquared(p));
                    return;
                }
                var near = _a; var far = _b!;
                // Visiting the nearer child first shrinks best early, which lets the farther child
                // be skipped more often.
                if (near.BoxDistance(p) > far.BoxDistance(p)) (near, far) = (far, near);
                near.Nearest(p, ref best);
                far.Nearest(p, ref best);
            }

            internal void Intersections(Vector3 p, List<float> hits)
            {
                // All ray components are positive, so a holds the per-axis entry and b the exit
                // parameters.
                var a = (Min - p) / Ray; var b = (Max - p) / Ray;
                // Rejects the box when the latest entry, not before the origin, comes after the
                // earliest exit.
                if (MathF.Min(b.X, MathF.Min(b.Y, b.Z)) < MathF.Max(0, MathF.Max(a.X, MathF.Max(a.Y, a.Z)))) return;
                if (_a is null)
                {
                    for (int i = _s; i < _s + _n; i++)
                    {
                        var t = _t[i]; var e1 = t.B - t.A; var e2 = t.C - t.A;
                        var h = Vector3.Cross(Ray, e2); var det = Vector3.Dot(e1, h);
                        // A determinant near zero means the ray runs parallel to the triangle's
                        // plane.
                        if (Math.Abs(det) < 1e-20) continue;
                        float inv = 1 / det; var s = p - t.A;
                        float u = Vector3.Dot(s, h) * inv; if (u < 0 || u > 1) continue;
                        var q = Vector3.Cross(s, e1);
                        float v = Vector3.Dot(Ray, q) * inv; if (v < 0 || u + v > 1) continue;
                        // Only crossings ahead of the point count; u and v are the barycentric
                        // coordinates of the hit.
                        float d = Vector3.Dot(e2, q) * inv; if (d > 0) hits.Add(d);
                    }
                    return;
                }
                _a.Intersections(p, hits); _b!.Intersections(p, hits);
            }
        }

        private readonly record struct Triangle(Vector3 A, Vector3 B, Vector3 C)
        {
            internal Vector3 Center => (A + B + C) / 3;

            /// <summary>
            /// Finds the closest point by checking in turn the regions of vertex A, B, edge AB,
            /// vertex C, edge AC, edge BC, and finally the interior.
            /// </summary>
            internal float DistanceSquared(Vector3 p)
            {
                var ab = B - A; var ac = C - A; var ap = p - A;
                float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
                if (d1 <= 0 && d2 <= 0) return ap.LengthSquared();
                var bp = p - B; float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
                if (d3 >= 0 && d4 <= d3) return bp.LengthSquared();
                float vc = d1 * d4 - d3 * d2;
                if (vc <= 0 && d1 >= 0 && d3 <= 0) return (p - (A + ab * (d1 / (d1 - d3)))).LengthSquared();
                var cp = p - C; float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
                if (d6 >= 0 && d5 <= d6) return cp.LengthSquared();
                float vb = d5 * d2 - d1 * d6;
                if (vb <= 0 && d2 >= 0 && d6 <= 0) return (p - (A + ac * (d2 / (d2 - d6)))).LengthSquared();
                float va = d3 * d6 - d5 * d4;
                if (va <= 0 && (d4 - d3) >= 0 && (d5 - d6) >= 0)
                    return (p - (B + (C - B) * ((d4 - d3) / ((d4 - d3) + (d5 - d6))))).LengthSquared();
                float denom = 1 / (va + vb + vc);
                return (p - (A + ab * (vb * denom) + ac * (vc * denom))).LengthSquared();
            }
        }

        public static VolumeClipperGrid Create(Vector3[] vertices, int[] indices)
        {
            // A closed solid needs at least four triangles, which is twelve indices.
            if (indices.Length < 12 || indices.Length % 3 != 0)
                throw new ArgumentException("Choose a closed solid mesh as the cutter.");
            var triangles = new Triangle[indices.Length / 3];
            // Edges are keyed by exact coordinates, so separate vertices at the same position
            // still match.
            var edges = new Dictionary<(Vector3, Vector3), int>();
            void Count(Vector3 a, Vector3 b)
            {
                int comparison = a.X.CompareTo(b.X);
                if (comparison == 0) comparison = a.Y.CompareTo(b.Y);
                if (comparison == 0) comparison = a.Z.CompareTo(b.Z);
                (Vector3, Vector3) edge = comparison < 0 ? (a, b) : (b, a);
                edges[edge] = edges.GetValueOrDefault(edge) + 1;
            }
            for (int i = 0; i < triangles.Length; i++)
            {
                var a = vertices[indices[3 * i]]; var b = vertices[indices[3 * i + 1]]; var c = vertices[indices[3 * i + 2]];
                if (!Finite(a) || !Finite(b) || !Finite(c) || Vector3.Cross(b - a, c - a).LengthSquared() == 0)
                    throw new ArgumentException("The cutter contains invalid or degenerate triangles.");
                triangles[i] = new(a, b, c);
                Count(a, b); Count(b, c); Count(c, a);
            }
            // Every edge must be shared by exactly two triangles: a count of 1 is an open border,
            // 3 or more an overlap.
            if (edges.Values.Any(count => count != 2))
                throw new ArgumentException("The mesh cutter must be closed and manifold (no open or overlapping edges).");
            var tree = new Node(triangles, 0, triangles.Length);
            var size = tree.Max - tree.Min;
            // Example: a 64-unit cube has a diagonal of about 110.85, giving padding of about
            // 1.732; the floor keeps padding positive.
            float padding = MathF.Max(size.Length() / 64, 1e-6f);
            var min = tree.Min - new Vector3(padding);
            // With that cube, step is (64 + 3.464) / 64, about 1.054, so sample 64 lands one
            // padding beyond the box.
            var step = (size + new Vector3(2 * padding)) / 64;
            var values = new float[65 * 65 * 65];
            Parallel.For(0, 65, z =>
            {
                // Each slice has its own hit list because the tasks run concurrently; the tree is
                // only read.
                var hits = new List<float>();
                for (int y = 0; y < 65; y++)
                for (int x = 0; x < 65; x++)
                {
                    var p = min + new Vector3(x, y, z) * step;
                    float squared = float.PositiveInfinity;
                    tree.Nearest(p, ref squared);
                    // Sorting brings hits at nearly the same distance next to each other.
                    hits.Clear(); tree.Intersections(p, hits); hits.Sort();
                    int runs = 0; float previous = float.NegativeInfinity;
                    foreach (float d in hits)
                    {
                        // Hits within padding times 1e-5 of the previous one count once, as when
                        // the ray passes through an edge shared by two triangles.
                        if (d - previous > padding * 1e-5f) runs++;
                        previous = d;
                    }
                    // x varies fastest in the flat array, then y, then z.
                    values[(z * 65 + y) * 65 + x] = MathF.Sqrt(squared) * ((runs & 1) == 0 ? 1 : -1);
                }
            });
            return new() { Minimum = min, Step = step, Distances = values };
        }
        private static bool Finite(Vector3 p) => float.IsFinite(p.X) && float.IsFinite(p.Y) && float.IsFinite(p.Z);
    }

    /// <summary>
    /// An active volumetric clipper, expressed for the shader: a world-to-local transform
    /// plus a signed-distance <see cref="Grid"/>, together with the fixed per-clipper
    /// settings.
    /// </summary>
    public sealed class VolumeClipperField
    {
        public Matrix4x4 WorldToLocal { get; init; }
        public int Shape { get; init; }
        public Vector3 Size { get; init; }
        public float StartTransparency { get; init; }
        public float EndTransparency { get; init; }
        public float FadeDistance { get; init; }
        public bool Invert { get; init; }
        public VolumeClipperGrid? Grid { get; init; }
    }
}
