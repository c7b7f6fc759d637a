/*
 * Collects curves drawn in the view into bSplineCurves, either as freehand strokes or as two-click
 * spans across reference geometry. Once more than two curves exist, it hands them to a
 * WrapAroundCmd together with the view ray and the pixel size. MouseDown picks a start point and
 * uses wrapAroundGeomFlag to choose between the on-mesh path and the plane-cut wrap-around path.
 * MouseMove appends picked points and rebuilds a preview currentCurve, and MouseUp turns the
 * stroke or the clicked pair into a finished curve and re-sends the whole set. Once the command
 * reports a surface, the mouse handlers return early; EndMode moves the built faces into the
 * editing object's control mesh.
 */
using System.ComponentModel;
using System.Drawing;
using Global = Teltazo.VPGATopLevelObjects.Global;
using Avalonia.Input;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using static Teltazo.SolidsSharp.Core.IwStatus;

namespace Teltazo.CommandModes
{
  /// <summary>
  /// The mouse handlers share three pieces of state: SelectedPoints holds the current stroke or
  /// click pair, currentCurve holds the preview, and bSplineCurves holds the finished curves that
  /// are sent.
  /// </summary>
  public class VPGAWrapAroundCmdMode : VPGAFaceGridCmdMode
  {
    /// <summary>
    /// Each new instance is shown in the property grid, and its PropertyChanged event is wired to
    /// OnCommandPropChange.
    /// </summary>
    public Teltazo.SubCommands.WrapAroundCmd autoFillCmd;
    private int numRows = 6, numCols = 8;
    private IwTArray<IwPolyFace> oldFaces = new IwTArray<IwPolyFace>();
    private int lastScreenX, lastScreenY;
    private IwMouseData lastMouseData = null;
    /// <summary>
    /// Sample count passed to both reference-geometry curve builders.
    /// </summary>
    private int lSampleNum = 50;
    private double drawnCurveTolerance = 0.00001;
    public double pixelSize;
    private IwVector3d viewVector, viewPoint;
    private int mouseDownX;
    private int mouseDownY;
    /// <summary>
    /// Fraction of the distance between two end points used as a tolerance. With ends 20 units
    /// apart, the tolerance is 2.
    /// </summary>
    public double dToleranceScale = 0.1;
    /// <summary>
    /// True selects the plane-cut wrap-around path for a two-click span and causes a finished
    /// freehand stroke to be dropped. False means the start point hit an object, so the span or
    /// stroke follows the reference mesh.
    /// </summary>
    private bool wrapAroundGeomFlag;


    public int NumRows
    {
      get
      {
        return this.numRows;
      }
      set
      {
        this.numRows = value;
      }
    }

    public int NumCols
    {
      get
      {
        return this.numCols;
      }
      set
      {
        this.numCols = value;
      }
    }

    public VPGAWrapAroundCmdMode()
    {
    }

    public override string ToString()
    {
      return "Wrap Around:";
    }

    /// <summary>
    /// Clears collected curves and points and starts on the wrap-around path.
    /// </summary>
    public override void BeginMode(CommandWithParameters workingCommand)
    {
      this.wrapAroundGeomFlag = true;
      this.surfaceCreated = false;
      this.bSplineCurves.ReSet();
      base.SelectedPoints.ReSet();
      this.autoFillCmd = new Teltazo.SubCommands.WrapAroundCmd(base.SubDExec);
      GlobalCore.UICallback.SetPropertyGridObject(autoFillCmd);
      // The brep persists across activations and is created only once, with a 1E-12 tolerance.
      if (this.brepToCreate == null)
      {
        this.brepToCreate = new IwPolyBrep(1E-12);
      }
      this.autoFillCmd.PropertyChanged += new PropertyChangedEventHandler(this.OnCommandPropChange);
      Global.RepaintAllViews();
    }

    /// <summary>
    /// Any edit in the property grid revalidates the command and makes the SubD object redraw with
    /// the new parameters.
    /// </summary>
    public override void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
    {
      this.autoFillCmd.UpdateCommandIfInvalid();
      this.SubDObject.Invalidate(ValidationTypes.None);
      Global.RepaintAllViews();
    }

