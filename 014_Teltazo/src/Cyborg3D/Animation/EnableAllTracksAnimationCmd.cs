/*
 * Turns on every track in the editor's sequence through the shared track-state command base.
 * Execute first checks CanSet with the same flags the constructor passes, then hands a new command
 * to the editor, so instances are only built once that check passes.
 */
using Teltazo.PelsaVia.Animation;
namespace Teltazo.Cyborg3D.Animation
{
    internal sealed class EnableAllTracksAnimationCmd : TrackStateAnimationCommand
    {
        public static string GetCommandName() => "Turn All Tracks On";

        public static string GetToolTip() =>
            "Enable all camera and object tracks; retain keyframes and channel settings.";

        public static string GetURI24Resource() =>
            "avares://PowerSurfacingStudio/Resources/Animation/EnableAllTracks_24.png";

        public static string GetURI32Resource() =>
            "avares://PowerSurfacingStudio/Resources/Animation/EnableAllTracks_32.png";

        private EnableAllTracksAnimationCmd(AnimationEditor editor)
            : base(editor, editor.Sequence.Tracks, false, true, true)
        {
        }

        internal static bool CanExecute(AnimationEditor editor) =>
            CanSet(editor, editor?.Sequence.Tracks, false, true, true);

        internal static bool Execute(AnimationEditor editor) =>
            CanExecute(editor) && editor.ExecuteCommand(new EnableAllTracksAnimationCmd(editor));
    }
}
