using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.VPGAGraphManager;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Constraint;
using System.Drawing;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.VPGAGraphics;
using Teltazo.VPGAGraphManager.WindowsInterface;
using System.Windows.Input;
using Teltazo.SolidsSharp.Polygon;
using System.Security.Policy;
using System.Windows;
using Teltazo.VPGASubObjectCommands;

namespace Teltazo.VPGATopLevelObjects
{
  /// <summary>
  /// Provides sub object selection functionality.
  /// </summary>
  public class VPGATopLevelSubObjectSelectionCmdMode : VPGATopLevelDistributorCommandMode
  {
    #region Properties

    /// <summary>
    /// Gets or sets the geometric object
    /// </summary>
    public AbstractGeomObject GeomObject
    {
      get;
      set;
    }

    /// <summary>
    /// Gets the brep object.
    /// </summary>
    public VPGABrepObject BrepObject
    {
      get
      {
        return GeomObject as VPGABrepObject;
      }
    }

    /// <summary>
    /// Gets the executive for the geometric object.
    /// </summary>
    public AbstractExecutive Executive
    {
      get { return GeomObject.AbsExecutive; }
    }

    /// <summary>
    /// Gets or sets the type of sub object.
    /// </summary>
    public SubObjectType CurrentSubObjectType
    {
      get { return m_currentSubObjectType; }
      set
      {
        // Changing the type clears the selection, because a selection of one topology type cannot
        // hold ordinals of another.
        if (m_currentSubObjectType != value)
        {
          m_currentSubObjectType = value;
          Executive.ClearSelection();
        }
      }
    }

    /// <summary>
    /// Gets or sets the type of sub object mode.
    /// </summary>
    public SubObjectType SubObjectSelectionModeType
    {
      get { return m_subObjectSelectionModeType; }
      set
      {
        // Both types are set together so a mode change also resets the working type.
        if (m_subObjectSelectionModeType != value)
        {
          m_subObjectSelectionModeType = value;
          // The field is written directly, so this does not run a second clear through
          // CurrentSubObjectType.
          m_currentSubObjectType = value;
          Executive.ClearSelection();
        }
      }
    }

    /// <summary>
    /// Gets or sets the current options.
    /// </summary>
    public SubObjectOptions CurrentSubObjectOptions
    {
      get;
      set;
    }

    /// <summary>
    /// Gets or sets a value indicating whether [alt if held].
    /// </summary>
    protected bool AltHeld
    {
      get;
      set;
    }

    private SubObjectType m_currentSubObjectType = SubObjectType.PolySurface;
    private SubObjectType m_subObjectSelectionModeType = SubObjectType.PolySurface;

    /// <summary>
    /// Gets or sets a value indicating whether [control if held].
    /// </summary>
    protected bool CtrlHeld
    {
      get { return m_ctrlHeld; }
      set { m_ctrlHeld = value; }
    }

    /// <summary>
    /// Gets or sets a value indicating whether [shift if held].
    /// </summary>
    protected bool ShiftHeld
    {
      get;
      set;
    }

    /// <summary>
    /// Gets or sets a value indicating whether [add to selection option].
    /// </summary>
    protected bool AddToSelectionOption
    {
      get;
      set;
    }

    /// <summary>
    /// Gets or sets a value indicating whether [toggle selection option].
    /// </summary>
    protected bool ToggleSelectionOption
    {
      get;
      set;
    }

    /// <summary>
    /// Gets or sets a value indicating whether [add geometry option].
    /// </summary>
    protected bool AddGeometryOption
    {
      get;
      set;
    }


    /// <summary>
    /// Gets or sets a value indicating whether [copy geometry option].
    /// </summary>
    protected bool CopyGeometryOption
    {
      get;
      set;
    }

    /// <summary>
    /// Gets or sets a value indicating whether [connected selection option].
    /// </summary>
    protected bool ConnectedSelectionOption
    {
      get;
      set;
    }

    protected Teltazo.SolidsSharp.Core.IwVector2d MouseDownPt { get; set; }
    protected Teltazo.SolidsSharp.Core.IwVector2d LastMouseDragPoint { get; set; }

    protected bool LeftMouseIsDown { get; set; }

    protected bool DraggingWithLMBDown { get; set; }

    protected bool BoxSelection { get; set; }

    protected bool MouseButtonHeldOnGizmo { get; set; }

    protected bool MouseIsDown { get; set; }

    private bool MouseDoubleClicking { get; set; }

    protected double MouseDownFenceDistance { get; set; }

    private bool AddedGeometryOnMouseDown { get; set; }


    protected IwTArray<IwVector3d> m_TemporaryLines = new IwTArray<IwVector3d>();
    public bool ContinuousSelectionMode
    {
      get;
      set;
    }

    public bool AdditiveMode
    {
      get;
      set;
    }

    public bool ConnectedMode
    {
      get;
      set;
    }

    public bool CopyMode
    {
      get;
      set;
    }

    protected bool m_constrainedMove = false;
    public bool ConstrainedMove
    {
      get { return m_constrainedMove; }
      set { m_constrainedMove = value; }
    }

    protected bool m_connectedConstrainedSelection = false;
    public bool ConnectedConstrainedSelection
    {
      get { return m_connectedConstrainedSelection; }
      set { m_connectedConstrainedSelection = value; }
    }

    protected bool m_ctrlHeld = false;

    public bool MultEdgesSelected;

    public IwAxis2Placement GizmoLockPosition;

    public bool ButtonFlag;

    public bool QuickMoveEnabled
    {
      get;
      set;
    }

    public SnappingTypes snappingType
    {
      get;
      set;
    }

    public bool MustBeCompletelyInsideSelectionBox
    {
      get;
      set;
    }

    public bool FrontFacingSelection
    {
      get;
      set;
    }

    EdgeSelectionFilter edgeFilter;
    public EdgeSelectionFilter EdgeFilter
    {
      get { return edgeFilter; }
      set { edgeFilter = value; }
    }


    #endregion

    #region Constructor

    public VPGATopLevelSubObjectSelectionCmdMode(AbstractGeomObject geomObject)
    {
      GeomObject = geomObject;
      // The fence is the pixel radius within which a press and release count as a click rather
      // than a drag.
      MouseDownFenceDistance = 15;
      SubObjectSelectionModeType = SubObjectType.PolySurface;
      // Meshes start in face selection rather than PolySurface mode.
      if (Global.CurrentEditingObject is VPGAMeshObject)
      {
        SubObjectSelectionModeType = SubObjectType.SurfaceObject;
      }

    }
    #endregion

    #region Sub Object Functions

    public virtual bool HasGizmos()
    {
      return false;
    }

    int lastSelectedOrdinal;
    /// <summary>
    /// Sets the value of the selected gizmo.
    /// </summary>
    /// <param name="value"></param>
    public virtual void SetSelectedGizmoValue(double value)
    {

      IwAssert.Fails();

    }

