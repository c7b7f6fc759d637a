/*
 * Deletes one keyframe from an animation track through the editor's command execution, optionally
 * disposing a camera track left with no keyframes. Execute checks CanExecute, asks for
 * confirmation, checks again, runs the command and then reactivates the track by id; ExecuteFirst
 * performs the removal on the track it is given.
 */
using Teltazo.AvaloniaUI;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;
using Teltazo.PelsaVia.Animation;

namespace Teltazo.Cyborg3D.Animation
{
	internal sealed class DeleteKeyframeAnimationCmd : TrackStructureAnimationCommand
	{
		readonly Guid keyId;
		readonly bool removeEmptyCamera;

		DeleteKeyframeAnimationCmd(AnimationEditor editor, IwAnimationKeyframe key, bool removeEmptyCamera)
			: base(editor, key.Track!) { keyId = key.Id; this.removeEmptyCamera = removeEmptyCamera; }

		/// <summary>
		/// A kind-0 channel on an Objects track must keep at least two keyframes: with 3 the delete
		/// is allowed, with 2 it is refused.
		/// </summary>
		internal static bool CanExecute(AnimationEditor editor, IwAnimationKeyframe key) => AnimationEditCommand.CanEdit(editor) && editor.Selection.Owns(key)
			&& key.Channel is not null && key.Track is not null && (key.Channel.Kind != 0 || key.Track.Kind != IwAnimationTrackKind.Objects || key.Channel.Keyframes.Count > 2);

		internal static bool Execute(AnimationEditor editor, IwAnimationKeyframe key, bool removeEmptyCamera = true)
		{
			if (!CanExecute(editor, key)) return false;
			var emptyCameraMessage = removeEmptyCamera && key.Track!.Kind == IwAnimationTrackKind.Camera && key.Track.AllKeyframes.Count == 1
				? "\n\nThis is the last camera keyframe, so its camera track will also be deleted." : string.Empty;
			if (!editor.ConfirmAnimationDeletion($"Delete the keyframe at {key.Time:0.###} sec from \"{key.Track!.Name}\"?{emptyCameraMessage}\n\nThis can be undone.", "Delete Keyframe")) return false;
			// Checked again because the key or selection can change while the dialog is open.
			if (!CanExecute(editor, key)) return false;
			// The id is captured first because the track may be disposed; Activate then receives
			// null.
			var trackId = key.Track!.Id;
			if (!editor.ExecuteCommand(new DeleteKeyframeAnimationCmd(editor, key, removeEmptyCamera))) return false;
			editor.Activate(editor.Sequence.Tracks.FirstOrDefault(t => t.Id == trackId));
			return true;
		}

		protected override void ExecuteFirst(IwAnimationTrack track)
		{
			if (track.Kind == IwAnimationTrackKind.Camera)
				Editor.EnableCameraFollowingForOperation();
			// Looked up by id in the given track; Single throws if no key or several keys match.
			var key = track.AllKeyframes.Single(k => k.Id == keyId);
			key.Channel!.RemoveKeyframe(key);
			if (removeEmptyCamera && track.Kind == IwAnimationTrackKind.Camera && track.AllKeyframes.Count == 0) track.Dispose();
		}
	}
}
