/*
 * Sets an animation's end time while leaving keyframe times alone: the static helpers have the
 * base class plan the change with timing scaling off, then run the plan as an editor command and
 * report the new length.
 */
using Teltazo.PelsaVia.Animation;
namespace Teltazo.Cyborg3D.Animation;

internal sealed class ApplyDurationAnimationCmd : DurationAnimationCommand
{
  public static string GetCommandName() { return "Apply"; }
  public static string GetToolTip() { return "Change the end time without moving or deleting existing keys."; }
  public static string GetURI24Resource() { return "avares://PowerSurfacingStudio/Resources/Animation/ApplyDuration_24.png"; }
  public static string GetURI32Resource() { return "avares://PowerSurfacingStudio/Resources/Animation/ApplyDuration_32.png"; }

  private ApplyDurationAnimationCmd(AnimationEditor editor, Plan plan) : base(editor, plan) { }

  internal static bool CanExecute(AnimationEditor editor, double seconds) { string error; return CanExecute(editor, seconds, out error); }
  /// <summary>
  /// True only when planning succeeds and returns a plan, so a null plan counts as not executable
  /// here.
  /// </summary>
  internal static bool CanExecute(AnimationEditor editor, double seconds, out string error) { Plan plan; return TryPlan(editor, seconds, scaleTiming: false, out plan, out error) && plan != null; }

  internal static bool Execute(AnimationEditor editor, double seconds, out string error)
  {
    Plan plan;
    if (!TryPlan(editor, seconds, scaleTiming: false, out plan, out error)) return false;
    // A null plan leaves nothing to apply, so Execute succeeds without running a command or
    // setting a status.
    if (plan == null) return true;
    // If the editor rejects the command, the error asks the user to finish the current edit.
    if (!editor.ExecuteCommand(new ApplyDurationAnimationCmd(editor, plan))) { error = "Finish the current animation edit before changing the duration."; return false; }
    editor.SetStatus("Duration set to " + AnimationTime.Duration(plan.AfterLength) + ". Existing keyframe times are unchanged.");
    return true;
  }
}
