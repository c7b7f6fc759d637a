/*
 * Changes the animation's overall length by scaling all of its timing together, using the planning
 * and execution from DurationAnimationCommand. TryPlan decides first: a failure yields an error,
 * and a null plan means there is nothing to change.
 */
using Teltazo.VPGATopLevelObjects.Animation;
using Teltazo.PelsaVia.Animation;

namespace Teltazo.Cyborg3D.Animation;

internal sealed class ScaleDurationAnimationCmd : DurationAnimationCommand
{
    public static string GetCommandName() => "Scale to fit";
    public static string GetToolTip() => "Scale animation to fit this duration, including object, camera, lens and saved-view keyframes. FPS and property values are unchanged.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/ScaleDuration_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/ScaleDuration_32.png";
    private ScaleDurationAnimationCmd(AnimationEditor editor, Plan plan) : base(editor, plan) { }

    internal static bool CanExecute(AnimationEditor editor, double seconds) => CanExecute(editor, seconds, out _);
    /// <summary>
    /// True only when a plan exists, so a request that would change nothing counts as not
    /// executable.
    /// </summary>
    internal static bool CanExecute(AnimationEditor editor, double seconds, out string? error)
        => TryPlan(editor, seconds, true, out var plan, out error) && plan is not null;

    /// <summary>
    /// A null plan succeeds without running a command or setting a status. Otherwise the editor may
    /// still refuse the command, and that refusal is reported as an unfinished edit.
    /// </summary>
    internal static bool Execute(AnimationEditor editor, double seconds, out string? error)
    {
        if (!TryPlan(editor, seconds, true, out var plan, out error))
            return false;
        if (plan is null)
            return true;
        if (!editor.ExecuteCommand(new ScaleDurationAnimationCmd(editor, plan)))
        {
            error = "Finish the current animation edit before changing the duration.";
            return false;
        }
        editor.SetStatus("Animation scaled to " + AnimationTime.Duration(plan.AfterLength) + ". All channel and saved-view timing was scaled together.");
        return true;
    }
}