    public virtual void SetGizmoVisibility(bool areGizmosVisible)
    {

    }

    public virtual bool IsAnyGizmoSelected()
    {

      return false;
    }

    public virtual void CreateGizmos()
    {

    }

    public virtual void HideGizmos()
    {
      SetGizmoVisibility(false);
    }

    public virtual void ShowGizmos()
    {
      SetGizmoVisibility(true);
    }

    public virtual void DeleteGizmos()
    {

    }



    public virtual void SnapGizmoPlacements()
    {

    }

    protected void SendSelection(AbstractTopologySelection selection)
    {
      SelectionCmd sel = new SelectionCmd(Executive, selection);
      sel.Send();
    }

    /// <summary>
    /// A copy is edited, never the executive's own selection; a new empty selection is used when
    /// none exists or its type does not match CurrentSubObjectType. The result is applied through
    /// SendSelection.
    /// </summary>
    AbstractTopologySelection GetWorkingSelection()
    {
      AbstractTopologySelection ts;
      // The two enum types are compared as integers, so SubObjectType and TopologyType must share
      // numeric values.
      if (Executive.CurrentSelection == null || (int)Executive.CurrentSelection.SelectionType != (int)CurrentSubObjectType)
      {
        ts = AbstractTopologySelection.CreateSelection(Executive, CurrentSubObjectType);
      }
      else
      {
        ts = Executive.CurrentSelection.Copy();
      }
      return ts;
    }

    public virtual void ToggleSelection(int ordinal)
    {
      AbstractTopologySelection ts;
      if (Executive.CurrentSelection == null || (int)Executive.CurrentSelection.SelectionType != (int)CurrentSubObjectType)
      {
        ts = AbstractTopologySelection.CreateSelection(Executive, CurrentSubObjectType);
      }
      else
      {
        ts = Executive.CurrentSelection.Copy();
      }

      ts.ToggleIndex(ordinal);

      SendSelection(ts);

    }

    /// <summary>
    /// Toggles the selection.
    /// </summary>
    /// <param name="ordinals">The ordinals.</param>
    /// <param name="toggleOffOnly">if set to <c>true</c> only toggle things off, never toggle them on.</param>
    public virtual void ToggleSelection(IwTArray<int> ordinals, bool toggleOffOnly = false)
    {
      AbstractTopologySelection ts;
      if (Executive.CurrentSelection == null || (int)Executive.CurrentSelection.SelectionType != (int)CurrentSubObjectType)
      {
        ts = AbstractTopologySelection.CreateSelection(Executive, CurrentSubObjectType);
      }
      else
      {
        ts = Executive.CurrentSelection.Copy();
      }

      //toggle the ordinals on or off and then inform
      //the executive of the new selection taking
      //care to maintain our currently selected subobject mode
      foreach (int ordinal in ordinals)
      {
        // With toggleOffOnly only selected ordinals change, so an item is never switched on.
        if (toggleOffOnly)
        {
          if (ts.IsSelected(ordinal))
          {
            ts.ToggleIndex(ordinal);
          }
        }
        else
        {
          ts.ToggleIndex(ordinal);
        }
      }

      SendSelection(ts);

    }




    public virtual void SelectAll()
    {
      AbstractTopologySelection ts;
      ts = AbstractTopologySelection.CreateSelection(Executive, CurrentSubObjectType);
      ts.SelectAll();

      SendSelection(ts);

    }

    /// <summary>
    /// Invert runs on a copy of the current selection when its type matches.
    /// </summary>
    public virtual void SelectInvert()
    {
      AbstractTopologySelection ts;
      ts = GetWorkingSelection();
      ts.Invert();

      SendSelection(ts);

    }

    public virtual void SelectOnly(int ordinal)
    {
      AbstractTopologySelection ts = AbstractTopologySelection.CreateSelection(Executive, CurrentSubObjectType);
      ts.Add(ordinal, null);


      SendSelection(ts);

    }

    public virtual void ClearSelection()
    {
      AbstractTopologySelection ts = AbstractTopologySelection.CreateSelection(Executive, CurrentSubObjectType);
      SendSelection(ts);

    }

    public bool IsAnythingSelected()
    {

      if (Executive != null && Executive.GetSelectionCount() > 0)
      {
        return true;
      }
      return false;
    }

    public virtual void AddToSelection(int ordinal)
    {
      AbstractTopologySelection ts;
      if (Executive.CurrentSelection == null || (int)Executive.CurrentSelection.SelectionType != (int)CurrentSubObjectType)
      {
        ts = AbstractTopologySelection.CreateSelection(Executive, CurrentSubObjectType);
      }
      else
      {
        ts = Executive.CurrentSelection.Copy();
      }

      ts.Add(ordinal, null);


      SendSelection(ts);

    }

    public virtual void AddToSelection(IwTArray<int> ordinals)
    {
      AbstractTopologySelection ts;
      if (Executive.CurrentSelection == null || (int)Executive.CurrentSelection.SelectionType != (int)CurrentSubObjectType)
      {
        ts = AbstractTopologySelection.CreateSelection(Executive, CurrentSubObjectType);
      }
      else
      {
        ts = Executive.CurrentSelection.Copy();
      }

      foreach (int ordinal in ordinals)
      {
        ts.Add(ordinal, null);
      }


      SendSelection(ts);

    }

    /// <summary>
    /// Removes from selection.
    /// </summary>
    /// <param name="ordinal">The ordinal.</param>
    public virtual void RemoveFromSelection(int ordinal)
    {
      AbstractTopologySelection ts;
      if (Executive.CurrentSelection == null || (int)Executive.CurrentSelection.SelectionType != (int)CurrentSubObjectType)
      {
        ts = AbstractTopologySelection.CreateSelection(Executive, CurrentSubObjectType);
      }
      else
      {
        ts = Executive.CurrentSelection.Copy();
      }

      ts.Remove(ordinal);


      SendSelection(ts);

    }

    /// <summary>
    /// Removes from selection.
    /// </summary>
    /// <param name="ordinals">The ordinals.</param>
    public virtual void RemoveFromSelection(IwTArray<int> ordinals)
    {
      AbstractTopologySelection ts;
      if (Executive.CurrentSelection == null || (int)Executive.CurrentSelection.SelectionType != (int)CurrentSubObjectType)
      {
        ts = AbstractTopologySelection.CreateSelection(Executive, CurrentSubObjectType);
      }
      else
      {
        ts = Executive.CurrentSelection.Copy();
      }

      foreach (int ordinal in ordinals)
      {
        ts.Remove(ordinal);
      }


      SendSelection(ts);

    }

