/*
 * A base class for commands that set the path-to-next of every keyframe on the primary channel of
 * the selected path tracks. The constructor records each keyframe's current path by id. Execute
 * writes the new path to all of those keys, and Undo writes the recorded paths back.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects.Animation;
using Teltazo.PelsaVia.Animation;
namespace Teltazo.Cyborg3D.Animation;

internal abstract class SetPathAnimationCommand : AnimationEditCommand
{
	private readonly string path; private readonly Dictionary<Guid, string> previous; private readonly bool camera;
	protected SetPathAnimationCommand(AnimationEditor editor, string path) : base(editor)
	{ this.path = path; var e = Targets(editor); previous = e.SelectMany(t => t.PrimaryChannel.Keyframes).ToDictionary(k => k.Id, k => k.PathToNext); camera = e.Any(t => t.Kind == IwAnimationTrackKind.Camera); }
	/// <summary>
	/// Only tracks that are not disposed, are owned by the selection and have at least two
	/// keyframes are counted.
	/// </summary>
	private static IwAnimationTrack[] Targets(AnimationEditor editor) => editor.SelectedPathTracks.Where(t => !t.IsDisposed && editor.Selection.Owns(t) && t.PrimaryChannel.Keyframes.Count >= 2).ToArray();
	/// <summary>
	/// Allowed only if at least one keyframe's path differs from the requested one.
	/// </summary>
	protected static bool CanSetPath(AnimationEditor editor, string path) => CanEdit(editor) && Targets(editor).SelectMany(t => t.PrimaryChannel.Keyframes).Any(k => k.PathToNext != path);
	protected override void ExecuteInternal() { Set(false); if (camera) Editor.EnableCameraFollowingForOperation(); }

	protected override void UndoInternal() => Set(true);
	private void Set(bool restore) { var keys = ResolveKeys(); foreach (var (key, value) in previous.Select(p => (keys[p.Key], restore ? p.Value : path)).ToArray()) key.PathToNext = value; }
}
