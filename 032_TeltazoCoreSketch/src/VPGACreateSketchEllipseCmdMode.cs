using System;
using System.ComponentModel;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.CoreSketch
{
  /// <summary>
  /// Interactive mode that builds an ellipse from three picks: center, primary radius point and
  /// secondary radius point. The radii can also be edited through the property grid.
  /// </summary>
  public class VPGACreateSketchEllipseCmdMode : VPGACreateSketchBaseCmdMode
  {
    #region Members

    private CreateSketchEllipseCmd createSketchEllipseCommand;
    // True once an ellipse has been committed from the current center.
    private bool m_ellipseSent;

    /// <summary>
    /// Assigning a command subscribes again, so assigning it twice doubles the change
    /// notifications.
    /// </summary>
    public override AbstractSketchingCmd CurrentCommand
    {
      get { return createSketchEllipseCommand; }
      set
      {
        createSketchEllipseCommand = value as CreateSketchEllipseCmd;

        if (createSketchEllipseCommand != null)
          createSketchEllipseCommand.PropertyChanged += OnCommandPropChange;
      }
    }

    /// <summary>
    /// Calls into the Create Sketch Ellipse Command to get the Primary Radius of the Ellipse
    /// </summary>
    public Distance PrimaryRadius
    {
      // Throws if accessed before BeginMode has created a command.
      get { return createSketchEllipseCommand.PrimaryRadius; }
      set { createSketchEllipseCommand.PrimaryRadius = value; }
    }

    /// <summary>
    /// Calls into the Create Sketch Ellipse Command to get the Secondary Radius of the Ellipse
    /// </summary>
    public Distance SecondaryRadius
    {
      get { return createSketchEllipseCommand.SecondaryRadius; }
      set { createSketchEllipseCommand.SecondaryRadius = value; }
    }
    #endregion

    #region Constructors

    public VPGACreateSketchEllipseCmdMode()
    {
      zeroSelectedPointsPrompt = "Create Ellipse:\nClick Center Point of Ellipse";
      oneSelectedPointsPrompt = "Create Ellipse:\nClick First Radius of Ellipse";
      twoSelectedPointsPrompt = "Create Ellipse:\nClick Second Radius of Ellipse";
      intData = new IwTArray<int>();
      doubleData = new IwTArray<double>();
      // Center, primary and secondary points are all required.
      numPointsNeeded = 3;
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
      // ignore this property change if we turned it off. this happens when we need to set values in the command all together	
      if (PropertyChangeNotificationTurnedOff == true) { return; }

      // Property edits arriving before BeginMode are ignored.
      if (CurrentCommand == null) { return; }

      // In this case, we've already undone the operation, so we need to have all three for the point
      if (SelectedPoints.Size == 1)
      {
        // After a commit only the center remains, so the two radius points are rebuilt as copies
        // of it; index 1 exists by the time the second Add reads it.
        m_selectedPoints.Add(new IwSelectedPoint(m_selectedPoints[0]));
        m_selectedPoints.Add(new IwSelectedPoint(m_selectedPoints[1]));
      }

      // adjust one of the properties and update the command based on the value that we got from the property.
      if (propChangeArg.PropertyName == "PrimaryRadius")
        AdjustPrimaryRadius();
      else if (propChangeArg.PropertyName == "SecondaryRadius")
        AdjustSecondaryRadius();

      // Runs after the adjust call, which may already have committed the ellipse and trimmed the
      // points.
      CurrentCommand.Update();
    }


    /// <summary>
    /// This is the code that gets the distance specified by the user for a Sketch Ellipse's Primary radius and sets the point
    /// query in the UI
    /// </summary>
    public void AdjustPrimaryRadius()
    {
      IwVector3d centerPoint = createSketchEllipseCommand.CenterPoint;
      // Keeps the current direction of the primary axis and changes only its length.
      IwVector3d primRadiusPoint = createSketchEllipseCommand.PrimaryRadiusPoint - centerPoint;
      // A zero-length direction is left as it is, so the point falls back onto the center instead
      // of dividing by zero.
      if (primRadiusPoint.Length() > 1e-12)
      {
        primRadiusPoint.Unitize();
      }
      // For example, center (0,0) with the old point at (3,4) and a new radius of 10 gives (6,8).
      IwVector3d primRadiusQueryPoint = centerPoint + (PrimaryRadius.DistanceInUnits * primRadiusPoint);
      createSketchEllipseCommand.PrimaryRadiusPoint = primRadiusQueryPoint;
      (CurrentCommand as CreateSketchEllipseCmd).Update();
      // Removes the ellipse already committed from this center, if any, before
      // SendPermanentCommandIfNecessary commits or advances the picks.
      if (m_ellipseSent)
        SketchExec.Undo(CommandStack.StackChangeType.kMajorChange);
      SendPermanentCommandIfNecessary();
    }

    /// <summary>
    /// This is the code that gets the distance specified by the user for the Sketch Ellipse's Secondary radius and sets the point
    /// query in the UI
    /// </summary>
    public void AdjustSecondaryRadius()
    {
      IwVector3d centerPoint = createSketchEllipseCommand.CenterPoint;
      IwVector3d primRadiusPoint = createSketchEllipseCommand.PrimaryRadiusPoint;
      IwVector3d secRadiusPoint = createSketchEllipseCommand.SecondaryRadiusPoint;

      // The new X-Axis is determined by the vector made from the Center Point to the Primary Radius Point.
      IwVector3d newXAxis = primRadiusPoint - centerPoint;
      if (newXAxis.Length() > 1e-12)
      {
        newXAxis.Unitize();
      }

      // Translate the Secondary Radius Point (which is considered the Y-Axis before the rotation) to the
      // new X-Axis by taking the dot product of the new X-Axis and the secondary radius point.
      IwVector3d xCompOfSecRadPoint = newXAxis.Dot(secRadiusPoint - centerPoint) * newXAxis;
      // Gram-Schmidt step: removing the part along the new X axis leaves a direction perpendicular
      // to the primary axis. With the X axis along (1,0) and the secondary point at (2,3), the Y
      // direction is (0,1).
      IwVector3d newYAxis = secRadiusPoint - xCompOfSecRadPoint - centerPoint;
      if (newYAxis.Length() > 1e-12)
      {
        newYAxis.Unitize();
      }
      // The secondary radius is always measured perpendicular to the primary axis, whatever
      // direction the user dragged.
      IwVector3d secRadiusQueryPoint = centerPoint + (SecondaryRadius.DistanceInUnits * newYAxis);
      createSketchEllipseCommand.SecondaryRadiusPoint = secRadiusQueryPoint;
      (CurrentCommand as CreateSketchEllipseCmd).Update();
      if (m_ellipseSent)
        SketchExec.Undo(CommandStack.StackChangeType.kMajorChange);
      SendPermanentCommandIfNecessary();
    }

    public override string ToString()
    {
      return $@"Create Ellipse:
    Click to place center, first radius point, and second radius point
    Press Backspace to remove last vertex
    Right Click to end";
    }
    #endregion

    #region Selecting

    public override void SendCommand()
    {
      SendTemporaryCommand();
    }

    /// <summary>
    /// Here, we need to take the points, update the pick data and instruct
    /// the command to update the polyline, then we need to undo/redo the command to make the graph show changes
    /// as a result of moving the mouse.
    /// The second part of the process, repainting the screen to show the current curve.
    /// </summary>
    public override void SendTemporaryCommand()
    {
      // The preview waits for all three picks, which are the dragged duplicates added in
      // SendPermanentCommandIfNecessary.
      if (m_selectedPoints.Size < numPointsNeeded) { return; }

      IwSelectedPoint centerPickData = m_selectedPoints[0];
      IwSelectedPoint primaryPickData = m_selectedPoints[1];
      IwSelectedPoint secondaryPickData = m_selectedPoints[2];

      if ((primaryPickData == null) || (centerPickData == null))
      {
        IwAssert.Fails();
        return;
      }

      int dx = Math.Abs(m_selectedPoints[0].screenX - m_selectedPoints[1].screenX);
      int dy = Math.Abs(m_selectedPoints[0].screenY - m_selectedPoints[1].screenY);

      // These points are the same on the screen.
      if (dx + dy < 5)
        return;

      IwSketchVertex centerVertex = centerPickData.subObjectHit as IwSketchVertex;
      IwSketchVertex primaryVertex = primaryPickData.subObjectHit as IwSketchVertex;
      IwSketchVertex secondaryVertex = secondaryPickData.subObjectHit as IwSketchVertex;

      // If we get a sketch vertex, just need to get set the ec subected point subObjectHit so that we can get the ID off of it
      if (centerVertex != null)
      {
        m_selectedPoints[0].subObjectHit = centerVertex;
        m_selectedPoints[1].subObjectHit = primaryVertex;
        m_selectedPoints[2].subObjectHit = secondaryVertex;
      }
      // In case the Construction Curve possesses an Int and Double data, we will retrieve the data and send it into the temporary creation so it will
      // give a preview of the data that we set. This helps so if you created a marked line or a marked and combined line, you can see it being
      // created as you are sketching. Clicking the command button in the UI by default clears the construction curve out of the Sketch Executive.
      // We only want to get the LongData and DoubleData of the construction curve when we need to create another command.
      if (SketchExec.Sketch.GetConstructionCurve() != null)
      {
        intData = SketchExec.Sketch.GetConstructionCurve().LongData;
        doubleData = SketchExec.Sketch.GetConstructionCurve().DoubleData;
      }

      // Transform the points into the plane
      IwAxis2Placement invPlane = SketchExec.Sketch.m_sketchPlane.Invert();
      IwVector3d centerPoint = invPlane.TransformPoint(centerPickData.point);
      IwVector3d primaryRadiusPoint = invPlane.TransformPoint(primaryPickData.point);
      IwVector3d secondaryRadiusPoint = invPlane.TransformPoint(secondaryPickData.point);

      // Every id is reset first, so a vertex snapped earlier in the drag does not stick once the
      // mouse moves off it.
      createSketchEllipseCommand.CenterVertexID = -1;
      createSketchEllipseCommand.PrimaryRadiusVertexID = -1;
      createSketchEllipseCommand.SecondaryRadiusVertexID = -1;
      // The only time id would be set to anything other -1 is if we actually got a Sketch Vertex
      if (centerVertex != null)
      {
        createSketchEllipseCommand.CenterVertexID = centerVertex.UniqueId;
      }
      if (primaryVertex != null)
      {
        createSketchEllipseCommand.PrimaryRadiusVertexID = primaryVertex.UniqueId;
      }
      if (secondaryVertex != null)
      {
        createSketchEllipseCommand.SecondaryRadiusVertexID = secondaryVertex.UniqueId;
      }

      createSketchEllipseCommand.CenterPoint = centerPoint;
      createSketchEllipseCommand.PrimaryRadiusPoint = primaryRadiusPoint;
      createSketchEllipseCommand.SecondaryRadiusPoint = secondaryRadiusPoint;

      // The radius setters raise PropertyChanged; suppressing it stops OnCommandPropChange from
      // treating these computed values as user edits and recursing into the adjust methods.
      PropertyChangeNotificationTurnedOff = true;
      try
      {
        Distance primRad = new Distance(centerPoint.DistanceBetween(primaryRadiusPoint));
        IwVector3d uintXAxis = primaryRadiusPoint - centerPoint;
        if (uintXAxis.Length() > 1e-12)
        {
          uintXAxis.Unitize();
        }
        IwVector3d xCompOfSecRadPoint = uintXAxis.Dot(secondaryRadiusPoint - centerPoint) * uintXAxis;
        // The secondary radius is the perpendicular distance of the secondary point from the
        // primary axis. Center (0,0), primary (4,0) and secondary (1,3) give radii 4 and 3.
        Distance secRad = new Distance(secondaryRadiusPoint.DistanceBetween(centerPoint + xCompOfSecRadPoint));
        PrimaryRadius = primRad;
        SecondaryRadius = secRad;
      }
      finally
      {
        // The finally block turns notification back on even if computing the radii throws.
        PropertyChangeNotificationTurnedOff = false;
      }

      // The first preview sends the command; after that it is undone and redone so the preview
      // refreshes in place.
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

    #endregion

    /// <summary>
    /// Sending the permanent command should finalize the line that is in progress and allow us to start a new one
    /// If we are closing a curve, the final can be kept and the mode is ready to end.
    /// </summary>
    public override void SendPermanentCommandIfNecessary()
    {
      // With three points the ellipse is committed on the real executive, and the picks are cut
      // back to the center.
      if (m_selectedPoints.Size == 3)
      {
        IwSketchVertex centerVertex = m_selectedPoints[0].subObjectHit as IwSketchVertex;
        IwSketchVertex primaryVertex = m_selectedPoints[1].subObjectHit as IwSketchVertex;
        IwSketchVertex secondaryVertex = m_selectedPoints[2].subObjectHit as IwSketchVertex;
        int centerVertexId = -1;
        int primaryVertexId = -1;
        int secondaryVertexId = -1;

        if (centerVertex != null)
        {
          centerVertexId = centerVertex.UniqueId;
        }
        if (primaryVertex != null)
        {
          primaryVertexId = primaryVertex.UniqueId;
        }
        if (secondaryVertex != null)
        {
          secondaryVertexId = secondaryVertex.UniqueId;
        }
        AbstractSubObjectCommand createSketchEllipseObject = new CreateSketchEllipseCmd(SketchExec, centerVertexId, primaryVertexId, secondaryVertexId, createSketchEllipseCommand.CenterPoint,
          createSketchEllipseCommand.PrimaryRadiusPoint, createSketchEllipseCommand.SecondaryRadiusPoint);

        // place in the command stack, making undoable.
        createSketchEllipseObject.Send();
        m_ellipseSent = true;

        // update the tree 
        SketchExec.Invalidate(ValidationTypes.kAllValidations);
        SketchObject.Invalidate(ValidationTypes.kAllValidations);
        m_selectedPoints.SetSize(1);
      }
      else if (m_selectedPoints.Size == 2)
      {
        // The second click freezes the primary point and adds a copy for the secondary point to
        // follow the mouse.
        m_selectedPoints.Add(new IwSelectedPoint(m_selectedPoints[1]));
      }
      else if (m_selectedPoints.Size == 1)
      {
        // The first click adds a copy of the center that the mouse drags as the primary point.
        m_ellipseSent = false;
        m_selectedPoints.Add(new IwSelectedPoint(m_selectedPoints[0]));
      }
      Global.RepaintAllViews();
      MouseIsDown = false;
    }

    #region Involve/Exit sketch Mode Functions

    public override void BeginMode(AbstractSubObjectCommand workingCommand)
    {
      // as soon as the sketch mode starts set the default values for the CreateSketchEllipse data.
      m_ellipseSent = false;
      if (SketchExec != null)
      {
        IwSketch tempSketch = new IwSketch();
        tempSketch.m_sketchPlane = SketchExec.Sketch.m_sketchPlane;
        // Previews are drawn on a separate sketch on the same plane, keeping them out of the real
        // sketch's history.
        tempSketchExec = new SketchExecutive(this, tempSketch);
      }

      if (CurrentCommand == null)
        CurrentCommand = new CreateSketchEllipseCmd(tempSketchExec, -1, -1, -1, new IwVector3d(), new IwVector3d(), new IwVector3d());
      GlobalFramework.UICallback.SetPropertyGridObject(CurrentCommand);
    }

    #endregion
  }
}