    public virtual void SelectList(IwTArray<int> indices, bool bClearOldSelection = false)
    {
      AbstractTopologySelection ts;
      // bClearOldSelection starts from an empty selection, so the list replaces what was selected.
      if ((Executive.CurrentSelection == null || (int)Executive.CurrentSelection.SelectionType != (int)CurrentSubObjectType) || bClearOldSelection)
      {
        ts = AbstractTopologySelection.CreateSelection(Executive, CurrentSubObjectType);
      }
      else
      {
        ts = Executive.CurrentSelection.Copy();
      }

      foreach (int ordinal in indices)
      {
        ts.Add(ordinal, null);
      }

      SendSelection(ts);

    }

    public virtual void DeselectList(IwTArray<int> indices)
    {
      AbstractTopologySelection ts;
      if (Executive.CurrentSelection == null || (int)Executive.CurrentSelection.SelectionType != (int)CurrentSubObjectType)
      {
        ts = AbstractTopologySelection.CreateSelection(Executive, CurrentSubObjectType);
      }
      else
      {
        ts = Executive.CurrentSelection.Copy();
      }

      foreach (int ordinal in indices)
      {
        ts.Remove(ordinal);
      }

      SendSelection(ts);

    }

    public virtual void ToggleList(IwTArray<int> indices)
    {
      AbstractTopologySelection ts;
      if (Executive.CurrentSelection == null || (int)Executive.CurrentSelection.SelectionType != (int)CurrentSubObjectType)
      {
        ts = AbstractTopologySelection.CreateSelection(Executive, CurrentSubObjectType);
      }
      else
      {
        ts = Executive.CurrentSelection.Copy();
      }

      foreach (int ordinal in indices)
      {
        if (ts.IsSelected(ordinal))
        {
          ts.Remove(ordinal);
        }
        else
        {
          ts.Add(ordinal, null);
        }
      }

      SendSelection(ts);

    }


    public virtual bool HasCommandFocusLocked()
    {
      return true;
    }


    /// <summary>
    /// A lone minus counts as numeric so negative values can be typed. Other input passes only if
    /// Convert.ToInt32 accepts it.
    /// </summary>
    private bool IsNumeric(string num)
    {
      //this is to handle when the user presses the subtract key, on 
      //a QWERTZ keyboard these keys actually display as digits on the 
      //keyboard compared to the number pad;   (we dont allow any other 
      //special symbols to acknowledged.)
      if (num == "-")
        return true;
      try
      {
        Convert.ToInt32(num);
        return true;
      }
      catch
      {
        return false;
      }
    }

    string kbdInput = "";
    public string GetCurrentKeyboardString()
    {
      return kbdInput;
    }

    public virtual void NumericKeyDown(object sender, KeyEventArgs e)
    {

      if (IsAnyGizmoSelected() && e != null)
      {
        //get our key string
        KeyConverter kc = new KeyConverter();
        string keyString = kc.ConvertToString(e.Key);
        if (e.Key == Key.Return)
        {
          //Initial set the value to our string
          try
          {
            // Bad input such as "-" alone or "1..2" makes the conversion throw; the buffer is then
            // dropped and the gizmo keeps its value.
            double val = Convert.ToDouble(kbdInput);
            SetSelectedGizmoValue(val);
            kbdInput = "";
          }
          catch
          {
            kbdInput = "";
          }
        }
        else if (e.Key == Key.Back)
        {
          if (kbdInput.Length > 0)
          {
            int val = kbdInput.Length - 1;
            kbdInput = kbdInput.Remove(val, 1);
          }
        }
        else
        {

          if (e.Key == Key.OemPeriod)
          {

            // The period is handled separately because the key name for OemPeriod is not numeric.
            kbdInput += ".";
          }
          else if (IsNumeric(keyString))
          {
            kbdInput += keyString;
          }
        }

      }
    }

    public IwTArray<double> ParseKeyboardDoubleString(string doubleString)
    {
      IwTArray<double> returnValue = new IwTArray<double>();

      // Spaces and commas both separate values, and tokens that do not parse are dropped; "1, 2,x"
      // gives 1 and 2, the empty token included.
      var parsedArray = doubleString.Split(new[] { ' ', ',' });
      foreach (string val in parsedArray)
      {
        double dVal;
        if (double.TryParse(val, out dVal))
          returnValue.Add(dVal);
      }

      return returnValue;
    }

    /// <summary>
    /// Overriding this function allows us to use "keyboard shortcuts" for
    /// the gizmo buttons
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    public override void KeyDownTopLevel(object sender, KeyEventArgs e)
    {
      if (e == null)
        return;


      // The modifier flags only latch on; they are cleared in KeyUpTopLevel.
      if (!CtrlHeld)
        CtrlHeld = (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl);

      if (e.Key == Key.Oem3 && GeomObject is VPGASubDObject)
      {
        // Only SubD objects toggle their display mode; other types ignore this key.
        if ((GeomObject as VPGASubDObject).DisplayMode == 0)
          (GeomObject as VPGASubDObject).DisplayMode = DisplayMode.SubDMesh;
        else
          (GeomObject as VPGASubDObject).DisplayMode = DisplayMode.ControlMesh;
      }

      if (e.Key == Key.A && CtrlHeld)
      {
        // Select all selectable
        GlobalFramework.UICallback.ExecuteCommand("GeomObjSelectAllCommand");
        return;
      }

      if (e.Key == Key.I && CtrlHeld)
      {
        GlobalFramework.UICallback.ExecuteCommand("GeomObjSelectInvertCommand");
        return;
      }

      if (!ShiftHeld)
        ShiftHeld = e.Key == Key.LeftShift || e.Key == Key.RightShift;
      // Gizmos hide while a modifier is held so clicks reach sub objects; KeyUpTopLevel shows them
      // again once both keys are up.
      if (CtrlHeld || ShiftHeld)
      {
        SetGizmoVisibility(false);
      }
      NumericKeyDown(sender, e);

    }

