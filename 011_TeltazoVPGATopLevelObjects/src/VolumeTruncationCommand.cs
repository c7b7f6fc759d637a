/*
 * Defines a history command that owns a volume clipper node and its graphic object, plus an
 * interactive mode for editing it. The command's parameters clamp their input and write it
 * straight to the node, then raise a property notification. Selections fill two lists: the target
 * objects and an optional cutter, and the clipper placement is re-expressed in the cutter's frame.
 * The mode listens to those notifications, re-executes the command and refreshes its gizmo. For an
 * existing clipper it snapshots the state on entry and restores it on cancel; while active, it
 * limits the selection filter to objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.VPGATopLevelObjects;

[Serializable]
[PersistedContract("psiw.vpgatoplevelobjects.createvolumeclippercmd", 1)]
public sealed class CreateVolumeClipperCmd : AbstractTopLevelCommand {
  /// <summary>
  /// Inside a database operation no child node, graphic object or selection lists are created here;
  /// the graphic object is instead ensured later by InitializeGraphRecursive.
  /// </summary>
  public CreateVolumeClipperCmd(PartHistoryContainer parent) : base(parent) {
    IsCollapsedInTree = true;
    if (!GlobalCore.InsideDBOperation) {
      AddChild(new VolumeClipperNode());
      EnsureDisplayObject();
      ExternalSelection = new ExternalSelectionsList();
      ExternalSelection2 = new ExternalSelectionsList();
    }
  }
  public VolumeClipperNode Clipper => GetSingleChild<VolumeClipperNode>();
  public VolumeClipperGraphicObject DisplayObject => GetSingleChild<VolumeClipperGraphicObject>();
  /// <summary>
  /// Does nothing if the graphic already exists or there is no clipper node. Otherwise it builds
  /// the graphic with this command as its owner, starting at the clipper's placement.
  /// </summary>
  private void EnsureDisplayObject() {
    if (DisplayObject != null || Clipper == null) return;
    var p = Clipper.Placement;
    var o = new VolumeClipperGraphicObject(this);
    o.LocalPlacement = p;
  }
  public override void InitializeGraphRecursive() { base.InitializeGraphRecursive(); EnsureDisplayObject(); }
  public override string GetTypeName() => "Volume Clipper";
  public override Uri GetURI() => new("avares://PowerSurfacingStudio/Resources/S_SectioningOptions_24.png");
  public override bool IsSelfEditingCommand() => true;
  public override void Edit(EditOptionsFlags options = EditOptionsFlags.None) {
    Global.CommandModeController.ClearCommandStack();
    Global.CommandModeController.PushCommandMode(new VolumeClipperCommandMode(this));
  }
  public override bool ShouldShowChildrenInViewer() => false;
  public override void UpdateCommandIfInvalid() { EnsureDisplayObject(); DisplayObject?.UpdateGraphicCache(); Validate(ValidationTypes.Geometry | ValidationTypes.GraphicAttributes | ValidationTypes.Geometry | ValidationTypes.None); }
  /// <summary>
  /// Refreshes the graphic, lets the clipper capture its field and validates, but always reports
  /// NoChange to the history.
  /// </summary>
  protected override GeomCommandExecutionResult ExecuteInternal() { EnsureDisplayObject(); DisplayObject?.UpdateGraphicCache(); Clipper?.TryCaptureField(); Validate(ValidationTypes.Geometry | ValidationTypes.GraphicAttributes | ValidationTypes.Geometry | ValidationTypes.None); return GeomCommandExecutionResult.NoChange; }
  /// <summary>
  /// The property name defaults to the calling member, so each parameter setter reports itself.
  /// Requerying lets command availability, such as CanExecuteCommand, be re-evaluated.
  /// </summary>
  private void Changed([System.Runtime.CompilerServices.CallerMemberName] string property = null) { NotifyPropertyChanged(property); CommandManager.InvalidateRequerySuggested(); }

  /// <summary>
  /// Blank or whitespace-only names are ignored, so the name never becomes empty; other values are
  /// trimmed.
  /// </summary>
  [Param(Title="Name", Default="Volume Clipper")] public string ClipperName { get => Name; set { if (!string.IsNullOrWhiteSpace(value)) { Name = value.Trim(); Changed(); } } }
  [Param(Title="Enabled", Default=true)] public bool Enabled { get => Clipper.Enabled; set { Clipper.Enabled = value; Changed(); } }
  [Param(Title="Shape", Default=VolumeClipperShape.Plane)] public VolumeClipperShape Shape { get => Clipper.Shape; set { Clipper.Shape = value; Changed(); } }
  [Param(Title="Operation", Default=VolumeClipperOperation.KeepOutside)] public VolumeClipperOperation Operation { get => Clipper.Operation; set { Clipper.Operation = value; Changed(); } }
  [Param(Title="Invert", Default=false)] public bool Inverted { get => Clipper.Inverted; set { Clipper.Inverted = value; Changed(); } }
  /// <summary>
  /// The getter is fixed at true and the setter discards its input; the property exists only to
  /// carry the SelectionList0 control.
  /// </summary>
  [Param(Title="Target objects", Default=true, ControlFlags=ParameterControlTypes.SelectionList0)] public bool TargetSelection { get => true; set { } }
  [Param(Title="Cutter / motion driver (optional)", Default=true, ControlFlags=ParameterControlTypes.SelectionList1)] public bool CutterSelection { get => true; set { } }
  /// <summary>
  /// Values outside 0 to 100 are clamped, so 140 is stored as 100.
  /// </summary>
  [Param(Title="Start transparency (%)", Default=0.0, Min=0.0, Max=100.0, Inc=1.0, ToolTip="Transparency on the retained side. 0 is opaque and 100 is invisible.")] public double StartTransparency { get => Clipper.StartTransparencyPercent; set { Clipper.StartTransparencyPercent = Math.Clamp(value,0,100); Changed(); } }
  [Param(Title="End transparency (%)", Default=100.0, Min=0.0, Max=100.0, Inc=1.0, ToolTip="Transparency on the clipped side. No section caps are generated.")] public double EndTransparency { get => Clipper.EndTransparencyPercent; set { Clipper.EndTransparencyPercent = Math.Clamp(value,0,100); Changed(); } }
  [DistanceParam(DistanceUnits.Relative, Title="Fade distance", Default=5.0, Min=0.0, Inc=1.0, ToolTip="Transition width centered on the cutter surface. Zero produces a hard cut.")]
  public Distance FadeDistance { get => new(Clipper.FadeDistance); set { Clipper.FadeDistance = Math.Max(0, value.DistanceInUnits); Changed(); } }
  [DistanceParam(DistanceUnits.Relative, Title="Box / plane size X", Default=10.0, Min=0.000001, Inc=1.0)]
  public Distance SizeX { get => new(Clipper.BoxSize.x); set { var s = Clipper.BoxSize; s.x = Math.Max(0.000001, value.DistanceInUnits); Clipper.BoxSize=s; Changed(); } }
  [DistanceParam(DistanceUnits.Relative, Title="Box / plane size Y", Default=10.0, Min=0.000001, Inc=1.0)]
  public Distance SizeY { get => new(Clipper.BoxSize.y); set { var s = Clipper.BoxSize; s.y = Math.Max(0.000001, value.DistanceInUnits); Clipper.BoxSize=s; Changed(); } }
  [DistanceParam(DistanceUnits.Relative, Title="Box size Z", Default=10.0, Min=0.000001, Inc=1.0)]
  public Distance SizeZ { get => new(Clipper.BoxSize.z); set { var s = Clipper.BoxSize; s.z = Math.Max(0.000001, value.DistanceInUnits); Clipper.BoxSize=s; Changed(); } }
  [DistanceParam(DistanceUnits.Relative, Title="Sphere radius", Default=5.0, Min=0.000001, Inc=1.0)]
  public Distance Radius { get => new(Clipper.SphereRadius); set { Clipper.SphereRadius = Math.Max(0.000001, value.DistanceInUnits); Changed(); } }

  public override IwTArray<string> GetSelectionListNames() => new() { "Target objects", "Cutter / motion driver (optional)" };
  /// <summary>
  /// Index 0 rebuilds the target list and any other index rebuilds the cutter list. Unresolved
  /// entries stay in the list as placeholders, so list positions keep matching Clipper.Targets for
  /// SelectionRemove.
  /// </summary>
  protected override IwStatus UpdateCommandSelectionList(int index) {
    var list = index == 0 ? CommandSelectionList : CommandSelectionList2;
    list.Clear();
    if (index == 0) {
      foreach (var t in Clipper.Targets) {
        list.Add(t.Object?.Name ?? "(missing object)");
      }
    }
    else if (Clipper.CutterObjectId != Guid.Empty)
      list.Add(Clipper.CutterObject?.Name ?? "(missing cutter)");
    return IwStatus.IW_SUCCESS;
  }
  public override void SetActiveExternalSelection(int index, bool onlySetIndex = false) {
    // Any index other than 0 or 1 becomes -1, meaning no active list.
    ActiveExternalSelectionIndex = index is 0 or 1 ? index : -1;
    if (AttachedUIComponent != null) GlobalCore.UICallback.UpdateCommandSelectionListColoring(AttachedUIComponent);
  }
  internal void SelectObject(AbsGeometricObject item, bool toggle) {
    // Rejects null, the clipper's own graphic, disposed objects, and objects that are not this
    // exact instance in the clipper's context.
    if (item == null || item is VolumeClipperGraphicObject || item.IsDisposed || Clipper.Context.GetChildByGuid(item.UniqueGUID) != item) return;
    if (GetActiveExternalSelectionIndex() == 1) {
      // An object that is already a target cannot also become the cutter.
      if (Clipper.Targets.Any(t=>t.ObjectId==item.UniqueGUID)) return;
      Clipper.TryGetWorldPlacement(out var w);
      if (toggle && Clipper.CutterObject == item) ClearCutter(); else {
        // Multiplying the clipper's world matrix by the inverse of the cutter's placement gives
        // the clipper placement relative to the cutter. A non-invertible cutter matrix aborts the
        // selection and leaves the state unchanged.
        var child=item.EffectiveNodePlacement.GetIwMatrixWithScale(); if(!child.Invert()) return;
        var target=new IwMatrix(4,4); w.GetIwMatrixWithScale().Multiply(child,target); IwAxis2Placement local=default; target.GetPlacementWithScale(ref local);
        Clipper.SetCutterObject(item); Clipper.Placement=local;
      }
    } else if (GetActiveExternalSelectionIndex() == 0 && item != Clipper.CutterObject) {
      // Toggle removes an object that is already a target, and a plain reselect keeps it. Entries
      // whose object no longer resolves are dropped when the list is rewritten. The cutter itself
      // is excluded by the branch condition.
      var list=Clipper.Targets.Select(t=>t.Object).Where(t=>t!=null).ToList(); if(list.Contains(item)) {if(toggle)list.Remove(item);} else list.Add(item);
      Clipper.SetTargetObjects(list);
    }
    UpdateAllCommandSelectionLists(); Changed(nameof(TargetSelection));
  }
  /// <summary>
  /// The world placement is read before the cutter is detached, so the clipper stays where it is in
  /// the world. Mesh shape falls back to Box because Mesh cannot execute without a cutter.
  /// </summary>
  private void ClearCutter(){ Clipper.TryGetWorldPlacement(out var w); Clipper.SetCutterObject(null); Clipper.Placement=w; if(Shape==VolumeClipperShape.Mesh) Shape=VolumeClipperShape.Box; }
  public override void SelectionRemove(int index,int selectionIndex) {
    // The index filter runs before nulls are dropped, so selectionIndex counts the same entries as
    // the displayed list, including placeholders.
    if(index==1)ClearCutter();else Clipper.SetTargetObjects(Clipper.Targets.Where((_,i)=>i!=selectionIndex).Select(t=>t.Object).Where(t=>t!=null));
    UpdateAllCommandSelectionLists(); Changed(nameof(TargetSelection));
  }
  public override void SelectionRemoveAll(int index) { if(index==1)ClearCutter();else Clipper.SetTargetObjects(Array.Empty<AbsGeometricObject>()); UpdateAllCommandSelectionLists(); Changed(nameof(TargetSelection)); }
  public override void SelectionRemoveInvalid(int index) { if(index==1&&Clipper.CutterObject==null)ClearCutter(); if(index==0)Clipper.SetTargetObjects(Clipper.Targets.Select(t=>t.Object).Where(t=>t!=null)); UpdateAllCommandSelectionLists(); Changed(nameof(TargetSelection)); }

  /// <summary>Creates a sensible default using the selected object bounds.</summary>
  public void InitializeTargets(IEnumerable<AbsGeometricObject> targets) {
    // Duplicates are removed first. An empty input still sets Plane shape and clears the targets
    // before returning.
    var list=targets.Distinct().ToArray(); Clipper.Shape=VolumeClipperShape.Plane; Clipper.SetTargetObjects(list);
    if(list.Length==0) return; var min=list[0].WorldSpaceBoundingBox.Min; var max=list[0].WorldSpaceBoundingBox.Max;
    // Grows the first object's world bounds to cover every other object, one axis at a time.
    foreach(var item in list.Skip(1)){var b=item.WorldSpaceBoundingBox; min=new IwVector3d(Math.Min(min.x,b.Min.x),Math.Min(min.y,b.Min.y),Math.Min(min.z,b.Min.z));max=new IwVector3d(Math.Max(max.x,b.Max.x),Math.Max(max.y,b.Max.y),Math.Max(max.z,b.Max.z));}
    // Example: bounds (0,0,0)-(2,2,2) and (1,1,1)-(4,3,2) give min (0,0,0), max (4,3,2), center
    // (2,1.5,1), box (4,3,2), radius 2 and fade 0.2. Each size has a floor of 0.0001 so flat
    // selections stay valid.
    var size=max-min; Clipper.Placement=new IwAxis2Placement((min+max)*0.5); Clipper.BoxSize=new IwVector3d(Math.Max(size.x,0.0001),Math.Max(size.y,0.0001),Math.Max(size.z,0.0001)); Clipper.SphereRadius=Math.Max(Math.Max(size.x,Math.Max(size.y,size.z))*0.5,0.0001); Clipper.FadeDistance=Clipper.SphereRadius*0.1;
  }
}

/// <summary>
/// Interactive editing mode: it routes picks into the command's selection lists and keeps the gizmo
/// synchronised with the clipper.
/// </summary>
public sealed class VolumeClipperCommandMode : AbstractTopLevelInteractiveCommandMode {
  private readonly CreateVolumeClipperCmd command;
  private readonly bool existing;
  private VolumeClipperGizmo gizmo;
  private EditState saved;
  private TopologyType previousFilter;
  private bool dragging;
  public VolumeClipperCommandMode(CreateVolumeClipperCmd command, bool existing = true) : base(command) { this.command=command; this.existing=existing; CurrentCommand=command; }
  public override bool DoesCommandModifyExistingObjects() => false;
  public override void BeginMode() {
    // Only an existing clipper gets a snapshot and saved parameter values, so cancel can restore
    // them.
    if(existing){saved=new EditState(command);m_preEditParameterValues=new Dictionary<string,object>();command.SaveAllParametersToDictionary(m_preEditParameterValues);}
    // The prior filter is kept and put back in EndMode.
    previousFilter=Global.OpenContext.ObjectExec.ActiveSelectionFilter; Global.OpenContext.ObjectExec.ActiveSelectionFilter=TopologyType.Object;
    base.BeginMode(); command.SetActiveExternalSelection(0,false); command.UpdateAllCommandSelectionLists();
    command.PropertyChanged+=Changed; GlobalCore.UICallback.SetPropertyGridObject(this); GlobalCore.UICallback.RefreshObjectViewer(); Global.RepaintAllViews();
  }
  public override void CreateGizmos() => gizmo=new(command.Clipper,this);
  public override void SnapGizmoPlacements() => gizmo?.RefreshFromClipper();
  private void Changed(object sender, System.ComponentModel.PropertyChangedEventArgs e) { SnapGizmoPlacements(); command.PublicExecuteInternal(); Global.RepaintAllViews(); }
  /// <summary>
  /// Needs at least one target, every target resolved, a cutter when the shape is Mesh, and no
  /// runtime warning.
  /// </summary>
  public override bool CanExecuteCommand() => command.Clipper.Targets.Count>0 && command.Clipper.Targets.All(t=>t.Object!=null) && (command.Shape!=VolumeClipperShape.Mesh || command.Clipper.CutterObject!=null) && command.Clipper.RuntimeWarning==null;
  /// <summary>
  /// Executing first refreshes the warning state; if the command still cannot execute, the mode
  /// stays open.
  /// </summary>
  public override void AcceptAndPopCommandMode() { command.PublicExecuteInternal(); if(CanExecuteCommand()) base.AcceptAndPopCommandMode(); }
  /// <summary>
  /// Picking a top-level command selects its geometry object instead. The method always returns
  /// true.
  /// </summary>
  public override bool SelectExternalObject(GraphNode node, SelectAction action) { if(node is AbstractTopLevelCommand c) node=c.GeometryObject; if(node is AbsGeometricObject item) command.SelectObject(item, action==SelectAction.ToggleSelection); return true; }
  /// <summary>
  /// Records whether the press landed on a gizmo, so releasing after a gizmo drag is not treated as
  /// a pick.
  /// </summary>
  public override void MouseDown(object sender, IwMouseData data) { base.MouseDown(sender,data); dragging=GizmoContainer.DraggingGizmo||IsAnyGizmoSelected(); }
  public override void MouseUp(object sender, IwMouseData data) {
    var drag=dragging||GizmoContainer.DraggingGizmo; base.MouseUp(sender,data); if(!data.LeftButton||drag||command.IsDisposed) return;
    PickingExecutive.Instance.PerformPickingAt(data.X,data.Y); Global.ClearSelectionHits(); bool hit=false;
    // Only visible, selectable objects are hit-tested, and the closest hit is the one chosen.
    foreach(var item in Global.OpenContext.GraphicObjContainer.GetVisibleGeomObjectsInTree(false)) if(item.IsSelectable) hit |= item.Pick(data.X,data.Y,item);
    if(hit)SelectExternalObject(Global.GetClosestSelectionHit().hitNode,ToggleSelectionOption?SelectAction.ToggleSelection:SelectAction.ClearSelectionListFirst);
  }
  public override void EndMode(bool cancelCommand=false) {
    // The handler is detached and the gizmo disposed before any restore runs.
    command.PropertyChanged-=Changed; gizmo?.Dispose(); gizmo=null;
    if(cancelCommand&&existing)saved.Restore(command); Global.OpenContext.ObjectExec.ActiveSelectionFilter=previousFilter; base.EndMode(cancelCommand); Global.OpenContext.VolumeClippers.MarkModified(); Global.RepaintAllViews();
  }
  /// <summary>
  /// Captures the clipper's values, with the cutter and targets held as GUIDs that are resolved
  /// again on restore; any that no longer resolve are skipped.
  /// </summary>
  private sealed class EditState {
    private readonly string name; private readonly bool enabled,inverted,visible; private readonly VolumeClipperShape shape; private readonly VolumeClipperOperation operation;
    private readonly double start,end,fade,radius; private readonly IwVector3d size; private readonly IwAxis2Placement placement; private readonly Guid cutter; private readonly Guid[] targets;
    public EditState(CreateVolumeClipperCmd c){name=c.Name;enabled=c.Enabled;inverted=c.Inverted;visible=c.IsNodeVisible;shape=c.Shape;operation=c.Operation;start=c.StartTransparency;end=c.EndTransparency;fade=c.Clipper.FadeDistance;radius=c.Clipper.SphereRadius;size=c.Clipper.BoxSize;placement=c.Clipper.Placement;cutter=c.Clipper.CutterObjectId;targets=c.Clipper.Targets.Select(t=>t.ObjectId).ToArray();}
    /// <summary>
    /// The cutter is cleared before the targets are reassigned and then resolved. Placement is
    /// written last, after the saved cutter is back, so it is reapplied in the same frame it was
    /// captured in.
    /// </summary>
    internal void Restore(CreateVolumeClipperCmd c){var n=c.Clipper;c.Name=name;c.IsNodeVisible=visible;n.SetCutterObject(null);n.SetTargetObjects(targets.Select(n.Resolve).Where(t=>t!=null));n.SetCutterObject(n.Resolve(cutter));n.Shape=shape;n.Operation=operation;n.Enabled=enabled;n.Inverted=inverted;n.StartTransparencyPercent=start;n.EndTransparencyPercent=end;n.FadeDistance=fade;n.SphereRadius=radius;n.BoxSize=size;n.Placement=placement;}
  }
}