    /// <summary>
    /// Reports one pending execution unless the SubD is empty.
    /// </summary>
    public override int GetCommandExecuteCount()
    {
      return this.EmptySubd() ? 0 : 1;
    }

    /// <summary>
    /// Nothing is sent until at least three curves exist. The mesh is still flagged modified and
    /// repainted on every call.
    /// </summary>
    public override IwStatus SendPointCollectionCommand()
    {
      if (this.bSplineCurves.Size > 2)
      {
        this.autoFillCmd.pixelSize = this.pixelSize;
        this.autoFillCmd.SetParams(this.bSplineCurves, this.viewPoint, this.viewVector);
        this.autoFillCmd.Send();
        // When the command creates solids, the used curves are disposed and a fresh command takes
        // over, so the next curves start a new operation. The handler moves from the old instance
        // to the new one.
        if (this.autoFillCmd.CreateSolids)
        {
          this.bSplineCurves.DisposeContents<IwBSplineCurve>();
          this.wrapAroundGeomFlag = true;
          // A new delegate built from the same target and method compares equal, so this call
          // removes the handler added earlier.
          this.autoFillCmd.PropertyChanged -= new PropertyChangedEventHandler(this.OnCommandPropChange);
          this.autoFillCmd = new Teltazo.SubCommands.WrapAroundCmd(base.SubDExec);
          GlobalCore.UICallback.SetPropertyGridObject(autoFillCmd);
          this.autoFillCmd.PropertyChanged += new PropertyChangedEventHandler(this.OnCommandPropChange);
        }
      }
      base.SubDExec.OnMeshModified(GeomOperationTypes.ControlAndSubD);
      this.SubDObject.Invalidate(ValidationTypes.None);
      // surfaceCreated is latched here: it is never cleared in this method, and once set, the
      // mouse handlers stop reacting.
      if (this.autoFillCmd.surfaceCreated)
        this.surfaceCreated = true;
      Global.RepaintAllViews();
      return IwStatus.IW_SUCCESS;
    }

    /// <summary>
    /// Faces built during the mode are moved out of the working brep into the current editing
    /// object's control mesh. The property grid is then handed back to the SubD object.
    /// </summary>
    public override void EndMode(bool cancelCommand = false)
    {
      base.EndMode(cancelCommand);
      this.currentCurve = null;
      this.alreadyClicked = false;
      this.oldFaces.ReSet();
      VPGASubDObject currentEditingObject = (VPGASubDObject)Global.CurrentEditingObject;
      IwTArray<IwPolyFace> targetArray = new IwTArray<IwPolyFace>();
      this.brepToCreate.GetPolyFaces(targetArray);
      this.brepToCreate.MoveFaces(targetArray, currentEditingObject.SubDExec.ControlMesh);
      GlobalCore.UICallback.SetPropertyGridObject(SubDObject);
      Global.RepaintAllViews();
    }

    /// <summary>
    /// Starts a two-click span. Setting alreadyClicked makes MouseMove rubber-band the second point
    /// instead of extending a stroke.
    /// </summary>
    public override void MouseClick(object sender, IwMouseData mData)
    {
      if (this.surfaceCreated)
        return;
      this.alreadyClicked = true;
      IwMouseData iwMouseData = mData;
      this.mouseDownX = iwMouseData.X;
      this.mouseDownY = iwMouseData.Y;
      this.MouseIsDown = true;
      IwProjectionPlaneType projectionPlane = IwProjectionPlaneType.ViewportPlane;
      this.FirstPoint = false;
      IwSelectionType selectionType = IwSelectionType.ExistingObjects;
      Global.ClearSelectionHits();
      if (this.SubDObject.ReferenceGeometry != null)
        selectionType = IwSelectionType.ReferenceGeometry;
      IwSelectedPoint pickedPoint = new Selection(iwMouseData.X, iwMouseData.Y, projectionPlane, selectionType, Global.ActiveViewport).PickAndSnap(this.SubDObject.SnappingParameters, this.SelectedPoints);
      this.SelectedPoints.Add(pickedPoint);
      // A miss switches to the plane-cut wrap-around path.
      if (pickedPoint.ObjectHit == null)
        this.wrapAroundGeomFlag = true;
    }

