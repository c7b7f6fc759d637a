/*
 * Lets the user set a vertical offset between two sketch vertices: one click for each vertex, then
 * one to place the constraint. MouseMove keeps the last SelectedPoints entry set to the vertex
 * pick under the cursor, and each accepted click re-adds that entry, so the list size picks the
 * branch in MouseUp. SendCommand measures the y distance from the stored vertex ids and sends the
 * same command object each time, resetting only its ids afterwards.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Teltazo.VPGAGraphManager;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGATopLevelObjects;
using Topology = Teltazo.SolidsSharp.Topology;

namespace Teltazo.CoreSketch {
  public class VPGACreateSketchVerticalOffsetConstraintCmdMode : 
    VPGACreateSketchConstraintCmdMode {
    private CreateSketchVerticalOffsetConstraintCmd
      createSketchVerticalOffsetConstraintCmd;
    /// <summary>
    /// Assigning a command of another type leaves the field null; each non-null assignment
    /// subscribes OnCommandPropChange once more.
    /// </summary>
    public new AbstractSketchingCmd CurrentCommand {
      get { return createSketchVerticalOffsetConstraintCmd; }
      set {
        createSketchVerticalOffsetConstraintCmd =
          (value as CreateSketchVerticalOffsetConstraintCmd);
        if (null != createSketchVerticalOffsetConstraintCmd) {
          createSketchVerticalOffsetConstraintCmd.PropertyChanged +=
            new PropertyChangedEventHandler(OnCommandPropChange);
        }
      }
    }
    public Distance Dist {
      get { return createSketchVerticalOffsetConstraintCmd.Dist; }
      set { createSketchVerticalOffsetConstraintCmd.Dist = value; }
    }
    public int Vertex_ID0 {
      get { return createSketchVerticalOffsetConstraintCmd.Vert_ID0; }
      set { createSketchVerticalOffsetConstraintCmd.Vert_ID0 = value; }
    }
    public int Vertex_ID1 {
      get { return createSketchVerticalOffsetConstraintCmd.Vert_ID1; }
      set { createSketchVerticalOffsetConstraintCmd.Vert_ID1 = value; }
    }
    public VPGACreateSketchVerticalOffsetConstraintCmdMode() {
      oneSelectedPointsPrompt = "Vertical Offset Constraint:\nClick a point.";
      twoSelectedPointsPrompt = "Vertical Offset Constraint:\nClick another point.";
      RequirePickEdges = true;
      FirstPoint = true;
    }
    /// <summary>
    /// Only a change to Dist triggers Update, and not while property notifications are turned off.
    /// </summary>
    public void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg) {
      if (null == CurrentCommand) { return; }
      if (PropertyChangeNotificationTurnedOff) { return; }
      if (propChangeArg.PropertyName == "Dist") {
        createSketchVerticalOffsetConstraintCmd.Update();
      }
    }
    public override string ToString() {
      return string.Format(
@"Vertical Offset Constraint:
   Click two objects to set their distance from each other.
    Right Click to end"
      );
    }
    public override void Render(Viewport viewport) {
      base.Render(viewport);
    }
    /// <summary>
    /// The distance is the absolute y difference: vertices at y 4 and y 1 give 3 in either pick
    /// order.
    /// </summary>
    public void CalculateValue() {
      IwVector3d point0 = SketchExec.Sketch.GetVertexFromID(Vertex_ID0).Point;
      IwVector3d point1 = SketchExec.Sketch.GetVertexFromID(Vertex_ID1).Point;
      double y = System.Math.Abs(point0.y - point1.y);
      Dist = new Distance(y);
    }
    public override void MouseUp(object sender, IwMouseData mData) {
      MouseIsDown = false;
      // On the first click, a hit on an object that is not a vertex keeps the size at one, and a
      // click on empty space clears the list so hover starts over.
      if (1 == SelectedPoints.Size) {
        IwSelectedPoint lastSp = SelectedPoints.FirstElement;
        if (null != lastSp.objectHit) {
          IwSketchVertex lastVert = (lastSp.subObjectHit as IwSketchVertex);
          if (null != lastVert) {
            Vertex_ID0 = lastVert.UniqueId;
            SelectedPoints.Add(lastSp);
          }
        } else {
          SelectedPoints.ReSet();
        }
      } else if (2 == SelectedPoints.Size) {
        IwSelectedPoint lastSp = SelectedPoints.LastElement;
        if (null != lastSp.objectHit) {
          IwSketchVertex lastVert = lastSp.subObjectHit as IwSketchVertex;
          if (null != lastVert) {
            Vertex_ID1 = lastVert.UniqueId;
            SelectedPoints.Add(lastSp);
          }
        }
      }else if(3 == SelectedPoints.Size) {
        IwAxis2Placement sketchPlane = SketchExec.Sketch.m_sketchPlane;
        createSketchVerticalOffsetConstraintCmd.Position =
          sketchPlane.Invert().TransformPoint(SelectedPoints.LastElement.point);
        SendCommand();
        this.Accept();
      }
    }
    public override void MouseMove(object sender, IwMouseData mData) {
      IwSelectedPoint us;
      IwSelectionType selType = IwSelectionType.B_WorldSpace_Wireframe;
      Global.ClearSelectionHits();
      us = Selection.PickPoint(mData.X, mData.Y, IwSubObjectFilterType.Vertex,
        selType, Global.ActiveViewport);
      if (0 == SelectedPoints.Size) {
        SelectedPoints.Add(us);
      } else {
        SelectedPoints.LastElement = us;
      }
    }
    public override void SendCommand() {
      // CalculateValue runs first so that Dist is set from the two ids before they are reset
      // below.
      CalculateValue();
      CurrentCommand.Send();
      Vertex_ID0 = -1;
      Vertex_ID1 = -1;      
      SketchExec.Invalidate(ValidationTypes.FullTopology);
      SketchObject.Invalidate(ValidationTypes.FullTopology);
      Global.RepaintAllViews();
      MouseIsDown = false;
    }
    public override void BeginMode(AbstractSubObjectCommand workingCommand) {
      if (null == CurrentCommand) {
        CurrentCommand = new CreateSketchVerticalOffsetConstraintCmd(
          SketchExec, -1, -1, default(IwVector3d));
      }
      // The world-space size of one pixel is taken at the origin in the active viewport.
      dOnePixelDistance = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(IwVector3d.Zero);
      GlobalFramework.UICallback.SetPropertyGridObject(CurrentCommand);
    }
    public override void EndMode(bool cancelCommand = false) {
      base.EndMode(cancelCommand);
      GlobalFramework.UICallback.SetPropertyGridObject(GlobalFramework.
        UICallback.GetEditingObject() as VPGASketchObject);

      if (null != CurrentCommand) {
        CurrentCommand.Dispose();
        CurrentCommand = null;
      }
      SelectedPoints.ReSet();
    }
  }
}