    public override void Render(Viewport viewport)
    {
      if (viewport == Global.ActiveViewport)
      {
        int startY = 5;
        int deltaY = 18;
        // The first string is empty, and startY gains deltaY before the call, so the help starts
        // at 23.
        Viewport.DrawStringsOnScreen(new string[]
        {
          "",
          "Left Click: Selection",
          "Toggle Selection: Hold Ctrl",
          "Add ToToggle Selection: Hold Shift",
          "Select All: Ctrl-A",
          "Select Invert: Ctrl-I",
          "",
          "Grow Selection: Wheel",
          "Face Ring: Dbl Clk Face",
          "Edge Ring: Dbl Clk Middle of Edge",
          "Edge Loop: Dbl Clk End of Edge",
          "",
          "Toggle SubD Display: ~",
          "Toggle Viewing: Space or MMB", "Quick Viewing: Hold Alt Key",
          "Right Click: Context Menu"
        },
        5,
        startY += deltaY,
        Global.PlatformSettings.TextColor);

        if (DraggingWithLMBDown && BoxSelection)
        {
          System.Drawing.Color headDotColor = Color.Red;
          // Box colour follows drag direction: red when dragging right (enclosing box), purple
          // when dragging left (crossing box).
          if (MouseDownPt.x > LastMouseDragPoint.x)
          {
            headDotColor = Color.Purple;
          }
          Viewport.DrawScreenSpaceLine(new IwVector2d(MouseDownPt.x, MouseDownPt.y), new IwVector2d(LastMouseDragPoint.x, MouseDownPt.y), headDotColor);
          Viewport.DrawScreenSpaceLine(new IwVector2d(LastMouseDragPoint.x, MouseDownPt.y), new IwVector2d(LastMouseDragPoint.x, LastMouseDragPoint.y), headDotColor);
          Viewport.DrawScreenSpaceLine(new IwVector2d(LastMouseDragPoint.x, LastMouseDragPoint.y), new IwVector2d(MouseDownPt.x, LastMouseDragPoint.y), headDotColor);
          Viewport.DrawScreenSpaceLine(new IwVector2d(MouseDownPt.x, LastMouseDragPoint.y), new IwVector2d(MouseDownPt.x, MouseDownPt.y), headDotColor);
        }

        //need to draw our overlays
        if (m_TemporaryLines.Size > 0)
        {
          //we need to build up the list of points
          IwTArray<IwVector3d> arrayProbePoints = new IwTArray<IwVector3d>();
          IwTArray<IwVector3d> arrayProbeVectors = new IwTArray<IwVector3d>();
          // The entries pair up as start and end points, so the array must hold an even count.
          for (int i = 0; i < m_TemporaryLines.Size; i += 2)
          {
            IwVector3d startPointLoc = GeomObject.PointInWorldSpace(m_TemporaryLines[i]);
            IwVector3d endPointLoc = GeomObject.PointInWorldSpace(m_TemporaryLines[i + 1]);
            arrayProbePoints.Add(startPointLoc);
            arrayProbeVectors.Add(endPointLoc);
          }


          Global.ActiveViewport.DrawScreenSpaceLines(arrayProbePoints, arrayProbeVectors, Global.PlatformSettings.EdgeThicknessPixels + 2, Global.PlatformSettings.HoverHighlightColor, true);


        }
      }
    }
    #endregion


    #region Functions

    /// <summary>
    /// Disconnects the selection callbacks.
    /// </summary>
    public virtual void DisconnectSelectionCallbacks()
    {
    }

    public override void AcceptAndPopCommandMode()
    {
      //First we need to remove the operations so we can return to the normal geom editing mode.
      //restore all of the original callbacks.
      DisconnectSelectionCallbacks();

      //are the things selected?  If so, clear the selection, else, clear geomObj to NOTHING.
      if (IsAnythingSelected())
      {
        ClearSelection();
        SetGizmoVisibility(false);
      }
      else
      {
        GeomObject.SelectionOff();
        //if another sub object was selected, then clear that out.
        GeomObject.ClearSubObjectsUnderCursor();
      }
      SetGizmoVisibility(false);
      GeomObject.SelectionOn(SelectAction.ClearSelectionListFirst);
      Global.CommandModeController.PopCommandMode(false, false);
      Global.RepaintAllViews();
    }
    public override void KeyUpTopLevel(object sender, KeyEventArgs e)
    {

      KeyEventArgs keArgs = e as KeyEventArgs;
      if (keArgs != null)
      {
        if (CtrlHeld)
        {
          if (keArgs.Key == Key.LeftCtrl || keArgs.Key == Key.RightCtrl)
            CtrlHeld = false;
        }
        if (ShiftHeld)
        {
          if (keArgs.Key == Key.LeftShift || keArgs.Key == Key.RightShift)
            ShiftHeld = false;
        }

        // Gizmos come back only after both modifiers are released, and only when something is
        // selected.
        if (!CtrlHeld && !ShiftHeld)
        {
          if (Executive.GetSelectionCount() > 0)
          {
            SetGizmoVisibility(true);
          }
          else
          {
            SetGizmoVisibility(false);
          }
        }
      }
    }

    public virtual void SetSelectionFilters()
    {
      CtrlHeld = NativeMethods.IsKeyDown(WindowsKey.ControlKey);
      ShiftHeld = NativeMethods.IsKeyDown(WindowsKey.ShiftKey);

      AddToSelectionOption = ShiftHeld;
      ToggleSelectionOption = CtrlHeld;

      AddGeometryOption = NativeMethods.IsKeyDown(WindowsKey.A) || AdditiveMode;
      // Ctrl and Shift together mean copy, which overlaps the toggle and add options set above.
      CopyGeometryOption = (CtrlHeld && ShiftHeld) || CopyMode;

      // Geometry add and copy work only for this exact type, not for subclasses.
      if (GetType() != typeof(VPGASubObjectSelectionCmdMode))
      {
        AddGeometryOption = false;
        CopyGeometryOption = false;
      }

      ConnectedSelectionOption = NativeMethods.IsKeyDown(WindowsKey.T) || ConnectedMode;

    }

    /// <summary>
    /// Callback that gets invoked when a mouse button is pressed.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="mData"></param>
    public override void MouseDownTopLevel(object sender, IwMouseData mData)
    {
      MouseIsDown = true;
      // The second press of a double click skips the gizmo hit test and filter refresh, so the
      // double-click state set by MouseDoubleClickTopLevel is kept.
      if (!MouseDoubleClicking)
      {
        MouseButtonHeldOnGizmo = false;
        //calculate hit on all gizmos - the click method will return true if something is hit
        Global.OpenContext.GizmoObjContainer.OnBegin(mData.X, mData.Y);

        //need to update our filters
        SetSelectionFilters();
      }


      //remember where the mouse was just clicked
      MouseDownPt = new IwVector2d(mData.X, mData.Y);

      //by default set the last mouse drag point to where the initial mouse down is
      LastMouseDragPoint = MouseDownPt;

      //we havent yet determined if the LMB down is part of a drag session
      DraggingWithLMBDown = false;
      //set this to false by default - wait until mouse Up or Mouse Move
      BoxSelection = false;

      int ix = mData.X;
      int iy = mData.Y;
      Global.ClearSelectionHits();

      // With Ctrl or Shift held, picking stays on the type already being edited, so extending a
      // selection cannot switch type.
      SubObjectType subobjType = SubObjectSelectionModeType;
      if (CtrlHeld || ShiftHeld)
      {
        subobjType = CurrentSubObjectType;
      }
      if (GeomObject.Pick(subobjType, ix, iy))
      {
        SelectionHit hit = Global.GetClosestSelectionHit();

        GeomObject.ClearSubObjectsUnderCursor();
        IIdentifiable hitEnt = hit.GetHitEntity();
        if (hitEnt != null)
        {
          GeomObject.SetSubObjectUnderCursor(hitEnt, hit);

          //automatically switch to the last selected subobject type
          if (hitEnt is IwPolyFace || hitEnt is IwFace || hitEnt is IwMeshFace)
          {
            CurrentSubObjectType = SubObjectType.SurfaceObject;
          }
          else if (hitEnt is IwPolyEdge || hitEnt is IwEdge || hitEnt is IwSketchEdge)
          {
            CurrentSubObjectType = SubObjectType.EdgeObject;
          }
          else if (hitEnt is IwPolyVertex || hitEnt is IwVertex || hitEnt is IwSketchVertex)
          {
            CurrentSubObjectType = SubObjectType.PointObject;
          }

          int ordinal = hitEnt.UniqueId;
          lastSelectedOrdinal = ordinal;
          if (ContinuousSelectionMode)
          {
            IwTArray<int> ordinals = GeomObject.GetSubObjectIdsUnderCursor();
            if (ordinals != null)
            {
              if (ToggleSelectionOption)
              {
                ToggleSelection(ordinals, false);
              }
              else
              {
                if (!AddToSelectionOption)
                {
                  ClearSelection();
                }
                AddToSelection(ordinals);
              }

              GeomObject.ClearSubObjectsUnderCursor();
            }
          }


          // A normal press stops here after a hit; only a double-click press carries on with
          // nothing further.
          if (!MouseDoubleClicking)
          {
            Global.RepaintAllViews();
            return;
          }
        }
      }
      else
      {
        if (GeomObject.HaveSubObjectsUnderCursor())
        {
          GeomObject.ClearSubObjectsUnderCursor();
          Global.RepaintAllViews();
        }
      }

    }