    public override void MouseUp(object sender, IwMouseData mData)
    {
      if (this.surfaceCreated)
        return;
      new IwTArray<IwBSplineCurve>();
      IwMouseData iwMouseData = mData;
      // The right button finishes the mode through Accept instead of adding a curve.
      if (iwMouseData.RightButton)
      {
        this.Accept();
      }
      else
      {
        IwVector3d origin;
        origin = new IwVector3d();
        IwVector3d direction;
        direction = new IwVector3d();
        // The ray under the cursor is stored so that SendPointCollectionCommand can pass the
        // viewing position and direction to the command.
        Global.ActiveViewport.CreateWorldSpaceRay64(iwMouseData.X, iwMouseData.Y, out origin, out direction);
        this.viewVector = direction;
        this.viewPoint = origin;
        int mouseX = iwMouseData.X;
        int mouseY = iwMouseData.Y;
        int lastScreenX = this.lastScreenX;
        int lastScreenY = this.lastScreenY;
        // Manhattan distance from the stored screen position. Under 5 pixels, the release is
        // ignored entirely.
        int deltaX = System.Math.Abs(mouseX - lastScreenX);
        int deltaY = System.Math.Abs(mouseY - lastScreenY);
        if (deltaX + deltaY < 5)
          return;
        int downDeltaX = System.Math.Abs(mouseX - this.mouseDownX);
        int downDeltaY = System.Math.Abs(mouseY - this.mouseDownY);
        // A release within 2 pixels of the press on both axes counts as a click rather than a
        // drag.
        if (downDeltaX < 2 && downDeltaY < 2)
        {
          // With both points of a span present, the curve is built now; otherwise the click only
          // records another point.
          if (this.SelectedPoints.Size == 2)
          {
            if (!this.wrapAroundGeomFlag)
            {
              // The tolerance scales with the span: points 10 units apart give 1 at the default
              // scale of 0.1.
              double tolerance = this.SelectedPoints[0].ClosestPointOnObject.DistanceBetween(this.SelectedPoints[1].ClosestPointOnObject) * this.dToleranceScale;
              IwBSplineCurve splineCurveOnReferenceMesh = IwDrawReferenceGeometryUtility.CreateSplineCurveOnReferenceMeshFromTwoPoints(this.SelectedPoints[0], this.SelectedPoints[1], this.SubDObject.SubDExec.ReferenceGeometry, tolerance, this.lSampleNum);
              if (splineCurveOnReferenceMesh != null)
                this.bSplineCurves.Add(splineCurveOnReferenceMesh);
            }
            else
            {
              IwTArray<IwBSplineCurve> planeCutCurves = new IwTArray<IwBSplineCurve>();
              IwTArray<bool> isGap = new IwTArray<bool>();
              // The result is accepted only on success, with at least one piece and exactly one
              // flag per piece.
              if (IwDrawReferenceGeometryUtility.CreatePlaneCutWrapAroundCurvesFromTwoSelectedPoints(this.SelectedPoints[0], this.SelectedPoints[1], this.SubDObject.SubDExec.ReferenceGeometry, this.lSampleNum, this.drawnCurveTolerance, this.SubDObject.SnappingParameters, planeCutCurves, isGap, 0.1) == IW_SUCCESS && planeCutCurves.Size > 0 && planeCutCurves.Size == isGap.Size)
              {
                int index = 0;
                // With several pieces, the one longest over its full natural interval is kept;
                // lengths 3, 7 and 5 select index 1.
                if (planeCutCurves.Size > 1)
                {
                  double maxLength = 0.0;
                  for (int i = 0; i < planeCutCurves.Size; i++)
                  {
                    planeCutCurves[i].Length(new IwExtent1d(planeCutCurves[i].NaturalInterval.Min, planeCutCurves[i].NaturalInterval.Max), 1E-12, out double length);
                    if (maxLength < length)
                    {
                      maxLength = length;
                      index = i;
                    }
                  }
                }
                if (planeCutCurves.Size > 0)
                {
                  // The chosen piece is added only when its flag is true. Otherwise an error is
                  // shown and no curve is added, though the send below still runs.
                  if (isGap[index])
                    this.bSplineCurves.Add(planeCutCurves[index]);
                  else
                    GlobalCore.UICallback.DisplayError("The gap is too big to create cross curve");
                }
              }
            }
            // Clears the span and returns to the on-mesh path before the full curve list is
            // re-sent.
            this.alreadyClicked = false;
            this.SelectedPoints.ReSet();
            this.wrapAroundGeomFlag = false;
            this.autoFillCmd.PublicUndoInternal(CommandStack.StackChangeType.MoveBack);
            this.SendPointCollectionCommand();
            this.currentCurve = null;
            Global.RepaintAllViews();
          }
          else
            this.MouseClick(sender, mData);
        }
        // Without a preview curve there is nothing to finish, so only the main window is
        // repainted.
        if (this.currentCurve == null)
        {
          GlobalCore.UICallback.RepaintMainWindow();
        }
        else
        {
          // On the wrap-around path the freehand stroke is discarded, but the existing curves are
          // still re-sent below.
          if (this.wrapAroundGeomFlag)
          {
            this.SelectedPoints.ReSet();
          }
          else
          {
            int size = this.SelectedPoints.Size;
            // Strokes of up to six points are taken as drawn; longer strokes are first checked for
            // gaps.
            if (size > 6)
            {
              IwTArray<IwVector3d> parameters1 = new IwTArray<IwVector3d>();
              parameters1.SetSize(size);
              for (int index = 0; index < this.SelectedPoints.Size; ++index)
                parameters1[index] = this.SelectedPoints[index].ClosestPointOnObject;
              // The tolerance is the first-to-last distance times dToleranceScale, and
              // GetFrontConnectedSelectedPoints uses it to split the points into groups.
              double tolerance = parameters1.FirstElement.DistanceBetween(parameters1.LastElement) * this.dToleranceScale;
              IwTGroups<IwSelectedPoint> targetGroup = new IwTGroups<IwSelectedPoint>();
              IwDrawReferenceGeometryUtility.GetFrontConnectedSelectedPoints(tolerance, this.SelectedPoints, targetGroup);
              // Any group count other than one means the stroke is broken, and no curve is added.
              if (targetGroup.Size != 1)
              {
                GlobalCore.UICallback.DisplayError("The gap is too big to create a curve");
              }
              else
              {
                int startIndex = targetGroup.StartIndex(0);
                // Equals EndIndex minus StartIndex, so a group from 0 to 10 holds 10 points. If
                // the group covers every point, the preview is kept unchanged.
                int groupSize = targetGroup.EndIndex(0) - 1 - startIndex + 1;
                if (parameters1.Size == groupSize)
                {
                  this.bSplineCurves.Add(this.currentCurve);
                }
                else
                {
                  IwTArray<IwVector3d> parameters2 = new IwTArray<IwVector3d>();
                  parameters2.SetSize(groupSize);
                  for (int index = 0; index < groupSize; ++index)
                    parameters2[index] = targetGroup[index].ClosestPointOnObject;
                  if (this.currentCurve != null)
                  {
                    this.currentCurve.Dispose();
                    this.currentCurve = null;
                  }
                  IwBSplineCurve targetCurve;
                  // The first argument is 4 + n/3 using integer division, so 12 points give 8.
                  IwBSplineCurve.CreateApproximatingCurve(4 + parameters2.Size / 3, default(IwCurveParameterizationType), 3, 3, parameters2, null, null, null, out targetCurve, false);
                  this.currentCurve = targetCurve;
                  this.bSplineCurves.Add(targetCurve);
                }
              }
            }
            else
              this.bSplineCurves.Add(this.currentCurve);
            this.SelectedPoints.ReSet();
          }
          // Steps the command back one undo entry, then re-sends every finished curve, the new one
          // included.
          this.autoFillCmd.PublicUndoInternal(CommandStack.StackChangeType.MoveBack);
          this.SendPointCollectionCommand();
          this.currentCurve = null;
          Global.RepaintAllViews();
        }
      }
    }

