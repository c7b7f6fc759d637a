/*
 * Snapshots the open context's volume clippers and writes them to a binary file. For each clipped
 * target, the file holds a small expression graph that computes an opacity factor for any
 * render-space point. Capture copies each clipper's field, targets, driver ids and placements into
 * immutable Cutter records. Write then optionally dumps the grid samples and, per target,
 * multiplies together one Mask subgraph per cutter that lists it. Animated placements and a
 * turntable pose are folded into each cutter's transform before that. Each Program deduplicates
 * and folds nodes as they are emitted and is pruned before its nodes are serialized.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.VPGATopLevelObjects;

public sealed class RenderVolumeClippers
{
    public const string SceneFile = "volume-clippers.bin";
    public const string FrameFile = "volume-clipper-frame.bin";

    private readonly Cutter[] cutters;
    /// <summary>
    /// Distinct non-null grids in the order cutters first use them; mask nodes refer to a grid by
    /// its index here, and samples are written in this order.
    /// </summary>
    private readonly VolumeClipperGrid[] grids;
    private readonly WorldUpAxis up;
    private readonly IwVector3d origin;

    public bool Any => cutters.Length != 0;

    private RenderVolumeClippers(Cutter[] cutters, WorldUpAxis up, IwVector3d origin)
    {
        this.cutters = cutters;
        this.up = up;
        this.origin = origin;
        grids = cutters.Select(c => c.Field.Grid).Where(g => g is not null).Distinct().ToArray();
    }

    public static RenderVolumeClippers Capture(IwVector3d origin = default)
    {
        List<Cutter> cutters = [];
        // Only clippers whose CaptureField returns a field become cutters; the rest are dropped
        // silently.
        foreach (VolumeClipperNode clipper in Global.OpenContext.VolumeClippers.Clippers)
        {
            VolumeClipperField? field = clipper.CaptureField();
            if (field is not null)
            {
                AbsGeometricObject? cutter = clipper.CutterObject;
                // Driver is the cutter object id and Graphic the display object's GUID, or
                // Guid.Empty when there is none; DriverBase falls back to a default placement when
                // the cutter object is null.
                cutters.Add(new Cutter(field,
                    clipper.Targets.Select(t => t.ObjectId).ToArray(),
                    clipper.CutterObjectId,
                    (clipper.Parent as CreateVolumeClipperCmd)?.DisplayObject?.UniqueGUID ?? Guid.Empty,
                    clipper.Placement,
                    cutter is not null ? cutter.NodePlacement : new IwAxis2Placement(false)));
            }
        }
        return new RenderVolumeClippers(cutters.ToArray(), Global.EffectiveUpDirection, origin);
    }

    public void Write(string path, IReadOnlyDictionary<string, Guid> targets, bool includeGrids,
        IReadOnlyDictionary<Guid, IwAxis2Placement>? animation = null, Matrix4x4? turntable = null)
    {
        // With no cutters nothing is written at all, not even the header, so any existing file at
        // path is left as it was.
        if (!Any) return;

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        using BinaryWriter writer = new(File.Create(path));
        writer.Write(0x43565056u);
        writer.Write(1u);
        // The count is zero when grids are excluded, so a reader finds no grid blocks; each block
        // that is written starts with the integer 65 and is followed by every sample as a float.
        writer.Write(includeGrids ? grids.Length : 0);
        if (includeGrids)
        {
            foreach (VolumeClipperGrid grid in grids)
            {
                writer.Write(65);
                ReadOnlySpan<float> samples = grid.Samples.Span;
                foreach (float sample in samples) writer.Write(sample);
            }
        }

        // Targets that no cutter lists get no record; the count written next matches exactly the
        // records that follow.
        KeyValuePair<string, Guid>[] clipped = targets
            .Where(t => cutters.Any(c => Array.IndexOf(c.Targets, t.Value) >= 0))
            .ToArray();
        writer.Write(clipped.Length);
        foreach (KeyValuePair<string, Guid> target in clipped)
        {
            Program program = new();
            // The mask starts as constant 1; the Mul shortcut for a constant 1 operand makes the
            // first cutter's node the mask itself without adding a product node.
            int mask = program.Const(1f);
            foreach (Cutter cutter in cutters.Where(c => Array.IndexOf(c.Targets, target.Value) >= 0))
            {
                Matrix4x4 worldToLocal = cutter.Field.WorldToLocal;
                // With animation, the local placement is rebuilt and inverted instead of using the
                // captured WorldToLocal. The cutter's local placement is composed with the
                // driver's animated pose taken relative to DriverBase, then with the graphic's
                // animated pose. Missing ids fall back to a default placement.
                if (animation is not null)
                {
                    IwAxis2Placement local = cutter.Local;
                    if (cutter.Driver != Guid.Empty)
                    {
                        IwAxis2Placement driven = animation.GetValueOrDefault(cutter.Driver, new IwAxis2Placement(false));
                        local = local.TransformAxis2PlacementWithScale(cutter.DriverBase.TransformAxis2PlacementWithScale(driven));
                    }
                    local = local.TransformAxis2PlacementWithScale(animation.GetValueOrDefault(cutter.Graphic, new IwAxis2Placement(false)));
                    if (!Matrix4x4.Invert(Matrix(local), out worldToLocal))
                        throw new InvalidOperationException("Singular animated volume clipper.");
                }

                Matrix4x4 renderToWorld = RenderToWorld();
                // The turntable pose only affects cutters with a driver; under System.Numerics
                // row-vector order, its inverse is applied before renderToWorld.
                if (cutter.Driver != Guid.Empty && turntable is { } pose)
                {
                    if (!Matrix4x4.Invert(pose, out Matrix4x4 inversePose))
                        throw new InvalidOperationException("Invalid turntable pose.");
                    renderToWorld = inversePose * renderToWorld;
                }

                // renderToWorld * worldToLocal maps a render-space point straight into the
                // cutter's local space, which is what Mask expects as its input transform.
                mask = program.Mul(mask, program.Mask(cutter.Field, renderToWorld * worldToLocal, Array.IndexOf(grids, cutter.Field.Grid)));
            }

            // Pruning compacts the indices, so the output index written below must be the remapped
            // one returned here.
            mask = program.Prune(mask);
            // Each record is laid out as name byte length, UTF-8 name, node count, output node
            // index, then per node: Op, A, B, C as ints and Value as a float.
            byte[] name = Encoding.UTF8.GetBytes(target.Key);
            writer.Write(name.Length);
            writer.Write(name);
            writer.Write(program.Nodes.Count);
            writer.Write(mask);
            foreach (Program.Node node in program.Nodes)
            {
                writer.Write(node.Op);
                writer.Write(node.A);
                writer.Write(node.B);
                writer.Write(node.C);
                writer.Write(node.Value);
            }
        }
    }

    /// <summary>
    /// Rows are the images of the unit axes under FromZUp, with origin as the translation row, for
    /// use with row vectors.
    /// </summary>
    private Matrix4x4 RenderToWorld()
    {
        IwVector3d x = RenderCoordinateSystem.FromZUp(new IwVector3d(1d, 0d, 0d), up);
        IwVector3d y = RenderCoordinateSystem.FromZUp(new IwVector3d(0d, 1d, 0d), up);
        IwVector3d z = RenderCoordinateSystem.FromZUp(new IwVector3d(0d, 0d, 1d), up);
        return new Matrix4x4(
            (float)x.x, (float)x.y, (float)x.z, 0f,
            (float)y.x, (float)y.y, (float)y.z, 0f,
            (float)z.x, (float)z.y, (float)z.z, 0f,
            (float)origin.x, (float)origin.y, (float)origin.z, 1f);
    }

    /// <summary>
    /// Copies the 3x3 part and translation row of the placement matrix, scale included, and forces
    /// the fourth column to (0,0,0,1).
    /// </summary>
    private static Matrix4x4 Matrix(IwAxis2Placement pose)
    {
        IwMatrix m = pose.GetIwMatrixWithScale();
        return new Matrix4x4(
            (float)m[0, 0], (float)m[0, 1], (float)m[0, 2], 0f,
            (float)m[1, 0], (float)m[1, 1], (float)m[1, 2], 0f,
            (float)m[2, 0], (float)m[2, 1], (float)m[2, 2], 0f,
            (float)m[3, 0], (float)m[3, 1], (float)m[3, 2], 1f);
    }

    private sealed record Cutter(VolumeClipperField Field, Guid[] Targets, Guid Driver, Guid Graphic,
        IwAxis2Placement Local, IwAxis2Placement DriverBase);

    /// <summary>
    /// Expression DAG whose operands always precede the node using them. Op 0 is a constant in
    /// Value, ops 1–3 read the input coordinates, and ops 4–13 are arithmetic. Op 14 samples a grid
    /// at the cell given by A, B, C, with the grid index in Value.
    /// </summary>
    private sealed class Program
    {
        internal readonly List<Node> Nodes = [];
        /// <summary>
        /// Record struct equality compares all five fields, so emitting an identical node returns
        /// the existing index and shared subexpressions are stored once.
        /// </summary>
        private readonly Dictionary<Node, int> cache = [];

        internal readonly record struct Node(int Op, int A, int B, int C, float Value);

        private int Emit(int op, int a = -1, int b = -1, int c = -1, float value = 0f)
        {
            // Unary ops 10, 11 and 13 pass b = -1, so constB is true and y is 0. Example:
            // Mul(Const(2), Const(3)) folds to Const(6). Division by zero folds to 0, and a
            // negative sqrt input folds to 0.
            if (op >= 4 && op <= 13)
            {
                bool constA = Nodes[a].Op == 0;
                bool constB = b < 0 || Nodes[b].Op == 0;
                float x = Nodes[a].Value;
                float y = b >= 0 ? Nodes[b].Value : 0f;
                if (constA & constB)
                {
                    float result = op switch
                    {
                        4 => x + y,
                        5 => x - y,
                        6 => x * y,
                        7 => y != 0f ? x / y : 0f,
                        8 => MathF.Min(x, y),
                        9 => MathF.Max(x, y),
                        10 => MathF.Abs(x),
                        11 => MathF.Sqrt(MathF.Max(0f, x)),
                        12 => x > y ? 1f : 0f,
                        13 => MathF.Floor(x),
                        _ => 0f,
                    };
                    return Const(result);
                }
                // Multiplying by 0 yields constant 0, and multiplying by 1, adding 0, subtracting
                // 0 or dividing by 1 returns the other operand, so no node is added.
                if (op == 6)
                {
                    if (constA && x == 0f || constB && y == 0f) return Const(0f);
                    if (constA && x == 1f) return b;
                    if (constB && y == 1f) return a;
                }
                if ((op == 4 || op == 5) && constB && y == 0f) return a;
                if (op == 4 && constA && x == 0f) return b;
                if (op == 7 && constB && y == 1f) return a;
            }

            // Folded results pass through here via Const, so a fold that overflows, such as 1e30 *
            // 1e30, throws instead of storing infinity.
            if (!float.IsFinite(value))
                throw new InvalidDataException("Nonfinite volume clipper parameter.");

            Node node = new(op, a, b, c, value);
            if (cache.TryGetValue(node, out int existing)) return existing;
            int index = Nodes.Count;
            Nodes.Add(node);
            cache.Add(node, index);
            return index;
        }

        internal int Const(float value) => Emit(0, value: value);

        /// <summary>
        /// Operands always have lower indices, so one backward sweep marks every node the output
        /// depends on. One forward pass then compacts the nodes, and each operand's remap entry is
        /// already set when it is read. The cache is cleared because its indices are stale.
        /// </summary>
        internal int Prune(int output)
        {
            bool[] live = new bool[Nodes.Count];
            live[output] = true;
            for (int i = Nodes.Count - 1; i >= 0; i--)
            {
                if (!live[i]) continue;
                Node node = Nodes[i];
                if (node.A >= 0) live[node.A] = true;
                if (node.B >= 0) live[node.B] = true;
                if (node.C >= 0) live[node.C] = true;
            }

            List<Node> kept = [];
            int[] remap = new int[Nodes.Count];
            for (int i = 0; i < Nodes.Count; i++)
            {
                if (!live[i]) continue;
                Node node = Nodes[i];
                remap[i] = kept.Count;
                kept.Add(node with
                {
                    A = node.A >= 0 ? remap[node.A] : -1,
                    B = node.B >= 0 ? remap[node.B] : -1,
                    C = node.C >= 0 ? remap[node.C] : -1,
                });
            }

            Nodes.Clear();
            Nodes.AddRange(kept);
            cache.Clear();
            return remap[output];
        }

        private int Add(int a, int b) => Emit(4, a, b);
        private int Sub(int a, int b) => Emit(5, a, b);
        internal int Mul(int a, int b) => Emit(6, a, b);
        private int Div(int a, int b) => Emit(7, a, b);
        private int Min(int a, int b) => Emit(8, a, b);
        private int Max(int a, int b) => Emit(9, a, b);
        private int Greater(int a, int b) => Emit(12, a, b);
        private int Clamp(int a, float lo, float hi) => Min(Max(a, Const(lo)), Const(hi));
        private int Lerp(int a, int b, int t) => Add(a, Mul(Sub(b, a), t));

        /// <summary>
        /// Square root of the sum of squared components.
        /// </summary>
        private int Length(int[] p) => Emit(11, p.Select(v => Mul(v, v)).Aggregate(Add));

        private int[] Normalize(int[] p)
        {
            // The length is floored at 1e-12, so a zero vector normalizes to zero instead of
            // dividing by zero.
            int length = Max(Length(p), Const(1e-12f));
            return p.Select(v => Div(v, length)).ToArray();
        }

        /// <summary>
        /// Row vector times matrix; the translation row is added only for points, so directions
        /// ignore it.
        /// </summary>
        private int[] Transform(int[] p, Matrix4x4 m, bool point)
        {
            return
            [
                Add(Add(Add(Mul(p[0], Const(m.M11)), Mul(p[1], Const(m.M21))), Mul(p[2], Const(m.M31))), Const(point ? m.M41 : 0f)),
                Add(Add(Add(Mul(p[0], Const(m.M12)), Mul(p[1], Const(m.M22))), Mul(p[2], Const(m.M32))), Const(point ? m.M42 : 0f)),
                Add(Add(Add(Mul(p[0], Const(m.M13)), Mul(p[1], Const(m.M23))), Mul(p[2], Const(m.M33))), Const(point ? m.M43 : 0f)),
            ];
        }

        /// <summary>
        /// Builds a signed distance and normal in cutter-local space, maps the distance to an
        /// inside weight, blends the transparencies and returns opacity as 1 minus transparency,
        /// clamped to 0..1.
        /// </summary>
        internal int Mask(VolumeClipperField field, Matrix4x4 inverse, int gridIndex)
        {
            int zero = Const(0f);
            int one = Const(1f);
            int[] p = Transform([Emit(1), Emit(2), Emit(3)], inverse, true);
            int distance;
            int[] normal;
            int inside;

            if (field.Shape == 0)
            {
                // Plane z = 0: the distance is the local z coordinate, positive above.
                distance = p[2];
                normal = [zero, zero, one];
            }
            else if (field.Shape == 2)
            {
                // Sphere of radius Size.X. Example: p = (3,4,0), radius 2 gives distance 5 − 2 =
                // 3.
                distance = Sub(Length(p), Const(field.Size.X));
                normal = Normalize(p);
            }
            else if (field.Shape == 1)
            {
                // Box with half extents Size/2. Example: size (2,2,2) and p = (3,0,0) give d =
                // (2,−1,−1), outside = (2,0,0) and distance 2 + min(2,0) = 2.
                int[] d = Enumerable.Range(0, 3).Select(i => Sub(Emit(10, p[i]), Const(field.Size[i] * 0.5f))).ToArray();
                int[] outside = d.Select(v => Max(v, zero)).ToArray();
                int length = Length(outside);
                distance = Add(length, Min(d.Aggregate(Max), zero));
                // Per-component sign is +1 or −1, and a zero coordinate counts as +1.
                int[] sign = p.Select(v => Sub(one, Mul(Const(2f), Greater(zero, v)))).ToArray();
                // One-hot choice of the face axis with the largest d; ties go to x, then y, so
                // exactly one axis is 1.
                int xAxis = Mul(Sub(one, Greater(d[1], d[0])), Sub(one, Greater(d[2], d[0])));
                int yAxis = Mul(Sub(one, xAxis), Sub(one, Greater(d[2], d[1])));
                int[] axis = [xAxis, yAxis, Sub(one, Add(xAxis, yAxis))];
                // Outside the box the normal is the normalized outside vector; inside, it is the
                // chosen face axis.
                int isOutside = Greater(length, Const(1e-12f));
                normal = Enumerable.Range(0, 3)
                    .Select(i => Mul(sign[i], Lerp(axis[i], Div(outside[i], Max(length, Const(1e-12f))), isOutside)))
                    .ToArray();
            }
            else
            {
                VolumeClipperGrid grid = field.Grid ?? throw new InvalidDataException("Missing mesh cutter field.");
                // q is the position in grid cells. bounded is clamped to 0..64, and the cell is
                // capped at 63 so the upper corner cell+1 stays within 64. At q = 64 this gives t
                // = 1.
                int[] q = Enumerable.Range(0, 3).Select(i => Div(Sub(p[i], Const(grid.Minimum[i])), Const(grid.Step[i]))).ToArray();
                int[] bounded = q.Select(v => Clamp(v, 0f, 64f)).ToArray();
                int[] cell = bounded.Select(v => Min(Emit(13, v), Const(63f))).ToArray();
                int[] t = Enumerable.Range(0, 3).Select(i => Sub(bounded[i], cell[i])).ToArray();
                int[,,] v = new int[2, 2, 2];
                for (int z = 0; z < 2; z++)
                {
                    for (int y = 0; y < 2; y++)
                    {
                        for (int x = 0; x < 2; x++)
                        {
                            // Eight corner lookups, with the grid index carried in Value.
                            v[x, y, z] = Emit(14, Add(cell[0], Const(x)), Add(cell[1], Const(y)), Add(cell[2], Const(z)), gridIndex);
                        }
                    }
                }

                int Bilinear(int z) => Lerp(Lerp(v[0, 0, z], v[1, 0, z], t[0]), Lerp(v[0, 1, z], v[1, 1, z], t[0]), t[1]);

                int value = Lerp(Bilinear(0), Bilinear(1), t[2]);
                // dx, dy and dz are corner differences across the cell; dividing by Step below
                // turns them into per-unit slopes.
                int dx = Lerp(Lerp(Sub(v[1, 0, 0], v[0, 0, 0]), Sub(v[1, 1, 0], v[0, 1, 0]), t[1]),
                    Lerp(Sub(v[1, 0, 1], v[0, 0, 1]), Sub(v[1, 1, 1], v[0, 1, 1]), t[1]), t[2]);
                int dy = Lerp(Lerp(Sub(v[0, 1, 0], v[0, 0, 0]), Sub(v[1, 1, 0], v[1, 0, 0]), t[0]),
                    Lerp(Sub(v[0, 1, 1], v[0, 0, 1]), Sub(v[1, 1, 1], v[1, 0, 1]), t[0]), t[2]);
                int dz = Sub(Bilinear(1), Bilinear(0));
                // extension is how far the point lies beyond the grid box in local units. Example:
                // q.x = 66 with Step 0.5 adds 1 to the distance.
                int[] extension = Enumerable.Range(0, 3).Select(i => Mul(Sub(q[i], bounded[i]), Const(grid.Step[i]))).ToArray();
                distance = Add(value, Length(extension));
                int[] direction = Normalize(extension);
                int[] derivative = [dx, dy, dz];
                // The sampled gradient only contributes while q lies within 0..64 on that axis;
                // beyond that only the direction out of the box counts.
                normal = Enumerable.Range(0, 3)
                    .Select(i => Add(direction[i], Mul(Div(derivative[i], Const(grid.Step[i])),
                        Mul(Sub(one, Greater(zero, q[i])), Sub(one, Greater(q[i], Const(64f)))))))
                    .ToArray();
            }

            if (field.FadeDistance > 0f)
            {
                // Rescales the local distance by the length of the normal mapped through the
                // transposed render-to-local matrix, floored at 1e-6.
                distance = Div(distance, Max(Length(Transform(normal, Matrix4x4.Transpose(inverse), false)), Const(1e-06f)));
            }

            if (field.FadeDistance > 0f)
            {
                // Smoothstep over a band of width FadeDistance: distance 0 gives t = 0.5 and
                // inside = 0.5, while distance ≤ −FadeDistance/2 gives 1.
                int t = Clamp(Sub(Const(0.5f), Div(distance, Const(field.FadeDistance))), 0f, 1f);
                inside = Mul(Mul(t, t), Sub(Const(3f), Mul(Const(2f), t)));
            }
            else
            {
                // Hard edge: inside is 1 when distance ≤ 0 and 0 otherwise.
                inside = Sub(one, Greater(distance, zero));
            }

            if (field.Invert)
            {
                inside = Sub(one, inside);
            }

            // Example: StartTransparency 0, EndTransparency 1 and inside 1 give transparency 1 and
            // returned opacity 0.
            return Clamp(Sub(one, Lerp(Const(field.StartTransparency), Const(field.EndTransparency), inside)), 0f, 1f);
        }
    }
}
