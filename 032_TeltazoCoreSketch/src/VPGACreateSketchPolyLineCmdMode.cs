using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGATopLevelObjects;
using System.ComponentModel;

namespace Teltazo.CoreSketch
{
  /// <summary>
  /// Interactive mode that builds a polyline from clicked points, previewing it on a private
  /// temporary sketch executive and committing it to the real one.
  /// </summary>
  public class VPGACreateSketchPolyLineCmdMode : VPGACreateSketchBaseCmdMode
  {
    #region Members

    private CreateSketchPolyLineCmd createSketchPolyLineCommand;

    public override AbstractSketchingCmd CurrentCommand
    {
      get { return createSketchPolyLineCommand; }
      set
      {
        // A value of any other command type leaves the field null and attaches no handler.
        createSketchPolyLineCommand = value as CreateSketchPolyLineCmd;

        // Each assignment of a command subscribes again, so assigning the same command twice
        // delivers every change to OnCommandPropChange twice.
        if (createSketchPolyLineCommand != null)
          createSketchPolyLineCommand.PropertyChanged += OnCommandPropChange;
      }
    }
    #endregion

    #region Constructors
    public VPGACreateSketchPolyLineCmdMode()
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
      return $@"Create PolyLine:
    Left Click to draw a series of connected points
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
      //  Early exit out if we don't have points to fill.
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
      createSketchPolyLineCommand.VertexIDs = ids;
      createSketchPolyLineCommand.VertexPoints = lnpts;

      // The first preview sends the command; after that the same command is undone and redone so
      // the preview follows the mouse without piling up stack entries.
      if (tempSketchExec.CommandStack.Commands.Count == 0)
      {
        CurrentCommand.Send();
      }
      else
      {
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
    /// <param name="closingCurve"></param>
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

        // The points come from the last preview, so they are already in sketch-plane coordinates.
        pts = createSketchPolyLineCommand.VertexPoints;

        // When the polyline is left open, the trailing point is the rubber-band point under the
        // mouse, so it is dropped from both lists to keep them the same length.
        if (!closingCurve)
        {
          pts.RemoveLast();
          ids.RemoveLast();
        }

        // Create the Poly Line object in the tree
        AbstractSubObjectCommand createLineObject = new CreateSketchPolyLineCmd(SketchExec, ids, pts, createSketchPolyLineCommand.IntData, createSketchPolyLineCommand.DoubleData);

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

    public override void SendPermanentCommandIfNecessary()
    {
      bool closingCurve = false;

      if (m_selectedPoints.Size > 2)
      {
        IwVector3d lastpoint = m_selectedPoints.LastElement.point;

        // only need to check points from index 0 to size-1 because the only time this one could be the same is if 
        // we close the circle, this point is where the mouse is being held AND we would back up a point so the mouse isn't 
        // being held over a sketch vertex
        for (int i = 0; i < (m_selectedPoints.Size - 1); i++)
        {
          IwVector3d point = m_selectedPoints[i].point;

          // see if we are at the start of the curve
          if (point.DistanceBetween(lastpoint) < 1e-12)
          {
            closingCurve = true;
          }
        }
      }

      if (closingCurve)
      {
        //lets send the permanent command, indicating that we do have a closed curve, and then clear our arrays and re-repaint
        SendPermanentCommand(closingCurve);
        // Keeps only the first point, so the next polyline starts from it.
        m_selectedPoints.SetSize(1);
        Global.RepaintAllViews();
        MouseIsDown = false;
      }
      else
      {
        int index = m_selectedPoints.Size;
        // Duplicates the last point; the copy becomes the rubber-band point for the next segment.
        m_selectedPoints.Add(m_selectedPoints[index - 1]);
        Global.RepaintAllViews();
        MouseIsDown = false;
      }
    }

    #endregion

    #region Involve/Exit sketch Mode Functions

    public override void BeginMode(AbstractSubObjectCommand workingCommand)
    {
      //  as soon as the sketch mode starts set the default values for the CreateSketchPolyLineCommand data.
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

      // Placeholder with one id and one origin point; SendTemporaryCommand replaces both lists
      // before anything is drawn.
      if (CurrentCommand == null)
      {
        IwTArray<int> ids = new IwTArray<int>();
        ids.Add(-1);
        IwTArray<IwVector3d> pt = new IwTArray<IwVector3d>();
        pt.Add(new IwVector3d());
        CurrentCommand = new CreateSketchPolyLineCmd(tempSketchExec, ids, pt, intData, doubleData);
      }
      GlobalFramework.UICallback.SetPropertyGridObject(CurrentCommand);
    }

    public override void EndMode(bool cancelCommand = false)
    {
      // Ending normally commits the open polyline; canceling discards it.
      if (!cancelCommand)
        SendPermanentCommand(false);
      base.EndMode(cancelCommand);
    }
    #endregion
  }
}
