/*
 * Lets the user mirror the motion of a fixed set of animation tracks about an axis plane or a
 * construction plane. SpatialMirrorCommand holds the choices and, in CreateCopies, turns them into
 * a point, a normal and an offset for editor.MirrorTrackMotions. SpatialMirrorCommandMode runs the
 * interactive session around it. BeginMode creates and shows the parameters. Accept, or an EndMode
 * call that is not cancelling, goes through Commit, which creates copies at most once. A failed
 * Commit leaves the mode open with the error shown, and teardown plus the Ended event run once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Teltazo.AvaloniaUI;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;

namespace Teltazo.Cyborg3D.Animation;

internal sealed class SpatialMirrorCommand : AbstractTopLevelCommand
{
  private readonly AnimationEditor editor;
  private readonly PlatformContext context;
  /// <summary>
  /// Only deduplicated track ids are kept, and they are looked up again in CreateCopies, so an id
  /// no longer in the sequence gives a null entry there.
  /// </summary>
  private readonly Guid[] tracks;

  internal SpatialMirrorCommand(AnimationEditor editor, PlatformContext context, IEnumerable<IwAnimationTrack> tracks)
    : base(null)
  {
    this.editor = editor;
    this.context = context;
    this.tracks = tracks.Select(t => t.Id).Distinct().ToArray();
    // A selected node may be a plane itself or a container exposing one; the plane is preselected
    // only when exactly one distinct plane results, otherwise the default empty value keeps the
    // axis in use.
    var plane = context.ObjectExec.GetSelectedNodes()
      .Select(n => (n as ConstructionPlaneContainerCmd)?.ConstructionPlaneObject ?? n as VPGAConstructionPlane)
      .Where(p => p is not null).Distinct().ToArray();
    if (plane.Length == 1) ConstructionPlane = plane[0].UniqueGUID.ToString();
    Message = "Choose an axis or construction plane, then Accept to create independent mirrored motion tracks. Use Add To Track to assign objects.";
  }

  public override string GetTypeName() => SpatialMirrorAnimationCmd.GetCommandName();
  public override Uri GetURI() => new(SpatialMirrorAnimationCmd.GetURI32Resource());
  /// <summary>
  /// Reports no change because the copies are made by CreateCopies, which the mode's Commit calls.
  /// </summary>
  protected override GeomCommandExecutionResult ExecuteInternal() => GeomCommandExecutionResult.NoChange;

  [Param(Title = "Axis", Default = "X", ToolTip = "X mirrors about the YZ plane, Y about XZ, and Z about XY. Used when no construction plane is selected.")]
  [ParameterChoices("AxisChoices")]
  public string Axis { get => GetValue<string>("Axis"); set => SetValue("Axis", value); }
  public IReadOnlyList<ParameterChoice> AxisChoices => new[]
    { new ParameterChoice("X", "X (YZ plane)"), new ParameterChoice("Y", "Y (XZ plane)"), new ParameterChoice("Z", "Z (XY plane)") };

  [Param(Title = "Construction plane", Default = "", ToolTip = "Optionally choose a construction plane instead of the axis plane. Its current placement is used when you Accept.")]
  [ParameterChoices("PlaneChoices")]
  public string ConstructionPlane { get => GetValue<string>("ConstructionPlane"); set => SetValue("ConstructionPlane", value ?? ""); }
  /// <summary>
  /// The empty id comes first and means "use the axis"; disposed planes are dropped, duplicates by
  /// GUID removed, and the rest sorted by name. The list is rebuilt on every read.
  /// </summary>
  public IReadOnlyList<ParameterChoice> PlaneChoices => new ParameterChoice[] { new("", "None (use axis)") }.Concat(context.GraphicObjContainer.GetChildrenRecursive<VPGAConstructionPlane>().Where(p => !p.IsDisposed).DistinctBy(p => p.UniqueGUID).OrderBy(p => p.Name).Select(p => new ParameterChoice(p.UniqueGUID.ToString(), p.Name))).ToArray();

  [Param(Title = "Offset", Default = 0.0, Min = -1e12, Max = 1e12, Inc = 1.0, ToolTip = "Signed distance in model units along the plane normal. X with offset 10 mirrors about x = 10.")]
  public double Offset { get => GetValue<double>("Offset"); set => SetValue("Offset", value); }

  [Param(Title = "Status", Default = "", ControlFlags = ParameterControlTypes.NameOfUIGrouping | ParameterControlTypes.ReadOnly)]
  public string Message { get => GetValue<string>("Message"); set => SetValue("Message", value ?? ""); }

  internal IwAnimationTrack[] CreateCopies()
  {
    var selected = tracks.Select(id => editor.Sequence.ObjectTracks.FirstOrDefault(t => t.Id == id)).ToArray();
    // Axis defaults put the plane through the origin, e.g. "Y" gives normal (0,1,0); any other
    // value throws InvalidDataException, which Commit turns into a status message.
    IwVector3d point = IwVector3d.Zero, normal = Axis switch { "X" => new(1, 0, 0), "Y" => new(0, 1, 0), "Z" => new(0, 0, 1), _ => throw new InvalidDataException("Choose X, Y or Z as the mirror axis.") };
    if (ConstructionPlane.Length > 0)
    {
      // The chosen plane is checked again at accept time; an unparsable id, a missing or non-plane
      // node, or a disposed plane all throw.
      if (!Guid.TryParse(ConstructionPlane, out var id) || context.GetChildByGuid(id) is not VPGAConstructionPlane plane || plane.IsDisposed)
        throw new InvalidDataException("The selected construction plane is no longer available. Choose another plane or None.");
      // The plane's current origin and Z axis replace the axis defaults, so Axis is ignored
      // whenever a plane is chosen.
      point = plane.NodePlacement.Origin; normal = plane.NodePlacement.ZAxis;
    }
    return editor.MirrorTrackMotions(selected, point, normal, Offset);
  }
}
internal sealed class SpatialMirrorCommandMode : AbstractTopLevelInteractiveCommandMode
{
  /// <summary>
  /// ended stops EndMode from tearing down twice; committed keeps Accept followed by EndMode from
  /// creating copies a second time.
  /// </summary>
  private readonly AnimationEditor editor; private readonly PlatformContext context; private readonly IwAnimationTrack[] tracks; private bool ended, committed;
  internal SpatialMirrorCommand? Parameters { get; private set; }
  internal event Action? Ended;
  internal SpatialMirrorCommandMode(AnimationEditor editor, PlatformContext context, IwAnimationTrack[] tracks) : base(null) { this.editor = editor; this.context = context; this.tracks = tracks; }
  public override void BeginMode()
  { CurrentCommand = Parameters = new(editor, context, tracks); GlobalCore.UICallback.SetGraphicsToolbarWindowCommands(true, true); GlobalCore.UICallback.SetPropertyGridObject(this); editor.SetStatus("Mirror w/ Plane: choose an axis or construction plane in the command panel, then Accept."); }
  public override bool DoesCommandModifyExistingObjects() => false;
  /// <summary>
  /// Requires that the mode has not ended, that its context is still the open one, that the
  /// editor's node still sits under the animation container, and that no editor edit is active.
  /// </summary>
  public override bool CanExecuteCommand() => !ended && !context.IsDisposed && ReferenceEquals(context, Global.OpenContext) && ReferenceEquals(editor.Node.Parent, context.AnimationContainer) && !editor.HasActiveEdit;
  /// <summary>
  /// Only the three caught exception types become a status message and a false result; any other
  /// exception propagates.
  /// </summary>
  private bool Commit()
  { if (committed) return true; if (!CanExecuteCommand()) return false; try { Parameters!.CreateCopies(); committed = true; return true; } catch (Exception e) when (e is InvalidDataException or ArgumentException or InvalidOperationException) { Parameters!.Message = e.Message; editor.SetStatus(e.Message); return false; } }
  /// <summary>
  /// The base pop runs only after a successful commit, so a failed one keeps the mode active for
  /// correction.
  /// </summary>
  public override void AcceptAndPopCommandMode() { if (Commit()) base.AcceptAndPopCommandMode(); }
  /// <summary>
  /// Cancelling skips Commit; a non-cancelling end whose commit fails returns early and leaves
  /// everything in place.
  /// </summary>
  public override void EndMode(bool cancelCommand = false)
  { if (ended) return; if (!cancelCommand && !Commit()) return; ended = true; Parameters?.Dispose(); CurrentCommand = null; GlobalCore.UICallback.SetGraphicsToolbarWindowCommands(false, false); GlobalCore.UICallback.SetPropertyGridObject(null); Ended?.Invoke(); GlobalCore.UICallback.RefreshObjectViewer(); Global.RepaintAllViews(); }
  public override void RestartMode() { if (!ended) GlobalCore.UICallback.SetPropertyGridObject(this); }
  /// <summary>
  /// Reports undo as handled without doing anything.
  /// </summary>
  public override void Undo(out bool handled) => handled = true;
  [UICommand(UICommandType.Method, "Delete Operation", "Delete", Avalonia.Input.Key.Delete, "Finish the mirror command before deleting scene objects")]
  public void DeleteObjectsOrSubObjects() { }
  /// <summary>
  /// If this is the current mode, the controller cancels and pops it; otherwise EndMode(true) still
  /// cleans up and raises Ended.
  /// </summary>
  internal void Close() { if (Global.CommandModeController.CurrentCommandMode == this) CancelAndPopCommandMode(); else EndMode(true); }
}