    /// <summary>
    /// Callbacks the that gets invoked when the mouse button is released.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="mData">The mouse data.</param>
    public override void MouseUpTopLevel(object sender, IwMouseData mData)
    {
      //right mouse button up means we popup a context menu 
      if (mData.RightButton)
      {
        GlobalFramework.UICallback.LoadSubObjectContextMenu(GeomObject, mData.X, mData.Y);
        MouseDoubleClicking = false;
        return;
      }

      LeftMouseIsDown = false;
      //turn off our mouse is down flag here
      MouseIsDown = false;

      //need to update our filters
      SetSelectionFilters();

      int ix = mData.X;
      int iy = mData.Y;

      if (BoxSelection && DraggingWithLMBDown && !ContinuousSelectionMode)
      {
        IwPseudoBox pseudoBox = GeomObject.CreateNodeSpacePseudoBox((int)MouseDownPt.x, (int)MouseDownPt.y, ix, iy);
        IwVector3d ptInt;
        IwVector3d viewVector;
        Global.ActiveViewport.CreateNodeSpaceRay(ix, iy, GeomObject, out ptInt, out viewVector);

        SetSelectionFilters();
        bool selectEntitiesEntirelyInsideBox = MustBeCompletelyInsideSelectionBox;

        // Dragging left to right forces whole-containment selection; dragging right to left keeps
        // the MustBeCompletelyInsideSelectionBox setting, so a crossing box can touch-select.
        if (MouseDownPt.x < LastMouseDragPoint.x)
        {
          selectEntitiesEntirelyInsideBox = true;
        }

        AddToSelection(pseudoBox, selectEntitiesEntirelyInsideBox, FrontFacingSelection, viewVector);

        if (GeomObject.HaveSubObjectsUnderCursor())
        {
          GeomObject.ClearSubObjectsUnderCursor();
        }

        //simulates a mouse move so we can repaint/re-highlight the correct object underneath the cursor
        MouseMove(sender, mData);
      }

      // During a double click the gizmo session and drag flags stay as they are;
      // MouseDoubleClicking is then reset so the next press starts normally.
      if (!MouseDoubleClicking)
      {
        Global.OpenContext.GizmoObjContainer.OnEnd();
        //reset gizmo click flag
        MouseButtonHeldOnGizmo = false;
        DraggingWithLMBDown = false;
        BoxSelection = false;
      }


      MouseDoubleClicking = false;


      // When geometry was added on press, the release only refreshes the display and does not
      // change the selection.
      if (AddedGeometryOnMouseDown)
      {
        AddedGeometryOnMouseDown = false;
        GeomObject.Invalidate(ValidationTypes.Display);
        Global.RepaintAllViews();
        return;
      }


      IwVector2d mousePt = new IwVector2d(ix, iy);

      // Releasing inside the fence radius counts as a click. A release after a drag past the fence
      // is left to the box or continuous-drag logic.
      if (mousePt.DistanceBetween(MouseDownPt) < MouseDownFenceDistance && mData.LeftButton)
      {
        if (GeomObject.HaveSubObjectsUnderCursor())
        {
          IwTArray<int> ordinals = GeomObject.GetSubObjectIdsUnderCursor();
          if (ordinals != null)
          {
            if (ToggleSelectionOption)
            {
              ToggleSelection(ordinals, false);
            }
            else
            {
              if (!AddToSelectionOption)
              {
                ClearSelection();
              }
              AddToSelection(ordinals);
            }
          }

        }
        else if (!AddToSelectionOption)
        {
          ClearSelection();
        }

      }

      GeomObject.Invalidate(ValidationTypes.Display);
      Global.RepaintAllViews();

    }



    /// <summary>
    /// Handles the mouse click.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="mData"></param>
    public override void MouseClickTopLevel(object sender, IwMouseData mData)
    {
      //do nothing, Clicks are already handled entirely by the MouseUp custom behavior.   
    }



    /// <summary>
    /// Called whenever the Mouse Moves
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="mData">The mouse data.</param>
    public override void MouseMoveTopLevel(object sender, IwMouseData mData)
    {
      //performance hack for when we want to interact with viewport commands, 
      //and are hit testing for a lot of stuff.   Basically Cross Section Mode/Mirror Mode
      if (Global.MouseMoveDisabled)
      {
        return;
      }

      int ix = mData.X;
      int iy = mData.Y;
      bool LeftMouseButtonPressed = mData.LeftButton;
      bool RightMouseButtonPressed = mData.RightButton;

      if (LeftMouseButtonPressed || RightMouseButtonPressed)
      {
        MouseIsDown = true;
      }
      else
      {
        MouseIsDown = false;
      }

      MouseMoveXY(ix, iy, LeftMouseButtonPressed);

      LeftMouseIsDown = LeftMouseButtonPressed;

      LastMousePoint = new IwVector2d(ix, iy);

    }

    public IwVector2d LastMousePoint;


