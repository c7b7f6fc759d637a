/*
 * Edits shared properties of two or more selected animation tracks at once. The command keeps only
 * track ids and looks them up again on each access, so tracks that were deleted or disposed drop
 * out. The Common getters merge a value across the tracks and return null when it differs. Every
 * setter first calls RequireTargets, checks its input, returns early when nothing would change,
 * and otherwise applies the edit through editor.Change, TrySetObjectMirrors or a nested state
 * command.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;
using Teltazo.PelsaVia.Animation;

namespace Teltazo.Cyborg3D.Animation;

internal sealed class EditTracksAnimationCommand:AbstractTopLevelCommand
{
    private readonly AnimationEditor editor;
    /// <summary>
    /// Ids rather than track objects, so Targets always resolves them against the sequence as it is
    /// now.
    /// </summary>
    private readonly Guid[] ids;
    internal EditTracksAnimationCommand(AnimationEditor editor,IEnumerable<IwAnimationTrack> tracks) : base(null)
    {
        this.editor=editor;
        // Duplicates are removed first, so passing one track twice does not reach the two-track
        // minimum.
        var items=tracks.Distinct().ToArray();
        if(items.Length<2||items.Any(t=>!editor.Selection.Owns(t))) throw new ArgumentException("Choose at least two tracks from the current animation.");
        ids=items.Select(t=>t.Id).ToArray();
    }
    internal IwAnimationTrack[] Targets=>ids.Select(id=>editor.Sequence.Tracks.FirstOrDefault(t=>t.Id==id)).Where(t=>t!=null&&!t.IsDisposed).ToArray();
    /// <summary>
    /// False once any stored track is gone, because Targets then holds fewer entries than ids.
    /// </summary>
    internal bool Available=>!IsDisposed&&!editor.Node.IsDisposed&&Targets.Length==ids.Length;
    public override string GetTypeName()=>"Edit Tracks";
    public override Uri GetURI()=>new(AnimationPropertyIcons.Large);

    /// <summary>
    /// Running this command reports no change; the setters below make their edits through the
    /// editor.
    /// </summary>
    protected override Teltazo.SolidsSharp.Core.GeomCommandExecutionResult ExecuteInternal()=>
        Teltazo.SolidsSharp.Core.GeomCommandExecutionResult.NoChange;

    internal double? CommonNumber(Func<IwAnimationTrack,double> read,bool objectsOnly=false)
    {
        var values=Targets.Where(t=>!objectsOnly||t.Kind==IwAnimationTrackKind.Objects).Select(read).ToArray();
        // Values 2.0 and 2.0000000001 count as equal and give 2.0; no matching tracks gives null.
        return values.Length>0&&values.All(v=>Math.Abs(v-values[0])<1e-9)?values[0]:null;
    }

    internal bool? CommonBoolean(Func<IwAnimationTrack,bool> read,bool objectsOnly=false)
    {
        var values=Targets.Where(t=>!objectsOnly||t.Kind==IwAnimationTrackKind.Objects).Select(read).Distinct().ToArray();
        // Null when the tracks disagree or when no track matches the filter.
        return values.Length==1?values[0]:null;
    }

    internal bool? Enabled=>CommonBoolean(editor.IsTrackActive);
    internal bool HasObjectTracks=>Targets.Any(t=>t.Kind==IwAnimationTrackKind.Objects);
    internal bool? MirrorPlayback=>CommonBoolean(t=>t.MirrorPlayback,true);
    internal double? MirrorOffset=>CommonNumber(t=>t.MirrorOffset,true);

    internal void SetMirror(bool enabled) =>
        SetMirrorProperties(enabled,null);

    internal void SetMirrorOffset(double offset)
    {
        // 86400 is the same upper bound that SetTiming uses.
        if(!double.IsFinite(offset)||offset<0||offset>86400) throw new InvalidDataException("Enter a finite, nonnegative Mirror Delay within the animation limit.");
        SetMirrorProperties(null,IwMath.SnapAndTruncate(offset));
    }

    private void SetMirrorProperties(bool? enabled,double? offset)
    {
        // Only Objects tracks get mirror settings; a null enabled or offset leaves that setting as
        // it is, and a refusal message from the editor is thrown as the error.
        var objects=RequireTargets().Where(t=>t.Kind==IwAnimationTrackKind.Objects).ToArray();
        if(!editor.TrySetObjectMirrors(objects,enabled,offset,out var message)) throw new InvalidDataException(message);
    }

    internal string CurveType
    {
        get
        {
            // The last keyframe of each track is skipped because no key follows it; mixed types,
            // no keys or an unmapped path all give null.
            var kinds=Targets.SelectMany(t=>t.Keyframes.SkipLast(1)).Select(k=>k.PathToNext).Distinct().ToArray();
            return kinds.Length!=1?null:kinds[0] switch
            {
                "3D spline"=>"NURBS",
                "Tangent"=>"Bezier",
                "Linear"=>"Linear",
                "Constant"=>"Step",
                _=>null
            };
        }
    }

    private IwAnimationTrack[] RequireTargets()
    {
        // Throws if any target has disappeared or the editor does not allow editing now.
        if(!Available||!AnimationEditCommand.CanEdit(editor)) throw new InvalidOperationException("Finish the current animation operation before editing these tracks.");
        return Targets;
    }

    internal void SetTiming(double value,bool duration)
    {
        var targets=RequireTargets();
        if(!double.IsFinite(value)||value<0||value>86400) throw new InvalidDataException("Enter a finite, nonnegative time within the animation limit.");
        // Truncated first, then snapped by the editor; at 24 fps, frame is about 0.0417.
        value=editor.SnapTime(IwMath.SnapAndTruncate(value));
        var frame=1/editor.Sequence.FramesPerSecond;
        foreach(var track in targets)
        {
            var start=duration?track.Start:value;
            var dur=duration?value:track.Duration;
            // Rejects a track with no keyframes, a duration change on a zero-length track, a
            // duration under one frame, or a playback end past 86400.
            if(track.AllKeyframes.Count==0||(duration&&(track.Duration<=0||dur<frame-1e-9))||track.GetPlaybackEnd(start,start+dur)>86400+1e-9)
                throw new InvalidDataException("That time does not fit every selected track, including mirrored returns and delayed followers.");
            if(duration)
            {
                // Gaps scale with the new duration: keys 0.5 apart in a 2 s track, squeezed to 0.1
                // s, end 0.025 apart, which is under one 24 fps frame.
                double TimeGap(IwAnimationKeyframe a,IwAnimationKeyframe b)=>(b.Time-a.Time)*dur/track.Duration;
                if(track.Channels.Any(c=>c.Keyframes.Zip(c.Keyframes.Skip(1),TimeGap).Any(gap=>gap<frame-1e-9)))
                    throw new InvalidDataException("That duration would put keyframes less than one frame apart in a selected track.");
            }
        }
        // No change is recorded when every track already has this value.
        if(targets.All(t=>Math.Abs((duration?t.Duration:t.Start)-value)<1e-9)) return;
        editor.Change(()=>
        {
            foreach(var track in targets)
            {
                if(duration) track.SetRange(track.Start,track.Start+value);
                else
                {
                    // Moving the start shifts every keyframe by the same amount, so the duration
                    // stays the same: a start of 1.5 moved to 3 adds 1.5 to each key.
                    var offset=value-track.Start;
                    foreach(var key in track.AllKeyframes) key.Time+=offset;
                }
            }
            // The sequence length can only grow here and is never shortened.
            editor.Sequence.Length=Math.Max(editor.Sequence.Length,targets.Max(t=>t.PlaybackEnd));
        });
    }

    internal void SetEase(double value,bool atStart)
    {
        var targets=RequireTargets();
        if(!double.IsFinite(value)||value<0||value>100) throw new InvalidDataException("Enter an easing percentage from 0 to 100.");
        value=IwMath.SnapAndTruncate(value);
        // Compared exactly, since the value is already truncated.
        if(targets.All(t=>(atStart?t.EaseIn:t.EaseOut)==value)) return;
        editor.Change(()=>
        {
            foreach(var track in targets)
            {
                if(atStart) track.EaseIn=value;
                else track.EaseOut=value;
            }
        });
    }

    internal void SetCurve(string value)
    {
        var targets=RequireTargets();
        var path=value switch
        {
            "NURBS"=>"3D spline",
            "Bezier"=>"Tangent",
            "Linear"=>"Linear",
            "Step"=>"Constant",
            _=>throw new ArgumentException("Choose a supported curve type.")
        };
        // Unlike CurveType, this check and the assignment below include each track's last
        // keyframe.
        if(targets.SelectMany(t=>t.Keyframes).All(k=>k.PathToNext==path)) return;
        editor.Change(()=>{foreach(var key in targets.SelectMany(t=>t.Keyframes)) key.PathToNext=path;});
    }

    internal void SetState(bool value,bool visibility)
    {
        var targets=RequireTargets();
        BatchStateCommand.Apply(editor,targets,value,visibility);
    }

    private sealed class BatchStateCommand:TrackStateAnimationCommand
    {
        /// <summary>
        /// The base constructor takes visibility before value; Apply checks CanSet with the same
        /// arguments before running the command.
        /// </summary>
        private BatchStateCommand(AnimationEditor editor,IwAnimationTrack[] targets,bool value,bool visibility) : base(editor,targets,visibility,value,false) { }
        internal static void Apply(AnimationEditor editor,IwAnimationTrack[] targets,bool value,bool visibility)
        {
            if(CanSet(editor,targets,visibility,value,false)) editor.ExecuteCommand(new BatchStateCommand(editor,targets,value,visibility));
        }
    }
}
