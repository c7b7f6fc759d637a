/*
 * Provides the label, tooltip and a guarded action that asks the editor to edit one track.
 */
using Teltazo.VPGATopLevelObjects.Animation;

namespace Teltazo.Cyborg3D.Animation;

internal static class EditTrackAnimationCmd
{
    internal static string GetCommandName() => "Edit Track";
    internal static string GetToolTip() => "Edit the selected track's animation properties.";
    /// <summary>
    /// A null editor gives null, and comparing with true turns that into false.
    /// </summary>
    internal static bool CanExecute(AnimationEditor editor,IwAnimationTrack track) => editor?.CanRequestTrackEdit(track) == true;
    internal static void Execute(AnimationEditor editor,IwAnimationTrack track)
    {
        if (CanExecute(editor,track)) editor.RequestTrackEdit(track);
    }
}