    public void MouseMoveXY(int x, int y, bool leftButtonPressed)
    {
      m_TemporaryLines.ReSet();

      double relViewScale = 1;

      // The blend result replaces relViewScale before it is passed to the gizmo move; its value
      // comes from IwMath.ComputeBlend.
      relViewScale = 1.0 - IwMath.ComputeBlend(relViewScale, 2, 1.0, 1.0);

      SetSelectionFilters();

      // Gizmos get move events when no button is down, or while a gizmo is being dragged, so a box
      // drag does not drive a gizmo.
      if (!leftButtonPressed || Global.OpenContext.GizmoObjContainer.GizmoUnderCursor)
      {
        Global.OpenContext.GizmoObjContainer.OnMove(x, y, relViewScale);
      }

      bool gizmoSelected = IsAnyGizmoSelected();

      if (gizmoSelected)
      {
        if (GeomObject.HaveSubObjectsUnderCursor())
        {
          GeomObject.ClearSubObjectsUnderCursor();
        }
        Global.RepaintAllViews();
      }

      //only do the picking on subobjects if a gizmo ISNT near the cursor, otherwise things get confused.
      if (!gizmoSelected)
      {
        IwVector2d lastMouseDragPointNoChange = LastMouseDragPoint;
        IwVector2d mouseDragPoint = new IwVector2d(x, y);

        double distanceMoved = 0;

        //If the mouse button is being held down then determine if we are in some type of
        //drag session.
        if (leftButtonPressed)
        {
          SetGizmoVisibility(false);
          //the second we move away from our initial mouse down click location, set some flags so we are aware 
          //of a left mouse drag situation
          if (mouseDragPoint.DistanceBetween(MouseDownPt) > MouseDownFenceDistance && LeftMouseIsDown)
          {
            DraggingWithLMBDown = true;
            LastMouseDragPoint = mouseDragPoint;
            if (!ContinuousSelectionMode)
              BoxSelection = true;
          }
        }

        if (BoxSelection)
        {
          Global.RepaintAllViews();
        }
        else
        {
          Global.ClearSelectionHits();

          SubObjectType subobjType = SubObjectSelectionModeType;
          if (CtrlHeld || ShiftHeld)
          {
            subobjType = CurrentSubObjectType;
          }

          if (GeomObject.Pick(subobjType, x, y))
          {
            SelectionHit hit = Global.GetClosestSelectionHit();

            IIdentifiable hitEnt = hit.GetHitEntity();

            if (hitEnt != null)
            {
              GeomObject.SetSubObjectUnderCursor(hitEnt, hit);
            }

            //the AddGeometryOption typically occurs when the ShiftKey is being pressed -- which is used in
            //connection with the VPGAInteractiveEdgeCmdMode to add a new edge.  This is a bit of a way to support the
            //"continuous drag" mode where the behavior is to hit test normally unless the user starts dragging inside
            //the object -- where behavior then becomes VPGAInteractiveEdgeCmdMode for edge drawing tasks.
            if (hitEnt == null || !AddGeometryOption)
            {
              if (hitEnt != null)
              {
                if (DraggingWithLMBDown)
                {
                  int ordinal = hitEnt.UniqueId;
                  if (ContinuousSelectionMode)
                  {
                    //figure out what the topology type is
                    TopologyType tt = TopologyType.NoTopologyType;
                    if (hitEnt is IwPolyFace || hitEnt is IwMeshFace || hitEnt is IwFace)
                    {
                      tt = TopologyType.FaceEntities;
                    }
                    if (hitEnt is IwPolyEdge || hitEnt is IwEdge)
                    {
                      tt = TopologyType.EdgeEntities;
                    }
                    if (hitEnt is IwPolyVertex || hitEnt is IwMeshVertex || hitEnt is IwVertex)
                    {
                      tt = TopologyType.VertexEntities;
                    }


                    //if we are starting work on a selection of another type, then clear the sub object cursor
                    if (Executive.CurrentSelection != null && Executive.CurrentSelection.SelectionType != tt)
                    {
                      GeomObject.ClearSubObjectsUnderCursor();
                    }
                    else
                    //only select items that havent been previously selected in this pass, because
                    //this routine is called in mouse move and thus is applied many more times than we actually need
                    {
                      // Mouse move fires many times over one entity; lastSelectedOrdinal stops the
                      // same entity being toggled again and again.
                      if (ordinal != lastSelectedOrdinal)
                      {
                        if (ToggleSelectionOption)
                        {
                          //toggle ordinal
                          ToggleSelection(ordinal);
                        }
                        else
                        {
                          AddToSelection(ordinal);
                        }
                        lastSelectedOrdinal = ordinal;
                      }




                    }
                  }
                  // if the mouse moved beyond acceptable limits, fill up the time between those two points with probes, and select all the things in between
                  // if the mouse is being moved too quickly, pick gets unhappy
                  distanceMoved = mouseDragPoint.DistanceBetween(lastMouseDragPointNoChange);
                  // The probe spacing is in screen pixels; faces are larger targets, so they use a
                  // coarser step.
                  double minDistMoved = 5;
                  if (CurrentSubObjectType == SubObjectType.SurfaceObject)
                  {
                    minDistMoved = 20;
                  }
                  if (distanceMoved > minDistMoved && DraggingWithLMBDown)
                  {
                    // Example: moving 47 pixels at a 5-pixel step gives 9 probes. The step is
                    // delta/10, so the probes sit at 1/10 through 9/10 of the path, and the end
                    // point is left to the normal pick.
                    int selections = (int)(distanceMoved / minDistMoved);

                    //calculate the normal single step size in terms of the new x/y coordinates -- this is for interpolation
                    IwVector2d deltaXYStep = mouseDragPoint - lastMouseDragPointNoChange;
                    deltaXYStep = deltaXYStep / (selections + 1);

                    //loop through each step -- this will include the last drag point at step 0 and the mouse drag end point at the last step
                    IwTArray<int> interMediateOrdinals = new IwTArray<int>();
                    for (int i = 0; i < selections; i++)
                    {
                      IwVector2d interMediateMouseDragPoint = lastMouseDragPointNoChange + ((i + 1) * deltaXYStep);
                      int iix = (int)interMediateMouseDragPoint.x;
                      int iiy = (int)interMediateMouseDragPoint.y;
                      Global.ClearSelectionHits();
                      if (GeomObject.Pick(CurrentSubObjectType, iix, iiy))
                      {
                        hit = Global.GetClosestSelectionHit();
                        hitEnt = hit.GetHitEntity();
                        if (hitEnt != null && ContinuousSelectionMode)
                        {
                          ordinal = hitEnt.UniqueId;
                          if (ordinal != lastSelectedOrdinal)
                          {
                            interMediateOrdinals.Add(ordinal);
                            lastSelectedOrdinal = ordinal;
                          }
                        }
                      }
                    }
                    if (interMediateOrdinals.Size > 0)
                    {
                      if (ToggleSelectionOption)
                      {
                        //toggle ordinal
                        ToggleSelection(interMediateOrdinals);
                      }
                      else
                      {
                        AddToSelection(interMediateOrdinals);
                      }

                    }
                  }


                }
              }
            }

            GeomObject.Invalidate(ValidationTypes.Display);
            Global.RepaintAllViews();
          }
          else
          {
            if (GeomObject.HaveSubObjectsUnderCursor())
            {
              GeomObject.ClearSubObjectsUnderCursor();
            }
            Global.RepaintAllViews();
          }
        }
      }
      else
      {
        if (GeomObject.HaveSubObjectsUnderCursor())
        {
          GeomObject.ClearSubObjectsUnderCursor();
        }
        Global.RepaintAllViews();
      }

      //Need to call this to make sure the cursor is appropriate.
      if (GeomObject.HaveSubObjectsUnderCursor())
        GlobalFramework.UICallback.SetActiveViewportCursor(Cursors.Cross);
    }

