/*
 * Builds and opens the right-click menu for one animation keyframe. Create captures the keyframe
 * and track by id, then gathers a remove item, a NURBS path toggle, an optional move-playhead item
 * and the track's own items, and hands them to the shared selection menu. Open checks that the
 * keyframe can be shown, pauses playback and selects the keyframe before opening the menu.
 */
using ActiproSoftware.UI.Avalonia.Controls.Bars;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

using Teltazo.VPGATopLevelObjects.Animation;
using Teltazo.PelsaVia.Animation;

namespace Teltazo.Cyborg3D.Animation;

internal static class AnimationKeyframeMenu
{
    internal static BarMenuFlyout Create(AnimationEditor editor,IwAnimationKeyframe key,double? playheadTime=null)
    {
        Guid id=key.Id,trackId=key.Track.Id;
        // Looks the keyframe up again by id in the current selection each time an action runs.
        // Actions therefore act on whatever matches at click time, and get null if it is no longer
        // selected.
        IwAnimationKeyframe? Key()=>editor.Selection.Nodes.OfType<IwAnimationKeyframe>().FirstOrDefault(k=>k.Id==id);
        var remove=new BarMenuItem("Remove Keyframe") { Name="RemoveAnimationKeyframeContext" };
        AnimationCommandUI.BindMenu(remove,UIAnimationCommands.DeleteScalarKey,()=>editor.RemoveKeyframe(Key()),()=>DeleteKeyframeAnimationCmd.CanExecute(editor,Key()));
        remove.Header=remove.Label="Remove Keyframe";
        // The tooltip text is chosen from IsEnabled as it stands right after binding, and this
        // method does not update it later.
        ToolTip.SetTip(remove,remove.IsEnabled?"Remove this keyframe (undoable).":"Object motion requires at least two keyframes.");
        // Without this, a disabled item would hide the tooltip that explains why it is disabled.
        ToolTip.SetShowOnDisabled(remove,true);
        var nurbs=new BarMenuItem("NURBS Interpolation") { Name="KeyframeNurbsInterpolationContext",ToggleType=MenuItemToggleType.CheckBox,IsChecked=key.PathToNext=="3D spline",IsEnabled=AnimationEditCommand.CanEdit(editor) };
        ToolTip.SetTip(nurbs,"Use a smooth NURBS path from this keyframe to the next.");
        nurbs.Click+=(_,_)=>editor.SetKeyframeNurbs(Key());
        IEnumerable<MenuItem> prefix=new MenuItem[]{remove,nurbs};
        if(playheadTime is double t) prefix=prefix.Concat(new MenuItem[]{AnimationTrackMenu.MovePlayheadItem(editor,t)});
        return AnimationSelectionMenu.Create(()=>editor,prefix.Concat(AnimationTrackMenu.Items(
            editor,key.Track,null)),null,()=>editor.Sequence.Tracks.FirstOrDefault(track=>track.Id==trackId),()=>Key());
    }
    internal static void Open(Control host,AnimationEditor editor,IwAnimationKeyframe key,double? playheadTime=null)
    {
        // The method does nothing unless the selection owns the keyframe and the keyframe is
        // visible. Selection is skipped when not allowed, but the menu still opens.
        if(!editor.Selection.Owns(key)||!AnimationSelection.IsVisible(key)) return;
        editor.RequestPause();
        if(editor.Selection.Allows(key)) editor.SelectAnimationNode(key);
        AnimationSelectionMenu.Open(host,Create(editor,key,playheadTime));
    }
}
