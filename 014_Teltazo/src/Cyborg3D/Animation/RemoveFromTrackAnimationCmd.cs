using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.VPGATopLevelObjects.Animation;

namespace Teltazo.Cyborg3D.Animation
{
    /// <summary>
    /// Takes objects out of a motion track's membership as one undoable edit; the counterpart of
    /// AddToTrackAnimationCmd's add path.
    /// </summary>
    internal sealed class RemoveFromTrackAnimationCmd : MembershipAnimationCommand
    {
        public static string GetCommandName() => "Remove From Track";
        public static string GetToolTip() => "Remove the selected objects from the track; the track keeps its keyframes.";
        public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/RemoveFromTrack_24.png";
        public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/RemoveFromTrack_32.png";

        private RemoveFromTrackAnimationCmd(AnimationEditor editor, IwAnimationTrack track, Guid[] ids)
            : base(editor, track, ids, false)
        {
        }

        internal static bool CanExecute(AnimationEditor editor, IwAnimationTrack track, IEnumerable<Guid> ids) =>
            CanChange(editor, track, ids, false);

        /// <summary>A null ID set is treated as empty; duplicates are removed before validation.</summary>
        internal static bool Execute(AnimationEditor editor, IwAnimationTrack track, IEnumerable<Guid> ids)
        {
            var members = (ids ?? []).Distinct().ToArray();
            return CanExecute(editor, track, members) && editor.ExecuteCommand(new RemoveFromTrackAnimationCmd(editor, track, members));
        }
    }
}
