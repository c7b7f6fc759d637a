/*
 * Adds one scalar keyframe to a track channel at the editor's snapped playhead time, as an
 * undoable editor command. CanExecute guards each entry point, and Execute either returns the
 * keyframe already close to that time or builds the command and runs it through the editor. The
 * constructor fixes the time and value once, ExecuteFirst inserts the keyframe and records its id
 * in resultId, and Execute then uses that id to find the new keyframe.
 */
using Teltazo.PelsaVia.Animation;
namespace Teltazo.Cyborg3D.Animation;

using System;
using System.Linq;
using System.Numerics;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;

/// <summary>
/// Adds a new scalar keyframe to a channel of a track, at the current playhead time,
/// with the channel's evaluated value at that time (falling back to the channel's
/// kind default). Duplicate keyframes at the same time are not allowed.
/// </summary>
internal sealed class AddScalarKeyAnimationCmd : TrackStructureAnimationCommand
{
   public static string GetCommandName() => "Add Key";

   public static string GetToolTip() => "Add a keyframe for the selected property at the current playhead time.";

   public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/AddScalarKey_24.png";

   public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/AddScalarKey_32.png";

   private readonly Guid channelId;
   private readonly double at;
   private readonly double value;
   private          Guid resultId;

   /// <summary>
   /// Time and value are captured here, so the keyframe reflects the playhead when the command was
   /// created, not when it runs.
   /// </summary>
   private AddScalarKeyAnimationCmd( AnimationEditor editor, IwAnimationChannel channel ) : base( editor, channel.Track )
   {
      channelId = channel.Id;

      at = editor.SnapTime( editor.Time );

      IwAnimationChannelKind kind = channel.Kind;

      // The channel's evaluated value is used if there is one, otherwise the default for its kind,
      // and the result is then clamped to the kind's range.
      value = AnimationEditor.ClampScalarValue( kind, channel.EvaluateScalar( at ) ?? AnimationEditor.DefaultScalarValue( channel.Kind ) );
   }

   /// <summary>
   /// A keyframe counts as a duplicate when it is less than one frame minus 1e-9 from the snapped
   /// time. At 30 fps the limit is about 0.0333 s, so a key at 1.02 blocks a new key at 1.0, but a
   /// key exactly one frame away does not.
   /// </summary>
   internal static bool CanExecute( AnimationEditor editor, IwAnimationChannel? channel )
      => AnimationEditCommand.CanEdit( editor )
         && channel != null && !channel.IsDisposed && channel.IsScalar
         && channel.Track?.Parent == editor.Sequence
         && !channel.Keyframes.Any(
                              k => Math.Abs( k.Time - editor.SnapTime( editor.Time ) ) < ( 1.0 / editor.Sequence.FramesPerSecond ) -1.0E-9
                        )
         && AnimationEditor.FitsTrackPlayback( channel.Track, null, editor.SnapTime( editor.Time ) );

   internal static IwAnimationScalarKeyframe? Execute( AnimationEditor editor, IwAnimationChannel? channel )
   {

      // When the command cannot run, this returns the existing scalar keyframe near the snapped
      // time, or null if there is none.
      if ( !CanExecute( editor, channel ) )
         return channel?.Keyframes.OfType<IwAnimationScalarKeyframe>()
                       .FirstOrDefault( k => editor != null && Math.Abs( k.Time - editor.SnapTime( editor.Time ) ) < ( 1.0 / editor.Sequence.FramesPerSecond ) -1.0E-9 );

      // ReSharper disable once AssignNullToNotNullAttribute
      AddScalarKeyAnimationCmd command = new( editor, channel! );

      // A failed command returns null, so callers must handle both outcomes.
      if ( !editor.ExecuteCommand( command ) )
         return null;

      // The new keyframe is looked up again by track, channel and keyframe id through the editor's
      // sequence. Each Single throws if its id matches zero items or more than one.
      return editor.Sequence.Tracks.Single( t => t.Id        == channel!.Track.Id )
                   .Channels.Single( c => c     .Id        == channel.Id )
                   .Keyframes.OfType<IwAnimationScalarKeyframe>()
                   .Single( k => k.Id == command.resultId );
   }

   protected override void ExecuteFirst( IwAnimationTrack track )
   {
      if ( track.Kind == IwAnimationTrackKind.Camera )
         Editor.EnableCameraFollowingForOperation();

      IwAnimationScalarKeyframe frame = new()
                                        {
                                           Time  = at,
                                           Value = this.value
                                        };

      IwAnimationChannel	  c = track.Channels.Single( c => c.Id == channelId );

      AnimationEditor.AddKeyframeWithInheritedEasing( c, frame );

      resultId = frame.Id;

      // The sequence length can grow to cover the track's playback end but never shrinks here.
      Editor.Sequence.Length = Math.Max( this.Editor.Sequence.Length, track.PlaybackEnd );
   }
}
