/*
 * Converts a set of SolidWorks faces into one sewn boundary-representation body, and matches
 * imported bodies against identities kept from earlier imports. The face boxes first give a
 * modelling tolerance. Each face is then converted in parallel: its surface is fetched as a
 * B-spline, or sampled and interpolated when SolidWorks returns none, and its loops' edge curves
 * are converted and used to trim that surface into a per-face brep. The per-face breps are merged
 * in input order, shrunk and sewn into a solid. A separate matcher holds the previous identities
 * for one source path and hands each out at most once, creating a new object id when none matches.
 */
using System;
using System.Runtime.Versioning;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using SolidWorks.Interop.swconst;

namespace Teltazo.VPGATopLevelObjects.ObjectLevel;

[SupportedOSPlatform("windows")]
public static class SolidworksFaceConverter
{
    /// <summary>
    /// Face i is stored in slot i, so the merge order follows the input order whichever thread
    /// converted it. A failure in one face is rewrapped with its 1-based index, while cancellation
    /// passes through unwrapped.
    /// </summary>
    public static IwBrep ConvertSWFacesToIwBrep(
        IwTArray<SolidWorks.Interop.sldworks.Face2> swFaces,
        IProgress<SolidworksImportProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        SolidworksImporter.RequireSta();
        ArgumentNullException.ThrowIfNull(swFaces);
        // An empty list is rejected because the merge below starts from the first converted face.
        if (swFaces.Size == 0) throw new ArgumentException("No SolidWorks faces were supplied.", nameof(swFaces));
        cancellationToken.ThrowIfCancellationRequested();
        // The bounds take both box corners of every face, and a null face rejects the whole call
        // before any conversion starts.
        var bounds = new IwExtent3d(); bounds.Init();
        foreach (var source in swFaces)
        {
            if (source is null) throw new ArgumentException("The face list contains a null face.", nameof(swFaces));
            var box = (double[])source.GetBox();
            bounds.AddPoint3d(new IwVector3d(box[0], box[1], box[2])); bounds.AddPoint3d(new IwVector3d(box[3], box[4], box[5]));
        }
        // The tolerance is taken before the expansion below, so it reflects the unexpanded box; a
        // 1000-unit diagonal gives 1e-4, and a 1e-5 diagonal would give 1e-12, which is raised to
        // the 1e-10 floor.
        double tolerance = Math.Max(bounds.DiagonalVector.Length() * 1e-7, 1e-10);
        bounds.ExpandRelative(.2);
        var wholeBody = new IwBrep(); wholeBody.SetTolerance(tolerance, false);
        try
        {
            // The array is pre-sized to the face count, so each worker writes only its own index
            // and no locking is needed.
            var saved = new IwTArray<IwBrep>(swFaces.Size); saved.SetSize(swFaces.Size);
            int processorCount = Environment.ProcessorCount;
            // The chunk size is the face count divided by the processor count, floored at 1: 100
            // faces on 8 processors give ranges of 12, and 5 faces give ranges of 1.
            System.Threading.Tasks.Parallel.ForEach(System.Collections.Concurrent.Partitioner.Create(0, swFaces.Size, Math.Max(1, swFaces.Size / processorCount)), range =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The surface data is disposed when the face iteration ends, while the face
                    // brep survives only by being stored in saved; on failure it is disposed in
                    // the catch below.
                    try { using var data = GetSurfaceDataFromFace(swFaces[i], cancellationToken);
                        var wholeFace = new IwBrep();
                        try
                        {
                            wholeFace.SetTolerance(tolerance, false);
                            // Reports come from several worker threads, so they can arrive
                            // concurrently and out of index order.
                            progress?.Report(new SolidworksImportProgress($"Face {i + 1}: trimming", i, swFaces.Size));
                            TrimSurfaceDataUsingFace(swFaces[i], data, wholeFace, cancellationToken);
                            var rawFaces = new IwTArray<IwFace>(); wholeFace.GetFaces(rawFaces);
                            // A face whose trimming yields no brep faces counts as a failed
                            // conversion.
                            if (rawFaces.Size == 0) throw new InvalidOperationException("Trimming produced no faces.");
                            var trimmedExtent = new IwExtent3d(); wholeFace.CalculateBoundingBox(ref trimmedExtent, true);
                            saved[i] = wholeFace;
                        }
                        catch { wholeFace.Dispose(); throw; }
                    } catch (OperationCanceledException) { throw; }
                    catch (Exception ex) { throw new InvalidOperationException($"SolidWorks face {i + 1} of {swFaces.Size}: {ex.Message}", ex); }
                    // This report counts completed faces, hence i + 1 rather than i.
                    progress?.Report(new SolidworksImportProgress("Converting faces", i + 1, swFaces.Size));
                }
            });
            // Cancellation is checked again because it may arrive after the last range finished.
            cancellationToken.ThrowIfCancellationRequested();
            // The body becomes the first converted face, and each later face is combined into it
            // in index order without a boolean operation.
            wholeBody = saved.FirstElement;
            for (int j = 1; j < saved.Size; j++)
            { var next = saved[j]; wholeBody.MergeBrep(next, IwMergeOperationType.CombineOnly, j == saved.Size - 1 ? 0 : j + 1, true); }
            // The merged body is shrunk before sewing, and sewing may use all processors; its four
            // diagnostic outputs are discarded.
            progress?.Report(new SolidworksImportProgress("Simplifying body geometry", swFaces.Size, swFaces.Size));
            wholeBody.ShrinkGeometry();
            var parallelOptions = new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount };
            IwSew.SewIntoSolid(wholeBody, parallelOptions, out _, out _, out _, out _);
            return wholeBody;
        }
        catch { wholeBody.Dispose(); throw; }
    }

    /// <summary>
    /// The fit tolerance starts at 1e-5 times the box's MaxDimension, floored at 1e-8. When no
    /// B-spline comes back, it triples, for at most 20 rounds, after which interpolation takes
    /// over. When the control grid is too large, it doubles, for at most 50 rounds, before
    /// throwing; a box of 50 starts at 5e-4. The two counters are separate and never reset.
    /// </summary>
    private static SolidworksSurfaceData GetSurfaceDataFromFace(SolidWorks.Interop.sldworks.IFace2 face, CancellationToken cancellation)
    {
        var box = (double[])face.GetBox();
        double diagonal = Math.Max(new IwVector3d(box[3] - box[0], box[4] - box[1], box[5] - box[2]).MaxDimension, 1e-8);
        var uv = (double[])face.GetUVBounds();
        // The domain is built as (uv[0], uv[2]) to (uv[1], uv[3]), so the bounds array holds the u
        // range first and the v range second.
        var domain = new IwExtent2d(new IwVector2d(uv[0], uv[2]), new IwVector2d(uv[1], uv[3]));
        var surface = (SolidWorks.Interop.sldworks.Surface)face.GetSurface();
        var param = surface.Parameterization2();
        SolidWorks.Interop.sldworks.BSurfParamData? data = null;
        bool makeClosed = false;
        for (int attempt = 0, scaleAttempts = 0; ; )
        {
            cancellation.ThrowIfCancellationRequested();
            // Each round tries four flag combinations in a fixed order and keeps the first
            // non-null result.
            data = surface.GetBSurfParams3(false, false, param, diagonal * 1e-5, out makeClosed)
                ?? surface.GetBSurfParams3(true, false, param, diagonal * 1e-5, out makeClosed)
                ?? surface.GetBSurfParams3(true, true, param, diagonal * 1e-5, out makeClosed)
                ?? surface.GetBSurfParams3(false, true, param, diagonal * 1e-5, out makeClosed);
            if (data is null) { if (++attempt > 20) break; diagonal *= 3; continue; }
            // A 150 by 200 grid (30000 points) is accepted, while 200 by 200 (40000) is refined
            // again; the long cast keeps the product from overflowing.
            if (data.ControlPointColumnCount <= 3000 && data.ControlPointRowCount <= 3000
                && (long)data.ControlPointColumnCount * data.ControlPointRowCount <= 30000) break;
            if (++scaleAttempts > 50) throw new InvalidOperationException("SolidWorks returned a surface with too many control points.");
            diagonal *= 2;
        }
        if (data is null) return InterpolateSurface(surface, domain, face.FaceInSurfaceSense(), cancellation);
        int cols = data.ControlPointColumnCount, rows = data.ControlPointRowCount;
        if (cols < 2 || rows < 2) throw new InvalidOperationException("SolidWorks returned an empty surface control grid.");
        // Weights are collected only for four-component (rational) control points.
        var controls = new IwVector3d[cols, rows]; var weights = data.ControlPointDimension == 4 ? new double[cols, rows] : null;
        cancellation.ThrowIfCancellationRequested();
        for (int i = 0; i < cols; i++) for (int j = 0; j < rows; j++)
        {
            // SolidWorks indexes control points from 1 as (row, column), while the local arrays
            // are indexed [column, row] from 0.
            if (data.GetControlPoints(j + 1, i + 1) is not double[] point || point.Length < data.ControlPointDimension)
                throw new InvalidOperationException("SolidWorks returned an incomplete surface control point.");
            controls[i, j] = new IwVector3d(point[0], point[1], point[2]);
            if (weights is not null) weights[i, j] = point[3];
        }
        cancellation.ThrowIfCancellationRequested();
        SolidworksSplineData.CompressKnots((double[])data.UKnots, out var uValues, out var uMultiplicities);
        SolidworksSplineData.CompressKnots((double[])data.VKnots, out var vValues, out var vMultiplicities);
        // The spline is described over the surface's full parameterization, not the face's UV
        // bounds; an order of 4 becomes degree 3.
        var fullDomain = new IwExtent2d(new IwVector2d(param.UMin, param.VMin), new IwVector2d(param.UMax, param.VMax));
        return SolidworksSurfaceData.Create(controls, weights, uValues, vValues, uMultiplicities, vMultiplicities,
            data.UOrder - 1, data.VOrder - 1, fullDomain, surface.IsCone(), makeClosed, face.FaceInSurfaceSense());
    }

    /// <summary>
    /// A 200 by 200 grid of points, evenly spaced across the face's UV bounds, is fitted by a cubic
    /// chord-length interpolation. The points are stored column by column, with u in the outer
    /// loop.
    /// </summary>
    private static SolidworksSurfaceData InterpolateSurface(SolidWorks.Interop.sldworks.Surface surface, IwExtent2d domain, bool oppositeFaceSense, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        const int samples = 200;
        var supportPoints = new IwTArray<IwVector3d>(); var uParams = new IwTArray<double>(); var vParams = new IwTArray<double>();
        for (int sample = 0; sample < samples; sample++)
        {
            uParams.Add(domain.Evaluate(sample / (double)(samples - 1), 0).x);
            vParams.Add(domain.Evaluate(0, sample / (double)(samples - 1)).y);
        }
        for (int column = 0; column < samples; column++) for (int row = 0; row < samples; row++)
        { var value = (double[])surface.Evaluate(uParams[column], vParams[row], 0, 0); supportPoints.Add(new(value[0], value[1], value[2])); }
        IwBSplineSurface.InterpolatePoints(supportPoints, samples, samples, 3, 3, null, uParams, vParams, IwCurveParameterizationType.ChordLength, out var converted);
        if (converted is null) throw new InvalidOperationException("Surface interpolation failed.");
        return new SolidworksSurfaceData { Surface = converted, SourceDomain = domain, FaceSenseOpposite = oppositeFaceSense };
    }

    /// <summary>
    /// The face's non-singular loops are walked coedge by coedge into one flat curve list, with a
    /// count per loop and an orientation per curve. Their orientations are then made consistent,
    /// and the surface is flipped where needed so its normal matches the face. Finally the surface
    /// is trimmed into the brep, and edge tolerances from SolidWorks are passed to the edges that
    /// trimming created.
    /// </summary>
    private static void TrimSurfaceDataUsingFace(SolidWorks.Interop.sldworks.IFace2 face, SolidworksSurfaceData data, IwBrep brep, CancellationToken cancellation)
    {
        var loops = new System.Collections.Generic.List<SolidWorks.Interop.sldworks.ILoop2>();
        for (var loop = (SolidWorks.Interop.sldworks.ILoop2)face.GetFirstLoop(); loop is not null; loop = (SolidWorks.Interop.sldworks.ILoop2)loop.GetNext())
            if (!loop.IsSingular()) loops.Add(loop);
        // A stable descending sort puts outer loops first and otherwise keeps SolidWorks' loop
        // order.
        loops = [.. loops.OrderByDescending(loop => loop.IsOuter())];
        var counts = new IwTArray<int>(); var curves = new IwTArray<IwCurve>(); var orientations = new IwTArray<IwOrientationType>();
        var tolerantCurves = new System.Collections.Generic.Dictionary<IwCurve, double>();
        try
        {
        foreach (var loop in loops)
        {
            cancellation.ThrowIfCancellationRequested();
            var first = (SolidWorks.Interop.sldworks.CoEdge)loop.GetFirstCoEdge() ?? throw new InvalidOperationException("A non-singular loop has no coedges.");
            var edgeUse = first; int count = 0;
            do
            {
                var edge = (SolidWorks.Interop.sldworks.IEdge)edgeUse.GetEdge();
                var curve = GetIwCurveFromSwCurve(edge);
                curves.Add(curve);
                var bounds = (double[])face.GetBox();
                        var expectedBounds = new IwExtent3d(new IwVector3d(bounds[0], bounds[1], bounds[2]), new IwVector3d(bounds[3], bounds[4], bounds[5]));
                        expectedBounds.ExpandRelative(.2);
                        // The curve is sampled at normalized parameters 0, 1/64, 2/64 and 3/64,
                        // and each point must lie within the face box, widened by 20 percent, plus
                        // ten times the brep tolerance.
                        for (int sample = 0; sample <= 3; sample++)
                        {
                            var point = new IwVector3d();
                            curve.EvaluatePointNormalized(sample / 64.0, out point);
                            if (!expectedBounds.ContainsPoint3d(point, brep.Tolerance * 10.0))
                                throw new InvalidOperationException($"Converted source curve leaves its face bounds: {point}; box {expectedBounds.Min} to {expectedBounds.Max}; curve type {((SolidWorks.Interop.sldworks.Curve)edge.GetCurve()).Identity()}.");
                        }
                        orientations.Add(edgeUse.GetSense() ? IwOrientationType.Forward : IwOrientationType.OppositeOrientation);
                // A tolerant edge's tolerance is keyed by its converted curve, so it can be
                // reapplied after trimming.
                double tolerance = 0; if (edge.IsTolerant(ref tolerance)) tolerantCurves.Add(curve, tolerance);
                count++;
                edgeUse = (SolidWorks.Interop.sldworks.CoEdge)edgeUse.GetNext();
                // The walk stops with an error when it breaks off or runs long: for a four-edge
                // face, once the count passes 9.
                if (edgeUse is null || count > face.GetEdgeCount() * 2 + 1) throw new InvalidOperationException("The SolidWorks coedge loop is not closed.");
            } while (edgeUse != first);
            counts.Add(count);
        }
            CheckCurveOrientations(counts, curves, orientations);
        // The midpoint of each surface's domain is evaluated. If the two points agree, within the
        // larger of 100 times the tolerance or 1e-4 times the point's distance from the origin,
        // but the normals oppose, swapping U and V reverses the converted normal. A point 50 from
        // the origin with a 1e-4 tolerance allows 0.01.
        var interior = data.SourceDomain.Evaluate(0.5, 0.5);
        var samplePoint = (double[])((SolidWorks.Interop.sldworks.Surface)face.GetSurface()).Evaluate(interior.x, interior.y, 0, 0);
        var sourcePoint = new IwVector3d(samplePoint[0], samplePoint[1], samplePoint[2]);
        var sourceNormal = new IwVector3d(samplePoint[3], samplePoint[4], samplePoint[5]);
        IwVector3d convertedPoint = default, convertedNormal = default;
        data.Surface.EvaluateNormal(data.Surface.NaturalUVDomain.Evaluate(0.5, 0.5), true, true, out convertedPoint, out convertedNormal);
        if (convertedPoint.DistanceBetween(sourcePoint) <= Math.Max(brep.Tolerance * 100, sourcePoint.Length() * 1e-6 * 100)
            && convertedNormal.Dot(sourceNormal) < 0) data.Surface.SwapUV();
        // An opposite face sense flips the surface once more, after the normal check.
        if (data.FaceSenseOpposite) data.Surface.SwapUV();
        brep.MakeComposites = true;
        // A face with no usable loops becomes the whole untrimmed surface over its natural domain.
        if (curves.Size == 0)
        {
            brep.CreateFaceFromSurface(data.Surface, data.Surface.NaturalUVDomain, out _);
            return;
        }
        cancellation.ThrowIfCancellationRequested();
        IwTrimmingTools.TrimSurfaceWithModelSpaceCurves(brep.InfiniteRegion, brep.Tolerance, counts, curves, orientations,
            new IwTArray<IwVector3d>(), data.Surface, data.Surface.NaturalUVDomain, IwOrientationType.Forward,
            true, true, true, false);
        // After trimming, a converted curve may belong to a composite edge, whose every edge gets
        // the tolerance, or to a single edge.
        foreach (var tolerantCurve in tolerantCurves)
        {
            if (tolerantCurve.Key.Owner is IwCEdge composite)
            {
                var edges = new IwTArray<IwEdge>();
                composite.GetEdges(edges);
                foreach (var edge in edges) edge.SetTolerance(tolerantCurve.Value, true);
            }
            else if (tolerantCurve.Key.Owner is IwEdge edge) edge.SetTolerance(tolerantCurve.Value, true);
        }
        }
        finally
        {
            // Curves that trimming never adopted are disposed, and this runs on failure as well.
            foreach (var curve in curves)
                if (!curve.IsDisposed && curve.Owner is null) curve.Dispose();
        }
    }

    /// <summary>
    /// Each consecutive pair in a loop is compared, including the last curve against the first.
    /// When b's far end lies nearer to a's end than b's start does, b is reversed. Otherwise, when
    /// a's start lies nearer to b's start than a's end does, a is reversed. Flips happen in place,
    /// so later pairs see them; a loop of 3 curves starting at index 5 checks (5,6), (6,7) and
    /// (7,5), and single-curve loops are skipped.
    /// </summary>
    private static void CheckCurveOrientations(IwTArray<int> counts, IwTArray<IwCurve> curves, IwTArray<IwOrientationType> orientations)
    {
        int first = 0;
        foreach (int count in counts)
        {
            if (count > 1) for (int i = 0; i < count; i++)
            {
                int a = first + i, b = first + (i + 1) % count;
                bool aForward = orientations[a] == IwOrientationType.Forward;
                bool bForward = orientations[b] == IwOrientationType.Forward;
                var aEnd = aForward ? curves[a].EndPoint : curves[a].StartPoint;
                var bStart = bForward ? curves[b].StartPoint : curves[b].EndPoint;
                var bEnd = bForward ? curves[b].EndPoint : curves[b].StartPoint;
                var aStart = aForward ? curves[a].StartPoint : curves[a].EndPoint;
                if (aEnd.DistanceBetween(bStart) > aEnd.DistanceBetween(bEnd)) orientations[b] = IwMath.ReverseOrientation(orientations[b]);
                else if (aEnd.DistanceBetween(bStart) > aStart.DistanceBetween(bStart)) orientations[a] = IwMath.ReverseOrientation(orientations[a]);
            }
            first += count;
        }
    }

    /// <summary>
    /// An edge whose start and end points lie within 1e-10 is treated as closed and converted
    /// whole. Other edges are first trimmed to their start and end points. Either way the result
    /// becomes a B-spline, whose control points and knots build the curve with degree order minus
    /// 1.
    /// </summary>
    public static IwCurve GetIwCurveFromSwCurve(SolidWorks.Interop.sldworks.IEdge edge)
    {
        ArgumentNullException.ThrowIfNull(edge);
        var curve = (SolidWorks.Interop.sldworks.Curve?)edge.GetCurve() ?? throw new InvalidOperationException("SolidWorks returned an edge without a curve.");
        var param = edge.GetCurveParams3();
        var start = (double[])param.StartPoint; var end = (double[])param.EndPoint;
        bool closed = new IwVector3d(start[0], start[1], start[2]).DistanceBetween(new IwVector3d(end[0], end[1], end[2])) <= 1e-10;
        if (!closed)
        {
            curve = curve.CreateTrimmedCurve2(start[0], start[1], start[2], end[0], end[1], end[2]);
            if (curve is null) throw new InvalidOperationException("SolidWorks could not trim an edge curve to its parameter interval.");
        }
        var spline = curve.MakeBsplineCurve2()?.GetBCurveParams5(false, true, true, closed);
        if (spline is null) throw new InvalidOperationException("SolidWorks could not convert an edge to a B-spline.");
        object knots = null!;
        if (!spline.GetControlPoints(out object controls) || !spline.GetKnotPoints(ref knots))
            throw new InvalidOperationException("SolidWorks returned incomplete edge data.");
        return SolidworksSplineData.CreateCurve(spline.Dimension, spline.Order - 1, spline.ControlPointsCount, (double[])controls, (double[])knots);
    }
}

