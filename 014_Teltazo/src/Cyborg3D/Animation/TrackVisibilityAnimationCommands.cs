/*
 * Two commands that make tracks visible again through the track-state base command. "Unhide All"
 * passes every track in the sequence. "Show Track" passes the tracks it is given and sets the
 * third flag to false. Each command has a name, a tooltip and icon accessors. Its CanExecute calls
 * CanSet with the same tracks and flags that its constructor passes, and its Execute builds and
 * runs the command only when CanExecute succeeds.
 */
using Teltazo.VPGATopLevelObjects.Animation;
using Teltazo.PelsaVia.Animation;
namespace Teltazo.Cyborg3D.Animation;
internal sealed class ShowAllTracksAnimationCmd : TrackStateAnimationCommand
{
	public static string GetCommandName() => "Unhide All Tracks"; public static string GetToolTip() => "Show all track graphics; preserve playback and individually hidden keys/channels."; public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/ShowAllTracks_24.png"; public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/ShowAllTracks_32.png";
	private ShowAllTracksAnimationCmd(AnimationEditor editor) : base(editor, editor.Sequence.Tracks, true, true, true) { }
	/// <summary>
	/// When the editor is null, a null track list is passed to CanSet.
	/// </summary>
	internal static bool CanExecute(AnimationEditor editor) => CanSet(editor, editor?.Sequence.Tracks, true, true, true);
	/// <summary>
	/// The command object is created only after the check passes.
	/// </summary>
	internal static bool Execute(AnimationEditor editor) => CanExecute(editor) && editor.ExecuteCommand(new ShowAllTracksAnimationCmd(editor));
}
internal sealed class ShowTrackAnimationCmd : TrackStateAnimationCommand
{
	public static string GetCommandName() => "Show Track"; public static string GetToolTip() => "Show this track in the timeline and viewport again."; public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/ShowTrack_24.png"; public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/ShowTrack_32.png";
	private ShowTrackAnimationCmd(AnimationEditor editor, IwAnimationTrack[] tracks) : base(editor, tracks, true, true, false) { }
	/// <summary>
	/// A single track is wrapped in a one-element array so that it goes through the array overload.
	/// </summary>
	internal static bool CanExecute(AnimationEditor editor, IwAnimationTrack track) => CanExecute(editor, [track]);
	internal static bool Execute(AnimationEditor editor, IwAnimationTrack track) => Execute(editor, [track]);
	internal static bool CanExecute(AnimationEditor editor, IwAnimationTrack[] tracks) => CanSet(editor, tracks, true, true, false);
	/// <summary>
	/// A null list becomes an empty array and duplicates are removed before the check. The command
	/// is then built from that same array.
	/// </summary>
	internal static bool Execute(AnimationEditor editor, IwAnimationTrack[] tracks) { var a = (tracks is null ? Array.Empty<IwAnimationTrack>() : tracks.Distinct().ToArray()); return CanExecute(editor, a) && editor.ExecuteCommand(new ShowTrackAnimationCmd(editor, a)); }
}
