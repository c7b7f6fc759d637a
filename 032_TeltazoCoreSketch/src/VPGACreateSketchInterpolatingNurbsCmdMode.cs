using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGATopLevelObjects;
using System.ComponentModel;

namespace Teltazo.CoreSketch
{
  /// <summary>
  /// Interactive mode that builds an interpolating spline from clicked points, previewing it on a
  /// private temporary sketch executive and committing it to the real one.
  /// </summary>
  public class VPGACreateSketchInterpolatingNurbsCmdMode : VPGACreateSketchBaseCmdMode
  {
    #region Members

    private CreateSketchInterpolatingNurbsCmd createSketchInterpolatingNurbsCommand;

    public override AbstractSketchingCmd CurrentCommand
    {
      get { return createSketchInterpolatingNurbsCommand; }
      set
      {
        // A value of any other command type leaves the field null and attaches no handler.
        createSketchInterpolatingNurbsCommand = value as CreateSketchInterpolatingNurbsCmd;

        // Each assignment of a command subscribes again, so assigning the same command twice
        // delivers every change to OnCommandPropChange twice.
        if (createSketchInterpolatingNurbsCommand != null)
          createSketchInterpolatingNurbsCommand.PropertyChanged += OnCommandPropChange;
      }
    }
    #endregion

    #region Constructors
    public VPGACreateSketchInterpolatingNurbsCmdMode()
    {
      zeroSelectedPointsPrompt = "Create Lines:\nClick to draw first point";
      oneSelectedPointsPrompt = "Create Lines:\nClick to draw rest of the points";
      twoSelectedPointsPrompt = "Create Lines:\nClick to draw rest of the points";
      moreThanTwoSelectedPointsPrompt = "Create Lines:\nClick to draw rest of the points. Right click to end. ";
      intData = new IwTArray<int>();
      doubleData = new IwTArray<double>();
      // At least two picks are needed before a preview segment can be drawn.
      numPointsNeeded = 2;
    }
    #endregion

    #region Operations

    /// <summary>
    /// Process the command based on property change args
    /// </summary>
    /// <param name="sender">the command itself</param>
    /// <param name="propChangeArg">Information about the change</param>
    public void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
    {
      CurrentCommand.Update();
    }

    public override string ToString()
    {
      return $@"Create Interpolating Spline:
    Click to draw a series of points that define a curve
    Press Backspace to remove last vertex
    Right Click to end";
    }
    #endregion

    #region Selecting

    public override void SendCommand()
    {
      SendTemporaryCommand();
    }

    public override void SendTemporaryCommand()
    {
      // Early exit out if we don't have points to fill.
      if (m_selectedPoints.Size < 2) { return; }

      // Update curve 
      IwSelectedPoint previousPickData = m_selectedPoints.LastElement;

      if (previousPickData == null)
      {
        IwAssert.Fails();
        return;
      }

      IwSketchVertex sV = previousPickData.subObjectHit as IwSketchVertex;
      // If we get a sketch vertex, just need to get so SetFirstVertex or Set2ndVertex can take it cause they need something..
      if (sV != null)
      {
        previousPickData.subObjectHit = sV;
      }

      // Transform the only point into the plane
      IwAxis2Placement invPlane = SketchExec.Sketch.m_sketchPlane.Invert();
      // The returned point is discarded; the loop below transforms every point again, the last one
      // included.
      invPlane.TransformPoint(previousPickData.point);

      IwTArray<IwVector3d> lnpts = new IwTArray<IwVector3d>();
      IwTArray<int> ids = new IwTArray<int>();

      foreach (IwSelectedPoint point in m_selectedPoints)
      {
        // Points are stored in sketch-plane coordinates, so a pick on a plane placed at x = 10
        // becomes x = 0 in the command.
        lnpts.Add(invPlane.TransformPoint(point.point));

        IwSketchVertex pt = point.subObjectHit as IwSketchVertex;
        if (pt != null)
        {
          ids.Add(pt.UniqueId);
        }
        else
        {
          // -1 marks a point that was not picked on an existing sketch vertex.
          ids.Add(-1);
        }
      }

      createSketchInterpolatingNurbsCommand.VertexIDs = ids;
      createSketchInterpolatingNurbsCommand.VertexPoints = lnpts;

      // The first preview sends the command; after that the same command is undone and redone so
      // the preview is rebuilt from the current points without piling up stack entries.
      if (tempSketchExec.CommandStack.Commands.Count == 0)
      {
        CurrentCommand.Send();
      }
      else
      {
        // The undo is a major change and the redo a minor one.
        tempSketchExec.Undo(CommandStack.StackChangeType.kMajorChange);
        tempSketchExec.Redo(CommandStack.StackChangeType.kMinorChange);
        tempSketchExec.Sketch.UpdateCurves(false);
        tempSketchExec.OnMeshModified(GeomOperationTypes.kAllGeomOperations);
      }
    }

