/*
 * Turns on one or more chosen tracks through the shared track-state command base. The single-track
 * overloads wrap the track in an array and call the array versions. Execute removes duplicate
 * tracks and turns a null array into an empty one before validating, so the check and the command
 * see the same list.
 */
using System.Linq;
using Teltazo.VPGATopLevelObjects.Animation;
using Teltazo.PelsaVia.Animation;

namespace Teltazo.Cyborg3D.Animation
{
    internal sealed class EnableTrackAnimationCmd : TrackStateAnimationCommand
    {
        public static string GetCommandName() => "Turn Track On";

        public static string GetToolTip() =>
            "Resume this track's animation using its existing keyframes.";

        public static string GetURI24Resource() =>
            "avares://PowerSurfacingStudio/Resources/Animation/EnableTrack_24.png";

        public static string GetURI32Resource() =>
            "avares://PowerSurfacingStudio/Resources/Animation/EnableTrack_32.png";

        private EnableTrackAnimationCmd(AnimationEditor editor,
            IwAnimationTrack[] tracks)
            : base(editor, tracks, false, true, false)
        {
        }

        internal static bool CanExecute(AnimationEditor editor, IwAnimationTrack track) =>
            CanExecute(editor, [track]);

        internal static bool Execute(AnimationEditor editor, IwAnimationTrack track) =>
            Execute(editor, [track]);

        internal static bool CanExecute(AnimationEditor editor,
            IwAnimationTrack[] tracks) =>
            CanSet(editor, tracks, false, true, false);

        internal static bool Execute(AnimationEditor editor, IwAnimationTrack[] tracks)
        {
            // For example, [t, t] becomes [t], and null becomes [], which CanSet then judges.
            IwAnimationTrack[] changed = tracks?.Distinct().ToArray() ?? [];
            return CanExecute(editor, changed)
                && editor.ExecuteCommand(
                    new EnableTrackAnimationCmd(editor, changed));
        }
    }
}
