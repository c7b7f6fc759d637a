/*
 * Builds a flat, segmented rectangle into a subdivision control mesh as an undoable command,
 * following the box command's pattern with one dimension fewer. SetPlacement converts a
 * minimum-corner origin into the stored anchor position, and ExecuteInternal converts it back
 * before passing the placement to an IwCreateRectanglePMO. That operation instance is kept for
 * UndoInternal and Dispose. The anchor choice is exposed as a rectangle enum but stored through a
 * parameter typed with the box enum.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGAGraphManager;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.VPGASubObjectCommands
{  
  [Serializable]
  public class CreateRectangleCmd : InteractiveCommand
    {
    #region Framework
    public static readonly ParameterTemplate<Distance> XLengthTemplate = ParameterTemplate.Register<Distance>(
      "XLength", typeof(CreateRectangleCmd), 1.Inches(), 0.00001.Inches());
    public static readonly ParameterTemplate<Distance> YWidthTemplate = ParameterTemplate.Register<Distance>(
      "YWidth", typeof(CreateRectangleCmd), 1.Inches(), 0.00001.Inches());      
    public static readonly ParameterTemplate<int> XSegmentsTemplate = ParameterTemplate.Register<int>(
      "XSegments", typeof(CreateRectangleCmd), 1, 1, 1000);
    public static readonly ParameterTemplate<int> YSegmentsTemplate = ParameterTemplate.Register<int>(
      "YSegments", typeof(CreateRectangleCmd), 1, 1, 1000);
    /// <summary>
    /// The anchor is stored as the box enum; the RelativeRectanglePosition property casts in both
    /// directions.
    /// </summary>
    public static readonly ParameterTemplate<IwRelativeBoxPosition> RelativeRectanglePositionTemplate = ParameterTemplate.Register<IwRelativeBoxPosition>(
      "RelativeRectanglePosition", typeof(CreateRectangleCmd), IwRelativeBoxPosition.MinimumCorner, IwRelativeBoxPosition.CenterOfBox);
    public static readonly ParameterTemplate<Distance> XPositionTemplate = ParameterTemplate.Register<Distance>(
      "XPosition", typeof(CreateRectangleCmd), 0.Inches(), 0.00001.Inches());
    public static readonly ParameterTemplate<Distance> YPositionTemplate = ParameterTemplate.Register<Distance>(
      "YPosition", typeof(CreateRectangleCmd), 0.Inches(), 0.00001.Inches());
    public static readonly ParameterTemplate<Distance> ZPositionTemplate = ParameterTemplate.Register<Distance>(
      "ZPosition", typeof(CreateRectangleCmd), 0.Inches(), 0.00001.Inches());

    /// <summary>
    /// Lengths and positions pass through SnapAndTruncate on every set, so stored values can differ
    /// from those assigned, including in Copy and SetPlacement.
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
    

    /// <summary>
    /// Enum casts go by underlying numeric value, so each rectangle value maps to the box value
    /// with the same number, and a stored value with no named rectangle counterpart matches neither
    /// branch in SetPlacement or ExecuteInternal.
    /// </summary>
    [DialogDefaultable]
    public IwRelativeRectanglePosition RelativeRectanglePosition
      {
      get { return (IwRelativeRectanglePosition)GetValue(RelativeRectanglePositionTemplate); }
      set { SetValue(RelativeRectanglePositionTemplate, (IwRelativeBoxPosition)value); }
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

    public IwAxis2Placement Placement { get; set; }
    /// <summary>
    /// Takes the origin as the minimum corner: MinimumCorner stores it as it is, and
    /// CenterOfRectangle adds half of each size in x and y. For example, origin (1,2,3) with sizes
    /// 2 and 4 gives (2,4,3). In both cases z keeps the origin's z, since the rectangle has no
    /// height.
    /// </summary>
    public void SetPlacement(IwAxis2Placement placement)
      {
      Placement = placement;
      if (RelativeRectanglePosition == IwRelativeRectanglePosition.MinimumCorner)
        {
        XPosition = new Distance(Placement.Origin.x);
        YPosition = new Distance(Placement.Origin.y);
        ZPosition = new Distance(Placement.Origin.z);
        }
      if (RelativeRectanglePosition == IwRelativeRectanglePosition.CenterOfRectangle)
        {
        XPosition = new Distance(Placement.Origin.x + 0.5 * XLength.DistanceInUnits);
        YPosition = new Distance(Placement.Origin.y + 0.5 * YWidth.DistanceInUnits);
        ZPosition = new Distance(Placement.Origin.z);
        }
      }

    #region Constructors

    public CreateRectangleCmd(SubDExecutive executive) : base(executive)
      {
      }

    #endregion

    #region Interface Implementations
    /// <summary>
    /// Runs once through the disposed flag; the operation is released only on explicit disposal,
    /// and the base is still disposed when none exists.
    /// </summary>
    protected override void Dispose(bool disposing)
      {
      if (!disposed)
        {
        if (disposing && m_createRectangleOperation != null)
          m_createRectangleOperation.Dispose();

        base.Dispose(disposing);
        }
      }
    
    /// <summary>
    /// Parameters are copied through the setters, so they are snapped again; the operation field is
    /// not carried over.
    /// </summary>
    public override AbstractSubObjectCommand Copy()
      {
      return new CreateRectangleCmd(SubDExec) { 
        XLength = XLength, YWidth = YWidth, XSegments = XSegments, YSegments = YSegments, 
        RelativeRectanglePosition = RelativeRectanglePosition, XPosition = XPosition, YPosition = YPosition, ZPosition = ZPosition, Placement = Placement
        };
      }

    /// <summary>
    /// Leaves the builder unchanged, so this command contributes no script lines.
    /// </summary>
    public override void WriteScript(ScriptBuilder sb)
      {
      }

    protected override GeomCommandExecutionResult ExecuteInternal()
      {
      // If this is the first command executed on this subd.
      if (SubDExec.ControlMesh == null)
        {
        // The new mesh gets unique IDs before the rectangle is added to it.
        var brepObj = new IwPolyBrep();
        brepObj.IDMappersGenerateUniqueIDs();
        SubDExec.ControlMesh = brepObj;
        }

      // Rebuilds the minimum corner from the stored anchor, reading Placement's axes, so Placement
      // must already be set.
      if(RelativeRectanglePosition == IwRelativeRectanglePosition.MinimumCorner)
      {
        var newPoint = new IwVector3d(XPosition.DistanceInUnits, YPosition.DistanceInUnits, ZPosition.DistanceInUnits);
        Placement = new IwAxis2Placement(newPoint, Placement.XAxis, Placement.YAxis);
      }
      
      // Inverse of SetPlacement, e.g. XPosition 5 with XLength 2 gives origin x 4; z is used
      // unchanged.
      if (RelativeRectanglePosition == IwRelativeRectanglePosition.CenterOfRectangle)
      {
        var newPoint = new IwVector3d(XPosition.DistanceInUnits - 0.5 * XLength.DistanceInUnits, YPosition.DistanceInUnits - 0.5 * YWidth.DistanceInUnits, ZPosition.DistanceInUnits);
        Placement = new IwAxis2Placement(newPoint, Placement.XAxis, Placement.YAxis);
      }

      m_createRectangleOperation 
        = new IwCreateRectanglePMO(XLength.InUniversal(), YWidth.InUniversal(), XSegments, YSegments, Placement);
      // The operation is already built, so with a zero size it exists but is not run on the mesh,
      // and the result reports no geometry change.
      if (XLength.InUniversal() == 0 || YWidth.InUniversal() == 0)
        return new GeomCommandExecutionResult(GeomOperationTypes.None);
      m_createRectangleOperation.ExecuteCommand(SubDExec.ControlMesh);
      return new GeomCommandExecutionResult(GeomOperationTypes.All);
      }

    /// <summary>
    /// Reverses the stored operation on the current mesh and clears it, so a second undo skips the
    /// mesh; All is returned either way.
    /// </summary>
    protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
      {
      if (m_createRectangleOperation != null)
        {
        m_createRectangleOperation.Undo(SubDExec.ControlMesh);
        m_createRectangleOperation = null;
        }
      return GeomOperationTypes.All;
      }

    /// <summary>
    /// Every previous command is accepted, and the empty merge keeps only this command's own
    /// parameters and operation.
    /// </summary>
    public override bool CanMergeWithPreviousCommand(AbstractSubObjectCommand previousCmd)
      {
      return true;
      }
    public override void MergePreviousCommandIntoThisCommand(AbstractSubObjectCommand previousCmd)
      {
      }
    #endregion

    #region Internal Operation Implementation

    /// <summary>
    /// Set by ExecuteInternal, cleared by UndoInternal and released by Dispose; it is null before
    /// the first execution.
    /// </summary>
    private IwCreateRectanglePMO m_createRectangleOperation;
    #endregion
    }
}
