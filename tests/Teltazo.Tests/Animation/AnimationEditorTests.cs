using System;
using Teltazo.Cyborg3D.Animation;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;
using Xunit;

namespace Teltazo.Tests.Animation
{
	/// <summary>
	/// The animation editor's own model as the editor drives it: tracks and keys made through
	/// AnimationEditor, evaluated as the viewport preview evaluates them.
	/// </summary>
	public class AnimationEditorTests
	{
		/// <summary>
		/// A new object track runs from 0 to 2 s; keyed to move 10 along X and turn 90 degrees about
		/// Z at its end, its object sits halfway (5 along X, turned 45 degrees) at 1 s.
		/// </summary>
		[Fact]
		public void ObjectTrackEvaluatesThePoseHalfwayBetweenItsKeys()
		{
			var context = new PlatformContext();
			var item = new VPGAAssemblyObject(context);
			var editor = new AnimationEditor(new IwAnimationSequence());
			IwAnimationTrack track = editor.Add(new[] { item.UniqueGUID });
			double half = Math.Sqrt(0.5);
			editor.SetObjectKeyframeDuringEdit(track, new IwObjectTransformPose
			{
				Translation = new IwCameraVector(10, 0, 0),
				Rotation = new IwCameraRotation(0, 0, half, half)
			}, 2.0);
			editor.EndEdit();

			var deltas = ObjectTransformAnimation.EvaluatePreviewDeltas(editor.Sequence, context, 1.0);

			var placement = deltas[item.UniqueGUID];
			Assert.Equal(5, placement.Origin.x, 9);
			Assert.Equal(0, placement.Origin.y, 9);
			Assert.Equal(Math.Cos(Math.PI / 4), placement.XAxis.x, 9);
			Assert.Equal(Math.Sin(Math.PI / 4), placement.XAxis.y, 9);
			Assert.True(editor.CanUndo);
		}

		/// <summary>
		/// Two camera keys 2 s apart, the second dollied 10 to the side: at 1 s the previewed camera
		/// stands halfway along that path, still looking straight ahead.
		/// </summary>
		[Fact]
		public void CameraKeyPairMovesTheCameraAlongItsPath()
		{
			var editor = new AnimationEditor(new IwAnimationSequence());
			var start = new IwCameraPose().WithPoints(new IwCameraVector(0, -10, 0), new IwCameraVector(0, 0, 0));
			var end = new IwCameraPose().WithPoints(new IwCameraVector(10, -10, 0), new IwCameraVector(10, 0, 0));
			Assert.NotNull(editor.CaptureCamera(start, CameraCaptureKind.Initial));
			editor.Seek(2.0);
			Assert.NotNull(editor.CaptureCamera(end, CameraCaptureKind.AtPlayhead));
			IwCameraPose previewed = null;
			editor.CameraPreviewRequested += pose => previewed = pose;

			editor.Seek(1.0, previewCamera: true);

			Assert.NotNull(previewed);
			Assert.Equal(5, previewed.Eye.X, 9);
			Assert.Equal(-10, previewed.Eye.Y, 9);
			Assert.Equal(0, previewed.Eye.Z, 9);
			Assert.Equal(5, previewed.LookAt.X, 9);
			Assert.Equal(0, previewed.LookAt.Y, 9);
		}

		/// <summary>
		/// A 2 s track of two objects repeated 21,000 times 2 s apart ends at 84,002 s. String
		/// movement with a 0.2 s follower delay would make each cycle 2.2 s and the repeated end
		/// 88,202.2 s, past the 24-hour limit, so it is refused and the track is left as it was.
		/// </summary>
		[Fact]
		public void StringMovementThatWouldRepeatPastTwentyFourHoursIsRefused()
		{
			var context = new PlatformContext();
			var first = new VPGAAssemblyObject(context);
			var second = new VPGAAssemblyObject(context);
			var editor = new AnimationEditor(new IwAnimationSequence());
			IwAnimationTrack track = editor.Add(new[] { first.UniqueGUID, second.UniqueGUID });
			track.SetRepeat(true, 21_000, 2.0);

			Assert.Throws<System.IO.InvalidDataException>(() => track.ConfigureStringMovement(track.TransformPivot, IwStringSpacingMode.TimeDelay, IwStringFollowMode.KeepOffsets, 0.2, 5.0));
			Assert.Equal(IwObjectTransformMode.Shared, track.TransformMode);
			Assert.True(track.PlaybackEnd <= 86_400);
		}
	}
}
