/*
 * Draws camera animation paths as a viewport overlay for an animation editor. The constructor
 * subscribes to the viewport's overlay rendering event and to the editor's change and hover
 * events, then builds geometry at once. Dispose removes those subscriptions. Each refresh rebuilds
 * a sequence's geometry only when a snapshot of its camera keys differs from the cached snapshot,
 * then takes the current and hovered geometry from that cache. Draw renders the current path, the
 * hovered track's path, key markers, labels and an optional playhead camera.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;

namespace Teltazo.Cyborg3D.Animation;

internal sealed class CameraPathOverlay : IDisposable
{
    private readonly AnimationEditor editor;
    private CameraPathGeometry? geometry, hoverGeometry;
    private readonly Func<Viewport, bool> visible;
    /// <summary>
    /// Each entry pairs a key snapshot with the geometry built from it. Because KeyState is a
    /// record, SequenceEqual compares snapshots field by field.
    /// </summary>
    private readonly Dictionary<IwAnimationSequence, (KeyState[] States, CameraPathGeometry Geometry)> cache = [];

    internal CameraPathOverlay(AnimationEditor editor, Func<Viewport, bool> visible)
    {
        this.editor = editor; this.visible = visible;
        // Refresh runs after subscribing, so geometry exists before any editor change arrives.
        Viewport.EditorOverlayRendering += Draw; editor.Changed += Refresh; editor.MotionHovered += TrackHovered; Refresh();
    }

    /// <summary>
    /// Reads only the cache, so RefreshAuthoredPaths calls it again after rebuilding. A null track,
    /// a non-camera track or a sequence without a cache entry clears the hover geometry.
    /// </summary>
    private void TrackHovered(IwAnimationTrack? track)
        => hoverGeometry = track?.Kind == IwAnimationTrackKind.Camera && track.Parent is IwAnimationSequence sequence && cache.TryGetValue(sequence, out var cached)
            ? cached.Geometry : null;

    /// <summary>
    /// Handles stores a hash of the key's path-handle children, so editing a handle changes the
    /// snapshot even though handles are not fields of the key.
    /// </summary>
    private record KeyState(
        IwCameraKeyframe Key, Guid Id, double Time, IwCameraPose Pose,
        string Path, double EaseIn, double EaseOut, int Handles);

    private static KeyState[] State(IEnumerable<IwCameraKeyframe> keys) => keys.Select(k => new KeyState(
        k, k.Id, k.Time, k.View, k.PathToNext, k.EaseIn, k.EaseOut, HandleState(k))).ToArray();

    /// <summary>
    /// HashCode folds the handle values in child order. Its results are only comparable within the
    /// running process, which is enough for the in-memory cache.
    /// </summary>
    private static int HandleState(IwCameraKeyframe key)
    {
        var hash = new HashCode();
        foreach (var handles in key.GetChildren().OfType<IwAnimationPathHandles>())
        {
            hash.Add(handles.Point);
            hash.Add(handles.HasIncoming);
            hash.Add(handles.Incoming);
            hash.Add(handles.HasOutgoing);
            hash.Add(handles.Outgoing);
        }
        return hash.ToHashCode();
    }

    private void Refresh()
    {
        RefreshAuthoredPaths();
        Global.RepaintAllViews();
    }

    internal bool RefreshAuthoredPaths()
    {
        // A disposed node returns false and leaves the cache and geometry untouched.
        if (editor.Node.IsDisposed) return false;
        var old = geometry;
        var hover = hoverGeometry;
        // With an AnimationContainer parent, every sibling animation is cached, so hovering
        // another sequence's camera track can find its geometry.
        var sequences = editor.Node.Parent is AnimationContainer owner
            ? owner.Animations
            : [editor.Sequence];
        // Takes a ToArray copy because removing entries while enumerating Keys would throw.
        foreach (var removed in cache.Keys.Except(sequences).ToArray()) cache.Remove(removed);
        foreach (var sequence in sequences)
        {
            var keys = sequence.CameraKeys.Where(AnimationSelection.IsVisible).ToArray();
            // The snapshot also covers composition keys, so edits there force a rebuild. The
            // geometry itself is built from the visible camera keys only.
            var states = State(keys.Concat(sequence.CameraCompositions.SelectMany(c => c.Keys)));
            if (!cache.TryGetValue(sequence, out var cached) || !states.SequenceEqual(cached.States))
                cache[sequence] = (states, CameraPathGeometry.Create(keys));
        }
        geometry = cache.TryGetValue(editor.Sequence, out var current) ? current.Geometry : null;
        TrackHovered(editor.HoveredTrack);
        // Unchanged sequences keep their geometry instance, so false means neither the drawn nor
        // the hovered path was replaced.
        return !ReferenceEquals(old, geometry) || !ReferenceEquals(hover, hoverGeometry);
    }

    private void Draw(Viewport view)
    {
        // Nothing is drawn during playback, while camera points are being edited, when points are
        // hidden, or in viewports the visibility callback rejects.
        if (editor.IsPlaying || editor.EditingCameraPoints || !editor.ShowCameraPoints || editor.Node.IsDisposed || !visible(view))
            return;
        var playhead = editor.DisplayCameraPath
            ? IwCameraAnimation.Evaluate(editor.Sequence.CameraKeys, editor.Time, ignorePlaybackState: true)
            : null;
        // When the editor's own camera track is hovered, the normal path is skipped and the
        // playhead passes to the hover draw. This way the path and camera are drawn once, in hover
        // style.
        var cameraHovered = ReferenceEquals(editor.HoveredTrack, editor.Sequence.CameraTrack);
        if (editor.DisplayCameraPath && !cameraHovered)
            DrawPath(view, geometry, false, playhead);

        if (editor.HoveredTrack is { Kind: IwAnimationTrackKind.Camera } hoveredTrack && editor.CanDisplayCameraTrack(hoveredTrack))
            DrawPath(view, hoverGeometry, true, cameraHovered ? playhead : null);
    }

    private void DrawPath(Viewport view, CameraPathGeometry? geometry, bool hovered, IwCameraPose? playhead)
    {
        if (geometry is null || geometry.Points.Length == 0)
            return;
        var pathColor = hovered ? Global.PlatformSettings.HoverColor.ToSystemDrawing() : System.Drawing.Color.DeepSkyBlue;
        var targetColor = hovered ? pathColor : System.Drawing.Color.Orange;
        AnimationPathDrawing.Draw(view, geometry.EyePath.Select(CameraPathGeometry.Vector).ToArray(), geometry.StepEdges, hovered ? 2.5 : 1.5, pathColor, geometry.SpanStarts);
        // Skips the look-at path unless it has at least two distinct points. For example, if every
        // key looks at one point, there is no line to draw.
        if (geometry.TargetPath.Distinct().Skip(1).Any())
            AnimationPathDrawing.Draw(view, geometry.TargetPath.Select(CameraPathGeometry.Vector).ToArray(), geometry.StepEdges, 1, targetColor, geometry.SpanStarts);
        var selected = editor.SelectedAnimationNode as IwCameraKeyframe;
        // Unselected keys get 6-pixel eye and target markers. The selected key gets 11-pixel
        // markers, a gray eye-to-target line and time labels.
        foreach (var point in geometry.Points.Where(p => p.KeyId != selected?.Id))
            view.AddPointTemporary(CameraPathGeometry.Vector(point.Eye), 6, pathColor);
        foreach (var point in geometry.Points.Where(p => p.KeyId != selected?.Id))
            view.AddPointTemporary(CameraPathGeometry.Vector(point.Target), 6, targetColor);
        foreach (var point in geometry.Points.Where(p => p.KeyId == selected?.Id))
        {
            view.AddPointTemporary(CameraPathGeometry.Vector(point.Eye), 11, pathColor);
            view.AddPointTemporary(CameraPathGeometry.Vector(point.Target), 11, targetColor);
            Viewport.AddLineTemporary(
                CameraPathGeometry.Vector(point.Eye),
                CameraPathGeometry.Vector(point.Target),
                1,
                System.Drawing.Color.Gray);
            Label(view, point.Eye, $"Eye · {point.Time:0.##} s", pathColor);
            Label(view, point.Target, $"Look-at · {point.Time:0.##} s", targetColor);
        }
        if (playhead is not null)
            DrawPlayheadCamera(view, playhead);
    }

    private void DrawPlayheadCamera(Viewport view, IwCameraPose pose)
    {
        // Guards against a missing view or camera, because DisplaySize needs the view.
        if (view?.Camera is null)
            return;
        var eye = CameraPathGeometry.Vector(pose.Eye);
        var look = CameraPathGeometry.Vector(pose.LookAt);
        var color = System.Drawing.Color.Gold;
        Viewport.AddLineTemporary(eye, look, 1.5, System.Drawing.Color.Goldenrod);
        var size = VPGACameraObject.DisplaySize(view, pose);
        foreach (var (start, end) in VPGACameraObject.Wireframe(pose, size))
            Viewport.AddLineTemporary(start, end, 2.5, color);
        view.AddPointTemporary(eye, 9, color);
        view.AddPointTemporary(look, 7, System.Drawing.Color.Orange);
        // The caption is drawn only when the eye projects onto the screen, offset 12 by 10 pixels
        // from it.
        if (AnimationPathOverlay.Project(view, eye, out var screen))
            Viewport.DrawStringOnScreen($"Current camera · {editor.Time:0.##} s", (int)screen.x + 12, (int)screen.y + 10, color, 12, Teltazo.OpenGL.ViewportFontStyle.Regular);
    }

    private static void Label(Viewport view, IwCameraVector position, string text, System.Drawing.Color color)
    {
        // Same projection check as the playhead caption, with a 10 by 8 pixel offset.
        if (AnimationPathOverlay.Project(view, CameraPathGeometry.Vector(position), out var screen))
            Viewport.DrawStringOnScreen(text, (int)screen.x + 10, (int)screen.y + 8, color, 12, Teltazo.OpenGL.ViewportFontStyle.Regular);
    }

    /// <summary>
    /// Detaches the same three handlers attached in the constructor, so the editor and viewport no
    /// longer call into this instance.
    /// </summary>
    public void Dispose()
    {
        Viewport.EditorOverlayRendering -= Draw;
        editor.Changed -= Refresh;
        editor.MotionHovered -= TrackHovered;
    }
}
