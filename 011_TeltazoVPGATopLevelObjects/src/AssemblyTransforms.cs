/*
 * Computes and caches world placements for nodes nested in assemblies, using 4x4 matrices that
 * hold their translation in the bottom row, so a world is the local matrix times the parent world.
 * World and the private Evaluate climb through ParentAssembly and cache authored and
 * animation-preview results per node until Invalidate runs or the hierarchy revision changes.
 * SetWorld, EditPlacement and ConvertLayout write local transforms back so that requested or
 * captured worlds hold. CopyBrep and TransformBrep mount a referenced solid at an occurrence's
 * world by splitting a general affine matrix into rotations, axis scales and an optional mirror.
 * AssemblyTransformSnapshot records the authored frames along one occurrence's assembly chain so
 * its world can be recomputed later under per-node deltas without reading the live tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
namespace Teltazo.VPGATopLevelObjects;
/// <summary>
/// Composes assembly transforms and writes finite world placements using
/// the existing authored local transform.
/// </summary>
public static class AssemblyTransforms
{
    /// <summary>
    /// Global cache stamp; it starts at 0 and only increases, so a stamp of -1 never matches it.
    /// </summary>
    static long revision;

    /// <summary>
    /// Caches hold weak references to their nodes. Bumping the global
    /// revision makes every cached placement be recomputed.
    /// </summary>
    public static void Invalidate()
        => System.Threading.Interlocked.Increment(ref revision);

    /// <summary>
    /// One Cache per node, keyed weakly, so an entry is released together with its node.
    /// </summary>
    readonly static System.Runtime.CompilerServices.ConditionalWeakTable<AbsGeometricObject, Cache> caches = new();

    sealed class Cache
    {
        /// <summary>
        /// Authored world: the local matrix times the parent assembly's authored world.
        /// </summary>
        public IwMatrix? Authored;
        /// <summary>
        /// World with this node's and every ancestor's animation preview delta applied.
        /// </summary>
        public IwMatrix? Preview;
        /// <summary>
        /// Stamps of the global and hierarchy revisions at computation time; -1 marks an entry that
        /// has never been computed.
        /// </summary>
        public long Revision = -1, Hierarchy = -1;
    }

    /// <summary>
    /// Every call builds a new matrix, so callers such as TransformBrep may overwrite its entries.
    /// </summary>
    public static IwMatrix Identity
        => new IwAxis2Placement(false).GetIwMatrixWithScale();

    public static IwMatrix Multiply(IwMatrix a, IwMatrix b)
    {
        // Writes into a fresh 4x4 result, so the caller gets a new matrix each time.
        var c = new IwMatrix(4, 4);
        a.Multiply(b, c);
        return c;
    }

    public static IwMatrix Inverse(IwMatrix value)
    {
        // The Pack/Unpack round trip makes a copy, so the in-place Invert never changes the
        // caller's matrix.
        var actual = Unpack(Pack(value));
        if (!actual.Invert())
            throw new InvalidOperationException(
                "An assembly placement must be invertible.");
        return actual;
    }

    public static double[] Pack(IwMatrix matrix)
    {
        // The packed array is row-major.
        var values = new double[16];
        // Element [r, c] lands at index r*4+c; for example, [3, 1] becomes index 13.
        for (var r = 0; r < 4; r++)
            for (var c = 0; c < 4; c++)
                values[r * 4 + c] = matrix[r, c];
        return values;
    }

    public static IwMatrix Unpack(double[] values)
    {
        // Reads the first 16 entries in row-major order; a shorter array throws
        // IndexOutOfRangeException.
        var matrix = new IwMatrix(4, 4);
        for (var r = 0; r < 4; r++)
            for (var c = 0; c < 4; c++)
                matrix[r, c] = values[r * 4 + c];
        return matrix;
    }

    public static void Validate(IwMatrix value)
    {
        // The translation is in row 3, so column 3 must be (0, 0, 0, 1) within 1e-10 for the
        // matrix to be affine.
        if (Pack(value).Any(v => !double.IsFinite(v))
            || Math.Abs(value[3, 3] - 1) > 1e-10
            || Math.Abs(value[0, 3]) + Math.Abs(value[1, 3])
                + Math.Abs(value[2, 3]) > 1e-10)
            throw new ArgumentException(
                "An assembly requires a finite affine placement.");
        // Rejects finite affine matrices that cannot be inverted; that failure surfaces as
        // InvalidOperationException, not ArgumentException.
        Inverse(value);
    }

    public static VPGAAssemblyObject? ParentAssembly(GraphNode node)
    {
        // Starts at the node's parent and skips non-assembly ancestors, so the result is the
        // nearest enclosing assembly, never the node itself.
        var seen = new HashSet<GraphNode>();
        for (var parent = node.Parent; parent is not null; parent = parent.Parent)
        {
            if (!seen.Add(parent))
                throw new InvalidDataException("Assembly parent cycle.");
            if (parent is VPGAAssemblyObject assembly)
                return assembly;
        }
        return null;
    }

    public static VPGAAssemblyObject? RootAssembly(GraphNode node)
    {
        // An assembly counts as its own starting point; any other node starts from its nearest
        // assembly ancestor.
        var start = node as VPGAAssemblyObject ?? ParentAssembly(node);
        if (start is null)
            return null;
        var seen = new HashSet<VPGAAssemblyObject> { start };
        while (ParentAssembly(start) is { } up)
        {
            if (!seen.Add(up))
                throw new InvalidDataException("Assembly parent cycle.");
            start = up;
        }
        return start;
    }

    public static IwMatrix World(AbsGeometricObject node, bool preview = true)
    {
        // A temporary world overrides the cached preview; the copy keeps callers from altering the
        // stored matrix.
        if (preview && node.TemporaryWorldTransform is not null)
            return Unpack(Pack(node.TemporaryWorldTransform));
        var cache = Evaluate(node, []);
        // Returns a copy, so changes made by the caller cannot corrupt the cached matrices.
        return Unpack(Pack(preview ? cache.Preview! : cache.Authored!));
    }

    static Cache Evaluate(AbsGeometricObject node, HashSet<AbsGeometricObject> visiting)
    {
        // The visiting set catches cycles across the recursive parent evaluations; the finally
        // block removes the node so that a failure leaves the set clean.
        if (!visiting.Add(node))
            throw new InvalidDataException("Assembly placement cycle.");
        try
        {
            // Stamps are read before any work, so a bump made during the computation leaves an
            // older stamp and forces another pass on the next call.
            var startRevision = revision;
            var startHierarchy = GraphNode.HierarchyRevision;
            var cache = caches.GetOrCreateValue(node);
            // A cached entry is reused whenever both stamps match, so an edit to a local transform
            // takes effect only after Invalidate or a hierarchy revision change.
            if (cache.Revision == revision && cache.Hierarchy == GraphNode.HierarchyRevision)
                return cache;

            var parentAssembly = ParentAssembly(node);
            var parent = parentAssembly is null ? null : Evaluate(parentAssembly, visiting);
            var parentWorld = parent?.Authored ?? Identity;
            cache.Authored = Multiply(node.LocalTransformMatrix, parentWorld);
            var local = node.HasAnimationPreview
                ? Multiply(cache.Authored, node.AnimationPreviewDelta.GetIwMatrixWithScale())
                : cache.Authored;
            // The preview is re-expressed relative to the parent's authored world and then mounted
            // on the parent's preview, so ancestor preview deltas carry down to every child.
            cache.Preview = parent is null
                ? local
                : Multiply(Multiply(local, Inverse(parentWorld)), parent.Preview!);
            cache.Revision = startRevision;
            cache.Hierarchy = startHierarchy;
            return cache;
        }
        finally { visiting.Remove(node); }
    }

    /// <summary>
    /// Largest linear singular value of an assembly transform. It fixes the
    /// absolute scale for interpreting nearly singular affine matrices.
    /// </summary>
    public static double MaximumLengthScale(IwMatrix world)
    {
        // The largest absolute entry normalizes the matrix before squaring, which avoids overflow
        // or underflow in the normal matrix.
        double magnitude = 0;
        for (var r = 0; r < 3; r++)
            for (var c = 0; c < 3; c++)
            {
                if (!double.IsFinite(world[r, c]))
                    throw new ArgumentException("Non-finite world transform.");
                magnitude = Math.Max(magnitude, Math.Abs(world[r, c]));
            }
        // An all-zero linear part returns 0 and skips the eigen solve.
        if (magnitude == 0)
            return 0;
        // Builds A·Aᵀ/magnitude², whose eigenvalues are the squared singular values divided by
        // magnitude². With first as the largest, diag(2,3,4) gives magnitude 4, normal diag(0.25,
        // 0.5625, 1) and a result of 4·√1 = 4.
        var normal = new Mat3();
        for (var r = 0; r < 3; r++)
            for (var c = 0; c < 3; c++)
                for (var k = 0; k < 3; k++)
                    normal[r, c] += world[r, k] / magnitude * (world[c, k] / magnitude);
        var values = new Mat3();
        double first = 0, second = 0, third = 0;
        Eigen3x3.SymmetricEigenDecomposition(
            normal, out values, out first, out second, out third, 32, 1e-12, true);
        return magnitude * Math.Sqrt(Math.Max(0, first));
    }

    public static IwAxis2Placement EditingPlacement(IwMatrix matrix)
    {
        // Rows 0 to 2 are the transformed axes and row 3 is the origin; each row's length becomes
        // that axis's scale.
        var xDirection = new IwVector3d(matrix[0, 0], matrix[0, 1], matrix[0, 2]);
        var yDirection = new IwVector3d(matrix[1, 0], matrix[1, 1], matrix[1, 2]);
        var zDirection = new IwVector3d(matrix[2, 0], matrix[2, 1], matrix[2, 2]);
        var xLength = xDirection.Length();
        var yLength = yDirection.Length();
        var zLength = zDirection.Length();
        xDirection.Unitize();
        yDirection.Unitize();
        var crossed = new IwVector3d(
            xDirection.y * yDirection.z - xDirection.z * yDirection.y,
            xDirection.z * yDirection.x - xDirection.x * yDirection.z,
            xDirection.x * yDirection.y - xDirection.y * yDirection.x);
        // When the z row points against x×y the frame is left-handed, and the z scale is returned
        // negative. For example, diag(2,3,-4) gives the scale (2, 3, -4).
        var sharedOrientation = crossed.x * zDirection.x
            + crossed.y * zDirection.y + crossed.z * zDirection.z;
        return new IwAxis2Placement(
            new IwVector3d(matrix[3, 0], matrix[3, 1], matrix[3, 2]),
            xDirection, yDirection) {
            Scale = new IwVector3d(
                xLength, yLength, sharedOrientation < 0 ? -zLength : zLength)
        };
    }

    /// <summary>
    /// Returns the explicit BRep stored by the canonical occurrence. A
    /// reference node is only a mounted occurrence and cannot store shape data.
    /// </summary>
    public static VPGABrepObject? BrepDefinition(this AbsGeometricObject occurrence)
    {
        // Follows reference links until a non-reference node is reached; a non-BRep endpoint
        // yields null.
        var seen = new HashSet<AbsGeometricObject>();
        while (occurrence is VPGAReferenceObject reference)
        {
            if (!seen.Add(occurrence))
                throw new InvalidDataException("BRep reference cycle.");
            occurrence = reference.ObjectBeingReferenced;
        }
        return occurrence as VPGABrepObject;
    }

    public static IwBrep? CopyBrep(
        this AbsGeometricObject occurrence,
        AbsGeometricObject? coordinateFrame = null)
    {
        // A null result covers both a missing definition and a definition with no shape.
        var sourceBrep = BrepDefinition(occurrence)?.Brep;
        if (sourceBrep is null)
            return null;

        // The shape is stored in its own coordinate frame. The world transform
        // mounts that explicit definition for this particular occurrence.
        var transform = World(occurrence, preview: false);
        // Re-expresses the mounted shape in the given frame's authored geometry coordinates
        // instead of world coordinates.
        if (coordinateFrame is not null)
            transform = Multiply(
                transform, Inverse(coordinateFrame.AuthoredGeometryTransformMatrix));

        // The caller owns the returned copy; on any failure the partly transformed copy is
        // disposed before the exception propagates.
        var copy = new IwBrep(sourceBrep);
        try
        {
            copy.IDMappersGenerateUsingExistingUniqueIDs();
            TransformBrep(copy, transform);
            return copy;
        }
        catch
        {
            copy.Dispose();
            throw;
        }
    }

    public static void TransformBrep(IwBrep brep, IwMatrix transform)
    {
        // A non-affine, non-finite or singular transform fails here, before the solid is changed.
        Validate(transform);
        var scriptPlacement = EditingPlacement(transform);
        var scriptMatrix = scriptPlacement.GetIwMatrixWithScale();
        var magnitude = MaximumLengthScale(transform);
        // The shortcut needs the rebuilt frame-and-scale matrix to match every linear entry within
        // magnitude·1e-12. Rows that are not mutually perpendicular, such as a shear with rows
        // (1,0,0), (1,1,0), (0,0,1), cannot be matched and take the decomposition path.
        var alreadyPositiveQr = true;
        // Treat the scale-only matrix generated by EditingPlacement as the
        // same transform when it reproduces the linear part.
        for (var r = 0; r < 3; r++)
            for (var c = 0; c < 3; c++)
                if (Math.Abs(scriptMatrix[r, c] - transform[r, c])
                    > magnitude * 1e-12)
                    alreadyPositiveQr = false;

        void ApplyWithScale(
            IwAxis2Placement rotation,
            IwVector3d scale)
        {
            // The mirror is applied first and the z scale is made positive, so the kernel receives
            // only positive scales.
            var reflected = scale.z < 0;
            if (reflected)
            {
                // A negative scale is applied as a mirror on the NURBS form.
                brep.TurnToNURBS();
                brep.Mirror(new IwAxis2Placement(true));
                scale.z = -scale.z;
            }
            // The placement's own scale is reset to ones so the scale is passed only once, through
            // the second argument.
            rotation.Scale = new IwVector3d(1, 1, 1);
            brep.Transform(rotation, scale);
            if (reflected || !IwMath.AreSame(scale.x, scale.y)
                || !IwMath.AreSame(scale.x, scale.z))
            {
                // Restore analytic surfaces and curves after a mirror or a
                // non-uniform scale.
                var previousEditing = brep.EditingEnabled;
                try
                {
                    brep.EditingEnabled = true;
                    brep.ConvertSurfacesToAnalytics();
                    brep.ConvertCurvesToAnalytics(out _, out _);
                }
                finally { brep.EditingEnabled = previousEditing; }
            }
        }

        if (alreadyPositiveQr)
        {
            ApplyWithScale(scriptPlacement, scriptPlacement.Scale);
            return;
        }

        // General case: the linear part is split into a rotation onto principal axes, a scale
        // along those axes, and a remaining rotation.
        var normal = new Mat3();
        for (var r = 0; r < 3; r++)
            for (var c = 0; c < 3; c++)
                for (var k = 0; k < 3; k++)
                    normal[r, c] += transform[r, k] / magnitude
                        * (transform[c, k] / magnitude);
        var values = new Mat3();
        double first = 0, second = 0, third = 0;
        Eigen3x3.SymmetricEigenDecomposition(
            normal, out values, out first, out second, out third, 32, 1e-15,
            true);
        // The principal scales are the singular values, computed from normalized eigenvalues and
        // multiplied back by magnitude.
        var scales = new[] {
            Math.Sqrt(Math.Max(0, first)) * magnitude,
            Math.Sqrt(Math.Max(0, second)) * magnitude,
            Math.Sqrt(Math.Max(0, third)) * magnitude
        };
        // Validate accepts any invertible matrix, but a singular value at or below magnitude·1e-12
        // (for example 1e-13 when magnitude is 1) is still rejected as too degenerate for solid
        // operations.
        if (scales.Any(scale => !double.IsFinite(scale) || scale <= magnitude * 1e-12))
            throw new InvalidOperationException(
                "Assembly placement is too close to singular for a solid operation.");
        // When the three principal directions form a left-handed set, the third is negated so the
        // pre-rotation stays a proper rotation. The reflection then shows up in qr and reaches the
        // z scale through editingPlacement.Scale.z.
        var orientationDot = new IwVector3d(values[0, 0], values[0, 1], values[0, 2])
            * new IwVector3d(values[1, 0], values[1, 1], values[1, 2]);
        if (orientationDot.Dot(
                new IwVector3d(values[2, 0], values[2, 1], values[2, 2])) < 0)
            for (var r = 0; r < 3; ++r)
                values[r, 2] = -values[r, 2];

        // Project the linear part onto the principal axes and divide by the
        // singular values to obtain the rotation part.
        var qr = Identity;
        // Each row c of qr is the linear part projected on principal direction c and divided by
        // scales[c], which leaves unit-length rotation rows.
        for (var c = 0; c < 3; ++c)
        {
            qr[c, 0] = 0;
            qr[c, 1] = 0;
            qr[c, 2] = 0;
            for (var r = 0; r < 3; ++r)
                for (var k = 0; k < 3; ++k)
                    qr[c, k] += values[r, c] * transform[r, k] / scales[c];
        }
        // The translation is carried over unchanged, so the final placement also moves the solid
        // to its world origin.
        qr[3, 0] = transform[3, 0];
        qr[3, 1] = transform[3, 1];
        qr[3, 2] = transform[3, 2];

        // Rotate the solid onto its principal axes before scaling.
        brep.Transform(new IwAxis2Placement(
            IwVector3d.Zero,
            new IwVector3d(values[0, 0], values[0, 1], values[0, 2]),
            new IwVector3d(values[1, 0], values[1, 1], values[1, 2])), null);

        // The sign of the qr frame's z scale carries a reflection into ApplyWithScale, which
        // mirrors the solid for a negative value.
        var editingPlacement = EditingPlacement(qr);
        ApplyWithScale(
            editingPlacement,
            new IwVector3d(scales[0], scales[1], Math.Sign(editingPlacement.Scale.z) * scales[2]));
    }

    public static void SetWorld(AbsGeometricObject node, IwMatrix world)
    {
        // Assemblies are read with their authored worlds, so the stored local excludes animation
        // preview. A root node stores the world directly as its local.
        Validate(world);
        var parent = ParentAssembly(node);
        node.LocalTransformMatrix = parent is null
            ? world
            : Multiply(world, Inverse(World(parent, false)));
    }

    public static void EditPlacement(
        AbsGeometricObject node, IwAxis2Placement placement)
    {
        // The delta is taken between frame matrices: when the current world is exactly a frame
        // with axis scales, World·delta reproduces the requested placement's matrix.
        var currentEditingFrame = EditingPlacement(World(node, false));
        var delta = Multiply(Inverse(currentEditingFrame.GetIwMatrixWithScale()),
            placement.GetIwMatrixWithScale());
        // A direct assembly edit explicitly chooses a hierarchical root.
        if (node is VPGAAssemblyObject assembly
            && assembly.TransformLayout == AssemblyTransformLayout.FlattenedToLeaves)
            ConvertLayout(RootAssembly(assembly)!, AssemblyTransformLayout.Hierarchical);
        // World is read again here because a layout conversion may have changed the assembly's
        // local transform.
        SetWorld(node, Multiply(World(node, false), delta));
    }

    /// <summary>
    /// Yields the root first, followed by every geometric descendant.
    /// </summary>
    public static IEnumerable<AbsGeometricObject> Geometry(VPGAAssemblyObject root)
        => new AbsGeometricObject[] { root }.Concat(root.GetChildrenRecursive<AbsGeometricObject>());

    /// <summary>
    /// Converts a root and every contained assembly together. The world
    /// transforms of all non-assembly children remain fixed.
    /// </summary>
    public static void ConvertLayout(VPGAAssemblyObject root,
                                      AssemblyTransformLayout layout)
    {
        // Only the true top assembly is accepted, so every assembly in one tree always shares a
        // single layout.
        if (RootAssembly(root) is not { } actualRoot || actualRoot != root)
            throw new InvalidOperationException(
                "Convert the entire assembly root together.");
        // Only the root's layout is compared; a matching layout returns without touching any
        // descendant.
        if (root.TransformLayout == layout)
            return;
        var assemblies = Geometry(root).ToArray();
        if (assemblies.Any(node => node.HasAnimationPreview))
            throw new InvalidOperationException(
                "Stop animation preview before changing the assembly layout.");
        // Authored worlds of the root and every descendant are captured before any local transform
        // changes, then reapplied to non-assembly nodes below.
        var worlds = assemblies.ToDictionary(n => n, n => World(n, false));
        var componentAssemblies = assemblies.OfType<VPGAAssemblyObject>()
            .ToArray();
        // The directional transition stores a snapshot of each assembly's
        // local transform and resets it. The reverse transition restores
        // that hierarchical snapshot.
        if (layout == AssemblyTransformLayout.FlattenedToLeaves)
            foreach (var component in componentAssemblies)
            {
                // Flattening moves all placement into the leaves, with the root and every nested
                // assembly set to identity.
                component.HierarchyRestoreTransform
                    = Pack(component.LocalTransformMatrix);
                component.LocalTransformMatrix = Identity;
            }
        else
            foreach (var component in componentAssemblies)
                component.LocalTransformMatrix = component.HierarchyRestoreTransform
                    is { } restore ? Unpack(restore) : Identity;
        // Restore every non-assembly world transform captured before the change.
        foreach (var node in assemblies.Where(n => n is not VPGAAssemblyObject))
            SetWorld(node, worlds[node]);
        // Every assembly records the new layout, and the final Invalidate forces cached placements
        // to be recomputed.
        foreach (var component in componentAssemblies)
            component.StoredTransformLayout = layout;
        Invalidate();
    }

    /// <summary>
    /// Returns the world transform a node would have under a parent with the
    /// given world, keeping any animation preview offset.
    /// </summary>
    public static IwMatrix WithParent(AbsGeometricObject node, IwMatrix parentWorld)
    {
        // Without a preview the result is simply the authored local transform mounted under the
        // new parent world.
        if (!node.HasAnimationPreview)
            return Multiply(node.LocalTransformMatrix, parentWorld);
        var oldParent = ParentAssembly(node);
        var oldParentWorld = oldParent is null ? Identity : World(oldParent, false);
        // The preview offset is measured against the old parent's authored world and then carried
        // unchanged onto the new parent world.
        var authored = Multiply(node.LocalTransformMatrix, oldParentWorld);
        var preview = Multiply(authored,
            node.AnimationPreviewDelta.GetIwMatrixWithScale());
        return Multiply(Multiply(preview, Inverse(oldParentWorld)),
                       parentWorld);
    }

    public static IwMatrix WorldAt(
        AbsGeometricObject node,
        IReadOnlyDictionary<Guid, IwAxis2Placement> deltas)
    {
        // Recursive like Evaluate, but the per-node deltas come from the dictionary keyed by
        // UniqueGUID, and nodes without an entry keep their authored frame.
        var parent = ParentAssembly(node);
        var parentWorld = parent is null ? Identity : World(parent, false);
        var world = World(node, false);
        if (deltas.TryGetValue(node.UniqueGUID, out var delta))
            world = Multiply(world, delta.GetIwMatrixWithScale());
        // Each level is taken relative to its parent's authored world and mounted on the parent's
        // delta-adjusted world, so deltas compose from the root down.
        return parent is null
            ? world
            : Multiply(Multiply(world, Inverse(parentWorld)),
                WorldAt(parent, deltas));
    }

    public static IwExtent3d AuthoredLocalBounds(AbsGeometricObject node)
    {
        // Non-assembly nodes report their stored local box as it stands.
        if (node is not VPGAAssemblyObject assembly)
            return node.LocalBoundingBox;
        IwExtent3d bounds = new(); bounds.Init();
        // World(child)·inverse maps a child's local coordinates into this assembly's local frame.
        var inverse = Inverse(World(node, false));
        foreach (var child in assembly.GeometryObjects)
        {
            var childBounds = TransformBounds(child.LocalBoundingBox,
                Multiply(World(child, false), inverse));
            // Invalid child extents are skipped; an assembly with no valid children returns the
            // freshly initialized extent.
            if (childBounds.IsValid()) bounds.Union(childBounds, ref bounds);
        }
        return bounds;
    }

    public static IwExtent3d TransformBounds(IwExtent3d bounds,
        IwMatrix matrix)
    {
        IwExtent3d result = new(); result.Init();
        // An invalid input yields the freshly initialized empty extent.
        if (!bounds.IsValid()) return result;
        // Transforming all eight corners gives the exact axis-aligned extent of
        // a parallelepiped image of the original Cartesian bounds.
        for (var flags = 0; flags < 8; flags++)
        {
            // Bit 0 picks the x end, bit 1 the y end and bit 2 the z end; for example, flags 5
            // (binary 101) selects (1, 0, 1).
            var corner = matrix.TransformPoint(bounds.Evaluate(
                flags & 1, flags >> 1 & 1, flags >> 2 & 1));
            IwExtent3d point = new(corner, corner);
            result.Union(point, ref result);
        }
        return result;
    }
}

/// <summary>
/// Captures the authored frames of an occurrence and its ancestor assemblies
/// so its world transform can be re-evaluated under animation deltas.
/// </summary>
public sealed class AssemblyTransformSnapshot
{
    /// <summary>
    /// Authored frames ordered from the top assembly down to the occurrence.
    /// </summary>
    readonly Step[] steps;
    /// <summary>
    /// The occurrence's world at capture time; DeltaFromCapture measures against it.
    /// </summary>
    readonly double[] capturedWorld;
    /// <summary>Immutable selected occurrence identity.</summary>
    public string OccurrencePath { get; }

    /// <summary>
    /// The chain is gathered from the occurrence upward and then reversed, so steps run root-first.
    /// </summary>
    AssemblyTransformSnapshot(AbsGeometricObject node)
    {
        OccurrencePath = node.OccurrencePath.ToString();
        var chain = new List<AbsGeometricObject> { node };
        for (var parent = AssemblyTransforms.ParentAssembly(node);
             parent is not null; parent = AssemblyTransforms.ParentAssembly(parent))
            chain.Add(parent);
        chain.Reverse();
        // Each step stores the frame relative to the authored parent frame,
        // with the node's own animation preview removed.
        steps = chain.Select(graphNode => {
            var parent = AssemblyTransforms.ParentAssembly(graphNode);
            // The live world is moved from under the parent's current world onto the parent's
            // authored world, removing ancestor preview offsets before this node's own offset is
            // removed.
            var world = graphNode.WorldTransformMatrix;
            if (parent is not null)
                world = AssemblyTransforms.Multiply(
                    AssemblyTransforms.Multiply(world,
                        AssemblyTransforms.Inverse(parent.WorldTransformMatrix)),
                    parent.AuthoredWorldTransformMatrix);
            world = AssemblyTransforms.Multiply(world,
                AssemblyTransforms.Inverse(
                    graphNode.AnimationPreviewDelta.GetIwMatrixWithScale()));
            return new Step(graphNode.UniqueGUID, AssemblyTransforms.Pack(world));
        }).ToArray();
        // The world is read once here, so later scene edits do not change the snapshot.
        capturedWorld = AssemblyTransforms.Pack(node.WorldTransformMatrix);
    }

    public static AssemblyTransformSnapshot Capture(AbsGeometricObject node)
        => new(node);

    /// <summary>
    /// With null or empty deltas the product telescopes to the occurrence's authored world. For two
    /// levels this gives A0, then A1·A0⁻¹·A0 = A1.
    /// </summary>
    public IwMatrix WorldAt(IReadOnlyDictionary<Guid, IwAxis2Placement>? deltas)
    {
        var previous = AssemblyTransforms.Identity;
        var accumulated = AssemblyTransforms.Identity;
        foreach (var item in steps)
        {
            var authored = AssemblyTransforms.Unpack(item.Authored);
            var world = deltas is not null
                && deltas.TryGetValue(item.Id, out var delta)
                ? AssemblyTransforms.Multiply(authored, delta.GetIwMatrixWithScale())
                : authored;
            // Each level takes its delta-adjusted frame relative to the previous authored frame
            // and mounts it on the accumulated world, matching the static WorldAt formula.
            accumulated = AssemblyTransforms.Multiply(
                AssemblyTransforms.Multiply(
                    world, AssemblyTransforms.Inverse(previous)),
                accumulated);
            previous = authored;
        }
        return accumulated;
    }

    /// <summary>
    /// Returns D such that capturedWorld·D equals the world under the given deltas, which is
    /// identity up to rounding when those deltas reproduce the captured state.
    /// </summary>
    public IwMatrix DeltaFromCapture(
        IReadOnlyDictionary<Guid, IwAxis2Placement> deltas)
        => AssemblyTransforms.Multiply(
            AssemblyTransforms.Inverse(
                AssemblyTransforms.Unpack(capturedWorld)),
            WorldAt(deltas));

    /// <summary>A single ancestor's immutable authored assembly frame.</summary>
    sealed record Step(Guid Id, double[] Authored);
}
