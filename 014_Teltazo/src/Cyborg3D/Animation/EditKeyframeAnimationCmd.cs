/*
 * Provides the label, tooltip and a guarded action for editing one keyframe, allowed only while
 * the editor permits edits and its selection owns that key.
 */
using Teltazo.VPGATopLevelObjects.Animation;
using Teltazo.PelsaVia.Animation;

namespace Teltazo.Cyborg3D.Animation;

internal static class EditKeyframeAnimationCmd
{
    internal static string GetCommandName() => "Edit Keyframe";
    internal static string GetToolTip() => "Edit this keyframe's time and values in its own command panel.";
    internal static bool CanExecute(AnimationEditor editor,IwAnimationKeyframe key) => AnimationEditCommand.CanEdit(editor) && editor.Selection.Owns(key);
    internal static void Execute(AnimationEditor editor,IwAnimationKeyframe key)
    {
        // Checked again here, so a caller that skips CanExecute still cannot open an unowned key.
        if (CanExecute(editor,key)) editor.EditKeyframe(key);
    }
}