    /// <summary>
    /// Sending the permanent command should finalize the line that is in progress and allow us to start a new one
    /// If we are closing a curve, the final can be kept and the mode is ready to end.
    /// </summary>
    public override void SendPermanentCommand(bool closingCurve)
    {
      // Early exit if we don't have points to fill.
      if (m_selectedPoints.Size > 1)
      {
        IwTArray<IwSketchVertex> vSels = new IwTArray<IwSketchVertex>();
        IwTArray<int> ids = new IwTArray<int>();
        IwTArray<IwVector3d> pts = new IwTArray<IwVector3d>();
        foreach (IwSelectedPoint point in m_selectedPoints)
        {
          IwSketchVertex pt = point.subObjectHit as IwSketchVertex;

          vSels.Add(pt);

          int id = -1;
          if (pt != null)
          {
            id = pt.UniqueId;
          }
          ids.Add(id);
        }

        // The points come from the last preview, not from m_selectedPoints, so they are already in
        // plane coordinates.
        pts = createSketchInterpolatingNurbsCommand.VertexPoints;

        // When the curve is left open, the trailing point is the rubber-band point under the
        // mouse, so it is dropped from both lists to keep them the same length.
        if (!closingCurve)
        {
          pts.RemoveLast();
          ids.RemoveLast();
        }

        // Create the Interpolating Spline object in the tree
        AbstractSubObjectCommand createLineObject = new CreateSketchInterpolatingNurbsCmd(SketchExec, ids, pts, createSketchInterpolatingNurbsCommand.IntData, createSketchInterpolatingNurbsCommand.DoubleData);

        // place in the command stack, making undoable.
        createLineObject.Send();

        // need a new construction curve to operate on since we did send the command
        IwSketch construct = new IwSketch();
        construct.m_sketchPlane = SketchExec.Sketch.m_sketchPlane;

        // update the tree 
        SketchExec.Invalidate(ValidationTypes.kAllValidations);
        SketchObject.Invalidate(ValidationTypes.kAllValidations);
      }
    }

    /// <summary>
    /// A click either closes the curve or freezes the current point and starts a new rubber-band
    /// point.
    /// </summary>
    public override void SendPermanentCommandIfNecessary()
    {
      bool closingCurve = false;

      // At least three points are needed, so the first click and its duplicate alone never count
      // as closed.
      if (m_selectedPoints.Size > 2)
      {
        IwVector3d firstPoint = m_selectedPoints.FirstElement.point;
        IwVector3d lastPoint = m_selectedPoints.LastElement.point;

        // Only a return to the very first point closes the spline, and within 1e-12, which in
        // practice means the pick snapped onto that point.
        if (firstPoint.DistanceBetween(lastPoint) < 1e-12)
        {
          closingCurve = true;
        }
      }

      if (closingCurve)
      {
        SendPermanentCommand(closingCurve);
        // Keeps the first point, so after closing the next rubber band starts from the start of
        // the closed curve.
        m_selectedPoints.SetSize(1);
        Global.RepaintAllViews();
        MouseIsDown = false;
      }
      else
      {
        int index = m_selectedPoints.Size;
        // Duplicates the last point; the copy is the one the mouse moves for the next preview
        // segment.
        m_selectedPoints.Add(m_selectedPoints[index - 1]);
        Global.RepaintAllViews();
        MouseIsDown = false;
      }
    }

    #endregion

    #region Involve/Exit sketch Mode Functions

    public override void BeginMode(AbstractSubObjectCommand workingCommand)
    {
      // as soon as the sketch mode starts set the default values for the CreateSketchInterpolatingNurbsCommand data.
      if (SketchExec != null)
      {
        IwSketch tempSketch = new IwSketch();
        tempSketch.m_sketchPlane = SketchExec.Sketch.m_sketchPlane;
        // Previews are drawn on a separate sketch on the same plane, keeping them out of the real
        // sketch's history.
        tempSketchExec = new SketchExecutive(this, tempSketch);
      }
      intData.ReSet();
      doubleData.ReSet();

      // These two values are the defaults every spline from this mode gets, as the comments beside
      // them state.
      intData.Add(3);      //  3D spline
      intData.Add(0);      // no combines or marks

      // Placeholder with one id and one origin point; SendTemporaryCommand replaces both lists
      // before anything is drawn.
      if (CurrentCommand == null)
      {
        IwTArray<int> ids = new IwTArray<int>();
        ids.Add(-1);
        IwTArray<IwVector3d> pt = new IwTArray<IwVector3d>();
        pt.Add(new IwVector3d());
        CurrentCommand = new CreateSketchInterpolatingNurbsCmd(tempSketchExec, ids, pt, intData, doubleData);
      }
      GlobalFramework.UICallback.SetPropertyGridObject(CurrentCommand);
    }

    public override void EndMode(bool cancelCommand = false)
    {
      // Ending normally commits the open curve; canceling discards it.
      if (!cancelCommand)
        SendPermanentCommand(false);
      base.EndMode(cancelCommand);
    }
    #endregion
  }
}