/// <summary>
/// Only previous identities with the same source path, compared case-insensitively, are candidates.
/// Each is removed once matched, so a second body with the same reference gets a new id instead of
/// reusing it.
/// </summary>
internal sealed class SolidworksIdentityMatcher
{
    private readonly string sourcePath;
    private readonly System.Collections.Generic.List<SolidworksBodyIdentity> remaining;
    private readonly Func<byte[], byte[], bool> sameReference;
    internal SolidworksIdentityMatcher(string sourcePath, System.Collections.Generic.IReadOnlyList<SolidworksBodyIdentity> previous,
        Func<byte[], byte[], bool> sameReference)
    {
        this.sourcePath = sourcePath; this.sameReference = sameReference;
        remaining = [.. previous.Where(item => string.Equals(item.SourcePath, sourcePath, StringComparison.OrdinalIgnoreCase))];
    }
    /// <summary>
    /// A stored reference matches when its component path is equal and either its Base64 text
    /// equals the new one or the comparison callback accepts the decoded bytes. The returned
    /// identity always carries the current reference, with the old object id when one matched.
    /// </summary>
    internal SolidworksBodyIdentity Match(string componentIdPath, byte[] reference)
    {
        if (reference is null || reference.Length == 0)
            throw new InvalidOperationException("SolidWorks did not provide a persistent body reference. No objects were changed.");
        string encoded = Convert.ToBase64String(reference);
        var matches = remaining.Where(item => item.ComponentIdPath == componentIdPath
            && (item.PersistentReference == encoded || sameReference(Convert.FromBase64String(item.PersistentReference), reference))).ToList();
        if (matches.Count > 1) throw new InvalidDataException("Multiple import links identify the same SolidWorks body. No objects were changed.");
        var existing = matches.SingleOrDefault(); if (existing is not null) remaining.Remove(existing);
        return new SolidworksBodyIdentity(sourcePath, existing?.ObjectId ?? Guid.NewGuid(), componentIdPath, encoded);
    }
    /// <summary>
    /// IDs are pushed from the component up to the root, and the stack enumerates the root first,
    /// so root 1, child 7 and grandchild 12 give "1/7/12".
    /// </summary>
    internal static string ComponentIdPath(SolidWorks.Interop.sldworks.Component2 component)
    {
        var path = new System.Collections.Generic.Stack<int>();
        for (var current = component; current is not null; current = (SolidWorks.Interop.sldworks.Component2?)current.GetParent())
            path.Push(current.GetID());
        return string.Join("/", path);
    }
}
