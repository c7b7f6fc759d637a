/*
 * Builds the camera overlay as two 3D sketch objects: one with a vertex for each pose's eye and
 * look-at point, and one polyline through the given path points. Handles maps each point vertex
 * back to its key id and eye flag. Pick hit-tests the point sketch and ResolveHit turns the hit
 * vertices into handles by position.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;
using Teltazo.Cyborg3D.Animation;

namespace Teltazo.PelsaVia.Animation;

internal sealed class CameraSketchGeometry : IDisposable
{
    internal sealed record Handle(Guid KeyId, bool Eye, IwSketchVertex Vertex);
    internal List<Handle> Handles { get; } = [];
    internal VPGASketchObject Points { get; }
    internal VPGASketchObject Path { get; }
    private readonly SketchContainerCmd pointsOwner = new(null!);
    private readonly SketchContainerCmd pathOwner = new(null!);
    internal CameraSketchGeometry(IEnumerable<(Guid KeyId, IwCameraPose Pose)> views, IEnumerable<IwCameraVector> path)
    {
        var pointSketch = new IwSketch { Is3DSketch = true };
        foreach (var (key, pose) in views)
        {
            // Each pose adds two handles, the eye first and then the look-at point.
            Handles.Add(new Handle(key, true, new IwSketchVertex(pointSketch, CameraPathGeometry.Vector(pose.Eye))));
            Handles.Add(new Handle(key, false, new IwSketchVertex(pointSketch, CameraPathGeometry.Vector(pose.LookAt))));
        }
        Points = Create(pointsOwner, pointSketch, false);
        var pathSketch = new IwSketch { Is3DSketch = true };
        IwSketchVertex? previous = null;
        foreach (var value in path)
        {
            // Points within 1e-10 of the previous kept point are skipped, so no zero-length edges
            // are created; a definition whose eye equals its look-at gives one vertex and no edge.
            if (previous != null && (previous.Point - CameraPathGeometry.Vector(value)).Length() < 1e-10)
                continue;
            var vertex = new IwSketchVertex(pathSketch, CameraPathGeometry.Vector(value));
            if (previous != null) _ = new IwSketchLineEdge(pathSketch, previous, vertex, classType: IwSketchEdgeClassification.StandardCurve);
            previous = vertex;
        }
        Path = Create(pathOwner, pathSketch, true);
    }
    /// <summary>
    /// Draws only edges and, for the point sketch, vertices, with the depth buffer off; the objects
    /// can be neither moved nor deleted.
    /// </summary>
    private static VPGASketchObject Create(SketchContainerCmd owner, IwSketch sketch, bool hideVertices) => new(owner, sketch)
    {
        HideFaces = true,
        HideEdges = false,
        HideVertices = hideVertices,
        HideConstraints = true,
        HideDimensions = true,
        ZBufferEnabled = false,
        IsMoveable = false,
        IsDeletable = false
    };
    internal void Render(Viewport viewport)
    {
        Points.Render(viewport);
        Path.Render(viewport);
    }
    internal Handle? Pick(int x, int y, Guid? preferredKey)
    {
        // Hits are cleared before and after, so earlier or later picks do not leak into this
        // result.
        Global.ClearSelectionHits();
        try
        {
            if (!Points.Pick(x, y, IwSubObjectFilterType.Vertex)) return null;
            var hits = Global.GetSortedSelectionHits()
                .Where(h => h.hitNode == Points)
                .Select(h => h.ConvertUniqueID() as IwSketchVertex)
                .Where(v => v != null)
                .ToHashSet()!;
            return ResolveHit(hits, preferredKey);
        }
        finally { Global.ClearSelectionHits(); }
    }
    /// <summary>
    /// Matches handles by position within 1e-10, not by vertex identity. When several handles
    /// coincide, such as two keys with the same eye, those of the preferred key sort first; with no
    /// match the result is null.
    /// </summary>
    internal Handle? ResolveHit(IEnumerable<IwSketchVertex> candidates, Guid? preferredKey)
    {
        var points = candidates.Select(v => v.Point).ToArray();
        return Handles
            .Where(h => points.Any(p => (p - h.Vertex.Point).Length() < 1e-10))
            .OrderByDescending(h => h.KeyId == preferredKey)
            .FirstOrDefault();
    }
    public void Dispose() { pointsOwner.Dispose(); pathOwner.Dispose(); }
}
