/*
 * Provides the label, tooltip and a guarded action for editing one segment, allowed only while the
 * editor permits edits and its selection owns that segment.
 */
using Teltazo.VPGATopLevelObjects.Animation;
using Teltazo.PelsaVia.Animation;

namespace Teltazo.Cyborg3D.Animation;

internal static class EditSegmentAnimationCmd
{
    internal static string GetCommandName() => "Edit Segment";
    internal static string GetToolTip() => "Edit this segment's path and easing in its own command panel.";
    internal static bool CanExecute(AnimationEditor editor,IwAnimationSegment segment) => AnimationEditCommand.CanEdit(editor) && editor.Selection.Owns(segment);
    internal static void Execute(AnimationEditor editor,IwAnimationSegment segment)
    {
        // Checked again here, so a stale or unowned segment is ignored and nothing is opened.
        if (CanExecute(editor,segment)) editor.EditSegment(segment);
    }
}
