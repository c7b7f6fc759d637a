/*
 * Draws an animation sequence on a time axis and turns pointer and key input into editor calls.
 * The drawing covers the ruler, the packed object-track lanes, the camera row, the keyframe
 * diamonds, the mirror and repeat spans and the playhead. The input drives selection, retiming,
 * scrubbing, band selection and context menus. Layout runs through OnChanged, which packs tracks
 * into lanes, sizes the control and repaints. Render and every hit test share the same X/Y
 * time-to-pixel mapping, so what is drawn is what gets picked. A gesture begins in
 * OnPointerPressed, which sets one group of drag fields and captures the pointer. OnPointerMoved
 * dispatches on whichever field is set, and OnPointerReleased or CancelDrag clears them all and
 * ends or cancels the editor's timing edit. While a retime or band selection is live, lane packing
 * is frozen so rows do not jump under the cursor.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.VisualTree;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects.Animation;
using Teltazo.PelsaVia.Animation;
using static Teltazo.VPGATopLevelObjects.Global;

namespace Teltazo.Cyborg3D.Animation;

/// <summary>Multi-lane relational animation timeline: one lane per object track, transitions and playhead.</summary>
public sealed class AnimationTimeline : Control
{
    /// <summary>
    /// Owner of the sequence, selection, current time and undoable edits; every change made here
    /// goes through it, and its Changed event drives relayout.
    /// </summary>
    public AnimationEditor Editor { get; }
    /// <summary>
    /// Horizontal scale. Width is only recomputed in OnChanged, so after changing this call
    /// RefreshScale. At 75 px/s a time of 2 s maps to x = 14 + 150 = 164.
    /// </summary>
    public double PixelsPerSecond { get; set; } = 75;
    /// <summary>
    /// RowPitch is the vertical distance between lanes, RulerHeight the band reserved for tick
    /// labels, and LeftMargin the x of time zero.
    /// </summary>
    public const double RowPitch = 16, RulerHeight = 25, LeftMargin = 14;
    /// <summary>
    /// KeyframeRadius is the half-diagonal of each drawn diamond; KeyframeHitRadius is the pixel
    /// tolerance used by most hit tests, slightly larger so diamonds are easy to grab.
    /// </summary>
    internal const double KeyframeRadius = 5, KeyframeHitRadius = 7;
    private const double KeyframeHaloRadius = 7;
    /// <summary>
    /// FirstRowY (33) is the camera row when camera keys exist, otherwise the first object lane.
    /// PlayheadTop (15) lets the playhead be grabbed from inside the ruler band, and
    /// PlayheadGrabRadius is its horizontal tolerance.
    /// </summary>
    private const double FirstRowY = RulerHeight + 8, PlayheadGrabRadius = 8, PlayheadTop = RulerHeight - 10;
    /// <summary>
    /// dragging is the track whose body or edge is being retimed; pendingTrackDrag is armed on
    /// press but only becomes a drag after 4 px of movement; hovered is the object track under the
    /// pointer.
    /// </summary>
    private IwAnimationTrack? dragging, pendingTrackDrag, hovered;
    /// <summary>
    /// A hovered transition is stored as the camera key that ends the segment, matching what
    /// HitTestTransition and SetHover expect.
    /// </summary>
    private IwCameraKeyframe? hoveredCamera, hoveredTransition;
    /// <summary>
    /// Keyframe being retimed by the current press-drag, camera or object.
    /// </summary>
    private IwAnimationKeyframe? draggingKey;
    /// <summary>
    /// Non-null when the editor returned a stretch for the grabbed key; moves are then applied
    /// through it instead of MoveKeyframe.
    /// </summary>
    private AnimationEditor.TrackEndStretch? stretchingTrackEnd;
    /// <summary>
    /// Mirror drag state: the mirrored track, the part grabbed (-1 start, 1 end, 0 whole span) and
    /// the gesture object that converts pixel deltas into mirror timing.
    /// </summary>
    private IwAnimationTrack? draggingMirror;
    private AnimationEditor.MirrorTimingDrag? mirrorGesture;
    private int mirrorDragPart;
    /// <summary>
    /// Last mirror hit under the pointer, compared on each move so diamonds only repaint when the
    /// hovered part changes.
    /// </summary>
    private (IwAnimationTrack? Track, int Part) mirrorHover;
    /// <summary>
    /// Right-button state captured on press and consumed on release: the key and track under the
    /// press point, and where it happened, so a menu opens only for a near-stationary click.
    /// </summary>
    private IwAnimationKeyframe? contextKey;
    private IwAnimationTrack? contextTrack;
    private bool contextMenuPending;
    private Point contextStart;
    private IwAnimationKeyframe? hoveredObjectKey;
    /// <summary>
    /// TimeSelectionOnly limits interaction to seeking, playhead dragging and activating tracks,
    /// and makes key hit tests ignore the selection filter. TrackStateOnly turns off left-button
    /// gestures, ruler seeking and keyboard handling.
    /// </summary>
    internal bool TimeSelectionOnly { get; set; }
    internal bool TrackStateOnly { get; set; }
    /// <summary>
    /// Raised on a plain double-click over a track when no key is under the pointer; the
    /// double-click is only taken over when a handler is attached.
    /// </summary>
    internal event System.Action<IwAnimationTrack>? ObjectTrackEditRequested;
    /// <summary>
    /// The exact node Render highlights (key, segment, channel or track); it can be finer than the
    /// hovered track.
    /// </summary>
    private GraphNode? hoveredAnimationNode;
    /// <summary>
    /// Pointer captured by the current gesture, kept so CancelDrag can release capture when no
    /// event args are at hand.
    /// </summary>
    private IPointer? capturedPointer;
    /// <summary>-1 = dragging the motion start edge, 1 = the end edge, 0 = the body (moves both), 2 = the playhead.</summary>
    private int dragPart;
    /// <summary>
    /// False until a playhead drag passes 4 px; BeginScrub is called then, and release commits the
    /// scrub only when this is true.
    /// </summary>
    private bool scrubMoved;
    /// <summary>
    /// originX is the pointer x at press; originStart and originEnd are the track or key times at
    /// press; scrubOffset is the gap between the press and the playhead, so the playhead does not
    /// jump to the cursor.
    /// </summary>
    private double originX, originStart, originEnd, scrubOffset;
    private bool playheadHovered;
    /// <summary>
    /// Snapped ruler time under the pointer, drawn as a yellow marker; null when the pointer is not
    /// over the seekable ruler.
    /// </summary>
    private double? rulerHoverTime;
    /// <summary>
    /// Track Id to lane index, filled by ArrangeLanes. Ids not present fall back to lane 0 through
    /// GetValueOrDefault.
    /// </summary>
    private readonly Dictionary<System.Guid, int> lanes = [];
    private readonly Pen gridPen = new(new SolidColorBrush(Color.FromArgb(40, 128, 128, 128)), 1);
    /// <summary>
    /// fencePending is set on press in empty space; fenceActive becomes true only after 4 px of
    /// travel, so a plain click is not a band; fenceAction is fixed from the modifiers at press.
    /// </summary>
    private bool fencePending, fenceActive;
    private Point fenceStart, fenceEnd;
    private SelectAction fenceAction;

    /// <summary>
    /// Object-track palette, indexed by ColorIndex modulo its eight entries, so index 9 maps to the
    /// second color.
    /// </summary>
    public static readonly Color[] MotionColors =
    [
        Color.Parse("#2684FF"), Color.Parse("#EF8900"), Color.Parse("#9C68EB"), Color.Parse("#20AB71"),
        Color.Parse("#ED477D"), Color.Parse("#04A3B5"), Color.Parse("#B59D24"), Color.Parse("#AA72A5"),
    ];

    /// <summary>
    /// True while a track, key or mirror retime is live. A pending track drag does not count until
    /// it crosses the threshold. This decides whether lanes are frozen and whether release calls
    /// EndEdit.
    /// </summary>
    internal bool IsRetiming => dragging is not null || draggingKey is not null || draggingMirror is not null;
    internal System.Guid? HoveredCameraId => hoveredCamera?.Id;
    internal System.Guid? HoveredTransitionId => hoveredTransition?.Id;
    internal System.Guid? HoveredObjectKeyId => hoveredObjectKey?.Id;
    /// <summary>
    /// Reports the editor's hovered track only when it is an object track directly under the
    /// current sequence; camera tracks and nested tracks give null.
    /// </summary>
    internal System.Guid? HoveredMotionId
    {
        get
        {
            var track = Editor.HoveredTrack;
            if (track is null || track.Kind != IwAnimationTrackKind.Objects || !ReferenceEquals(track.Parent, Editor.Sequence)) return null;
            return track.Id;
        }
    }
    internal double? RulerHoverTime => rulerHoverTime;

    /// <summary>
    /// Enables focus for keyboard edits, pins the control to the top-left so its explicit Width and
    /// Height take effect, and clips drawing to its bounds.
    /// </summary>
    public AnimationTimeline(AnimationEditor editor)
    {
        Editor = editor;
        Focusable = true;
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Top;
        ClipToBounds = true;
        AutomationProperties.SetName(this, "Animation timeline");
        ToolTip.SetShowDelay(this, 250);
        ToolTip.SetPlacement(this, PlacementMode.Pointer);
        ToolTip.SetHorizontalOffset(this, 24);
        ToolTip.SetVerticalOffset(this, 8);
        DragDrop.SetAllowDrop(this, true);
        // A dragged scene camera is accepted only when its grandparent matches the editor node's
        // grandparent; otherwise the drop effect is None.
        AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            e.DragEffects = IsEnabled && SceneCameraDrag.Resolve(e.DataTransfer) is { } source && source.Parent?.Parent == Editor.Node!.Parent?.Parent ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }, RoutingStrategies.Bubble | RoutingStrategies.Tunnel);
        AddHandler(DragDrop.DropEvent, (_, e) =>
        {
            var source = SceneCameraDrag.Resolve(e.DataTransfer);
            // The drop x becomes seconds clamped to [0, Length]. For example, x = 164 at 75 px/s
            // gives (164 - 14) / 75 = 2 s.
            var time = System.Math.Clamp((e.GetPosition(this).X - LeftMargin) / PixelsPerSecond, 0, Editor.Sequence.Length);
            e.DragEffects = IsEnabled && Editor.DropSceneCamera(source, time) is not null ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }, RoutingStrategies.Bubble | RoutingStrategies.Tunnel);
        // These three subscriptions are removed again in Dispose.
        editor.Changed += OnChanged;
        editor.PlaybackFrameChanged += InvalidateVisual;
        editor.MotionHovered += TrackHovered;
        // Layout depends on the editor's sequence, so it is recomputed whenever the control enters
        // the tree.
        AttachedToVisualTree += (_, _) => OnChanged();
        // Leaving the tree mid-gesture would otherwise leave an open edit, a captured pointer and
        // a stale hover.
        DetachedFromVisualTree += (_, _) =>
        {
            CancelDrag();
            SetHover(null);
        };
    }

    private void TrackHovered(IwAnimationTrack? track) => InvalidateVisual();

    /// <summary>
    /// Unhooks the editor events, abandons any gesture, and clears hover both locally and in the
    /// editor's own hover state.
    /// </summary>
    public void Dispose()
    {
        Editor.Changed -= OnChanged;
        Editor.PlaybackFrameChanged -= InvalidateVisual;
        Editor.MotionHovered -= TrackHovered;
        CancelDrag();
        SetHover(null);
        Editor.Hover(null, this);
    }

    /// <summary>
    /// Hovered nodes removed from the sequence are dropped first, so Render and tooltips never
    /// point at deleted objects. Lanes are then repacked and the control resized.
    /// </summary>
    private void OnChanged()
    {
        if (hovered is not null && !Editor.Sequence.ObjectTracks.Contains(hovered)) SetHover(null);
        if (hoveredCamera is not null && !Editor.Sequence.CameraKeys.Contains(hoveredCamera)) SetHover(null);
        if (hoveredTransition is not null && !Editor.Sequence.CameraKeys.Contains(hoveredTransition)) SetHover(null);
        if (hoveredObjectKey is not null)
        {
            var track = hoveredObjectKey.Track;
            if (track is null || !Editor.Sequence.ObjectTracks.Contains(track) || !track.Keyframes.Contains(hoveredObjectKey))
                SetHover(null);
        }
        if (hoveredAnimationNode is not null && !CanPick(hoveredAnimationNode)) SetHover(null);
        ArrangeLanes();
        // Width covers the sequence plus margins, at least 100 px; a 10 s sequence at 75 px/s
        // gives 28 + 750 = 778.
        Width = System.Math.Max(100, 28 + Editor.Sequence.Length * PixelsPerSecond);
        // Number of object lanes in use; DefaultIfEmpty keeps Max from throwing when there are no
        // tracks.
        var rows = Editor.Sequence.ObjectTracks.Select(t => lanes.GetValueOrDefault(t.Id) + 1).DefaultIfEmpty(0).Max();
        // At least six lane rows are reserved, plus the camera row: with one camera row the height
        // is 25 + 7 × 16 + 8 = 145.
        Height = RulerHeight + (System.Math.Max(6, rows) + CameraRows) * RowPitch + 8;
        InvalidateVisual();
    }

    public void RefreshScale() => OnChanged();

    /// <summary>
    /// Greedy interval packing. Tracks are sorted by start, then end, then Id, so the result is
    /// stable, and each goes into the lowest lane whose last PlaybackEnd is more than 0.05 s before
    /// its start.
    /// </summary>
    private void ArrangeLanes()
    {
        if (IsRetiming || fencePending)
        {
            // Freeze reflow until the drag or band selection committed.
            return;
        }
        lanes.Clear();
        var laneEnds = new List<double>();
        // Example: A 0–2 s and B 1–3 s go to lanes 0 and 1. C starting at 2.04 s finds lane 0 busy
        // (2 + 0.05 ≥ 2.04) and lane 1 busy, so it opens lane 2. Starting at 2.1 s it would reuse
        // lane 0.
        foreach (var track in Editor.Sequence.ObjectTracks.OrderBy(m => m.Start).ThenBy(m => m.PlaybackEnd).ThenBy(m => m.Id))
        {
            var lane = 0;
            while (lane < laneEnds.Count && laneEnds[lane] + 0.05 >= track.Start) lane++;
            // A new lane is appended with negative infinity and immediately overwritten with this
            // track's end.
            if (lane == laneEnds.Count) laneEnds.Add(double.NegativeInfinity);
            // PlaybackEnd rather than End, so repeat and mirror extensions also reserve the lane.
            laneEnds[lane] = track.PlaybackEnd;
            lanes[track.Id] = lane;
        }
    }

    public Point StartPoint(IwAnimationTrack motion) => new(X(motion.Start), Y(motion));
    public Point EndPoint(IwAnimationTrack motion) => new(X(motion.End), Y(motion));
    internal Point MirrorPoint(IwAnimationTrack motion, bool finish) => new(X(finish ? motion.MirrorEnd : motion.MirrorStart), Y(motion));
    /// <summary>
    /// Finds a mirrored, visible track whose mirror span lies under the point. It returns part -1
    /// or 1 within KeyframeHitRadius of the mirror start or end, the closer one winning, and part 0
    /// on the span body.
    /// </summary>
    private (IwAnimationTrack? Track, int Part) HitTestMirror(Point point, bool respectSelectionFilter = true)
    {
        foreach (var motion in Editor.Sequence.ObjectTracks.Where(t => t.MirrorPlayback && AnimationSelection.IsVisible(t.PrimaryChannel)))
        {
            // Mirror timing uses the timeline's regular single click select + drag detail.
            if (respectSelectionFilter && !TimeSelectionOnly && !CanPick(motion) && !CanPick(motion.PrimaryChannel) && !motion.Keyframes.Any(CanPick) && !motion.Segments.Any(CanPick)) continue;
            var start = MirrorPoint(motion, false);
            var end = MirrorPoint(motion, true);
            if (System.Math.Abs(point.Y - start.Y) > KeyframeHitRadius || point.X < start.X - KeyframeHitRadius || point.X > end.X + KeyframeHitRadius) continue;
            var handoff = X(motion.End);
            // Near the forward track's end, on the side closer to it than to the mirror start, the
            // hit is left to the track's end edge.
            if (System.Math.Abs(point.X - handoff) <= KeyframeHitRadius && point.X < (handoff + start.X) / 2) continue;
            var startDistance = System.Math.Abs(point.X - start.X);
            var endDistance = System.Math.Abs(point.X - end.X);
            return (motion, System.Math.Min(startDistance, endDistance) <= KeyframeHitRadius ? startDistance <= endDistance ? -1 : 1 : 0);
        }
        return (null, 0);
    }
    /// <summary>
    /// Hits the repeat span drawn from CycleEnd to PlaybackEnd; it exists only for repeating tracks
    /// that play past one cycle.
    /// </summary>
    private IwAnimationTrack? HitTestRepeat(Point point) => Editor.Sequence.ObjectTracks.FirstOrDefault(track => track.RepeatPlayback && track.PlaybackEnd > track.CycleEnd && AnimationSelection.IsVisible(track.PrimaryChannel) &&
        System.Math.Abs(point.Y - Y(track)) <= KeyframeHitRadius && point.X >= X(track.CycleEnd) && point.X <= X(track.PlaybackEnd));
    private double X(double time) => LeftMargin + time * PixelsPerSecond;
    private int CameraRows => Editor.Sequence.CameraKeys.Count > 0 ? 1 : 0;
    /// <summary>
    /// Lane y offset by the camera row when present: lane 1 with camera keys sits at 33 + 2 × 16 =
    /// 65.
    /// </summary>
    private double Y(IwAnimationTrack motion) => FirstRowY + (lanes.GetValueOrDefault(motion.Id) + CameraRows) * RowPitch;
    public Point CameraPoint(IwCameraKeyframe key) => new(X(key.Time), FirstRowY);
    public Point ObjectKeyPoint(IwAnimationTrack motion, IwAnimationKeyframe key) => new(X(key.Time), Y(motion));
    /// <summary>
    /// A node is pickable only when the selection filter allows it and it is currently visible.
    /// </summary>
    private bool CanPick(GraphNode node) => Editor.Selection.Allows(node) && AnimationSelection.IsVisible(node);
    /// <summary>
    /// Nearest camera key within the hit radius on both axes; in time-only mode the filter is
    /// ignored.
    /// </summary>
    private IwCameraKeyframe? HitTestCamera(Point point) => Editor.Sequence.CameraKeys
        .Where(k => (TimeSelectionOnly || CanPick(k)) && System.Math.Abs(point.Y - CameraPoint(k).Y) <= KeyframeHitRadius && System.Math.Abs(point.X - X(k.Time)) <= KeyframeHitRadius)
        .OrderBy(k => System.Math.Abs(point.X - X(k.Time))).FirstOrDefault();
    /// <summary>
    /// Nearest object keyframe within the hit radius. With no hit it returns the default tuple, so
    /// callers test Key, not the tuple.
    /// </summary>
    private (IwAnimationTrack Track, IwAnimationKeyframe Key) HitTestObjectKey(Point point) => Editor.Sequence.ObjectTracks.SelectMany(motion => motion.Keyframes.Select(key => (Track: motion, Key: key)))
        .Where(item => (TimeSelectionOnly || CanPick(item.Key)) && System.Math.Abs(point.Y - ObjectKeyPoint(item.Track, item.Key).Y) <= KeyframeHitRadius && System.Math.Abs(point.X - ObjectKeyPoint(item.Track, item.Key).X) <= KeyframeHitRadius)
        .OrderBy(item => System.Math.Abs(point.X - ObjectKeyPoint(item.Track, item.Key).X)).FirstOrDefault();
    /// <summary>
    /// Keys the filter rejects but whose track, channel or adjacent segment it accepts, so clicking
    /// such a key can select that owner instead. Camera keys are measured on the camera row, others
    /// on their track's lane.
    /// </summary>
    private IwAnimationKeyframe? HitTestFilteredKeyframe(Point point) => Editor.Sequence.Tracks.SelectMany(track => track.Keyframes)
        .Where(key => !CanPick(key) && AnimationSelection.IsVisible(key) && (CanPick(key.Track) || CanPick(key.Channel) || CanPick(key.IncomingSegment) || CanPick(key.OutgoingSegment)) &&
                      (point.Y - (key is IwCameraKeyframe camera ? CameraPoint(camera).Y : Y(key.Track!))) is var dy && System.Math.Abs(dy) <= KeyframeHitRadius && System.Math.Abs(point.X - X(key.Time)) <= KeyframeHitRadius)
        .OrderBy(key => System.Math.Abs(point.X - X(key.Time))).FirstOrDefault();
    /// <summary>
    /// Any visible key under the point regardless of filter, or nothing when the filter is None;
    /// used for right-click menus and double-click editing.
    /// </summary>
    private IwAnimationKeyframe? HitTestEditingKeyframe(Point point) => Editor.Selection.Filter == AnimationSelectionFilter.None ? null :
        Editor.Sequence.Tracks.SelectMany(track => track.Keyframes)
            .Where(key => AnimationSelection.IsVisible(key) && (point.Y - (key is IwCameraKeyframe camera ? CameraPoint(camera).Y : Y(key.Track!))) is var dy && System.Math.Abs(dy) <= KeyframeHitRadius && System.Math.Abs(point.X - X(key.Time)) <= KeyframeHitRadius)
            .OrderBy(key => System.Math.Abs(point.X - X(key.Time))).FirstOrDefault();
    /// <summary>
    /// The playhead is grabbable from PlayheadTop to the bottom, ±8 px around the current time.
    /// </summary>
    private bool HitTestPlayhead(Point point) => point.Y >= PlayheadTop && point.Y <= Bounds.Height && System.Math.Abs(point.X - X(Editor.Time)) <= PlayheadGrabRadius;
    /// <summary>
    /// The part of the ruler band between time zero and the sequence end; off entirely in
    /// track-state mode.
    /// </summary>
    private bool IsRulerSeekPoint(Point point)
        => !TrackStateOnly && point.Y >= 0 && point.Y < RulerHeight && point.X >= LeftMargin && point.X <= X(Editor.Sequence.Length);
    /// <summary>
    /// Snaps first, then clamps, so a snapped value cannot land outside [0, Length].
    /// </summary>
    private double RulerTime(Point point)
        => System.Math.Clamp(Editor.SnapTime((point.X - LeftMargin) / PixelsPerSecond), 0, Editor.Sequence.Length);
    private IwCameraKeyframe? HitTestTransition(Point point)
    {
        var keys = Editor.Sequence.CameraKeys;
        if (System.Math.Abs(point.Y - FirstRowY) > KeyframeHitRadius) return null;
        for (var i = 1; i < keys.Count; i++) if (CanPick(keys[i].IncomingSegment) && point.X > X(keys[i - 1].Time) + KeyframeHitRadius && point.X < X(keys[i].Time) - KeyframeHitRadius) return keys[i];
        return null;
    }
    /// <summary>
    /// Part 2 means the ruler band. Below it, tracks within 8 px vertically and spanning Start..End
    /// plus the hit radius qualify; the closest lane wins, and the part rule is the same as in
    /// HitTestMirror.
    /// </summary>
    public (IwAnimationTrack? Track, int Part) HitTestMotion(Point point)
    {
        if (point.Y < RulerHeight) return (null, 2);
        var lanePoints = Editor.Sequence.ObjectTracks.Where(m => AnimationSelection.IsVisible(m) && System.Math.Abs(Y(m) - point.Y) <= 8 && point.X >= X(m.Start) - KeyframeHitRadius && point.X <= X(m.End) + KeyframeHitRadius)
            .OrderBy(m => System.Math.Abs(Y(m) - point.Y)).ToArray();
        if (lanePoints.Length == 0) return (null, 0);
        var motion = lanePoints[0];
        var startDistance = System.Math.Abs(point.X - X(motion.Start));
        var endDistance = System.Math.Abs(point.X - X(motion.End));
        return (motion, System.Math.Min(startDistance, endDistance) <= KeyframeHitRadius ? startDistance <= endDistance ? -1 : 1 : 0);
    }
    /// <summary>
    /// Maps a time on a track to the node the current filter selects. With a segment filter it is
    /// the pickable segment containing the time; with a channel filter the primary channel;
    /// otherwise the track. It is null when nothing there is pickable.
    /// </summary>
    private GraphNode? LineNode(IwAnimationTrack? track, double at) => track is null ? null
        : Editor.Selection.Filter is AnimationSelectionFilter.Segments or AnimationSelectionFilter.KeyframesAndSegments
            ? track.Segments.FirstOrDefault(s => CanPick(s) && at >= s.Start && at <= s.End)
            : Editor.Selection.Filter == AnimationSelectionFilter.Channels ? (CanPick(track.PrimaryChannel) ? track.PrimaryChannel : null) : (CanPick(track) ? track : null);
    /// <summary>
    /// The camera row is tested first, with the hit radius converted to seconds (7 / 75 ≈ 0.093 s
    /// at default scale); otherwise the object lane from HitTestMotion.
    /// </summary>
    private GraphNode? HitTestLineNode(Point point)
    {
        var time = (point.X - LeftMargin) / PixelsPerSecond;
        var camera = Editor.Sequence.CameraTrack;
        if (camera is not null && System.Math.Abs(point.Y - FirstRowY) <= KeyframeHitRadius &&
            time >= camera.Start - KeyframeHitRadius / PixelsPerSecond && time <= camera.End + KeyframeHitRadius / PixelsPerSecond)
            return LineNode(camera, time);
        var (track, _) = HitTestMotion(point);
        return LineNode(track, time);
    }
    /// <summary>
    /// Ctrl or Cmd toggles, and takes priority over Shift, which adds; no modifier replaces the
    /// selection.
    /// </summary>
    private static SelectAction SelectionAction(KeyModifiers modifiers) => (modifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0
        ? SelectAction.ToggleSelection : (modifiers & KeyModifiers.Shift) != 0 ? SelectAction.AddToSelectionList : SelectAction.ClearSelectionListFirst;
    /// <summary>
    /// Theme foreground when the resource resolves to a brush, otherwise dim gray.
    /// </summary>
    private IBrush ForegroundBrush => this.TryFindResource("ApplicationForegroundBrush", out var brush) && brush is IBrush themed ? themed : Brushes.DimGray;
    /// <summary>
    /// Inactive tracks and tracks whose primary channel is disabled are gray. The camera track is
    /// amber. Object tracks take their palette color.
    /// </summary>
    internal Color TrackColor(IwAnimationTrack track) => !Editor.IsTrackActive(track) || track.PrimaryChannel?.Enabled == false ? Color.Parse("#888888") : track.Kind switch
    {
        IwAnimationTrackKind.Camera => Color.Parse("#D29312"),
        _ => MotionColors[track.ColorIndex % MotionColors.Length],
    };
    /// <summary>
    /// Paint order is the stacking order: grid and labels, track lines, camera segments, playhead,
    /// ruler hover, mirror diamonds, object keys, camera keys, empty hint, band. Work is culled to
    /// the scroll viewer's visible range.
    /// </summary>
    public override void Render(DrawingContext context)
    {
        base.Render(context);
        // A transparent fill makes the whole area hit-testable, so presses on empty space reach
        // this control.
        context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
        var step = AnimationTime.RulerStep(PixelsPerSecond);
        var scroll = this.FindAncestorOfType<ScrollViewer>();
        var left = scroll?.Offset.X ?? 0;
        var right = left + (scroll?.Bounds.Width ?? Bounds.Width);
        // The first tick is aligned to a multiple of the step. With left = 400 px, 75 px/s and a 1
        // s step, (400 - 14) / 75 = 5.15 floors to 5.
        var first = System.Math.Max(0, System.Math.Floor((left - LeftMargin) / PixelsPerSecond / step) * step);
        var last = System.Math.Min(Editor.Sequence.Length, (right - LeftMargin) / PixelsPerSecond + step);
        // The 1e-9 slack keeps the final tick from being skipped when repeated addition of step
        // lands just above last.
        for (var time = first; time <= last + 1e-9; time += step)
        {
            var x = X(time);
            context.DrawLine(gridPen, new Point(x, RulerHeight - 5), new Point(x, Bounds.Height));
            var label = new FormattedText(AnimationTime.RulerLabel(time, step), System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Typeface.Default, 10, ForegroundBrush);
            context.DrawText(label, new Point(x - label.Width / 2, 3));
        }
        foreach (var motion in Editor.Sequence.ObjectTracks)
        {
            // Culled by PlaybackEnd so repeat and mirror extensions still draw when only they are
            // on screen.
            if (!AnimationSelection.IsVisible(motion.PrimaryChannel) || X(motion.PlaybackEnd) < left || X(motion.Start) > right) continue;
            var color = TrackColor(motion);
            var brush = new SolidColorBrush(color);
            var selected = Editor.Selection.Contains(motion) || Editor.Selection.Contains(motion.PrimaryChannel);
            var hovered = motion == this.hovered;
            foreach (var segment in motion.Segments.Where(AnimationSelection.IsVisible))
            {
                var segmentSelected = selected || Editor.Selection.Contains(segment);
                // The whole track highlights when its track or channel is hovered, or when the
                // editor's hovered track matches and the hover is not a specific segment; hovering
                // one segment lights only that segment.
                var segmentHovered = ReferenceEquals(hoveredAnimationNode, segment) || ReferenceEquals(hoveredAnimationNode, motion)
                    || ReferenceEquals(hoveredAnimationNode, motion.PrimaryChannel) || (hoveredAnimationNode is not IwAnimationSegment && Editor.HoveredTrack == motion);
                var start = new Point(X(segment.Start), Y(motion));
                var end = new Point(X(segment.End), Y(motion));
                if (segmentSelected || segmentHovered)
                {
                    var lit = TrackColor(motion);
                    // A wide translucent halo under the line: alpha 100 when selected, 60 when
                    // only hovered.
                    context.DrawLine(AnimationPathDrawing.TimelinePen(new SolidColorBrush(Color.FromArgb(segmentSelected ? (byte)100 : (byte)60, lit.R, lit.G, lit.B)), 7,
                        segment.PositionPath == "Constant"), start, end);
                }
                context.DrawLine(AnimationPathDrawing.TimelinePen(brush, segmentSelected ? 3 : segmentHovered ? 2.5 : 1.5, segment.PositionPath == "Constant"), start, end);
            }
            // A faint 1 px connector from the forward end to the mirror start, then the mirror
            // span with its own halo and weight rules.
            if (motion.MirrorPlayback)
            {
                var forward = new Point(X(motion.End), Y(motion));
                var start = MirrorPoint(motion, false);
                var end = MirrorPoint(motion, true);
                var mirrorColor = TrackColor(motion);
                var mirrorHovered = hovered || ReferenceEquals(hoveredAnimationNode, motion) || ReferenceEquals(hoveredAnimationNode, motion.PrimaryChannel) || Editor.HoveredTrack == motion;
                if (selected || mirrorHovered)
                    context.DrawLine(AnimationPathDrawing.TimelinePen(new SolidColorBrush(Color.FromArgb(selected ? (byte)100 : (byte)60, mirrorColor.R, mirrorColor.G, mirrorColor.B)), 7, true), start, end);
                context.DrawLine(AnimationPathDrawing.TimelinePen(new SolidColorBrush(Color.FromArgb(125, mirrorColor.R, mirrorColor.G, mirrorColor.B)), 1, true), forward, start);
                context.DrawLine(AnimationPathDrawing.TimelinePen(brush, selected ? 3 : mirrorHovered ? 2.5 : 1.5, true), start, end);
            }
            // Selected tracks get a small ring at the midpoint of their forward span.
            if (selected) context.DrawEllipse(null, new Pen(ForegroundBrush), new Point((X(motion.Start) + X(motion.End)) / 2, Y(motion)), 2.5, 2.5);
            // The repeat tail is drawn only when playback runs past one cycle, in a dotted-dash
            // pattern.
            if (motion.RepeatPlayback && motion.PlaybackEnd > motion.CycleEnd)
            {
                var pen = new Pen(brush, 2, new DashStyle([1, 2, 4, 2], 0));
                context.DrawLine(pen, new Point(X(motion.CycleEnd), Y(motion)), new Point(X(motion.PlaybackEnd), Y(motion)));
            }
        }
        var cameraKeys = Editor.Sequence.CameraKeys;
        var cameraTrack = Editor.Sequence.CameraTrack;
        var cameraColor = cameraTrack is null ? Color.Parse("#888888") : TrackColor(cameraTrack);
        var cameraBrush = new SolidColorBrush(cameraColor);
        // Camera segments are drawn from each key to the previous one, so iteration starts at the
        // second key; every such key is expected to have an incoming segment.
        for (var i = 1; i < cameraKeys.Count; i++)
        {
            var segment = cameraKeys[i].IncomingSegment!;
            if (!AnimationSelection.IsVisible(segment)) continue;
            var selected = Editor.Selection.Contains(segment) || Editor.Selection.Contains(segment.Channel) || Editor.Selection.Contains(segment.Track);
            var hoveredSegment = ReferenceEquals(hoveredAnimationNode, segment) || (hoveredAnimationNode is not IwAnimationSegment && ReferenceEquals(Editor.HoveredTrack, segment.Track))
                || ReferenceEquals(cameraKeys[i], hoveredTransition) || ReferenceEquals(hoveredAnimationNode, segment.Track) || ReferenceEquals(hoveredAnimationNode, segment.Channel);
            if (selected || hoveredSegment) context.DrawLine(AnimationPathDrawing.TimelinePen(new SolidColorBrush(Color.FromArgb(selected ? (byte)112 : (byte)64, cameraColor.R, cameraColor.G, cameraColor.B)), 7, segment.PositionPath == "Constant"), CameraPoint(cameraKeys[i - 1]), CameraPoint(cameraKeys[i]));
            context.DrawLine(AnimationPathDrawing.TimelinePen(cameraBrush, selected ? 3 : hoveredSegment ? 2.5 : 1.5, segment.PositionPath == "Constant"), CameraPoint(cameraKeys[i - 1]), CameraPoint(cameraKeys[i]));
        }
        const double rowHit = KeyframeHitRadius;
        var keyBrush = new SolidColorBrush(Color.Parse("#2684FF"));
        // While the playhead is hovered or being dragged it gets a 16 px translucent band and a
        // thicker line.
        var playheadDrag = playheadHovered || dragPart == 2;
        if (playheadDrag) context.FillRectangle(new SolidColorBrush(Color.Parse("#202684FF")), new Rect(X(Editor.Time) - 8, PlayheadTop, 16, System.Math.Max(0, Bounds.Height - PlayheadTop)));
        context.DrawLine(new Pen(keyBrush, playheadDrag ? 2.5 : 1.5), new Point(X(Editor.Time), RulerHeight - 6), new Point(X(Editor.Time), Bounds.Height));
        context.DrawEllipse(keyBrush, null, new Point(X(Editor.Time), RulerHeight - 6), 4, 4);
        // The ruler hover marker is hidden while scrubbing, so only the moving playhead shows.
        if (rulerHoverTime is { } hoverTime && dragPart != 2)
        {
            var hoverBrush = new SolidColorBrush(Color.Parse("#FFD54A"));
            var hoverX = X(hoverTime);
            context.DrawLine(new Pen(hoverBrush, 1.5), new Point(hoverX, RulerHeight - 6), new Point(hoverX, Bounds.Height));
            context.DrawEllipse(hoverBrush, null, new Point(hoverX, RulerHeight - 6), 4, 4);
        }

        // Mirror diamonds are painted after the lines and playhead so they stay on top and stay
        // grabbable by eye.
        foreach (var motion in Editor.Sequence.ObjectTracks.Where(t => t.MirrorPlayback && AnimationSelection.IsVisible(t.PrimaryChannel)))
        {
            var color = TrackColor(motion);
            foreach (var isFinish in new[] { false, true })
            {
                var mirrorPoint = MirrorPoint(motion, isFinish);
                if (mirrorPoint.X + rowHit < left || mirrorPoint.X - rowHit > right) continue;
                // Highlighted when this end is being dragged or hovered; a body drag (part 0)
                // lights neither end.
                var hover = (draggingMirror == motion && mirrorDragPart == (isFinish ? 1 : -1)) || (mirrorHover.Track == motion && mirrorHover.Part == (isFinish ? 1 : -1));
                if (hover) context.DrawEllipse(new SolidColorBrush(Color.FromArgb(100, color.R, color.G, color.B)), null, mirrorPoint, 7, 7);
                var geometry = new StreamGeometry();
                using (var g = geometry.Open())
                {
                    g.BeginFigure(new Point(mirrorPoint.X, mirrorPoint.Y - KeyframeRadius), true);
                    g.LineTo(new Point(mirrorPoint.X + KeyframeRadius, mirrorPoint.Y));
                    g.LineTo(new Point(mirrorPoint.X, mirrorPoint.Y + KeyframeRadius));
                    g.LineTo(new Point(mirrorPoint.X - KeyframeRadius, mirrorPoint.Y));
                    g.EndFigure(true);
                }
                context.DrawGeometry(new SolidColorBrush(color), new Pen(ForegroundBrush, hover ? 1.5 : 1), geometry);
            }
        }
        foreach (var motion in Editor.Sequence.ObjectTracks)
        {
            var color = TrackColor(motion);
            var brush = new SolidColorBrush(color);
            // Keys outside the visible range plus the hit radius are skipped.
            foreach (var (key, point) in motion.Keyframes.Select(key => (key, point: ObjectKeyPoint(motion, key)))
                .Where(item => AnimationSelection.IsVisible(item.key) && item.point.X + rowHit >= left && item.point.X - rowHit <= right))
            {
                var selected = Editor.Selection.Contains(key);
                // The halo marks selected keys (alpha 115), the hovered key and every key of the
                // editor's hovered track (alpha 75).
                if (selected || ReferenceEquals(key, hoveredObjectKey) || Editor.HoveredTrack == motion)
                    context.DrawEllipse(new SolidColorBrush(Color.FromArgb(selected ? (byte)115 : (byte)75, color.R, color.G, color.B)), null, point, 7, 7);
                var geometry = new StreamGeometry();
                using (var g = geometry.Open())
                {
                    g.BeginFigure(new Point(point.X, point.Y - KeyframeRadius), true);
                    g.LineTo(new Point(point.X + KeyframeRadius, point.Y));
                    g.LineTo(new Point(point.X, point.Y + KeyframeRadius));
                    g.LineTo(new Point(point.X - KeyframeRadius, point.Y));
                    g.EndFigure(true);
                }
                context.DrawGeometry(brush, selected || ReferenceEquals(key, hoveredObjectKey) || Editor.HoveredTrack == motion ? new Pen(ForegroundBrush) : null, geometry);
            }
        }
        foreach (var key in cameraKeys.Where(AnimationSelection.IsVisible))
        {
        if (X(key.Time) + rowHit < left || X(key.Time) - rowHit > right) continue;
            var geometry = new StreamGeometry();
            var point = CameraPoint(key);
            // Camera keys follow the same halo rule with slightly stronger alphas and a thicker
            // outline when selected.
            if (Editor.Selection.Contains(key) || ReferenceEquals(key, hoveredCamera) || Editor.HoveredTrack == key.Track)
                context.DrawEllipse(new SolidColorBrush(Color.FromArgb(Editor.Selection.Contains(key) ? (byte)128 : (byte)80, cameraColor.R, cameraColor.G, cameraColor.B)), null, point, 7, 7);
            using (var g = geometry.Open())
            {
                g.BeginFigure(new Point(point.X, point.Y - KeyframeRadius), true);
                g.LineTo(new Point(point.X + KeyframeRadius, point.Y));
                g.LineTo(new Point(point.X, point.Y + KeyframeRadius));
                g.LineTo(new Point(point.X - KeyframeRadius, point.Y));
                g.EndFigure(true);
            }
            context.DrawGeometry(cameraBrush, Editor.Selection.Contains(key) || ReferenceEquals(key, hoveredCamera) || Editor.HoveredTrack == key.Track ? new Pen(ForegroundBrush, Editor.Selection.Contains(key) ? 1.5 : 1) : null, geometry);
        }
        // Hint shown only when there are neither object tracks nor camera keys.
        if (Editor.Sequence.ObjectTracks.Count == 0 && cameraKeys.Count == 0)
        {
            var text = new FormattedText("Set initial camera, or select objects and choose + Motion", System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Typeface.Default, 11, ForegroundBrush);
            context.DrawText(text, new Point(LeftMargin, FirstRowY + 7));
        }
        DrawFence(context);
    }

    /// <summary>
    /// Returns early when nothing changed, avoiding tooltip resets and repaints on every pointer
    /// move.
    /// </summary>
    private void SetHover(IwAnimationTrack? motion, bool onPlayhead = false, IwCameraKeyframe? cameraKey = null, IwCameraKeyframe? transition = null, IwAnimationKeyframe? objectKey = null)
    {
        if (ReferenceEquals(hovered, motion) && playheadHovered == onPlayhead && ReferenceEquals(hoveredCamera, cameraKey) && ReferenceEquals(hoveredTransition, transition) && ReferenceEquals(hoveredObjectKey, objectKey)) return;
        // The highlighted node is chosen by priority: object key, then camera key, then the
        // transition's incoming segment, then the track.
        hoveredAnimationNode = objectKey ?? (GraphNode?)cameraKey ?? (GraphNode?)transition?.IncomingSegment ?? motion;
        hovered = motion;
        playheadHovered = onPlayhead;
        hoveredCamera = cameraKey;
        hoveredTransition = transition;
        hoveredObjectKey = objectKey;
        // The tooltip explains the current stretch mode so users know whether retiming moves only
        // one key.
        var stretch = Editor.StretchTrack ? "the final key stretches or shrinks the whole track" : "only the dragged key moves; other keyframe times stay fixed";
        ToolTip.SetTip(this, objectKey is not null ? $"{motion?.Name ?? "Object motion"} keyframe · {objectKey.Time:0.##} s\nClick to edit with the viewport gizmo · drag to retime; {stretch}"
            : cameraKey is not null ? $"{cameraKey.Composition?.Name ?? "Camera keyframe"} · {cameraKey.Time:0.##} s\nClick to edit · drag to retime; {stretch} · {cameraKey.PathToNext} to next"
            : transition is not null ? $"Camera transition to {transition.Composition?.Name ?? $"{transition.Time:0.##} s"}\nClick to edit duration, easing and path"
            : onPlayhead ? "Playhead — drag anywhere along the line to scrub"
            : motion is null ? null : motion.MirrorPlayback ? $"{motion.Name} · {motion.ObjectIds.Count} objects\nForward {motion.Start:0.##}–{motion.End:0.##} s · reverse starts {motion.MirrorStart:0.##} s · returns {motion.MirrorEnd:0.##} s" : $"{motion.Name} · {motion.ObjectIds.Count} objects\n{motion.Start:0.##}–{motion.End:0.##} s");
        // The editor learns the owning track even for camera keys and transitions, which this
        // control's hovered field does not hold.
        Editor.Hover(motion ?? cameraKey?.Track ?? transition?.Track, this);
        InvalidateVisual();
    }

    /// <summary>
    /// Hover is resolved in a fixed priority: ruler, mirror, camera key, object key, filtered key,
    /// playhead, repeat tail, then the line under the pointer. The first hit sets cursor and
    /// tooltip and returns.
    /// </summary>
    private void UpdateHover(Point point)
    {
        // A point on the playhead inside the ruler counts as the playhead, not as a seek point.
        var rulerTime = IsRulerSeekPoint(point) && !HitTestPlayhead(point) ? RulerTime(point) : (double?)null;
        if (rulerTime != rulerHoverTime)
        {
            rulerHoverTime = rulerTime;
            if (rulerTime is null) ToolTip.SetTip(this, null);
            InvalidateVisual();
        }
        if (rulerTime is not null)
        {
            mirrorHover = default;
            SetHover(null);
            // Cleared explicitly because SetHover can return early while a line node from the last
            // move is still stored.
            hoveredAnimationNode = null;
            // Set after SetHover, which replaces the tooltip.
            ToolTip.SetTip(this, "Click to move the playhead; drag to scrub");
            Cursor = new(StandardCursorType.Hand);
            return;
        }
        var mirror = HitTestMirror(point);
        if (!Equals(mirrorHover, mirror)) { mirrorHover = mirror; InvalidateVisual(); }
        if (mirror.Track is not null)
        {
            SetHover(mirror.Track);
            ToolTip.SetTip(this, $"Mirror of {mirror.Track.Name} · {mirror.Track.MirrorStart:0.##}–{mirror.Track.MirrorEnd:0.##} s");
            Cursor = new(mirror.Part == 0 ? StandardCursorType.SizeAll : StandardCursorType.SizeWestEast);
            return;
        }
        var cameraKey = HitTestCamera(point);
        if (cameraKey is not null) { SetHover(null, cameraKey: cameraKey); Cursor = new(StandardCursorType.SizeWestEast); return; }
        var objectKey = HitTestObjectKey(point);
        if (objectKey.Key is not null) { SetHover(objectKey.Track, objectKey: objectKey.Key); Cursor = new(StandardCursorType.SizeWestEast); return; }
        var filteredKeyframe = HitTestFilteredKeyframe(point);
        if (filteredKeyframe is not null)
        {
            // A filtered camera key hovers only the key; a filtered object-transform key also
            // hovers its object track.
            SetHover(filteredKeyframe.Track is { Kind: IwAnimationTrackKind.Objects } ? filteredKeyframe.Track : null, cameraKey: filteredKeyframe as IwCameraKeyframe,
                objectKey: filteredKeyframe is IwObjectTransformKeyframe ? filteredKeyframe : null);
            Cursor = new(StandardCursorType.SizeWestEast);
            return;
        }
        if (HitTestPlayhead(point)) { SetHover(null, onPlayhead: true); Cursor = new(StandardCursorType.SizeWestEast); return; }
        var repeat = HitTestRepeat(point);
        if (repeat is not null)
        {
            SetHover(repeat);
            ToolTip.SetTip(this, $"Repeat of {repeat.Name} · {repeat.CycleEnd:0.##}–{repeat.PlaybackEnd:0.##} s");
            Cursor = new(StandardCursorType.Arrow);
            return;
        }
        var previous = hoveredAnimationNode;
        var lineNode = HitTestLineNode(point);
        var lineTrack = AnimationSelection.TrackOf(lineNode);
        // SetHover receives only object tracks, plus the camera key ending a hovered camera
        // segment as a transition.
        SetHover(lineTrack is { Kind: IwAnimationTrackKind.Objects } ? lineTrack : null, transition: (lineNode as IwAnimationSegment)?.EndKeyframe as IwCameraKeyframe);
        // Overrides SetHover's choice with the exact line node (segment, channel or track), which
        // is what Render highlights.
        hoveredAnimationNode = lineNode;
        // Reported again so camera lines also tell the editor their track.
        Editor.Hover(lineTrack, this);
        if (!ReferenceEquals(previous, lineNode)) InvalidateVisual();
        if (lineNode is not null)
            ToolTip.SetTip(this, lineNode is IwAnimationSegment line ? $"{line.Track.Name} · {line.Start:0.##}–{line.End:0.##} s" : $"{lineNode.Name} ({lineNode.GetType().Name})");
        // Move cursor on a whole track, hand on a segment or channel, arrow over nothing.
        Cursor = new(lineNode is IwAnimationTrack ? StandardCursorType.SizeAll : lineNode is null ? StandardCursorType.Arrow : StandardCursorType.Hand);
    }

    /// <summary>
    /// Moves are dispatched by gesture: a pending context menu swallows them, then band selection,
    /// then mirror drag, the pending-track threshold, key retime, scrub, track retime, and
    /// otherwise plain hover.
    /// </summary>
    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (contextMenuPending)
        {
            e.Handled = true;
            return;
        }
        var point = e.GetPosition(this);
        if (MoveFence(point))
        {
            e.Handled = true;
            return;
        }
        if (draggingMirror is not null)
        {
            // The gesture gets the total pixel delta since press in seconds, and the scene follows
            // the end being dragged.
            mirrorGesture!.Apply(Editor, (point.X - originX) / PixelsPerSecond);
            Editor.Seek(mirrorDragPart > 0 ? draggingMirror.MirrorEnd : draggingMirror.MirrorStart);
            e.Handled = true;
        }
        else
        {
            if (pendingTrackDrag is not null)
            {
                // Under 4 px the press still counts as a click, so nothing is selected or retimed
                // yet.
                if (System.Math.Abs(point.X - originX) <= 4) { e.Handled = true; return; }
                // Crossing the small threshold activates the body drag and the ordinary track selection.
                dragging = pendingTrackDrag;
                pendingTrackDrag = null;
                dragPart = 0;
                // Selection happens here, not on press, so a plain click on a shared line does not
                // change the selection.
                if (CanPick(dragging)) Editor.SelectAnimationNode(dragging);
                // Opens the timing edit; IsRetiming is now true, so release calls EndEdit and
                // lanes stay frozen.
                Editor.BeginTimingEdit(draggingMirror ?? draggingKey?.Track ?? dragging);
            }
            if (draggingKey is not null)
            {
                // New time = press time + delta: a key at 2 s dragged 30 px right at 75 px/s goes
                // to 2.4 s.
                var changedTime = originStart + (point.X - originX) / PixelsPerSecond;
                if (stretchingTrackEnd is not null) stretchingTrackEnd.Apply(Editor, changedTime);
                else Editor.MoveKeyframe(draggingKey, changedTime);
                Editor.Seek(draggingKey.Time);
                e.Handled = true;
            }
            else if (dragPart == 2)
            {
                // A playhead press only starts scrubbing after 4 px, so a click on it does not
                // seek.
                if (!scrubMoved && System.Math.Abs(point.X - originX) <= 4) { e.Handled = true; return; }
                if (!scrubMoved) { scrubMoved = true; Editor.BeginScrub(); }
                // scrubOffset keeps the grab point's distance from the playhead, so grabbing 3 px
                // to its right does not shift it by 3 px.
                Editor.Seek(Editor.SnapTime((point.X - LeftMargin - scrubOffset) / PixelsPerSecond));
                e.Handled = true;
            }
            else if (dragging is not null)
            {
                var newTime = (point.X - originX) / PixelsPerSecond;
                var step = 1.0 / Editor.Sequence.FramesPerSecond;
                // A body move keeps the duration and passes the unsnapped start.
                if (dragPart == 0) Editor.Move(dragging, originStart + newTime);
                else if (dragPart < 0) Editor.SetRange(dragging, System.Math.Min(Editor.SnapTime(originStart + newTime), originEnd - step), originEnd);
                else Editor.SetRange(dragging, originStart, System.Math.Max(Editor.SnapTime(originEnd + newTime), originStart + step));
                e.Handled = true;
            }
            else UpdateHover(point);
        }
    }

    /// <summary>
    /// Left-button presses are resolved in priority order: ruler seek, double-click edits,
    /// shared-line press, mirror, time-only mode, filtered key, camera key, object key, line, empty
    /// space, then track or playhead drag.
    /// </summary>
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Right press only records its targets. The menu opens on release, and only if the pointer
        // barely moved.
        if (!IsRetiming && dragPart != 2 && e.GetCurrentPoint(this).Properties.IsRightButtonPressed)
        {
            var point = e.GetPosition(this);
            contextKey = HitTestEditingKeyframe(point);
            var cameraTrack = Editor.Sequence.CameraTrack;
            // Track resolution order: the key's own track, then the camera row span, then the
            // object lane under the point.
            contextTrack = contextKey?.Track
                ?? (cameraTrack is not null && AnimationSelection.IsVisible(cameraTrack.PrimaryChannel) && System.Math.Abs(point.Y - FirstRowY) <= KeyframeHitRadius &&
                    point.X >= X(cameraTrack.Start) - KeyframeHitRadius && point.X <= X(cameraTrack.End) + KeyframeHitRadius
                    ? cameraTrack : HitTestMotion(point).Track);
            // Mirror spans are matched without the selection filter, then repeat tails.
            contextTrack ??= HitTestMirror(point, false).Track ?? HitTestRepeat(point);
            // In track-state editing the menu is always track-level.
            if (Editor.TrackStateEditing) contextKey = null;
            ToolTip.SetIsOpen(this, false);
            contextMenuPending = true;
            Focus();
            contextStart = point;
            capturedPointer = e.Pointer;
            e.Pointer.Capture(this);
            e.Handled = true;
            return;
        }
        // Track-state mode and non-left buttons stop here; the press is not handled.
        if (TrackStateOnly || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        Focus();
        // Any left-button gesture pauses playback first so seeks and retimes are not overwritten
        // by the running clock.
        Editor.RequestPause();
        var p = e.GetPosition(this);
        if (IsRulerSeekPoint(p) && !HitTestPlayhead(p))
        {
            // A ruler click selects no object; it only moves the scene to that animation point.
            dragPart = 2;
            scrubMoved = true;
            originX = p.X;
            scrubOffset = 0;
            rulerHoverTime = null;
            Editor.BeginScrub();
            Editor.Seek(RulerTime(p));
            ToolTip.SetIsOpen(this, false);
            capturedPointer = e.Pointer;
            e.Pointer.Capture(this);
            e.Handled = true;
            return;
        }
        if (!TimeSelectionOnly && e.ClickCount == 2 && e.KeyModifiers == KeyModifiers.None)
        {
            if (HitTestEditingKeyframe(p) is { } doubleKey)
            {
                // CancelDrag can cancel the editor's edit, so the key is looked up again by Id,
                // and EditKeyframe gets the instance now in the sequence's channels; if it is gone
                // nothing opens.
                var doubleKeyId = doubleKey.Id;
                CancelDrag();
                doubleKey = Editor.Sequence.Tracks.SelectMany(track => track.Channels).SelectMany(channel => channel.Keyframes).FirstOrDefault(k => k.Id == doubleKeyId);
                if (doubleKey is not null) Editor.EditKeyframe(doubleKey);
                e.Handled = true;
                return;
            }
        }
        // Computed once and reused by the double-click, shared-line and mirror branches below.
        var doubleMirror = HitTestMirror(p);
        if (!TimeSelectionOnly && e.ClickCount == 2 && e.KeyModifiers == KeyModifiers.None
            && HitTestCamera(p) is null && HitTestObjectKey(p).Key is null && HitTestFilteredKeyframe(p) is null
            && ObjectTrackEditRequested is not null)
        {
            // Track resolution: mirror span, then lane body, then the line's owning track;
            // re-resolved by Id after CancelDrag for the same reason as keys.
            var doubleTrack = doubleMirror.Track ?? HitTestMotion(p).Track ?? AnimationSelection.TrackOf(HitTestLineNode(p));
            if (doubleTrack is not null)
            {
                var doubleTrackId = doubleTrack.Id;
                CancelDrag();
                doubleTrack = Editor.Sequence.Tracks.FirstOrDefault(t => t.Id == doubleTrackId);
                ToolTip.SetIsOpen(this, false);
                if (doubleTrack is not null) ObjectTrackEditRequested(doubleTrack);
                e.Handled = true;
                return;
            }
        }
        // A plain single click on a line whose track shares a property edit with other tracks does
        // not select immediately.
        if (!TimeSelectionOnly && e.ClickCount == 1
            && e.KeyModifiers == KeyModifiers.None
            && HitTestCamera(p) is null && HitTestObjectKey(p).Key is null
            && HitTestFilteredKeyframe(p) is null)
        {
            var sharedTrack = doubleMirror.Track ?? AnimationSelection.TrackOf(HitTestLineNode(p));
            if (sharedTrack is not null && Editor.TracksForPropertyEdit(sharedTrack).Length > 1)
            {
                // For object tracks, not on a mirror or the playhead, a drag is only armed;
                // selection and retiming start after 4 px of movement. Otherwise the click is just
                // consumed.
                if (doubleMirror.Track is null && sharedTrack.Kind == IwAnimationTrackKind.Objects && !HitTestPlayhead(p))
                {
                    pendingTrackDrag = sharedTrack;
                    originX = p.X;
                    originStart = sharedTrack.Start;
                    originEnd = sharedTrack.End;
                    ToolTip.SetIsOpen(this, false);
                    capturedPointer = e.Pointer;
                    e.Pointer.Capture(this);
                }
                e.Handled = true;
                return;
            }
        }
        // Mirror press: select with the usual modifiers; only an unmodified press starts the
        // timing drag.
        if (doubleMirror.Track is not null)
        {
            if (!TimeSelectionOnly)
            {
                Editor.Selection.Select(doubleMirror.Track, SelectionAction(e.KeyModifiers));
                if (e.KeyModifiers == KeyModifiers.None)
                {
                    // The mirror start/end keys use the same drag model as any other timing key.
                    draggingMirror = doubleMirror.Track;
                    mirrorDragPart = doubleMirror.Part;
                    originX = p.X;
                    mirrorGesture = new(doubleMirror.Track, doubleMirror.Part);
                    Editor.BeginTimingEdit(draggingMirror ?? draggingKey?.Track ?? dragging);
                    capturedPointer = e.Pointer;
                    e.Pointer.Capture(this);
                }
            }
            ToolTip.SetIsOpen(this, false);
            e.Handled = true;
            return;
        }

        // Time-only mode: an object key activates its track, a camera key is only hovered, and the
        // playhead starts a scrub; every other press is swallowed.
        if (TimeSelectionOnly)
        {
            if (HitTestObjectKey(p) is { Key: not null } objectKey)
            {
                Editor.Activate(objectKey.Track);
                SetHover(objectKey.Track, objectKey: objectKey.Key);
                ToolTip.SetIsOpen(this, false);
                e.Handled = true;
                return;
            }
            if (HitTestCamera(p) is { } selectedCamera)
            {
                SetHover(null, cameraKey: selectedCamera);
                ToolTip.SetIsOpen(this, false);
                e.Handled = true;
                return;
            }
            if (!HitTestPlayhead(p)) { e.Handled = true; return; }
            dragPart = 2;
            scrubMoved = false;
            originX = p.X;
            scrubOffset = p.X - X(Editor.Time);
            SetHover(null, onPlayhead: true);
            Cursor = new(StandardCursorType.SizeWestEast);
            ToolTip.SetIsOpen(this, false);
            capturedPointer = e.Pointer;
            e.Pointer.Capture(this);
            e.Handled = true;
            return;
        }
        if (HitTestCamera(p) is null && HitTestObjectKey(p).Key is null && HitTestFilteredKeyframe(p) is { } filteredKey)
        {
            // Selects the first pickable owner of a filter-rejected key, in the order track,
            // channel, outgoing segment, incoming segment.
            GraphNode? selectedNode = !CanPick(filteredKey.Track) ? !CanPick(filteredKey.Channel) ? !CanPick(filteredKey.OutgoingSegment) ? filteredKey.IncomingSegment : filteredKey.OutgoingSegment : filteredKey.Channel : filteredKey.Track;
            if (filteredKey is IwCameraKeyframe) Editor.BeginScrub();
            Editor.SelectAnimationNode(selectedNode!, SelectionAction(e.KeyModifiers));
            // Modified clicks only change the selection; an unmodified one also grabs the key for
            // retiming.
            if (e.KeyModifiers == KeyModifiers.None)
            {
                // An unmodified click also grabs the key for retiming.
                draggingKey = filteredKey;
                originX = p.X;
                originStart = filteredKey.Time;
                // The editor decides whether dragging this key stretches the track end; null means
                // a plain key move.
                stretchingTrackEnd = Editor.BeginTrackEndStretch(filteredKey);
                Editor.BeginTimingEdit(draggingMirror ?? draggingKey?.Track ?? dragging);
                capturedPointer = e.Pointer;
                e.Pointer.Capture(this);
                ToolTip.SetIsOpen(this, false);
            }
            e.Handled = true;
            return;
        }
        if (HitTestCamera(p) is { } clickedCameraKey)
        {
            Editor.BeginScrub();
            Editor.SelectAnimationNode(clickedCameraKey, SelectionAction(e.KeyModifiers));
            // Modified clicks only change the selection.
            if (e.KeyModifiers != KeyModifiers.None) { e.Handled = true; return; }
            // Grabbing a key is enough; the layout is frozen until release, so the
            // press→drag→release gesture stays under the cursor and behaves consistently.
            draggingKey = clickedCameraKey;
            originX = p.X;
            originStart = clickedCameraKey.Time;
            stretchingTrackEnd = Editor.BeginTrackEndStretch(clickedCameraKey);
            Editor.BeginTimingEdit(draggingMirror ?? draggingKey?.Track ?? dragging);
            ToolTip.SetIsOpen(this, false);
            capturedPointer = e.Pointer;
            e.Pointer.Capture(this);
            e.Handled = true;
            return;
        }
        if (HitTestObjectKey(p) is { Key: not null } clickedKey)
        {
            Editor.SelectAnimationNode(clickedKey.Key, SelectionAction(e.KeyModifiers));
            SetHover(clickedKey.Track, objectKey: clickedKey.Key);
            ToolTip.SetIsOpen(this, false);
            if (e.KeyModifiers == KeyModifiers.None)
            {
                // Grabbing a key is enough; the layout is frozen until release, so the
                // press→drag→release gesture stays under the cursor and behaves consistently.
                draggingKey = clickedKey.Key;
                originX = p.X;
                originStart = clickedKey.Key.Time;
                stretchingTrackEnd = Editor.BeginTrackEndStretch(clickedKey.Key);
                Editor.BeginTimingEdit(draggingMirror ?? draggingKey?.Track ?? dragging);
                capturedPointer = e.Pointer;
                e.Pointer.Capture(this);
            }
            e.Handled = true;
            return;
        }
        var (_, part) = HitTestMotion(p);
        var playheadPart = HitTestPlayhead(p);
        var lineNode = HitTestLineNode(p);
        // A segment or channel line selects that node; an unmodified press on an object track's
        // line also arms a body drag behind the 4 px threshold.
        if (!playheadPart && lineNode is not null and not IwAnimationTrack)
        {
            Editor.SelectAnimationNode(lineNode, SelectionAction(e.KeyModifiers));
            if (e.KeyModifiers == KeyModifiers.None && AnimationSelection.TrackOf(lineNode) is { Kind: IwAnimationTrackKind.Objects } curveTrack)
            {
                pendingTrackDrag = curveTrack;
                originX = p.X;
                originStart = curveTrack.Start;
                originEnd = curveTrack.End;
                ToolTip.SetIsOpen(this, false);
                capturedPointer = e.Pointer;
                e.Pointer.Capture(this);
            }
            // Refreshes hover immediately so the new selection and cursor show without waiting for
            // a move.
            UpdateHover(p);
            e.Handled = true;
            return;
        }
        if (!playheadPart && p.Y >= RulerHeight && lineNode is null)
        {
            var controlTrack = Editor.Sequence.CameraTrack;
            // Over a track line the filter does not allow picking, the press is swallowed, so it
            // neither starts a band nor clears the selection.
            if (HitTestMotion(p).Track is not null || (controlTrack is not null && AnimationSelection.IsVisible(controlTrack.PrimaryChannel) && System.Math.Abs(p.Y - FirstRowY) <= KeyframeHitRadius && p.X >= X(controlTrack.Start) - KeyframeHitRadius && p.X <= X(controlTrack.End) + KeyframeHitRadius)) { e.Handled = true; return; }
        }
        // Empty space below the ruler starts band selection unless the filter is None.
        if (!playheadPart && lineNode is null && p.Y >= RulerHeight && Editor.Selection.Filter != AnimationSelectionFilter.None)
        {
            BeginFence(p, e);
            e.Handled = true;
            return;
        }
        // Clicking inside the timeline away from a motion clears the selection.
        if (!playheadPart && lineNode is null && p.Y >= RulerHeight && e.KeyModifiers == KeyModifiers.None && Editor.Selection.Count > 0)
            Editor.Selection.Clear();
        // Only the playhead or a whole track can reach the drag setup below.
        if (!playheadPart && lineNode is null) { e.Handled = true; return; }
        // HitTestMotion's part sets the drag mode: -1 start edge, 1 end edge, 0 body.
        dragPart = playheadPart ? 2 : part;
        if (dragPart == 2)
        {
            scrubMoved = false;
            originX = p.X;
            scrubOffset = p.X - X(Editor.Time);
            SetHover(null, onPlayhead: true);
            Cursor = new(StandardCursorType.SizeWestEast);
        }
        else
        {
            Editor.SelectAnimationNode(lineNode!, SelectionAction(e.KeyModifiers));
            // Only unmodified presses on object tracks become retimes; camera tracks and modified
            // clicks stop after selecting.
            if (e.KeyModifiers != KeyModifiers.None || lineNode is not IwAnimationTrack { Kind: IwAnimationTrackKind.Objects } track) { e.Handled = true; return; }
            dragging = track;
            // Lanes stay frozen while the timing gesture is live.
            originX = p.X;
            originStart = dragging.Start;
            originEnd = dragging.End;
            Editor.BeginTimingEdit(draggingMirror ?? draggingKey?.Track ?? dragging);
        }
        ToolTip.SetIsOpen(this, false);
        capturedPointer = e.Pointer;
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    /// <summary>
    /// Release handling order: band selection, then right-button menu, then ending whichever drag
    /// is live.
    /// </summary>
    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (fencePending && e.InitialPressMouseButton == MouseButton.Left)
        {
            EndFence(e);
            e.Handled = true;
            return;
        }
        if (contextMenuPending && e.InitialPressMouseButton == MouseButton.Right)
        {
            var key = contextKey;
            var track = contextTrack;
            contextMenuPending = false;
            contextKey = null;
            contextTrack = null;
            capturedPointer = null;
            e.Pointer.Capture(null);
            // Travel of 5 px or less counts as a click. The menu time comes from the press point,
            // not the release point.
            if (SceneCameraDrag.Distance(e.GetPosition(this), contextStart) <= 5)
            {
                var contextTime = (contextStart.X - LeftMargin) / PixelsPerSecond;
                if (TimeSelectionOnly && !Editor.TrackStateEditing) AnimationTrackMenu.OpenPlayheadOnly(this, Editor, contextTime);
                else if (key is not null) AnimationKeyframeMenu.Open(this, Editor, key, contextTime);
                else if (track is not null) AnimationTrackMenu.Open(this, Editor, track, System.Math.Clamp(contextTime, track.Start, track.PlaybackEnd), contextTime);
                else AnimationTrackMenu.OpenAll(this, Editor, contextTime);
            }
            e.Handled = true;
            return;
        }
        // Nothing to finish, for example after a swallowed click.
        if (dragging is null && draggingKey is null && draggingMirror is null && dragPart != 2 && pendingTrackDrag is null) return;
        // Read before the fields are cleared, since IsRetiming is derived from them.
        var playheadScrubbed = dragPart == 2 && scrubMoved;
        var wasRetiming = IsRetiming;
        stretchingTrackEnd = null;
        draggingMirror = null;
        mirrorGesture = null;
        dragging = null;
        draggingKey = null;
        pendingTrackDrag = null;
        dragPart = 0;
        scrubMoved = false;
        // Only a real retime opened an edit, so only then is it ended.
        if (wasRetiming) Editor.EndEdit();
        capturedPointer = null;
        e.Pointer.Capture(null);
        // A playhead click without movement was never started as a scrub, so there is nothing to
        // commit.
        if (playheadScrubbed) Editor.CommitScrub();
        // Lanes were frozen during the gesture; this repacks them now and resizes.
        OnChanged();
        UpdateHover(e.GetPosition(this));
        e.Handled = true;
    }

    /// <summary>
    /// Losing capture mid-gesture abandons it rather than leaving a half-applied retime.
    /// </summary>
    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        CancelDrag();
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        rulerHoverTime = null;
        ToolTip.SetTip(this, null);
        // Hover is kept during a captured gesture because the pointer may leave while dragging.
        if (!IsRetiming && pendingTrackDrag is null && dragPart != 2) { mirrorHover = default; SetHover(null); InvalidateVisual(); }
    }

    /// <summary>
    /// Resets every gesture field, cancels an open edit, releases capture, clears hover and
    /// reflows. Safe to call when nothing is in progress.
    /// </summary>
    private void CancelDrag()
    {
        fencePending = fenceActive = false;
        contextMenuPending = false;
        contextKey = null;
        contextTrack = null;
        pendingTrackDrag = null;
        stretchingTrackEnd = null;
        // Fields are nulled before CancelEdit, so the OnChanged below is no longer frozen.
        if (IsRetiming) { dragging = null; draggingKey = null; draggingMirror = null; mirrorGesture = null; Editor.CancelEdit(); }
        mirrorHover = default;
        rulerHoverTime = null;
        dragPart = 0;
        scrubMoved = false;
        var pointer = capturedPointer;
        capturedPointer = null;
        pointer?.Capture(null);
        SetHover(null);
        Cursor = new(StandardCursorType.Arrow);
        OnChanged();
    }

    /// <summary>
    /// Keys are ignored in track-state mode. Time-only mode keeps Escape, the arrow seeks, and
    /// swallowing of undo and delete without acting on them.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (TrackStateOnly) return;
        if (!TimeSelectionOnly && e.Key == Key.A && (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0)
        { Editor.Selection.SelectAll(); e.Handled = true; return; }
        if (!TimeSelectionOnly && e.Key == Key.Escape)
        {
            // Escape during band selection only cancels the band; otherwise it also clears the
            // selection.
            var removableBand = fencePending;
            CancelDrag();
            if (!removableBand) Editor.Selection.Clear();
            e.Handled = true;
            return;
        }
        var commandModifier = (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0;
        // In time-only mode Escape also leaves the command mode.
        if (e.Key == Key.Escape) { CancelDrag(); if (TimeSelectionOnly) CommandModeController.CancelCommandMode(); e.Handled = true; return; }
        if (commandModifier && e.Key == Key.Z)
        {
            if (!TimeSelectionOnly) { if (e.KeyModifiers.HasFlag(KeyModifiers.Shift)) Editor.Redo(); else Editor.Undo(); }
            e.Handled = true;
            return;
        }
        if (e.Key is Key.Delete or Key.Back)
        {
            if (!TimeSelectionOnly) Editor.DeleteSelected();
            e.Handled = true;
            return;
        }
        if (e.Key is Key.Left or Key.Right)
        {
            // One frame per press, ten with Shift; the double cast avoids integer division. At 24
            // fps Shift+Right moves 10/24 ≈ 0.417 s.
            var amount = (e.Key == Key.Left ? -1 : 1) * (e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? 10 : 1) / (double)Editor.Sequence.FramesPerSecond;
            Editor.RequestPause();
            if (TimeSelectionOnly) Editor.Seek(Editor.Time + amount);
            else if (Editor.SelectedAnimationNode is IwAnimationKeyframe key) Editor.ChangeTiming(key.Track!, () =>
            {
                Editor.MoveKeyframe(key, key.Time + amount);
                Editor.Seek(key.Time);
            });
            else if (Editor.SelectedAnimationNode is IwAnimationTrack motion && motion.Kind == IwAnimationTrackKind.Objects) Editor.ChangeTiming(motion, () => Editor.Move(motion, motion.Start + amount));
            else Editor.Seek(Editor.Time + amount);
            e.Handled = true;
        }
    }

    internal bool IsFenceSelecting => fenceActive;
    /// <summary>
    /// Normalized rectangle, so dragging up or left still gives positive width and height.
    /// </summary>
    private Rect FenceBounds => new(System.Math.Min(fenceStart.X, fenceEnd.X), System.Math.Min(fenceStart.Y, fenceEnd.Y),
        System.Math.Abs(fenceEnd.X - fenceStart.X), System.Math.Abs(fenceEnd.Y - fenceStart.Y));
    private void BeginFence(Point point, PointerPressedEventArgs e)
    {
        fenceStart = fenceEnd = point;
        // Modifiers are fixed at press, so releasing Shift mid-drag does not change the outcome.
        fenceAction = SelectionAction(e.KeyModifiers);
        fencePending = true;
        fenceActive = false;
        SetHover(null);
        ToolTip.SetIsOpen(this, false);
        capturedPointer = e.Pointer;
        e.Pointer.Capture(this);
    }
    /// <summary>
    /// Returns true whenever a band is pending, so OnPointerMoved stops there. Activation after 4
    /// px is sticky.
    /// </summary>
    private bool MoveFence(Point point)
    {
        if (!fencePending) return false;
        fenceEnd = point;
        fenceActive |= SceneCameraDrag.Distance(fenceStart, point) > 4;
        Cursor = new(StandardCursorType.Cross);
        InvalidateVisual();
        return true;
    }
    private void DrawFence(DrawingContext context)
    {
        if (!fenceActive) return;
        context.DrawRectangle(new SolidColorBrush(Color.Parse("#252684FF")), new Pen(new SolidColorBrush(Color.Parse("#2684FF")), 1), FenceBounds);
    }
    /// <summary>
    /// Collects the nodes a band rectangle touches, per the filter: whole tracks, else primary
    /// channels, else keys and segments. Tracks without keys are skipped.
    /// </summary>
    internal GraphNode[] FenceNodes(Rect bounds)
    {
        // A span touches when its row y lies inside the band vertically and its pixel range
        // overlaps the band horizontally.
        bool Touches(double start, double end, double y)
            => y >= bounds.Top && y <= bounds.Bottom && X(end) >= bounds.Left && X(start) <= bounds.Right;
        var hit = new List<GraphNode>();
        foreach (var motion in Editor.Sequence.Tracks)
        {
            if (!AnimationSelection.IsVisible(motion.PrimaryChannel) || motion.Keyframes.Count == 0) continue;
            // The camera track lives on the fixed camera row; object tracks use their lane.
            var y = motion.Kind == IwAnimationTrackKind.Camera ? FirstRowY : Y(motion);
            if ((Editor.Selection.Filter & AnimationSelectionFilter.Tracks) != 0)
            {
                if (CanPick(motion) && Touches(motion.Start, motion.PlaybackEnd, y)) hit.Add(motion);
            }
            else if ((Editor.Selection.Filter & AnimationSelectionFilter.Channels) != 0)
            {
                if (CanPick(motion.PrimaryChannel) && Touches(motion.Start, motion.PlaybackEnd, y)) hit.Add(motion.PrimaryChannel);
            }
            else
            {
                foreach (var key in motion.Keyframes) if (CanPick(key) && bounds.Contains(new Point(X(key.Time), y))) hit.Add(key);
                foreach (var segment in motion.Segments) if (CanPick(segment) && Touches(segment.Start, segment.End, y)) hit.Add(segment);
            }
        }
        return [.. hit];
    }
    private void EndFence(PointerReleasedEventArgs e)
    {
        // The release point is applied first so the band matches where the pointer ended.
        MoveFence(e.GetPosition(this));
        var applyBand = fenceActive;
        var hit = applyBand ? FenceNodes(FenceBounds) : [];
        fencePending = fenceActive = false;
        capturedPointer = null;
        e.Pointer.Capture(null);
        if (applyBand)
        {
            var existing = Editor.Selection.SelectedNodes;
            var selected = fenceAction switch
            {
                SelectAction.ClearSelectionListFirst => hit,
                SelectAction.AddToSelectionList => existing.Concat(hit),
                _ => existing.Except(hit).Concat(hit.Except(existing)),
            };
            Editor.Selection.Replace([.. selected]);
        }
        else if (fenceAction == SelectAction.ClearSelectionListFirst) Editor.Selection.Clear();
        // Reflows lanes that were frozen while the band was pending.
        OnChanged();
        UpdateHover(e.GetPosition(this));
    }
}
