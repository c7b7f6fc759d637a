/*
 * Leaves animation editing when the editor allows editing. It asks the editor to pause before
 * running the caller's workspace-closing callback, and does nothing at all when the check fails.
 */
using System;
using Teltazo.PelsaVia.Animation;

namespace Teltazo.Cyborg3D.Animation
{
    internal static class EndEditingAnimationCmd
    {
        public static string GetCommandName() => "End Animating";

        public static string GetToolTip() =>
            "Close the Animate ribbon and bottom animation timeline. " +
            "Keep the animation and Animations viewer.";

        public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/S_EndEditing_24.png";
        public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/S_EndEditing_32.png";

        internal static bool CanExecute(AnimationEditor editor) =>
            AnimationEditCommand.CanEdit(editor);

        internal static void Execute(AnimationEditor editor, Action closeWorkspace)
        {
            if (!CanExecute(editor))
                return;
            // The pause is requested first, so playback is asked to stop before the workspace
            // closes.
            editor.RequestPause();
            closeWorkspace.Invoke();
        }
    }
}