    /// <summary>
    /// Resets snap state and records the press position for MouseUp's click test.
    /// </summary>
    public override void MouseDown(object sender, IwMouseData mData)
    {
      if (this.surfaceCreated)
        return;
      IwMouseData iwMouseData = mData;
      this.ParallelSnapEdge = null;
      this.AngleSnapEdge = null;
      this.ParallelAndPerpendicular = false;
      this.AxisSnapped = false;
      IwProjectionPlaneType projectionPlane = IwProjectionPlaneType.ViewportPlane;
      this.mouseDownX = iwMouseData.X;
      this.mouseDownY = iwMouseData.Y;
      this.MouseIsDown = true;
      // Once a span holds two points, a press only records its position.
      if (this.SelectedPoints.Size >= 2)
        return;
      this.FirstPoint = false;
      IwSelectionType selectionType = IwSelectionType.ExistingObjects;
      Global.ClearSelectionHits();
      if (this.SubDObject.ReferenceGeometry != null)
        selectionType = IwSelectionType.ReferenceGeometry;
      IwSelectedPoint pickedPoint = new Selection(iwMouseData.X, iwMouseData.Y, projectionPlane, selectionType, Global.ActiveViewport).PickAndSnap(this.SubDObject.SnappingParameters, this.SelectedPoints);
      // A miss, or fewer than two finished curves, selects the wrap-around path. Only a hit with
      // two or more curves selects the on-mesh path.
      if (pickedPoint.ObjectHit == null || this.bSplineCurves.Size < 2)
        this.wrapAroundGeomFlag = true;
      else if (pickedPoint.ObjectHit != null)
        this.wrapAroundGeomFlag = false;
      Global.RepaintAllViews();
    }

