/*
 * Drives a two-click mode that makes a sketch vertex the midpoint of an edge: first a vertex, then
 * an edge whose curve type is Arc. RequirePickVertices and RequirePickEdges act as a switch
 * between the two phases. MouseUp flips them after each accepted pick, and MouseMove uses them to
 * choose the pick filter for the last SelectedPoints entry. After the edge pick the command is
 * sent with both ids, the ids are reset to -1 on the same command, and the mode is accepted.
 */
using System.ComponentModel;
using Teltazo.VPGAGraphManager;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGATopLevelObjects;
using Topology = Teltazo.SolidsSharp.Topology;

namespace Teltazo.CoreSketch {
  public class VPGACreateSketchMidPointConstraintCmdMode : VPGACreateSketchConstraintCmdMode {
    private CreateSketchMidPointConstraintCmd createSketchMidPointConstraintCmd;

    public new AbstractSketchingCmd CurrentCommand {
      get { return createSketchMidPointConstraintCmd; }
      set {
        createSketchMidPointConstraintCmd = (value as CreateSketchMidPointConstraintCmd);
        if (null != createSketchMidPointConstraintCmd) {           
          createSketchMidPointConstraintCmd.PropertyChanged +=
            new PropertyChangedEventHandler(OnCommandPropChange);
        }
      }
    }
    /// <summary>
    /// VertID and EdgeID read and write straight through the command, so they need the command that
    /// BeginMode creates.
    /// </summary>
    public int VertID {
      get { return createSketchMidPointConstraintCmd.VertID; }
      set { createSketchMidPointConstraintCmd.VertID = value; }
    }
    public int EdgeID {
      get { return createSketchMidPointConstraintCmd.EdgeID; }
      set { createSketchMidPointConstraintCmd.EdgeID = value; }
    }
    public VPGACreateSketchMidPointConstraintCmdMode() {
      oneSelectedPointsPrompt = "MidPoint Constraint:\nClick a point.";
      twoSelectedPointsPrompt = "MidPoint Constraint:\nClick an edge.";
      RequirePickEdges = false;
      RequirePickVertices = true;
      FirstPoint = true;
    }
    public void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg) {
    }
    public override string ToString() {
      return string.Format(
@"MidPoint Constraint:
   Set a chosen point as the midpoint to an edge.
First Click a point, then an edge.
    Right Click to end"
      );
    }
    public override void Render(Viewport viewport) {
      base.Render(viewport);
    }
    public override void MouseUp(object sender, IwMouseData mData) {
      MouseIsDown = false;
      // Size one means the vertex phase. A hit on a vertex re-adds the entry, so hover now
      // overwrites a second entry. A hit on something else leaves the state unchanged, and a miss
      // empties the list.
      if (1 == SelectedPoints.Size) {        
        IwSelectedPoint lastSp = SelectedPoints.FirstElement;
        if (null != lastSp.objectHit) {           
          IwSketchVertex lastVert = lastSp.subObjectHit as IwSketchVertex;
          if (null != lastVert) {
            VertID = lastVert.UniqueId;
            SelectedPoints.Add(lastSp);
            RequirePickVertices = false;
            RequirePickEdges = true;
          }          
        }else {
          SelectedPoints.ReSet();
        }
      } else if(2 == SelectedPoints.Size){
        IwSelectedPoint lastSp = SelectedPoints.LastElement;
        if (null != lastSp.objectHit) {
          IwSketchEdge edge = (lastSp.subObjectHit as IwSketchEdge);
          if (null != edge) {
            // Any non-arc edge is ignored: the method returns with the size still two and the edge
            // phase still active, so the user can click again.
            if (IwSketchEdgeType.Arc != edge.CurveType) { return; }
            EdgeID = edge.UniqueId;
            RequirePickVertices = true;
            RequirePickEdges = false;
            SendCommand();
            this.Accept();
          }
        }
      }
    }
    public override void MouseMove(object sender, IwMouseData mData) {
      IwSelectedPoint us;
      IwSelectionType selType = IwSelectionType.B_WorldSpace_Wireframe;
      Global.ClearSelectionHits();
      // Only one flag is true at a time in this flow, so exactly one pick replaces the last entry;
      // if both were true, the edge pick would overwrite the vertex pick.
      if (RequirePickVertices) {
        us = Selection.PickPoint(mData.X, mData.Y, IwSubObjectFilterType.Vertex,
          selType, Global.ActiveViewport);
        if (0 == SelectedPoints.Size) {
          SelectedPoints.Add(us);
        }else{
          SelectedPoints.LastElement = us;
        }
      }
      if (RequirePickEdges) {
        us = Selection.PickPoint(mData.X, mData.Y, IwSubObjectFilterType.Edge,
          selType, Global.ActiveViewport);
        if (0 == SelectedPoints.Size) {
          SelectedPoints.Add(us);
        } else {
          SelectedPoints.LastElement = us;
        }
      }
    }
    public override void SendCommand() {
      CurrentCommand.Send();
      VertID = -1;
      EdgeID = -1;
      SketchExec.Invalidate(ValidationTypes.FullTopology);
      SketchObject.Invalidate(ValidationTypes.FullTopology);
      Global.RepaintAllViews();      
      MouseIsDown = false;
    }
    /// <summary>
    /// A command is created only if none exists, with -1 for both ids meaning nothing has been
    /// picked yet.
    /// </summary>
    public override void BeginMode(AbstractSubObjectCommand workingCommand) {
      if (null == CurrentCommand) {
        CurrentCommand = new CreateSketchMidPointConstraintCmd(SketchExec, -1, -1);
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
      SelectedPoints.ReSet();
    }
  }
}
