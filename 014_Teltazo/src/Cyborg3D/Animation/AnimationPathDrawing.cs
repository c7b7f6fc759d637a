/*
 * Draws animation motion paths, showing solid polylines for moving parts and dashed lines where
 * the position is held constant. StepEdges marks which path edges fall inside a "Constant"
 * segment. Draw groups runs of edges with the same mark and renders each run either as a polyline
 * or as dash pieces from Dashes. Dashes keeps the 8-on/6-off pattern continuous across edges and
 * measures length in screen space when both ends project.
 */
using System.Drawing;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;
using Color = System.Drawing.Color;
using Pen = Avalonia.Media.Pen;

namespace Teltazo.Cyborg3D.Animation;

internal static class AnimationPathDrawing {
    /// <summary>
    /// Assumes times and segments are both in ascending order. The segment index only moves
    /// forward. An edge is a step when its start time lies in a segment's [Start, End) range and
    /// that segment is "Constant". Fewer than two times give no edges.
    /// </summary>
    internal static bool[] StepEdges(IReadOnlyList<double> times, IReadOnlyList<IwAnimationSegment> segments) {
        var edges = new bool[Math.Max(0, times.Count - 1)];
        var segment = 0;
        for (var edge = 0; edge < edges.Length; edge++) {
            while (segment < segments.Count && times[edge] >= segments[segment].End) segment++;
            edges[edge] = segment < segments.Count && times[edge] >= segments[segment].Start && segments[segment].PositionPath == "Constant";
        }
        return edges;
    }

    /// <summary>
    /// Avalonia scales dash lengths by pen thickness, so dividing by width keeps dashes at 8 units
    /// and gaps at 6 on screen.
    /// </summary>
    internal static Pen TimelinePen(Avalonia.Media.IBrush color, double width, bool step) =>
        new(color, width, miterLimit: 10) { DashStyle = step ? new Avalonia.Media.DashStyle([8 / width, 6 / width], 0) : null };

    /// <summary>
    /// steps needs one entry per edge (points.Count − 1). Each run includes its end point, so
    /// adjacent runs share a vertex. Step runs also break at any index in spanStarts.
    /// </summary>
    internal static void Draw(Viewport view, IReadOnlyList<IwVector3d> points, IReadOnlyList<bool> steps, double width, Color color, IReadOnlySet<int>? spanStarts = null) {
        for (var start = 0; start + 1 < points.Count;) {
            var step = steps[start];
            var end = start + 1;
            while (end + 1 < points.Count && steps[end] == step && (!step || spanStarts is null || !spanStarts.Contains(end))) end++;
            var span = points.Skip(start).Take(end - start + 1).ToArray();
            if (step) {
                foreach (var (a, b) in Dashes(view, span)) Viewport.AddLineTemporary(a, b, width, color);
            }
            else {
                var list = new IwTArray<IwVector3d>();
                foreach (var point in span) list.Add(point);
                view.AddPolyLineToPrimitiveList(list, width, color, true);
            }
            start = end;
        }
    }

    /// <summary>
    /// The phase carries across edges, so the pattern continues through corners. For example, a
    /// 20-unit edge from phase 0 gives dashes over 0–8 and 14–20, and the next edge starts at phase
    /// 6.
    /// </summary>
    internal static IEnumerable<(IwVector3d A, IwVector3d B)> Dashes(Viewport view, IReadOnlyList<IwVector3d> points) {
        var phase = 0d;
        for (var i = 1; i < points.Count; i++) {
            var start = points[i - 1];
            var delta = points[i] - start;
            if (delta.Length() < 1e-12) continue;
            // Uses projected screen distance when both endpoints project, and falls back to
            // world-space length otherwise.
            double length = AnimationPathOverlay.Project(view, start, out var projectedStart, clip: false) &&
                            AnimationPathOverlay.Project(view, points[i], out var projectedEnd, clip: false)
                ? Math.Sqrt(Math.Pow(projectedEnd.x - projectedStart.x, 2) + Math.Pow(projectedEnd.y - projectedStart.y, 2))
                : delta.Length();
            // Caps the length so a single edge cannot produce an unbounded number of dashes.
            length = Math.Min(length, 7168);
            if (!double.IsFinite(length) || length < 1e-9) continue;
            for (var at = 0d; at < length - 1e-9;) {
                var dash = phase < 8;
                var next = Math.Min(length, at + (dash ? 8 : 14) - phase);
                if (dash) yield return (start + delta * (at / length), start + delta * (next / length));
                phase += next - at;
                // Snaps the phase back to 0 at the end of the 14-unit cycle and to exactly 8 at
                // the end of a dash, so rounding error cannot shift the pattern.
                phase = phase >= 13.999999999 ? 0 : Math.Abs(phase - 8) < 1e-9 ? 8 : phase;
                at = next;
            }
        }
    }
}