    /// <summary>
    /// Ctrl toggles CreateFacesButton; Backspace drops the last curve and re-sends the rest.
    /// </summary>
    public override void KeyDown(object sender, Avalonia.Input.KeyEventArgs e)
    {
      if (Teltazo.VPGATopLevelObjects.NativeMethods.IsKeyDown(WindowsKey.ControlKey))
        this.CreateFacesButton = !this.CreateFacesButton;
      else if (Teltazo.VPGATopLevelObjects.NativeMethods.IsKeyDown(WindowsKey.Back))
      {
        this.currentCurve = null;
        if (this.bSplineCurves.Size > 0)
        {
          this.bSplineCurves.RemoveLast();
          this.autoFillCmd.PublicUndoInternal(CommandStack.StackChangeType.MoveBack);
          this.autoFillCmd.Send();
          // The value is copied from the command, so a re-send that yields no surface clears it
          // and re-enables the mouse handlers.
          this.surfaceCreated = this.autoFillCmd.surfaceCreated;
        }
        base.SubDExec.OnMeshModified(GeomOperationTypes.ControlAndSubD);
        this.SubDObject.Invalidate(ValidationTypes.None);
        GlobalCore.UICallback.RepaintMainWindow();
      }
    }

    public override void KeyUp(object sender, Avalonia.Input.KeyEventArgs e)
    {
    }

