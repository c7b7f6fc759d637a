/*
 * Lets the user set a horizontal offset between two sketch vertices in three clicks: first vertex,
 * second vertex, then a placement point. MouseMove overwrites the last SelectedPoints entry with
 * the vertex pick under the cursor, and MouseUp grows the list by re-adding that entry, so the
 * list size (1, 2, 3) tells which click is being handled. On the third click SendCommand measures
 * the x distance between the vertices and sends the command. It then swaps in a fresh command with
 * unset ids, so the next constraint starts clean.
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
  public class VPGACreateSketchHorizontalOffsetConstraintCmdMode : 
    VPGACreateSketchConstraintCmdMode {
    /// <summary>
    /// Typed backing for CurrentCommand; Dist, Vertex_ID0 and Vertex_ID1 read and write through it,
    /// so they need the command that BeginMode creates.
    /// </summary>
    private CreateSketchHorizontalOffsetConstraintCmd
      createSketchHorizontalOffsetConstraintCmd;
    public new AbstractSketchingCmd CurrentCommand {
      get { return createSketchHorizontalOffsetConstraintCmd; }
      set {
        createSketchHorizontalOffsetConstraintCmd =
          (value as CreateSketchHorizontalOffsetConstraintCmd);
        if (null != createSketchHorizontalOffsetConstraintCmd) {
          createSketchHorizontalOffsetConstraintCmd.PropertyChanged +=
            new PropertyChangedEventHandler(OnCommandPropChange);
        }
      }
    }
    public Distance Dist {
      get { return createSketchHorizontalOffsetConstraintCmd.Dist; }
      set { createSketchHorizontalOffsetConstraintCmd.Dist = value; }
    }
    public int Vertex_ID0 {
      get { return createSketchHorizontalOffsetConstraintCmd.Vert_ID0; }
      set { createSketchHorizontalOffsetConstraintCmd.Vert_ID0 = value; }
    }
    public int Vertex_ID1 {
      get { return createSketchHorizontalOffsetConstraintCmd.Vert_ID1; }
      set { createSketchHorizontalOffsetConstraintCmd.Vert_ID1 = value; }
    }
    public VPGACreateSketchHorizontalOffsetConstraintCmdMode() {
      oneSelectedPointsPrompt = "Horizontal Offset Constraint:\nClick a point.";
      twoSelectedPointsPrompt = "Horizontal Offset Constraint:\nClick another point.";
      RequirePickEdges = true;
      FirstPoint = true;
    }
    /// <summary>
    /// Pushes an edited Dist back into the command through Update, unless there is no command or
    /// notifications are switched off.
    /// </summary>
    public void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg) {
      if (null == CurrentCommand) { return; }
      if (PropertyChangeNotificationTurnedOff) { return; }
      if (propChangeArg.PropertyName == "Dist") {
        createSketchHorizontalOffsetConstraintCmd.Update();
      }
    }
    public override string ToString() {
      return string.Format(
@"Horizontal Offset Constraint:
   Click two objects to set their distance from each other.
    Right Click to end"
      );
    }
    public override void Render(Viewport viewport) {
      base.Render(viewport);
    }
    /// <summary>
    /// The distance is the absolute x difference of the two picked vertices: points at x 2 and x 5
    /// give 3, whichever was picked first.
    /// </summary>
    public void CalculateValue() {
      IwVector3d point0 = SketchExec.Sketch.GetVertexFromID(Vertex_ID0).Point;
      IwVector3d point1 = SketchExec.Sketch.GetVertexFromID(Vertex_ID1).Point;
      double x = System.Math.Abs(point0.x - point1.x);
      Dist = new Distance(x);
    }
    public override void MouseUp(object sender, IwMouseData mData) {
      MouseIsDown = false;
      // With one entry, the first and last elements are the same hover pick. A click that hits an
      // object but not a vertex leaves the size at one, so the user can try again.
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
        // The clicked world point is mapped into sketch-plane coordinates by the inverse of the
        // plane placement before it is stored as Position.
        createSketchHorizontalOffsetConstraintCmd.Position =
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
      CalculateValue();
      CurrentCommand.Send();
      // Unsubscribing before replacing the command keeps later Dist changes on the sent command
      // from calling Update through this mode. Removing a new delegate works because delegates
      // compare by target and method.
      createSketchHorizontalOffsetConstraintCmd.PropertyChanged -=
        new PropertyChangedEventHandler(OnCommandPropChange);
      CurrentCommand = new CreateSketchHorizontalOffsetConstraintCmd(
        SketchExec, -1, -1, default(IwVector3d));
      Vertex_ID0 = -1;
      Vertex_ID1 = -1;      
      SketchExec.Invalidate(ValidationTypes.FullTopology);
      SketchObject.Invalidate(ValidationTypes.FullTopology);
      Global.RepaintAllViews();
      MouseIsDown = false;
    }
    public override void BeginMode(AbstractSubObjectCommand workingCommand) {
      if (null == CurrentCommand) {
        CurrentCommand = new CreateSketchHorizontalOffsetConstraintCmd(
          SketchExec, -1, -1, default(IwVector3d));
      }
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
      // Clearing the selection means a later BeginMode starts again at the first click.
      SelectedPoints.ReSet();
    }
  }
}
