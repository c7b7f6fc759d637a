/*
 * Builds a segmented box into a subdivision control mesh as an undoable command whose sizes,
 * segment counts and anchor position are stored as registered parameters. SetPlacement treats a
 * placement's origin as the box's minimum corner and turns it into the anchor point that
 * RelativeBoxPosition names. ExecuteInternal runs the inverse to rebuild a minimum-corner
 * placement and hands it to an IwCreateBoxPMO. That operation object is kept so UndoInternal can
 * reverse it on the same mesh and Dispose can release it. Placement must be set before execution,
 * because every branch that rebuilds it reads its axes.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGAGraphManager;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.VPGASubObjectCommands
{  
  [Serializable]
  public class CreateBoxCmd : InteractiveCommand
  {
    #region Framework

    public static readonly ParameterTemplate<Distance> XLengthTemplate = ParameterTemplate.Register<Distance>(
      "XLength", typeof(CreateBoxCmd), 1.Inches(), 0.00001.Inches());
    public static readonly ParameterTemplate<Distance> YWidthTemplate = ParameterTemplate.Register<Distance>(
      "YWidth", typeof(CreateBoxCmd), 1.Inches(), 0.00001.Inches());
    public static readonly ParameterTemplate<Distance> ZHeightTemplate = ParameterTemplate.Register<Distance>(
      "ZHeight", typeof(CreateBoxCmd), 1.Inches(), 0.00001.Inches());
    public static readonly ParameterTemplate<int> XSegmentsTemplate = ParameterTemplate.Register<int>(
      "XSegments", typeof(CreateBoxCmd), 1, 1, 1000);
    public static readonly ParameterTemplate<int> YSegmentsTemplate = ParameterTemplate.Register<int>(
      "YSegments", typeof(CreateBoxCmd), 1, 1, 1000);
    public static readonly ParameterTemplate<int> ZSegmentsTemplate = ParameterTemplate.Register<int>(
      "ZSegments", typeof(CreateBoxCmd), 1, 1, 1000);
    /// <summary>
    /// SetPlacement and ExecuteInternal both branch on this value, so changing it between those two
    /// calls changes which point of the box the stored position refers to.
    /// </summary>
    public static readonly ParameterTemplate<IwRelativeBoxPosition> RelativeBoxPositionTemplate = ParameterTemplate.Register<IwRelativeBoxPosition>(
      "RelativeBoxPosition", typeof(CreateBoxCmd), IwRelativeBoxPosition.MinimumCorner, IwRelativeBoxPosition.CenterOfBox);
    public static readonly ParameterTemplate<Distance> XPositionTemplate = ParameterTemplate.Register<Distance>(
      "XPosition", typeof(CreateBoxCmd), 0.Inches(), 0.00001.Inches());
    public static readonly ParameterTemplate<Distance> YPositionTemplate = ParameterTemplate.Register<Distance>(
      "YPosition", typeof(CreateBoxCmd), 0.Inches(), 0.00001.Inches());
    public static readonly ParameterTemplate<Distance> ZPositionTemplate = ParameterTemplate.Register<Distance>(
      "ZPosition", typeof(CreateBoxCmd), 0.Inches(), 0.00001.Inches());

    /// <summary>
    /// Lengths and positions pass through SnapAndTruncate on every set, including the assignments
    /// made in Copy and SetPlacement, so the stored value can differ from the value assigned.
    /// </summary>
    [DialogDefaultable]
    public Distance XLength
      {
      get { return GetValue(XLengthTemplate); }
      set { SetValue(XLengthTemplate, GlobalFramework.UICallback.SnapAndTruncate(value)); }
      }

    [DialogDefaultable]
    public Distance YWidth
      {
      get { return GetValue(YWidthTemplate); }
      set { SetValue(YWidthTemplate, GlobalFramework.UICallback.SnapAndTruncate(value)); }
      }

    [DialogDefaultable]
    public Distance ZHeight
      {
      get { return GetValue(ZHeightTemplate); }
      set { SetValue(ZHeightTemplate, GlobalFramework.UICallback.SnapAndTruncate(value)); }
      }

    /// <summary>
    /// Segment counts are stored as given, with no snapping.
    /// </summary>
    [DialogDefaultable]
    public int XSegments
      {
      get { return GetValue(XSegmentsTemplate); }
      set { SetValue(XSegmentsTemplate, value); }
      }

    [DialogDefaultable]
    public int YSegments
      {
      get { return GetValue(YSegmentsTemplate); }
      set { SetValue(YSegmentsTemplate, value); }
      }

    [DialogDefaultable]
    public int ZSegments
      {
      get { return GetValue(ZSegmentsTemplate); }
      set { SetValue(ZSegmentsTemplate, value); }
      }

    [DialogDefaultable]
    public IwRelativeBoxPosition RelativeBoxPosition
      {
      get { return GetValue(RelativeBoxPositionTemplate); }
      set { SetValue(RelativeBoxPositionTemplate, value); }
      }

    [DialogDefaultable]
    public Distance XPosition
      {
      get { return GetValue(XPositionTemplate); }
      set { SetValue(XPositionTemplate, GlobalFramework.UICallback.SnapAndTruncate(value)); }
      }

    [DialogDefaultable]
    public Distance YPosition
      {
      get { return GetValue(YPositionTemplate); }
      set { SetValue(YPositionTemplate, GlobalFramework.UICallback.SnapAndTruncate(value)); }
      }
    [DialogDefaultable]
    public Distance ZPosition
      {
      get { return GetValue(ZPositionTemplate); }
      set { SetValue(ZPositionTemplate, GlobalFramework.UICallback.SnapAndTruncate(value)); }
      }


    #endregion

    /// <summary>
    /// Supplies the box axes; ExecuteInternal replaces its origin on each run with the minimum
    /// corner computed from the stored position, and keeps XAxis and YAxis.
    /// </summary>
    public IwAxis2Placement Placement { get; set; }
    /// <summary>
    /// Treats placement.Origin as the minimum corner and stores the point that RelativeBoxPosition
    /// names, adding offsets along world x, y and z. Example: origin (1,2,3) and sizes 2, 4, 6 give
    /// (2,4,6) for CenterOfBox, (3,6,9) for MaximumCorner and (2,4,3) for CenterOfBottomFace. The
    /// sizes are read here, so they must be set before this call for the offsets to match.
    /// </summary>
    public void SetPlacement(IwAxis2Placement placement)
      {
      Placement = placement;
      if (RelativeBoxPosition == IwRelativeBoxPosition.MinimumCorner)
        {
        XPosition = new Distance(Placement.Origin.x);
        YPosition = new Distance(Placement.Origin.y);
        ZPosition = new Distance(Placement.Origin.z);
        }
      if (RelativeBoxPosition == IwRelativeBoxPosition.CenterOfBox)
        {
        XPosition = new Distance(Placement.Origin.x + 0.5 * XLength.DistanceInUnits);
        YPosition = new Distance(Placement.Origin.y + 0.5 * YWidth.DistanceInUnits);
        ZPosition = new Distance(Placement.Origin.z + 0.5 * ZHeight.DistanceInUnits);
        }
      if (RelativeBoxPosition == IwRelativeBoxPosition.MaximumCorner)
        {
        XPosition = new Distance(Placement.Origin.x + XLength.DistanceInUnits);
        YPosition = new Distance(Placement.Origin.y + YWidth.DistanceInUnits);
        ZPosition = new Distance(Placement.Origin.z + ZHeight.DistanceInUnits);
        }
      if (RelativeBoxPosition == IwRelativeBoxPosition.CenterOfBottomFace)
        { 
        XPosition = new Distance(Placement.Origin.x + 0.5 * XLength.DistanceInUnits);
        YPosition = new Distance(Placement.Origin.y + 0.5 * YWidth.DistanceInUnits);
        ZPosition = new Distance(Placement.Origin.z);
        }
      }
    
    #region Constructors

    public CreateBoxCmd(SubDExecutive executive) : base(executive)
      {
      }

    #endregion

    #region Interface Implementations
    /// <summary>
    /// The disposed flag makes this run once; the operation is released only on explicit disposal,
    /// and the base is disposed even when no operation was ever built.
    /// </summary>
    protected override void Dispose(bool disposing)
      {
      if (!disposed)
        {
        if (disposing && m_createBoxOperation != null)
          m_createBoxOperation.Dispose();

        base.Dispose(disposing);
        }
      }
    
    /// <summary>
    /// The copy shares the executive and receives the parameters through the setters; the operation
    /// field is not carried over, so the copy has nothing to undo until it executes.
    /// </summary>
    public override AbstractSubObjectCommand Copy()
      {
      return new CreateBoxCmd(SubDExec) { 
        XLength = XLength, YWidth = YWidth, ZHeight = ZHeight, XSegments = XSegments, YSegments = YSegments, 
        ZSegments = ZSegments, RelativeBoxPosition = RelativeBoxPosition, XPosition = XPosition, YPosition = YPosition, ZPosition = ZPosition,
        Placement = Placement
        };
      }

    /// <summary>
    /// Emits a script that creates an empty subd object, builds a new command on its executive with
    /// this command's parameters and Placement, then assigns unique IDs in the control mesh and
    /// makes the subd the editing object.
    /// </summary>
    public override void WriteScript(ScriptBuilder sb)
      {
      sb.AppendLine("VPGASubDObject subd = VPGASubDObject.CreateEmptySubDObject();");
      sb.AppendLine("CreateBoxCmd newCommand = new CreateBoxCmd(subd.SubDExec);");
      WriteCommandParametersToScript(sb);
      sb.AppendFormat("newCommand.Placement = {0};", sb.GetScriptString(Placement));
      WriteScriptEnd(sb);
      sb.AppendLine("subd.SubDExec.ControlMesh.IDMappersGenerateUniqueIDs();");
      sb.AppendLine("GlobalFramework.UICallback.SetEditingObject(subd);");
      }

    protected override GeomCommandExecutionResult ExecuteInternal()
      {
      // If this is the first command executed on this subd.
      if (SubDExec.ControlMesh == null)
      {
        // The new mesh gets unique IDs before the box is added to it.
        var brepObj = new IwPolyBrep();
        brepObj.IDMappersGenerateUniqueIDs();
        SubDExec.ControlMesh = brepObj;
      }
      
      //if the loaded object has the relative box position set to min corner then i need to create an 
      //axis2p that is the translated position of the current axis express the point in XPosition, YPosition, and ZPositions      
      if (RelativeBoxPosition == IwRelativeBoxPosition.MinimumCorner)
      {
        var newPoint = new IwVector3d(XPosition.DistanceInUnits, YPosition.DistanceInUnits, ZPosition.DistanceInUnits);
        Placement = new IwAxis2Placement(newPoint, Placement.XAxis, Placement.YAxis);
      }
      
      // Inverse of SetPlacement: subtracting the same offsets turns the stored anchor back into
      // the minimum corner, e.g. XPosition 5 with XLength 2 gives origin x 4.
      if (RelativeBoxPosition == IwRelativeBoxPosition.CenterOfBox)
      {
        var newPoint = new IwVector3d(XPosition.DistanceInUnits - 0.5 * XLength.DistanceInUnits, YPosition.DistanceInUnits - 0.5 * YWidth.DistanceInUnits, ZPosition.DistanceInUnits - 0.5 * ZHeight.DistanceInUnits);
        Placement = new IwAxis2Placement(newPoint, Placement.XAxis, Placement.YAxis);
      }

      // Full sizes are subtracted here, e.g. XPosition 5 with XLength 2 gives origin x 3.
      if (RelativeBoxPosition == IwRelativeBoxPosition.MaximumCorner)
      {
        var newPoint = new IwVector3d(XPosition.DistanceInUnits - XLength.DistanceInUnits, YPosition.DistanceInUnits - YWidth.DistanceInUnits, ZPosition.DistanceInUnits - ZHeight.DistanceInUnits);
        Placement = new IwAxis2Placement(newPoint, Placement.XAxis, Placement.YAxis);
      }

      // Only x and y are centred; the bottom face already lies at the minimum z, so z is used
      // unchanged.
      if (RelativeBoxPosition == IwRelativeBoxPosition.CenterOfBottomFace)
      {
        var newPoint = new IwVector3d(XPosition.DistanceInUnits - 0.5 * XLength.DistanceInUnits, YPosition.DistanceInUnits - 0.5 * YWidth.DistanceInUnits, ZPosition.DistanceInUnits);
        Placement = new IwAxis2Placement(newPoint, Placement.XAxis, Placement.YAxis);
      }
      
      // Create the ControlMesh Box

      m_createBoxOperation 
        = new IwCreateBoxPMO(XLength.InUniversal(), YWidth.InUniversal(), ZHeight.InUniversal(), XSegments, YSegments, ZSegments, Placement);
      // The operation is built before this check, so with a zero size it exists but is never run
      // on the mesh, and the result reports no geometry change.
      if (XLength.InUniversal() == 0 || YWidth.InUniversal() == 0 || ZHeight.InUniversal() == 0)
        return new GeomCommandExecutionResult(GeomOperationTypes.None);
      m_createBoxOperation.ExecuteCommand(SubDExec.ControlMesh);
      return new GeomCommandExecutionResult(GeomOperationTypes.All);
      }

    /// <summary>
    /// Reverses the stored operation on the current control mesh and then clears it, so a repeated
    /// undo leaves the mesh alone; All is returned even when nothing was undone.
    /// </summary>
    protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
      {
      if (m_createBoxOperation != null)
        {
        m_createBoxOperation.Undo(SubDExec.ControlMesh);
        m_createBoxOperation = null;
        }
      return GeomOperationTypes.All;
      }

    /// <summary>
    /// Every previous command is accepted, and the merge below takes nothing from it, so the merged
    /// command keeps only this command's parameters and operation.
    /// </summary>
    public override bool CanMergeWithPreviousCommand(AbstractSubObjectCommand previousCmd)
      {
      return true;
      }
    public override void MergePreviousCommandIntoThisCommand(AbstractSubObjectCommand previousCmd)
      {
      }

    public override string GetName()
      {
      return ToString();
      }

    /// <summary>
    /// GetName returns this same fixed label.
    /// </summary>
    public override string ToString()
      {
      return "Create Box";
      }
    #endregion

    #region Internal Operation Implementation

    /// <summary>
    /// Set by ExecuteInternal, cleared by UndoInternal and released by Dispose; it is null before
    /// the first execution.
    /// </summary>
    private IwCreateBoxPMO m_createBoxOperation;
    #endregion
    }
} 