    /// <summary>
    /// Updates the preview as the cursor moves; in move mode it defers to
    /// ProcessMouseMoveInMoveMode.
    /// </summary>
    public override void MouseMove(object sender, IwMouseData mData)
    {
      if (this.surfaceCreated)
        return;
      IwMouseData iwMouseData = mData;
      IwSelectionType selectionType = IwSelectionType.ExistingObjects;
      if (this.SubDObject.ReferenceGeometry != null)
        selectionType = IwSelectionType.ReferenceGeometry;
      IwProjectionPlaneType projectionPlaneType = IwProjectionPlaneType.ViewportPlane;
      if (s_InMoveMode)
      {
        this.ProcessMouseMoveInMoveMode(iwMouseData);
      }
      else
      {
        Global.ClearSelectionHits();
        IwSelectedPoint pickedPoint = new Selection(iwMouseData.X, iwMouseData.Y, projectionPlaneType, selectionType, Global.ActiveViewport).PickAndSnap(this.SubDObject.SnappingParameters, this.SelectedPoints);
        // On the on-mesh path, a miss adds no point and skips the repaint.
        if (pickedPoint.ObjectHit == null && !this.wrapAroundGeomFlag)
        {
          this.ClearAlternateSelections(SubDObject);
        }
        else
        {
          // After a click, the last point is replaced by the cursor point, so the span stays at
          // two points and follows the cursor. pixelSize is measured at the first point.
          if (this.alreadyClicked)
          {
            if (this.SelectedPoints.Size > 1)
            {
              this.pixelSize = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(this.SelectedPoints[0].ClosestPointOnObject);
              this.SelectedPoints.RemoveLast();
            }
            this.SelectedPoints.Add(pickedPoint);
          }
          else if (iwMouseData.LeftButton)
          {
            if (this.SelectedPoints.Size == 0)
            {
              this.SelectedPoints.Add(pickedPoint);
            }
            else
            {
              // The second point is added at once unless FirstPoint is set. Later points are added
              // only when their screen Manhattan distance from the next-to-last point exceeds
              // minPixDist.
              if (this.SelectedPoints.Size == 1 && !this.FirstPoint)
                this.SelectedPoints.Add(pickedPoint);
              else if (this.SelectedPoints.Size > 1)
              {
                int pixelDistance = System.Math.Abs(pickedPoint.ScreenX - this.SelectedPoints.NextToLastElement.ScreenX) + System.Math.Abs(pickedPoint.ScreenY - this.SelectedPoints.NextToLastElement.ScreenY);
                if (this.SelectedPoints.Size > 2 && pixelDistance > minPixDist)
                  this.SelectedPoints.Add(pickedPoint);
                else if (this.SelectedPoints.Size <= 2 && pixelDistance > minPixDist)
                {
                  this.SelectedPoints.Add(pickedPoint);
                  this.DraggingMouse = true;
                }
              }
            }
          }
          if (this.SelectedPoints.Size > 1 && iwMouseData.LeftButton)
          {
            IwTArray<IwVector3d> parameters1 = new IwTArray<IwVector3d>();
            foreach (IwSelectedPoint selectedPoint in this.SelectedPoints)
            {
              // Consecutive points closer than 1e-6 are skipped so the curve builders receive
              // distinct points.
              if (parameters1.Size <= 0 || parameters1.LastElement.DistanceBetween(selectedPoint.ClosestPointOnObject) >= 1.0 / 1000000.0)
                parameters1.Add(selectedPoint.ClosestPointOnObject);
            }
            if (this.currentCurve != null)
            {
              this.currentCurve.Dispose();
              this.currentCurve = null;
            }
            if (parameters1.Size >= 2)
            {
              // More than six points get an approximating curve, three to six get an interpolating
              // curve, and two get a line segment. Fewer than two leave no preview.
              if (parameters1.Size > 6)
              {
                IwBSplineCurve targetCurve;
                IwBSplineCurve.CreateApproximatingCurve(4 + parameters1.Size / 3, default(IwCurveParameterizationType), 3, 3, parameters1, null, null, null, out targetCurve, false);
                this.currentCurve = targetCurve;
              }
              else if (parameters1.Size > 2)
              {
                IwBSplineCurve targetCurve;
                IwBSplineCurve.CreateInterpolatingCurve(default(IwCurveParameterizationType), 3, 3, parameters1, null, null, true, out targetCurve);
                this.currentCurve = targetCurve;
              }
              else
              {
                IwBSplineCurve targetCurve;
                IwBSplineCurve.CreateLineSegment(3, parameters1[0], parameters1[1], out targetCurve);
                this.currentCurve = targetCurve;
              }
            }
          }
          this.lastMouseData = iwMouseData;
          this.ClearAlternateSelections(SubDObject);
          Global.RepaintAllViews();
        }
      }
    }
  }
}