    /// <summary>
    /// Mouses the double click top level.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="mData">The mouse data.</param>
    public override void MouseDoubleClickTopLevel(object sender, IwMouseData mData)
    {
      int ix = mData.X;
      int iy = mData.Y;

      //need to turn off the outline surface selection if it was on
      Global.OpenContext.GizmoObjContainer.GizmoUnderCursor = false;

      SetGizmoVisibility(false);
      MouseDoubleClicking = true;
    }

    #region Selections

    public void ExpandSelection()
    {
      IwTArray<int> topologyForSelectionGrow = new IwTArray<int>();

      // Grows by one ring of neighbours; CurrentSelection must not be null.
      foreach (IIdentifiable ib in Executive.CurrentSelection.GetTopologyForSelectionGrow(1, 0.0))
      {
        topologyForSelectionGrow.Add(ib.UniqueId);
      }

      AddToSelection(topologyForSelectionGrow);
    }

    public void ShrinkSelection()
    {
      IwTArray<int> topologyForSelectionShrink = new IwTArray<int>();

      // Shrink removes the border ring; it also needs a non-null selection.
      foreach (IIdentifiable ib in Executive.CurrentSelection.GetTopologyForSelectionShrink())
      {
        topologyForSelectionShrink.Add(ib.UniqueId);
      }

      RemoveFromSelection(topologyForSelectionShrink);
    }

    /// <summary>
    /// Adds the sub objects touched by the selection box to the selection.
    /// </summary>
    /// <param name="pseudoBox">The selection box in node space.</param>
    /// <param name="mustBeCompletelyInsideBox">if set to <c>true</c> only entities entirely inside the box are selected.</param>
    /// <param name="frontFacingOnly">if set to <c>true</c> faces pointing away from the viewer are skipped.</param>
    /// <param name="viewVector">The view vector.</param>
    public void AddToSelection(IwPseudoBox pseudoBox, bool mustBeCompletelyInsideBox, bool frontFacingOnly, IwVector3d viewVector)
    {
      //work out which kind of sub object the box selects
      if (SubObjectSelectionModeType == SubObjectType.PolySurface)
      {
        if (Executive.GetSelectionCount() > 0)
        {
          AbstractTopologySelection currentSelection = Executive.CurrentSelection;
          if (currentSelection is PolyFaceSelection || currentSelection is FaceSelection)
          {
            CurrentSubObjectType = SubObjectType.SurfaceObject;
          }
          else if (currentSelection is PolyEdgeSelection || currentSelection is EdgeSelection)
          {
            CurrentSubObjectType = SubObjectType.EdgeObject;
          }
          else if (currentSelection is PolyVertexSelection || currentSelection is VertexSelection)
          {
            CurrentSubObjectType = SubObjectType.PointObject;
          }
        }
        else
        {
          CurrentSubObjectType = SubObjectType.PointObject;
        }
      }
      else
      {
        CurrentSubObjectType = SubObjectSelectionModeType;
      }

      IwTArray<int> ordinals = new IwTArray<int>();
      AbstractTopologySelection ts = GetWorkingSelection();
      BrepExecutive brepExecutive = Executive as BrepExecutive;

      // Without Ctrl or Shift the box replaces the current selection instead of adding to it.
      if (!ToggleSelectionOption && !AddToSelectionOption)
      {
        ts.Clear();
      }

      // Only brep executives are box-tested; for any other executive the ordinal list stays empty
      // and the cleared or copied selection is sent as is.
      if (brepExecutive != null)
      {
        IwTArray<IwVertex> vertices = new IwTArray<IwVertex>();
        brepExecutive.Brep.GetVertices(vertices);

        if (ts.SelectionType == TopologyType.VertexEntities)
        {
          foreach (IwVertex vertex in vertices)
          {
            if (pseudoBox.ContainsPoint3d(vertex.Point, vertex.Tolerance))
            {
              ordinals.Add(vertex.UniqueId);
            }
          }
        }
        else
        {
          IwTArray<IwVector3d> tessellationPoints = new IwTArray<IwVector3d>();
          Dictionary<IwVertex, IwPseudoBoxClassificationFlags> vertexFlags = new Dictionary<IwVertex, IwPseudoBoxClassificationFlags>();
          foreach (IwVertex vertex in vertices)
          {
            vertexFlags.Add(vertex, pseudoBox.ClassifyPoint3d(vertex.Point, vertex.Tolerance));
          }

          if (ts.SelectionType == TopologyType.EdgeEntities)
          {
            IwTArray<IwEdge> edges = new IwTArray<IwEdge>();
            brepExecutive.Brep.GetEdges(edges);

            IwVector3d sphereCenter = default(IwVector3d);
            double sphereRadius = 0;
            IwVector3d closestPoint = default(IwVector3d);
            foreach (IwEdge edge in edges)
            {
              //skip edges whose bounding sphere is too far from the box
              IwExtent3d extent = default(IwExtent3d);
              edge.Curve.CalculateBoundingBox(edge.Interval, ref extent);
              extent.ComputeSphereBound(ref sphereCenter, ref sphereRadius);
              // Cheap reject test: if the box is farther from the sphere centre than its radius,
              // no point of the edge can touch the box, so tessellation is skipped.
              if (pseudoBox.DistanceToPoint(sphereCenter, ref closestPoint) > sphereRadius)
              {
                continue;
              }

              // The tessellation fills tessellationPoints, which is reused for every edge; the
              // checks below use only the points of the current edge.
              edge.Curve.Tessellate(edge.Interval, 0.0, 15.0, 100, null, tessellationPoints);
              IwPseudoBoxClassificationFlags startFlags = vertexFlags[edge.StartVertex];
              IwPseudoBoxClassificationFlags endFlags = vertexFlags[edge.EndVertex];
              bool selectEdge = false;
              if (mustBeCompletelyInsideBox)
              {
                // A zero flag set means the vertex is inside the box; both ends must be inside
                // before the interior points are tested.
                if (startFlags == 0 && endFlags == 0)
                {
                  selectEdge = true;
                  foreach (IwVector3d point in tessellationPoints)
                  {
                    if (pseudoBox.ClassifyPoint3d(point, brepExecutive.Brep.Tolerance) != 0)
                    {
                      selectEdge = false;
                      break;
                    }
                  }
                }
              }
              else if (startFlags == 0 || endFlags == 0)
              {
                selectEdge = true;
              }
              else
              {
                for (int i = 1; i < tessellationPoints.Size; i++)
                {
                  if (pseudoBox.IntersectsSegment(tessellationPoints[i - 1], tessellationPoints[i]))
                  {
                    selectEdge = true;
                    break;
                  }
                }
              }

              if (selectEdge)
              {
                ordinals.Add(edge.UniqueId);
              }
            }
          }
          else
          {
            IwTArray<IwVertex> faceVertices = new IwTArray<IwVertex>();
            IwTArray<IwEdge> faceEdges = new IwTArray<IwEdge>();
            IwTArray<IwFace> faces = new IwTArray<IwFace>();
            brepExecutive.Brep.GetFaces(faces);
            foreach (IwFace face in faces)
            {
              face.GetVertices(faceVertices);
              bool selectFace = false;
              if (mustBeCompletelyInsideBox)
              {
                // Any set bit on any vertex means that vertex is outside, so the face is kept only
                // if the OR of all flags stays zero.
                IwPseudoBoxClassificationFlags combinedFlags = 0;
                foreach (IwVertex vertex in faceVertices)
                {
                  combinedFlags |= vertexFlags[vertex];
                }
                selectFace = combinedFlags == 0;
              }
              else
              {
                // AND of the flags keeps only the sides that every vertex is outside of. If a bit
                // survives, the whole face lies beyond one side and cannot touch the box. Zero
                // means the face may cross the box, so its edges are tested.
                IwPseudoBoxClassificationFlags commonFlags = vertexFlags[faceVertices[0]];
                bool vertexInside = false;
                // The loop starts at 1 because vertex 0 seeds commonFlags; an inside vertex 0
                // therefore sets no early exit here, and the face is caught only by the edge test
                // below.
                for (int i = 1; i < faceVertices.Size; i++)
                {
                  IwPseudoBoxClassificationFlags flags = vertexFlags[faceVertices[i]];
                  if (flags == 0)
                  {
                    vertexInside = true;
                    break;
                  }
                  commonFlags &= flags;
                }

                if (vertexInside)
                {
                  selectFace = true;
                }
                else if (commonFlags == 0)
                {
                  face.GetEdges(faceEdges);
                  foreach (IwEdge edge in faceEdges)
                  {
                    // The edge test uses straight segments between end vertices, so curved edges
                    // are approximated by their chords.
                    if (pseudoBox.IntersectsSegment(edge.StartVertex.Point, edge.EndVertex.Point))
                    {
                      selectFace = true;
                      break;
                    }
                  }
                }
              }

              if (selectFace)
              {
                // A positive dot product means the face normal points along the view direction, so
                // the face looks away from the viewer and is skipped.
                if (frontFacingOnly && face.GetNormal().Dot(viewVector) > 0)
                {
                  continue;
                }
                ordinals.Add(face.UniqueId);
              }
            }
          }
        }
      }

      // Order tracking is dropped when toggling, or when a box fills an empty selection with
      // several items at once, because no single item was picked first.
      bool resetSelectionOrder = ToggleSelectionOption || (ts.GetSelectionCount() == 0 && ordinals.Size > 1);
      foreach (int ordinal in ordinals)
      {
        ts.Add(ordinal, null);
      }

      // A value of -1 marks both first and second picks as unknown.
      if (resetSelectionOrder && ts != null)
      {
        ts.FirstObjectSelected = -1;
        ts.SecondObjectSelected = -1;
      }

      SendSelection(ts);
    }

    #endregion
    /// <summary>
    /// Mouses the wheel top level.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="mData">The mouse data.</param>
    public override void MouseWheelTopLevel(object sender, IwMouseData mData)
    {
      LeftMouseIsDown = false;
      int ix = mData.X;
      int iy = mData.Y;

      int Delta = mData.Delta;


      if (Executive.CurrentSelection != null)
      {
        // Wheel up grows the selection, wheel down shrinks it, and a zero delta changes nothing.
        if (Delta > 0)
        {
          ExpandSelection();
        }
        else if (Delta < 0)
        {
          ShrinkSelection();
        }
        Invalidate(ValidationTypes.Display);
        Global.RepaintAllViews();
      }
    }

    public override void BeginMode()
    {
      ContinuousSelectionMode = false;
      LeftMouseIsDown = false;
      CreateGizmos();
      GlobalFramework.UICallback.SetPropertyGridObject(this);
    }

    public override string ToString()
    {
      // ToString has side effects for image planes: it shows their edges and resets the sub object
      // types.
      if (GeomObject is VPGAImagePlaneObject)
      {
        (GeomObject as VPGAImagePlaneObject).HideEdges = false;
        CurrentSubObjectType = SubObjectType.EdgeObject;
        SubObjectSelectionModeType = SubObjectType.PolySurface;
        return "Image Plane Editing";
      }
      if (GeomObject is VPGASubDObject)
      {
        return "SubD Editing";
      }
      if (GeomObject is VPGABrepObject)
      {
        return "CAD Brep Editing";
      }
      if (GeomObject is VPGASketchObject)
      {
        return "Sketch Editing";
      }
      if (GeomObject is VPGAMeshObject)
      {
        return "Mesh Editing";
      }
      return "Unknown Object Editing";
    }

    public override void EndMode(bool cancelCommand = false)
    {
      AbstractGeomObject geomObject = GeomObject;
      LeftMouseIsDown = false;
      if (IsAnythingSelected())
      {
        ClearSelection();
        SetGizmoVisibility(false);
      }
      else
      {
        geomObject.ClearSubObjectsUnderCursor();
        geomObject.SelectionOff();
      }

      VPGAImagePlaneObject imagePlane = GeomObject as VPGAImagePlaneObject;
      if (imagePlane != null)
      {
        imagePlane.HideEdges = true;
        imagePlane.HideVertices = true;
      }

      DeleteGizmos();
      geomObject.SelectionOn(SelectAction.ClearSelectionListFirst);

      //start the mesh with a fresh command stack
      VPGAMeshObject meshObject = geomObject as VPGAMeshObject;
      // The mesh command stack is disposed and replaced so undo history from this session does not
      // carry over.
      if (meshObject != null)
      {
        meshObject.meshExecutive.CommandStack.Dispose();
        meshObject.meshExecutive.CommandStack = new CommandStack(meshObject.meshExecutive);
      }

      GlobalFramework.UICallback.ClearContextMenu(false);
      Global.RepaintAllViews();
    }

    public override void PauseMode()
    {
      LeftMouseIsDown = false;
      SetGizmoVisibility(false);
      GlobalFramework.UICallback.ClearContextMenu(false);
      Global.RepaintAllViews();
    }

    public override void RestartMode()
    {
      LeftMouseIsDown = false;
      GlobalFramework.UICallback.SetEditingObject(GeomObject, false);
      GlobalFramework.UICallback.SetPropertyGridObject(this);
    }


    #endregion

  }
}
